/*
 * Implements mail operations against Exchange Web Services: syncing folders into a local archive
 * and index, sending, moving and copying items, changing folders, setting read state, permanently
 * emptying folders and locating items on the server. Most public operations first take a
 * per-storage-root lock through LockAsync and open a session through Open. They then load the
 * folder list from the cached folders.json or by discovery through FoldersAsync, and issue XML
 * requests whose replies update MailIndex and the archived message files. A sync runs
 * SendPendingReadsAsync, then SeedRecentAsync for folders that have no checkpoint, then pages of
 * SyncFolderAsync. Each page passes its items through FetchManyAsync, and every downloaded body
 * ends in SaveFetchedItemAsync. Transfers write a local copy under a new uid only after the server
 * has confirmed the move or copy.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using MailKit;
using MimeKit;

namespace DesktopMail.Core;

public sealed partial class EwsMailBackend : IMailBackend, IPermanentEmptyBackend
{
    /// <summary>
    /// One semaphore per storage root, shared by every instance because the field is static, so
    /// operations on the same local store within this process run one at a time. Keys are compared
    /// case-sensitively, unlike ReadGates. Entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new();
    /// <summary>
    /// Number of ids per MIME GetItem batch in FetchManyAsync. ChangeFolderAsync also compares
    /// folder sort priorities against this value.
    /// </summary>
    internal const int BatchSize = 10;
    /// <summary>
    /// Semaphores used only by SendReadsNowAsync, keyed case-insensitively by storage root. They
    /// are separate from Gates, so immediate read-state sends do not wait for a sync that holds the
    /// operation lock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> ReadGates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Optional source of sessions. When it is null, or it returns null, Open builds a default
    /// EwsSession from the account.
    /// </summary>
    private readonly Func<AccountSettings, EwsSession>? _sessionFactory;
    public EwsMailBackend(Func<AccountSettings, EwsSession>? factory = null) => _sessionFactory = factory;
    private EwsSession Open(AccountSettings account) => _sessionFactory?.Invoke(account) ?? new EwsSession(account);

    /// <summary>
    /// Returns the folder list, taken from the cache unless refresh is set. A cached list is used
    /// only when it parses and is non-empty. Otherwise folders are discovered on the server and the
    /// cache is rewritten. The EWS directory holding the cache is created by LockAsync.
    /// </summary>
    private static async Task<EwsFolder[]> FoldersAsync(EwsSession session, MessageStorage storage, bool refresh, CancellationToken ct)
    {
        var cache = Path.Combine(storage.Root, "EWS", "folders.json");
        if (!refresh && File.Exists(cache))
        {
            // A null or empty array counts as a cache miss, and malformed JSON is swallowed so
            // that discovery runs instead. Read errors other than JsonException propagate to the
            // caller.
            try { if (JsonSerializer.Deserialize<EwsFolder[]>(File.ReadAllText(cache)) is { Length: > 0 } cached) return cached; }
            catch (JsonException) { }
        }
        var discovered = await EwsFolders.DiscoverAsync(session, ct).ConfigureAwait(false);
        // The new list is written to a temporary file first and then renamed over the cache, so
        // the cache file is never left half-written.
        using (var json = new FileStream(cache + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(json, discovered);
            // Flush(true) pushes the bytes through to the disk before the rename below replaces
            // the old cache.
            json.Flush(true);
        }
        File.Move(cache + ".tmp", cache, true);
        return discovered;
    }

    /// <summary>
    /// Two layers of exclusion: the in-process semaphore, then the operation.lock file opened with
    /// FileShare.None, which blocks any other opener of that file while it is held. The returned
    /// Lease owns both. If creating the directory or opening the file throws, the semaphore is
    /// released before rethrowing, so a failed attempt never leaves the gate taken. Cancellation
    /// while waiting throws without acquiring anything.
    /// </summary>
    private static async Task<IDisposable> LockAsync(MessageStorage storage, CancellationToken ct)
    {
        var gate = Gates.GetOrAdd(storage.Root, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var directory = Path.Combine(storage.Root, "EWS");
            Directory.CreateDirectory(directory);
            return new Lease(gate, new FileStream(Path.Combine(directory, "operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
        }
        catch
        {
            gate.Release();
            throw;
        }
    }

    /// <summary>
    /// Disposal closes the lock file before releasing the semaphore, so the next waiter in this
    /// process can open the file as soon as it enters.
    /// </summary>
    private sealed class Lease(SemaphoreSlim gate, FileStream file) : IDisposable
    {
        public void Dispose()
        {
            file.Dispose();
            gate.Release();
        }
    }

    /// <summary>
    /// A null destination makes TransferCoreAsync pick the Archive folder or Deleted Items,
    /// depending on archive.
    /// </summary>
    public async Task<string> MoveAsync(AccountSettings account, MailRow row, bool archive, CancellationToken ct)
        => await TransferCoreAsync(account, row, null, false, archive, ct).ConfigureAwait(false);
    public Task<string> TransferAsync(AccountSettings account, MailRow row, string destination, bool copy, CancellationToken ct)
        => TransferCoreAsync(account, row, destination, copy, archive: false, ct);

    /// <summary>
    /// The interface has no batchSize parameter, so callers going through IMailBackend get the
    /// default of 50 ids per request.
    /// </summary>
    Task<IReadOnlyList<(MailRow Row, Exception? Error)>> IMailBackend.TransferManyAsync(
        AccountSettings account, IReadOnlyList<MailRow> rows, string destination, bool copy, CancellationToken ct)
        => TransferManyAsync(account, rows, destination, copy, ct);

    /// <summary>
    /// Splits rows into two paths. Rows needing special handling are transferred one at a time
    /// through TransferAsync. The rest are grouped by source folder and sent in MoveItem or
    /// CopyItem batches under a single lock and session. Results list the one-at-a-time rows first,
    /// in input order, followed by the batched rows, so the list need not match the order of rows.
    /// Per-row failures are recorded as errors, while cancellation always propagates.
    /// </summary>
    public async Task<IReadOnlyList<(MailRow Row, Exception? Error)>> TransferManyAsync(
        AccountSettings account, IReadOnlyList<MailRow> rows, string destination, bool copy, CancellationToken ct, int batchSize = 50)
    {
        var results = new List<(MailRow Row, Exception? Error)>();
        var direct = new List<MailRow>();
        foreach (var row in rows)
        {
            // These rows need steps the batch path lacks: the local special-mail handling,
            // downloading a header-only body first, or rows with no archived file or a UidValidity
            // other than "1".
            if (LocalSpecialMail.Applies(account, row, destination) || row.IsHeaderOnly || row.UidValidity != "1" || !File.Exists(row.FilePath))
            {
                try
                {
                    await TransferAsync(account, row, destination, copy, ct).ConfigureAwait(false);
                    results.Add((row, null));
                }
                catch (Exception ex) when (ex is not OperationCanceledException) { results.Add((row, ex)); }
                continue;
            }
            direct.Add(row);
        }
        // When every row took the one-at-a-time path, no lock or session is opened here.
        if (direct.Count == 0) return results;

        var storage = new MessageStorage(account);
        using var gate = await LockAsync(storage, ct).ConfigureAwait(false);
        var index = new MailIndex(storage, readOnly: true);
        using var session = Open(account);
        var folders = await FoldersAsync(session, storage, false, ct).ConfigureAwait(false);
        // The destination is matched by exact, case-sensitive name. SingleOrDefault also throws if
        // two folders share that name.
        var target = folders.SingleOrDefault(f => f.Name == destination)
            ?? throw new InvalidOperationException("Destination folder is unavailable. Choose or create a destination first.");
        // One source folder per request: the source folder is a parameter of
        // the whole ItemIds set, not of each id.
        foreach (var group in direct.GroupBy(r => r.Folder))
        {
            var source = folders.SingleOrDefault(f => f.Name == group.Key);
            // Unlike TransferCoreAsync, a batch aimed at its own folder never becomes a permanent
            // delete. Each row simply receives an error.
            if (source is null || source.Id == target.Id)
            {
                foreach (var row in group) results.Add((row, new InvalidOperationException(source is null ? "The source folder is unavailable." : "Choose a different destination. Permanent deletion is not performed here.")));
                continue;
            }
            // Math.Max guards against a zero or negative batchSize. For example, 120 rows with
            // batchSize 50 are sent as chunks of 50, 50 and 20.
            foreach (var chunk in group.Chunk(Math.Max(1, batchSize)))
            {
                var serverIds = chunk.Select(r => index.EwsServerId(source.Id, r.Uid)).ToArray();
                var replies = await session.CallItemsAsync(new XElement(EwsSession.M + (copy ? "CopyItem" : "MoveItem"),
                    new XElement(EwsSession.M + "ToFolderId", EwsSession.FolderId(target.Id)),
                    new XElement(EwsSession.M + "ItemIds", serverIds.Select(id => EwsSession.ItemId(id)))), ct).ConfigureAwait(false);
                // Replies are paired with rows by position, so a count different from the chunk
                // size aborts the whole call rather than guessing which row each reply belongs to.
                if (replies.Length != chunk.Length) throw new InvalidDataException("The server answered " + replies.Length + " of " + chunk.Length + " moves. Check " + target.Name + " on the server before moving these messages again.");
                // Commit each success immediately so a session failure partway
                // through a move can never orphan server copies whose
                // local rows were not updated yet.
                for (var i = 0; i < chunk.Length; i++)
                {
                    var row = chunk[i];
                    // Reply i belongs to chunk[i]. A reply without a ResponseCode gets the
                    // placeholder code, which fails the NoError test below.
                    var reply = replies[i]; var code = (string?)reply.Element(EwsSession.M + "ResponseCode") ?? "MissingResponseCode";
                    // A rejected item records an EwsException carrying its code, and the remaining
                    // rows of the chunk are still processed.
                    if ((string?)reply.Attribute("ResponseClass") != "Success" || code != "NoError") { results.Add((row, new EwsException(code))); continue; }
                    // When a successful reply carries no item, no local copy is written. A move
                    // still hides the source row.
                    var item = reply.Descendants(EwsSession.M + "Items").Elements().SingleOrDefault();
                    if (item is not null)
                    {
                        var targetId = EwsSession.Id(item); var key = (string?)item.Element(EwsSession.T + "ItemId")?.Attribute("ChangeKey") ?? "";
                        // The uid of the local copy comes from an identity built from the target
                        // folder id and the new server item id.
                        var uid = index.PopIdentity("EWS-MOVE:" + JsonSerializer.Serialize(new[] { target.Id, targetId })).Uid;
                        // The local copy is made from the already archived file of the source row,
                        // not downloaded again.
                        await using var original = File.OpenRead(row.FilePath);
                        // CancellationToken.None: once the server has performed the transfer, the
                        // local save is not abandoned partway through.
                        await PopMail.SaveAsync(original, storage, index, target.Name, uid, CancellationToken.None, "ews-confirmed-transfer").ConfigureAwait(false);
                        index.MapEwsItem(target.Id, target.Name, targetId, key, uid);
                        // The copy exists on the server: the new row carries that state from the start.
                        index.RecordServerState(target.Name, "1", uid, row.IsRead, "");
                    }
                    // A move hides the source row. A copy leaves it visible.
                    if (!copy) index.HideMovedMessage(row);
                    results.Add((row, null));
                }
            }
        }
        return results;
    }

    /// <summary>
    /// Single-row move, copy or delete. The header-only body download happens before this method
    /// takes the lock. DownloadBodyAsync takes the same lock itself, and neither the semaphore nor
    /// the exclusive lock file can be entered twice.
    /// </summary>
    private async Task<string> TransferCoreAsync(AccountSettings account, MailRow row, string? destination, bool copy, bool archive, CancellationToken ct)
    {
        // Used only for the special-mail check. For example, MoveAsync with archive false checks
        // "Deleted Items", but the server target below is found by folder Kind, not by that name.
        var destinationName = destination ?? (archive ? "Archive" : "Deleted Items");
        if (LocalSpecialMail.Applies(account, row, destinationName)) return await LocalSpecialMail.TransferAsync(account, row, destinationName, copy, ct);
        if (row.IsHeaderOnly)
            await DownloadBodyAsync(account, row, ct).ConfigureAwait(false);
        // Checked after any download, because DownloadBodyAsync replaces row.FilePath with the
        // path of the new file.
        if (!File.Exists(row.FilePath) || row.UidValidity != "1")
            throw new InvalidOperationException("Archive the original message before moving it.");
        var storage = new MessageStorage(account);
        using var gate = await LockAsync(storage, ct).ConfigureAwait(false);
        var index = new MailIndex(storage, readOnly: true);
        using var session = Open(account);
        var folders = await FoldersAsync(session, storage, false, ct).ConfigureAwait(false);
        // Single throws when the source folder of the row is not in the folder list.
        var source = folders.Single(f => f.Name == row.Folder);
        var target = destination is not null
            ? folders.SingleOrDefault(f => f.Name == destination)
            : archive ? folders.FirstOrDefault(f => f.Name.Equals("Archive", StringComparison.OrdinalIgnoreCase))
            : folders.FirstOrDefault(f => f.Kind == "deleteditems");
        if (target is null) throw new InvalidOperationException("Destination folder is unavailable. Choose or create a destination first.");
        // A second special-mail check, now made against the resolved server folder name and the
        // index.
        if (LocalSpecialMail.Blocks(account, target.Name, index)) return await LocalSpecialMail.TransferAsync(account, row, target.Name, copy, ct);
        // Source and target being the same folder only happens for the default delete when the row
        // already sits in Deleted Items, or for an explicit destination or archive equal to the
        // source.
        if (source.Id == target.Id)
        {
            // Permanent removal is only the dedicated Deleted Items default;
            // explicit same-folder targets (including Sent/Drafts) stay protected.
            // Copy has no permanent variant and never falls through to permanent.
            if (destination is null && !archive && !copy)
            {
                // HardDelete removes the item outright. ErrorItemNotFound is ignored because the
                // item is already gone, and the row is hidden in both cases.
                var emptyId = index.EwsServerId(source.Id, row.Uid);
                try { await session.CallAsync(new XElement(EwsSession.M + "DeleteItem",
                    new XAttribute("DeleteType", "HardDelete"), new XAttribute("SendMeetingCancellations", "SendToNone"),
                    new XElement(EwsSession.M + "ItemIds", EwsSession.ItemId(emptyId))), ct, allowMissingItems: false).ConfigureAwait(false); }
                catch (EwsException ex) when (ex.Code == "ErrorItemNotFound") { }
                index.HideMovedMessage(row);
                return target.Name;
            }
            throw new InvalidOperationException("Choose a different destination. Permanent deletion is not performed here.");
        }
        var serverId = index.EwsServerId(source.Id, row.Uid);
        var op = new XElement(EwsSession.M + (copy ? "CopyItem" : "MoveItem"),
            new XElement(EwsSession.M + "ToFolderId", EwsSession.FolderId(target.Id)),
            new XElement(EwsSession.M + "ItemIds", EwsSession.ItemId(serverId)));
        // This one is deliberately NOT retried in place (nor is SendAsync below):
        // a retry after a maybe-processed failure could duplicate the move.
        var response = await session.CallAsync(op, ct, allowMissingItems: false).ConfigureAwait(false);
        // When the reply carries no item, no local copy is created. A move still hides the source
        // row below.
        var item = response.Descendants(EwsSession.M + "Items").Elements().SingleOrDefault();
        if (item is not null)
        {
            var targetId = EwsSession.Id(item);
            // Same identity scheme as the batch path, so a row that reaches the local store by
            // either route gets the same kind of key.
            var identity = "EWS-MOVE:" + JsonSerializer.Serialize(new[] { target.Id, targetId });
            var uid = index.PopIdentity(identity).Uid;
            await using var original = File.OpenRead(row.FilePath);
            // CancellationToken.None, as in the batch path: the server has already acted, so the
            // local copy is finished regardless of cancellation.
            await PopMail.SaveAsync(original, storage, index, target.Name, uid, CancellationToken.None, "ews-confirmed-transfer").ConfigureAwait(false);
            index.MapEwsItem(target.Id, target.Name, targetId, (string?)item.Element(EwsSession.T + "ItemId")?.Attribute("ChangeKey") ?? "", uid);
            // The copy exists on the server: the new row carries that state from the start.
            index.RecordServerState(target.Name, "1", uid, row.IsRead, "");
        }
        if (!copy) index.HideMovedMessage(row);
        return target.Name;
    }

    /// <summary>
    /// Sends through CreateItem with SendAndSaveCopy, so the server keeps the copy in Sent Items.
    /// The message is saved as pending first, and only moved to the outgoing archive after the
    /// server accepts it.
    /// </summary>
    public async Task<SendResult> SendAsync(AccountSettings account, MimeMessage message, MessageStorage storage, CancellationToken ct)
    {
        // Requires at least one recipient and exactly one From mailbox.
        if (MailSubmission.Recipients(message).Length == 0 || message.From.Mailboxes.Count() != 1)
            throw new ArgumentException("Sender and recipients are required.");
        MessageIds.Ensure(message);
        // The original survives transport and copy failures as a pending outgoing message.
        var pendingPath = await storage.SavePendingOutgoingAsync(message, ct).ConfigureAwait(false);
        // The default options are cloned so the shared defaults stay untouched. Line endings
        // become CRLF, and the two headers are taken out of the hidden set so they are written
        // into the uploaded MIME.
        var options = FormatOptions.Default.Clone();
        options.NewLineFormat = NewLineFormat.Dos;
        options.HiddenHeaders.Remove(HeaderId.ContentTransferEncoding);
        options.HiddenHeaders.Remove(HeaderId.MimeVersion);
        await using var mime = new MemoryStream();
        await message.WriteToAsync(options, mime, ct).ConfigureAwait(false);
        // The limit is 64 × 1024 × 1024 = 67,108,864 bytes, checked after serialization. The
        // pending copy is already on disk at this point, and no session has been opened yet.
        if (mime.Length > 64L * 1024 * 1024) throw new InvalidOperationException("EWS send currently supports messages up to 64 MB.");
        using var session = Open(account);
        // The recipient elements are listed alongside the MIME. Recipients returns null for an
        // empty list, and LINQ to XML skips null content, so empty Cc or Bcc lists add no element.
        var request = new XElement(EwsSession.M + "CreateItem",
            new XAttribute("MessageDisposition", "SendAndSaveCopy"),
            new XElement(EwsSession.M + "SavedItemFolderId", EwsSession.Distinguished("sentitems")),
            new XElement(EwsSession.M + "Items",
                new XElement(EwsSession.T + "Message",
                    new XElement(EwsSession.T + "MimeContent", new XAttribute("CharacterSet", "UTF-8"), Convert.ToBase64String(mime.ToArray())),
                    Recipients("ToRecipients", message.To),
                    Recipients("CcRecipients", message.Cc),
                    Recipients("BccRecipients", message.Bcc)))) ;
        // Every failure, cancellation included, is wrapped in an IOException whose message warns
        // against an immediate resend. The pending copy stays where it is.
        try { await session.CallAsync(request, ct, allowMissingItems: false).ConfigureAwait(false); }
        catch (Exception ex) { throw new IOException("EWS send was not confirmed. Check server Sent Items before retrying to avoid duplicate delivery. " + ex.Message, ex); }
        // Failing to archive the pending file still reports a successful send, with a message
        // telling the user not to resend.
        try { storage.MoveToOutgoingArchive(pendingPath); }
        catch { return new(true, true, "Sent via EWS. Local outgoing EML remains in Pending; do not resend."); }
        // Exchange returns success once submitted; keep wording honest about asynchronous transport.
        return new(true, true, "Sent. A copy is in Sent Items on the server.");
    }

    /// <summary>
    /// Only bare addresses are sent. Display names are dropped.
    /// </summary>
    private static XElement? Recipients(string name, InternetAddressList list)
        => list.Mailboxes.Any() ? new XElement(EwsSession.T + name, list.Mailboxes.Select(m => new XElement(EwsSession.T + "Mailbox", new XElement(EwsSession.T + "EmailAddress", m.Address)))) : null;

    /// <summary>
    /// Creates a mail folder under the message root or under an existing parent, and returns its
    /// slash-separated path. The duplicate test is case-insensitive against the cached folder list.
    /// The parent is matched exactly and must exist, or Single throws. The cache is not rewritten
    /// here.
    /// </summary>
    public async Task<string> CreateFolderAsync(AccountSettings account, string? parentFolder, string name, CancellationToken ct)
    {
        name = FolderCreation.ValidateName(name, '/');
        var storage = new MessageStorage(account);
        using var gate = await LockAsync(storage, ct).ConfigureAwait(false);
        using var session = Open(account);
        var folders = await FoldersAsync(session, storage, false, ct).ConfigureAwait(false);
        // For example, parent "Projects" and name "2024" give "Projects/2024". With no parent, the
        // path is just the name.
        var path = parentFolder is null ? name : $"{parentFolder}/{name}";
        if (folders.Any(f => f.Name.Equals(path, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Folder already exists.");
        var request = new XElement(EwsSession.M + "CreateFolder", new XElement(EwsSession.M + "ParentFolderId", parentFolder is null ? EwsSession.Distinguished("msgfolderroot") : EwsSession.FolderId(folders.Single(f => f.Name == parentFolder).Id)),
            new XElement(EwsSession.M + "Folders", new XElement(EwsSession.T + "Folder", new XElement(EwsSession.T + "FolderClass", "IPF.Note"), new XElement(EwsSession.T + "DisplayName", name))));
        await session.CallAsync(request, ct, allowMissingItems: false).ConfigureAwait(false);
        return path;
    }

    /// <summary>
    /// Copies, moves or deletes a user folder and returns the local folder names affected. That
    /// means the folder and all its descendants for Move and Delete, and an empty array for Copy,
    /// whose source stays in place.
    /// </summary>
    public async Task<string[]> ChangeFolderAsync(AccountSettings account, string name, string? parentName, string action, CancellationToken ct)
    {
        if (action is not ("Copy" or "Move" or "Delete")) throw new ArgumentException("Unknown folder action.");
        var storage = new MessageStorage(account);
        using var gate = await LockAsync(storage, ct).ConfigureAwait(false);
        using var session = Open(account);
        var folders = await FoldersAsync(session, storage, false, ct).ConfigureAwait(false);
        var folder = folders.Single(f => f.Name == name);
        // Folders with a distinguished Kind, and folders whose sort priority is below BatchSize
        // (10), are refused.
        if (folder.Kind.Length > 0 || FolderRow.SortPriority(folder.Name) < BatchSize)
            throw new InvalidOperationException("Default folders are protected.");
        // Rejects the folder itself and its descendants as destination. For example, name "A" with
        // parent "A/B" is refused, while "AB" is allowed because the prefix test uses "A/".
        if (parentName == name || (parentName is not null && parentName.StartsWith(name + "/", StringComparison.Ordinal)))
            throw new InvalidOperationException("Choose a destination outside the source folder.");
        // Delete moves the folder to Deleted Items instead of removing it. Copy and Move become
        // CopyFolder or MoveFolder, aimed at the root when parentName is null.
        var request = action == "Delete"
            ? new XElement(EwsSession.M + "DeleteFolder", new XAttribute("DeleteType", "MoveToDeletedItems"), new XElement(EwsSession.M + "FolderIds", EwsSession.FolderId(folder.Id)))
            : new XElement(EwsSession.M + (action + "Folder"), new XElement(EwsSession.M + "ToFolderId", parentName is null
                ? EwsSession.Distinguished("msgfolderroot") : EwsSession.FolderId(folders.Single(f => f.Name == parentName).Id)),
                new XElement(EwsSession.M + "FolderIds", EwsSession.FolderId(folder.Id)));
        await session.CallAsync(request, ct, allowMissingItems: false).ConfigureAwait(false);
        return action == "Copy" ? [] : folders
            .Where(f => f.Name == name || f.Name.StartsWith(name + "/", StringComparison.Ordinal))
            .Select(f => f.Name).ToArray();
    }

    private static string IdOnly(XElement item) => EwsSession.Id(item);
    /// <summary>
    /// A missing ChangeKey becomes an empty string.
    /// </summary>
    private static (string Id, string ChangeKey) IdAndKey(XElement item) => (EwsSession.Id(item), (string?)item.Element(EwsSession.T + "ItemId")?.Attribute("ChangeKey") ?? "");

    /// <summary>True when this message is already in the local archive under its
    /// current EWS identity (and body state). Items already held are logged as
    /// seen rather than fetched again.</summary>
    internal static bool AlreadyArchived(MailIndex index, MessageStorage storage, EwsFolder folder, string id, string key, bool headersOnly, out uint uid)
    {
        uid = 0;
        // An empty key never counts as archived. Update changes reach here with an empty key,
        // which forces a fresh download even when the item is mapped. A saved ChangeKey that
        // differs from the current key also forces a download.
        if (key.Length == 0 || index.EwsItem(folder.Id, id) is not var (savedUid, savedKey) || savedKey != key) return false;
        uid = savedUid;
        var file = storage.FileFor(folder.Name, "1", savedUid);
        // In header-only mode, the header-only marker file counts as already held.
        return File.Exists(file) || (headersOnly && File.Exists(file + ".header-only"));
    }

    /// <summary>
    /// Downloads a list of items into a folder. Items that are already archived only get the run
    /// marker. The others are fetched in MIME batches with one batch prefetched ahead, or one at a
    /// time when batching does not apply. The saved callback runs once for each input item, whether
    /// it was skipped or downloaded. An empty run string skips seen-marking.
    /// </summary>
    private static async Task FetchManyAsync(EwsSession session, EwsFolder folder, (string Id, string Key)[] items,
        MailIndex index, MessageStorage storage, string run, CancellationToken ct, bool headersOnly, Func<Task> saved,
        Action<string>? timing = null)
    {
        // Items already held are logged as seen, not fetched again.
        var ids = new List<string>();
        foreach (var (id, key) in items)
            if (AlreadyArchived(index, storage, folder, id, key, headersOnly, out var uid))
            {
                // Only a non-empty run marks the item as seen in that run. The quick Inbox check
                // passes an empty run.
                if (run.Length > 0) index.MarkSeenInRun(folder.Name, "1", uid, run);
                await saved().ConfigureAwait(false);
            }
            else ids.Add(id);

        // Include-MIME requests can be large. Batching is faster; if the server
        // declines the batch contract, the original one-item protocol is used.
        var batches = ids.Chunk(BatchSize).ToArray();
        // The next batch is fetched from the server while the current one is
        // saved and indexed.
        Task<(XElement[]? Items, TimeSpan Fetch)>? prefetched = null;
        try
        { // Any exit (fallback loop, cancellation) or fetch fault must observe
          // this task, or a dropped connection strands an unobserved exception.
        for (var batchIndex = 0; batchIndex < batches.Length; batchIndex++)
        {
            var batch = batches[batchIndex];
            ct.ThrowIfCancellationRequested();
            // MIME batches: never for header-only (Include-MIME samples bodies),
            // never for a batch with repeated ids.
            if (headersOnly || batch.Length <= 1 || batch.Distinct(StringComparer.Ordinal).Count() != batch.Length)
            {
                foreach (var id in batch) { await FetchAsync(session, folder, id, index, storage, run, ct, headersOnly).ConfigureAwait(false); await saved().ConfigureAwait(false); }
                continue;
            }
            timing?.Invoke($"Downloading next batch ({batch.Length} messages) from server…");
            // Uses the task started ahead of time in the previous iteration, if there is one.
            var fetchTask = prefetched ?? FetchMimeBatchAsync(session, batch, ct);
            // A prefetch starts only when the next batch passes the same batching tests as above,
            // so any prefetched task is always the one awaited at the top of the next iteration.
            prefetched = !ct.IsCancellationRequested && batchIndex + 1 < batches.Length && batches[batchIndex + 1] is { Length: > 1 } nextBatch
                         && nextBatch.Distinct(StringComparer.Ordinal).Count() == nextBatch.Length
                ? FetchMimeBatchAsync(session, nextBatch, ct) : null;
            // If this fetch faults, the exception leaves the loop here. A prefetch already started
            // for the next batch is then handled in the finally block.
            var (fetched, networkTime) = await fetchTask.ConfigureAwait(false);
            var persistence = new Stopwatch();
            foreach (var id in batch)
            {
                ct.ThrowIfCancellationRequested();
                persistence.Start();
                // A declined batch falls back to single-item requests for this batch only. The
                // next batch is still tried as a batch.
                if (fetched is null) await FetchAsync(session, folder, id, index, storage, run, ct).ConfigureAwait(false);
                else await SaveFetchedItemAsync(fetched.Single(item => EwsSession.Id(item) == id), folder, id, index, storage, run, ct).ConfigureAwait(false);
                persistence.Stop();
                await saved().ConfigureAwait(false);
            }
            // Diagnostics separate network time from local persistence.
            timing?.Invoke(fetched is null ? $"Batch fallback: {batch.Length} items saved individually" : $"Batch {batch.Length}: server {networkTime.TotalSeconds:F1}s; save/index {persistence.Elapsed.TotalSeconds:F1}s");
        }
        }
        finally
        {
            // A fault-only continuation reads the Exception of a prefetch that was never awaited,
            // so its failure is marked as observed.
            if (prefetched is not null)
                _ = prefetched.ContinueWith(t => t.Exception, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// One GetItem with MIME for a whole batch. Null items mean the server declined the batch (an
    /// item refused, or replies that do not match the ids one for one), so the caller fetches
    /// each item on its own.
    /// </summary>
    private static async Task<(XElement[]? Items, TimeSpan Fetch)> FetchMimeBatchAsync(EwsSession session, string[] ids, CancellationToken ct)
    {
        // The stopwatch times only the server call, for the network figure in the batch
        // diagnostics.
        var clock = Stopwatch.StartNew();
        var replies = await session.CallItemsAsync(new XElement(EwsSession.M + "GetItem",
            new XElement(EwsSession.M + "ItemShape", new XElement(EwsSession.T + "BaseShape", "IdOnly"), new XElement(EwsSession.T + "IncludeMimeContent", true),
                new XElement(EwsSession.T + "AdditionalProperties", new XElement(EwsSession.T + "FieldURI", new XAttribute("FieldURI", "message:IsRead")))),
            new XElement(EwsSession.M + "ItemIds", ids.Select(id => EwsSession.ItemId(id)))), ct).ConfigureAwait(false);
        clock.Stop();
        // A single failed reply declines the whole batch.
        if (replies.Any(r => (string?)r.Attribute("ResponseClass") != "Success" || (string?)r.Element(EwsSession.M + "ResponseCode") != "NoError"))
            return (null, clock.Elapsed);
        var items = replies.SelectMany(r => r.Element(EwsSession.M + "Items")?.Elements() ?? []).ToArray();
        // Count and set must both match. For example, requesting {a, b, c} and receiving a, b, b
        // has the right count but the wrong set, so the batch is declined.
        if (items.Length != ids.Length || !items.Select(IdOnly).ToHashSet(StringComparer.Ordinal).SetEquals(ids)) return (null, clock.Elapsed);
        return (items, clock.Elapsed);
    }

    /// <summary>
    /// The quick new-mail check: Inbox items received since the given time that are not archived
    /// yet are downloaded, without waiting for the full reconciliation.
    /// </summary>
    private async Task CheckNewInboxMailAsync(AccountSettings account, EwsFolder[] folders, MailIndex index, MessageStorage storage,
        IProgress<SyncProgress>? progress, DateTimeOffset since, CancellationToken ct)
    {
        // Without a folder of Kind "inbox", nothing is checked. A separate session is opened,
        // independent of the one used by the sync.
        if (folders.FirstOrDefault(f => f.Kind == "inbox") is not { } inbox) return;
        using var session = Open(account);
        // Lists at most the first 100 Inbox items received at or after since. The timestamp is
        // formatted in UTC to whole seconds with the invariant culture.
        var response = await session.CallAsync(new XElement(EwsSession.M + "FindItem", new XAttribute("Traversal", "Shallow"),
            new XElement(EwsSession.M + "ItemShape", new XElement(EwsSession.T + "BaseShape", "IdOnly")),
            new XElement(EwsSession.M + "IndexedPageItemView", new XAttribute("MaxEntriesReturned", 100), new XAttribute("Offset", 0), new XAttribute("BasePoint", "Beginning")),
            new XElement(EwsSession.M + "Restriction", new XElement(EwsSession.T + "IsGreaterThanOrEqualTo",
                new XElement(EwsSession.T + "FieldURI", new XAttribute("FieldURI", "item:DateTimeReceived")),
                new XElement(EwsSession.T + "FieldURIOrConstant", new XElement(EwsSession.T + "Constant",
                    new XAttribute("Value", since.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture)))))),
            new XElement(EwsSession.M + "ParentFolderIds", EwsSession.FolderId(inbox.Id))), ct).ConfigureAwait(false);
        var items = response.Descendants(EwsSession.T + "Items").Elements().Select(IdAndKey).ToArray();
        // The counter lives in the closure and is reported against the number of listed items,
        // skipped ones included.
        var saved = 0;
        await FetchManyAsync(session, inbox, items, index, storage, "", ct, account.DownloadHeadersOnly, () =>
        {
            saved++; progress?.Report(new(inbox.Name, saved, items.Length, "Downloading new Inbox mail", true, "New mail", saved));
            return Task.CompletedTask;
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes the lock, forces a fresh folder discovery that also rewrites the cache, and stores the
    /// result in the index.
    /// </summary>
    public async Task DiscoverFoldersAsync(AccountSettings account, MailIndex index, CancellationToken ct)
    { using var gate = await LockAsync(new MessageStorage(account), ct).ConfigureAwait(false); using var session = Open(account); EwsFolders.UpdateIndex(index, await FoldersAsync(session, new MessageStorage(account), true, ct).ConfigureAwait(false)); }

    /// <summary>
    /// Full or single-folder sync. It sends pending read states, seeds folders that have never been
    /// synced, then syncs each selected folder from its checkpoint. Between steps the InboxPriority
    /// object can run quick Inbox checks. Per-folder failures are collected and reported together
    /// at the end.
    /// </summary>
    public async Task SyncAsync(AccountSettings account, MailIndex index, MessageStorage storage, IProgress<SyncProgress>? progress, CancellationToken ct, string? folderName = null)
    {
        using var gate = await LockAsync(storage, ct).ConfigureAwait(false);
        using var session = Open(account);
        progress?.Report(new(string.Empty, 0, -1, "Connecting to EWS", false, "Connecting"));
        // Forwards every retry of the session to progress, including the attempt number and the
        // total number of retry delays.
        session.Retried += (operation, attempt, error) => progress?.Report(new(string.Empty, 0, -1, $"Connection problem ({operation}); trying again ({attempt} of {EwsSession.RetryDelays.Length}): {error.Message}", false, "Retrying"));
        // Only a full sync refreshes the folder list. A single-folder sync uses the cache.
        var folders = await FoldersAsync(session, storage, folderName is null, ct).ConfigureAwait(false);
        EwsFolders.UpdateIndex(index, folders);
        var newMailFetched = 0;
        // The status callback resets the new-mail counter whenever a status starts with
        // "Checking".
        using var priority = new InboxPriority(storage.Root, (since, token) => CheckNewInboxMailAsync(account, folders, index, storage, progress, since, token)
            , status => { if (status.StartsWith("Checking")) newMailFetched = 0; progress?.Report(new("New Inbox mail", newMailFetched, -1, status, true, "New mail")); },
            null, TimeSpan.FromMinutes(3), account.PauseExtraInboxChecks);
        // New-mail checks must not wait behind a full mailbox reconciliation.
        if (NewMailCheck.Active) { InboxPriority.Request(storage.Root, true); await priority.CheckAsync(ct).ConfigureAwait(false); return; }
        // A non-empty run id on the Inbox checkpoint means an earlier pass over the Inbox did not
        // complete, so a quick check runs before anything else.
        if (folders.FirstOrDefault(f => f.Kind == "inbox") is { } inboxFolder && index.EwsCheckpoint(inboxFolder.Id).LastReadChecksum.Length > 0)
        { InboxPriority.Request(storage.Root, false); await priority.CheckAsync(ct).ConfigureAwait(false); }

        // Read states queued earlier are sent before any download.
        await SendPendingReadsAsync(session, index, storage, folders, ct).ConfigureAwait(false);
        var selected = new List<EwsFolder>();
        // Folders are visited in policy priority order. Each folder inherits the Junk and Trash
        // attributes of itself and its ancestors. Because & binds tighter than |, a folder
        // "Junk/Old" under a Junk-flagged "Junk" gets the Junk flag.
        foreach (var folder in folders.OrderBy(f => FolderSyncPolicy.Priority(f.Name, f.Attributes)))
        {
            // A sync limited to one folder downloads nothing else.
            var folderAttributes = folders.Where(p => folder.Name == p.Name || folder.Name.StartsWith(p.Name + "/", StringComparison.Ordinal))
                .Aggregate(folder.Attributes, (a, p) => a | p.Attributes & (FolderAttributes.Junk | FolderAttributes.Trash));
            // Skips folders other than the requested one, and folders the sync policy disables.
            // After a completed sync with InboxFirstDownloads, a full sync also skips every folder
            // except the Inbox and the folder currently open.
            if (folderName is not null && folder.Name != folderName || !FolderSyncPolicy.IsEnabled(account, folder.Name, folderAttributes, '/')
                || folderName is null && AccountLocalInfo.HasCompletedSync(storage) && account.InboxFirstDownloads && folder.Kind is not "inbox" && folder.Name != account.OpenMailFolder)
                continue;
            selected.Add(folder);
        }
        // A folder that fails is skipped and retried at the next sync.
        var failed = new List<string>();
        // On a full sync, every selected folder that has items and no checkpoint gets its recent
        // mail first, before any folder runs its full sync.
        if (folderName is null)
        foreach (var folder in selected.Where(f => f.Total > 0
            && index.EwsCheckpoint(f.Id) is { SyncState: "", LastReadChecksum: "" }))
        {
            try { await SeedRecentAsync(session, folder, index, storage, progress, ct, account.DownloadHeadersOnly, priority).ConfigureAwait(false); }
            catch (Exception ex) when (!ct.IsCancellationRequested && ex is not OutOfMemoryException)
            { failed.Add(folder.Name); progress?.Report(new(folder.Name, 0, folder.Total, "Recent mail could not be downloaded; it is tried again at the next sync. " + ex.Message, false, "Failed")); }
        }
        foreach (var folder in selected)
        {
            // Errors are caught only when more than one folder is selected. A single-folder sync
            // lets the error reach the caller directly.
            try { await SyncFolderAsync(session, folder, index, storage, progress, ct, account.DownloadHeadersOnly, priority).ConfigureAwait(false); }
            catch (Exception ex) when (!ct.IsCancellationRequested && ex is not OutOfMemoryException && selected.Count > 1)
            { if (!failed.Contains(folder.Name)) failed.Add(folder.Name); progress?.Report(new(folder.Name, 0, folder.Total, "Folder sync stopped; it continues from where it stopped at the next sync: " + ex.Message, false, "Failed")); }
        }
        // Names up to three failed folders, followed by an ellipsis when there are more.
        if (failed.Count > 0) throw new IOException(failed.Count + " folder(s) need another attempt (" + string.Join(", ", failed.Take(3)) + (failed.Count > 3 ? ", …" : "") + "); all other folders were synchronized.");
        progress?.Report(new(folderName ?? "", 0, 0, "Up to date · waiting for new mail", true, "Complete"));
    }

    private static async Task SeedRecentAsync(EwsSession session, EwsFolder folder, MailIndex index, MessageStorage storage,
        IProgress<SyncProgress>? progress, CancellationToken ct, bool headersOnly, InboxPriority? priority)
    {
        // Each seed gets a fresh run id, which later marks the items seen during this pass.
        var run = Guid.NewGuid().ToString("N"); var count = 0;
        progress?.Report(new(folder.Name, 0, folder.Total, "Downloading recent mail", false, "Opening"));
        var recent = await new EwsRecentListing(session, folder).PageAsync(0, 50, ct).ConfigureAwait(false);
        // The checkpoint is saved with an empty sync state and the run id before downloading. From
        // then on, the folder no longer counts as unseeded, and SyncFolderAsync starts its
        // SyncFolderItems pass under this run.
        index.SaveEwsCheckpoint(folder.Id, "", run);
        await FetchManyAsync(session, folder, recent.Items.Select(IdAndKey).ToArray(), index, storage, run, ct, headersOnly, async () =>
        {
            count++; progress?.Report(new(folder.Name, count, folder.Total, "Downloading recent mail", true, "Downloading", count));
            if (priority != null) await priority.CheckAsync(ct).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks deletion candidates with the server before retiring them locally. An item counts as
    /// missing when the server reports it not found, or when it sits under a different parent
    /// folder. Any incomplete or mismatched answer throws, and no local message is retired.
    /// </summary>
    internal static async Task ReconcileRecentAsync(EwsSession session, EwsFolder folder, MailIndex index, (string ServerId, uint Uid)[] candidates, CancellationToken ct)
    {
        if (candidates.Length == 0) return;
        var response = await session.CallAsync(new XElement(EwsSession.M + "GetItem",
            new XElement(EwsSession.M + "ItemShape", new XElement(EwsSession.T + "BaseShape", "IdOnly"),
                new XElement(EwsSession.T + "AdditionalProperties", new XElement(EwsSession.T + "FieldURI", new XAttribute("FieldURI", "item:ParentFolderId")))),
            new XElement(EwsSession.M + "ItemIds", candidates.Select(x => EwsSession.ItemId(x.ServerId)))), ct, allowMissingItems: true)
            .ConfigureAwait(false);
        var reply = response.Element(EwsSession.M + "ResponseMessages")?.Elements().ToArray() ?? throw new InvalidDataException("Missing EWS deletion verification.");
        if (reply.Length != candidates.Length) throw new InvalidDataException("Incomplete EWS deletion verification; local messages retained.");
        var missing = new List<uint>();
        for (var i = 0; i < reply.Length; i++)
        {
            if ((string?)reply[i].Element(EwsSession.M + "ResponseCode") == "ErrorItemNotFound") { missing.Add(candidates[i].Uid); continue; }
            var found = reply[i].Element(EwsSession.M + "Items")?.Elements().SingleOrDefault() ?? throw new InvalidDataException("Missing EWS item verification.");
            if (EwsSession.Id(found) != candidates[i].ServerId) throw new InvalidDataException("EWS verification identity mismatch; local messages retained.");
            var parent = (string?)found.Element(EwsSession.T + "ParentFolderId")?.Attribute("Id");
            // A reply without a ParentFolderId keeps the item.
            if (parent is not null && parent != folder.Id) missing.Add(candidates[i].Uid);
        }
        // A cancellation arriving after verification still prevents the local retirement.
        ct.ThrowIfCancellationRequested();
        index.RetireEasItems(folder.Name, missing);
    }

    /// <summary>
    /// Syncs one folder. It seeds the folder if needed, upgrades header-only messages to full
    /// bodies, then pages through SyncFolderItems. Each page is applied and its new checkpoint
    /// saved before the next request, until the server reports the last item in range.
    /// </summary>
    private static async Task SyncFolderAsync(EwsSession session, EwsFolder folder, MailIndex index, MessageStorage storage,
        IProgress<SyncProgress>? progress, CancellationToken ct, bool headersOnly = false, InboxPriority? priority = null)
    {
        var checkpoint = index.EwsCheckpoint(folder.Id);
        var reset = false;
        var count = 0;
        // A folder without any checkpoint starts with its recent mail.
        if (checkpoint is { SyncState.Length: 0, LastReadChecksum.Length: 0 }) { await SeedRecentAsync(session, folder, index, storage, progress, ct, headersOnly, priority).ConfigureAwait(false); checkpoint = index.EwsCheckpoint(folder.Id); }
        // Messages saved as header-only are upgraded to the full body without
        // waiting for the server to report the item as changed.
        if (!headersOnly)
            foreach (var uid in index.HeaderUids(folder.Name))
            {
                // Header-only messages are fetched with full MIME under the current run id of the
                // checkpoint.
                await FetchAsync(session, folder, index.EwsServerId(folder.Id, uid), index, storage, checkpoint.LastReadChecksum, ct, false);
                if (priority != null) await priority.CheckAsync(ct).ConfigureAwait(false);
            }
        while (true)
        {
            if (priority != null) await priority.CheckAsync(ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            XElement body;
            try
            {
                // Asks for up to 100 changes per page. The SyncState element is left out when the
                // state is empty, which makes the server start from the beginning.
                body = await session.CallAsync(new XElement(EwsSession.M + "SyncFolderItems",
                    new XElement(EwsSession.M + "ItemShape", new XElement(EwsSession.T + "BaseShape", "IdOnly")),
                    new XElement(EwsSession.M + "SyncFolderId", EwsSession.FolderId(folder.Id)),
                    checkpoint.SyncState.Length == 0 ? null : new XElement(EwsSession.M + "SyncState", checkpoint.SyncState),
                    new XElement(EwsSession.M + "MaxChangesReturned", 100), new XElement(EwsSession.M + "SyncScope", "NormalItems")), ct, allowMissingItems: false).ConfigureAwait(false);
            }
            catch (EwsException ex) when (ex.Code == "ErrorInvalidSyncStateData" && !reset)
            {
                reset = true;
                checkpoint = ("", Guid.NewGuid().ToString("N"));
                index.SaveEwsCheckpoint(folder.Id, "", checkpoint.LastReadChecksum);
                continue;
            }
            var result = body.Element(EwsSession.M + "ResponseMessages")!.Elements().Single();
            // The next sync state must be present and non-empty.
            var next = (string?)result.Element(EwsSession.M + "SyncState") ?? throw new InvalidDataException("Missing EWS sync checkpoint.");
            if (next.Length == 0) throw new InvalidDataException("Empty EWS sync checkpoint.");
            var complete = (string?)result.Element(EwsSession.M + "IncludesLastItemInRange") switch { "true" => true, "false" => false, _ => throw new InvalidDataException("Missing EWS sync completion state.") };
            // An incomplete page that returns the same state it was given would make this loop
            // repeat forever, so it throws instead.
            if (!complete && next == checkpoint.SyncState) throw new InvalidDataException("EWS synchronization made no progress.");
            var changes = (result.Element(EwsSession.M + "Changes") ?? throw new InvalidDataException("Missing EWS change list.")).Elements().ToArray();
            for (var cursor = 0; cursor < changes.Length; cursor++)
            {
                var change = changes[cursor]; ct.ThrowIfCancellationRequested();
                // Consecutive Create and Update changes, up to 100 of them, are gathered into one
                // FetchManyAsync call. Updates get an empty key so that AlreadyArchived fetches
                // them again.
                if (change.Name.LocalName is "Create" or "Update")
                {
                    var items = new List<(string Id, string Key)>();
                    while (cursor < changes.Length && changes[cursor].Name.LocalName is "Create" or "Update" && items.Count < 100)
                    { var metadataOnly = changes[cursor].Name.LocalName == "Update"; var item = IdAndKey(changes[cursor++].Elements().Single()); items.Add(metadataOnly ? (item.Id, "") : item); }
                    // The inner loop stops one past the last gathered change. Stepping back lets
                    // the outer cursor++ land on it. For example, with changes C, C, U, D the
                    // inner loop leaves cursor at 3, the decrement sets 2, and the outer loop then
                    // handles D at 3.
                    cursor--;
                    await FetchManyAsync(session, folder, items.ToArray(), index, storage, checkpoint.LastReadChecksum, ct, headersOnly, async () => { count++; progress?.Report(new(folder.Name, count, folder.Total, "Downloading mail", true, "Downloading", count)); if (priority != null) await priority.CheckAsync(ct).ConfigureAwait(false); }, text => progress?.Report(new(folder.Name, count, folder.Total, text, false, "Downloading", count))).ConfigureAwait(false);
                }
                else if (change.Name.LocalName is "Delete" or "ReadFlagChange")
                {
                    // Deletes and read-flag changes affect only items the index has mapped.
                    // Unknown items are just counted.
                    if (index.EwsItem(folder.Id, EwsSession.Id(change)) is var (uid, _))
                    {
                        // A read-flag change without an IsRead element sets the item unread.
                        if (change.Name.LocalName == "Delete") index.RetireEasItems(folder.Name, [uid]);
                        else index.SetRead(folder.Name, "1", uid, (bool?)change.Element(EwsSession.T + "IsRead") ?? false, true);
                    }
                    count++; progress?.Report(new(folder.Name, count, folder.Total, "Updating read and deleted messages", true, "Downloading", count));
                    if (priority != null) await priority.CheckAsync(ct).ConfigureAwait(false);
                }
                else throw new InvalidDataException("Unsupported EWS sync change: " + change.Name.LocalName);
            }
            // The new checkpoint is saved only after the page's changes are stored.
            if (complete && checkpoint.LastReadChecksum.Length > 0) index.CompleteServerSnapshot(folder.Name, "1", checkpoint.LastReadChecksum);
            checkpoint = (next, complete ? "" : checkpoint.LastReadChecksum);
            index.SaveEwsCheckpoint(folder.Id, checkpoint.SyncState, checkpoint.LastReadChecksum);
            if (priority != null) await priority.CheckAsync(ct).ConfigureAwait(false);
            if (complete) break;
        }
        // Runs only after the last page has been applied.
        index.SetFolder(folder.Name, "1");
        progress?.Report(new(folder.Name, count, folder.Total, "Folder up to date", true, "Complete"));
    }

    // Header-only variant of FetchAsync: metadata and flags, never the body.
    private static async Task FetchHeaderAsync(EwsSession session, EwsFolder folder, string id, MailIndex index, MessageStorage storage, string run, CancellationToken ct)
    {
        XElement response;
        try
        {
            response = await session.CallAsync(new XElement(EwsSession.M + "GetItem",
                new XElement(EwsSession.M + "ItemShape", new XElement(EwsSession.T + "BaseShape", "IdOnly"), new XElement(EwsSession.T + "IncludeMimeContent", false),
                    new XElement(EwsSession.T + "AdditionalProperties", new[] { "item:Subject", "item:DateTimeReceived", "message:From", "message:ToRecipients", "item:HasAttachments", "message:IsRead" }
                        .Select(f => new XElement(EwsSession.T + "FieldURI", new XAttribute("FieldURI", f))))),
                new XElement(EwsSession.M + "ItemIds", EwsSession.ItemId(id))), ct, allowMissingItems: false);
        }
        catch (EwsException ex) when (ex.Code == "ErrorItemNotFound")
        {
            if (index.EwsItem(folder.Id, id) is var (uid, _)) index.RetireEasItems(folder.Name, [uid]);
            return;
        }
        var item = response.Descendants(EwsSession.M + "Items").Elements().Single();
        if (EwsSession.Id(item) != id) throw new InvalidDataException("EWS header identity mismatch.");
        var key = (string?)item.Element(EwsSession.T + "ItemId")?.Attribute("ChangeKey") ?? "";
        var existing = index.EwsItem(folder.Id, id);
        // The existing uid is kept only when the ChangeKey is unchanged. Otherwise a new identity
        // built from the folder id, item id and key supplies a new uid.
        var headerUid = existing is not null && existing.Value.Key == key ? existing.Value.Uid : index.PopIdentity("EWS-HEADER:" + JsonSerializer.Serialize(new[] { folder.Id, id, key })).Uid;
        var received = (string?)item.Element(EwsSession.T + "DateTimeReceived") ?? "";
        // Parsable dates are normalized to round-trip UTC form. An unparsable value is stored
        // exactly as received.
        if (DateTimeOffset.TryParse(received, out var receivedAt)) received = receivedAt.ToUniversalTime().ToString("o");
        index.StoreHeader(storage, folder.Name, headerUid, (string?)item.Element(EwsSession.T + "Subject") ?? "",
            Recipients("From"), Recipients("ToRecipients"), received, (bool?)item.Element(EwsSession.T + "IsRead") ?? false,
            (bool?)item.Element(EwsSession.T + "HasAttachments") ?? false);
        index.MapEwsItem(folder.Id, folder.Name, id, key, headerUid);
        index.RecordServerState(folder.Name, "1", headerUid, (bool?)item.Element(EwsSession.T + "IsRead") ?? false, run);

        // Joins the mailboxes of the element as formatted name and address pairs. An absent
        // element gives an empty string.
        string Recipients(string element)
            => string.Join(", ", item.Element(EwsSession.T + element)?.Descendants(EwsSession.T + "Mailbox")
                .Select(m => new MailboxAddress((string?)m.Element(EwsSession.T + "Name") ?? "", (string?)m.Element(EwsSession.T + "EmailAddress") ?? "").ToString()) ?? []);
    }

    /// <summary>
    /// Downloads one item with full MIME and saves it, or delegates to FetchHeaderAsync in
    /// header-only mode. An item missing on the server is retired locally when it is mapped.
    /// </summary>
    private static async Task FetchAsync(EwsSession session, EwsFolder folder, string id, MailIndex index, MessageStorage storage, string run, CancellationToken ct, bool headersOnly = false)
    {
        if (headersOnly) { await FetchHeaderAsync(session, folder, id, index, storage, run, ct); return; }
        XElement response;
        try
        {
            response = await session.CallAsync(new XElement(EwsSession.M + "GetItem",
                new XElement(EwsSession.M + "ItemShape", new XElement(EwsSession.T + "BaseShape", "IdOnly"), new XElement(EwsSession.T + "IncludeMimeContent", true),
                    new XElement(EwsSession.T + "AdditionalProperties", new XElement(EwsSession.T + "FieldURI", new XAttribute("FieldURI", "message:IsRead")))),
                new XElement(EwsSession.M + "ItemIds", EwsSession.ItemId(id))), ct, allowMissingItems: false).ConfigureAwait(false);
        }
        catch (EwsException ex) when (ex.Code == "ErrorItemNotFound")
        {
            if (index.EwsItem(folder.Id, id) is var (uid, _)) index.RetireEasItems(folder.Name, [uid]);
            return;
        }
        var item = response.Descendants(EwsSession.M + "Items").Elements().Single();
        // A reply naming a different item is rejected instead of being saved under the requested
        // id.
        if (EwsSession.Id(item) != id) throw new InvalidDataException("EWS returned a different message identity.");
        await SaveFetchedItemAsync(item, folder, id, index, storage, run, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Decodes the MIME of an item, saves it under a uid derived from its content, and commits the
    /// mapping, read state and run in the index.
    /// </summary>
    private static async Task SaveFetchedItemAsync(XElement item, EwsFolder folder, string id,
        MailIndex index, MessageStorage storage, string run, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var mime = Convert.FromBase64String((string?)item.Element(EwsSession.T + "MimeContent") ?? throw new InvalidDataException("EWS omitted MIME content; checkpoint retained for retry."));
        // 64 << 20 = 67,108,864 bytes. The throw leaves the checkpoint unchanged, so the same page
        // is retried at the next sync.
        if (mime.Length == 0 || mime.Length > 64 << 20) throw new InvalidDataException("EWS MIME exceeds 64 MB or is empty; checkpoint retained.");
        // The identity includes the SHA-256 of the MIME, so changed content on the same item id
        // yields a different identity.
        var identity = "EWS:" + JsonSerializer.Serialize(new[] { folder.Id, id, Convert.ToHexString(SHA256.HashData(mime)) });
        var uid = index.PopIdentity(identity).Uid;
        await PopMail.SaveAsync(new MemoryStream(mime, false), storage, index, folder.Name, uid, ct, "ews-server-mime").ConfigureAwait(false);
        // The annotations of a previously mapped header-only file are carried over to the new full
        // file.
        if (index.EwsItem(folder.Id, id) is var (oldUid, _))
            index.PromoteHeaderAnnotations(storage.FileFor(folder.Name, "1", oldUid) + ".header-only", storage.FileFor(folder.Name, "1", uid));
        index.CommitEwsDownload(folder.Id, folder.Name, id, (string?)item.Element(EwsSession.T + "ItemId")?.Attribute("ChangeKey") ?? "",
            uid, (bool?)item.Element(EwsSession.T + "IsRead") ?? false, run, identity);
    }

    /// <summary>
    /// Makes sure a row has its full body on disk, downloading it if needed. The row is then
    /// updated in place with the uid and path of the body. The index must already map the server id
    /// of the row, because the null-forgiving access throws otherwise.
    /// </summary>
    public async Task DownloadBodyAsync(AccountSettings account, MailRow row, CancellationToken ct)
    {
        var storage = new MessageStorage(account);
        using var gate = await LockAsync(storage, ct);
        using var session = Open(account);
        var index = new MailIndex(storage, readOnly: true);
        var folders = await FoldersAsync(session, storage, false, ct);
        var folder = folders.Single(f => f.Name == row.Folder);
        var id = index.EwsServerId(folder.Id, row.Uid);
        var oldPath = row.FilePath;
        var identity = index.EwsItem(folder.Id, id)!.Value;
        // The download is skipped when the mapped uid already has an archived message.
        if (!index.HasArchivedMessage(row.Folder, "1", identity.Uid)) await FetchAsync(session, folder, id, index, storage, "", ct, false);
        // A later-created identity replaces the local file.
        identity = index.EwsItem(folder.Id, id)!.Value;
        var path = storage.FileFor(row.Folder, "1", identity.Uid);
        // When the fetch retired the item because it was missing on the server, no file exists and
        // this throws, leaving the headers in place.
        if (!File.Exists(path)) throw new IOException("Message is no longer available on the server. Its headers remain saved.");
        // Annotations move from the previous file path of the row to the downloaded file.
        index.PromoteHeaderAnnotations(oldPath, path);
        row.Uid = identity.Uid; row.FilePath = path;
    }

    /// <summary>Sends read states that failed earlier. Entries are kept until
    /// sent; after five failed attempts a message is acknowledged so a dead
    /// item cannot stall the rest forever.</summary>
    internal static async Task<int> SendPendingReadsAsync(EwsSession session, MailIndex index, MessageStorage storage, IReadOnlyList<EwsFolder> folders, CancellationToken ct)
    {
        // Counts only entries actually sent.
        var sent = 0;
        foreach (var pending in index.PendingEwsReads())
        {
            ct.ThrowIfCancellationRequested();
            var folder = folders.FirstOrDefault(f => f.Name == pending.Folder);
            // done decides whether the entry is removed below. A missing folder or a missing
            // message ends the entry at once.
            string? problem = null; var done = true;
            if (folder is null) problem = "its folder is no longer on the server";
            else try { await SetReadCoreAsync(session, index, folder, pending.Uid, true, ct).ConfigureAwait(false); sent++; }
                catch (EwsException ex) when (ex.Code == "ErrorItemNotFound") { problem = "the message is no longer on the server"; }
                catch (Exception ex) when ((ex is EwsException or InvalidOperationException or InvalidDataException or IOException or Microsoft.Data.Sqlite.SqliteException or HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested) { problem = ex.Message; done = index.EwsReadAttempt(pending.Folder, pending.Uid) >= 5; }
            // Failure to write the log note is ignored.
            if (problem is not null) try { SyncLog.Note(storage.Root, "Read status not sent to the server for 1 message in " + pending.Folder + ": " + problem + (done ? "" : " (will try again)")); } catch (IOException) { }
            if (done) index.RemoveEwsRead(pending.Folder, pending.Uid);
        }
        return sent;
    }

    /// <summary>Immediate variant for checkbox actions and Mark all as read.</summary>
    public async Task<int> SendReadsNowAsync(AccountSettings account, CancellationToken ct)
    {
        var storage = new MessageStorage(account);
        var index = new MailIndex(storage, readOnly: true);
        // When nothing is queued, this returns before taking the read gate or opening a session.
        if (index.PendingEwsReads().Length == 0) return 0;
        var readGate = ReadGates.GetOrAdd(storage.Root, _ => new SemaphoreSlim(1, 1));
        // Only the read gate is taken here, not LockAsync, so this can run while another operation
        // holds the operation lock.
        await readGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var session = Open(account);
            var folders = await FoldersAsync(session, storage, false, ct).ConfigureAwait(false);
            return await SendPendingReadsAsync(session, index, storage, folders, ct).ConfigureAwait(false);
        }
        finally { readGate.Release(); }
    }

    public Task MarkReadAsync(AccountSettings account, MailRow row, CancellationToken ct) => SetReadAsync(account, row, true, ct);

    /// <summary>
    /// Sets the read state of one row on the server and locally, then drops any queued read entry
    /// for that row.
    /// </summary>
    public async Task SetReadAsync(AccountSettings account, MailRow row, bool read, CancellationToken ct)
    {
        var storage = new MessageStorage(account);
        using var gate = await LockAsync(storage, ct).ConfigureAwait(false);
        using var session = Open(account);
        var index = new MailIndex(storage, readOnly: true);
        var folders = await FoldersAsync(session, storage, false, ct).ConfigureAwait(false);
        var folder = folders.Single(f => f.Name == row.Folder);
        await SetReadCoreAsync(session, index, folder, row.Uid, read, ct).ConfigureAwait(false);
        index.RemoveEwsRead(row.Folder, row.Uid);
    }

    /// <summary>
    /// First reads the current ChangeKey of the item, because the UpdateItem request names the item
    /// by id and key. The local read state is updated only after the server call succeeds.
    /// </summary>
    private static async Task SetReadCoreAsync(EwsSession session, MailIndex index, EwsFolder folder, uint uid, bool read, CancellationToken ct)
    {
        var id = index.EwsServerId(folder.Id, uid);
        var current = (await session.CallAsync(new XElement(EwsSession.M + "GetItem", new XElement(EwsSession.M + "ItemShape", new XElement(EwsSession.T + "BaseShape", "IdOnly")), new XElement(EwsSession.M + "ItemIds", EwsSession.ItemId(id))), ct, allowMissingItems: false).ConfigureAwait(false))
            .Descendants(EwsSession.M + "Items").Elements().Single();
        if (EwsSession.Id(current) != id) throw new InvalidDataException("EWS read-state identity mismatch.");
        // A missing ChangeKey throws before any update is sent.
        var key = (string?)current.Element(EwsSession.T + "ItemId")?.Attribute("ChangeKey") ?? throw new InvalidDataException("Missing EWS change key.");
        var request = new XElement(EwsSession.M + "UpdateItem", new XAttribute("ConflictResolution", "AutoResolve"), new XAttribute("MessageDisposition", "SaveOnly"),
            new XElement(EwsSession.M + "ItemChanges", new XElement(EwsSession.T + "ItemChange", EwsSession.ItemId(id, key),
                new XElement(EwsSession.T + "Updates", new XElement(EwsSession.T + "SetItemField",
                    new XElement(EwsSession.T + "FieldURI", new XAttribute("FieldURI", "message:IsRead")),
                    new XElement(EwsSession.T + "Message", new XElement(EwsSession.T + "IsRead", read)))))));
        await session.CallAsync(request, ct, allowMissingItems: false).ConfigureAwait(false);
        index.SetRead(folder.Name, "1", uid, read, true);
    }

    /// <summary>One lock span and one EWS connection for a whole permanent
    /// empty. A batch answered incompletely or rejected is retried item by
    /// item, because Exchange may apply part of a batch.</summary>
    public async Task<IPermanentEmptySession> OpenEmptySessionAsync(AccountSettings account, CancellationToken ct)
    {
        var storage = new MessageStorage(account);
        var lease = await LockAsync(storage, ct).ConfigureAwait(false);
        EwsSession? session = null;
        try
        {
            session = Open(account);
            // The folder list is refreshed so the folder ids used for listing and deleting are
            // current.
            var folders = await FoldersAsync(session, storage, true, ct).ConfigureAwait(false);
            var index = new MailIndex(storage, readOnly: true);
            var active = session;
            // Shared by every batch in this empty session. Once it is switched off, every later
            // batch is deleted item by item.
            var batching = true;
            // Deletes one item. An item that is already gone is treated as deleted.
            Func<PermanentEmptyItem, CancellationToken, Task> deleteAsync = async (item, token) =>
            {
                try
                {
                    await active.CallAsync(new XElement(EwsSession.M + "DeleteItem",
                        new XAttribute("DeleteType", "HardDelete"), new XAttribute("SendMeetingCancellations", "SendToNone"),
                        new XElement(EwsSession.M + "ItemIds", EwsSession.ItemId(item.Id))), token, allowMissingItems: false).ConfigureAwait(false);
                }
                catch (EwsException ex) when (ex.Code == "ErrorItemNotFound") { }
            };
            // Batches of up to 50 items are deleted in one request.
            return new PermanentEmptySession(async (name, token) =>
            {
                // Listing is allowed only for folders that count as special for permanent
                // emptying. The Inbox, Sent Items and Drafts are refused even when they match.
                var folder = folders.Single(f => f.Name == name);
                if (!PermanentFolderEmpty.IsSpecial(name, folder.Attributes)
                    || folder.Kind is "inbox" or "sentitems" or "drafts")
                    throw new InvalidOperationException("Server folder is not Deleted Items or Junk.");
                var items = new List<PermanentEmptyItem>();
                // Pages of 250 ids follow the IndexedPagingOffset returned by the server until it
                // reports the last item in range. An offset that does not advance throws instead
                // of looping.
                for (var offset = 0; ; )
                {
                    var popped = await active.CallAsync(new XElement(EwsSession.M + "FindItem",
                        new XAttribute("Traversal", "Shallow"), new XElement(EwsSession.M + "ItemShape", new XElement(EwsSession.T + "BaseShape", "IdOnly")),
                        new XElement(EwsSession.M + "IndexedPageItemView", new XAttribute("MaxEntriesReturned", 250), new XAttribute("Offset", offset), new XAttribute("BasePoint", "Beginning")),
                        new XElement(EwsSession.M + "ParentFolderIds", EwsSession.FolderId(folder.Id))), token, allowMissingItems: false).ConfigureAwait(false);
                    var page = popped.Descendants(EwsSession.M + "RootFolder").Single();
                    items.AddRange(page.Element(EwsSession.T + "Items")?.Elements().Select(i => new PermanentEmptyItem(folder.Id, "1", EwsSession.Id(i))) ?? []);
                    if ((string?)page.Attribute("IncludesLastItemInRange") == "true") break;
                    var next = (int?)page.Attribute("IndexedPagingOffset") ?? throw new InvalidDataException("Missing empty-folder paging offset.");
                    if (next <= offset) throw new InvalidDataException("Empty-folder paging made no progress.");
                    offset = next;
                }
                // Duplicate entries from overlapping pages are removed.
                return [.. items.Distinct()];
            }, (row, token) =>
            {
                var folder = folders.Single(f => f.Name == row.Folder);
                // Maps a local row to the server id of its item, using the same folder-id lookup
                // as the listing.
                return Task.FromResult(new PermanentEmptyItem(folder.Id, "1", index.EwsServerId(folder.Id, row.Uid)));
            }, deleteAsync, () => { active.Dispose(); lease.Dispose(); }, async (items, token) =>
            {
                // Deletes a batch in one request. When the number of delete responses differs from
                // the number of items, or the server rejects the batch form, batching is switched
                // off and every item is deleted individually. Items already deleted then answer
                // not found, which is ignored.
                if (batching)
                    try
                    {
                        var replies = await active.CallAsync(new XElement(EwsSession.M + "DeleteItem",
                            new XAttribute("DeleteType", "HardDelete"), new XAttribute("SendMeetingCancellations", "SendToNone"),
                            new XElement(EwsSession.M + "ItemIds", items.Select(item => EwsSession.ItemId(item.Id)))), token, allowMissingItems: true).ConfigureAwait(false);
                        if (replies.Descendants(EwsSession.M + "DeleteItemResponseMessage").Count() == items.Count) return;
                        // A short response after apparent success is ambiguous; individual
                        // deletes are safe because a batch may already be absent.
                        batching = false;
                    }
                    catch (EwsException ex) when (ex.Code is "ErrorInvalidRequest" or "ErrorSchemaValidation") { batching = false; }
                foreach (var item in items) await deleteAsync(item, token).ConfigureAwait(false);
            }, 50);
        }
        catch { session?.Dispose(); lease.Dispose(); throw; }
    }

    /// <summary>Finds where each row currently is on the server, using the
    /// ParentFolderId of one batched GetItem per chunk.</summary>
    public async Task<string[]> LocateAsync(AccountSettings account, IReadOnlyList<MailRow> rows, CancellationToken ct)
    {
        // Each entry is "Source" when the item is still in its recorded folder, "Gone" when it no
        // longer exists or sits in another known folder, and null when unknown. Unknown covers
        // rows whose folder or server id cannot be resolved, failed replies, and parents not in
        // the folder list. No lock is taken.
        var result = new string[rows.Count];
        if (rows.Count == 0) return result;
        var storage = new MessageStorage(account);
        var index = new MailIndex(storage, readOnly: true);
        using var session = Open(account);
        var folders = await FoldersAsync(session, storage, false, ct).ConfigureAwait(false);
        foreach (var group in rows.Select((row, i) => (row, i)).GroupBy(x => x.row.Folder))
        {
            if (folders.SingleOrDefault(f => f.Name == group.Key) is not { } source) continue;
            var valid = group.Select(x => (x.i, id: ServerId(x.row, source.Id))).Where(x => !string.IsNullOrEmpty(x.id)).ToArray();
            // Ids are looked up in chunks of 50 per GetItem request.
            foreach (var chunk in valid.Chunk(50))
            {
                var replies = await session.CallItemsAsync(new XElement(EwsSession.M + "GetItem", new XElement(EwsSession.M + "ItemShape",
                    new XElement(EwsSession.T + "BaseShape", "IdOnly"), new XElement(EwsSession.T + "AdditionalProperties",
                    new XElement(EwsSession.T + "FieldURI", new XAttribute("FieldURI", "item:ParentFolderId")))), new XElement(EwsSession.M + "ItemIds",
                    chunk.Select(x => EwsSession.ItemId(x.id!)))), ct).ConfigureAwait(false);
                // An incomplete answer leaves the whole chunk unknown.
                if (replies.Length != chunk.Length) continue;
                for (var n = 0; n < chunk.Length; n++)
                {
                    var reply = replies[n];
                    var code = (string?)reply.Element(EwsSession.M + "ResponseCode") ?? "";
                    // ErrorItemNotFound is checked before the success test because that reply is
                    // itself a failure.
                    if (code == "ErrorItemNotFound") { result[chunk[n].i] = "Gone"; continue; }
                    if ((string?)reply.Attribute("ResponseClass") != "Success" || code != "NoError") continue;
                    var parent = (string?)reply.Descendants(EwsSession.T + "ParentFolderId").FirstOrDefault()?.Attribute("Id");
                    result[chunk[n].i] = parent == source.Id ? "Source"
                                     // One ParentFolderId element can omit its Id attribute; never match via that null.
                                     : parent is not null && folders.Any(f => f.Id == parent) ? "Gone" : null;
                }
            }
        }
        return result;

        // Rows whose server id cannot be resolved give null and are left out of the lookup.
        string? ServerId(MailRow row, string folderId)
        {
            try { return index.EwsServerId(folderId, row.Uid); }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or JsonException) { return null; }
        }
    }
}
