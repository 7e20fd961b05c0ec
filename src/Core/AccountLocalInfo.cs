/*
 * Keeps small per-account status files in the storage root. One is a JSON timestamp of the last
 * completed mail sync, and another is a pending marker that BeginSync sets and RecordSync clears.
 * A third is a JSON list of favourite folders. Describe combines the total file size with the last
 * sync time for display.
 */
using System.Text.Json;

namespace DesktopMail.Core;

/// <summary>Local account status and folder shortcuts without protocol changes.</summary>
public static class AccountLocalInfo
{
    private static string SyncPath(MessageStorage storage) => Path.Combine(storage.Root, "last-mail-sync.json");
    public static bool HasCompletedSync(MessageStorage storage) => File.Exists(SyncPath(storage));
    /// <summary>
    /// A sync is needed when none has ever completed, or when a started sync left its pending
    /// marker behind, e.g. after the app closed mid-download.
    /// </summary>
    public static bool NeedsInitialSync(MessageStorage storage) => !File.Exists(SyncPath(storage)) || File.Exists(Path.Combine(storage.Root, "mail-sync-pending"));
    public static void BeginSync(MessageStorage storage) => File.WriteAllText(Path.Combine(storage.Root, "mail-sync-pending"), "Resume incomplete mail download on next launch.");

    public static void RecordSync(MessageStorage storage)
    {
        // Use an atomic replace so another account/window cannot read a partially written status file.
        var path = SyncPath(storage);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(DateTimeOffset.UtcNow));
        File.Move(path + ".tmp", path, true);
        // The marker is removed only after the new timestamp is in place, so a failure in between
        // still counts as an unfinished sync.
        File.Delete(Path.Combine(storage.Root, "mail-sync-pending"));
    }

    public static string Describe(MessageStorage storage, CancellationToken ct = default)
    {
        long bytes = 0;
        foreach (var f in Directory.EnumerateFiles(storage.Root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = false, AttributesToSkip = FileAttributes.ReparsePoint }))
        {
            ct.ThrowIfCancellationRequested();
            try { bytes += new FileInfo(f).Length; }
            catch (FileNotFoundException) { /* transient deletion while user is viewing */ }
        }
        // Sizes of 1 GiB or more use GB with two decimals. For example, 1,610,612,736 bytes gives
        // 1.50 GB, while 5,242,880 bytes gives 5.0 MB.
        var size = bytes >= 1024L * 1024 * 1024 ? $"{bytes / 1024.0 / 1024 / 1024:N2} GB" : $"{bytes / 1024.0 / 1024:N1} MB";
        var sync = File.Exists(SyncPath(storage)) ? JsonSerializer.Deserialize<DateTimeOffset>(File.ReadAllText(SyncPath(storage))).ToLocalTime().ToString("dd MMM yyyy HH:mm:ss") : "Not yet completed";
        return "Local disk usage: " + size + "\nLast successful mail sync: " + sync;
    }
    public static List<string> Favorites(MessageStorage storage) => File.Exists(Path.Combine(storage.Root, "favorite-folders.json")) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(Path.Combine(storage.Root, "favorite-folders.json"))) ?? [] : [];
    /// <summary>
    /// Toggling removes the folder if it is listed and appends it otherwise, then saves through the
    /// same temp-file-and-replace step as RecordSync.
    /// </summary>
    public static void ToggleFavorite(MessageStorage storage, string folder) { var f=Favorites(storage); if (!f.Remove(folder)) { f.Add(folder); } var file=Path.Combine(storage.Root,"favorite-folders.json"); File.WriteAllText(file+".tmp",JsonSerializer.Serialize(f)); File.Move(file+".tmp",file,true); }
}
