/*
 * Compares each mail folder's server-side message listing with a read-only snapshot of the local
 * SQLite index, then reports counts of missing, changed and local-only items without changing
 * either side. RunAsync opens one Snapshot and picks a protocol path. Each path pages through
 * remote identities, builds VerificationRemote lists and passes them, together with the matching
 * local rows, to Compare. Every result goes to the report callback. A failure inside one folder is
 * reported for that folder and the loop moves on, while cancellation propagates. Queued local
 * operations are counted last.
 */
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Xml.Linq;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using Microsoft.Data.Sqlite;

namespace DesktopMail.Core;

/// <summary>Non-mutating metadata comparison between remote folder listings and the local checkpoint.</summary>
internal sealed class SyncVerification(Func<AccountSettings, EwsSession>? ewsFactory = null,
    Func<AccountSettings, GraphSession>? graphFactory = null)
{
    /// <summary>
    /// Classifies each remote item against local rows keyed by Id. For example, with remote {A,B}
    /// and local {B,C}, A counts as missing and C as local-only, and only B has its key and read
    /// flag compared, so differences is 2. The header-only count is reported but never added to
    /// differences.
    /// </summary>
    internal static VerificationResult Compare(string folder, IReadOnlyList<VerificationRemote> remote,
        IReadOnlyList<VerificationMessage> local, bool headersAllowed, CancellationToken ct)
    {
        var remoteIds = new HashSet<string>(StringComparer.Ordinal);
        // ToDictionary throws if the local rows repeat an Id, so duplicate local rows fail the
        // whole folder.
        var localById = local.ToDictionary(m => m.Id, StringComparer.Ordinal);
        int missing = 0, changed = 0, headers = 0;
        foreach (var message in remote)
        {
            ct.ThrowIfCancellationRequested();
            if (!remoteIds.Add(message.Id))
                throw new InvalidDataException("Server listing repeated a message identity; rerun verification when the mailbox is stable.");
            if (!localById.TryGetValue(message.Id, out var current)) { missing++; continue; }
            // A header-only download is marked by the path suffix, and its file is not checked on
            // disk.
            bool headerOnly = current.Path.EndsWith(".header-only", StringComparison.Ordinal);
            if (headerOnly) headers++;
            // The conditional binds looser than ||. A header-only item counts as missing only when
            // headers are disallowed; any other item counts as missing when its file is absent or
            // zero bytes long.
            if (headerOnly ? !headersAllowed : !File.Exists(current.Path) || new FileInfo(current.Path).Length == 0) missing++;
            // The && operators bind tighter than ||. An empty remote key (IMAP, POP) skips the key
            // test, and a null read state on either side skips the flag test.
            if (message.Key.Length > 0 && message.Key != current.Key
                || message.Read is not null && current.Read is not null && message.Read != current.Read) changed++;
        }
        // Local-only rows are those whose Id never appeared in the remote listing.
        int local_ = local.Count(m => !remoteIds.Contains(m.Id));
        int differences = missing + changed + local_;
        return new VerificationResult(folder, remote.Count, local.Count, missing, changed, local_, headers,
            differences == 0 ? "No differences found in metadata/file presence."
                : "Differences found; use Send / Receive to synchronize. Local-only items may be moved, deleted on server or retained archives.");
    }

    /// <summary>
    /// Protocol flags are tested in order and anything unmatched falls through to IMAP. Per-folder
    /// errors are caught inside each path, but connection, login and folder-discovery failures
    /// propagate out of this method.
    /// </summary>
    internal async Task RunAsync(AccountSettings account, MessageStorage storage, Action<VerificationResult> report,
        Action<string> status, CancellationToken ct)
    {
        // One snapshot serves every folder and the pending count, so all reads share the same
        // database view.
        using var snapshot = new Snapshot(storage.IndexPath);
        status("Reading server folder and message metadata…");
        if (account.IsEws) await EwsAsync(account, snapshot, report, status, ct);
        else if (account.IsMicrosoft365) await GraphAsync(account, snapshot, report, status, ct);
        else if (account.IsPop) await PopAsync(account, snapshot, report, ct);
        else if (account.IsNativeEas) report(new VerificationResult("Exchange ActiveSync", 0, 0, 0, 0, 0, 0,
            "Not verified: a non-mutating full identity audit is not available for this protocol. Use Send / Receive; existing checkpoints are untouched."));
        else await ImapAsync(account, snapshot, report, status, ct);
        // Pending operations are reported as both local and changed counts under a pseudo-folder
        // name.
        if (snapshot.Pending > 0) report(new VerificationResult("Pending local changes", 0, snapshot.Pending, 0, snapshot.Pending, 0, 0,
            "Queued operations remain. Send / Receive is required; verification does not submit them."));
    }

    /// <summary>
    /// The optional factory supplies the session; otherwise one is built from the account settings.
    /// </summary>
    private async Task EwsAsync(AccountSettings a, Snapshot db, Action<VerificationResult> report, Action<string> status, CancellationToken ct)
    {
        using var session = ewsFactory?.Invoke(a) ?? new EwsSession(a);
        var folders = await EwsFolders.DiscoverAsync(session, ct);
        foreach (var folder in folders.OrderBy(f => FolderSyncPolicy.Priority(f.Name, f.Attributes)))
        {
            // Junk and Trash bits are inherited from every ancestor whose name plus "/" prefixes
            // this folder. For example, "Junk/Old" picks up Junk from "Junk". Here & binds tighter
            // than |.
            var effectiveAttributes = folders.Where(p => folder.Name.StartsWith(p.Name + "/", StringComparison.Ordinal))
                .Aggregate(folder.Attributes, (v, p) => v | p.Attributes & (FolderAttributes.Junk | FolderAttributes.Trash));
            if (!FolderSyncPolicy.IsEnabled(a, folder.Name, effectiveAttributes, '/')) continue;
            try
            {
                var values = new List<VerificationRemote>();
                // Pages hold 250 items. The loop stops only when the server flags the last item,
                // and it requires a strictly larger IndexedPagingOffset each time. For example,
                // offset 0 must be followed by a larger offset such as 250, or the folder fails.
                for (int offset = 0; ; )
                {
                    ct.ThrowIfCancellationRequested();
                    status($"Verifying {folder.Name}: {values.Count:N0} message identities checked…");
                    var response = await session.CallAsync(new XElement(EwsSession.M + "FindItem",
                        new XAttribute("Traversal", "Shallow"),
                        new XElement(EwsSession.M + "ItemShape", new XElement(EwsSession.T + "BaseShape", "IdOnly")),
                        new XElement(EwsSession.M + "IndexedPageItemView", new XAttribute("MaxEntriesReturned", 250), new XAttribute("Offset", offset), new XAttribute("BasePoint", "Beginning")),
                        new XElement(EwsSession.M + "ParentFolderIds", EwsSession.FolderId(folder.Id))), ct);
                    // Single throws unless exactly one RootFolder is present, which turns into a
                    // per-folder error.
                    var root = response.Descendants(EwsSession.M + "RootFolder").Single();
                    // A missing ChangeKey becomes "", so Compare skips the key test for that item.
                    values.AddRange(root.Element(EwsSession.T + "Items").Elements().Select(i => new VerificationRemote(EwsSession.Id(i, "ItemId"), (string?)i.Element(EwsSession.T + "ItemId")?.Attribute("ChangeKey") ?? "")));
                    if ((string?)root.Attribute("IncludesLastItemInRange") == "true") break;
                    int? next = (int?)root.Attribute("IndexedPagingOffset"); if (next is null) throw new InvalidDataException("Missing server page offset."); if (next <= offset) throw new InvalidDataException("Server pagination made no progress."); offset = next.Value;
                }
                var result = Compare(folder.Name, values, db.Ews(folder.Id, folder.Name), a.DownloadHeadersOnly, ct);
                // HasFolder re-reads the folders table on each call. A folder found on the server
                // but not in that table keeps its counts and gets an explanatory prefix.
                report(db.HasFolder(folder.Name) ? result : result with { Status = "Folder is not in the local folder list. Use Send / Receive to discover/download it. " + result.Status });
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { report(Error(folder.Name, ex)); }
        }
        // Local folders that are enabled by path alone but no longer listed by the server are
        // reported, not removed.
        foreach (var local in db.FolderNames().Where(n => !folders.Any(f => f.Name == n) && FolderSyncPolicy.IsEnabled(a, n, 0, '/')))
            report(new VerificationResult(local, 0, 0, 0, 0, 0, 0, "Local folder absent from current server folder list. Retained for review; verification does not remove folders."));
    }

    private async Task GraphAsync(AccountSettings a, Snapshot db, Action<VerificationResult> report, Action<string> status, CancellationToken ct)
    {
        using var session = graphFactory?.Invoke(a) ?? new GraphSession(a);
        var folders = new List<(string Id, string Path)>(); var seen = new HashSet<string>();
        // Walks the folder tree depth-first, because children are fetched before the next sibling.
        // It builds "/"-joined display paths and caps nesting at 100. The pages set stops nextLink
        // loops within one listing, and seen rejects a folder id that repeats anywhere in the
        // tree.
        async Task Add(string path, string parent, int depth)
        {
            if (depth > 100) throw new InvalidDataException("Folder nesting exceeds supported depth.");
            for (var pages = new HashSet<string>(); path.Length > 0;)
            {
                if (!pages.Add(path)) throw new InvalidDataException("Repeated folder page.");
                var page = await session.JsonAsync(HttpMethod.Get, path, ct);
                foreach (var f in page.GetProperty("value").EnumerateArray())
                {
                    string id = Text(f, "id");
                    if (id.Length == 0 || !seen.Add(id)) throw new InvalidDataException("Invalid folder identity.");
                    string full = (parent.Length == 0 ? "" : parent + "/") + Text(f, "displayName");
                    folders.Add((id, full)); if (f.GetProperty("childFolderCount").GetInt32() > 0) await Add("me/mailFolders/" + GraphSession.Id(id) + "/childFolders?$top=100", full, depth + 1);
                }
                // A missing nextLink yields "", which ends the paging loop.
                path = Text(page, "@odata.nextLink");
            }
        }
        // Discovery sits outside any try, so a failure here aborts the whole Graph verification.
        await Add("me/mailFolders?$top=100", "", 0);
        foreach (var folder in folders)
        {
            // Graph listings carry no folder attributes, so the policy is checked by path alone.
            if (!FolderSyncPolicy.IsEnabled(a, folder.Path, 0, '/')) continue;
            try
            {
                var values = new List<VerificationRemote>();
                // Only id, changeKey and isRead are requested. The pages set rejects a nextLink
                // that repeats.
                var pages = new HashSet<string>(); string path = "me/mailFolders/" + GraphSession.Id(folder.Id) + "/messages?$top=250&$select=id,changeKey,isRead";
                while (path.Length > 0)
                {
                    if (!pages.Add(path)) throw new InvalidDataException("Repeated message page.");
                    status($"Verifying {folder.Path}: {values.Count:N0} message identities checked…");
                    var response = await session.JsonAsync(HttpMethod.Get, path, ct);
                    // An absent isRead becomes null, so Compare ignores the read state for that
                    // item.
                    values.AddRange(response.GetProperty("value").EnumerateArray().Select(i => new VerificationRemote(Text(i, "id"), Text(i, "changeKey"), i.TryGetProperty("isRead", out var v) ? v.GetBoolean() : null)));
                    path = Text(response, "@odata.nextLink");
                }
                // headersAllowed is always false here, so any header-only local row counts as
                // missing.
                report(Compare(folder.Path, values, db.Graph(folder.Id), false, ct));
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { report(Error(folder.Path, ex)); }
        }
    }

    private static async Task ImapAsync(AccountSettings a, Snapshot db, Action<VerificationResult> report,
        Action<string> status, CancellationToken ct)
    {
        // The timeout is 120000 milliseconds, two minutes per operation.
        using var client = new ImapClient { Timeout = 120000 };
        await client.ConnectAsync(a.ImapHost, a.ImapPort, Security(a), ct);
        // When Google OAuth is enabled, an empty password is passed and no stored password is
        // read.
        await GoogleMailAuth.AuthenticateAsync(client, a, a.GoogleOAuthEnabled ? "" : new SettingsStore().GetPassword(a), ct);
        // Inbox is seeded first. TryAdd keeps the first folder for any repeated full name across
        // namespaces.
        var folders = new Dictionary<string, IMailFolder>(StringComparer.Ordinal) { { client.Inbox.FullName, client.Inbox } };
        foreach (var ns in client.PersonalNamespaces)
            foreach (var f in await client.GetFoldersAsync(ns, StatusItems.None, false, ct)) folders.TryAdd(f.FullName, f);
        foreach (var folder in folders.Values.OrderBy(f => FolderSyncPolicy.Priority(f.FullName, f.Attributes)))
        {
            var effectiveAttributes = folders.Values.Where(p => folder.FullName.StartsWith(p.FullName + folder.DirectorySeparator, StringComparison.Ordinal))
                .Aggregate(folder.Attributes, (v, p) => v | p.Attributes & (FolderAttributes.Junk | FolderAttributes.Trash));
            // Folders flagged NoSelect cannot be opened and are skipped silently.
            if ((folder.Attributes & FolderAttributes.NoSelect) == 0 && FolderSyncPolicy.IsEnabled(a, folder.FullName, effectiveAttributes, folder.DirectorySeparator))
            {
                try
                {
                    status("Verifying " + folder.FullName + "…");
                    // The folder is opened read-only so that verification sets no flags on the
                    // server.
                    await folder.OpenAsync(FolderAccess.ReadOnly, ct);
                    var uids = await folder.SearchAsync(MailKit.Search.SearchQuery.All, ct);
                    var values = new List<VerificationRemote>();
                    // UIDs are fetched in batches of 250, asking only for flags and the UID.
                    foreach (var batch in uids.Chunk(250))
                    {
                        foreach (var message in await folder.FetchAsync(batch, MessageSummaryItems.Flags | MessageSummaryItems.UniqueId, ct))
                        {
                            // The identity is the numeric UID as text, matching the CAST in
                            // Snapshot.Imap. Unknown flags give a null read state.
                            values.Add(new VerificationRemote(message.UniqueId.Id.ToString(), "", message.Flags is null ? null : (message.Flags.Value & MessageFlags.Seen) != 0));
                        }
                        status($"Verifying {folder.FullName}: {values.Count:N0} message identities checked…");
                    }
                    // Local rows are filtered by the server's current UIDVALIDITY. After a
                    // validity change no local row matches, so every remote item counts as missing
                    // and every old row is absent from the comparison.
                    report(Compare(folder.FullName, values, db.Imap(folder.FullName, folder.UidValidity.ToString()), a.DownloadHeadersOnly, ct));
                    // Closing with false leaves deleted messages unexpunged.
                    await folder.CloseAsync(false, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException) { report(Error(folder.FullName, ex)); }
            }
        }
        await client.DisconnectAsync(true, ct);
    }

    private static async Task PopAsync(AccountSettings a, Snapshot db, Action<VerificationResult> report, CancellationToken ct)
    {
        using var pop = new Pop3Client { Timeout = 120000 };
        // POP reuses the account's ImapHost and ImapPort settings.
        await pop.ConnectAsync(a.ImapHost, a.ImapPort, Security(a), ct);
        await pop.AuthenticateAsync(a.UserName, new SettingsStore().GetPassword(a), ct);
        // Without UIDL there are no stable identities to compare, so the whole POP check fails.
        if (!pop.SupportsUids) throw new NotSupportedException("Server UIDL is required for verification.");
        var ids = await pop.GetMessageUidsAsync(ct);
        // The "POP:" prefix matches the identity stored in pop_receipts. All POP mail is compared
        // as INBOX.
        var result = Compare("INBOX", ids.Select(id => new VerificationRemote("POP:" + id, "")).ToArray(), db.Pop(), false, ct);
        report(result with { Status = result.Status + " POP does not synchronize server read flags or deletions; local-only mail is expected." });
        await pop.DisconnectAsync(true, ct);
    }

    /// <summary>
    /// Any value other than "StartTls" selects TLS on connect.
    /// </summary>
    private static MailKit.Security.SecureSocketOptions Security(AccountSettings a) => a.IncomingSecurity == "StartTls" ? MailKit.Security.SecureSocketOptions.StartTls : MailKit.Security.SecureSocketOptions.SslOnConnect;
    /// <summary>
    /// A missing property or a JSON null both yield "".
    /// </summary>
    private static string Text(JsonElement e, string key) => e.TryGetProperty(key, out var v) ? v.GetString() ?? "" : "";
    private static VerificationResult Error(string folder, Exception ex) => new(folder, 0, 0, 0, 0, 0, 0, "Not verified: " + ex.Message);

    /// <summary>
    /// If the index file does not exist, db stays null and every query returns an empty list or
    /// zero. Otherwise a non-pooled read-only connection is used, and a deferred transaction keeps
    /// every query on one consistent view.
    /// </summary>
    internal sealed class Snapshot : IDisposable
    {
        private readonly SqliteConnection? db;
        private readonly SqliteTransaction? transaction;
        private readonly HashSet<string> tables = [];
        public Snapshot(string path)
        {
            if (!File.Exists(path)) return;
            db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            db.Open(); transaction = db.BeginTransaction(deferred: true);
            using var command = db.CreateCommand(); command.Transaction = transaction;
            command.CommandText = "SELECT name FROM sqlite_master WHERE type='table'";
            // The table list is read once, and every later query checks it before touching a
            // table.
            using var reader = command.ExecuteReader(); while (reader.Read()) tables.Add(reader.GetString(0));
        }
        /// <summary>
        /// Returns nothing unless both the named table and messages exist. Each row maps columns to
        /// id, key, path and a read flag that is true when nonzero.
        /// </summary>
        private List<VerificationMessage> Read(string table, string sql, params (string Name, string Value)[] args)
        {
            if (db is null || !tables.Contains(table) || !tables.Contains("messages")) return [];
            using var command = db.CreateCommand(); command.Transaction = transaction; command.CommandText = sql;
            foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value);
            using var reader = command.ExecuteReader();
            var values = new List<VerificationMessage>();
            while (reader.Read()) values.Add(new VerificationMessage(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt64(3) != 0));
            return values;
        }
        /// <summary>
        /// EWS rows join on folder name and uid with uid_validity '1', and only active messages are
        /// returned.
        /// </summary>
        internal List<VerificationMessage> Ews(string folder, string name) => Read("ews_items", "SELECT e.item_id,e.change_key,m.file_path,m.is_read FROM ews_items e JOIN messages m ON m.folder=$n AND m.uid=e.uid AND m.uid_validity='1' WHERE e.folder_id=$f AND m.active=1", ("$f", folder), ("$n", name));
        internal List<VerificationMessage> Graph(string folder) => Read("graph_items", "SELECT g.id,g.change_key,m.file_path,m.is_read FROM graph_items g JOIN messages m ON m.folder=g.folder AND m.uid=g.uid AND m.uid_validity='1' WHERE g.folder_id=$f AND m.active=1", ("$f", folder));
        /// <summary>
        /// IMAP rows carry an empty key, so only file presence and read flags are compared.
        /// </summary>
        internal List<VerificationMessage> Imap(string folder, string validity) => Read("messages", "SELECT CAST(uid AS TEXT),'',file_path,is_read FROM messages WHERE folder=$f AND uid_validity=$v AND active=1", ("$f", folder), ("$v", validity));
        /// <summary>
        /// Only saved receipts with a "POP:" identity that join to an active INBOX message are
        /// returned.
        /// </summary>
        internal List<VerificationMessage> Pop() => Read("pop_receipts", "SELECT p.identity,'',m.file_path,m.is_read FROM pop_receipts p JOIN messages m ON m.uid=p.id AND m.folder='INBOX' AND m.uid_validity='1' WHERE p.identity LIKE 'POP:%' AND p.saved=1 AND m.active=1");
        internal HashSet<string> FolderNames()
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            if (db is null || !tables.Contains("folders")) return result;
            using var command = db.CreateCommand(); command.Transaction = transaction; command.CommandText = "SELECT name FROM folders";
            using var reader = command.ExecuteReader(); while (reader.Read()) result.Add(reader.GetString(0));
            return result;
        }
        internal bool HasFolder(string name) => FolderNames().Contains(name);
        /// <summary>
        /// Sums the row counts of the pending-operation tables that exist. The table names come
        /// from a fixed list.
        /// </summary>
        internal int Pending
        {
            get
            {
                if (db is null) return 0;
                int result = 0;
                foreach (var table in new[] { "ews_pending_read", "graph_actions" })
                    if (tables.Contains(table))
                    {
                        using var c = db.CreateCommand(); c.Transaction = transaction; c.CommandText = "SELECT COUNT(*) FROM " + table;
                        result += Convert.ToInt32(c.ExecuteScalar());
                    }
                return result;
            }
        }
        public void Dispose()
        {
            // The transaction is disposed before the connection it belongs to.
            transaction?.Dispose();
            db?.Dispose();
        }
    }
}
