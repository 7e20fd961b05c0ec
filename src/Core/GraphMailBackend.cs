/*
 * Keeps a local mail store in step with a Microsoft Graph mailbox: it discovers folders, pulls
 * message changes, downloads full MIME bodies and pushes read, move, copy, delete, send and
 * permanent-delete requests. Each public operation takes a per-storage-root lock (an in-process
 * semaphore plus an exclusive lock file) and opens a GraphSession before touching the index. Sync
 * runs discovery, flushes locally queued actions, refreshes recent Sent Items, then pages through
 * each folder's delta feed, where bodies are fetched two at a time and saved in order through
 * SaveAsync, which binds each server id to a local uid. Read changes and moves are queued in the
 * index before any server call, so a network failure leaves them for the next flush. The
 * permanent-empty session keeps the lock and session open until its disposal callback runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MailKit;
using MimeKit;
namespace DesktopMail.Core;
/// <summary>
/// Synchronizes mail with Microsoft Graph and imports messages as MIME.
/// </summary>
public sealed class GraphMailBackend : IMailBackend, IPermanentEmptyBackend
{
    /// <summary>
    /// Optional session factory; when it is null or returns null, Open constructs a GraphSession
    /// from the account settings.
    /// </summary>
    private readonly Func<AccountSettings, GraphSession>? sessionFactory;
    /// <summary>
    /// Property list requested by every message query. SaveAsync reads isRead with GetProperty, so
    /// dropping that field would make every save throw; id, parentFolderId, changeKey, categories
    /// and flag are read leniently.
    /// </summary>
    private const string Fields = "id,parentFolderId,changeKey,isRead,subject,categories,flag";
    public GraphMailBackend(Func<AccountSettings, GraphSession>? factory = null) => sessionFactory = factory;
    private GraphSession Open(AccountSettings a) => sessionFactory?.Invoke(a) ?? new GraphSession(a);
    /// <summary>
    /// Serializes operations on one storage root: the semaphore from Gates blocks other callers in
    /// this process and the FileShare.None lock file blocks other processes. SemaphoreSlim is not
    /// reentrant, so code holding a lease must not call another locking method here on the same
    /// root. If creating the directory or opening the file throws, the semaphore is released before
    /// rethrowing so the gate is not left held.
    /// </summary>
    private static async Task<IDisposable> LockAsync(MessageStorage storage, CancellationToken ct)
    {
        var gate = Gates.GetOrAdd(storage.Root, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var dir = Path.Combine(storage.Root, "Microsoft365");
            Directory.CreateDirectory(dir);
            var file = new FileStream(Path.Combine(dir, "operation.lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
            return new Lease(gate, file);
        }
        catch { gate.Release(); throw; }
    }
    /// <summary>
    /// Returns "" when the property is missing or not a JSON string, including a JSON null; callers
    /// use "" as the end-of-paging signal and as the missing-id check.
    /// </summary>
    private static string Text(JsonElement json, string key) =>
        json.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
    /// <summary>
    /// Reads the list DiscoverAsync last stored; absent or empty state yields an empty array, which
    /// several callers treat as a cue to run discovery.
    /// </summary>
    private static GraphMailFolder[] CachedFolders(MailIndex index)
    {
        var cached = index.GraphState("folders");
        return JsonSerializer.Deserialize<GraphMailFolder[]>(cached?.Length > 0 ? cached : "[]")!;
    }
    /// <summary>
    /// First resolves the ids of six well-known folders, where a 404 means the mailbox lacks that
    /// folder, then walks the folder tree depth-first to build slash-separated local names.
    /// Afterwards it creates index rows for new names, retires names present in the previous cached
    /// list but not in this one, and stores the new list.
    /// </summary>
    private static async Task<GraphMailFolder[]> DiscoverAsync(GraphSession session, MailIndex index,
        CancellationToken ct)
    {
        // Maps server folder id to well-known name; a lookup miss later yields "" for ordinary
        // folders.
        var kinds = new Dictionary<string, string>();
        // WellKnownName is the stable part of Microsoft's API. It also identifies localized
        // system folders; arbitrary folders have null and retain their server display names.
        foreach (var kind in new[] { "inbox", "sentitems", "drafts", "deleteditems", "junkemail", "archive" })
        {
            try
            {
                var w = await session.JsonAsync(HttpMethod.Get,
                    "me/mailFolders/" + kind + "?$select=id", ct).ConfigureAwait(false);
                kinds[Text(w, "id")] = kind;
            }
            catch (GraphException ex) when (ex.Status == HttpStatusCode.NotFound) { }
        }
        var result = new List<GraphMailFolder>();
        var visited = new HashSet<string>();
        // Fetches one level of folders, following @odata.nextLink, and recurses into each folder
        // that reports children, passing depth + 1 and the folder's local name as the new parent.
        async Task Load(string path, string parent, int depth)
        {
            // Bounds the recursion so a malformed or cyclic tree ends with an error instead of
            // exhausting the stack.
            if (depth > 100) throw new InvalidDataException("Microsoft folder nesting exceeds supported depth.");
            var pages = new HashSet<string>();
            while (path.Length > 0)
            {
                // Tracks links already requested at this level, so a server that repeats a
                // nextLink cannot cause an endless loop.
                if (!pages.Add(path)) throw new InvalidDataException("Folder pagination repeated.");
                var page = await session.JsonAsync(HttpMethod.Get, path, ct).ConfigureAwait(false);
                foreach (var folder in page.GetProperty("value").EnumerateArray())
                {
                    var id = Text(folder, "id");
                    // visited spans the whole walk, so the same id appearing twice at any depth
                    // fails discovery instead of producing two local folders.
                    if (id.Length == 0 || !visited.Add(id)) throw new InvalidDataException("Invalid or duplicate folder identity.");
                    var kind = kinds.GetValueOrDefault(id, "");
                    // Well-known folders get fixed local names whatever their localized display
                    // names; other folders use the display name with "/" replaced by the
                    // division-slash character so it cannot be read as a path separator.
                    var leaf = kind switch
                    {
                        "inbox" => "INBOX",
                        "sentitems" => "Sent Items",
                        "drafts" => "Drafts",
                        "deleteditems" => "Deleted Items",
                        "junkemail" => "Junk",
                        "archive" => "Archive",
                        _ => Text(folder, "displayName").Replace("/", "∕")
                    };
                    var name = parent.Length == 0 ? leaf : parent + "/" + leaf;
                    // A second folder resolving to an existing name (same-named siblings, or a
                    // user folder called "Junk") gets " [" plus the first 8 hex digits of the
                    // SHA-256 of its id plus "]". The suffix is derived from the id and so stays
                    // the same across runs, but which of the two gets it depends on enumeration
                    // order.
                    if (result.Any(x => x.Name == name))
                        name += " [" + Convert.ToHexString(
                            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(id)))[..8] + "]";
                    result.Add(new GraphMailFolder(id, name, kind,
                        folder.GetProperty("totalItemCount").GetInt32(),
                        folder.GetProperty("unreadItemCount").GetInt32()));
                    if (folder.GetProperty("childFolderCount").GetInt32() > 0)
                        await Load("me/mailFolders/" + GraphSession.Id(id) + "/childFolders?$top=100", name,
                            depth + 1).ConfigureAwait(false);
                }
                // An absent nextLink gives "", which ends the while loop for this level.
                path = Text(page, "@odata.nextLink");
            }
        }
        await Load("me/mailFolders?$top=100", "", 0).ConfigureAwait(false);
        // "1" is the fixed UIDVALIDITY used for every Graph folder throughout this class.
        foreach (var f in result) index.EnsureFolderIfMissing(f.Name, "1");
        // Only names from the previous cached list are candidates for retirement; folders the
        // index knows from elsewhere are left alone.
        index.RetireFolders(CachedFolders(index).Where(f =>
            !result.Any(n => n.Name == f.Name)).Select(f => f.Name));
        // Stored after retiring, so the next discovery compares against exactly this list.
        index.SetGraphState("folders", JsonSerializer.Serialize(result));
        return result.ToArray();
    }
    /// <summary>
    /// The lease is acquired before the session opens and, through the using order, released after
    /// the session is disposed.
    /// </summary>
    public async Task DiscoverFoldersAsync(AccountSettings account, MailIndex index, CancellationToken ct)
    {
        using var _ = await LockAsync(new MessageStorage(account), ct);
        using var session = Open(account);
        await DiscoverAsync(session, index, ct);
    }
    /// <summary>
    /// Order matters: discovery, then (unless only a new-mail check is active) garbage cleanup,
    /// flushing queued actions, a Sent Items refresh, per-folder delta sync, and finally
    /// re-checking items whose folder id vanished. With folderName set, that folder sorts first,
    /// the Sent refresh runs only if it is Sent Items, and other folders are skipped unless the
    /// index already holds Graph items for them.
    /// </summary>
    public async Task SyncAsync(AccountSettings account, MailIndex index, MessageStorage storage,
        IProgress<SyncProgress>? progress, CancellationToken ct, string? folderName = null)
    {
        using var _ = await LockAsync(storage, ct).ConfigureAwait(false);
        using var session = Open(account);
        progress?.Report(new SyncProgress("", 0, -1, "Connecting to Microsoft 365", false, "Connecting", 0));
        var folders = await DiscoverAsync(session, index, ct).ConfigureAwait(false);
        // InboxPriority receives a callback that fetches recent Inbox mail and a reporter for its
        // status text; priority.CheckAsync is awaited between delta pages and after each saved
        // message, giving it repeated chances to run during a long folder sync.
        using var priority = new InboxPriority(storage.Root,
            (since, token) => priorityInbox(since, token),
            text => progress?.Report(new SyncProgress("New Inbox mail", 0, -1, text, true, "New mail", 0)),
            null, null, account.PauseExtraInboxChecks);
        // Lists Inbox messages received at or after since, newest first, 50 per page, and saves
        // each; it returns without work when there is no inbox or policy disables Inbox sync. The
        // timestamp is formatted in UTC with the invariant culture as yyyy-MM-ddTHH:mm:ssZ and
        // escaped inside $filter.
        async Task priorityInbox(DateTimeOffset since, CancellationToken token)
        {
            var inboxFolder = folders.FirstOrDefault(f => f.Kind == "inbox");
            if (inboxFolder == null || !FolderSyncPolicy.IsEnabled(account, inboxFolder.Name,
                FolderAttributes.Inbox)) return;
            var next = "me/mailFolders/" + GraphSession.Id(inboxFolder.Id) +
                "/messages?$top=50&$orderby=receivedDateTime%20desc&$filter=" +
                Uri.EscapeDataString("receivedDateTime ge " + since.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ",
                    System.Globalization.CultureInfo.InvariantCulture))
                + "&$select=" + Fields;
            var seen = new HashSet<string>();
            while (next.Length > 0)
            {
                if (!seen.Add(next)) throw new InvalidDataException("Recent Inbox pagination repeated.");
                var page = await session.JsonAsync(HttpMethod.Get, next, token).ConfigureAwait(false);
                foreach (var item in page.GetProperty("value").EnumerateArray())
                    try { await SaveAsync(session, index, storage, folders, item, token).ConfigureAwait(false); }
                    catch (GraphException ex) when (ex.ItemMissing) { }
                next = Text(page, "@odata.nextLink");
            }
        }
        // While NewMailCheck.Active is set, only the priority Inbox check runs; discovery has
        // already happened above, but queued actions and folder deltas wait for a full sync.
        if (NewMailCheck.Active) { InboxPriority.Request(storage.Root, true); await priority.CheckAsync(ct).ConfigureAwait(false); return; }
        // Purges entries the index lists as garbage before new content is written.
        CleanReplaced(storage, index);
        // Complete queued Graph operations before mail or folder metadata replaces server identities.
        await FlushActionsAsync(account, session, index, storage, folders, ct).ConfigureAwait(false);
        if (folderName == null || folders.Any(f => f.Kind == "sentitems" && f.Name == folderName))
            await RefreshRecentSentAsync(session, index, storage, folders, ct).ConfigureAwait(false);
        // Special folders first so Show All does not wait for several large Archive pages.
        foreach (var folder in folders.OrderBy(f =>
            f.Name == folderName ? -1 : FolderRow.SortPriority(f.Name)))
        {
            if (!FolderSyncPolicy.IsEnabled(account, folder.Name, FolderAttributes.None))
                continue;
            if (folderName != null && folder.Name != folderName &&
                !index.HasGraphFolderItems(folder.Id)) continue;
            // The stored value is the nextLink or deltaLink of the last fully processed page, so
            // an interrupted sync resumes at the next unprocessed page.
            var key = "delta:" + folder.Id;
            var next = index.GraphState(key);
            // No checkpoint means this folder has never completed a page; start a fresh delta
            // query.
            var initial = next.Length == 0;
            var reset = false;
            int count = 0;
            if (initial)
                next = "me/mailFolders/" + GraphSession.Id(folder.Id) +
                    "/messages/delta?$select=" + Fields + "&$top=50&$orderby=receivedDateTime%20desc";
            var pages = new HashSet<string>();
            while (true)
            {
                await priority.CheckAsync(ct).ConfigureAwait(false);
                // pages detects a link repeated within this folder's run; it is cleared on a reset
                // because the restarted query may revisit links.
                if (!pages.Add(next)) throw new InvalidDataException("Microsoft delta pagination repeated.");
                JsonElement page;
                try
                {
                    page = await session.JsonAsync(HttpMethod.Get, next, ct).ConfigureAwait(false);
                }
                catch (GraphException ex) when (ex.Status == HttpStatusCode.Gone && !reset)
                {
                    // The delta token is no longer valid: restart this folder's snapshot
                    // but keep already downloaded RFC 822 files.
                    reset = true;
                    // The flag is persisted, so if the run stops before the reconciliation below,
                    // a later run that finishes the folder still performs it.
                    index.SetGraphState("reset:" + folder.Id, "1");
                    next = "me/mailFolders/" + GraphSession.Id(folder.Id) +
                        "/messages/delta?$select=" + Fields + "&$top=50&$orderby=receivedDateTime%20desc";
                    pages.Clear();
                    continue;
                }
                // Runs after each item of the page, removed or reconciled ones included: counts
                // it, reports progress and gives InboxPriority a turn.
                await ProcessDeltaPageAsync(session, index, storage, folders, page, ct, async () =>
                {
                    count++;
                    progress?.Report(new SyncProgress(folder.Name, count, folder.Total,
                        "Microsoft 365: syncing mail", true, "Downloading", count));
                    await priority.CheckAsync(ct).ConfigureAwait(false);
                }).ConfigureAwait(false);
                var more = Text(page, "@odata.nextLink");
                var done = Text(page, "@odata.deltaLink");
                // A page with neither link cannot be resumed, so it fails rather than storing an
                // empty checkpoint, which would start a full snapshot next time.
                if (more.Length == 0 && done.Length == 0) throw new InvalidDataException("Missing Microsoft sync checkpoint.");
                // The link goes through GraphSession.Endpoint before it is stored, so an exception
                // there leaves the previous checkpoint in place.
                if (more.Length > 0) GraphSession.Endpoint(more); // Never persist an unusable checkpoint.
                else GraphSession.Endpoint(done);
                // Saved only after every item of the page has been handled, so a crash mid-page
                // repeats that page rather than skipping it.
                index.SetGraphState(key, more.Length > 0 ? more : done);
                await priority.CheckAsync(ct).ConfigureAwait(false);
                // A deltaLink without a nextLink marks the end of this round; it becomes the
                // starting point of the next sync.
                if (more.Length == 0) break;
                next = more;
            }
            // ReconcileAsync re-fetches each item still mapped to the folder: ones that still
            // exist are saved again, ones the server reports missing are purged. The flag is
            // cleared only after all of them succeed.
            if (index.GraphState("reset:" + folder.Id) == "1")
            {
                // Items still mapped to this folder may be missing from the new snapshot;
                // check each of them on the server.
                foreach (var item in index.GraphItems().Where(i => i.FolderId == folder.Id))
                    await ReconcileAsync(session, index, storage, folders, item.Id, ct).ConfigureAwait(false);
                index.SetGraphState("reset:" + folder.Id, "");
            }
            progress?.Report(new SyncProgress(folder.Name, count, folder.Total, "Folder up to date", true, "Complete", 0));
        }
        // Items mapped to a folder id absent from the discovered list are fetched one by one,
        // saving them under their current folder or purging them if missing.
        foreach (var item in index.GraphItems().Where(i => folders.All(f => f.Id != i.FolderId)))
            await ReconcileAsync(session, index, storage, folders, item.Id, ct).ConfigureAwait(false);
        progress?.Report(new SyncProgress(folderName ?? "", 0, 0,
            "Up to date · waiting for new mail", true, "Complete", 0));
    }
    /// <summary>
    /// Saves the 25 most recent Sent Items messages from a single page without following nextLink,
    /// so a just-sent message can appear before its folder's delta round.
    /// </summary>
    private static async Task RefreshRecentSentAsync(GraphSession session, MailIndex index, MessageStorage storage,
        GraphMailFolder[] folders, CancellationToken ct)
    {
        var sent = folders.FirstOrDefault(f => f.Kind == "sentitems");
        if (sent == null) return;
        var page = await session.JsonAsync(HttpMethod.Get,
            "me/mailFolders/" + GraphSession.Id(sent.Id) +
            "/messages?$top=25&$orderby=receivedDateTime%20desc&$select=" + Fields, ct).ConfigureAwait(false);
        foreach (var item in page.GetProperty("value").EnumerateArray())
            try { await SaveAsync(session, index, storage, folders, item, ct).ConfigureAwait(false); }
            catch (GraphException ex) when (ex.ItemMissing) { }
    }
    /// <summary>
    /// A missing message has its local file and mapping removed; an id unknown locally and missing
    /// on the server changes nothing. Otherwise SaveAsync stores the current version, which also
    /// covers a move to another folder.
    /// </summary>
    private static async Task ReconcileAsync(GraphSession session, MailIndex index, MessageStorage storage,
        GraphMailFolder[] folders, string id, CancellationToken ct)
    {
        JsonElement item;
        try { item = await session.JsonAsync(HttpMethod.Get,
            "me/messages/" + GraphSession.Id(id) + "?$select=" + Fields, ct).ConfigureAwait(false); }
        catch (GraphException ex) when (ex.ItemMissing)
        {
            var removed = index.GraphItem(id);
            if (removed != null) { Purge(storage, index, removed); index.RemoveGraphItem(id); }
            return;
        }
        await SaveAsync(session, index, storage, folders, item, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Purge runs before the garbage entry is cleared, so if deleting a file throws, the entry
    /// stays queued for the next call.
    /// </summary>
    private static void CleanReplaced(MessageStorage storage, MailIndex index)
    {
        foreach (var old in index.GraphGarbage())
        {
            Purge(storage, index, old);
            index.ClearGraphGarbage(old);
        }
    }
    /// <summary>
    /// The path is rebuilt from folder, UIDVALIDITY "1" and uid, and must resolve under
    /// MessagesPath followed by a separator (case-insensitive) before anything is deleted.
    /// File.Delete does not throw for an absent file, so a missing message or .json sidecar is
    /// tolerated; the index row is removed even when PermanentFolderEmpty keeps the original file.
    /// </summary>
    internal static void Purge(MessageStorage storage, MailIndex index, GraphMailItem item)
    {
        var path = storage.FileFor(item.Folder, "1", item.Uid);
        if (!Path.GetFullPath(path).StartsWith(Path.GetFullPath(storage.MessagesPath) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase)) throw new IOException("Unsafe local message path.");
        if (!PermanentFolderEmpty.RetainsOriginal(storage, path))
        {
            File.Delete(path);
            File.Delete(path + ".json");
        }
        index.RemoveGraphMessageRow(item);
    }
    /// <summary>
    /// Binds one server message to a local uid and file, then records its read state, categories
    /// and flag. It reuses the uid only when folder name and changeKey match and the file exists;
    /// otherwise it takes a new identity and stores the body, either the prepared download or one
    /// fetched here.
    /// </summary>
    private static async Task SaveAsync(GraphSession session, MailIndex index, MessageStorage storage,
        GraphMailFolder[] folders, JsonElement item, CancellationToken ct, string? prepared = null)
    {
        var id = Text(item, "id");
        var parent = Text(item, "parentFolderId");
        var key = Text(item, "changeKey");
        var folder = folders.SingleOrDefault(f => f.Id == parent);
        // Callers in this class let this exception propagate, so a sync stops here until the next
        // discovery, while the post-send Sent refresh reports it as pending.
        if (folder == null) throw new IOException("Message moved into a new folder. Sync again to refresh the folder list; local content was retained.");
        var existing = index.GraphItem(id);
        uint uid;
        // Same server object → same local file. Do not consume UIDNEXT or rebind rows on
        // incremental sync; only a new or modified identity needs a local object.
        if (existing != null && existing.Folder == folder.Name && existing.Key == key &&
            File.Exists(storage.FileFor(existing.Folder, "1", existing.Uid)))
            uid = existing.Uid;
        else
        {
            // The identity key is "GRAPH:" plus a JSON array of id, changeKey and folder name, for
            // example ["<id>","<changeKey>","INBOX"]; a new changeKey or a move to another folder
            // gives a different key and so a new uid.
            uid = index.PopIdentity("GRAPH:" + JsonSerializer.Serialize(new[] { id, key, folder.Name })).Uid;
            var temp = prepared ?? await DownloadMimeAsync(session, storage, id, ct).ConfigureAwait(false);
            // A prepared file belongs to the caller and is not deleted here; a file downloaded
            // here is deleted in finally even when the save throws.
            try { using var saved = File.OpenRead(temp); await PopMail.SaveAsync(saved, storage, index, folder.Name, uid, ct, "microsoft-graph-mime").ConfigureAwait(false); }
            finally { if (prepared == null) File.Delete(temp); }
        }
        var gi = new GraphMailItem(id, parent, folder.Name, uid, key);
        index.MapGraphItem(gi);
        // Runs right after the new mapping is recorded, so garbage entries present at that point
        // are purged before state is recorded for the new uid.
        CleanReplaced(storage, index);
        index.RecordServerState(folder.Name, "1", uid, item.GetProperty("isRead").GetBoolean(), "graph");
        var row = new MailRow { Folder = folder.Name, UidValidity = "1", Uid = uid, FilePath = storage.FileFor(folder.Name, "1", uid) };
        // Categories are joined with "; ". flagStatus maps flagged to 1, complete to 2 and
        // anything else, including a missing flag, to 0.
        var cats = item.TryGetProperty("categories", out var c) ? string.Join("; ", c.EnumerateArray().Select(c => c.GetString())) : "";
        var flag = item.TryGetProperty("flag", out var f) ? Text(f, "flagStatus") : "";
        index.SetAnnotationState(row, cats, flag == "flagged" ? 1 : flag == "complete" ? 2 : 0);
    }
    /// <summary>
    /// Streams $value into a GUID-named .partial file, rejects an empty file or one whose length
    /// differs from a sent Content-Length, then parses it with MimeKit and requires at least one
    /// header. The returned path is owned by the caller; on any failure the partial file is removed
    /// before rethrowing.
    /// </summary>
    private static async Task<string> DownloadMimeAsync(GraphSession session, MessageStorage storage, string id,
        CancellationToken ct)
    {
        var temp = Path.Combine(storage.Root, "Microsoft365", Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            using (var response = await session.RequestAsync(HttpMethod.Get,
                "me/messages/" + GraphSession.Id(id) + "/$value", ct).ConfigureAwait(false))
            {
                using (var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                    65536, FileOptions.Asynchronous))
                {
                    await input.CopyToAsync(output, ct).ConfigureAwait(false);
                    await output.FlushAsync(ct).ConfigureAwait(false);
                }
                var bytes = new FileInfo(temp).Length;
                // Example: Content-Length 2048 with 2000 bytes on disk throws; with no
                // Content-Length only the zero-length check applies.
                if (bytes == 0 || response.Content.Headers.ContentLength is long expected &&
                    expected != bytes) throw new InvalidDataException("Incomplete Microsoft MIME download; existing mail retained.");
            }
            using (var saved = File.OpenRead(temp))
            using (var mime = await MimeMessage.LoadAsync(saved, ct).ConfigureAwait(false))
                if (mime.Headers.Count == 0) throw new InvalidDataException("Microsoft response was not a MIME message.");
            return temp;
        }
        catch { if (File.Exists(temp)) File.Delete(temp); throw; }
    }
    /// <summary>
    /// Outcome of one background download: a temp path, a captured exception, or neither when no
    /// body was needed (removed or unchanged item).
    /// </summary>
    private sealed record PreparedMime(string? Path, ExceptionDispatchInfo? Error);
    /// <summary>Downloads bounded concurrent batches, then saves them sequentially.</summary>
    private static async Task ProcessDeltaPageAsync(GraphSession session, MailIndex index, MessageStorage storage,
        GraphMailFolder[] folders, JsonElement page, CancellationToken ct, Func<Task> saved)
    {
        var values = page.GetProperty("value");
        foreach (var pair in values.EnumerateArray().Chunk(2))
        {
            ct.ThrowIfCancellationRequested();
            // Cancelled in finally, so the other download of the chunk stops once the chunk ends
            // or a save throws.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var tasks = pair.Select(async item =>
            {
                try
                {
                    var id = Text(item, "id");
                    if (id.Length == 0) throw new InvalidDataException("Missing message identity.");
                    if (item.TryGetProperty("@removed", out _)) return new PreparedMime(null, null);
                    // The expensive MIME body is fetched only for messages new or changed in the store.
                    var old = index.GraphItem(id);
                    // Matches on server folder id, while SaveAsync matches on local folder name;
                    // if SaveAsync still needs a new identity, for example after a folder rename,
                    // it downloads the body itself because no path was prepared.
                    if (old != null && old.FolderId == Text(item, "parentFolderId") && old.Key == Text(item, "changeKey") &&
                        File.Exists(storage.FileFor(old.Folder, "1", old.Uid))) return new PreparedMime(null, null);
                    return new PreparedMime(await DownloadMimeAsync(session, storage, id, stop.Token)
                        .ConfigureAwait(false), null);
                }
                catch (Exception ex) { return new PreparedMime(null, ExceptionDispatchInfo.Capture(ex)); }
            }).ToArray();
            try
            {
                for (int i = 0; i < pair.Length; i++)
                {
                    var prepared = await tasks[i].ConfigureAwait(false);
                    ct.ThrowIfCancellationRequested();
                    var item = pair[i];
                    var id = Text(item, "id");
                    try
                    {
                        // An ItemMissing download error falls into the catch below and the item is
                        // reconciled; any other error ends the whole page before its checkpoint is
                        // stored.
                        prepared.Error?.Throw();
                        if (item.TryGetProperty("@removed", out _))
                            await ReconcileAsync(session, index, storage, folders, id, ct).ConfigureAwait(false);
                        else await SaveAsync(session, index, storage, folders, item, ct, prepared.Path).ConfigureAwait(false);
                    }
                    catch (GraphException ex) when (ex.ItemMissing)
                    { await ReconcileAsync(session, index, storage, folders, id, ct).ConfigureAwait(false); }
                    await saved().ConfigureAwait(false);
                }
            }
            finally
            {
                // Each task is awaited after cancellation and, since the lambda catches every
                // exception, none throws here; any temp file left over, including ones SaveAsync
                // consumed, is deleted.
                stop.Cancel();
                foreach (var prepared in tasks) { var value = await prepared.ConfigureAwait(false); if (value.Path != null) File.Delete(value.Path); }
            }
        }
    }
    /// <summary>
    /// The parent is found in the cached list by local name (Single throws if it is absent or
    /// repeated) and defaults to "msgfolderroot". After the POST, rediscovery creates the local
    /// row. The returned string is built from the inputs, not read back from discovery.
    /// </summary>
    public async Task<string> CreateFolderAsync(AccountSettings a, string? parentFolder, string name, CancellationToken ct)
    {
        name = FolderCreation.ValidateName(name, '/');
        var storage = new MessageStorage(a); using var _ = await LockAsync(storage, ct).ConfigureAwait(false);
        var index = new MailIndex(storage, log: true); using var session = Open(a);
        var cached = CachedFolders(index);
        var parentId = parentFolder == null ? "msgfolderroot"
            : cached.Single(f => f.Name == parentFolder).Id;
        await session.JsonAsync(HttpMethod.Post,
            "me/mailFolders/" + GraphSession.Id(parentId) + "/childFolders", ct,
            new { displayName = name }).ConfigureAwait(false);
        await DiscoverAsync(session, index, ct).ConfigureAwait(false);
        return parentFolder == null ? name : parentFolder + "/" + name;
    }
    public Task MarkReadAsync(AccountSettings a, MailRow row, CancellationToken ct) =>
        SetReadAsync(a, row, true, ct);
    /// <summary>
    /// Queues the action and updates local read state before contacting the server, so the change
    /// survives offline; HttpRequestException from the flush is swallowed and the action stays
    /// queued. The flush also sends any other pending actions.
    /// </summary>
    public async Task SetReadAsync(AccountSettings a, MailRow row, bool read, CancellationToken ct)
    {
        var storage = new MessageStorage(a); using var _ = await LockAsync(storage, ct).ConfigureAwait(false);
        var index = new MailIndex(storage, log: true);
        var item = index.GraphItem(row);
        index.QueueGraphAction(item.Id, "read", new { isRead = read });
        index.SetRead(row.Folder, row.UidValidity, row.Uid, read, false);
        using var session = Open(a);
        try { await FlushActionsAsync(a, session, index, storage, CachedFolders(index), ct).ConfigureAwait(false); }
        catch (HttpRequestException) { }
    }
    public Task<string> MoveAsync(AccountSettings a, MailRow row, bool archive, CancellationToken ct) =>
        TransferCoreAsync(a, row, null, false, archive, ct);
    public Task<string> TransferAsync(AccountSettings a, MailRow row, string destination, bool copy,
        CancellationToken ct) =>
        TransferCoreAsync(a, row, destination, copy, false, ct);
    /// <summary>
    /// LocalSpecialMail is consulted once by name before locking and again with the resolved
    /// destination. A copy is posted immediately and the new id reconciled, so it is never queued.
    /// A move or delete is queued and flushed, and an HttpRequestException is turned into an
    /// IOException saying it stays queued.
    /// </summary>
    private async Task<string> TransferCoreAsync(AccountSettings a, MailRow row, string? destination,
        bool copy, bool archive, CancellationToken ct)
    {
        var target = destination ?? (archive ? "Archive" : "Deleted Items");
        if (LocalSpecialMail.Applies(a, row, target))
            return await LocalSpecialMail.TransferAsync(a, row, target, copy, ct);
        var storage = new MessageStorage(a); using var _ = await LockAsync(storage, ct).ConfigureAwait(false);
        var index = new MailIndex(storage, log: true);
        using var session = Open(a);
        var folders = CachedFolders(index);
        // An empty cache means discovery never ran for this store, so it runs now.
        if (folders.Length == 0) folders = await DiscoverAsync(session, index, ct).ConfigureAwait(false);
        var item = index.GraphItem(row);
        // An explicit destination is matched by local name; the default is matched by kind, so a
        // suffixed or missing well-known folder is still found by its role.
        var dest = destination != null ? folders.SingleOrDefault(f => f.Name == destination)
            : folders.FirstOrDefault(f => f.Kind == (archive ? "archive" : "deleteditems"));
        if (dest == null) throw new InvalidOperationException("Destination folder unavailable; sync folders first.");
        if (LocalSpecialMail.Blocks(a, dest.Name, index))
            return await LocalSpecialMail.TransferAsync(a, row, dest.Name, copy, ct);
        if (copy)
        {
            var copied = await session.JsonAsync(HttpMethod.Post,
                "me/messages/" + GraphSession.Id(item.Id) + "/copy", ct, new { destinationId = dest.Id }).ConfigureAwait(false);
            await ReconcileAsync(session, index, storage, folders, Text(copied, "id"), ct).ConfigureAwait(false);
            return dest.Name;
        }
        // With a plain delete (no destination, not archive), a message already in Deleted Items
        // queues a "delete" instead of a move; any other transfer to the current folder is
        // refused.
        if (item.FolderId == dest.Id)
        {
            // Deleting from Deleted Items removes the message; an explicit move into
            // the folder it is already in is refused.
            if (archive || destination != null) throw new InvalidOperationException("Choose another destination.");
        }
        index.QueueGraphAction(item.Id, item.FolderId == dest.Id ? "delete" : "move", new { destinationId = dest.Id });
        try { await FlushActionsAsync(a, session, index, storage, folders, ct).ConfigureAwait(false); }
        catch (HttpRequestException)
        {
            throw new IOException("Move is queued offline and will retry on sync. The local message is retained until confirmed.");
        }
        return dest.Name;
    }
    /// <summary>
    /// For each queued action: it is completed without a server call when the item's local folder
    /// is blocked, or when a move/delete has an unknown or blocked destination, or when it is a
    /// delete and SyncDeletedItems is off. Otherwise the request is sent, a missing item is
    /// ignored, and the item is reconciled before the action is marked complete. Any other
    /// exception stops the loop and leaves that action and later ones queued.
    /// </summary>
    private static async Task FlushActionsAsync(AccountSettings account, GraphSession session, MailIndex index,
        MessageStorage storage, GraphMailFolder[] folders, CancellationToken ct)
    {
        foreach (var action in index.GraphActions())
        {
            using var doc = JsonDocument.Parse(action.PayloadJson);
            var payload = doc.RootElement;
            var localItem = index.GraphItem(action.ItemId);
            if (localItem != null && LocalSpecialMail.Blocks(account, localItem.Folder, index))
            {
                index.CompleteGraphAction(action.LocalId);
                continue;
            }
            if (action.Kind is "move" or "delete")
            {
                var destination = folders.FirstOrDefault(f => f.Id == Text(payload, "destinationId"))?.Name ?? "";
                // && binds tighter than ||: (delete without SyncDeletedItems) or an unknown
                // destination or a blocked one.
                if (action.Kind == "delete" && !account.SyncDeletedItems ||
                    destination.Length == 0 || LocalSpecialMail.Blocks(account, destination, index))
                { index.CompleteGraphAction(action.LocalId); continue; }
            }
            try
            {
                if (action.Kind == "read")
                    await session.JsonAsync(HttpMethod.Patch,
                        "me/messages/" + GraphSession.Id(action.ItemId), ct, payload).ConfigureAwait(false);
                else if (action.Kind == "move")
                {
                    var current = await session.JsonAsync(HttpMethod.Get,
                        "me/messages/" + GraphSession.Id(action.ItemId) + "?$select=parentFolderId", ct).ConfigureAwait(false);
                    // The current parent is read first, so a move already applied by an earlier
                    // interrupted flush is not posted again.
                    if (Text(current, "parentFolderId") != Text(payload, "destinationId"))
                        await session.JsonAsync(HttpMethod.Post, "me/messages/" + GraphSession.Id(action.ItemId) + "/move",
                            ct, payload).ConfigureAwait(false);
                }
                else if (action.Kind == "delete")
                {
                    using var response = await session.RequestAsync(HttpMethod.Delete,
                        "me/messages/" + GraphSession.Id(action.ItemId), ct).ConfigureAwait(false);
                }
                else throw new InvalidDataException("Unsupported queued Microsoft operation.");
            }
            catch (GraphException ex) when (ex.ItemMissing) { }
            // Aligns the local mapping with the server after the action, for example re-saving a
            // moved message under its destination or purging a deleted one.
            await ReconcileAsync(session, index, storage, folders, action.ItemId, ct).ConfigureAwait(false);
            index.CompleteGraphAction(action.LocalId);
        }
    }
    /// <summary>
    /// Requires at least one recipient and exactly one From mailbox, writes the message with CRLF
    /// line endings and Bcc kept, and posts it base64-encoded as text/plain. A transport failure or
    /// cancellation during the post becomes an IOException because delivery is unknown; other
    /// exceptions propagate unchanged. After acceptance, the Sent refresh runs under an 8-second
    /// limit and only changes the returned text.
    /// </summary>
    public async Task<SendResult> SendAsync(AccountSettings a, MimeMessage message, MessageStorage storage, CancellationToken ct)
    {
        if (MailSubmission.Recipients(message).Length == 0 || message.From.Mailboxes.Count() != 1)
            throw new ArgumentException("Sender and recipients are required.");
        MessageIds.Ensure(message);
        using var session = Open(a);
        var options = FormatOptions.Default.Clone();
        options.NewLineFormat = NewLineFormat.Dos;
        options.HiddenHeaders.Remove(HeaderId.Bcc); // Keep Bcc in the MIME so blind recipients are delivered.
        using var mime = new MemoryStream();
        await message.WriteToAsync(options, mime, ct).ConfigureAwait(false);
        // The limit is 3 * 1024 * 1024 = 3,145,728 bytes of raw MIME, measured before base64
        // encoding, which enlarges the body by about a third.
        if (mime.Length > 3 * 1024 * 1024)
            throw new NotSupportedException("Microsoft 365 preview supports sending MIME messages up to 3 MB. Larger attachment uploads are not implemented yet.");
        try
        {
            using (await session.RequestAsync(HttpMethod.Post, "me/sendMail", ct,
                Convert.ToBase64String(mime.ToArray()), "text/plain").ConfigureAwait(false)) { }
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            throw new IOException("Microsoft send result is unknown. Check Sent Items before retrying to avoid duplicate mail.", ex);
        }
        // Acceptance by Graph is already successful. Sent Items is still server-authoritative,
        // but an eventual-consistency delay or offline refresh must not be reported as a failed
        // send or encourage a duplicate resend.
        try
        {
            using (var refresh = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The 8-second limit also covers waiting for the storage lock, so a long sync
                // holding it yields the "pending" result rather than blocking the send.
                refresh.CancelAfter(TimeSpan.FromSeconds(8));
                using (await LockAsync(storage, refresh.Token).ConfigureAwait(false))
                {
                    var index = new MailIndex(storage, log: true);
                    // SendMail may race first-time folder discovery; retrieve the server list before
                    // looking for Sent Items so immediate sync can persist the new copy locally.
                    var folders = CachedFolders(index);
                    if (folders.Length == 0) folders = await DiscoverAsync(session, index, refresh.Token).ConfigureAwait(false);
                    await RefreshRecentSentAsync(session, index, storage, folders, refresh.Token).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or OperationCanceledException or JsonException
            or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        { return new SendResult(true, true, "Microsoft 365 accepted the message. Sent Items refresh is pending; do not resend. Open Sent Items or sync to retrieve the server copy."); }
        return new SendResult(true, true, "Microsoft 365 accepted the message and checked recent Sent Items. If the server copy is delayed, it will appear on a subsequent sync. Do not resend.");
    }
    /// <summary>
    /// One semaphore per storage root string; entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new();
    /// <summary>
    /// Dispose closes the lock file before releasing the semaphore, so the next in-process waiter
    /// finds the file free when it reopens it.
    /// </summary>
    private sealed class Lease : IDisposable
    {
        private readonly SemaphoreSlim gate; private readonly FileStream file;
        public Lease(SemaphoreSlim gate, FileStream file)
        { this.gate = gate; this.file = file; }
        public void Dispose() { file.Dispose(); gate.Release(); }
    }

    /// <summary>
    /// The returned session owns the lease and the GraphSession until its disposal callback runs,
    /// which disposes the session first and then the lease. Folders are rediscovered first so name
    /// lookups match the server; if anything fails before the session is handed out, both are
    /// released.
    /// </summary>
    public async Task<IPermanentEmptySession> OpenEmptySessionAsync(AccountSettings account, CancellationToken ct)
    {
        var storage = new MessageStorage(account);
        var lease = await LockAsync(storage, ct).ConfigureAwait(false);
        GraphSession? session = null;
        try
        {
            session = Open(account);
            var index = new MailIndex(storage, log: true);
            var folders = await DiscoverAsync(session, index, ct).ConfigureAwait(false);
            // A non-nullable copy of the session for the local functions and lambdas below.
            var active = session;
            GraphMailFolder Folder(string name) => folders.Single(f => f.Name == name);
            async Task<PermanentEmptyItem[]> listItems(string name, CancellationToken token)
            {
                var folder = Folder(name);
                // Only folders PermanentFolderEmpty treats as special and that are not Inbox, Sent
                // Items or Drafts may be listed.
                if (!PermanentFolderEmpty.IsSpecial(name, FolderAttributes.None) ||
                    folder.Kind is "inbox" or "sentitems" or "drafts")
                    throw new InvalidOperationException("Server folder is not Deleted Items or Junk.");
                var path = "me/mailFolders/" + GraphSession.Id(folder.Id) + "/messages?$select=id&$top=250";
                var seen = new HashSet<string>();
                var result = new List<PermanentEmptyItem>();
                while (path.Length > 0)
                {
                    if (!seen.Add(path)) throw new InvalidDataException("Repeated empty-folder page.");
                    var page = await active.JsonAsync(HttpMethod.Get, path, token).ConfigureAwait(false);
                    foreach (var item in page.GetProperty("value").EnumerateArray())
                    {
                        var id = Text(item, "id");
                        if (id.Length == 0) throw new InvalidDataException("Missing server message ID.");
                        result.Add(new PermanentEmptyItem(folder.Id, "1", id));
                    }
                    path = Text(page, "@odata.nextLink");
                }
                // Distinct uses PermanentEmptyItem's equality to drop repeated ids across pages.
                return result.Distinct().ToArray();
            }
            Task<PermanentEmptyItem> resolve(MailRow row, CancellationToken token)
            {
                var item = index.GraphItem(row);
                return Task.FromResult(new PermanentEmptyItem(item.FolderId, "1", item.Id));
            }
            async Task delete(PermanentEmptyItem item, CancellationToken token)
            {
                try
                {
                    // A single permanent delete; an item already missing counts as done.
                    using (await active.RequestAsync(HttpMethod.Post, "me/messages/" +
                        GraphSession.Id(item.Id) + "/permanentDelete", token).ConfigureAwait(false)) { }
                }
                catch (GraphException ex) when (ex.ItemMissing) { }
            }
            return new PermanentEmptySession(listItems, resolve, delete, () => { active.Dispose(); lease.Dispose(); }, async (items, token) =>
            {
                // Up to 20 requests (Graph's batch ceiling), executed by Graph in one call.
                var batch = await active.JsonAsync(HttpMethod.Post, "$batch", token, new
                {
                    requests = items.Select((item, n) => new
                    {
                        id = n.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        method = "POST",
                        url = "/me/messages/" + GraphSession.Id(item.Id) + "/permanentDelete",
                        headers = new Dictionary<string, string> { ["Prefer"] = "IdType=\"ImmutableId\"" }
                    }).ToArray()
                }).ConfigureAwait(false);
                // Each request id is its index as a string ("0", "1", … for up to 20 items), so
                // responses, which may arrive in any order, are matched back by id after checking
                // count and uniqueness.
                var responses = batch.GetProperty("responses").EnumerateArray().ToArray();
                if (responses.Length != items.Count || responses.Select(r => Text(r, "id")).Distinct().Count() != items.Count)
                    throw new InvalidDataException("Incomplete permanent-delete batch response.");
                for (int n = 0; n < items.Count; n++)
                {
                    var response = responses.Single(r => Text(r, "id") == n.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    // 204 is success and 404 with ErrorItemNotFound is skipped; any other status
                    // throws with the error code, or BatchDeleteFailed when the body has none,
                    // even though earlier items in the batch may already be deleted.
                    var status = response.GetProperty("status").GetInt32();
                    if (status != 204)
                    {
                        var code = response.TryGetProperty("body", out var body) && body.ValueKind == JsonValueKind.Object &&
                            body.TryGetProperty("error", out var error) ? Text(error, "code") : "BatchDeleteFailed";
                        // An item that is already gone counts as deleted.
                        if (status == 404 && code == "ErrorItemNotFound") continue;
                        throw new GraphException((HttpStatusCode)status, code);
                    }
                }
            }, 20);
        }
        catch { session?.Dispose(); lease.Dispose(); throw; }
    }
}
