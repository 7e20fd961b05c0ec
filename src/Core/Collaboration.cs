/*
 * Stores user mail rules as JSON, checks them against indexed Inbox rows, and applies them through
 * the mail backend, keeping a SQLite journal per rule and message so a rule acts on a message only
 * once. The runner reads candidate rows from the index in id order, picks the first matching
 * enabled rule, claims the message in the journal, performs the action, then records the outcome.
 * The same file also builds SMTP recipient lists, writes messages without Bcc headers, and saves
 * message templates as one JSON file each.
 */
using MimeKit;
using Microsoft.Data.Sqlite;
using System.IO;
using System.Text.Json;

namespace DesktopMail.Core;

public sealed record MailRule(Guid Id, string Name, string Field, string Value,
    string Action, string Destination, long AfterId, bool Enabled = true)
{
    public string Display => $"{(Enabled ? "●" : "○")} {Name} · {Field}: {Value} → {Action}{(Destination.Length > 0 ? " · " + Destination : "")}";
    public bool Matches(MailRow row)
    {
        if (!Enabled || !row.Folder.Equals("INBOX", StringComparison.OrdinalIgnoreCase) || Value.Trim().Length == 0) return false;
        if (Field == "Subject contains") return row.Subject.Contains(Value.Trim(), StringComparison.OrdinalIgnoreCase);
        return InternetAddressList.TryParse(Field == "Recipient" ? row.To : row.From, out var addresses) &&
            addresses.Mailboxes.Any(m => Field == "Sender domain"
                ? m.Address.Split('@').Last().Equals(Value.Trim().TrimStart('@'), StringComparison.OrdinalIgnoreCase)
                : m.Address.Equals(Value.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Each check throws ArgumentException, so the first failing check is the one the user sees.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(Value)) throw new ArgumentException("Enter a rule name and matching value.");
        if (Field is not ("Sender" or "Sender domain" or "Subject contains" or "Recipient")) throw new ArgumentException("Choose a supported condition.");
        if (Field is "Sender" or "Recipient")
        {
            // Require a bare provider-safe mailbox, not a display-name alias.
            if (!MailboxAddress.TryParse(Value, out var mailbox) || mailbox.Address != Value.Trim() || !mailbox.Address.Contains('@')) throw new ArgumentException("Enter an email address such as name@example.com, without a display name.");
        }
        // A leading '@' is ignored, but the value must also contain a dot, so a single-label host
        // such as "localhost" is rejected.
        if (Field == "Sender domain")
        {
            if (Uri.CheckHostName(Value.Trim().TrimStart('@')) != UriHostNameType.Dns || !Value.Contains('.')) throw new ArgumentException("Enter a domain such as example.com.");
        }
        if (Action is not ("Move to folder" or "Mark read")) throw new ArgumentException("Choose a supported action.");
        // A move needs a server folder: blank, "[Local]…" and INBOX destinations are refused.
        if (Action == "Move to folder" && (string.IsNullOrWhiteSpace(Destination) || Destination.StartsWith("[Local]", StringComparison.OrdinalIgnoreCase) || Destination.Equals("INBOX", StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Choose a server destination other than Inbox.");
    }
}
public sealed class MailRulesStore(MessageStorage storage)
{
    public string DirectoryPath => Path.Combine(storage.Root, "Rules");
    string ConfigPath => Path.Combine(DirectoryPath, "rules.json");
    /// <summary>
    /// A missing file or a JSON null both load as an empty rule list.
    /// </summary>
    public IReadOnlyList<MailRule> Load() => File.Exists(ConfigPath)
        ? JsonSerializer.Deserialize<List<MailRule>>(File.ReadAllText(ConfigPath)) ?? [] : [];
    /// <summary>
    /// Every rule is validated before anything is written, so one invalid rule leaves the existing
    /// file unchanged. The JSON goes to a temporary file first, which then replaces rules.json.
    /// </summary>
    public void Save(IEnumerable<MailRule> rules)
    {
        var items = rules.ToArray(); foreach (var r in items) r.Validate();
        Directory.CreateDirectory(DirectoryPath);
        var tmp = ConfigPath + ".tmp"; File.WriteAllText(tmp, JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, ConfigPath, true);
    }
    /// <summary>
    /// The table is created on each open if it doesn't exist. Its key of rule, folder, UID validity
    /// and UID makes each rule-and-message pair a single row.
    /// </summary>
    private SqliteConnection OpenJournal()
    {
        Directory.CreateDirectory(DirectoryPath);
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(DirectoryPath, "activity.db"), Pooling = false }.ToString());
        c.Open(); using var cmd = c.CreateCommand(); cmd.CommandText = "CREATE TABLE IF NOT EXISTS runs(rule TEXT,folder TEXT,validity TEXT,uid INTEGER,state TEXT,detail TEXT,utc TEXT,PRIMARY KEY(rule,folder,validity,uid))"; cmd.ExecuteNonQuery(); return c;
    }
    /// <summary>
    /// INSERT OR IGNORE affects one row only the first time a key is seen, so a second claim for
    /// the same rule and message returns false. The row starts as Pending, so an action that is
    /// interrupted before Finish stays visible in Activity.
    /// </summary>
    public bool Claim(MailRule rule, MailRow row)
    {
        using var c = OpenJournal(); using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT OR IGNORE INTO runs VALUES($r,$f,$v,$u,'Pending','Action started; check server if interrupted',$t)";
        Parameters(cmd, rule, row);
        cmd.Parameters.AddWithValue("$t", DateTimeOffset.UtcNow.ToString("O"));
        return cmd.ExecuteNonQuery() == 1;
    }
    private static void Parameters(SqliteCommand cmd, MailRule rule, MailRow row)
    {
        cmd.Parameters.AddWithValue("$r", rule.Id.ToString()); cmd.Parameters.AddWithValue("$f", row.Folder);
        cmd.Parameters.AddWithValue("$v", row.UidValidity); cmd.Parameters.AddWithValue("$u", (long)row.Uid);
    }
    /// <summary>
    /// Updates the row inserted by Claim; without a claimed row the statement changes nothing.
    /// </summary>
    public void Finish(MailRule rule, MailRow row, string state, string detail)
    {
        using var c = OpenJournal(); using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE runs SET state=$s,detail=$d WHERE rule=$r AND folder=$f AND validity=$v AND uid=$u";
        Parameters(cmd, rule, row);
        cmd.Parameters.AddWithValue("$s", state); cmd.Parameters.AddWithValue("$d", detail);
        cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// Timestamps use the round-trip "O" format of UTC times, so sorting the text puts the newest
    /// entries first.
    /// </summary>
    public string Activity()
    {
        using var c = OpenJournal(); using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT utc,state,detail FROM runs ORDER BY utc DESC LIMIT 200";
        using var r = cmd.ExecuteReader(); var lines = new List<string>(); while (r.Read()) lines.Add($"{r.GetString(0)} · {r.GetString(1)} · {r.GetString(2)}");
        return lines.Count == 0 ? "No rules have run yet." : string.Join("\n", lines);
    }
}
public static class MailRulesRunner
{
    /// <summary>Runs Server-hosted v1 rules and records a conservative state.</summary>
    public static async Task<(int Applied, int Errors)> Run(
        AccountSettings account, MessageStorage storage, MailIndex index,
        IMailBackend backend, bool includeExisting, IProgress<string>? progress,
        CancellationToken ct)
    {
        var store = new MailRulesStore(storage);
        // Validate throws for any invalid enabled rule, which stops the run before any action is
        // taken.
        var rules = store.Load().Where(r => r.Enabled).ToArray();
        foreach (var rule in rules) rule.Validate();
        if (rules.Length == 0) return (0, 0);
        // The scan starts at the lowest AfterId, and each rule is then filtered on its own value.
        // With AfterIds 50 and 80, ids above 50 are read, but the second rule considers only ids
        // above 80.
        var after = includeExisting ? 0 : rules.Min(r => r.AfterId);
        int applied = 0, errors = 0, attempted = 0;
        const int maxPerRun = 100;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // after moves to each processed id, so each batch continues past the previous one; an
            // empty batch ends the loop.
            var rows = index.RuleCandidates(after);
            if (rows.Count == 0) break;
            foreach (var (id, row) in rows)
            {
                ct.ThrowIfCancellationRequested();
                after = id;
                // Rules are tried in stored order and the first match wins, so each message gets
                // at most one rule per run.
                var rule = rules.FirstOrDefault(r => (includeExisting || id > r.AfterId) && r.Matches(row));
                // Local copies may be intentionally the only recovery copy.
                if (rule is null || !File.Exists(row.FilePath) || !store.Claim(rule, row)) continue;
                progress?.Report("Applying " + rule.Name + " · " + rule.Action);
                // Failed actions also count toward the per-run limit.
                attempted++;
                try
                {
                    if (rule.Action == "Mark read")
                    {
                        await backend.SetReadAsync(account, row, true, ct);
                        index.SetRead(row.Folder, row.UidValidity, row.Uid, true, true);
                    }
                    else
                    {
                        await backend.TransferAsync(account, row, rule.Destination, false, ct);
                        index.HideMovedMessage(row);
                    }
                    store.Finish(rule, row, "Applied", rule.Name + " · " + rule.Action + " " + rule.Destination);
                    applied++;
                }
                catch (OperationCanceledException) { store.Finish(rule, row, "Check server", "Interrupted: " + rule.Name); throw; }
                catch (Exception error) { errors++; store.Finish(rule, row, "Check server", rule.Name + ": " + error.Message); }
                if (attempted >= maxPerRun)
                {
                    progress?.Report("Rule limit reached (100 actions). Run again to process remaining matches (choose existing Inbox again for older mail).");
                    return (applied, errors);
                }
            }
        }
        return (applied, errors);
    }
}
public static class MailSubmission
{
    /// <summary>Synchronizes display, SMTP envelope, and transmitted TO/CC.</summary>
    public static MailboxAddress[] Recipients(MimeMessage mail) =>
        mail.To.Mailboxes.Concat(mail.Cc.Mailboxes).Concat(mail.Bcc.Mailboxes)
            .DistinctBy(m => m.Address, StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>Strips Bcc from delivered bodies while retaining its saved draft representation.</summary>
    public static FormatOptions WireFormat()
    {
        // The shared default options are cloned so that hiding Bcc does not change other users of
        // FormatOptions.Default.
        var options = FormatOptions.Default.Clone();
        options.HiddenHeaders.Add(HeaderId.Bcc);
        options.HiddenHeaders.Add(HeaderId.ResentBcc);
        return options;
    }
}
public sealed record MailTemplate(Guid Id, string Name, string Subject, string Rtf);
public sealed class MailTemplates(MessageStorage storage)
{
    string Root => Path.Combine(storage.Root, "Templates");
    /// <summary>
    /// A file that deserializes to null throws, which makes the whole listing fail instead of
    /// skipping that file.
    /// </summary>
    public IReadOnlyList<MailTemplate> List() => Directory.Exists(Root)
        ? Directory.EnumerateFiles(Root, "*.json").Select(p => JsonSerializer.Deserialize<MailTemplate>(File.ReadAllText(p)) ?? throw new InvalidDataException("Unreadable template: " + p)).OrderBy(t => t.Name).ToArray() : [];
    public void Save(MailTemplate template)
    {
        // An empty Guid is rejected because the Id becomes the file name.
        if (template.Id == Guid.Empty || string.IsNullOrWhiteSpace(template.Name)) throw new ArgumentException("Enter a template name.");
        Directory.CreateDirectory(Root);
        var path = Path.Combine(Root, template.Id.ToString("N") + ".json");
        // A fresh temporary name per save and FileMode.CreateNew keep concurrent saves from
        // sharing a temp file. Flush(true) writes the data to disk before the move replaces the
        // target, and the finally block removes the temp file if the move never happened.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, template);
                stream.Flush(true);
            }
            File.Move(tmp, path, true);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
}
