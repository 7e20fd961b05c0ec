/*
 * Keeps the local SQLite mail index in step with Exchange Web Services and Microsoft Graph
 * accounts and provides full-text search over stored messages. EWS item ids are mapped to local
 * uids, with per-folder sync checkpoints and a queue of pending read-flag changes; Graph items,
 * state and actions get their own tables. Most methods open their own connection and create the
 * tables they need on first use, so they can be called in any order. Search text is written into
 * an FTS5 table keyed by the message row id, either on demand from the list preview or in
 * resumable batches, and is then queried with ranked filters on folder validity.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace DesktopMail.Core;

public sealed partial class MailIndex
{
    /// <summary>
    /// Merges stored EWS folder types into result. A folder whose name matches exactly gets every
    /// stored attribute; a subfolder whose name starts with that name plus "/" inherits only the
    /// Junk and Trash bits. For example, Junk stored for "Junk Email" also marks "Junk Email/Old"
    /// as Junk, but an Inbox bit would not pass down. Returns without changes if the table was
    /// never created.
    /// </summary>
    void ApplyEwsFolderTypes(Dictionary<string, MailKit.FolderAttributes> result)
    {
        using var db = Open();
        using var exists = db.CreateCommand();
        exists.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='ews_folder_types'";
        if ((long)exists.ExecuteScalar()! == 0) return;
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT name,attributes FROM ews_folder_types";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var attributes = (MailKit.FolderAttributes)reader.GetInt32(1);
            // Loops over a copy of the keys because the loop writes values back into result.
            foreach (var folderName in result.Keys.ToArray())
            {
                if (folderName == reader.GetString(0)) result[folderName] |= attributes;
                else if (folderName.StartsWith(reader.GetString(0) + "/", StringComparison.Ordinal))
                    result[folderName] |= attributes & (MailKit.FolderAttributes.Junk | MailKit.FolderAttributes.Trash);
            }
        }
    }
    /// <summary>
    /// Queues a read-flag change for later sending. INSERT OR IGNORE with the (folder, uid) key
    /// means queuing the same message twice leaves one entry.
    /// </summary>
    public void QueueEwsRead(string folder, uint uid) { using var db=Open();using var c=db.CreateCommand();c.CommandText="CREATE TABLE IF NOT EXISTS ews_pending_read(folder TEXT,uid INTEGER,PRIMARY KEY(folder,uid)); INSERT OR IGNORE INTO ews_pending_read VALUES($f,$u)";c.Parameters.AddWithValue("$f",folder);c.Parameters.AddWithValue("$u",uid);c.ExecuteNonQuery(); }
    public (string Folder,uint Uid)[] PendingEwsReads() { using var db=Open();using var c=db.CreateCommand();c.CommandText="CREATE TABLE IF NOT EXISTS ews_pending_read(folder TEXT,uid INTEGER,PRIMARY KEY(folder,uid)); SELECT folder,uid FROM ews_pending_read";var r=new List<(string,uint)>();using var x=c.ExecuteReader();while(x.Read())r.Add((x.GetString(0),(uint)x.GetInt64(1)));return r.ToArray(); }
    /// <summary>
    /// Calling PendingEwsReads first makes sure the pending table exists. Each call adds one try
    /// for this message and returns the new total: 1 on the first call, 2 on the second, and so on.
    /// </summary>
    public int EwsReadAttempt(string folder, uint uid) { PendingEwsReads(); using var db=Open();using var c=db.CreateCommand();c.CommandText="CREATE TABLE IF NOT EXISTS ews_read_attempts(folder TEXT,uid INTEGER,tries INTEGER,PRIMARY KEY(folder,uid)); INSERT INTO ews_read_attempts VALUES($f,$u,1) ON CONFLICT(folder,uid) DO UPDATE SET tries=tries+1; SELECT tries FROM ews_read_attempts WHERE folder=$f AND uid=$u";c.Parameters.AddWithValue("$f",folder);c.Parameters.AddWithValue("$u",uid);return Convert.ToInt32(c.ExecuteScalar()); }
    /// <summary>
    /// PendingEwsReads runs first only so that the table exists before the DELETE.
    /// </summary>
    public void RemoveEwsRead(string folder, uint uid) { PendingEwsReads(); using var db=Open();using var c=db.CreateCommand();c.CommandText="DELETE FROM ews_pending_read WHERE folder=$f AND uid=$u";c.Parameters.AddWithValue("$f",folder);c.Parameters.AddWithValue("$u",uid);c.ExecuteNonQuery(); }
    /// <summary>
    /// Creates the EWS item map, keyed by server folder id and item id, and the per-folder
    /// checkpoint table.
    /// </summary>
    void EnsureEws() { using var db=Open();using var c=db.CreateCommand();c.CommandText="CREATE TABLE IF NOT EXISTS ews_items(folder_id TEXT,item_id TEXT,uid INTEGER,change_key TEXT,PRIMARY KEY(folder_id,item_id)); CREATE TABLE IF NOT EXISTS ews_checkpoints(folder_id TEXT PRIMARY KEY,state TEXT,initial_run TEXT);";c.ExecuteNonQuery(); }
    /// <summary>
    /// Returns the stored sync state and the initial_run value for a folder, or two empty strings
    /// if no checkpoint has been saved yet.
    /// </summary>
    public (string SyncState,string LastReadChecksum) EwsCheckpoint(string folder) { EnsureEws();using var db=Open();using var c=db.CreateCommand();c.CommandText="SELECT state,initial_run FROM ews_checkpoints WHERE folder_id=$f";c.Parameters.AddWithValue("$f",folder);using var r=c.ExecuteReader();return r.Read()?(r.GetString(0),r.GetString(1)):("",""); }
    public void SaveEwsCheckpoint(string folder,string state,string run){
        EnsureEws();using var db=Open();using var c=db.CreateCommand();c.CommandText="INSERT INTO ews_checkpoints VALUES($f,$s,$r) ON CONFLICT(folder_id) DO UPDATE SET state=$s,initial_run=$r";c.Parameters.AddWithValue("$f",folder);c.Parameters.AddWithValue("$s",state);c.Parameters.AddWithValue("$r",run);c.ExecuteNonQuery();}
    /// <summary>
    /// Looks up the local uid and change key for a server item; returns null if the item has never
    /// been mapped.
    /// </summary>
    public (uint Uid,string Key)? EwsItem(string folder,string id){EnsureEws();using var db=Open();using var c=db.CreateCommand();c.CommandText="SELECT uid,change_key FROM ews_items WHERE folder_id=$f AND item_id=$i";c.Parameters.AddWithValue("$f",folder);c.Parameters.AddWithValue("$i",id);using var r=c.ExecuteReader();return r.Read()?((uint)r.GetInt64(0),r.GetString(1)):null;}
    /// <summary>
    /// Finds the server item id for a local message. It first uses the item map and then falls back
    /// to a receipt identity that has the EWS-HEADER: prefix.
    /// </summary>
    public string EwsServerId(string folder, uint uid)
    {
        EnsureEws();
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT item_id FROM ews_items WHERE folder_id=$f AND uid=$u";
        cmd.Parameters.AddWithValue("$f", folder);
        cmd.Parameters.AddWithValue("$u", uid);
        if (cmd.ExecuteScalar() is string id) return id;
        var identity = ReceiptIdentity(uid);
        if (identity?.StartsWith("EWS-HEADER:", StringComparison.Ordinal) == true)
        {
            // The slice skips the 11-character "EWS-HEADER:" prefix. The rest must be a JSON array
            // of three strings whose first element is this folder id; the second element is
            // returned as the item id.
            var parts = System.Text.Json.JsonSerializer.Deserialize<string[]>(identity[11..]);
            if (parts is { Length: 3 } && parts[0] == folder) return parts[1];
        }
        // Throws when neither source gives an id, so callers cannot act on a message whose server
        // item is unknown.
        throw new InvalidOperationException("Message identity unavailable. Sync this folder before changing it.");
    }

    /// <summary>
    /// Points a server item at a new local uid inside one transaction. Any other message row in the
    /// named folder that was mapped to the same item under a different uid is set inactive first,
    /// so only one row stays current for each item. EWS rows always use uid_validity '1'.
    /// </summary>
    public void MapEwsItem(string folder,string name,string id,string key,uint uid){
        EnsureEws();using var db=Open();using var tx=db.BeginTransaction();using var c=db.CreateCommand();c.Transaction=tx;
        c.CommandText="UPDATE messages SET active=0 WHERE folder=$n AND uid_validity='1' AND uid IN (SELECT uid FROM ews_items WHERE folder_id=$f AND item_id=$i) AND uid<>$u; INSERT INTO ews_items VALUES($f,$i,$u,$k) ON CONFLICT(folder_id,item_id) DO UPDATE SET uid=$u,change_key=$k";c.Parameters.AddWithValue("$n",name);c.Parameters.AddWithValue("$f",folder);c.Parameters.AddWithValue("$i",id);c.Parameters.AddWithValue("$k",key);c.Parameters.AddWithValue("$u",uid);c.ExecuteNonQuery();tx.Commit();
    }

    /// <summary>
    /// Records a finished download in one transaction: retires any older row for the item, updates
    /// the item map, marks the new row active with its read state and sync run, and flags the
    /// matching pop_receipts entry as saved. If any statement fails, none of the changes are kept.
    /// </summary>
    public void CommitEwsDownload(string folder, string name, string id, string key, uint uid, bool read, string run, string identity)
    {
        EnsureEws();
        using var db = Open();
        using var tx = db.BeginTransaction();
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
UPDATE messages SET active=0 WHERE folder=$n AND uid_validity='1'
  AND uid IN (SELECT uid FROM ews_items WHERE folder_id=$f AND item_id=$i) AND uid<>$u;
INSERT INTO ews_items VALUES($f,$i,$u,$k) ON CONFLICT(folder_id,item_id) DO UPDATE SET uid=$u,change_key=$k;
UPDATE messages SET is_read=$r,active=1,sync_run=$run WHERE folder=$n AND uid_validity='1' AND uid=$u;
UPDATE pop_receipts SET saved=1 WHERE identity=$identity;
""";
        cmd.Parameters.AddWithValue("$n", name); cmd.Parameters.AddWithValue("$f", folder);
        cmd.Parameters.AddWithValue("$i", id); cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$u", uid); cmd.Parameters.AddWithValue("$r", read ? 1 : 0);
        cmd.Parameters.AddWithValue("$run", run); cmd.Parameters.AddWithValue("$identity", identity);
        cmd.ExecuteNonQuery();
        tx.Commit();
    }


    /// <summary>
    /// Deactivates messages and removes folder rows for every name in one transaction. If any name
    /// fails, no folder is retired.
    /// </summary>
    public void RetireFolders(IEnumerable<string> names)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        foreach (var name in names)
        {
            // Historical rows remain resolvable by absolute path, but are not
            // valid current selections for a folder that no longer exists.
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE messages SET active=0 WHERE folder=$folder; DELETE FROM folders WHERE name=$folder;";
            cmd.Parameters.AddWithValue("$folder", name);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Stores the server's total and unread counts for a folder with a round-trip ("O") UTC
    /// timestamp. WithServerCounts parses that timestamp back. A later call for the same folder
    /// overwrites the earlier values.
    /// </summary>
    public void StoreFolderCount(string folder, int total, int unread)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
CREATE TABLE IF NOT EXISTS folder_server_counts(name TEXT PRIMARY KEY,total INTEGER,unread INTEGER,checked_utc TEXT);
INSERT INTO folder_server_counts VALUES($n,$t,$u,$d) ON CONFLICT(name) DO UPDATE SET total=$t,unread=$u,checked_utc=$d
""";
        cmd.Parameters.AddWithValue("$n", folder);
        cmd.Parameters.AddWithValue("$t", total);
        cmd.Parameters.AddWithValue("$u", unread);
        cmd.Parameters.AddWithValue("$d", DateTimeOffset.UtcNow.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns copies of the rows with ShowServerUnread set on every one. Rows whose FullName has a
    /// stored count also receive that unread number and the time it was checked; the others are
    /// left unchanged.
    /// </summary>
    public IReadOnlyList<FolderRow> WithServerCounts(IEnumerable<FolderRow> folders)
    {
        var result = folders.Select(f => f with { ShowServerUnread = true }).ToArray();
        using var db = Open();
        using var exists = db.CreateCommand();
        exists.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='folder_server_counts'";
        // If no count has ever been stored, the table is missing and the flagged copies are
        // returned as they are.
        if ((long)exists.ExecuteScalar()! == 0) return result;
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT name,unread,checked_utc FROM folder_server_counts";
        using var reader = cmd.ExecuteReader();
        var counts = new Dictionary<string, (int Unread, DateTimeOffset CheckedAt)>();
        while (reader.Read())
            counts[reader.GetString(0)] = (reader.GetInt32(1), DateTimeOffset.Parse(reader.GetString(2)));
        return result.Select(f => counts.TryGetValue(f.FullName, out var count)
            ? f with { ServerUnread = count.Unread, CountCheckedAt = count.CheckedAt }
            : f).ToArray();
    }

    static void InitializeSearch(Microsoft.Data.Sqlite.SqliteConnection db)
    {
        using var cmd = db.CreateCommand();
        // The FTS5 table has no content of its own; its rowid is set to messages.id so that search
        // hits can join back to message rows.
        cmd.CommandText = "CREATE VIRTUAL TABLE IF NOT EXISTS message_text USING fts5(subject,sender,recipients,body,tokenize='unicode61');";
        cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// Prefers the first References id, then In-Reply-To, then the message's own id. A message with
    /// none of these gets a new random GUID on every call, so its key is not stable.
    /// </summary>
    public static string ConversationId(MimeKit.MimeMessage mail) =>
        mail.References.FirstOrDefault() ?? mail.InReplyTo ?? mail.MessageId ?? Guid.NewGuid().ToString("N");
    /// <summary>
    /// The HTML body, converted to plain text, replaces the text body whenever it is non-empty.
    /// Both the HTML input and the final text are cut to 500,000 characters, which bounds the
    /// conversion work and the size of the index entry.
    /// </summary>
    static string SearchBody(MimeKit.MimeMessage mail)
    {
        var text = mail.TextBody ?? "";
        var html = mail.HtmlBody;
        if (html is { Length: > 0 })
            text = HtmlMail.ToPlainText(html.Length <= 500_000 ? html : html[..500_000]);
        return text.Length <= 500_000 ? text : text[..500_000];
    }
    /// <summary>
    /// Writes or replaces the search entry for a message and then updates the message row's preview
    /// fields. Passing the caller's transaction keeps both writes in that transaction.
    /// </summary>
    void StoreSearchText(Microsoft.Data.Sqlite.SqliteConnection db, long id, MimeKit.MimeMessage mail, Microsoft.Data.Sqlite.SqliteTransaction? transaction = null)
    {
        using var insert = db.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = "INSERT OR REPLACE INTO message_text(rowid,subject,sender,recipients,body) VALUES($id,$s,$f,$t,$b)";
        insert.Parameters.AddWithValue("$id", id);
        insert.Parameters.AddWithValue("$s", mail.Subject ?? "");
        insert.Parameters.AddWithValue("$f", mail.From.ToString());
        insert.Parameters.AddWithValue("$t", mail.To + " " + mail.Cc);
        insert.Parameters.AddWithValue("$b", SearchBody(mail));
        insert.ExecuteNonQuery();
        using var preview = db.CreateCommand();
        preview.Transaction = transaction;
        // focus_other is written only while it is still -1, so an existing value is kept on
        // re-indexing.
        preview.CommandText = "UPDATE messages SET preview_version=3,conversation_key=$thread,has_attachments=$a,focus_other=CASE WHEN focus_other=-1 THEN $focus ELSE focus_other END WHERE id=$id";
        preview.Parameters.AddWithValue("$focus", FocusFor(db, mail, transaction));
        preview.Parameters.AddWithValue("$thread", ConversationId(mail));
        preview.Parameters.AddWithValue("$a", mail.Attachments.Any() ? 1 : 0);
        preview.Parameters.AddWithValue("$id", id);
        preview.ExecuteNonQuery();
    }
    /// <summary>
    /// Parses the full stored file for a list row. If the message still has an index row, it is
    /// indexed for search. The row's attachment flag and conversation key are filled in, and the
    /// first line of the search body is returned as the preview.
    /// </summary>
    public async Task<string> LoadListPreviewAsync(MailRow row, CancellationToken ct)
    {
        await using var file = new FileStream(row.FilePath, FileMode.Open,
            FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
        using var full = await MimeKit.MimeMessage.LoadAsync(MimeKit.ParserOptions.Default, file, true, ct);
        ct.ThrowIfCancellationRequested();
        using var indexed = Open();
        using var find = indexed.CreateCommand();
        find.CommandText = "SELECT id FROM messages WHERE folder=$f AND uid_validity=$v AND uid=$u";
        find.Parameters.AddWithValue("$f", row.Folder);
        find.Parameters.AddWithValue("$v", row.UidValidity);
        find.Parameters.AddWithValue("$u", row.Uid);
        // A message row that can no longer be found is skipped for indexing, but the preview is
        // still returned.
        if (find.ExecuteScalar() is long id) StoreSearchText(indexed, id, full);
        row.HasAttachments = full.Attachments.Any();
        row.ConversationKey = ConversationId(full);
        return MailListPreview.FirstLine(SearchBody(full));
    }

    /// <summary>
    /// Indexes every message that has no search entry yet, 100 at a time in id order. Each entry is
    /// saved on its own connection as soon as it is parsed, so a cancelled run loses no finished
    /// work and the next run picks up only the messages still missing.
    /// </summary>
    public async Task<(int Added, int Errors)> BuildSearchAsync(IProgress<string>? progress, CancellationToken ct)
    {
        int added = 0, errors = 0;
        long after = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var rows = new List<(long Id, string Path)>();
            using (var db = Open())
            using (var cmd = db.CreateCommand())
            {
                // The LEFT JOIN with IS NULL picks messages without a search row; "after" keeps
                // later batches moving forward past earlier rows.
                cmd.CommandText = """
SELECT m.id,m.file_path FROM messages m LEFT JOIN message_text t ON t.rowid=m.id
WHERE m.id>$after AND t.rowid IS NULL ORDER BY m.id LIMIT 100
""";
                cmd.Parameters.AddWithValue("$after", after);
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) rows.Add((reader.GetInt64(0), reader.GetString(1)));
            }
            if (rows.Count == 0) return (added, errors);
            foreach (var row in rows)
            {
                ct.ThrowIfCancellationRequested();
                // after moves forward before parsing, so a file that fails is not picked up again
                // within this run.
                after = row.Id;
                try
                {
                    await using var source = new FileStream(row.Path, FileMode.Open, FileAccess.Read,
                        FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
                    using var mail = await MimeKit.MimeMessage.LoadAsync(MimeKit.ParserOptions.Default, source, true, ct);
                    using var db = Open();
                    StoreSearchText(db, row.Id, mail);
                    added++;
                }
                catch (OperationCanceledException) { throw; } catch (Exception ex) when (ex is IOException or FormatException) { errors++; }
            }
            progress?.Report($"Search index: {added:N0} added, {errors:N0} unreadable. Completed entries are resumable.");
        }
    }
    /// <summary>
    /// Turns free text into an FTS5 query. Letter, digit and underscore runs become quoted terms
    /// joined with AND, and at most 20 are used. For example, budget-q3 OR x gives "budget" AND
    /// "q3" AND "OR" AND "x", so operator words are matched as plain text.
    /// </summary>
    public IReadOnlyList<MailRow> SearchText(string query, bool includeArchived, int offset = 0, int limit = 100)
    {
        var words = Regex.Matches(query, @"[\p{L}\p{N}_]+").Select(m => m.Value).Take(20).ToArray();
        // A query with no word characters returns nothing without opening the database.
        if (words.Length == 0) return [];
        var match = string.Join(" AND ", words.Select(w => "\"" + w + "\""));
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Without the archive flag, only active messages whose folder still exists with the same
        // uid_validity are returned. Results are newest first, with the id as a tiebreak so that
        // paging stays stable.
        cmd.CommandText = """
SELECT m.folder,m.uid_validity,m.uid,m.file_path,m.subject,m.sender,m.recipients,m.date_utc,m.is_read,m.item_kind,m.contact_name,m.contact_email,m.recipient_role
FROM message_text JOIN messages m ON m.id=message_text.rowid
WHERE message_text MATCH $query AND ($archive=1 OR (m.active=1 AND EXISTS
  (SELECT 1 FROM folders f WHERE f.name=m.folder AND f.uid_validity=m.uid_validity)))
ORDER BY m.date_utc DESC,m.id DESC LIMIT $limit OFFSET $offset
""";
        cmd.Parameters.AddWithValue("$query", match);
        cmd.Parameters.AddWithValue("$archive", includeArchived ? 1 : 0);
        cmd.Parameters.AddWithValue("$offset", Math.Max(0, offset));
        // The offset is clamped at zero and the limit to between 1 and 250 rows.
        cmd.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 250));
        var rows = new List<MailRow>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            rows.Add(new MailRow { Folder = reader.GetString(0), UidValidity = reader.GetString(1),
                Uid = (uint)reader.GetInt64(2), FilePath = reader.GetString(3), Subject = reader.GetString(4),
                From = reader.GetString(5), To = reader.GetString(6), DateUtc = reader.GetString(7),
                IsRead = reader.GetInt64(8) != 0, AccountEmail = _accountEmail, ItemKind = reader.GetString(9),
                ContactName = reader.GetString(10), ContactEmail = reader.GetString(11), RecipientRole = reader.GetString(12) });
        return rows;
    }

    public bool HasGraphFolderItems(string folderId)
    {
        EnsureGraph();
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT EXISTS(SELECT 1 FROM graph_items WHERE folder_id=$f)";
        cmd.Parameters.AddWithValue("$f", folderId);
        return (long)cmd.ExecuteScalar()! != 0;
    }

    /// <summary>
    /// Creates the four Graph tables if they are missing; each public Graph method calls this
    /// before running its query.
    /// </summary>
    void EnsureGraph()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
CREATE TABLE IF NOT EXISTS graph_garbage(id TEXT PRIMARY KEY,payload TEXT);
CREATE TABLE IF NOT EXISTS graph_items(id TEXT PRIMARY KEY,folder_id TEXT,folder TEXT,uid INTEGER,change_key TEXT);
CREATE TABLE IF NOT EXISTS graph_state(key TEXT PRIMARY KEY,value TEXT);
CREATE TABLE IF NOT EXISTS graph_actions(id INTEGER PRIMARY KEY AUTOINCREMENT,item_id TEXT,operation TEXT,payload TEXT);
""";
        cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// Returns the stored value for the key, or an empty string if none has been set.
    /// </summary>
    public string GraphState(string key)
    {
        EnsureGraph();
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT value FROM graph_state WHERE key=$k";
        cmd.Parameters.AddWithValue("$k", key);
        return cmd.ExecuteScalar() as string ?? "";
    }
    /// <summary>
    /// Inserts the key or overwrites its existing value.
    /// </summary>
    public void SetGraphState(string key, string value)
    {
        EnsureGraph();
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "INSERT INTO graph_state VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v";
        cmd.Parameters.AddWithValue("$k",key);cmd.Parameters.AddWithValue("$v",value);cmd.ExecuteNonQuery();
    }
}
