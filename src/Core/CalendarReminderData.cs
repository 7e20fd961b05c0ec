using System.Text.RegularExpressions;
using System.Xml;
using Ical.Net;

namespace DesktopMail.Core;

/// <summary>One reminder that has fallen due: an event occurrence with its file and subject.</summary>
public sealed record CalendarReminder(string Key, string File, DateTime Start, string Subject);

/// <summary>What a reminder shows of its event.</summary>
public sealed record ReminderDetails(DateTime Start, DateTime End, bool AllDay, string Location, string Organizer,
    string[] Attendees, string Notes);

/// <summary>Event reminders (VALARM) of the stored calendars.</summary>
public static class CalendarReminderData
{
    /// <summary>
    /// Replaces the event's alarms with one display alarm the given minutes before its start; no
    /// minutes removes them.
    /// </summary>
    public static string Set(string calendar, int? minutes)
    {
        var lines = new List<string>();
        bool alarm = false, added = false;
        foreach (var line in calendar.Split("\r\n"))
        {
            if (line.Equals("BEGIN:VALARM", StringComparison.OrdinalIgnoreCase)) { alarm = true; continue; }
            if (alarm) { if (line.Equals("END:VALARM", StringComparison.OrdinalIgnoreCase)) alarm = false; continue; }
            if (!added && minutes is int m && line.Equals("END:VEVENT", StringComparison.OrdinalIgnoreCase))
            {
                lines.AddRange(["BEGIN:VALARM", "ACTION:DISPLAY", "DESCRIPTION:Reminder", $"TRIGGER:-PT{m}M", "END:VALARM"]);
                added = true;
            }
            lines.Add(line);
        }
        return string.Join("\r\n", lines);
    }

    /// <summary>
    /// Occurrences of the next 30 days (and of the last day) whose reminder time has come and that
    /// have not ended yet.
    /// </summary>
    public static IReadOnlyList<CalendarReminder> Due(MessageStorage storage, DateTime now)
    {
        // The events the calendar shows: synced, Exchange and on this computer (not the recovery
        // copies of saves, which would ring twice).
        var files = new DavService().Read(storage, false).Where(r => r.Kind == "Event").Select(r => r.File!).Distinct();
        var entries = CalendarDisplay.Expand(files, now.AddDays(-1), now.AddDays(30)).Entries;
        var minutes = new Dictionary<string, TimeSpan?>();
        var due = new List<CalendarReminder>();
        foreach (var entry in entries)
        {
            var file = entry.Row.File!;
            if (!minutes.TryGetValue(file, out var before)) minutes[file] = before = Before(file);
            if (before is { } lead && entry.Start - lead <= now && now < (entry.End > entry.Start ? entry.End : entry.Start.AddMinutes(1)))
                due.Add(new(file + "|" + entry.Start.ToString("o"), file, entry.Start, entry.Row.Title));
        }
        return due;
    }

    /// <summary>How long before the start the item's first alarm rings (RFC 5545 TRIGGER duration).</summary>
    static TimeSpan? Before(string file)
    {
        var text = Regex.Replace(File.ReadAllText(file), "\\r?\\n[ \\t]", "");
        var trigger = Regex.Match(text, @"BEGIN:VALARM[\s\S]*?\nTRIGGER(;RELATED=START)?:([-+]?P[0-9WDTHMS]+)", RegexOptions.IgnoreCase);
        if (!trigger.Success) return null;
        var value = trigger.Groups[2].Value.ToUpperInvariant();
        var week = Regex.Match(value, @"^([-+]?)P(\d+)W$");
        var offset = week.Success ? TimeSpan.FromDays(7 * int.Parse(week.Groups[2].Value)) * (week.Groups[1].Value == "-" ? -1 : 1)
            : XmlConvert.ToTimeSpan(value.TrimStart('+'));
        return -offset;
    }

    /// <summary>The event's facts for the reminder; null when the file cannot be read.</summary>
    public static ReminderDetails? Details(string file, DateTime start)
    {
        try
        {
            var calendar = Calendar.Load(CalendarTimeZones.Normalize(File.ReadAllText(file)));
            var item = calendar?.Events.FirstOrDefault();
            if (item?.DtStart is null) return null;
            var allDay = !item.DtStart.HasTime;
            var length = item.DtEnd is { } end ? end.Value - item.DtStart.Value : allDay ? TimeSpan.FromDays(1) : TimeSpan.Zero;
            static string Person(string? name, Uri? address) =>
                !string.IsNullOrWhiteSpace(name) ? name : address?.OriginalString.Replace("mailto:", "", StringComparison.OrdinalIgnoreCase) ?? "";
            return new(start, start + length, allDay, item.Location ?? "",
                item.Organizer is { } organizer ? Person(organizer.CommonName, organizer.Value) : "",
                item.Attendees.Select(a => Person(a.CommonName, a.Value)).Where(a => a.Length > 0).ToArray(),
                item.Description ?? "");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or ArgumentException or InvalidOperationException or System.Runtime.Serialization.SerializationException)
        { return null; }
    }

    /// <summary>"Mon 03 Mar, 09:00 – 10:00", or the day(s) of an all-day event.</summary>
    public static string When(ReminderDetails details) => details.AllDay
        ? details.Start.ToString("ddd dd MMM yyyy") + (details.End.Date > details.Start.Date.AddDays(1) ? " – " + details.End.AddDays(-1).ToString("ddd dd MMM yyyy") : "") + " (all day)"
        : details.Start.ToString("ddd dd MMM, HH:mm") + (details.End > details.Start ? " – " + details.End.ToString(details.End.Date == details.Start.Date ? "HH:mm" : "ddd dd MMM, HH:mm") : "");
}
