/*
 * Keeps a SQLite index of locally stored mail. The constructor creates or upgrades the schema, and
 * every method opens its own short-lived connection through Open, so no connection is shared
 * between calls. A sync pass stamps each row the server still reports with a run id
 * (RecordServerStates, RecordServerState or MarkSeenInRun). CompleteServerSnapshot, called
 * afterwards with the same id, deactivates every row left unstamped. IndexMessageAsync parses a
 * downloaded MIME file and upserts its row, people and search text in one transaction. The listing
 * methods read the counts and rows that those writes maintain.
 */
using System.Data;
using System.Text;
using HtmlAgilityPack;
using Microsoft.Data.Sqlite;
using MimeKit;

namespace DesktopMail.Core;

public sealed partial class MailIndex
{
    internal string LastQuery { get; private set; } = "";

    /// <summary>
    /// Builds the schema idempotently, so it is safe to run against a new, current or older
    /// database file. The order matters. Base tables come first. Missing columns are then added
    /// with ALTER TABLE. The indexes that reference those columns (conversation_key, active,
    /// received_utc, size_bytes, snooze_until) are created only after that, because on an older
    /// file they would fail against columns that do not yet exist.
    /// </summary>
    public MailIndex(MessageStorage storage, string? databasePath = null, bool pooling = true,
        bool readOnly = false, bool log = false, bool logLookups = false, bool system = false)
    {
        // Without an explicit path, the storage object's index location is used.
        _databasePath = databasePath ?? storage.IndexPath;
        _pooling = pooling;
        _accountEmail = storage.AccountEmail;
        // Creates the parent directory so that Open, with ReadWriteCreate, can create the database
        // file on first use.
        Directory.CreateDirectory(Path.GetDirectoryName(_databasePath)!);
        using var db = Open();
        using var command = db.CreateCommand();
        // The UNIQUE(folder, uid_validity, uid) key is what IndexMessageAsync's ON CONFLICT clause
        // and the per-uid lookups rely on.
        command.CommandText = """
            PRAGMA journal_mode=WAL;
            CREATE TABLE IF NOT EXISTS folders (
              name TEXT PRIMARY KEY NOT NULL,
              uid_validity TEXT NOT NULL,
              last_sync_utc TEXT NOT NULL DEFAULT ''
            );
            CREATE TABLE IF NOT EXISTS messages (
              id INTEGER PRIMARY KEY,
              folder TEXT NOT NULL,
              uid_validity TEXT NOT NULL,
              uid INTEGER NOT NULL,
              file_path TEXT NOT NULL,
              subject TEXT NOT NULL DEFAULT '',
              sender TEXT NOT NULL DEFAULT '',
              recipients TEXT NOT NULL DEFAULT '',
              date_utc TEXT NOT NULL DEFAULT '',
              is_read INTEGER NOT NULL DEFAULT 0,
              UNIQUE(folder, uid_validity, uid)
            );
            CREATE INDEX IF NOT EXISTS ix_messages_folder_date
              ON messages(folder, uid_validity, date_utc DESC, id DESC);
            """;
        command.ExecuteNonQuery();
        InitializeSearch(db);
        command.CommandText = "CREATE TABLE IF NOT EXISTS mail_annotations(file_key TEXT PRIMARY KEY, category TEXT NOT NULL DEFAULT '', flagged INTEGER NOT NULL DEFAULT 0)";
        command.ExecuteNonQuery();
        EnsureFocusTable(db);
        MigrateFollowUp(db);
        using var pragma = db.CreateCommand();
        // Column 1 of table_info is the column name, which is what the migration below checks
        // against.
        pragma.CommandText = "PRAGMA table_info(messages)";
        var columns = new HashSet<string>();
        using (var reader = pragma.ExecuteReader())
            while (reader.Read()) columns.Add(reader.GetString(1));
        // Existing rows take each column's DEFAULT when it is added. For example, active=1 keeps
        // old messages visible, and size_bytes=-1 keeps them out of ix_messages_large. The column
        // text spliced into ALTER TABLE comes only from this fixed list.
        foreach (var column in new[] {
            ("conversation_key", "TEXT NOT NULL DEFAULT ''"),
            ("has_attachments", "INTEGER NOT NULL DEFAULT 0"), ("active", "INTEGER NOT NULL DEFAULT 1"),
            ("sync_run", "TEXT NOT NULL DEFAULT ''"), ("preview_version", "INTEGER NOT NULL DEFAULT 0"), ("people_version", "INTEGER NOT NULL DEFAULT 0"),
            ("item_kind", "TEXT NOT NULL DEFAULT 'Mail'"), ("contact_name", "TEXT NOT NULL DEFAULT ''"),
            ("contact_email", "TEXT NOT NULL DEFAULT ''"), ("recipient_role", "TEXT NOT NULL DEFAULT 'To'"),
            ("size_bytes", "INTEGER NOT NULL DEFAULT -1"), ("snooze_until", "TEXT NOT NULL DEFAULT ''"),
            ("resurfaced_utc", "TEXT NOT NULL DEFAULT ''"), ("received_utc", "TEXT NOT NULL DEFAULT ''"),
            ("focus_other", "INTEGER NOT NULL DEFAULT -1")})
            if (!columns.Contains(column.Item1)) { command.CommandText = $"ALTER TABLE messages ADD COLUMN {column.Item1} {column.Item2}"; command.ExecuteNonQuery(); }
        InitializeLocalDispositions(db);
        // Partial indexes on active=1 can only be chosen by queries that also filter on active=1.
        command.CommandText = "CREATE INDEX IF NOT EXISTS ix_messages_conversation ON messages(conversation_key) WHERE active=1"; command.ExecuteNonQuery();
        command.CommandText = "CREATE INDEX IF NOT EXISTS ix_messages_active_folder_validity ON messages(folder,uid_validity) WHERE active=1"; command.ExecuteNonQuery();
        // An expression index is used only when a query orders by the identical CASE expression:
        // received time, falling back to the header date when it is empty.
        command.CommandText = "CREATE INDEX IF NOT EXISTS ix_messages_folder_received ON messages(folder, uid_validity, (CASE WHEN received_utc<>'' THEN received_utc ELSE date_utc END) DESC, id DESC)"; command.ExecuteNonQuery();
        command.CommandText = "CREATE INDEX IF NOT EXISTS ix_messages_file ON messages(file_path)"; command.ExecuteNonQuery();
        command.CommandText = "CREATE INDEX IF NOT EXISTS ix_messages_active_read ON messages(folder,uid_validity,is_read) WHERE active=1"; command.ExecuteNonQuery();
        // 1048576 bytes is 1 MiB, so only active messages of at least that size are indexed here.
        command.CommandText = "CREATE INDEX IF NOT EXISTS ix_messages_large ON messages(size_bytes) WHERE size_bytes>=1048576 AND active=1"; command.ExecuteNonQuery();
        command.CommandText = "CREATE INDEX IF NOT EXISTS ix_messages_snoozed ON messages(snooze_until) WHERE snooze_until<>''"; command.ExecuteNonQuery();
    }

    /// <summary>
    /// Strips the input down to runs of letters and digits, at most 20 of them, and returns null
    /// when none remain. For example, "re: Q3-report!" becomes body : "re Q3 report" *, a full-text
    /// match on the body column with a trailing prefix marker. Removing punctuation keeps quotes
    /// and operators typed by the user out of the match expression.
    /// </summary>
    internal static string? BodyMatch(string search)
    {
        var terms = System.Text.RegularExpressions.Regex.Matches(search, @"[\p{L}\p{N}]+").Select(m => m.Value).Take(20).ToArray();
        return terms.Length == 0 ? null : "body : \"" + string.Join(" ", terms) + "\" *";
    }

    /// <summary>
    /// Returns a flat list that alternates sender and recipients, two strings per row, for up to
    /// 10000 active rows with the highest ids. A row whose recipient_role is 'Bcc' contributes an
    /// empty recipients string.
    /// </summary>
    public IReadOnlyList<string> RecentAddressHeaders()
    {
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "SELECT sender,CASE WHEN recipient_role='Bcc' THEN '' ELSE recipients END FROM messages WHERE active=1 ORDER BY id DESC LIMIT 10000";
        var values = new List<string>();
        using var r = c.ExecuteReader();
        while (r.Read()) { values.Add(r.GetString(0)); values.Add(r.GetString(1)); }
        return values;
    }

    /// <summary>
    /// busy_timeout is a per-connection setting, so it is applied on each open. With it, a writer
    /// blocked by another connection waits up to 10 seconds instead of failing at once. Callers own
    /// the returned connection and must dispose it.
    /// </summary>
    private SqliteConnection Open()
    {
        var db = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = _pooling
        }.ToString());
        db.Open();
        using var pragma = db.CreateCommand();
        pragma.CommandText = "PRAGMA busy_timeout=10000;";
        pragma.ExecuteNonQuery();
        return db;
    }

    /// <summary>
    /// Upserts the folder and replaces its uid_validity. It stamps last_sync_utc with the current
    /// UTC time in round-trip format.
    /// </summary>
    public void SetFolder(string name, string uidValidity)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = """
            INSERT INTO folders(name,uid_validity,last_sync_utc) VALUES($n,$v,$d)
            ON CONFLICT(name) DO UPDATE SET uid_validity=excluded.uid_validity,
              last_sync_utc=excluded.last_sync_utc
            """;
        command.Parameters.AddWithValue("$n", name);
        command.Parameters.AddWithValue("$v", uidValidity);
        command.Parameters.AddWithValue("$d", DateTimeOffset.UtcNow.ToString("o"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// INSERT OR IGNORE leaves an existing row's validity untouched. A new row gets an empty
    /// last_sync_utc. For names beginning with "[Local] " (8 characters), the alias is registered
    /// with the prefix removed: "[Local] Archive" passes "Archive". This happens whether or not the
    /// row already existed.
    /// </summary>
    public void EnsureFolderIfMissing(string name, string uidValidity = "1")
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "INSERT OR IGNORE INTO folders(name,uid_validity) VALUES($n,$v)";
        command.Parameters.AddWithValue("$n", name);
        command.Parameters.AddWithValue("$v", uidValidity);
        command.ExecuteNonQuery();
        if (name.StartsWith("[Local] ", StringComparison.Ordinal))
            RegisterLocalAlias(name, name[8..]);
    }

    /// <summary>
    /// Includes inactive rows as well as active ones. The checked cast throws OverflowException if
    /// a stored uid lies outside the uint range.
    /// </summary>
    public HashSet<uint> KnownUids(string folder, string uidValidity)
    {
        var result = new HashSet<uint>();
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "SELECT uid FROM messages WHERE folder=$f AND uid_validity=$v";
        command.Parameters.AddWithValue("$f", folder);
        command.Parameters.AddWithValue("$v", uidValidity);
        using var reader = command.ExecuteReader();
        while (reader.Read()) result.Add(checked((uint)reader.GetInt64(0)));
        return result;
    }

    /// <summary>
    /// Returns true only when the row exists and its file is still on disk. An indexed row whose
    /// file has been removed counts as not archived.
    /// </summary>
    public bool HasArchivedMessage(string folder, string validity, uint uid)
    {
        using var db = Open(); using var c = db.CreateCommand();
        c.CommandText = "SELECT file_path FROM messages WHERE folder=$f AND uid_validity=$v AND uid=$u";
        c.Parameters.AddWithValue("$f", folder); c.Parameters.AddWithValue("$v", validity); c.Parameters.AddWithValue("$u", (long)uid);
        return c.ExecuteScalar() is string path && System.IO.File.Exists(path);
    }

    /// <summary>Existing local rows in one statement.</summary>
    public HashSet<uint> ArchivedUids(string folder, string validity, IReadOnlyList<uint> uids)
    {
        var result = new HashSet<uint>();
        if (uids.Count == 0) return result;
        using var db = Open(); using var c = db.CreateCommand();
        var parameters = uids.Select((_, i) => $"$u{i}").ToArray();
        c.CommandText = "SELECT uid,file_path FROM messages WHERE folder=$f AND uid_validity=$v AND uid IN (" +
            string.Join(",", parameters) + ")";
        c.Parameters.AddWithValue("$f", folder); c.Parameters.AddWithValue("$v", validity);
        for (int i = 0; i < uids.Count; i++) c.Parameters.AddWithValue(parameters[i], (long)uids[i]);
        using var r = c.ExecuteReader();
        while (r.Read()) if (System.IO.File.Exists(r.GetString(1))) result.Add(checked((uint)r.GetInt64(0)));
        return result;
    }

    /// <summary>
    /// Runs all updates in one transaction with one prepared command, changing only the $u and $r
    /// values per row. Uids with no indexed row match nothing and are skipped silently. Setting
    /// active=1 and sync_run is what keeps these rows alive through CompleteServerSnapshot for the
    /// same run.
    /// </summary>
    public void RecordServerStates(string folder, string validity,
        IEnumerable<(uint Uid, bool Read)> rows, string run)
    {
        using var db = Open(); using var tx = db.BeginTransaction();
        using var c = db.CreateCommand();
        c.Transaction = tx;
        c.CommandText = "UPDATE messages SET is_read=$r,active=1,sync_run=$run WHERE folder=$f AND uid_validity=$v AND uid=$u";
        c.Parameters.AddWithValue("$f", folder); c.Parameters.AddWithValue("$v", validity); c.Parameters.AddWithValue("$run", run);
        var uid = c.Parameters.Add("$u", SqliteType.Integer); var read = c.Parameters.Add("$r", SqliteType.Integer);
        foreach (var row in rows) { uid.Value = (long)row.Uid; read.Value = row.Read ? 1 : 0; c.ExecuteNonQuery(); }
        tx.Commit();
    }

    /// <summary>
    /// Single-row form of RecordServerStates. It uses its own connection and no explicit
    /// transaction.
    /// </summary>
    public void RecordServerState(string folder,string validity,uint uid,bool read,string run)
    {
        using var db=Open();using var c=db.CreateCommand();c.CommandText="UPDATE messages SET is_read=$r, active=1, sync_run=$run WHERE folder=$f AND uid_validity=$v AND uid=$u";
        c.Parameters.AddWithValue("$f",folder);c.Parameters.AddWithValue("$v",validity);c.Parameters.AddWithValue("$u",(long)uid);c.Parameters.AddWithValue("$r",read?1:0);c.Parameters.AddWithValue("$run",run);c.ExecuteNonQuery();
    }

    /// <summary>A message observed locally while a server snapshot is in progress.</summary>
    public void MarkSeenInRun(string folder,string validity,uint uid,string run)
    {
        using var db=Open();using var c=db.CreateCommand();
        c.CommandText="UPDATE messages SET active=1, sync_run=$run WHERE folder=$f AND uid_validity=$v AND uid=$u";
        c.Parameters.AddWithValue("$f",folder);c.Parameters.AddWithValue("$v",validity);c.Parameters.AddWithValue("$u",(long)uid);c.Parameters.AddWithValue("$run",run);c.ExecuteNonQuery();
    }

    /// <summary>
    /// Only rows under this uid_validity are touched. Rows never stamped carry sync_run '' and are
    /// deactivated by any non-empty run. Reusing an earlier run id would make rows stamped in that
    /// earlier run count as seen.
    /// </summary>
    public void CompleteServerSnapshot(string folder,string validity,string run)
    {
        // Every row in the folder that was not seen in this run is marked inactive.
        using var db=Open();using var c=db.CreateCommand();
        c.CommandText="UPDATE messages SET active=0 WHERE folder=$f AND uid_validity=$v AND sync_run<>$run";
        c.Parameters.AddWithValue("$f",folder);c.Parameters.AddWithValue("$v",validity);c.Parameters.AddWithValue("$run",run);
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// A new row starts unread. On a key conflict, file_path and the header fields are replaced
    /// only when the existing row points at a ".header-only" placeholder, so a full download
    /// supersedes a placeholder but never a fully indexed row. The id lookup still finds an
    /// existing row either way, so people and search text are rewritten from this file in both
    /// cases.
    /// </summary>
    public async Task IndexMessageAsync(MessageManifest manifest, string filePath,
        CancellationToken ct)
    {
        // The 64 KiB buffer and the sequential-scan hint suit one front-to-back parse.
        // FileShare.Read lets other readers open the file meanwhile.
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read,
            FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        // The message is loaded with persistent set to true, so it keeps reading content from the
        // stream. Both are disposed when the method ends, after their last use.
        using var message = await MimeMessage.LoadAsync(ParserOptions.Default, stream, true, ct);
        // Checked before any database work, so a cancelled call leaves the index unchanged.
        ct.ThrowIfCancellationRequested();
        using var db = Open();
        using var tx = db.BeginTransaction();
        using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = """
            INSERT INTO messages
              (folder,uid_validity,uid,file_path,subject,sender,recipients,date_utc,is_read,size_bytes,received_utc)
            VALUES($f,$v,$u,$p,$s,$from,$to,$date,0,$size,$received)
            ON CONFLICT(folder,uid_validity,uid) DO UPDATE SET file_path=$p,subject=$s,sender=$from,recipients=$to,date_utc=$date,size_bytes=$size,received_utc=$received
            WHERE messages.file_path LIKE '%.header-only'
            """;
        command.Parameters.AddWithValue("$f", manifest.Folder);
        command.Parameters.AddWithValue("$v", manifest.UidValidity);
        command.Parameters.AddWithValue("$u", (long)manifest.Uid);
        command.Parameters.AddWithValue("$p", filePath);
        command.Parameters.AddWithValue("$s", message.Subject ?? "");
        command.Parameters.AddWithValue("$from", MessagePeople.RawFrom(message));
        command.Parameters.AddWithValue("$to", message.To.ToString());
        // Every value is UTC in round-trip format with the same +00:00 offset, so text order
        // matches time order for the date_utc DESC index.
        command.Parameters.AddWithValue("$date", message.Date.ToUniversalTime().ToString("o"));
        // The stored size is the file's length on disk.
        command.Parameters.AddWithValue("$size", new System.IO.FileInfo(filePath).Length);
        command.Parameters.AddWithValue("$received", ReceivedTime.Utc(message.Headers, message.Date));
        command.ExecuteNonQuery();
        // SQLite's upsert deliberately does not change rowid, so we can read the authoritative ID
        // inside the same transaction without relying on connection-local last_insert_rowid().
        using var idCommand = db.CreateCommand();
        idCommand.Transaction = tx;
        idCommand.CommandText = "SELECT id FROM messages WHERE folder=$f AND uid_validity=$v AND uid=$u";
        idCommand.Parameters.AddWithValue("$f", manifest.Folder); idCommand.Parameters.AddWithValue("$v", manifest.UidValidity); idCommand.Parameters.AddWithValue("$u", (long)manifest.Uid);
        // The pattern match guards against a null scalar. In that case neither people nor search
        // text is written.
        if (idCommand.ExecuteScalar() is long id)
        {
            StorePeople(db, id, MessagePeople.Read(message), tx);
            StoreSearchText(db, id, message, tx);
        }
        tx.Commit();
        // Called after the commit, with the placeholder path and the final path.
        PromoteHeaderAnnotations(filePath + ".header-only", filePath);
    }

    /// <summary>
    /// Overwrites the sender and recipients written by the upsert with the parsed people fields.
    /// Setting people_version=2 takes the row out of RefreshMissingPeopleAsync's selection, which
    /// only picks versions 0 and 1. The transaction is null when the call is made outside one.
    /// </summary>
    private static void StorePeople(SqliteConnection db, long id, MessagePeople people,
        SqliteTransaction? transaction = null)
    {
        using var c = db.CreateCommand(); c.Transaction = transaction;
        c.CommandText = "UPDATE messages SET sender=$f,recipients=$t,item_kind=$k,contact_name=$n,contact_email=$e,recipient_role=$r,people_version=2 WHERE id=$id";
        c.Parameters.AddWithValue("$id", id); c.Parameters.AddWithValue("$f", people.From);
        c.Parameters.AddWithValue("$t", people.Recipients); c.Parameters.AddWithValue("$k", people.Kind);
        c.Parameters.AddWithValue("$n", people.ContactName); c.Parameters.AddWithValue("$e", people.ContactEmail);
        c.Parameters.AddWithValue("$r", people.RecipientRole);
        c.ExecuteNonQuery();
    }

    /// <summary>Backfill only rows that cannot have a valid recipient or sender.</summary>
    public async Task RefreshMissingPeopleAsync(CancellationToken ct)
    {
        long after = 0;
        while (true)
        {
            var rows = new List<(long Id, string Path)>();
            using (var db = Open()) using (var c = db.CreateCommand())
            {
                c.CommandText = "SELECT id,file_path FROM messages WHERE id>$id AND (people_version=0 AND (trim(sender)='' OR trim(recipients)='') OR people_version=1 AND trim(sender)='' AND file_path NOT LIKE '%.header-only') ORDER BY id LIMIT 100";
                c.Parameters.AddWithValue("$id", after);
                using var r = c.ExecuteReader();
                while (r.Read()) rows.Add((r.GetInt64(0), r.GetString(1)));
            }
            if (rows.Count == 0) return;
            foreach (var row in rows)
            {
                ct.ThrowIfCancellationRequested();
                after = row.Id;
                try
                {
                    await using var stream = File.OpenRead(row.Path);
                    using var message = await MimeMessage.LoadAsync(ParserOptions.Default, stream, true, ct);
                    using var db = Open(); StorePeople(db, row.Id, MessagePeople.Read(message));
                }
                catch (Exception e) when (e is IOException or FormatException) { }
            }
        }
    }

    /// <summary>
    /// Hides folders that appear as a source in local_folder_aliases. No ordering is applied.
    /// </summary>
    public IReadOnlyList<string> ListFolderNames()
    {
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "SELECT name FROM folders WHERE NOT EXISTS(SELECT 1 FROM local_folder_aliases a WHERE a.source=folders.name)";
        var result=new List<string>();using var r=c.ExecuteReader();
        while(r.Read())result.Add(r.GetString(0));return result;
    }

    /// <summary>
    /// counts is MATERIALIZED so both joins reuse one aggregation. A folder's own count covers only
    /// active rows under its current uid_validity. An alias target also adds its sources' active
    /// rows under any validity. For example, target A with 3 such rows and alias source B with 2
    /// shows 5, and B itself is hidden. RSS and internal folders are then dropped in memory. The
    /// rest are sorted by priority, then by name ignoring case.
    /// </summary>
    public IReadOnlyList<FolderRow> ListFolders()
    {
        var result = new List<FolderRow>();
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = """
            WITH counts AS MATERIALIZED (
              SELECT folder,uid_validity,COUNT(*) AS total FROM messages WHERE active=1 GROUP BY folder,uid_validity
            ), aliases AS (
              SELECT a.target,SUM(c.total) AS total FROM local_folder_aliases a
              JOIN counts c ON c.folder=a.source GROUP BY a.target
            )
            SELECT f.name,f.uid_validity,COALESCE(c.total,0)+COALESCE(a.total,0)
              FROM folders f LEFT JOIN counts c ON c.folder=f.name AND c.uid_validity=f.uid_validity
              LEFT JOIN aliases a ON a.target=f.name
              WHERE NOT EXISTS(SELECT 1 FROM local_folder_aliases hidden WHERE hidden.source=f.name)
            """;
        using var r = c.ExecuteReader();
        while (r.Read()) result.Add(new FolderRow(r.GetString(0),r.GetString(1),r.GetInt32(2)));
        return result.Where(f=>!FolderSyncPolicy.IsRssFolder(f.FullName,'/') && !FolderSyncPolicy.IsInternalMailFolder(f.FullName,'/'))
            .OrderBy(f=>FolderRow.SortPriority(f.FullName)).ThenBy(f=>f.FullName,StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <param name="allFolders">When true, ignore <paramref name="folder"/> and
    /// search the whole account.</param>
    /// <param name="filter">"All", "Unread", or "Read".</param>
    /// <param name="searchField">
    /// Which fields the query matches when non-empty: "All" (subject +
    /// sender + recipients), "Subject", "Sender" (From), "Recipients"
    /// (To), or "Body".
    /// </param>
    /// <param name="unreadSessionPaths">Message paths already marked read
    /// in this session.</param>
    /// <param name="sortBy">"Date", "Subject", "From", or "To".</param>
    /// <param name="ascending">Direction for the chosen column.</param>
    public IReadOnlyList<MailRow> GetMessages(string folder, string uidValidity,
        string search, int offset, int limit = 250, string filter = "All",
        string searchField = "All", string sortBy = "Date", bool ascending = false, bool allFolders = false,
        string[]? unreadSessionPaths = null, string focus = "")
    {
        // The split path applies only to the default view: newest first, All or Unread, no search
        // text, one folder. Any other combination goes straight to a single query.
        bool cacheFirst = sortBy=="Date" && !ascending && (filter=="All" || filter=="Unread") && search.Trim().Length==0 && !allFolders;
        if (!cacheFirst)
            return QueryMessages(folder,uidValidity,search,offset,limit,filter,searchField,sortBy,ascending,allFolders,unreadSessionPaths,0,focus);
        // Only the first page gets up to 50 extra leading rows. Later pages use just the second
        // query.
        var initial = offset==0
            ? QueryMessages(folder,uidValidity,search,0,50,filter,searchField,sortBy,ascending,allFolders,unreadSessionPaths,2,focus)
            : Array.Empty<MailRow>();
        var rest=QueryMessages(folder,uidValidity,search,offset,limit,filter,searchField,sortBy,ascending,allFolders,unreadSessionPaths,1,focus);
        // Concatenates both results and caps them at the larger of limit and the leading count.
        // With limit 250, 50 leading rows and 250 further rows, 250 are returned. If there are no
        // leading rows, the second result is returned as is.
        return initial.Count==0 ? rest
            : initial.Concat(rest).Take(Math.Max(limit,initial.Count)).ToArray();
    }
}
