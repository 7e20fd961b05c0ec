namespace DesktopMail.Core;

/// <summary>The account's synchronization log: one line per event in Logs\sync.log under its data folder.</summary>
public static class SyncLog
{
    private static readonly object Gate = new();

    public static void Note(string root, string text)
    {
        var folder = Path.Combine(root, "Logs");
        lock (Gate)
        {
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "sync.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text.ReplaceLineEndings(" ") + Environment.NewLine);
        }
    }

    public static void Write(string root, SyncProgress progress) =>
        Note(root, (progress.State.Length > 0 ? progress.State + " · " : "") + (progress.Folder.Length > 0 ? progress.Folder + " · " : "") +
            progress.Text + (progress.Total > 0 ? $" ({progress.Downloaded:N0} of {progress.Total:N0})" : ""));
}
