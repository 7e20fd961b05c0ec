/*
 * Tracks how briefly each message file was viewed in a SQLite database under the storage root, and
 * turns short, replyless views into cleanup suggestions. RecordView and Protect upsert per-path
 * rows, Candidates selects the brief, unprotected ones, and SuggestAsync filters those through the
 * mail index and the message headers. Each operation opens and disposes its own connection, and
 * the enabled switch lives in a single preferences row.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using MimeKit;

namespace DesktopMail.Core;

public sealed record CleanupSuggestion(MailRow Mail, double Seconds, string Reason);
public sealed class CleanupReviewStore
{
    private readonly string _path;
    public CleanupReviewStore(MessageStorage storage)
    { _path = Path.Combine(storage.Root, "cleanup-review.db");
      using var db = Open(); using var c = db.CreateCommand();
      // INSERT OR IGNORE creates the preferences row as enabled on first run and leaves an
      // existing choice unchanged.
      c.CommandText = "CREATE TABLE IF NOT EXISTS views(path TEXT PRIMARY KEY, max_seconds REAL NOT NULL DEFAULT 0,\n  brief_moves INTEGER NOT NULL DEFAULT 0, responded INTEGER NOT NULL DEFAULT 0, keep INTEGER NOT NULL DEFAULT 0);\nCREATE TABLE IF NOT EXISTS preferences(id INTEGER PRIMARY KEY, enabled INTEGER NOT NULL);\nINSERT OR IGNORE INTO preferences VALUES(1,1);";
      c.ExecuteNonQuery(); }
    private SqliteConnection Open() { var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _path }.ToString()); db.Open(); return db; }
    public bool Enabled { get { using var db = Open(); using var c = db.CreateCommand(); c.CommandText = "SELECT enabled FROM preferences WHERE id=1"; return Convert.ToInt64(c.ExecuteScalar()) == 1; } set { using var db = Open(); using var c = db.CreateCommand(); c.CommandText = "UPDATE preferences SET enabled=$e WHERE id=1"; c.Parameters.AddWithValue("$e", value ? 1 : 0); c.ExecuteNonQuery(); } }
    public Task SetEnabledAsync(bool enabled) => Task.Run(() => Enabled = enabled);
    public void RecordView(string path, double seconds, bool movedToNext)
    {
        // While disabled, views are not recorded; zero, negative, NaN or infinite durations are
        // dropped too.
        if (!Enabled || !double.IsFinite(seconds) || seconds <= 0) return;
        using var db = Open(); using var c = db.CreateCommand();
        // max_seconds keeps the longest view and brief_moves counts moves away in under five
        // seconds; views of 2s and 3s (both moved) then 7s give max 7 and brief_moves 2, which
        // fails the max_seconds test in Candidates.
        c.CommandText = "INSERT INTO views(path,max_seconds,brief_moves) VALUES($p,$s,$b) ON CONFLICT(path) DO UPDATE SET max_seconds=MAX(max_seconds,$s),brief_moves=brief_moves+$b";
        c.Parameters.AddWithValue("$p", path); c.Parameters.AddWithValue("$s", seconds); c.Parameters.AddWithValue("$b", movedToNext && seconds < 5 ? 1 : 0); c.ExecuteNonQuery();
    }
    public void Protect(string path, bool response = false)
    {
        using var db = Open(); using var c = db.CreateCommand();
        // Either flag removes the path from Candidates for good; a new row made here starts with
        // max_seconds 0 and brief_moves 0.
        c.CommandText = response
            ? "INSERT INTO views(path,responded) VALUES($p,1) ON CONFLICT(path) DO UPDATE SET responded=1"
            : "INSERT INTO views(path,keep) VALUES($p,1) ON CONFLICT(path) DO UPDATE SET keep=1";
        c.Parameters.AddWithValue("$p", path); c.ExecuteNonQuery();
    }
    public IReadOnlyList<(string Path, double Seconds)> Candidates()
    { using var db = Open(); using var c = db.CreateCommand(); c.CommandText = "SELECT path,max_seconds FROM views WHERE brief_moves>0 AND max_seconds<5 AND responded=0 AND keep=0 ORDER BY rowid DESC LIMIT 500"; var list = new List<(string, double)>(); using var r = c.ExecuteReader(); while (r.Read()) list.Add((r.GetString(0), r.GetDouble(1))); return list; }
    public async Task<IReadOnlyList<CleanupSuggestion>> SuggestAsync(MailIndex index, CancellationToken ct)
    {
        var suggestions = new List<CleanupSuggestion>();
        foreach (var (path, seconds) in Candidates())
        {
            ct.ThrowIfCancellationRequested();
            var row = index.CleanupCandidate(path);
            // Skips messages that are missing from the index, flagged, categorised, unread,
            // outside incoming folders, or in local folders.
            if (row is null || row.ShowRecipients || row.Flagged || row.Category.Length > 0 || !row.IsRead || !SenderIdentity.IsIncomingFolder(row.Folder) || row.Folder.StartsWith("[Local]")) continue;
            // Only the last folder segment is compared, with either slash style, upper-cased.
            var leaf = row.Folder.Replace('\\','/').Split('/').Last().ToUpperInvariant();
            if (leaf is "JUNK" or "SPAM" or "JUNK E-MAIL" or "JUNK EMAIL" or "TRASH" or "DELETED ITEMS" or "DELETED MESSAGES") continue;
            try
            {   var headers = await MessageHeaders.ReadAsync(path, ct);
                if (headers.Truncated) continue;
                // Appending a blank line makes the header text a complete, bodiless message that
                // MimeKit can load.
                using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(headers.Text + "\r\n\r\n"));
                using var msg = MimeMessage.Load(stream);
                // A missing Message-ID, an In-Reply-To or any References mark the message as part
                // of a thread, so it is not suggested.
                if (string.IsNullOrEmpty(msg.MessageId) || !string.IsNullOrEmpty(msg.InReplyTo) || msg.References.Count > 0) continue;
                if (msg.Subject?.StartsWith("Re:", StringComparison.OrdinalIgnoreCase) == true || msg.Subject?.StartsWith("Fw:", StringComparison.OrdinalIgnoreCase) == true || msg.Subject?.StartsWith("Fwd:", StringComparison.OrdinalIgnoreCase) == true) continue;
                suggestions.Add(new CleanupSuggestion(row, seconds, $"Viewed for {seconds:0.0}s before moving to another message; no reply or conversation found in downloaded mail."));
            }
            catch (IOException) { } catch (FormatException) { }
        }
        return suggestions;
    }
}
