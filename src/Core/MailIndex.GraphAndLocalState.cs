/*
 * Keeps the local SQLite index in step with Microsoft Graph and with local-only state. It holds
 * the mapping from Graph message ids to local folder/uid rows, a queue of pending Graph actions,
 * header-only message stubs, local hide/restore dispositions and follow-up flags with reminders.
 * When MapGraphItem moves a known id to another folder or uid, the old mapping is kept as JSON in
 * graph_garbage. GraphGarbage later returns those entries, RemoveGraphMessageRow drops the
 * matching local row, and ClearGraphGarbage removes the entry. Each suppression is stored both as
 * a hashed JSON file and as a local_dispositions row, whose triggers keep that message inactive
 * when sync re-inserts or reactivates it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;

namespace DesktopMail.Core;

public sealed partial class MailIndex
{
    /// <summary>
    /// Returns every mapping row. uid is read as a 64-bit integer and narrowed with checked, so a
    /// stored value outside 0..uint.MaxValue throws OverflowException rather than wrapping.
    /// </summary>
    public GraphMailItem[] GraphItems()
    {
        EnsureGraph();
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "SELECT id,folder_id,folder,uid,change_key FROM graph_items";
        using var r = c.ExecuteReader();
        var values = new List<GraphMailItem>();
        while (r.Read())
            values.Add(new GraphMailItem(r.GetString(0), r.GetString(1), r.GetString(2), checked((uint)r.GetInt64(3)), r.GetString(4)));
        return values.ToArray();
    }

    /// <summary>
    /// Looks a message up by its Graph id. The uid argument 0 is never bound, because this clause
    /// has no $u.
    /// </summary>
    public GraphMailItem? GraphItem(string id) => FindGraph("id=$id", id, 0);

    /// <summary>
    /// The where text is spliced into the SQL, and only literal clauses from this class are passed
    /// here. value is always bound as $id, and $u is bound only when the clause names it. Only the
    /// first matching row is returned, or null when none matches.
    /// </summary>
    private GraphMailItem? FindGraph(string where, string value, uint uid)
    {
        EnsureGraph();
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "SELECT id,folder_id,folder,uid,change_key FROM graph_items WHERE " + where;
        c.Parameters.AddWithValue("$id", value);
        if (where.Contains("$u"))
            c.Parameters.AddWithValue("$u", uid);
        using var r = c.ExecuteReader();
        return r.Read() ? new GraphMailItem(r.GetString(0), r.GetString(1), r.GetString(2), checked((uint)r.GetInt64(3)), r.GetString(4)) : null;
    }

    /// <summary>
    /// Resolves a local row to its Graph identity by folder name and uid. It throws when no mapping
    /// is stored, for example before that folder has been synced through Graph.
    /// </summary>
    public GraphMailItem GraphItem(MailRow row) =>
        FindGraph("folder=$id AND uid=$u", row.Folder, row.Uid)
        ?? throw new InvalidOperationException("Microsoft message identity is unavailable. Sync this folder first.");

    /// <summary>
    /// Both steps run in one transaction, so the old mapping is saved to garbage and overwritten
    /// together or not at all.
    /// </summary>
    public void MapGraphItem(GraphMailItem item)
    {
        EnsureGraph();
        using var db = Open();
        using var tx = db.BeginTransaction();
        using var c = db.CreateCommand();
        c.Transaction = tx;
        // If this id is already stored with a different uid or folder, the old row is copied into
        // graph_garbage under the key "id/uid", for example "abc/12". INSERT OR IGNORE keeps the
        // first copy saved under a key. A remap to the same folder and uid copies nothing. The
        // JSON keys are the names GraphGarbage deserializes back into GraphMailItem.
        c.CommandText = "INSERT OR IGNORE INTO graph_garbage SELECT id || '/' || uid,json_object('Id',id,'FolderId',folder_id,'Folder',folder,'Uid',uid,'Key',change_key) FROM graph_items WHERE id=$i AND (uid<>$u OR folder<>$n)";
        c.Parameters.AddWithValue("$i", item.Id);
        c.Parameters.AddWithValue("$u", item.Uid);
        c.Parameters.AddWithValue("$n", item.Folder);
        c.ExecuteNonQuery();
        // The same command is reused, so the first statement's parameters are dropped before the
        // upsert binds its own set.
        c.Parameters.Clear();
        // A new id is inserted and an existing id is overwritten in place. The positional VALUES
        // list depends on graph_items having the column order id, folder_id, folder, uid,
        // change_key.
        c.CommandText = "INSERT INTO graph_items VALUES($i,$f,$n,$u,$k) ON CONFLICT(id) DO UPDATE SET folder_id=$f,folder=$n,uid=$u,change_key=$k";
        c.Parameters.AddWithValue("$i", item.Id);
        c.Parameters.AddWithValue("$f", item.FolderId);
        c.Parameters.AddWithValue("$n", item.Folder);
        c.Parameters.AddWithValue("$u", item.Uid);
        c.Parameters.AddWithValue("$k", item.Key);
        c.ExecuteNonQuery();
        tx.Commit();
    }

    /// <summary>
    /// Rebuilds each stashed mapping from the JSON object written in MapGraphItem. That JSON
    /// carries the old uid, which ClearGraphGarbage needs to rebuild the key.
    /// </summary>
    public GraphMailItem[] GraphGarbage()
    {
        EnsureGraph();
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "SELECT payload FROM graph_garbage";
        using var r = c.ExecuteReader();
        var values = new List<GraphMailItem>();
        while (r.Read())
            values.Add(System.Text.Json.JsonSerializer.Deserialize<GraphMailItem>(r.GetString(0))!);
        return values.ToArray();
    }

    /// <summary>
    /// Deletes by the same "id/uid" key that MapGraphItem wrote, so item must carry the old uid as
    /// read back from GraphGarbage. This method does not call EnsureGraph.
    /// </summary>
    public void ClearGraphGarbage(GraphMailItem item)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "DELETE FROM graph_garbage WHERE id=$i";
        c.Parameters.AddWithValue("$i", item.Id + "/" + item.Uid);
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// Drops only the id mapping. Any local message row for that folder and uid stays in place.
    /// </summary>
    public void RemoveGraphItem(string id)
    {
        EnsureGraph();
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "DELETE FROM graph_items WHERE id=$i";
        c.Parameters.AddWithValue("$i", id);
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes the local message that a Graph item maps to, always under uid_validity '1', together
    /// with its full-text and annotation rows.
    /// </summary>
    public void RemoveGraphMessageRow(GraphMailItem item)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        // The full-text and annotation rows are found through messages, so they are deleted first.
        // Removing the messages row first would leave them orphaned. The three statements run
        // without an explicit transaction.
        c.CommandText = "DELETE FROM message_text WHERE rowid IN (SELECT id FROM messages WHERE folder=$f AND uid_validity='1' AND uid=$u); DELETE FROM mail_annotations WHERE file_key IN (SELECT file_path FROM messages WHERE folder=$f AND uid_validity='1' AND uid=$u); DELETE FROM messages WHERE folder=$f AND uid_validity='1' AND uid=$u";
        c.Parameters.AddWithValue("$f", item.Folder);
        c.Parameters.AddWithValue("$u", item.Uid);
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// Queues the payload under the operation name "read" for the row's Graph item.
    /// </summary>
    public void QueueGraphPatch(MailRow row, object payload)
    {
        using (var connection = Open())
        using (var check = connection.CreateCommand())
        {
            // Checks for graph_items directly instead of calling EnsureGraph, so this path never
            // creates the Graph tables. It returns without queuing when they are absent.
            check.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE name='graph_items'";
            if ((long)check.ExecuteScalar()! == 0)
                return;
        }
        // If the row has no stored mapping, nothing is queued and no error is raised.
        var item = FindGraph("folder=$id AND uid=$u", row.Folder, row.Uid);
        if (item is not null)
            QueueGraphAction(item.Id, "read", payload);
    }

    /// <summary>
    /// Appends one pending action and returns its row id through last_insert_rowid on the same
    /// connection. The payload is stored as serialized JSON.
    /// </summary>
    public long QueueGraphAction(string id, string operation, object payload)
    {
        EnsureGraph();
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "INSERT INTO graph_actions(item_id,operation,payload) VALUES($i,$o,$p); SELECT last_insert_rowid();";
        c.Parameters.AddWithValue("$i", id);
        c.Parameters.AddWithValue("$o", operation);
        c.Parameters.AddWithValue("$p", System.Text.Json.JsonSerializer.Serialize(payload));
        return (long)c.ExecuteScalar()!;
    }

    /// <summary>
    /// Lists the queue in ascending id order, which is insertion order, so actions replay in the
    /// order they were queued.
    /// </summary>
    public (long LocalId, string ItemId, string Kind, string PayloadJson)[] GraphActions()
    {
        EnsureGraph();
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "SELECT id,item_id,operation,payload FROM graph_actions ORDER BY id";
        using var r = c.ExecuteReader();
        var values = new List<(long, string, string, string)>();
        while (r.Read())
            values.Add((r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3)));
        return values.ToArray();
    }

    /// <summary>
    /// Removes one queued action by its local id. An id that no longer exists deletes nothing.
    /// </summary>
    public void CompleteGraphAction(long id)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "DELETE FROM graph_actions WHERE id=$i";
        c.Parameters.AddWithValue("$i", id);
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// Records a header-only stub under uid_validity '1'. It returns early when HasArchivedMessage
    /// reports that the message is already archived.
    /// </summary>
    public void StoreHeader(MessageStorage storage, string folder, uint uid, string subject, string from, string to, string date, bool read, bool attachments = false)
    {
        if (HasArchivedMessage(folder, "1", uid)) return;
        EnsureFolderIfMissing(folder, "1");
        using var db = Open();
        using var tx = db.BeginTransaction();
        using (var c = db.CreateCommand())
        {
            c.Transaction = tx;
            // The stub's file_path ends in ".header-only". On conflict, the update runs only while
            // the existing row is still such a stub, so a row holding a full message keeps its
            // data. The trailing SELECT returns the row id whether the row was inserted, updated
            // or left alone.
            c.CommandText = """
            INSERT INTO messages(folder,uid_validity,uid,file_path,subject,sender,recipients,date_utc,is_read,people_version,preview_version,has_attachments)
            VALUES($f,'1',$u,$p,$s,$from,$to,$date,$read,1,3,$a)
            ON CONFLICT(folder,uid_validity,uid) DO UPDATE SET subject=$s,sender=$from,recipients=$to,date_utc=$date,is_read=$read,active=1,has_attachments=$a
            WHERE messages.file_path LIKE '%.header-only';
            SELECT id FROM messages WHERE folder=$f AND uid_validity='1' AND uid=$u;
            """;
            c.Parameters.AddWithValue("$f", folder); c.Parameters.AddWithValue("$u", uid);
            // HeaderUids and the conflict guard above both match this ".header-only" suffix, so
            // the suffix must stay identical in all three places.
            c.Parameters.AddWithValue("$p", storage.FileFor(folder, "1", uid) + ".header-only"); c.Parameters.AddWithValue("$s", subject);
            c.Parameters.AddWithValue("$from", from); c.Parameters.AddWithValue("$to", to); c.Parameters.AddWithValue("$date", date); c.Parameters.AddWithValue("$read", read ? 1 : 0); c.Parameters.AddWithValue("$a", attachments ? 1 : 0);
            long id = (long)c.ExecuteScalar()!;
            c.Parameters.Clear();
            // Writes the full-text entry keyed by the messages row id, with an empty body because
            // only headers are known.
            c.CommandText = "INSERT OR REPLACE INTO message_text(rowid,subject,sender,recipients,body) VALUES($id,$s,$f,$t,'')";
            c.Parameters.AddWithValue("$id", id); c.Parameters.AddWithValue("$s", subject); c.Parameters.AddWithValue("$f", from); c.Parameters.AddWithValue("$t", to); c.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Lists active stubs in a folder, meaning messages whose stored path still ends in
    /// ".header-only".
    /// </summary>
    public uint[] HeaderUids(string folder)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "SELECT uid FROM messages WHERE active=1 AND folder=$f AND uid_validity='1' AND file_path LIKE '%.header-only'";
        c.Parameters.AddWithValue("$f", folder);
        using var r = c.ExecuteReader();
        var values = new List<uint>();
        while (r.Read()) values.Add(checked((uint)r.GetInt64(0)));
        return values.ToArray();
    }

    /// <summary>
    /// Re-keys annotations from a stub path to the real file path. UPDATE OR IGNORE skips a row
    /// whose update would collide on a unique constraint, leaving that row under the old key.
    /// </summary>
    public void PromoteHeaderAnnotations(string oldPath, string path)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "UPDATE OR IGNORE mail_annotations SET file_key=$new WHERE file_key=$old";
        c.Parameters.AddWithValue("$new", path);
        c.Parameters.AddWithValue("$old", oldPath);
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// Always overwrites the read state and date. Sender and recipients are filled from the receipt
    /// only when they are currently empty.
    /// </summary>
    public void ApplyLocalState(LocalMailReceipt receipt)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "UPDATE messages SET is_read=$r,date_utc=$d,sender=CASE WHEN sender='' THEN $s ELSE sender END,recipients=CASE WHEN recipients='' THEN $t ELSE recipients END WHERE folder=$f AND uid_validity='1' AND uid=$u";
        c.Parameters.AddWithValue("$r", receipt.IsRead ? 1 : 0); c.Parameters.AddWithValue("$d", receipt.DateUtc);
        c.Parameters.AddWithValue("$s", receipt.From); c.Parameters.AddWithValue("$t", receipt.To); c.Parameters.AddWithValue("$f", receipt.Folder); c.Parameters.AddWithValue("$u", receipt.Uid);
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// Checkpoints the write-ahead log with TRUNCATE, then switches to the rollback journal, so the
    /// database is left as a single file.
    /// </summary>
    public void SealLocalRebuild()
    {
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "PRAGMA wal_checkpoint(TRUNCATE); PRAGMA journal_mode=DELETE;";
        c.ExecuteNonQuery();
    }

    private void InitializeLocalDispositions(SqliteConnection db)
    {
        using var c = db.CreateCommand();
        c.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='local_dispositions'";
        // True only when the table did not exist before this call, which limits the JSON import
        // below to the first run.
        bool importMigrated = (long)c.ExecuteScalar()! == 0;
        // After a message is inserted, or its active flag is set to 1, each trigger sets active
        // back to 0 if a matching disposition row exists.
        c.CommandText = """
            CREATE TABLE IF NOT EXISTS local_dispositions(folder TEXT,validity TEXT,uid INTEGER,PRIMARY KEY(folder,validity,uid));
            CREATE TRIGGER IF NOT EXISTS retain_local_disposition AFTER UPDATE OF active ON messages
            WHEN NEW.active=1 AND EXISTS(SELECT 1 FROM local_dispositions WHERE folder=NEW.folder AND validity=NEW.uid_validity AND uid=NEW.uid)
            BEGIN UPDATE messages SET active=0 WHERE id=NEW.id; END;
            CREATE TRIGGER IF NOT EXISTS retain_local_disposition_insert AFTER INSERT ON messages
            WHEN EXISTS(SELECT 1 FROM local_dispositions WHERE folder=NEW.folder AND validity=NEW.uid_validity AND uid=NEW.uid)
            BEGIN UPDATE messages SET active=0 WHERE id=NEW.id; END;
            """;
        c.ExecuteNonQuery();
        InitializeUnifiedSpecialFolders(db);
        var dir = Path.Combine(Path.GetDirectoryName(_databasePath)!, "LocalDispositions");
        // The import also needs the LocalDispositions folder next to the database to exist.
        if (!importMigrated || !Directory.Exists(dir)) return;
        foreach (var path in Directory.EnumerateFiles(dir, "*.json"))
        {
            // A file that deserializes to null throws, which stops the import of any remaining
            // files.
            var item = System.Text.Json.JsonSerializer.Deserialize<LocalDisposition>(File.ReadAllText(path)) ?? throw new InvalidDataException("Invalid local mail disposition record.");
            // INSERT OR IGNORE lets several files describing the same message collapse into one
            // row.
            c.CommandText = "INSERT OR IGNORE INTO local_dispositions VALUES($f,$v,$u)";
            c.Parameters.Clear();
            c.Parameters.AddWithValue("$f", item.Folder); c.Parameters.AddWithValue("$v", item.Validity); c.Parameters.AddWithValue("$u", item.Uid);
            c.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Removes the disposition file that SuppressLocally names by the SHA-256 hex of the same JSON
    /// identity. The disposition row is deleted before active is set to 1, because the update
    /// trigger would otherwise switch the message straight back to inactive.
    /// </summary>
    public void RestoreLocally(MailRow row)
    {
        var identity = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new LocalDisposition(row.Folder, row.UidValidity, row.Uid));
        var legacy = Path.Combine(Path.GetDirectoryName(_databasePath)!, "LocalDispositions", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(identity)) + ".json");
        if (File.Exists(legacy)) File.Delete(legacy);
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "DELETE FROM local_dispositions WHERE folder=$f AND validity=$v AND uid=$u;UPDATE messages SET active=1 WHERE folder=$f AND uid_validity=$v AND uid=$u";
        c.Parameters.AddWithValue("$f", row.Folder); c.Parameters.AddWithValue("$v", row.UidValidity); c.Parameters.AddWithValue("$u", row.Uid);
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// Like RestoreLocally, but for uid_validity '1' and inside a transaction. It also sets the
    /// read state and stamps sync_run.
    /// </summary>
    public void ShowLocalCopy(string folder, uint uid, bool read, string run)
    {
        var identity = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new LocalDisposition(folder, "1", uid));
        var legacy = Path.Combine(Path.GetDirectoryName(_databasePath)!, "LocalDispositions", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(identity)) + ".json");
        if (File.Exists(legacy)) File.Delete(legacy);
        using var db = Open();
        using var tx = db.BeginTransaction();
        using var c = db.CreateCommand();
        c.Transaction = tx;
        c.CommandText = "DELETE FROM local_dispositions WHERE folder=$f AND validity='1' AND uid=$u;UPDATE messages SET active=1 WHERE folder=$f AND uid_validity='1' AND uid=$u;UPDATE messages SET is_read=$r,active=1,sync_run=$run WHERE folder=$f AND uid_validity='1' AND uid=$u";
        c.Parameters.AddWithValue("$f", folder); c.Parameters.AddWithValue("$u", uid); c.Parameters.AddWithValue("$r", read ? 1 : 0); c.Parameters.AddWithValue("$run", run);
        c.ExecuteNonQuery();
        tx.Commit();
    }

    /// <summary>
    /// Persists a suppression as a file first and then as a database row, then deactivates the
    /// message.
    /// </summary>
    public void SuppressLocally(MailRow row)
    {
        var dir = Path.Combine(Path.GetDirectoryName(_databasePath)!, "LocalDispositions");
        Directory.CreateDirectory(dir);
        var identity = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new LocalDisposition(row.Folder, row.UidValidity, row.Uid));
        var path = Path.Combine(dir, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(identity)) + ".json");
        // The stage name is unique and CreateNew refuses an existing file. Flush(true) pushes the
        // bytes to disk before the overwriting move, so the final file is never seen half written.
        var stage = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var output = new FileStream(stage, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            output.Write(identity);
            output.Flush(true);
        }
        File.Move(stage, path, true);
        using var db = Open();
        using var tx = db.BeginTransaction();
        using var c = db.CreateCommand();
        c.Transaction = tx;
        // The disposition is inserted before the update. INSERT OR IGNORE makes repeated
        // suppression of the same message harmless.
        c.CommandText = "INSERT OR IGNORE INTO local_dispositions VALUES($f,$v,$u);UPDATE messages SET active=0 WHERE folder=$f AND uid_validity=$v AND uid=$u";
        c.Parameters.AddWithValue("$f", row.Folder); c.Parameters.AddWithValue("$v", row.UidValidity); c.Parameters.AddWithValue("$u", row.Uid);
        c.ExecuteNonQuery();
        tx.Commit();
    }

    private static void MigrateFollowUp(SqliteConnection db)
    {
        using var c = db.CreateCommand();
        c.CommandText = "PRAGMA table_info(mail_annotations)";
        var names = new HashSet<string>();
        using (var r = c.ExecuteReader())
            while (r.Read()) names.Add(r.GetString(1));
        foreach (var (name, sql) in new[]
        {
            ("due_date", "ALTER TABLE mail_annotations ADD COLUMN due_date TEXT NOT NULL DEFAULT ''"),
            ("reminder_utc", "ALTER TABLE mail_annotations ADD COLUMN reminder_utc TEXT NOT NULL DEFAULT ''"),
        })
            if (!names.Contains(name))
            {
                c.CommandText = sql;
                c.ExecuteNonQuery();
            }
    }

    /// <summary>
    /// Flags the row and stores due and reminder values. On conflict the category is left
    /// unchanged, and due_date and reminder_utc are overwritten even when the new value is empty.
    /// </summary>
    public void SetFollowUp(MailRow row, DateTime? due, DateTimeOffset? reminder)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = """
            INSERT INTO mail_annotations(file_key,category,flagged,due_date,reminder_utc) VALUES($p,$c,1,$d,$r)
            ON CONFLICT(file_key) DO UPDATE SET flagged=1,due_date=excluded.due_date,reminder_utc=excluded.reminder_utc
            """;
        c.Parameters.AddWithValue("$p", row.FilePath);
        c.Parameters.AddWithValue("$c", row.Category);
        // due becomes an invariant yyyy-MM-dd string and reminder becomes a round-trip UTC string.
        // A null value is stored as "", which the reminder query treats as unset.
        c.Parameters.AddWithValue("$d", due?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "");
        c.Parameters.AddWithValue("$r", reminder?.ToUniversalTime().ToString("O") ?? "");
        c.ExecuteNonQuery();
        // The Graph flag patch is queued only after the local write.
        QueueGraphPatch(row, new { flag = new { flagStatus = "flagged" } });
    }

    public IReadOnlyList<(string File, string Subject, DateTimeOffset Reminder)> DueFollowUpReminders(DateTimeOffset now)
    {
        using var db = Open(); using var c = db.CreateCommand();
        // MAX picks a single subject when several message rows share one file path. The EXISTS
        // clause keeps only messages whose folder and uid validity are still listed in folders.
        c.CommandText = """
            SELECT a.file_key, MAX(m.subject), a.reminder_utc FROM mail_annotations a JOIN messages m ON m.file_path=a.file_key
            WHERE a.flagged=1 AND a.reminder_utc<>'' AND m.active=1
              AND EXISTS(SELECT 1 FROM folders f WHERE f.name=m.folder AND f.uid_validity=m.uid_validity)
            GROUP BY a.file_key,a.reminder_utc
            """;
        var result = new List<(string, string, DateTimeOffset)>();
        using var r = c.ExecuteReader();
        // Rows whose reminder does not parse are skipped. A reminder exactly equal to now counts
        // as due.
        while (r.Read())
            if (DateTimeOffset.TryParse(r.GetString(2), out var at) && at <= now)
                result.Add((r.GetString(0), r.GetString(1), at));
        return result;
    }

    /// <summary>
    /// A null at clears the reminder. Rows that are not flagged are never touched.
    /// </summary>
    public void RescheduleFollowUpReminder(string file, DateTimeOffset? at)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "UPDATE mail_annotations SET reminder_utc=$r WHERE file_key=$p AND flagged=1";
        c.Parameters.AddWithValue("$r", at?.ToUniversalTime().ToString("O") ?? "");
        c.Parameters.AddWithValue("$p", file);
        c.ExecuteNonQuery();
    }
}
