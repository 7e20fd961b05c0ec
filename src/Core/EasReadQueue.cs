/*
 * Keeps a persistent list of messages waiting to be marked read on an EAS server, stored as JSON
 * under the storage root, and later replays it through an open session. Add and Remove rewrite the
 * whole file under a shared lock. DrainAsync takes a snapshot, finds each entry's server item id,
 * marks the item read through EasMailBackend and drops entries it can no longer match.
 */
using System.IO;
using System.Text.Json;
using System.Xml.Linq;

using MimeKit;

namespace DesktopMail.Core;

public static class EasReadQueue {
    /// <summary>
    /// Serializes every read-modify-write of the queue file within this process.
    /// </summary>
    private static readonly object Gate = new();

    public sealed record Entry(string Folder, uint Uid);

    private static string PathFor(MessageStorage storage) =>
        System.IO.Path.Combine(storage.Root, "NativeEAS", "read-queue.json");

    private static List<Entry> Read(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(path)) ?? [] : [];

    /// <summary>
    /// Writes to a .tmp file, flushes it to disk, then moves it over the target, so the queue file
    /// is replaced whole.
    /// </summary>
    private static void Write(string path, List<Entry> entries) {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None)) {
            JsonSerializer.Serialize(stream, entries);
            stream.Flush(flushToDisk: true);
        }
        File.Move(path + ".tmp", path, overwrite: true);
    }

    public static void Add(MessageStorage storage, MailRow row) {
        lock (Gate) {
            var path = PathFor(storage);
            var entries = Read(path);
            var entry = new Entry(row.Folder, row.Uid);
            // Record equality compares Folder and Uid, so adding the same message twice leaves one
            // entry.
            if (!entries.Contains(entry)) {
                entries.Add(entry);
                Write(path, entries);
            }
        }
    }

    public static void Remove(MessageStorage storage, MailRow row) {
        lock (Gate) {
            var path = PathFor(storage);
            var entries = Read(path);
            entries.RemoveAll(e => e.Folder == row.Folder && e.Uid == row.Uid);
            Write(path, entries);
        }
    }

    public static async Task DrainAsync(EasNativeSession session, MessageStorage storage, MailIndex index,
            CancellationToken ct, IProgress<string>? progress = null) {
        List<Entry> pending;
        // Only the read happens under the lock; the server calls run unlocked, so entries added
        // meanwhile wait for the next drain.
        lock (Gate) {
            pending = Read(PathFor(storage));
        }
        foreach (var entry in pending) {
            ct.ThrowIfCancellationRequested();
            var row = new MailRow { Folder = entry.Folder, Uid = entry.Uid, UidValidity = "1" };
            var folder = EasNativeMail.MailFolders(session.Folders)
                .FirstOrDefault(f => f.Name == entry.Folder);
            var state = folder is null ? null : EasNativeMail.LoadState(EasNativeMail.StatePath(storage, folder.Id));
            // Receipt identities have the form "EAS:", the folder id, a newline, then the server
            // id; folder 5 with "EAS:5\nabc" yields "abc". An unknown folder gives the prefix
            // "EAS:\n" and no state, so the entry is dropped.
            var prefix = "EAS:" + folder?.Id + "\n";
            var identity = index.ReceiptIdentity(entry.Uid);
            var serverId = identity?.StartsWith(prefix, StringComparison.Ordinal) == true
                ? identity[prefix.Length..] : null;
            // An entry whose server id is missing, or whose item is absent from the folder's saved
            // state, is dropped without contacting the server.
            if (serverId is null ||
                    state?.Element("Items")?.Elements("Item").Any(i => (string?)i.Attribute("Id") == serverId) != true) {
                EasReadQueue.Remove(storage, row);
                continue;
            }
            progress?.Report("Updating read status…");
            await EasMailBackend.SetReadInSessionAsync(session, storage, index, row, true, ct);
            // The entry is removed only after the server call returns, so a failure or
            // cancellation leaves it queued for the next drain.
            EasReadQueue.Remove(storage, row);
        }
    }
}
