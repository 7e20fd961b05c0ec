/*
 * Mirrors EAS mail folders into a local MailIndex and EML storage, keeping one XML checkpoint per
 * folder on disk so a sync can stop and resume. MailFolders turns a folder-hierarchy document into
 * named mail folders, UpdateFolders reconciles the index with that list, and SyncFoldersAsync
 * drives SyncFolderAsync over them, re-queuing any folder whose checkpoint is not yet Complete.
 * Each SyncFolderAsync batch applies the server response to the checkpoint and saves it atomically
 * through SaveState. It then archives or lists the affected items and records their server state
 * in the index. The checkpoint's InitialFilter must advance through windows 1 to 5 before the
 * folder can become Complete.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace DesktopMail.Core;

public static class EasNativeMail
{
    /// <summary>
    /// Moves to the next date window: 1→2, 2→3, 3→4, 4→5, then 5→0. Any value outside 1..4,
    /// including 0, gives 0, and with 0 SyncFolderAsync stops forcing Complete to false.
    /// </summary>
    public static int NextInitialFilter(int filter) =>
        filter is >= 1 and < 5 ? filter + 1 : 0;

    public static async Task SyncFoldersAsync(
        EasNativeSession session,
        IEnumerable<EasFolder> folders,
        MailIndex index,
        MessageStorage storage,
        IProgress<SyncProgress>? progress,
        CancellationToken ct,
        Func<EasFolder, bool>? metadataOnly = null,
        bool listHeaders = false)
    {
        // Folders are ordered by FolderSyncPolicy.Priority, with type "2" passed as Inbox and type
        // "5" as Sent. Every entry starts with Initial set, so each folder gets one short pass
        // before any folder gets a second.
        var queue = new Queue<(EasFolder Folder, bool Initial)>(
            folders
                .OrderBy(f => FolderSyncPolicy.Priority(
                    f.Name,
                    f.Type == "2" ? MailKit.FolderAttributes.Inbox
                    : f.Type == "5" ? MailKit.FolderAttributes.Sent
                    : MailKit.FolderAttributes.None))
                .Select(f => (f, true)));
        var relay = new ContinuingProgress(progress);
        while (queue.TryDequeue(out var entry))
        {
            ct.ThrowIfCancellationRequested();
            // A first pass allows 1 server batch and a later pass allows 12, so one large folder
            // cannot hold back the rest.
            await SyncFolderAsync(session, entry.Folder, index, storage, relay, ct,
                entry.Initial ? 1 : 12, metadataOnly?.Invoke(entry.Folder) ?? false, listHeaders);
            // The checkpoint is read back from disk rather than taken from the return value. A
            // folder whose saved state is not Complete goes to the back of the queue, and the loop
            // ends only when every folder is Complete or on cancellation or an exception.
            if ((bool?)LoadState(StatePath(storage, entry.Folder.Id))?.Attribute("Complete") != true)
                queue.Enqueue((entry.Folder, false));
        }
    }

    /// <summary>
    /// When a pass runs out of batches, SyncFolderAsync reports "Partial". Because the queue will
    /// resume that folder, this relay shows such reports as "Syncing" with a continuing message and
    /// passes all other reports through unchanged.
    /// </summary>
    sealed class ContinuingProgress(IProgress<SyncProgress>? target) : IProgress<SyncProgress>
    {
        public void Report(SyncProgress value)
        {
            if (target is not null) target.Report(value.State == "Partial"
                ? value with { State = "Syncing", Text = "Continuing older mail in background" } : value);
        }
    }

    public static IReadOnlyList<EasFolder> MailFolders(XElement document)
    {
        // Every Add element must have a ServerId, and a duplicate ServerId makes ToDictionary
        // throw.
        var source = document.Descendants("Add")
            .ToDictionary(f => f.Element("ServerId")!.Value, StringComparer.Ordinal);
        // Builds the slash-separated path by walking up ParentId until "0". For example, B under A
        // under "0" gives "A/B". The visited set makes a parent loop throw instead of recursing
        // forever.
        string Name(string id, HashSet<string> visited)
        {
            if (!visited.Add(id)) throw new InvalidDataException("EAS folder hierarchy has a cycle.");
            var node = source[id];
            var name = (string?)node.Element("DisplayName") ?? "";
            if (string.IsNullOrWhiteSpace(name)) throw new InvalidDataException("EAS folder has no name.");
            // A folder of type "2" is always named "INBOX", whatever its display name.
            if ((string?)node.Element("Type") == "2") name = "INBOX";
            // A missing ParentId counts as the root "0". A parent id that is not among the Add
            // entries throws.
            var parent = (string?)node.Element("ParentId") ?? "0";
            return parent == "0" ? name
                : parent is not null && source.ContainsKey(parent)
                    ? Name(parent, visited) + "/" + name
                    : throw new InvalidDataException("EAS parent folder is missing.");
        }
        // Names are built for every Add entry before the type filter, so even non-mail folders
        // need a valid chain and a Type element. Only types 1–6 and 12 that are neither RSS nor
        // internal folders are kept.
        var result = source.Select(pair => new EasFolder(
                pair.Key, Name(pair.Key, new HashSet<string>()),
                pair.Value.Element("Type")!.Value))
            .Where(f => f.Type is "12" or "1" or "2" or "3" or "4" or "5" or "6"
                && !FolderSyncPolicy.IsRssFolder(f.Name)
                && !FolderSyncPolicy.IsInternalMailFolder(f.Name))
            .ToList();
        // Two kept folders that resolve to the same path would share index rows, so the whole
        // snapshot is rejected.
        if (result.Select(f => f.Name).Distinct(StringComparer.Ordinal).Count() != result.Count)
            throw new InvalidDataException("Ambiguous EAS folder names.");
        return result;
    }

    /// <summary>
    /// Hashing the folder id gives a fixed 64-character uppercase hex file name, so any server id
    /// is safe to use as a file name under Root/NativeEAS.
    /// </summary>
    public static string StatePath(MessageStorage storage, string folderId) => Path.Combine(storage.Root,
        "NativeEAS", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(folderId))) + ".xml");

    /// <summary>
    /// Returns null when no checkpoint exists, and SyncFolderAsync treats that as a first sync.
    /// </summary>
    public static XElement? LoadState(string path)
    {
        if (!File.Exists(path)) return null;
        // DTDs are refused, no external resolver is used, and documents over 100,000,000
        // characters are rejected.
        using var reader = XmlReader.Create(path, new XmlReaderSettings
            { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
              MaxCharactersInDocument = 100000000 });
        return XElement.Load(reader);
    }

    public static void SaveState(string path, XElement state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The state is written to a .tmp file, flushed to disk, then moved over the target. A
        // crash therefore leaves either the old checkpoint or the new one, never a partial file.
        using (var file = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            state.Save(file);
            file.Flush(flushToDisk: true);
        }
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>
    /// The identity key joins folder id and server id with a newline, so the same server id in two
    /// folders maps to different local uids.
    /// </summary>
    public static uint LocalId(MailIndex index, string folder, string serverId)
        => index.PopIdentity("EAS:" + folder + "\n" + serverId).Uid;

    public static void UpdateFolders(MailIndex index, IReadOnlyList<EasFolder> folders)
    {
        // Exactly one type "2" folder is required, because MailFolders maps that folder to the
        // name INBOX.
        if (folders.Count(f => f.Type == "2") != 1)
            throw new InvalidDataException("EAS folder snapshot has no unique Inbox.");
        index.StoreNativeFolderTypes(folders);
        var names = folders.Select(f => f.Name).ToHashSet(StringComparer.Ordinal);
        // Indexed folders missing from this snapshot are retired, except names starting with
        // "[Local]".
        index.RetireFolders(index.ListFolders()
            .Where(f => !f.FullName.StartsWith("[Local]", StringComparison.Ordinal)
                && !names.Contains(f.FullName)).Select(f => f.FullName).ToArray());
        foreach (var folder in folders)
            index.EnsureFolderIfMissing(folder.Name, "1");
    }

    public static async Task<int> SyncFolderAsync(
        EasNativeSession session,
        EasFolder folder,
        MailIndex index,
        MessageStorage storage,
        IProgress<SyncProgress>? progress,
        CancellationToken ct,
        int maxBatches = 1000,
        bool metadataOnly = false,
        bool listHeaders = false)
    {
        var path = StatePath(storage, folder.Id);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The lock file is opened with FileShare.None and held for the whole call, so a second
        // concurrent sync of the same folder fails to open it instead of racing on the checkpoint.
        using var gate = new FileStream(path + ".lock", FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        var state = LoadState(path);
        using var timing = new EasSyncTiming(path + ".timing.json");
        var exchanges = 0;
        async Task<XElement> Request(string key)
        {
            // The first request in this call passes 25 and every later one passes 100.
            var filter = exchanges++ == 0 ? 25 : 100;
            var body = EasDiscovery.InboxSyncRequest(folder.Id, key, filter, 0,
                state is null ? 1 : (int?)state.Attribute("InitialFilter") ?? 0);
            using var wait = timing.Measure("Server");
            // The decoded response must hold exactly one Collection; none or several throws.
            return EasDiscovery.DecodeSyncResponse(
                    await session.CommandAsync("Sync", body, ct, 90), body)
                .Element("Collections")?.Elements("Collection").SingleOrDefault()
                    ?? throw new InvalidDataException("Missing EAS sync collection.");
        }

        // The first sync starts from sync key "0" with an empty item list, at window 1 and not
        // Complete. It is saved at once so an interrupted run resumes from this point.
        if (state is null)
        {
            var empty = new XElement("Inbox", new XAttribute("CollectionId", folder.Id),
                new XElement("Items"));
            var initial = await Request("0");
            state = EasDiscovery.ApplyInboxBatch(empty, initial);
            state.SetAttributeValue("InitialFilter", 1);
            state.SetAttributeValue("Complete", false);
            SaveState(path, state);
        }
        // Guards against a checkpoint file that belongs to a different collection.
        if ((string?)state.Attribute("CollectionId") != folder.Id)
            throw new InvalidDataException("EAS checkpoint folder mismatch.");

        var downloaded = 0;
        var identities = new Dictionary<string, uint>(StringComparer.Ordinal);
        // Caches LocalId results for this call, since the same server id is looked up for
        // downloads, state rows and deletes.
        uint Id(string id)
        {
            if (!identities.TryGetValue(id, out var result))
                identities[id] = result = LocalId(index, folder.Id, id);
            return result;
        }
        // Holds the server ids already handled in this call, so a later batch never downloads or
        // counts them twice.
        var archived = new HashSet<string>(StringComparer.Ordinal);
        var firstArchive = true;

        async Task ArchiveAsync(XElement delta, bool incremental)
        {
            var items = state.Element("Items")!.Elements("Item").ToArray();
            var commands = delta.Element("Commands")?.Elements().ToArray() ?? [];
            var changedIds = commands.Select(c => (string?)c.Element("ServerId")).ToHashSet(StringComparer.Ordinal);
            // An incremental pass touches only items named in this response's commands. Otherwise
            // every item in the checkpoint is considered.
            var scope = incremental
                ? items.Where(i => changedIds.Contains((string?)i.Attribute("Id"))).ToArray()
                : items;
            var candidates = scope.Where(i => !archived.Contains(i.Attribute("Id")!.Value));
            // Items are processed newest first by Page2Tag15. Values that do not parse sort last
            // as MinValue.
            var discovered = candidates.OrderByDescending(i =>
                DateTimeOffset.TryParse((string?)i.Element("Page2Tag15"), out var value)
                    ? value : DateTimeOffset.MinValue).ToArray();
            int seen = 0;
            // While the folder is not Complete, the total is reported as -1 because more batches
            // may add items.
            bool first = (bool?)state.Attribute("Complete") != true;
            string status = metadataOnly ? "Checking unread counts (messages download when opened)"
                                         : first ? "Sync in progress · more server batches remain"
                                         : "Finishing downloads";
            foreach (var item in discovered)
            {
                ct.ThrowIfCancellationRequested();
                var serverId = item.Attribute("Id")!.Value;
                var uid = Id(serverId);
                var downloadedNow = false;
                // A message is fetched only if it is absent from this run's set and from the
                // index. Already archived EML is never downloaded again.
                if (!metadataOnly && !archived.Contains(serverId)
                    && !index.HasArchivedMessage(folder.Name, "1", uid))
                {
                    progress?.Report(new SyncProgress(folder.Name, downloaded,
                        first ? -1 : discovered.Length,
                        $"{status} · downloading email {seen + 1:N0} of {discovered.Length:N0} discovered so far",
                        false, "Downloading", seen));
                    byte[] mime;
                    using (var wait = timing.Measure("Server"))
                        mime = await session.FetchMimeAsync(folder.Id, serverId, ct);
                    using (var wait = timing.Measure("ArchiveAndIndex"))
                        await PopMail.SaveAsync(new MemoryStream(mime), storage, index,
                            folder.Name, uid, ct, "eas-server-mime", "1");
                    timing.Bytes += mime.Length;
                    downloaded++;
                    downloadedNow = true;
                }
                // In metadata-only mode with header listing, a header row built from the item's
                // fields stands in for a message that has not been downloaded.
                if (metadataOnly && listHeaders && !index.HasArchivedMessage(folder.Name, "1", uid))
                    index.StoreHeader(storage, folder.Name, uid,
                        (string?)item.Element("Page2Tag20") ?? "",
                        (string?)item.Element("Page2Tag24") ?? "",
                        (string?)item.Element("Page2Tag22") ?? "",
                        (string?)item.Element("Page2Tag15") ?? "",
                        (string?)item.Element("Page2Tag21") == "1",
                        item.Descendants().Any(e => e.Name.LocalName is "Page2Tag6" or "Page17Tag14"));
                archived.Add(serverId);
                seen++;
                // Progress is reported after each download and otherwise every 50 items, e.g. at
                // item 50 and item 100.
                if (downloadedNow || seen % 50 == 0)
                    progress?.Report(new SyncProgress(folder.Name, downloaded,
                        first ? -1 : discovered.Length,
                        $"{status} · {downloaded:N0} new EML saved this run · {discovered.Length:N0} messages discovered so far",
                        downloadedNow, "Syncing", seen));
            }
            // Server FilterType returns date-range windows. Never let one newer
            // keyset window prune unseen rows from an older incomplete window.
            // Ending all 5 windows clamps the next filter at All Items.
            var rowsFromCurrentSnapshot = incremental ? scope
                : !firstArchive && (bool?)state.Attribute("Complete") != true
                    ? items.Where(i => changedIds.Contains(i.Attribute("Id")!.Value)).ToArray()
                    : items;
            // A fresh random key tags the rows recorded here. CompleteServerSnapshot receives the
            // same key once the folder is Complete.
            var nextSyncKey = Guid.NewGuid().ToString("N");
            index.RecordServerStates(folder.Name, "1",
                rowsFromCurrentSnapshot.Select(i => (Id(i.Attribute("Id")!.Value),
                    (string?)i.Element("Page2Tag21") == "1")), nextSyncKey);
            timing.StateRows += rowsFromCurrentSnapshot.Length;
            // Only the first archive after a fresh or reset checkpoint records every item. Later
            // non-incremental batches record changed rows only.
            firstArchive = false;
            // Server Deletes are authoritative.
            if (incremental)
                index.RetireEasItems(folder.Name, commands
                    .Where(c => c.Name == "Delete" || c.Name == "SoftDelete")
                    .Select(c => Id(c.Element("ServerId")!.Value)));
            // Unread count is the number of items whose Page2Tag21 is not "1".
            if ((bool?)state.Attribute("Complete") == true)
            {
                if (!incremental) index.CompleteServerSnapshot(folder.Name, "1", nextSyncKey);
                index.StoreFolderCount(folder.Name, items.Length,
                    items.Count(i => (string?)i.Element("Page2Tag21") != "1"));
            }
        }

        index.EnsureFolderIfMissing(folder.Name, "1");
        // Limits the restart from key "0" to once per call, so a repeated status "3" falls through
        // to normal processing.
        var reset = false;
        for (int batch = 0; batch < maxBatches; batch++)
        {
            progress?.Report(new SyncProgress(folder.Name, downloaded, -1,
                $"Checking server batch {batch + 1:N0} · {downloaded:N0} new EML saved this run",
                false, "Checking", 0));
            var key = state.Attribute("SyncKey")!.Value;
            var applied = index.EasCheckpoint(folder.Id);
            // A batch is incremental only when the index already applied this exact sync key, the
            // folder is Complete, and the count and header requirements are met. Otherwise the
            // full snapshot is reconciled.
            bool incremental = applied.SyncKey == key
                && (bool?)state.Attribute("Complete") == true
                && (metadataOnly || applied.Count)
                && (!listHeaders || applied.Count
                    || (bool?)state.Attribute("HeadersIndexed") == true);
            var response = await Request(key);
            // On status "3" the item list is rebuilt from key "0" but InitialFilter is kept. The
            // restart uses up one batch.
            if ((string?)response.Element("Status") == "3" && !reset)
            {
                reset = true;
                var filter = (int?)state.Attribute("InitialFilter") ?? 0;
                var empty = new XElement("Inbox", new XAttribute("CollectionId", folder.Id),
                    new XElement("Items"));
                response = await Request("0");
                state = EasDiscovery.ApplyInboxBatch(empty, response);
                state.SetAttributeValue("InitialFilter", filter);
                state.SetAttributeValue("Complete", false);
                SaveState(path, state);
                firstArchive = true;
                progress?.Report(new SyncProgress(folder.Name, downloaded, -1,
                    "Server reset sync state; rebuilding metadata while retaining all archived EML",
                    false, "Syncing", 0));
                continue;
            }
            var delta = EasDiscovery.ApplyInboxBatch(state, response);
            // Window completion is read before the override below, which keeps the folder
            // incomplete while windows remain.
            bool windowComplete = (bool?)delta.Attribute("Complete") == true;
            var currentFilter = (int?)delta.Attribute("InitialFilter") ?? 0;
            if (currentFilter != 0) delta.SetAttributeValue("Complete", false);
            // An unchanged sync key on an unfinished window would repeat the same request forever,
            // so it throws.
            if ((string?)delta.Attribute("SyncKey") == key && !windowComplete)
                throw new InvalidDataException("EAS sync made no progress.");

            // Clearing the index checkpoint before saving the new state means a crash before
            // archiving finishes makes the next run non-incremental.
            index.SaveEasCheckpoint(folder.Id, "");
            SaveState(path, delta);
            state = delta;
            await ArchiveAsync(response, incremental);
            if (listHeaders)
            {
                state.SetAttributeValue("HeadersIndexed", true);
                SaveState(path, state);
            }
            // The flag is always true for full downloads. In metadata-only mode it is true only
            // for an incremental batch that already had it and brought no Add or Change.
            if ((bool?)state.Attribute("Complete") == true)
                index.SaveEasCheckpoint(folder.Id, state.Attribute("SyncKey")!.Value,
                    !metadataOnly || (incremental && applied.Count && !response.Descendants().Any(c => c.Name == "Add" || c.Name == "Change")));
            // A finished window with a nonzero filter moves to the next window and continues
            // looping, even though this batch's items are archived.
            if (windowComplete && currentFilter != 0)
            {
                state.SetAttributeValue("InitialFilter", NextInitialFilter(currentFilter));
                SaveState(path, state);
                progress?.Report(new SyncProgress(folder.Name, downloaded, -1,
                    metadataOnly ? "Checking older message metadata for folder counts"
                        : "Recent mail saved; continuing with older mail", true, "Syncing", 0));
            }
            else if ((bool?)state.Attribute("Complete") == true)
            {
                progress?.Report(new SyncProgress(folder.Name, downloaded,
                    state.Element("Items")!.Elements().Count(),
                    metadataOnly
                        ? "Unread count updated; full messages download when opened"
                        : "EAS mail sync complete; EML archive retained", true, "Complete", 0));
                // Returns only when the whole folder is Complete. Running out of batches falls
                // through to the Partial report.
                return downloaded;
            }
        }
        progress?.Report(new SyncProgress(folder.Name, downloaded, -1,
            "More mail remains; saved state resumes next sync", true, "Partial", 0));
        return downloaded;
    }
}
