using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace DesktopMail.Core;

/// <summary>
/// The daily view's reads of the local stores: mail, tasks, notes and meetings.
/// </summary>
public static class DailyWork
{
    /// <summary>Mail from every account's inbox in one list: back from snooze first, then newest.</summary>
    public static IReadOnlyList<AccountMail> CombinedInbox(IEnumerable<AccountMailSource> sources, int perAccount,
        string filter = "All", string search = "")
    {
        var all = new List<AccountMail>();
        foreach (var source in sources)
        {
            var inbox = source.Folder("INBOX");
            if (inbox is null) continue;

            foreach (var mail in source.Index.GetMessages(inbox.FullName, inbox.UidValidity, search, 0, perAccount, filter))
                all.Add(new AccountMail(source.Account, mail));
        }
        // Snoozed mail that has come back sorts ahead of everything; ties on date are broken by
        // account address so the order stays stable between refreshes.
        return all.OrderByDescending(m => m.Mail.BackFromSnooze).ThenByDescending(m => m.Date).ThenBy(m => m.AccountLabel, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>Whether the folder's last path segment is one of the usual names of a sent folder.</summary>
    public static bool IsSentFolder(string folder)
    {
        // Backslashes are treated as separators too, so "Archive\Sent" and "Archive/Sent" both end
        // in "SENT".
        var name = folder.Replace('\\', '/').Split('/').Last().ToUpperInvariant();
        return name is "SENT" or "SENT ITEMS" or "SENT MESSAGES" or "SENT MAIL";
    }

    /// <summary>
    /// The subject without its reply and forward prefixes, whitespace collapsed, lower case:
    /// «Re: X» is then «X».
    /// </summary>
    public static string Topic(string subject)
    {
        var s = subject ?? "";
        // The prefix pattern has a 100 ms timeout; on timeout the subject keeps its prefixes
        // rather than failing the whole list.
        try { s = Prefix.Replace(s, ""); } catch (RegexMatchTimeoutException) { /* an absurd subject: names nothing */ }
        // Example: "Re: AW:  Budget   Q3" becomes "budget q3", matching the topic of the sent
        // "Budget Q3".
        return Regex.Replace(s, @"\s+", " ").Trim().ToLowerInvariant();
    }
    public static bool LooksAutomated(string address)
    {
        // A plain substring test: any address containing one of the listed words, such as "promo",
        // counts as automated.
        address = address.ToLowerInvariant();
        return Automated.Any(a => address.Contains(a));
    }

    private static IEnumerable<string> Addresses(string header)
    {
        // An empty or unparsable header yields no addresses rather than throwing.
        if (!MimeKit.InternetAddressList.TryParse(header ?? "", out var parsed)) return [];
        return parsed.Mailboxes.Select(m => m.Address.ToLowerInvariant());
    }

    /// <summary>
    /// Waits: mail addressed to you by somebody you write to, received within the last days but
    /// longer ago than the grace period, with no mail sent since on the same conversation.
    /// </summary>
    public static IReadOnlyList<AccountMail> WaitingForReply(AccountMailSource source,
        IReadOnlyCollection<string> contactAddresses, DateTimeOffset now, ISet<string>? dismissed = null,
        int days = 14, TimeSpan? grace = null, int limit = 20)
    {
        // With the default 24 hours, mail received less than a day ago is not yet listed as
        // waiting.
        var grace_ = grace ?? TimeSpan.FromHours(24);
        var ownAddress = source.Account.EmailAddress.ToLowerInvariant();
        var inbox = source.Folder("INBOX");
        if (inbox is null) return [];

        // The sent copies with their recipients, not only today's: a reply may have been sent any
        // time during the window, and a later one in the same conversation answers for all of it.
        var sent = source.SentFolders()
            .SelectMany(f => source.Index.TodayRows(f.FullName, f.UidValidity, limit: 2000)).ToArray();

        // Everybody you have sent mail to counts as somebody you write to.
        var contacted = new HashSet<string>(contactAddresses.Select(a => a.ToLowerInvariant()));
        // Contacts are widened by every recipient of the sent copies read, so only addresses in
        // those copies count.
        foreach (var s in sent)
            foreach (var a in Addresses(s.To))
                contacted.Add(a);

        // A sent copy with an unparsable date gets MinValue and so never counts as sent after any
        // received mail.
        var sends = sent.Select(s => (
            topic: Topic(s.Subject),
            to: DateTimeOffset.TryParse(s.DateUtc, out var d) ? d : DateTimeOffset.MinValue,
            recipients: Addresses(s.To).ToHashSet())).ToArray();
        var result = new List<AccountMail>();
        // One row per thread: a thread's copies come back as several rows of which only the
        // newest is shown.
        var openThreads = new HashSet<(string From, string Topic)>();
        // The loop relies on rows coming newest first: the break below ends the scan at the first
        // row older than the window.
        foreach (var r in source.Index.TodayRows(inbox.FullName, inbox.UidValidity, now.AddDays(-days), limit: 1000))
        {
            if (!DateTimeOffset.TryParse(r.DateUtc, out var received)) continue;
            if (received < now.AddDays(-days)) break;
            if (received > now - grace_) continue;
            // Only mail where you are a direct recipient counts; copies and other item kinds are
            // skipped.
            if (r.RecipientRole != "To" || r.ItemKind != "Mail") continue;

            var from = Addresses(r.From).FirstOrDefault();
            if (from is null || from == ownAddress || LooksAutomated(from)) continue;
            if (!contacted.Contains(from)) continue;
            if (!Addresses(r.To).Contains(ownAddress)) continue;
            // Any mail you sent since it arrived on the same topic answers it; without a topic,
            // it must have gone to the sender.
            var topic = Topic(r.Subject);
            // A dismissed copy closes its thread: the older copies stay hidden too.
            if (dismissed is not null && dismissed.Contains(r.FilePath)) { openThreads.Add((from, topic)); continue; }
            // Mail sent at the same instant as the received one still counts as an answer.
            if (sends.Any(s => s.to >= received
                               && s.topic == topic && (topic.Length > 0 || s.recipients.Contains(from)))) continue;
            // First (newest) copy of the thread wins; the older copies are the same conversation.
            if (!openThreads.Add((from, topic))) continue;

            result.Add(new AccountMail(source.Account, r));
            // The limit counts shown threads, not rows read; at most 1000 inbox rows are examined.
            if (result.Count >= limit) break;
        }
        return result;
    }

    /// <summary>The flagged messages of the whole store.</summary>
    public static IReadOnlyList<AccountMail> Flagged(AccountMailSource source, int limit = 50)
    {
        // A store without an inbox yields no flagged mail, even if other folders hold flags.
        if (source.Folder("INBOX") is null) return [];
        return source.Index.TodayRows(limit: limit, flaggedOnly: true)
            .Select(r => new AccountMail(source.Account, r)).ToArray();
    }

    /// <summary>The account's open tasks due by today, on this computer and on the server.</summary>
    public static IReadOnlyList<TodayTask> TasksDue(AccountMailSource source, DateTime today,
        IEnumerable<GroupwareRow>? serverRows = null)
    {
        var tasks = new List<TodayTask>();

        try
        {
            foreach (var i in new OrganizerStore(source.Storage).List().Where(i =>
                         i.Kind == "Task" && !i.Completed && i.Due is { } d && d.Date <= today.Date))
                tasks.Add(new TodayTask(source.Account, i.Title, i.Due!.Value.Date, "On this computer", i.Priority, i, source.Storage));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException) { }

        // Server rows are optional; without them only tasks on this computer are listed.
        foreach (var r in serverRows ?? [])
        {
            // Server tasks that are not completed.
            if (r.Kind != "Task" || r.Details.Contains("Status: COMPLETED", StringComparison.OrdinalIgnoreCase)) continue;

            var due = r.When.Replace("• recurring series", "").Replace("(all day)", "").Trim();
            // Only the first ten characters are parsed as the due date; shorter or unparsable
            // values drop the task.
            if (due.Length < 10 || !DateTime.TryParse(due[..10], out var d) || d.Date > today.Date) continue;

            // The task's file, where readable, gives its item and priority.
            OrganizerItem? item = null;
            try
            {
                // A missing or unreadable file still lists the task, with an empty priority and no
                // item.
                if (File.Exists(r.File))
                    item = DavTaskSource.FromIcs(File.ReadAllText(r.File), r.File);
            }
            catch (Exception ex) when (ex is IOException or FormatException or ArgumentException or InvalidOperationException) { }

            tasks.Add(new TodayTask(source.Account, r.Title, d.Date, "Server", item?.Priority ?? "", item, source.Storage));
        }

        // Tasks due earlier, including overdue ones, come first; equal dates order by title in the
        // current culture.
        return tasks.OrderBy(t => t.Due).ThenBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    /// <summary>Every note of the account, on this computer and, for Exchange accounts, on the server; newest first.</summary>
    public static IReadOnlyList<TodayNote> Notes(AccountMailSource source)
    {
        var notes = new List<TodayNote>();
        try
        {
            notes.AddRange(new OrganizerStore(source.Storage).List()
                .Where(i => i.Kind == "Note").Select(i => new TodayNote(source.Account, source.Storage, i)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException) { }

        if (source.Account.IsEws)
        {
            try { notes.AddRange(new EwsNoteSource(source.Account, source.Storage).List().Select(i => new TodayNote(source.Account, source.Storage, i))); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { }
        }
        // Notes without an update time sort last.
        return notes.OrderByDescending(n => n.Item.UpdatedAt ?? DateTimeOffset.MinValue).ToArray();
    }

    /// <summary>The day's meetings, all-day ones first, then by start.</summary>
    public static IReadOnlyList<TodayMeeting> Meetings(AccountSettings account,
        IEnumerable<GroupwareRow> calendarRows, DateTime day, CancellationToken ct = default)
    {
        var paths = calendarRows.Where(r => r.Kind == "Event").Select(r => r.File).Distinct().ToArray();
        if (paths.Length == 0) return [];

        // The window runs from midnight of the day to midnight of the next, so only that day's
        // occurrences are expanded.
        return CalendarDisplay.Expand(paths, day.Date, day.Date.AddDays(1), ct).Entries
            .Select(e => new TodayMeeting(account, e.Row.Title, e.Start, e.End, e.AllDay, e.Row.Location, e.Row.File))
            .DistinctBy(m => (m.Title, m.Start, m.End)) // the server holds copies of the same appointment more than once
            .OrderBy(m => !m.AllDay).ThenBy(m => m.Start)
            .ToArray();
    }

    private static readonly Regex Prefix = new(@"^\s*((re|fw|fwd|aw|wg|sv|vs|antw|tr)\s*(\[\d+\])?\s*:\s*)+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    private static readonly string[] Automated = ["noreply", "no-reply", "donotreply", "do-not-reply", "mailer-daemon", "postmaster", "notification", "notifications", "newsletter", "news@", "alerts@", "alert@", "bounce", "auto-confirm", "autoreply", "marketing", "promo", "updates@", "mailer@"];
}
