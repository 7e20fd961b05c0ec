/*
 * Supplies self-contained helpers for a desktop mail client: a schedule that decides when a
 * background sync may start and how far to back off after failures, text builders for a support
 * report, an observable collection that swaps its contents with one reset notification, and a
 * calendar expander that turns calendar files into dated entries for a bounded range. The
 * schedule's state changes only through its methods. Running stays set after TryStart or Started
 * until Completed runs, and TryStart refuses while it is set. Calendar expansion reads each file
 * separately, so one unreadable file is counted rather than hiding the others.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.IO;
using System.Net.Mail;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Windows.Threading;
using HtmlAgilityPack;
using System.Net.Security;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Ical.Net;
using Ical.Net.Serialization;
using Ical.Net.DataTypes;
using Ical.Net.Evaluation;
using Ical.Net.CalendarComponents;
using MimeKit;
using MimeKit.Cryptography;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Net.Imap;
using SearchQuery = MailKit.Search.SearchQuery;
using MailKit.Security;
using MailKit.Search;

namespace DesktopMail.Core;

/// <summary>Watchdog timing for automatic background syncs: queued/running guards, retry backoff and lifecycle transitions.</summary>
public sealed class AutoSyncSchedule
{
    public int IntervalMinutes { get; private set; } = 5;
    public bool Enabled { get; private set; }
    public bool Paused { get; private set; }
    public bool Running { get; private set; }
    public DateTimeOffset? NextRun { get; private set; }
    public int Failures { get; private set; }

    public void Configure(bool enabled, int minutes, DateTimeOffset now)
    {
        Enabled = enabled;
        // The interval is clamped, so 0 becomes 1 and 90 becomes 60. Reconfiguring also clears the
        // pause, the running flag and the failure count.
        IntervalMinutes = Math.Clamp(minutes, 1, 60);
        Paused = false;
        Running = false;
        Failures = 0;
        NextRun = enabled ? now.AddMinutes(IntervalMinutes) : null;
    }

    /// <summary>Starts the interval only when neither a pause, a run, nor an interactive operation makes a new sync inappropriate.</summary>
    public bool TryStart(DateTimeOffset now, bool busy)
    {
        // Returns false without changing state in any of these cases. NextRun is null whenever
        // nothing is scheduled, so disabled, paused or running states never pass the time check.
        if (!Enabled || Paused || Running || busy || NextRun is not { } next || now < next) return false;
        Started();
        return true;
    }

    public void Started()
    {
        Running = true;
        // Once cleared, a new time is set only by Completed, Resume or Configure.
        NextRun = null;
    }

    public void Completed(DateTimeOffset now, bool success)
    {
        Running = false;
        // Failures stop at 6. The backoff doubles per failure and is capped at an hour: with a
        // 5-minute interval, failures 1 to 5 give 5, 10, 20, 40 and 60 minutes. A success resets
        // to the plain interval.
        Failures = success ? 0 : Math.Min(Failures + 1, 6);
        var delay = success ? IntervalMinutes : Math.Min(60, IntervalMinutes * (1 << Math.Min(Failures - 1, 5)));
        NextRun = Enabled && !Paused ? now.AddMinutes(delay) : null;
    }

    public void Pause()
    {
        Paused = true;
        NextRun = null;
    }

    public void Resume(DateTimeOffset now)
    {
        Paused = false;
        Failures = 0;
        // If a run is still in progress, no time is set here and Completed schedules the next one.
        NextRun = Enabled && !Running ? now.AddMinutes(IntervalMinutes) : null;
    }
}

/// <summary>Support-report content. Plain UPPERCASE section labels and CRLF join so the mail
/// renders correctly in the webmail composer (Markdown underscores would italicise otherwise).</summary>
public static class BugReport
{
    public const string SupportAddress = "support@quatevik.example";
    internal static string? FolderOverride { get; set; }
    /// <summary>
    /// A set FolderOverride replaces the default folder under the local root.
    /// </summary>
    public static string Folder => FolderOverride ?? Path.Combine(AppIdentity.LocalRoot, "BugReports");

    /// <summary>Compact single-line title, shortened to 60 characters.</summary>
    public static string Subject(string problem)
    {
        var text = (problem ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        // Line breaks were turned into spaces first. An 80-character problem keeps its first 60
        // characters, trailing spaces trimmed, plus an ellipsis.
        if (text.Length > 60) text = text[..60].TrimEnd() + "…";
        return "Quatevik bug report" + (text.Length > 0 ? ": " + text : "");
    }

    /// <summary>Accounts grouped by protocol; only protocol names, never server addresses or usernames.</summary>
    public static string TechnicalDetails(IEnumerable<AccountSettings> accounts, string module)
    {
        // Accounts are grouped by display name plus a shared marker and sorted by that key, so
        // three accounts with the same key produce one "3 × key" entry.
        var protocols = accounts.GroupBy(a => a.ProtocolDisplayName + (a.IsShared ? " (shared)" : "")).OrderBy(g => g.Key)
                                .Select(g => g.Count() + " × " + g.Key).ToArray();
        return string.Join(Environment.NewLine,
            "Quatevik " + AppIdentity.VersionLabel,
            "Windows: " + System.Runtime.InteropServices.RuntimeInformation.OSDescription + " (" + System.Runtime.InteropServices.RuntimeInformation.OSArchitecture + ")",
            ".NET: " + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
            "Accounts: " + (protocols.Length == 0 ? "none" : string.Join(", ", protocols)),
            "Open view: " + (string.IsNullOrWhiteSpace(module) ? "-" : module),
            "Reported: " + DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm zzz"));
    }

    public static string Body(string problem, string steps, string details)
    {
        // The problem text must be non-null. The steps section appears only when steps are
        // non-blank. Details are added whenever they are non-null, even if empty. The final
        // TrimEnd drops the trailing blank line left when neither optional section is added.
        var lines = new List<string> { "What went wrong:", problem.Trim(), "" };
        if (!string.IsNullOrWhiteSpace(steps))
        {
            lines.Add("What I was doing just before:");
            lines.Add(steps.Trim());
            lines.Add("");
        }
        if (details is not null)
        {
            lines.Add("Technical details:");
            lines.Add(details);
        }
        return string.Join(Environment.NewLine, lines).TrimEnd();
    }
}

public sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    public void ReplaceAll(IEnumerable<T> values)
    {
        // The source is copied before clearing, so a sequence that reads this same collection is
        // fully enumerated first.
        var items = values.ToArray();
        // Blocks replacing the contents from inside a CollectionChanged handler.
        CheckReentrancy();
        // Writing to Items skips the per-item notifications. Listeners get only the Count, indexer
        // and single Reset notifications below.
        Items.Clear();
        foreach (var item in items) Items.Add(item);
        OnPropertyChanged(new PropertyChangedEventArgs("Count"));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}

public sealed record CalendarEntry(GroupwareRow Row, DateTime Start, DateTime End, bool AllDay, bool Recurring = false);
/// <summary>One expanded calendar range plus an unambiguous count of files that could not be read or whose
/// recurrence cannot be expanded safely. A bad file still must not hide valid meetings from other files.</summary>
public sealed record CalendarRange(IReadOnlyList<CalendarEntry> Entries, int Unsupported);
public static class CalendarDisplay
{
    public static CalendarRange Expand(IEnumerable<string> files, DateTime start, DateTime end,
        CancellationToken ct = default)
    {
        // The range must be positive and at most 62 days long. For example, January 1 to March 5
        // spans 63 days and throws.
        if (end <= start || (end - start).TotalDays > 62) throw new ArgumentException("Choose a calendar range of at most 62 days.");
        var entries = new List<CalendarEntry>();
        int unsupported = 0;
        // Duplicate paths are dropped, so a file is neither listed nor counted twice.
        foreach (var file in files.Distinct())
        {
            ct.ThrowIfCancellationRequested();
            // Entries are buffered per file, so a file that fails partway contributes nothing
            // except one to the unsupported count.
            var fileEntries = new List<CalendarEntry>();
            try
            {
                var calendar = Calendar.Load(CalendarTimeZones.Normalize(File.ReadAllText(file))) ?? throw new InvalidDataException("Invalid calendar");
                // Large shared calendars can contain thousands of recurring rows, so expansion is capped and checks for cancellation.
                int occurrences = 0;
                // Evaluation starts two days before the range so that events beginning earlier but
                // still overlapping it are seen.
                foreach (var occurrence in calendar.GetOccurrences<CalendarEvent>(new CalDateTime(start.AddDays(-2).ToUniversalTime(), true),
                    new EvaluationOptions { MaxUnmatchedIncrementsLimit = 1000 }))
                {
                    ct.ThrowIfCancellationRequested();
                    // Exceeding 20000 occurrences makes the whole file count as unsupported.
                    if (++occurrences > 20000) throw new InvalidOperationException("Calendar occurrence limit reached");
                    if (occurrence.Source is not CalendarEvent ev || ev.Status?.Equals("CANCELLED", StringComparison.OrdinalIgnoreCase) == true) continue;
                    var period = occurrence.Period; var startTime = period.StartTime;
                    // The loop stops at the first occurrence that starts two days past the range
                    // end.
                    var itemStart = Local(startTime); if (itemStart >= end.AddDays(2)) break;
                    var allDay = !startTime.HasTime;
                    // Without an end, an all-day item lasts one day and a timed item has zero
                    // length.
                    var itemEnd = period.EffectiveEndTime is { } x ? Local(x) : allDay ? itemStart.AddDays(1) : itemStart;
                    // A zero-length event exactly at range start is kept, because its start is not
                    // before start.
                    if (itemStart >= end || (itemEnd <= start && itemStart < start)) continue;
                    var time = allDay ? itemStart.ToString("yyyy-MM-dd") + " (all day)"
                        : itemStart.ToString("yyyy-MM-dd HH:mm") + " – " + itemEnd.ToString("HH:mm");
                    var row = new GroupwareRow(
                        "Event",
                        ev.Summary ?? "(No subject)",
                        time,
                        "",
                        "",
                        ev.Location ?? "",
                        ev.Description ?? "",
                        file);
                    // Recurring is also true for a single overridden instance that carries a
                    // recurrence identifier.
                    fileEntries.Add(new CalendarEntry(row, itemStart, itemEnd, allDay, ev.RecurrenceRule is not null || ev.RecurrenceIdentifier is not null));
                }
                entries.AddRange(fileEntries);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ex is not OutOfMemoryException) { unsupported++; }
        }
        return new CalendarRange(entries.OrderBy(e => e.Start).ThenBy(e => e.Row.Title).ToArray(), unsupported);

        // Timed values with a zone are converted to local time. Floating times and date-only
        // values keep their raw value.
        static DateTime Local(CalDateTime time) => time.HasTime && !time.IsFloating ? time.AsUtc.ToLocalTime() : time.Value;
    }
    /// <summary>
    /// Counts an entry that overlaps the day or starts on it. An entry running from 23:00 to 01:00
    /// appears on both days, and a zero-length entry appears on its own day.
    /// </summary>
    public static bool OnDay(CalendarEntry item, DateTime day) => item.Start < day.Date.AddDays(1) && (item.End > day.Date || item.Start.Date == day.Date);
    public static DayOfWeek FirstDayOfWeek { get; set; }
    /// <summary>
    /// With Monday as first day and a Sunday input, (0 - 1 + 7) % 7 = 6, so the result is the
    /// Monday six days earlier.
    /// </summary>
    public static DateTime WeekStart(DateTime day) => day.Date.AddDays(-(((day.DayOfWeek - FirstDayOfWeek + 7) % 7)));
}
