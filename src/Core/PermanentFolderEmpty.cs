using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MailKit;

namespace DesktopMail.Core;

/// <summary>
/// Permanently emptying Deleted Items or Junk on the server. The list of server items is saved as
/// a plan before the first deletion and its progress after each batch, so an interrupted empty
/// resumes with exactly that list. While a plan is pending, no mail moves into or out of the folder.
/// Downloaded EML files are kept.
/// </summary>
public static class PermanentFolderEmpty
{
    private static string Directory(MessageStorage storage) => Path.Combine(storage.Root, "PermanentEmpty");
    private static string PlanPath(MessageStorage storage, string folder) =>
        Path.Combine(Directory(storage), Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(folder)))[..16] + ".json");

    /// <summary>A Deleted Items or Junk folder, by server attribute or by name; never the Inbox.</summary>
    public static bool IsSpecial(string name, FolderAttributes attributes) =>
        !name.Equals("INBOX", StringComparison.OrdinalIgnoreCase) && (attributes & FolderAttributes.Inbox) == 0 &&
        ((attributes | FolderSyncPolicy.SpecialAttributes(name, '/')) & (FolderAttributes.Trash | FolderAttributes.Junk)) != 0;

    /// <summary>Whether an unfinished permanent empty of the folder is saved.</summary>
    public static bool Pending(MessageStorage storage, string folder) => File.Exists(PlanPath(storage, folder));

    public static void CheckMove(MessageStorage storage, string source, string target)
    {
        if (Pending(storage, source) || Pending(storage, target))
            throw new InvalidOperationException("A permanent empty of this folder is not finished. Resume it before moving mail into or out of the folder.");
    }

    /// <summary>Whether a downloaded file belongs to a folder that was, or is being, emptied; such
    /// files stay on disk.</summary>
    public static bool RetainsOriginal(MessageStorage storage, string path) =>
        System.IO.Directory.Exists(Directory(storage)) &&
        System.IO.Directory.EnumerateFiles(Directory(storage), "*.json").Select(Read).Any(plan =>
            plan is not null && (plan.Rows.Any(r => string.Equals(r.FilePath, path, StringComparison.OrdinalIgnoreCase)) ||
                plan.Pending.Any(p => string.Equals(p.SourceFile, path, StringComparison.OrdinalIgnoreCase))));

    /// <summary>Empties the folder on the server, then takes its messages out of the local
    /// lists. Returns how many local items were removed.</summary>
    public static async Task<int> RunAsync(AccountSettings account, MailIndex index, MessageStorage storage, string folder,
        IPermanentEmptyBackend backend, IProgress<SyncProgress>? progress, CancellationToken ct)
    {
        using var session = await backend.OpenEmptySessionAsync(account, ct).ConfigureAwait(false);
        var path = PlanPath(storage, folder);
        var plan = Read(path);
        if (plan is null)
        {
            progress?.Report(new SyncProgress(folder, 0, -1, "Listing the messages on the server…", false, "Preparing"));
            var validity = index.ListFolders().FirstOrDefault(f => f.FullName == folder)?.UidValidity ?? "1";
            var rows = index.GetMessages(folder, validity, "", 0, int.MaxValue).ToArray();
            // Moves into the folder that the server has not seen yet are emptied too: their
            // originals are deleted where the server still holds them.
            var pending = SpecialFolderPending.Read(storage).Where(p => p.Target == folder && p.State == "Pending").ToArray();
            var items = (await session.SnapshotAsync(folder, ct).ConfigureAwait(false)).ToList();
            foreach (var move in pending)
                if (index.RetainedRow(move.SourceFolder, move.SourceValidity, move.SourceUid) is { } original && !LocalSpecialMail.IsLocal(original.Folder))
                    items.Add(await session.SourceAsync(original, ct).ConfigureAwait(false));
            plan = new PermanentEmptyPlan(account.StorageIdentity, folder, rows, pending, items.Distinct().ToArray(), 0);
            Save(path, plan);
        }
        while (plan.Completed < plan.Items.Length)
        {
            ct.ThrowIfCancellationRequested();
            var batch = plan.Items.Skip(plan.Completed).Take(session.BatchSize).ToArray();
            await session.DeleteBatchAsync(batch, ct).ConfigureAwait(false);
            plan = plan with { Completed = plan.Completed + batch.Length };
            Save(path, plan);
            progress?.Report(new SyncProgress(folder, plan.Completed, plan.Items.Length,
                $"Permanently deleted {plan.Completed:N0} of {plan.Items.Length:N0} on the server", false, "Deleting"));
        }
        // Local rows leave the lists only after the server confirmed every deletion.
        foreach (var row in plan.Rows) index.HideMovedMessage(row);
        var removed = plan.Rows.Length + SpecialFolderPending.Empty(storage, index, folder);
        // The finished plan is kept under another name: it still tells which files stay on disk.
        File.Move(path, Path.ChangeExtension(path, DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".done.json"));
        return removed;
    }

    private static PermanentEmptyPlan? Read(string path)
    {
        if (!File.Exists(path)) return null;
        return JsonSerializer.Deserialize<PermanentEmptyPlan>(File.ReadAllText(path)) ?? throw new InvalidDataException("Unreadable permanent empty plan.");
    }

    private static void Save(string path, PermanentEmptyPlan plan)
    {
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var file = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(file, plan);
            file.Flush(flushToDisk: true);
        }
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
