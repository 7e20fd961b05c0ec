/*
 * Reads and writes the local SQLite message index. It builds the filtered, sorted and paged
 * message-list query, and it updates read state, flags and categories, moved-message hiding and
 * snooze state for single rows. Messages are addressed by folder, uid_validity and uid, while
 * annotations are keyed by file path. Most methods open their own connection through Open and
 * dispose it before returning. SyncReadFlags and WakeSnoozed run their statements inside one
 * transaction. Read and annotation changes are also handed to QueueGraphPatch unless the caller
 * passes queueGraph false.
 */
using System.Data;
using System.Text.Json;
using MailKit;
using Microsoft.Data.Sqlite;
using MimeKit;

namespace DesktopMail.Core;

public sealed partial class MailIndex
{
    /// <summary>
    /// Builds one SQL statement from the view options. An inner subquery picks the ids for the
    /// requested page with ORDER BY, LIMIT and OFFSET. The outer query then loads full columns for
    /// those ids and sorts them again, because IN does not preserve the inner order. Annotation
    /// columns come from correlated subqueries, so a message without an annotation row still
    /// appears, with category '' and flag 0.
    /// </summary>
    private IReadOnlyList<MailRow> QueryMessages(string folder, string uidValidity,
        string search, int offset, int limit, string filter, string searchField, string sortBy, bool ascending, bool allFolders, string[] unreadSessionPaths, int pinMode, string focus = "", string[]? files = null, string? conversation = null)
    {
        var rows = new List<MailRow>();
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // Any sortBy value not listed falls back to date_utc. From, To and Subject sort
        // case-insensitively.
        var sortColumn = sortBy switch
        {
            "From" => "sender COLLATE NOCASE",
            "To" => "recipients COLLATE NOCASE",
            "Subject" => "subject COLLATE NOCASE",
            "Read" => "is_read",
            "Attachments" => "has_attachments",
            "Size" => "size_bytes",
            "Received" => ReceivedOrder,
            _ => "date_utc"
        };
        var direction = ascending ? "ASC" : "DESC";
        var text = search.Trim();
        var like = text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
        // Tested after Trim, so a search of only spaces counts as no search and leaves the snooze
        // exclusion in force.
        var hasSearch = like.Length > 0;
        var where = new List<string>();
        // Cross-folder views accept any folder but keep only rows whose folder and uid_validity
        // pair still exists in folders, so rows from a replaced uid_validity drop out. In SQLite a
        // leading unary + stops the planner from using an index on active; that form is used only
        // when neither conversation nor files narrows the query.
        if (allFolders || filter == "FollowUp" || filter == "Large" || filter == "Snoozed")
        {
            where.Add(conversation is null && files is null ? "+active=1" : "active=1");
            where.Add("EXISTS(SELECT 1 FROM folders f WHERE f.name=messages.folder AND f.uid_validity=messages.uid_validity)");
        }
        else
        {
            where.Add("active=1");
            // The alias list only decides which clause to emit. When aliases exist, the SQL
            // selects the sources again itself and includes their rows whatever their
            // uid_validity.
            var aliases = new List<string>();
            using (var alias = connection.CreateCommand())
            {
                alias.CommandText = "SELECT source FROM local_folder_aliases WHERE target=$folder";
                alias.Parameters.AddWithValue("$folder", folder);
                using var aliasReader = alias.ExecuteReader();
                while (aliasReader.Read())
                    aliases.Add(aliasReader.GetString(0));
            }
            where.Add(aliases.Count == 0
                ? "folder=$folder AND uid_validity=$validity"
                : "((folder=$folder AND uid_validity=$validity) OR folder IN (SELECT source FROM local_folder_aliases WHERE target=$folder))");
        }
        // Paths passed in unreadSessionPaths stay in the Unread view even after their is_read
        // becomes 1.
        if (filter == "Unread") where.Add("(is_read=0 OR file_path IN (SELECT value FROM json_each($unreadSession)))");
        // Only state 1 counts as flagged, so completed follow-ups (state 2) are excluded from both
        // filters.
        if (filter is "Flagged" or "FollowUp") where.Add("file_path IN (SELECT file_key FROM mail_annotations WHERE flagged=1)");
        // 1048576 bytes is 1 MiB.
        if (filter == "Large") where.Add("size_bytes>=1048576");
        // Snoozed mail lives only in the Snoozed folder (Outlook's model).
        // A running search still reaches snoozed mail anywhere.
        if (filter == "Snoozed") where.Add("snooze_until>$now");
        else if (!hasSearch) where.Add("(snooze_until='' OR snooze_until<=$now)");
        // Focused/Other is the flat list's own axis (Outlook's Focused Inbox
        // tab): Other mail leaves the main list wholesale, not by position.
        if (focus == "Other") where.Add("focus_other=1");
        else if (focus == "Focused") where.Add("focus_other<>1");
        if (files is not null) where.Add("file_path IN (SELECT value FROM json_each($files))");
        if (conversation is not null) where.Add("conversation_key=$conversation");
        // pinMode 1 hides resurfaced unread mail, and 2 shows only that mail. Any other value adds
        // no clause.
        if (pinMode == 1) where.Add("NOT (resurfaced_utc<>'' AND is_read=0)");
        else if (pinMode == 2) where.Add("resurfaced_utc<>'' AND is_read=0");
        // Only the columns selected by searchField are matched. An unrecognised searchField leaves
        // part empty and adds "0", which matches no rows. The body is matched with LIKE when
        // BodyMatch returns null and with a MATCH query on message_text otherwise.
        if (hasSearch)
        {
            var part = new List<string>();
            if (searchField is "All" or "Subject") part.Add("subject LIKE $q ESCAPE '\\'");
            if (searchField is "All" or "From") part.Add("sender LIKE $q ESCAPE '\\'");
            if (searchField is "All" or "To") part.Add("recipients LIKE $q ESCAPE '\\'");
            if (searchField is "All" or "Body") part.Add(BodyMatch(search) is null
                ? "EXISTS(SELECT 1 FROM message_text WHERE rowid=messages.id AND body LIKE $q ESCAPE '\\')"
                : "id IN (SELECT rowid FROM message_text WHERE message_text MATCH $match)");
            where.Add(part.Count == 0 ? "0" : "(" + string.Join(" OR ", part) + ")");
        }
        const string key = "id";
        // id is always the last tiebreak, so rows keep a fixed order across pages. For example,
        // Subject ascending yields "subject COLLATE NOCASE ASC, date_utc ASC, id ASC".
        var order = sortColumn is "date_utc" or ReceivedOrder
            ? $"{sortColumn} {direction}, {key} {direction}"
            : $"{sortColumn} {direction}, date_utc {direction}, {key} {direction}";
        // The body column is cut to its first 2048 characters, which is the text the preview line
        // is built from.
        cmd.CommandText = $"""
SELECT folder,uid_validity,uid,file_path,subject,sender,recipients,date_utc,is_read,
  COALESCE((SELECT category FROM mail_annotations WHERE file_key=file_path),''),
  COALESCE((SELECT flagged FROM mail_annotations WHERE file_key=file_path),0), item_kind,contact_name,contact_email,recipient_role, (SELECT substr(body,1,2048) FROM message_text WHERE rowid=messages.id), preview_version, has_attachments, conversation_key, COALESCE((SELECT due_date FROM mail_annotations WHERE file_key=file_path),''), COALESCE((SELECT reminder_utc FROM mail_annotations WHERE file_key=file_path),''), size_bytes, snooze_until, resurfaced_utc, received_utc, focus_other
  FROM messages
 WHERE id IN (SELECT id FROM messages
               WHERE {string.Join("\n                             AND ", where)}
               ORDER BY {order} LIMIT $limit OFFSET $offset)
 ORDER BY {order}
""";
        // Keeps the exact SQL text that was just built in LastQuery.
        LastQuery = cmd.CommandText;
        cmd.Parameters.AddWithValue("$focus", focus);
        cmd.Parameters.AddWithValue("$files", files is null ? DBNull.Value : JsonSerializer.Serialize(files));
        cmd.Parameters.AddWithValue("$conversation", (object?)conversation ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$field", searchField);
        cmd.Parameters.AddWithValue("$all", allFolders ? 1 : 0);
        cmd.Parameters.AddWithValue("$filter", filter);
        // A null unreadSessionPaths is serialised as an empty JSON array, so json_each yields no
        // rows.
        cmd.Parameters.AddWithValue("$unreadSession", JsonSerializer.Serialize(unreadSessionPaths ?? Array.Empty<string>()));
        cmd.Parameters.AddWithValue("$folder", folder);
        cmd.Parameters.AddWithValue("$validity", uidValidity);
        // $q is only referenced when hasSearch is true.
        cmd.Parameters.AddWithValue("$q", like.Length > 0 ? "%" + like + "%" : "");
        cmd.Parameters.AddWithValue("$match", BodyMatch(search) ?? "");
        cmd.Parameters.AddWithValue("$limit", limit);
        // Negative offsets are clamped to 0, because SQLite's OFFSET needs a non-negative page
        // start.
        cmd.Parameters.AddWithValue("$offset", Math.Max(0, offset));
        // Uses the same "o" UTC format that Snooze and WakeSnoozed write. Because the format is
        // the same, comparing the text with snooze_until orders them by time.
        cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.UtcDateTime.ToString("o"));
        cmd.Parameters.AddWithValue("$pin", pinMode);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // An empty or unparseable due_date gives null. Any time part is dropped, keeping only
            // the date.
            var due = DateTime.TryParse(reader.GetString(19), out var followUpDue) ? followUpDue.Date : (DateTime?)null;
            var reminder = DateTimeOffset.TryParse(reader.GetString(20), out var followUpReminder) ? followUpReminder : (DateTimeOffset?)null;
            // The checked cast throws OverflowException for a stored uid outside the uint range.
            // DateUtc shows received_utc only when sorting by Received and the column is
            // non-empty. Flag state 1 sets Flagged and state 2 sets FollowUpCompleted. Header-only
            // files get fixed preview text and never need a preview. Other rows need one when the
            // body is missing or preview_version is below 3. An empty conversation_key falls back
            // to the file path, so an unthreaded message forms its own conversation.
            rows.Add(new MailRow
            {
                Folder = reader.GetString(0),
                UidValidity = reader.GetString(1),
                Uid = checked((uint)reader.GetInt64(2)),
                FilePath = reader.GetString(3),
                Subject = reader.GetString(4),
                From = reader.GetString(5),
                To = reader.GetString(6),
                DateUtc = sortBy == "Received" && reader.GetString(24).Length > 0 ? reader.GetString(24) : reader.GetString(7),
                IsRead = reader.GetInt64(8) == 1,
                Category = reader.GetString(9),
                Flagged = reader.GetInt64(10) == 1,
                FollowUpCompleted = reader.GetInt64(10) == 2,
                FollowUpDue = due,
                FollowUpReminder = reminder,
                AccountEmail = _accountEmail,
                ItemKind = reader.GetString(11),
                ContactName = reader.GetString(12),
                ContactEmail = reader.GetString(13),
                RecipientRole = reader.GetString(14),
                PreviewLine = reader.GetString(3).EndsWith(".header-only", StringComparison.Ordinal) ? "Headers only · open to download message" : MailListPreview.FirstLine(reader.IsDBNull(15) ? "" : reader.GetString(15)),
                NeedsPreview = !reader.GetString(3).EndsWith(".header-only", StringComparison.Ordinal) && (reader.IsDBNull(15) || reader.GetInt64(16) < 3),
                HasAttachments = reader.GetInt64(17) != 0,
                ConversationKey = reader.GetString(18).Length > 0 ? reader.GetString(18) : reader.GetString(3),
                Size = reader.GetInt64(21),
                SnoozedUntil = DateTimeOffset.TryParse(reader.GetString(22), out var snoozed) ? snoozed : null,
                BackFromSnooze = reader.GetString(23).Length > 0 && reader.GetInt64(8) == 0,
                FocusOther = (int)reader.GetInt64(25)
            });
        }
        return rows;
    }

    /// <summary>Update cached IMAP seen flags only after the server commands succeed.</summary>
    public void SyncReadFlags(string folder, string uidValidity, IEnumerable<uint> unreadUids)
    {
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        // Marks every row of the folder read first, then flips only the listed uids back to
        // unread. unreadUids must therefore be the folder's complete unread set. A uid with no
        // matching row updates nothing.
        cmd.CommandText = "UPDATE messages SET is_read=1 WHERE folder=$f AND uid_validity=$v";
        cmd.Parameters.AddWithValue("$f", folder);
        cmd.Parameters.AddWithValue("$v", uidValidity);
        cmd.ExecuteNonQuery();
        cmd.CommandText = "UPDATE messages SET is_read=0 WHERE folder=$f AND uid_validity=$v AND uid=$u";
        // One parameter object is reused, and its Value is changed for each uid.
        var uid = cmd.Parameters.Add("$u", SqliteType.Integer);
        foreach (var x in unreadUids)
        {
            uid.Value = (long)x;
            cmd.ExecuteNonQuery();
        }
        // Both steps become visible together. If an exception happens before Commit, disposing the
        // transaction rolls it back.
        tx.Commit();
    }

    /// <summary>
    /// Passing flagged false keeps a completed follow-up at state 2 rather than clearing it. For
    /// example, if row.FollowUpCompleted is true, the state passed is 2; otherwise it is 0.
    /// </summary>
    public void SetAnnotation(MailRow row, string category, bool flagged)
        => SetAnnotationState(row, category, flagged ? 1 : row.FollowUpCompleted ? 2 : 0);

    /// <summary>0 none, 1 active flag, 2 completed.</summary>
    public void SetAnnotationState(MailRow row, string category, int state, bool queueGraph = true)
    {
        // Only 0, 1 and 2 are valid states.
        if (state is < 0 or > 2) throw new ArgumentOutOfRangeException(nameof(state));
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // An upsert keyed by file path. On conflict, state 0 clears due_date, and any state other
        // than 1 clears reminder_utc. Completing a follow-up therefore keeps its due date but
        // drops its reminder.
        cmd.CommandText = "INSERT INTO mail_annotations(file_key,category,flagged) VALUES($p,$c,$f) ON CONFLICT(file_key) DO UPDATE SET category=excluded.category,flagged=excluded.flagged,due_date=CASE WHEN excluded.flagged=0 THEN '' ELSE due_date END,reminder_utc=CASE WHEN excluded.flagged=1 THEN reminder_utc ELSE '' END";
        cmd.Parameters.AddWithValue("$p", row.FilePath);
        // The stored category is only trimmed, while the patch splits it on ';' into trimmed,
        // non-empty entries. For example, " Red; Blue;" is stored as "Red; Blue;" and sent as
        // ["Red","Blue"].
        cmd.Parameters.AddWithValue("$c", category.Trim());
        cmd.Parameters.AddWithValue("$f", state);
        cmd.ExecuteNonQuery();
        if (queueGraph)
            QueueGraphPatch(row, new
            {
                categories = category.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                flag = new { flagStatus = state == 2 ? "complete" : state == 1 ? "flagged" : "notFlagged" }
            });
    }

    /// <summary>
    /// Total and Unread cover active rows of the folder plus rows of its alias source folders. The
    /// alias branch excludes the folder's own folder and validity pair so those rows are not
    /// counted twice. Flagged counts state-1 annotations across all active mail in live folders,
    /// not just this folder.
    /// </summary>
    public (int Total, int Unread, int Flagged) FavoriteCounts(string folder, string validity)
    {
        using var connection = Open(); using var cmd = connection.CreateCommand();
        cmd.CommandText = """
WITH mine AS (SELECT is_read FROM messages m WHERE m.folder=$f AND m.uid_validity=$v AND m.active=1 AND EXISTS(SELECT 1 FROM folders f WHERE f.name=m.folder AND f.uid_validity=m.uid_validity)
              UNION ALL
              SELECT is_read FROM messages m WHERE m.folder IN (SELECT source FROM local_folder_aliases WHERE target=$f) AND NOT (m.folder=$f AND m.uid_validity=$v) AND m.active=1 AND EXISTS(SELECT 1 FROM folders f WHERE f.name=m.folder AND f.uid_validity=m.uid_validity))
SELECT COUNT(*), COALESCE(SUM(is_read=0),0),
       (SELECT COUNT(*) FROM mail_annotations a CROSS JOIN messages m ON m.file_path=a.file_key
         WHERE a.flagged=1 AND m.active=1 AND EXISTS(SELECT 1 FROM folders f WHERE f.name=m.folder AND f.uid_validity=m.uid_validity))
  FROM mine
""";
        // Aggregates always return exactly one row, so the single Read is enough. COALESCE turns
        // the NULL that SUM gives over no rows into 0.
        cmd.Parameters.AddWithValue("$f", folder); cmd.Parameters.AddWithValue("$v", validity); using var r = cmd.ExecuteReader(); r.Read();
        return (r.GetInt32(0), r.GetInt32(1), r.GetInt32(2));
    }

    /// <summary>Update the local read state immediately; the IMAP caller already owns the server-side result.</summary>
    public void MarkRead(string folder, string uidValidity, uint uid) => SetRead(folder, uidValidity, uid, true);
    /// <summary>Single write path for read state.</summary>
    public void SetRead(string folder, string uidValidity, uint uid, bool read, bool queueGraph = true)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // When no row matches the key, the update changes nothing and raises no error.
        cmd.CommandText = "UPDATE messages SET is_read=$r WHERE folder=$f AND uid_validity=$v AND uid=$u";
        cmd.Parameters.AddWithValue("$r", read ? 1 : 0);
        cmd.Parameters.AddWithValue("$f", folder); cmd.Parameters.AddWithValue("$v", uidValidity); cmd.Parameters.AddWithValue("$u", (long)uid);
        cmd.ExecuteNonQuery();
        // The patch receives a MailRow that carries only folder, uid_validity and uid.
        if (queueGraph)
            QueueGraphPatch(new MailRow { Folder = folder, UidValidity = uidValidity, Uid = uid }, new { isRead = read });
    }

    /// <summary>Generic same-account moves hide the old row until the next destination sync.</summary>
    public void HideMovedMessage(MailRow row)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // The row is not deleted. With active=0 it falls out of every query here that requires
        // active=1.
        cmd.CommandText = "UPDATE messages SET active=0 WHERE folder=$f AND uid_validity=$v AND uid=$u";
        cmd.Parameters.AddWithValue("$f", row.Folder);
        cmd.Parameters.AddWithValue("$v", row.UidValidity);
        cmd.Parameters.AddWithValue("$u", (long)row.Uid);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Rebuild search metadata from saved .eml files only; never deletes the source of truth.</summary>
    public async Task<int> RepairAsync(MessageStorage storage, IProgress<string>? progress, CancellationToken ct)
    {
        // Each saved manifest is verified, its folder is ensured, and it is reindexed in turn. Any
        // exception from these calls ends the loop. Cancellation is checked before each file, and
        // progress is reported every 100 files.
        var count = 0;
        foreach (var (manifest, path) in storage.ReadManifests())
        {
            ct.ThrowIfCancellationRequested();
            await MessageStorage.VerifyAsync(path, manifest, ct);
            EnsureFolderIfMissing(manifest.Folder, manifest.UidValidity);
            await IndexMessageAsync(manifest, path, ct);
            if (++count % 100 == 0) progress?.Report($"Checked {count:N0} saved .eml files...");
        }
        return count;
    }

    /// <summary>Rising arrival watermark for the rules engine, which announces only messages newer than this.</summary>
    public long LastMessageId()
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // COALESCE returns 0 for an empty table. SQLite returns the integer result as a long,
        // which is what the cast expects.
        cmd.CommandText = "SELECT COALESCE(MAX(id),0) FROM messages";
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>Up to 100 active inbox messages past an arrival watermark, oldest first.</summary>
    public IReadOnlyList<(long Id, MailRow Row)> RuleCandidates(long after)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // Inbox only, active only.
        cmd.CommandText = "SELECT id,folder,uid_validity,uid,file_path,subject,sender,recipients,is_read FROM messages m WHERE id>$after AND active=1 AND folder='INBOX' COLLATE NOCASE AND EXISTS(SELECT 1 FROM folders f WHERE f.name=m.folder AND f.uid_validity=m.uid_validity) ORDER BY id LIMIT 100";
        // Callers page forward by passing the highest id returned, 100 rows at a time in ascending
        // id order.
        cmd.Parameters.AddWithValue("$after", after);
        using var reader = cmd.ExecuteReader();
        var list = new List<(long, MailRow)>();
        while (reader.Read()) list.Add((reader.GetInt64(0), new MailRow
        {
            Folder = reader.GetString(1), UidValidity = reader.GetString(2), Uid = (uint)reader.GetInt64(3),
            FilePath = reader.GetString(4), Subject = reader.GetString(5), From = reader.GetString(6),
            To = reader.GetString(7), IsRead = reader.GetInt64(8) != 0
        }));
        return list;
    }

    /// <summary>Active inbox rows feeding the senders side panel's frequency and volume aggregates.</summary>
    public IReadOnlyList<SenderRow> InboxSenderRows()
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // Matches 'INBOX' exactly and does not check the folders table, so active rows from any
        // uid_validity are included.
        cmd.CommandText = "SELECT sender,date_utc,size_bytes,file_path,subject FROM messages WHERE folder='INBOX' AND active=1";
        var rows = new List<SenderRow>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) rows.Add(new SenderRow(reader.GetString(0), reader.GetString(1),
            reader.GetInt64(2), reader.GetString(3), reader.GetString(4)));
        return rows;
    }

    /// <summary>Raw To/Cc headers of the active rows in a Sent-like folder; the panel parses addresses out.</summary>
    public IReadOnlyList<string> SentRecipientHeaders(string folder)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // Matches on the folder name only, across every uid_validity.
        cmd.CommandText = "SELECT recipients FROM messages WHERE folder=$f AND active=1";
        cmd.Parameters.AddWithValue("$f", folder);
        var rows = new List<string>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) rows.Add(reader.GetString(0));
        return rows;
    }

    /// <summary>Hide a message until <paramref name="untilLocal"/>.</summary>
    public void Snooze(MailRow row, DateTime untilLocal)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "UPDATE messages SET snooze_until=$u, resurfaced_utc='' WHERE folder=$f AND uid_validity=$v AND uid=$id";
        // untilLocal is treated as local time whatever its Kind. For example, 09:00 at UTC+2 is
        // stored as "…T07:00:00.0000000Z". Clearing resurfaced_utc removes any earlier
        // back-from-snooze state.
        cmd.Parameters.AddWithValue("$u", DateTime.SpecifyKind(untilLocal, DateTimeKind.Local).ToUniversalTime().ToString("o"));
        cmd.Parameters.AddWithValue("$f", row.Folder);
        cmd.Parameters.AddWithValue("$v", row.UidValidity);
        cmd.Parameters.AddWithValue("$id", (long)row.Uid);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Remove the snooze.</summary>
    public void Unsnooze(MailRow row)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // Unlike a wake, this leaves resurfaced_utc and is_read unchanged.
        cmd.CommandText = "UPDATE messages SET snooze_until='' WHERE folder=$f AND uid_validity=$v AND uid=$id";
        cmd.Parameters.AddWithValue("$f", row.Folder);
        cmd.Parameters.AddWithValue("$v", row.UidValidity);
        cmd.Parameters.AddWithValue("$id", (long)row.Uid);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Messages whose snooze has passed: wake them as unread, once.</summary>
    public IReadOnlyList<WokenMessage> WakeSnoozed(DateTimeOffset now)
    {
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        // The select and the update use the same predicate inside one transaction, so the returned
        // list matches the rows changed. Clearing snooze_until stops a row from waking a second
        // time.
        cmd.CommandText = "SELECT folder,uid_validity,uid,sender,subject FROM messages WHERE snooze_until<>'' AND snooze_until<=$now";
        cmd.Parameters.AddWithValue("$now", now.UtcDateTime.ToString("o"));
        var woken = new List<WokenMessage>();
        using (var reader = cmd.ExecuteReader())
        while (reader.Read()) woken.Add(new WokenMessage(reader.GetString(0), reader.GetString(1),
            checked((uint)reader.GetInt64(2)), reader.GetString(3), reader.GetString(4)));
        if (woken.Count > 0)
        {
            // Sets resurfaced_utc to the supplied time, not the wall clock, and marks the message
            // unread.
            cmd.CommandText = "UPDATE messages SET snooze_until='', resurfaced_utc=$now, is_read=0 WHERE snooze_until<>'' AND snooze_until<=$now";
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
        return woken;
    }

    public DateTimeOffset? SnoozedUntil(MailRow row)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT snooze_until FROM messages WHERE folder=$f AND uid_validity=$v AND uid=$id";
        cmd.Parameters.AddWithValue("$f", row.Folder);
        cmd.Parameters.AddWithValue("$v", row.UidValidity);
        cmd.Parameters.AddWithValue("$id", (long)row.Uid);
        // A missing row, an empty column or unparseable text all give null.
        return cmd.ExecuteScalar() is string text && DateTimeOffset.TryParse(text, out var value) ? value : null;
    }

    /// <summary>Snoozed messages stay out of the ordinary lists, so the Snoozed nav entry carries their count.</summary>
    public int SnoozedCount() => FavoriteViewCounts(DateTimeOffset.Now).Item2;
}
