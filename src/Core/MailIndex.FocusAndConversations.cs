using System.Text.Json;
using MailKit;
using Microsoft.Data.Sqlite;
using MimeKit;

namespace DesktopMail.Core;

public sealed partial class MailIndex
{
    private readonly string _databasePath;
    private readonly string _accountEmail;
    private readonly bool _pooling;

    /// <summary>The arrival time, or the sent date when none was recorded. It repeats the
    /// expression of ix_messages_folder_received, so an ORDER BY on it can use that index.</summary>
    private const string ReceivedOrder = "(CASE WHEN received_utc<>'' THEN received_utc ELSE date_utc END)";

    private sealed partial record LocalDisposition
    {
        private string _folder = Folder;
        private string _validity = Validity;
        private uint _uid = Uid;
    }

    /// <summary>The Focused Inbox choices made per sender: other 1 sends the sender's mail to
    /// Other, 0 keeps it in Focused.</summary>
    private static void EnsureFocusTable(SqliteConnection db)
    {
        using var c = db.CreateCommand();
        c.CommandText = "CREATE TABLE IF NOT EXISTS sender_focus(address TEXT PRIMARY KEY COLLATE NOCASE, other INTEGER NOT NULL)";
        c.ExecuteNonQuery();
    }

    /// <summary>1 when the message belongs in Other, 0 when in Focused: the sender's own choice
    /// when one was made, otherwise what the message's sender signals say.</summary>
    private int FocusFor(SqliteConnection db, MimeMessage mail, SqliteTransaction? transaction)
    {
        var address = mail.From.Mailboxes.FirstOrDefault()?.Address ?? "";
        using var c = db.CreateCommand();
        c.Transaction = transaction;
        c.CommandText = "SELECT other FROM sender_focus WHERE address=$a";
        c.Parameters.AddWithValue("$a", address);
        if (c.ExecuteScalar() is long chosen) return (int)chosen;
        var ownDomain = _accountEmail.Contains('@') ? _accountEmail[(_accountEmail.IndexOf('@') + 1)..] : "";
        return SenderSignalReader.IsOther(SenderSignalReader.FromMessage(mail, ownDomain)) ? 1 : 0;
    }

    /// <summary>Sends a sender's mail, now and in future, to Other or to Focused. Returns how many
    /// stored messages changed side.</summary>
    public int SetSenderFocus(string address, bool toOther)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        using var c = db.CreateCommand();
        c.Transaction = tx;
        c.CommandText = "INSERT INTO sender_focus VALUES($a,$o) ON CONFLICT(address) DO UPDATE SET other=$o";
        c.Parameters.AddWithValue("$a", address);
        c.Parameters.AddWithValue("$o", toOther ? 1 : 0);
        c.ExecuteNonQuery();
        c.CommandText = "SELECT id,sender FROM messages WHERE focus_other<>$o AND sender LIKE $like ESCAPE '\\'";
        c.Parameters.AddWithValue("$like", "%" + address.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%");
        var ids = new List<long>();
        using (var r = c.ExecuteReader())
            while (r.Read())
                // The raw From text only narrows the search; the parsed sender address decides.
                if (InternetAddressList.TryParse(r.GetString(1), out var from) &&
                    string.Equals(from.Mailboxes.FirstOrDefault()?.Address, address, StringComparison.OrdinalIgnoreCase))
                    ids.Add(r.GetInt64(0));
        c.CommandText = "UPDATE messages SET focus_other=$o WHERE id=$id";
        var id = c.Parameters.Add("$id", SqliteType.Integer);
        foreach (var value in ids) { id.Value = value; c.ExecuteNonQuery(); }
        tx.Commit();
        return ids.Count;
    }

    /// <summary>Unread mail in the Other tab of the Inbox.</summary>
    public int OtherUnread()
    {
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "SELECT COUNT(*) FROM messages m WHERE m.folder='INBOX' COLLATE NOCASE AND m.active=1 AND m.is_read=0 AND m.focus_other=1 AND (m.snooze_until='' OR m.snooze_until<=$now) AND EXISTS(SELECT 1 FROM folders f WHERE f.name=m.folder AND f.uid_validity=m.uid_validity)";
        c.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.UtcDateTime.ToString("o"));
        return Convert.ToInt32(c.ExecuteScalar());
    }

    /// <summary>Gives a focus value to rows indexed before it was kept, in batches. Header-only rows
    /// wait for their message, which is judged when it is indexed; a file that cannot be read
    /// counts as Focused, so every selected row leaves the set.</summary>
    public int FillFocus(CancellationToken ct, out int focused, int batch = 400)
    {
        focused = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var due = new List<(long Id, string Path)>();
            using (var read = Open())
            using (var c = read.CreateCommand())
            {
                c.CommandText = "SELECT id,file_path FROM messages WHERE focus_other=-1 AND file_path NOT LIKE '%.header-only' LIMIT $n";
                c.Parameters.AddWithValue("$n", batch);
                using var r = c.ExecuteReader();
                while (r.Read()) due.Add((r.GetInt64(0), r.GetString(1)));
            }
            if (due.Count == 0) return focused;
            using var db = Open();
            using var tx = db.BeginTransaction();
            using var update = db.CreateCommand();
            update.Transaction = tx;
            update.CommandText = "UPDATE messages SET focus_other=$o WHERE id=$id";
            var other = update.Parameters.Add("$o", SqliteType.Integer);
            var id = update.Parameters.Add("$id", SqliteType.Integer);
            foreach (var row in due)
            {
                ct.ThrowIfCancellationRequested();
                var value = 0;
                try
                {
                    using var message = MimeMessage.Load(row.Path);
                    value = FocusFor(db, message, tx);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or ArgumentException) { }
                other.Value = value; id.Value = row.Id;
                update.ExecuteNonQuery();
                focused++;
            }
            tx.Commit();
        }
    }

    /// <summary>Fills size_bytes for rows indexed before it was kept, from the file on disk; a
    /// missing file (a header-only row) counts as 0.</summary>
    public int FillMessageSizes(CancellationToken ct, int batch = 500)
    {
        int updated = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var due = new List<(long Id, string Path)>();
            using (var read = Open())
            using (var c = read.CreateCommand())
            {
                c.CommandText = "SELECT id,file_path FROM messages WHERE size_bytes<0 LIMIT $n";
                c.Parameters.AddWithValue("$n", batch);
                using var r = c.ExecuteReader();
                while (r.Read()) due.Add((r.GetInt64(0), r.GetString(1)));
            }
            if (due.Count == 0) return updated;
            using var db = Open();
            using var tx = db.BeginTransaction();
            using var update = db.CreateCommand();
            update.Transaction = tx;
            update.CommandText = "UPDATE messages SET size_bytes=$s WHERE id=$id";
            var size = update.Parameters.Add("$s", SqliteType.Integer);
            var id = update.Parameters.Add("$id", SqliteType.Integer);
            foreach (var row in due)
            {
                var file = new FileInfo(row.Path);
                size.Value = file.Exists ? file.Length : 0; id.Value = row.Id;
                update.ExecuteNonQuery();
                updated++;
            }
            tx.Commit();
        }
    }

    /// <summary>The message list the main window shows: one page of the folder, or of whole
    /// conversations, with one row more than the limit when another page follows.</summary>
    public IReadOnlyList<MailRow> Search(string search, string field, string sort, int offset, int limit, bool ascending,
        bool allFolders, string filter, FolderRow? folder, string[]? unreadSession, bool conversations, string focus)
    {
        if (folder is null) return [];
        var fetch = limit == int.MaxValue ? limit : limit + 1;
        return conversations
            ? GetConversations(folder.FullName, folder.UidValidity, offset, fetch, filter, sort, ascending, focus, unreadSession)
            : GetMessages(folder.FullName, folder.UidValidity, search, offset, fetch, filter, field, sort, ascending, allFolders, unreadSession, focus);
    }

    /// <summary>One row per conversation of a folder, the newest message at its head, with the
    /// number of messages the conversation holds there.</summary>
    public IReadOnlyList<MailRow> GetConversations(string folder, string uidValidity, int offset, int limit,
        string filter = "All", string sortBy = "Date", bool ascending = false, string focus = "", string[]? unreadSessionPaths = null)
    {
        var order = sortBy == "Received" ? ReceivedOrder : "date_utc";
        var direction = ascending ? "ASC" : "DESC";
        var heads = new Dictionary<string, (string Key, int Count)>();
        using (var db = Open())
        using (var c = db.CreateCommand())
        {
            // With max() as the only aggregate, SQLite takes file_path from the newest row of each
            // conversation. A message without a conversation key is a conversation of its own.
            c.CommandText = $"""
SELECT CASE WHEN conversation_key<>'' THEN conversation_key ELSE file_path END AS thread, file_path, MAX({order}) AS newest, COUNT(*)
  FROM messages
 WHERE active=1 AND ((folder=$folder AND uid_validity=$validity) OR folder IN (SELECT source FROM local_folder_aliases WHERE target=$folder))
   AND (snooze_until='' OR snooze_until<=$now)
   AND ($focus='' OR ($focus='Other')=(focus_other=1))
 GROUP BY thread
 HAVING $unread=0 OR SUM(is_read=0 OR file_path IN (SELECT value FROM json_each($session)))>0
 ORDER BY newest {direction}, thread {direction} LIMIT $limit OFFSET $offset
""";
            c.Parameters.AddWithValue("$folder", folder);
            c.Parameters.AddWithValue("$validity", uidValidity);
            c.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.UtcDateTime.ToString("o"));
            c.Parameters.AddWithValue("$focus", focus);
            c.Parameters.AddWithValue("$unread", filter == "Unread" ? 1 : 0);
            c.Parameters.AddWithValue("$session", JsonSerializer.Serialize(unreadSessionPaths ?? []));
            c.Parameters.AddWithValue("$limit", limit);
            c.Parameters.AddWithValue("$offset", Math.Max(0, offset));
            using var r = c.ExecuteReader();
            while (r.Read()) heads[r.GetString(1)] = (r.GetString(0), r.GetInt32(3));
        }
        if (heads.Count == 0) return [];
        var rows = QueryMessages(folder, uidValidity, "", 0, heads.Count, "All", "All", sortBy, ascending, false,
            [], 0, focus, heads.Keys.ToArray());
        foreach (var row in rows)
            (row.ThreadKey, row.ThreadCount) = heads[row.FilePath];
        return rows;
    }

    /// <summary>The other messages of a conversation row's conversation in its folder, newest
    /// first, marked with the row's thread key.</summary>
    public IReadOnlyList<MailRow> ConversationMessages(MailRow row)
    {
        var key = row.ThreadKey.Length > 0 ? row.ThreadKey : row.ConversationKey;
        var rows = QueryMessages(row.Folder, row.UidValidity, "", 0, int.MaxValue, "All", "All", "Date", false, false,
            [], 0, "", null, key).Where(m => m.FilePath != row.FilePath).ToArray();
        foreach (var child in rows) child.ThreadKey = key;
        return rows;
    }

    /// <summary>Marks the messages stored at these paths read or unread in this index; the server
    /// step has already been taken by the caller.</summary>
    public Task ApplyMarkAsync(IEnumerable<string> paths, bool read) => Task.Run(() =>
    {
        var rows = new List<(string Folder, string Validity, uint Uid)>();
        using (var db = Open())
        using (var c = db.CreateCommand())
        {
            c.CommandText = "SELECT folder,uid_validity,uid FROM messages WHERE file_path IN (SELECT value FROM json_each($p))";
            c.Parameters.AddWithValue("$p", JsonSerializer.Serialize(paths.ToArray()));
            using var r = c.ExecuteReader();
            while (r.Read()) rows.Add((r.GetString(0), r.GetString(1), checked((uint)r.GetInt64(2))));
        }
        foreach (var row in rows) SetRead(row.Folder, row.Validity, row.Uid, read, queueGraph: false);
    });

    /// <summary>The stored row of a clean-up candidate, found by its file; null when the message
    /// is no longer listed.</summary>
    public MailRow? CleanupCandidate(string path) =>
        QueryMessages("", "", "", 0, 1, "All", "All", "Date", false, true, [], 0, "", [path]).FirstOrDefault();

    /// <summary>The stored row of a message the clean-up review shows.</summary>
    public MailRow? CleanupPreview(string folder, uint uid)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "SELECT file_path FROM messages m WHERE folder=$f AND uid=$u AND active=1 AND EXISTS(SELECT 1 FROM folders f WHERE f.name=m.folder AND f.uid_validity=m.uid_validity)";
        c.Parameters.AddWithValue("$f", folder);
        c.Parameters.AddWithValue("$u", (long)uid);
        return c.ExecuteScalar() is string path ? CleanupCandidate(path) : null;
    }

    /// <summary>Messages in the account's listed folders and how many of them are unread.</summary>
    public (int Accounts, int Unread) AccountCounts()
    {
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "SELECT COUNT(*),COALESCE(SUM(m.is_read=0),0) FROM messages m JOIN folders f ON f.name=m.folder AND f.uid_validity=m.uid_validity WHERE m.active=1 AND m.file_path NOT LIKE '%.header-only'";
        using var r = c.ExecuteReader();
        r.Read();
        return (r.GetInt32(0), r.GetInt32(1));
    }

    /// <summary>Each listed folder's special-use attributes: those its name implies, plus the
    /// kinds an Exchange server named.</summary>
    public Dictionary<string, FolderAttributes> FolderAttributesForSelection()
    {
        var result = ListFolderNames().ToDictionary(n => n, n => FolderSyncPolicy.SpecialAttributes(n, '/'), StringComparer.Ordinal);
        ApplyEwsFolderTypes(result);
        return result;
    }

    public void StoreEwsFolderTypes(IEnumerable<EwsFolder> folders) =>
        ReplaceFolderTypes("ews_folder_types", "attributes INTEGER NOT NULL", folders.Select(f => (f.Name, (object)(int)f.Attributes)));

    public void StoreNativeFolderTypes(IEnumerable<EasFolder> folders) =>
        ReplaceFolderTypes("native_folder_types", "type TEXT NOT NULL", folders.Select(f => (f.Name, (object)f.Type)));

    /// <summary>Replaces the stored folder kinds with the server's current folder list.</summary>
    private void ReplaceFolderTypes(string table, string column, IEnumerable<(string Name, object Value)> folders)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        using var c = db.CreateCommand();
        c.Transaction = tx;
        c.CommandText = $"CREATE TABLE IF NOT EXISTS {table}(name TEXT PRIMARY KEY, {column}); DELETE FROM {table};";
        c.ExecuteNonQuery();
        c.CommandText = $"INSERT OR REPLACE INTO {table} VALUES($n,$v)";
        var name = c.Parameters.Add("$n", SqliteType.Text);
        var value = c.Parameters.Add("$v", SqliteType.Text);
        foreach (var folder in folders) { name.Value = folder.Name; value.Value = folder.Value; c.ExecuteNonQuery(); }
        tx.Commit();
    }

    /// <summary>The sync key an EAS folder's index last applied, and whether the folder's
    /// initial download was complete then. A folder without one gives an empty key.</summary>
    public EasIndexCheckpoint EasCheckpoint(string folderId)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "CREATE TABLE IF NOT EXISTS eas_checkpoints(folder_id TEXT PRIMARY KEY, sync_key TEXT NOT NULL, complete INTEGER NOT NULL); SELECT sync_key,complete FROM eas_checkpoints WHERE folder_id=$f";
        c.Parameters.AddWithValue("$f", folderId);
        using var r = c.ExecuteReader();
        return r.Read() ? new(r.GetString(0), r.GetInt64(1) != 0) : new("", false);
    }

    public void SaveEasCheckpoint(string folderId, string syncKey, bool completedInitialSync = false)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "CREATE TABLE IF NOT EXISTS eas_checkpoints(folder_id TEXT PRIMARY KEY, sync_key TEXT NOT NULL, complete INTEGER NOT NULL); INSERT INTO eas_checkpoints VALUES($f,$k,$c) ON CONFLICT(folder_id) DO UPDATE SET sync_key=$k,complete=$c";
        c.Parameters.AddWithValue("$f", folderId);
        c.Parameters.AddWithValue("$k", syncKey);
        c.Parameters.AddWithValue("$c", completedInitialSync ? 1 : 0);
        c.ExecuteNonQuery();
    }

    /// <summary>Items the server deleted leave the folder's lists; their files stay.</summary>
    public void RetireEasItems(string folder, IEnumerable<uint> uids)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        using var c = db.CreateCommand();
        c.Transaction = tx;
        c.CommandText = "UPDATE messages SET active=0 WHERE folder=$f AND uid_validity='1' AND uid=$u";
        c.Parameters.AddWithValue("$f", folder);
        var uid = c.Parameters.Add("$u", SqliteType.Integer);
        foreach (var value in uids) { uid.Value = (long)value; c.ExecuteNonQuery(); }
        tx.Commit();
    }
}

/// <summary>An EAS folder's checkpoint in the index. Count is read where the flag gates whether
/// the stored messages may be counted as complete.</summary>
public readonly record struct EasIndexCheckpoint(string SyncKey, bool CompletedInitialSync)
{
    public bool Count => CompletedInitialSync;
}
