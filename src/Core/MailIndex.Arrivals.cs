/*
 * Reads and maintains the local SQLite mail index. It counts and pages Inbox arrivals, lists
 * recent and per-folder rows, maps local special folders to remote ones, and keeps a ledger that
 * ties each POP identity to a stable UID. Each public method opens its own connection through
 * Open(). POP ids are kept in three places: a JSON sidecar per identity, a high-water file and the
 * pop_receipts table. PopIdentity mints or recovers an id, CompletePop marks it saved, and
 * SavedPopReceipts lists the saved ones. FillReceivedTimes backfills received_utc, which
 * ReceiptCandidates and MailSince use as their arrival key.
 */
using System.Data;
using System.Globalization;
using MailKit;
using MimeKit;
using Microsoft.Data.Sqlite;

namespace DesktopMail.Core;

public sealed partial class MailIndex
{
    /// <summary>
    /// This lock is static, so it is shared by every MailIndex in the process. It makes reading the
    /// high-water mark and writing the next id a single step.
    /// </summary>
    private static readonly object PopReceiptGate = new();

    /// <summary>
    /// Both counts come back in one query. Large means at least 1 MiB (1048576 bytes) and not
    /// currently snoozed, while Snoozed means snooze_until is still in the future. Both require a
    /// folders row with the same uid_validity, so rows from an older validity are not counted.
    /// </summary>
    public (int Large, int Snoozed) FavoriteViewCounts(DateTimeOffset now)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "SELECT (SELECT COUNT(*) FROM messages WHERE size_bytes>=1048576 AND active=1 AND (snooze_until='' OR snooze_until<=$now) AND EXISTS(SELECT 1 FROM folders f WHERE f.name=messages.folder AND f.uid_validity=messages.uid_validity)), (SELECT COUNT(*) FROM messages WHERE snooze_until<>'' AND snooze_until>$now AND active=1 AND EXISTS(SELECT 1 FROM folders f WHERE f.name=messages.folder AND f.uid_validity=messages.uid_validity))";
        // snooze_until is compared as text, which follows time order only when stored values use
        // this same round-trip UTC format.
        c.Parameters.AddWithValue("$now", now.UtcDateTime.ToString("o"));
        using var reader = c.ExecuteReader();
        // An aggregate-only SELECT always yields exactly one row, so the result of Read is not
        // checked.
        reader.Read();
        return (reader.GetInt32(0), reader.GetInt32(1));
    }
    private sealed partial record LocalDisposition(string Folder, string Validity, uint Uid);

    /// <summary>
    /// There is no active filter here, so the checkpoint covers inactive rows too. An empty Inbox
    /// gives 0, which makes the first InboxArrivalsAfter call return everything.
    /// </summary>
    public long LastInboxId()
    {
        using var db = Open();
        using var c = db.CreateCommand(); c.CommandText = "SELECT COALESCE(MAX(id),0) FROM messages WHERE folder='INBOX'";
        return c.ExecuteScalar() is long id ? id : 0;
    }

    /// <summary>
    /// Inbox arrivals after a checkpoint id, in id order. Attachments are never loaded.
    /// </summary>
    public IReadOnlyList<InboxArrival> InboxArrivalsAfter(long afterId, int limit)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        // The strict id > $id combined with ORDER BY id lets a caller pass the last id it received
        // as the next afterId to page forward without repeats.
        c.CommandText = "SELECT id,sender,subject,date_utc,is_read FROM messages WHERE folder='INBOX' AND active=1 AND id>$id ORDER BY id LIMIT $n";
        c.Parameters.AddWithValue("$id", afterId);
        c.Parameters.AddWithValue("$n", limit);
        var actual = new List<InboxArrival>();
        using var r = c.ExecuteReader();
        while (r.Read())
        {
            // An unparseable date becomes MinValue instead of throwing, so one bad row does not
            // abort the list.
            var received = DateTimeOffset.TryParse(r.GetString(3), out var value) ? value : DateTimeOffset.MinValue;
            actual.Add(new InboxArrival(r.GetInt64(0), r.GetString(1), r.GetString(2), received, r.GetInt64(4) != 0));
        }
        return actual;
    }

    /// <summary>
    /// This is the reverse lookup from a minted UID to its POP identity. It returns null when no
    /// row has that id.
    /// </summary>
    public string? ReceiptIdentity(uint uid)
    {
        using var db = Open(); using var c = db.CreateCommand();
        c.CommandText = "SELECT identity FROM pop_receipts WHERE id=$id"; c.Parameters.AddWithValue("$id", uid);
        return c.ExecuteScalar() as string;
    }

    /// <summary>
    /// Atomically maps POP identity to a stable canonical UID.
    /// Receipt ids must not depend on SQLite AUTOINCREMENT alone because a deliberate
    /// database reset would restart at 1 and remint ids already written to .eml files and
    /// continuation receipts. Every minted id is made strictly greater than the durable
    /// high-water file below, which is flushed to disk before the id is accepted, so a
    /// database rollback cannot reuse an id.
    /// </summary>
    public (uint Uid, bool Saved) PopIdentity(string key)
    {
        lock (PopReceiptGate)
        {
            using var db = Open(); using var c = db.CreateCommand();
            // The ledger table is created lazily here. That is why SavedPopReceipts checks whether
            // the table exists before querying it.
            c.CommandText = "CREATE TABLE IF NOT EXISTS pop_receipts(id INTEGER PRIMARY KEY AUTOINCREMENT,identity TEXT UNIQUE,saved INTEGER NOT NULL DEFAULT 0)"; c.ExecuteNonQuery();

            var directory = Path.Combine(Path.GetDirectoryName(_databasePath)!, "PopReceipts");
            Directory.CreateDirectory(directory);
            // The file name is the hex SHA-256 of the UTF-8 key, so any key gives a fixed-length
            // name that is safe as a file name. The key itself is stored inside the file for
            // verification.
            var sidecar = Path.Combine(directory, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key))) + ".json");
            uint id;
            // An existing sidecar takes priority over the database. This way an id survives even
            // if the table is reset.
            if (File.Exists(sidecar))
            {
                var stored = System.Text.Json.JsonSerializer.Deserialize<PopReceipt>(File.ReadAllText(sidecar))
                    ?? throw new InvalidDataException("Invalid POP receipt.");
                // A Uid of 0 is rejected because minting starts at 1. A different stored identity
                // means the file does not belong to this key.
                if (stored.Identity != key || stored.Uid == 0) throw new InvalidDataException("POP receipt identity mismatch.");
                id = stored.Uid;
            }
            else
            {
                c.CommandText = "SELECT id FROM pop_receipts WHERE identity=$key";
                c.Parameters.AddWithValue("$key", key);
                // If the key is already in the table but has no sidecar, its database id is
                // reused. The checked cast throws OverflowException above uint.MaxValue.
                if (c.ExecuteScalar() is long legacy) id = checked((uint)legacy);
                else
                {
                    var highWaterPath = Path.Combine(directory, "next-id.txt");
                    // When next-id.txt is missing, the mark is rebuilt as the largest Uid across
                    // all sidecars, or 0 if there are none.
                    var highWater = !File.Exists(highWaterPath)
                        ? Directory.EnumerateFiles(directory, "*.json")
                            .Select(f => System.Text.Json.JsonSerializer.Deserialize<PopReceipt>(File.ReadAllText(f))!.Uid)
                            .DefaultIfEmpty(0u)
                            .Max()
                        : uint.Parse(File.ReadAllText(highWaterPath));
                    c.CommandText = "SELECT COALESCE(MAX(id),0) FROM pop_receipts";
                    // The new id is one more than the larger of the file mark and the table
                    // maximum. For example, a mark of 41 and a table maximum of 57 give 58, and
                    // both being empty gives 1. At uint.MaxValue the checked addition throws.
                    id = checked(Math.Max(highWater, (uint)(long)c.ExecuteScalar()!) + 1);
                    // The mark is flushed before the sidecar is written. A crash between the two
                    // writes therefore leaves a gap in the ids, never a reused id.
                    DurableWrite(highWaterPath, id.ToString(CultureInfo.InvariantCulture));
                }
                // The sidecar is written on both the legacy and the minted paths, so later calls
                // for this key take the sidecar branch.
                DurableWrite(sidecar, System.Text.Json.JsonSerializer.Serialize(new PopReceipt(id, key)));
            }

            // Parameters are cleared first because $key may already have been added in the branch
            // above.
            c.Parameters.Clear(); c.Parameters.AddWithValue("$key", key); c.Parameters.AddWithValue("$id", id);
            // INSERT OR IGNORE does nothing if this identity or this id already has a row. The
            // read that follows decides whether the ledger agrees.
            c.CommandText = "INSERT OR IGNORE INTO pop_receipts(id,identity) VALUES($id,$key)"; c.ExecuteNonQuery();
            c.CommandText = "SELECT id,saved FROM pop_receipts WHERE identity=$key";
            using var r = c.ExecuteReader();
            // The check fails when the key has no row because the id belongs to another identity,
            // or when its row holds a different id. Otherwise the saved flag tells the caller
            // whether the message was already stored.
            if (!r.Read() || r.GetInt64(0) != id) throw new InvalidDataException("POP identity conflict. Stop and restore the receipt ledger from backup.");
            return (id, r.GetInt64(1) != 0);
        }
    }

    /// <summary>
    /// Writes to path.tmp, forces it to disk with Flush(true), then moves it over the target with
    /// overwrite. An interrupted write is left only in the .tmp file.
    /// </summary>
    private static void DurableWrite(string path, string content)
    {
        using (var file = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(content);
            file.Write(bytes);
            file.Flush(flushToDisk: true);
        }
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>Marks a POP identity as saved.</summary>
    public void CompletePop(string key)
    {
        // If the key has no ledger row, this updates nothing and does not throw. After this call,
        // PopIdentity returns Saved=true for the key.
        using var db = Open(); using var c = db.CreateCommand();
        c.CommandText = "UPDATE pop_receipts SET saved=1 WHERE identity=$key"; c.Parameters.AddWithValue("$key", key); c.ExecuteNonQuery();
    }

    /// <summary>
    /// Saved POP receipts by identity. Only completed POP keys enter this map; non-POP
    /// and incomplete identities are left out.
    /// </summary>
    public Dictionary<string, uint> SavedPopReceipts()
    {
        using var db = Open(); using var c = db.CreateCommand();
        c.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='pop_receipts'";
        // The table does not exist until PopIdentity first runs, so in that case an empty ordinal
        // map is returned.
        if ((long)c.ExecuteScalar()! == 0) return new(StringComparer.Ordinal);
        // SQLite LIKE ignores ASCII case by default, so identities starting with pop: are matched
        // as well. The UNIQUE identity column means Add does not meet duplicate keys.
        c.CommandText = "SELECT identity,id FROM pop_receipts WHERE saved=1 AND identity LIKE 'POP:%'";
        using var r = c.ExecuteReader(); var result = new Dictionary<string, uint>(StringComparer.Ordinal);
        while (r.Read()) result.Add(r.GetString(0), checked((uint)r.GetInt64(1)));
        return result;
    }

    /// <summary>Recent receipts whose subject contains the topic, for the bounded continuation search. Limited before MIME reads.</summary>
    public IReadOnlyList<string> ReceiptCandidates(DateTimeOffset since, string topic)
    {
        var actual = new List<string>();
        using var db = Open(); using var c = db.CreateCommand();
        // The arrival key is received_utc, falling back to date_utc when it is empty. Rows are
        // taken newest first and capped at 500, and the subject filter is left out when topic is
        // empty.
        c.CommandText = "SELECT file_path FROM messages WHERE active=1 AND CASE WHEN received_utc<>'' THEN received_utc ELSE date_utc END>=$since" + (topic.Length > 0 ? " AND subject LIKE $topic ESCAPE '\\'" : "") + " ORDER BY id DESC LIMIT 500";
        // The five-minute margin catches messages stamped slightly before since.
        c.Parameters.AddWithValue("$since", since.ToUniversalTime().AddMinutes(-5).ToString("o"));
        // Backslash, percent and underscore are escaped so the topic matches literally. For
        // example, 50%_off becomes %50\%\_off%.
        if (topic.Length > 0) c.Parameters.AddWithValue("$topic", "%" + topic.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%");
        using var r = c.ExecuteReader(); while (r.Read()) actual.Add(r.GetString(0));
        return actual;
    }

    /// <summary>
    /// Bounded reconciliation for rows indexed before received_utc existed. Only the ordering
    /// key is filled, from the receipt time in the .eml headers. Rows whose file cannot be read
    /// keep their sent date, or the Unix epoch when that is empty.
    /// </summary>
    public int FillReceivedTimes(CancellationToken ct, int batch = 300)
    {
        // Each pass reads up to batch rows that still lack received_utc, then updates them in one
        // transaction. Every row gets a non-empty value, so the next pass moves on, and the loop
        // ends when a pass finds nothing. Cancellation is checked once per pass.
        int updated = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var due = new List<(long Id, string Path, string Date)>();
            // The read connection is closed before the write transaction opens.
            using (var read = Open())
            using (var command = read.CreateCommand())
            {
                command.CommandText = "SELECT id,file_path,date_utc FROM messages WHERE received_utc='' LIMIT $n";
                command.Parameters.AddWithValue("$n", batch);
                using var reader = command.ExecuteReader();
                while (reader.Read()) due.Add((reader.GetInt64(0), reader.GetString(1), reader.GetString(2)));
            }
            if (due.Count == 0) return updated;

            using var db = Open();
            using var tx = db.BeginTransaction();
            using var update = db.CreateCommand();
            update.Transaction = tx;
            update.CommandText = "UPDATE messages SET received_utc=$r WHERE id=$id";
            // The parameters are created once and only their values change for each row.
            var received = update.Parameters.Add("$r", SqliteType.Text);
            var id = update.Parameters.Add("$id", SqliteType.Integer);
            foreach (var row in due)
            {
                // The fallback is the sent date, or the epoch when that is empty. Either way the
                // value is non-empty, so a failed row is not selected again.
                var time = row.Date.Length > 0 ? row.Date : DateTimeOffset.UnixEpoch.ToString("o");
                try
                {
                    using var file = new FileStream(row.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    if (ReceivedTime.FromHeaders(HeaderList.Load(file)) is { } actual)
                        time = actual.ToUniversalTime().ToString("o");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or ArgumentException or NotSupportedException) { }
                received.Value = time; id.Value = row.Id;
                update.ExecuteNonQuery();
                updated++;
            }
            tx.Commit();
        }
    }

    /// <summary>Recent local mail regardless of folder or Inbox filter.</summary>
    public IReadOnlyList<(string From,string Subject,string Path,DateTimeOffset Date)> MailSince(DateTimeOffset since)
    {
        var actual = new List<(string,string,string,DateTimeOffset)>();
        using var db = Open(); using var c = db.CreateCommand();
        // SQLite allows the arrived alias in WHERE. Results are sorted oldest first, so when more
        // than 5000 rows match, the newest ones fall outside the limit.
        c.CommandText = "SELECT sender,subject,file_path,CASE WHEN received_utc<>'' THEN received_utc ELSE date_utc END AS arrived FROM messages WHERE active=1 AND arrived>=$since ORDER BY arrived LIMIT 5000";
        c.Parameters.AddWithValue("$since", since.ToUniversalTime().ToString("o"));
        using var r = c.ExecuteReader(); while (r.Read()) actual.Add((r.GetString(0), r.GetString(1), r.GetString(2), DateTimeOffset.TryParse(r.GetString(3), out var d) ? d : DateTimeOffset.MinValue));
        return actual;
    }

    /// <summary>
    /// When flaggedOnly is set, folder, uidValidity and since are ignored, and the list is every
    /// active flagged message in a current folder. Otherwise rows come from one folder and
    /// validity, and the query also includes any local folders aliased to it.
    /// </summary>
    public IReadOnlyList<MailRow> TodayRows(string? folder = null, string? uidValidity = null, DateTimeOffset? since = null, int limit = 100, bool flaggedOnly = false)
    {
        var result = new List<MailRow>();
        using var db = Open();
        using var command = db.CreateCommand();
        var select = "m.folder,m.uid_validity,m.uid,m.file_path,m.subject,m.sender,m.recipients,m.date_utc,m.is_read,COALESCE(a.category,''),COALESCE(a.flagged,0),m.item_kind,m.contact_name,m.contact_email,m.recipient_role,m.has_attachments,COALESCE(a.due_date,''),COALESCE(a.reminder_utc,''),m.size_bytes,m.received_utc,m.conversation_key";
        bool alias = false;
        // The alias lookup runs only for the folder view, and its parameter is cleared so the main
        // query can add its own.
        if (!flaggedOnly)
        {
            command.CommandText = "SELECT EXISTS(SELECT 1 FROM local_folder_aliases WHERE target=$folder)";
            command.Parameters.AddWithValue("$folder", folder ?? "");
            alias = (long)command.ExecuteScalar()! != 0;
            command.Parameters.Clear();
        }
        // Rows from alias source folders are included whatever their uid_validity.
        var selected = alias ? "((m.folder=$folder AND m.uid_validity=$validity) OR m.folder IN (SELECT source FROM local_folder_aliases WHERE target=$folder))" : "m.folder=$folder AND m.uid_validity=$validity";
        command.CommandText = flaggedOnly
            ? $"SELECT {select} FROM mail_annotations a CROSS JOIN messages m ON m.file_path=a.file_key\n WHERE a.flagged=1 AND m.active=1 AND EXISTS(SELECT 1 FROM folders f WHERE f.name=m.folder AND f.uid_validity=m.uid_validity)\n   AND (m.snooze_until='' OR m.snooze_until<=$now)\n ORDER BY m.date_utc DESC LIMIT $limit"
            : $"SELECT {select} FROM messages m LEFT JOIN mail_annotations a ON a.file_key=m.file_path\n WHERE m.active=1 AND {selected}\n   AND ($since='' OR m.date_utc>=$since) AND (m.snooze_until='' OR m.snooze_until<=$now)\n ORDER BY m.date_utc DESC, m.id DESC LIMIT $limit";
        command.Parameters.AddWithValue("$folder", folder ?? "");
        command.Parameters.AddWithValue("$validity", uidValidity ?? "");
        // Since is converted to a UTC day string and moved back one day, then compared as text
        // against date_utc. This keeps every message from the whole previous UTC day as well.
        command.Parameters.AddWithValue("$since", since?.ToUniversalTime().AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "");
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.UtcDateTime.ToString("o"));
        command.Parameters.AddWithValue("$limit", limit);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // An annotation flagged value of 2 means follow-up completed, and 1 means flagged. A
            // missing conversation_key falls back to the file path.
            var row = new MailRow
            {
                Folder = reader.GetString(0), UidValidity = reader.GetString(1), Uid = checked((uint)reader.GetInt64(2)), FilePath = reader.GetString(3),
                Subject = reader.GetString(4), From = reader.GetString(5), To = reader.GetString(6), DateUtc = reader.GetString(7),
                IsRead = reader.GetInt64(8) == 1, Category = reader.GetString(9), Flagged = reader.GetInt64(10) == 1, FollowUpCompleted = reader.GetInt64(10) == 2,
                ItemKind = reader.GetString(11), ContactName = reader.GetString(12), ContactEmail = reader.GetString(13), RecipientRole = reader.GetString(14),
                HasAttachments = reader.GetInt64(15) != 0,
                FollowUpDue = DateTime.TryParse(reader.GetString(16), out var due) ? due.Date : null,
                FollowUpReminder = DateTimeOffset.TryParse(reader.GetString(17), out var r) ? r : null,
                Size = reader.GetInt64(18), ConversationKey = reader.GetString(20).Length > 0 ? reader.GetString(20) : reader.GetString(3), AccountEmail = _accountEmail
            };
            result.Add(row);
        }
        return result;
    }


    /// <summary>
    /// Runs on a connection the caller supplies. A local folder is paired with the name left after
    /// its first eight characters. If that name does not exist but is a top-level special folder,
    /// the pair uses the first top-level remote folder sharing any special attribute.
    /// </summary>
    private void InitializeUnifiedSpecialFolders(SqliteConnection db)
    {
        using var c = db.CreateCommand();
        c.CommandText = "CREATE TABLE IF NOT EXISTS local_folder_aliases(source TEXT PRIMARY KEY,target TEXT NOT NULL)"; c.ExecuteNonQuery();
        c.CommandText = "SELECT name FROM folders"; var all = new List<string>();
        using (var reader = c.ExecuteReader()) while (reader.Read()) all.Add(reader.GetString(0));
        foreach (var local in all.Where(LocalSpecialMail.IsLocal))
        {
            var remote = local[8..]; var attrs = FolderSyncPolicy.SpecialAttributes(remote, '/');
            if (!all.Contains(remote) && attrs != FolderAttributes.None && !remote.Contains('/'))
                remote = all.FirstOrDefault(n => !LocalSpecialMail.IsLocal(n) && !n.Contains('/') && (FolderSyncPolicy.SpecialAttributes(n, '/') & attrs) != 0) ?? remote;
            // INSERT OR IGNORE keeps any existing mapping for the source, whereas
            // RegisterLocalAlias replaces it.
            c.CommandText = "INSERT OR IGNORE INTO local_folder_aliases VALUES($s,$t)"; c.Parameters.Clear();
            c.Parameters.AddWithValue("$s", local); c.Parameters.AddWithValue("$t", remote); c.ExecuteNonQuery();
        }
        c.Parameters.Clear();
        // Each alias target gets a folders row with validity '1'. This lets the folder-existence
        // checks elsewhere pass for targets that have no server folder.
        c.CommandText = "INSERT OR IGNORE INTO folders(name,uid_validity) SELECT target,'1' FROM local_folder_aliases"; c.ExecuteNonQuery();
    }

    public void RegisterLocalAlias(string source, string target)
    {
        using var db = Open(); using var c = db.CreateCommand();
        // Both statements run in one command. The upsert replaces the target of an existing
        // source.
        c.CommandText = "INSERT INTO local_folder_aliases VALUES($s,$t) ON CONFLICT(source) DO UPDATE SET target=$t;INSERT OR IGNORE INTO folders(name,uid_validity) VALUES($t,'1')";
        c.Parameters.AddWithValue("$s", source); c.Parameters.AddWithValue("$t", target); c.ExecuteNonQuery();
    }

    /// <summary>
    /// A name that is not special, or that already exists, is returned unchanged. Otherwise the
    /// shortest-named remote folder with an overlapping special attribute is returned, or the name
    /// itself when no folder matches.
    /// </summary>
    public string ResolveSpecialFolder(string name)
    {
        var requested = FolderSyncPolicy.SpecialAttributes(name, '/');
        if (requested == FolderAttributes.None) return name;
        var folders = FolderAttributesForSelection();
        if (folders.ContainsKey(name)) return name;
        return folders.Where(p => !LocalSpecialMail.IsLocal(p.Key) && (p.Value & requested) != 0).OrderBy(p => p.Key.Length).Select(p => p.Key).FirstOrDefault() ?? name;
    }

    public MailRow? RetainedRow(string folder, string validity, uint uid)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        // The lookup uses the full folder, validity and uid key without an active filter, so
        // retained inactive rows are found too. Only the path and read state are filled in.
        c.CommandText = "SELECT file_path,is_read FROM messages WHERE folder=$f AND uid_validity=$v AND uid=$u";
        c.Parameters.AddWithValue("$f", folder); c.Parameters.AddWithValue("$v", validity); c.Parameters.AddWithValue("$u", uid);
        using var r = c.ExecuteReader();
        return r.Read() ? new MailRow { Folder = folder, UidValidity = validity, Uid = uid, FilePath = r.GetString(0), IsRead = r.GetInt64(1) != 0 } : null;
    }
}
