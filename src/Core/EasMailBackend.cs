/*
 * Runs mail operations against an Exchange ActiveSync server through a native session, keeping the
 * local index, per-folder XML state snapshots and archived EML files in step with what the server
 * confirms. Most operations first take an exclusive lock file under the storage root, then open a
 * session and resolve folders from its folder list by name. A message row is tied to its server
 * item through the index's receipt identity, which must carry the folder Id prefix. After a
 * confirmed server change, the folder checkpoint is cleared, the snapshot is edited, and the
 * checkpoint is restored only when the snapshot's sync key still matches it, so a later sync
 * re-reads anything not accounted for.
 */
using System.IO;
using System.Xml.Linq;
using MailKit;
using MimeKit;

namespace DesktopMail.Core;

public sealed class EasMailBackend : IMailBackend
{
    /// <summary>
    /// Opens or creates NativeEAS/operation.lock with FileShare.None, so any second open of that
    /// file fails with IOException while the returned stream is held. Callers release the lock by
    /// disposing the stream. The directory is created first because FileStream does not create
    /// missing directories.
    /// </summary>
    public static FileStream Lock(MessageStorage storage)
    {
        Directory.CreateDirectory(Path.Combine(storage.Root, "NativeEAS"));
        return new FileStream(Path.Combine(storage.Root, "NativeEAS", "operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    public async Task DiscoverFoldersAsync(AccountSettings account, MailIndex index, CancellationToken ct)
    {
        // The lock is held for the whole session, including the folder update.
        using var gate = Lock(new(account));
        using var session = await EasNativeSession.OpenAsync(account, ct);
        EasNativeMail.UpdateFolders(index, EasNativeMail.MailFolders(session.Folders));
    }

    public async Task SyncAsync(AccountSettings account, MailIndex index, MessageStorage storage, IProgress<SyncProgress> progress, CancellationToken ct, string? folderName = null)
    {
        using var gate = Lock(storage);
        using var session = await EasNativeSession.OpenAsync(account, ct);
        var folders = EasNativeMail.MailFolders(session.Folders);
        // Folders are written to the index before syncing, so any folder picked below already has
        // an index entry.
        EasNativeMail.UpdateFolders(index, folders);
        // With NewMailCheck.Active, only folders of Type "2" are synced and folderName is ignored.
        // Otherwise a null folderName selects every folder and a name selects just that one.
        // FolderSyncPolicy must allow each folder either way. The lambda picks headers-only per
        // folder. It is always headers-only when DownloadHeadersOnly is set. Otherwise it is
        // headers-only only for a whole-account sync after a completed first sync, with
        // InboxFirstDownloads on, for a folder that is neither Type "2" nor the open folder.
        await EasNativeMail.SyncFoldersAsync(
            session,
            folders.Where(f => (NewMailCheck.Active ? f.Type == "2" : folderName == null || f.Name == folderName) && FolderSyncPolicy.IsEasEnabled(account, f, folders)),
            index,
            storage,
            progress,
            ct,
            f => account.DownloadHeadersOnly ||
                 (account.InboxFirstDownloads && AccountLocalInfo.HasCompletedSync(storage) &&
                 folderName == null && f.Type != "2" && f.Name != account.OpenMailFolder),
            account.DownloadHeadersOnly);
        // Queued read-state changes are sent in the same session and under the same lock, after
        // the folder sync has refreshed the snapshots they depend on.
        await EasReadQueue.DrainAsync(session, storage, index, ct, new Progress<string>(text => progress?.Report(new("", 0, 0, text, false, "Updating read status"))));
    }

    /// <summary>
    /// Static and self-contained: it builds its own storage and index instead of using the
    /// caller's. The whole call, including the wait for the lock, is capped at 90 seconds through a
    /// token linked to the caller's.
    /// </summary>
    public static async Task DownloadBodyAsync(AccountSettings account, MailRow row, CancellationToken ct)
    {
        var storage = new MessageStorage(account);
        var index = new MailIndex(storage, logLookups: true);
        FileStream? gate = null;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(90));
        ct = timeout.Token;
        // Polls for the lock every 150 ms while another operation holds it. Once the timeout or
        // the caller cancels, ThrowIfCancellationRequested or Task.Delay ends the wait with
        // OperationCanceledException.
        while (gate == null)
        {
            ct.ThrowIfCancellationRequested();
            try { gate = Lock(storage); }
            catch (IOException) { await Task.Delay(150, ct); }
        }
        using (gate)
        {
            // old keeps the row's current file path so its header annotations can be moved to the
            // full message afterwards.
            string path = storage.FileFor(row.Folder, "1", row.Uid), old = row.FilePath;
            // If the full message is already on disk, no session is opened. A repeated call then
            // only re-checks indexing and annotations.
            if (!File.Exists(path))
            {
                using var session = await EasNativeSession.OpenAsync(account, ct);
                // Single throws if the row's folder is missing from the server's folder list or
                // appears more than once.
                var folder = EasNativeMail.MailFolders(session.Folders).Single(f => f.Name == row.Folder);
                string serverId = ServerId(index, folder, row);
                var mime = await session.FetchMimeAsync(folder.Id, serverId, ct);
                await PopMail.SaveAsync(new MemoryStream(mime), storage, index, row.Folder, row.Uid, ct, "eas-server-mime");
            }
            if (!index.HasArchivedMessage(row.Folder, "1", row.Uid))
                await index.IndexMessageAsync(new(row.Folder, "1", row.Uid), path, ct);
            index.PromoteHeaderAnnotations(old, path);
            row.FilePath = path;
        }
    }

    /// <summary>
    /// Needs a saved snapshot for the folder, so the folder must have been synced at least once.
    /// SingleOrDefault also throws if the snapshot holds two items with the same Id.
    /// </summary>
    static (XElement State, XElement Item) Locate(MessageStorage storage, MailIndex index, EasFolder folder, MailRow row)
    {
        var state = EasNativeMail.LoadState(EasNativeMail.StatePath(storage, folder.Id))
            ?? throw new InvalidOperationException("Sync this folder before changing its messages.");
        string id = ServerId(index, folder, row);
        var item = state.Element("Items")!.Elements("Item").SingleOrDefault(i => (string?)i.Attribute("Id") == id)
            ?? throw new InvalidOperationException("Message is no longer in the server snapshot. Sync this folder again.");
        return (state, item);
    }

    /// <summary>
    /// Every message in this backend is stored under UidValidity "1", and any other value is
    /// rejected. The receipt identity has the form "EAS:" + folder Id + newline + server Id. For
    /// example, folder Id "5" and identity "EAS:5\nabc" give the prefix "EAS:5\n" of length 6, and
    /// the result "abc".
    /// </summary>
    static string ServerId(MailIndex index, EasFolder folder, MailRow row)
    {
        if (row.UidValidity != "1")
            throw new InvalidOperationException("Message identity is stale.");
        var identity = index.ReceiptIdentity(row.Uid) ??
            throw new InvalidOperationException("Message identity is unavailable. Refresh this folder.");
        var prefix = "EAS:" + folder.Id + "\n";
        if (!identity.StartsWith(prefix, StringComparison.Ordinal))
            throw new InvalidOperationException("Message identity belongs to another folder.");
        return identity[prefix.Length..];
    }

    public Task MarkReadAsync(AccountSettings account, MailRow row, CancellationToken ct)
        => SetReadAsync(account, row, true, ct);

    /// <summary>
    /// Builds the request tree with the folder's sync key, folder Id and a single change for item
    /// id that sets the read flag to "1" or "0".
    /// </summary>
    public static XElement ReadRequest(string folder, string key, string id, bool read) =>
        EasWire.E(0, 5, EasWire.E(0, 28, EasWire.E(0, 15,
            EasWire.E(0, 11, key), EasWire.E(0, 18, folder), EasWire.E(0, 19, "0"),
            EasWire.E(0, 22, EasWire.E(0, 8,
                EasWire.E(0, 13, id),
                EasWire.E(0, 29, EasWire.E(2, 21, read ? "1" : "0")))))));

    /// <summary>
    /// Removing the row from the read queue happens only after the server change succeeded, so a
    /// throwing call leaves the queued entry for EasReadQueue.DrainAsync to retry.
    /// </summary>
    public async Task SetReadAsync(AccountSettings account, MailRow row, bool read, CancellationToken ct)
    {
        var storage = new MessageStorage(account);
        using var gate = Lock(storage);
        var index = new MailIndex(storage, logLookups: true);
        using var session = await EasNativeSession.OpenAsync(account, ct);
        await SetReadInSessionAsync(session, storage, index, row, read, ct);
        EasReadQueue.Remove(storage, row);
    }

    /// <summary>
    /// Expects the caller to hold the storage lock and an open session, as SetReadAsync does.
    /// </summary>
    public static async Task SetReadInSessionAsync(EasNativeSession session, MessageStorage storage, MailIndex index, MailRow row, bool read, CancellationToken ct)
    {
        var folder = EasNativeMail.MailFolders(session.Folders).Single(f => f.Name == row.Folder);
        var (state, item) = Locate(storage, index, folder, row);
        string id = item.Attribute("Id")!.Value;
        // The checkpoint is read before anything is changed, so it can be compared with the
        // snapshot's sync key at the end.
        var applied = index.EasCheckpoint(folder.Id);
        var request = ReadRequest(folder.Id, state.Attribute("SyncKey")!.Value, id, read);
        var response = EasDiscovery.Decode(await session.CommandAsync("Sync", EasWire.Encode(request), ct, 90), false, true);
        var collection = response.Element("Collections")?.Element("Collection") ?? throw new InvalidDataException("Missing read-state response.");
        var change = collection.Element("Responses")?.Element("Change");
        // A missing Change element is treated as accepted. If one is present, it must report
        // Status "1" and echo the same item Id.
        if (change != null && ((string?)change.Element("Status") != "1" || (string?)change.Element("ServerId") != id))
            throw new IOException("Read-state change rejected by server.");
        // Complete is copied from the old snapshot onto the merged one, with "false" when it was
        // absent, so the merge does not lose the initial-sync flag.
        var refreshed = EasDiscovery.ApplyInboxBatch(state, collection);
        refreshed.SetAttributeValue("Complete", state.Attribute("Complete")?.Value ?? "false");
        // The item's read flag is set locally, so the snapshot shows the change even when the
        // response carries no data for that item.
        refreshed.Element("Items")!.Elements("Item")
            .Single(i => (string?)i.Attribute("Id") == id)
            .SetElementValue("Page2Tag21", read ? "1" : "0");
        // The checkpoint is cleared before the new snapshot is written. An interruption between
        // the two steps then leads the next sync to start over instead of trusting an outdated
        // key.
        index.SaveEasCheckpoint(folder.Id, "", false);
        EasNativeMail.SaveState(EasNativeMail.StatePath(storage, folder.Id), refreshed);
        index.SetRead(row.Folder, "1", row.Uid, read, true);
        // The new sync key is kept only if the index had applied exactly the old snapshot's key
        // and the response brought no other server Commands. In any other case the checkpoint
        // stays cleared.
        if (applied.SyncKey == state.Attribute("SyncKey")!.Value && !collection.Elements("Commands").Any())
            index.SaveEasCheckpoint(folder.Id, refreshed.Attribute("SyncKey")!.Value, applied.CompletedInitialSync);
    }

    public async Task<string> MoveAsync(AccountSettings account, MailRow row, bool archive, CancellationToken ct)
    {
        // Rows handled by LocalSpecialMail return before any lock or session is opened.
        if (LocalSpecialMail.Applies(account, row, archive ? "Archive" : "Deleted Items"))
            return await LocalSpecialMail.TransferAsync(account, row, archive ? "Archive" : "Deleted Items", false, ct);
        await HeaderDownloads.EnsureAsync(account, row, ct);
        var storage = new MessageStorage(account);
        using var gate = Lock(storage);
        var index = new MailIndex(storage, logLookups: true);
        using var session = await EasNativeSession.OpenAsync(account, ct);
        var folders = EasNativeMail.MailFolders(session.Folders);
        // For archiving, the first folder named "Archive" in any letter case is used. Otherwise
        // the first folder of Type "4" is used.
        var destination = archive
            ? folders.FirstOrDefault(f => f.Name.Equals("Archive", StringComparison.OrdinalIgnoreCase))
            : folders.FirstOrDefault(f => f.Type == "4");
        if (destination == null) throw new InvalidOperationException("Destination folder is unavailable. Create or select a destination first.");
        if (LocalSpecialMail.Blocks(account, destination.Name, index))
            return await LocalSpecialMail.TransferAsync(account, row, destination.Name, false, ct);
        return await TransferInSessionAsync(session, storage, index, row, destination.Name, ct);
    }

    public async Task<string> TransferAsync(AccountSettings account, MailRow row, string destination, bool copy, CancellationToken ct)
    {
        if (LocalSpecialMail.Applies(account, row, destination))
            return await LocalSpecialMail.TransferAsync(account, row, destination, copy, ct);
        await HeaderDownloads.EnsureAsync(account, row, ct);
        // The copy check comes after the LocalSpecialMail branch, so copies it handles still
        // succeed.
        if (copy) throw new NotSupportedException("EAS does not provide the IMAP copy operation. Export an EML copy or use Move.");
        if (!File.Exists(row.FilePath)) throw new InvalidOperationException("The original EML must be archived before moving this message.");
        var storage = new MessageStorage(account);
        using var gate = Lock(storage);
        var index = new MailIndex(storage, logLookups: true);
        using var session = await EasNativeSession.OpenAsync(account, ct);
        return await TransferInSessionAsync(session, storage, index, row, destination, ct);
    }
    /// <summary>
    /// Repeats the EML check because internal callers can reach this method without going through
    /// TransferAsync. The moved message is rebuilt locally from that file.
    /// </summary>
    internal static async Task<string> TransferInSessionAsync(EasNativeSession session, MessageStorage storage, MailIndex index, MailRow row, string destination, CancellationToken ct)
    {
        if (!File.Exists(row.FilePath)) throw new InvalidOperationException("The original EML must be archived before moving this message.");
        var folders = EasNativeMail.MailFolders(session.Folders);
        EasFolder source = folders.Single(f => f.Name == row.Folder),
            target = folders.Single(f => f.Name == destination);
        if (source.Id == target.Id) throw new InvalidOperationException("Choose another folder.");
        string id = ServerId(index, source, row);
        // sourceState and sourceItem may be null when the source folder has no snapshot or the
        // item is not in it. The snapshot edits below are then skipped.
        var sourceState = EasNativeMail.LoadState(EasNativeMail.StatePath(storage, source.Id));
        var sourceItem = sourceState?.Element("Items")?.Elements("Item")
            .SingleOrDefault(i => (string?)i.Attribute("Id") == id);
        var moveRequest = EasWire.E(5, 5, EasWire.E(5, 6,
            EasWire.E(5, 7, id),
            EasWire.E(5, 8, source.Id),
            EasWire.E(5, 9, target.Id)));
        var response = EasWire.Decode(await session.CommandAsync("MoveItems", EasWire.Encode(moveRequest), ct, 90));
        var moved = response.Element(EasWire.Name(5, 10));
        // The move counts as confirmed only when all of these hold: the root element matches, the
        // status is "3", the item Id is echoed back, and a non-empty new server Id is returned.
        if (response.Name != EasWire.Name(5, 5) ||
            (string?)moved?.Element(EasWire.Name(5, 11)) != "3" ||
            (string?)moved?.Element(EasWire.Name(5, 7)) != id ||
            string.IsNullOrEmpty((string?)moved?.Element(EasWire.Name(5, 12))))
            throw new IOException("EAS move was not confirmed; synchronize before retrying.");
        var previousSourceCheckpoint = index.EasCheckpoint(source.Id);
        index.SaveEasCheckpoint(source.Id, "", false);
        if (sourceItem != null)
        {
            sourceItem.Remove();
            EasNativeMail.SaveState(EasNativeMail.StatePath(storage, source.Id), sourceState!);
        }
        string destinationId = moved!.Element(EasWire.Name(5, 12))!.Value;
        var uid = EasNativeMail.LocalId(index, target.Id, destinationId);
        // After the server has confirmed the move, the local copy is saved with
        // CancellationToken.None, so cancelling cannot leave the message moved on the server but
        // missing locally.
        await using (var file = File.OpenRead(row.FilePath))
            await PopMail.SaveAsync(file, storage, index, target.Name, uid, CancellationToken.None, "eas-confirmed-move");
        // The new local row keeps the read state of the original row.
        index.SetRead(target.Name, "1", uid, row.IsRead, true);
        index.HideMovedMessage(row);
        string destinationStatePath = EasNativeMail.StatePath(storage, target.Id);
        var destinationState = EasNativeMail.LoadState(destinationStatePath);
        var destinationItems = destinationState?.Element("Items");
        // The destination snapshot is patched only if that folder already has one. If the source
        // snapshot held the item, it is copied. Otherwise a minimal item carrying only the read
        // flag is used. Any item already holding destinationId is removed first, so Locate never
        // finds two matches.
        if (destinationItems != null)
        {
            var item = sourceItem == null
                ? new XElement("Item", new XElement("Page2Tag21", row.IsRead ? "1" : "0"))
                : new XElement(sourceItem);
            item.SetAttributeValue("Id", destinationId);
            destinationItems.Elements("Item").Where(i => (string?)i.Attribute("Id") == destinationId).Remove();
            destinationItems.Add(item);
            EasNativeMail.SaveState(destinationStatePath, destinationState!);
        }
        // The source checkpoint is restored only if it was at the same sync key as the snapshot
        // that was just edited.
        if (previousSourceCheckpoint.SyncKey == (string?)sourceState?.Attribute("SyncKey"))
            index.SaveEasCheckpoint(source.Id, previousSourceCheckpoint.SyncKey, previousSourceCheckpoint.CompletedInitialSync);
        return target.Name;
    }

    public async Task<string> CreateFolderAsync(AccountSettings account, string? parentFolder, string name, CancellationToken ct)
    {
        // Validates the name with '/' as the path separator. A parentFolder of null creates a
        // top-level folder under parent Id "0".
        name = FolderCreation.ValidateName(name, '/');
        var storage = new MessageStorage(account);
        using var gate = Lock(storage);
        using var session = await EasNativeSession.OpenAsync(account, ct);
        var folders = EasNativeMail.MailFolders(session.Folders);
        string parentId = parentFolder == null ? "0" : folders.Single(f => f.Name == parentFolder).Id;
        string sync = session.Folders.Element("SyncKey")!.Value;
        var request = EasWire.E(7, 19,
            EasWire.E(7, 18, sync), EasWire.E(7, 9, parentId),
            EasWire.E(7, 7, name), EasWire.E(7, 10, "12"));
        var response = EasWire.Decode(await session.CommandAsync("FolderCreate", EasWire.Encode(request), ct, 90));
        if (response.Name != EasWire.Name(7, 19) || (string?)response.Element(EasWire.Name(7, 12)) != "1")
            throw new IOException("EAS folder creation not confirmed. Refresh folders before retrying.");
        // Returns the local path of the new folder. For example, parent "Projects" and name "Q1"
        // give "Projects/Q1".
        return parentFolder == null ? name : parentFolder + "/" + name;
    }

    public async Task<string[]> ChangeFolderAsync(AccountSettings account, string name, string? parentName, string action, CancellationToken ct)
    {
        if (action is not ("Move" or "Delete")) throw new NotSupportedException("EAS folder copy is unavailable; use Move or export the EML archive.");
        var storage = new MessageStorage(account);
        using var gate = Lock(storage);
        using var session = await EasNativeSession.OpenAsync(account, ct);
        var folders = EasNativeMail.MailFolders(session.Folders);
        var folder = folders.Single(f => f.Name == name);
        // Only folders of Type "12" may be moved or deleted.
        if (folder.Type != "12") throw new InvalidOperationException("Default EAS folders are protected.");
        // The parent is resolved before the containment check, so an unknown parent name throws
        // from Single first.
        string parentId = parentName == null ? "0" : folders.Single(f => f.Name == parentName).Id;
        // Rejects moving a folder into itself or into one of its descendants. For name "A", the
        // parent "A/B" is refused. The parent "AB" is allowed, because the test uses "A/".
        if (parentName == name || parentName?.StartsWith(name + "/", StringComparison.Ordinal) == true)
            throw new InvalidOperationException("Choose a destination outside the source folder.");
        string sync = session.Folders.Element("SyncKey")!.Value;
        var request = action == "Delete"
            ? EasWire.E(7, 20, EasWire.E(7, 18, sync), EasWire.E(7, 8, folder.Id))
            : EasWire.E(7, 21,
                EasWire.E(7, 18, sync), EasWire.E(7, 8, folder.Id),
                EasWire.E(7, 9, parentId), EasWire.E(7, 7, name.Split('/').Last()));
        var response = EasWire.Decode(await session.CommandAsync(action == "Delete" ? "FolderDelete" : "FolderUpdate", EasWire.Encode(request), ct, 90));
        if (response.Name != request.Name || (string?)response.Element(EasWire.Name(7, 12)) != "1")
            throw new IOException("EAS folder operation not confirmed; refresh before retrying.");
        // Returns the old names of the folder and all of its descendants, taken from the folder
        // list read before the change, so callers can update their local entries.
        return folders.Where(f => f.Name == name || f.Name.StartsWith(name + "/", StringComparison.Ordinal)).Select(f => f.Name).ToArray();
    }

    /// <summary>
    /// Takes no storage lock. The message is saved as pending before the server is contacted, so it
    /// stays in Pending if any later step throws.
    /// </summary>
    public async Task<SendResult> SendAsync(AccountSettings account, MimeMessage message, MessageStorage storage, CancellationToken ct)
    {
        if (MailSubmission.Recipients(message).Length == 0 || message.From.Mailboxes.Count() != 1)
            throw new ArgumentException("Sender and recipients are required.");
        // A Message-Id is required, because the submission client Id below is derived from it.
        MessageIds.Ensure(message);
        string pending = await storage.SavePendingOutgoingAsync(message, ct);
        using var session = await EasNativeSession.OpenAsync(account, ct);
        var options = FormatOptions.Default.Clone();
        // Writes CRLF line endings and un-hides the Content-Type and Content-Transfer-Encoding
        // headers, so both appear in the MIME sent to the server.
        options.NewLineFormat = NewLineFormat.Dos;
        options.HiddenHeaders.Remove(HeaderId.ContentType);
        options.HiddenHeaders.Remove(HeaderId.ContentTransferEncoding);
        using var mime = new MemoryStream();
        await message.WriteToAsync(options, mime, ct);
        // The limit is 64 × 1024 × 1024 = 67,108,864 bytes of serialized MIME.
        if (mime.Length > 64 * 1024 * 1024)
            throw new InvalidOperationException("EAS send currently supports messages up to 64 MB.");
        // The client Id is the first 32 hex characters (16 bytes) of the SHA-256 of the
        // Message-Id. A retried send of the same message therefore reuses the same Id.
        string clientId = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(message.MessageId))).Substring(0, 32);
        var request = EasWire.E(21, 5,
            EasWire.E(21, 17, clientId), EasWire.E(21, 8),
            EasWire.Binary(21, 16, mime.ToArray()));
        byte[] body = await session.CommandAsync("SendMail", EasWire.Encode(request), ct, 90);
        // An empty response body counts as success. A non-empty body must have the expected root
        // element and a status of "1" or "118".
        if (body.Length != 0)
        {
            var response = EasWire.Decode(body);
            string? status = (string?)response.Element(EasWire.Name(21, 18));
            if (response.Name != EasWire.Name(21, 5) || (status != "1" && status != "118"))
                throw new IOException("EAS submission not confirmed. Check server Sent Items before retrying.");
        }
        // Once the server has accepted the message, a failure to archive the local copy is
        // reported in a successful result rather than thrown, so callers do not send the message
        // again.
        try { storage.MoveToOutgoingArchive(pending); }
        catch (Exception error) { return new(true, false, "Email WAS SENT via EAS; outgoing EML remains in Pending: " + error.Message); }
        return new(true, true, "Email sent via EAS with a server Sent Items copy. Local outgoing EML saved.");
    }
}
