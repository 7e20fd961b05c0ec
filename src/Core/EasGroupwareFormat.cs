/*
 * Converts EAS item XML, whose children are named PageNTagM, into vCard 3.0 text for contacts and
 * iCalendar text for tasks and events. Contact and Calendar are the entry points. Each collects
 * property lines in a list and hands the list to MeetingMail.Fold. For events, CalendarZone first
 * decodes the base64 timezone blob into a TimeZoneInfo for converting times and into VTIMEZONE
 * lines. Event then writes the master VEVENT and one VEVENT per changed occurrence, all through an
 * EventData passed by ref so they share the zone, UID and output list.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Xml.Linq;
using MimeKit;

namespace DesktopMail.Core;

public static class EasGroupwareFormat
{
    /// <summary>
    /// Returns an empty string when the element is absent, so callers test Length instead of
    /// checking for null.
    /// </summary>
    public static string Value(XElement item, int page, int tag) =>
        item.Element($"Page{page}Tag{tag}")?.Value ?? "";

    private static string Esc(string value) => GroupwareEditor.Escape(value);
    /// <summary>
    /// Reads text nested one level down, under Page17Tag10; either element missing gives an empty
    /// string.
    /// </summary>
    private static string Notes(XElement item) =>
        item.Element("Page17Tag10")?.Element("Page17Tag11")?.Value ?? "";
    /// <summary>
    /// A value without an offset is read as UTC, so "2024-03-01T10:00:00" becomes
    /// "20240301T100000Z"; unparsable text makes DateTimeOffset.Parse throw.
    /// </summary>
    private static string Utc(string value) =>
        DateTimeOffset.Parse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal).UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

    public static string Contact(XElement item)
    {
        // If tag 30 is empty, the display name is built from tags 31, 42 and 41 joined by single
        // spaces, with empty parts skipped.
        string full = Value(item, 1, 30);
        if (full.Length == 0)
            full = string.Join(" ", new[]
            {
                Value(item, 1, 31), Value(item, 1, 42), Value(item, 1, 41)
            }.Where(s => s.Length > 0));

        // The N value always has five semicolon-separated components in the order of tags 41, 31,
        // 42, 54, 53, even when some of them are empty.
        var lines = new List<string>
        {
            "BEGIN:VCARD", "VERSION:3.0", "UID:" + Esc(item.Attribute("Id")!.Value),
            "FN:" + Esc(full),
            "N:" + string.Join(";", new[] { 41, 31, 42, 54, 53 }.Select(t => Esc(Value(item, 1, t)))),
            "ORG:" + Esc(Value(item, 1, 25)),
            "TITLE:" + Esc(Value(item, 1, 40)),
            "NOTE:" + Esc(Notes(item)),
            "URL:" + Esc(Value(item, 1, 55))
        };
        foreach (int tag in new[] { 27, 28, 29 })
        {
            string email = Value(item, 1, tag);
            // Text that parses as a mailbox is reduced to its bare address; anything else is kept
            // as it stands if non-empty.
            if (MailboxAddress.TryParse(email, out var mailbox))
                email = mailbox.Address;
            if (email.Length > 0)
                lines.Add("EMAIL:" + Esc(email));
        }
        foreach (var phone in new[]
        {
            (43, "CELL"), (19, "WORK"), (39, "HOME"), (12, "WORK"), (32, "HOME"),
            (18, "WORK,FAX"), (38, "HOME,FAX"), (50, "PAGER")
        })
        {
            string value = Value(item, 1, phone.Item1);
            if (value?.Length > 0)
                lines.Add($"TEL;TYPE={phone.Item2}:{Esc(value)}");
        }
        // Each tuple lists five tags, the address kind, and the first two tags decide whether the
        // address is written at all.
        foreach (var address in new[] { (17, 13, 16, 15, 14, "WORK"), (37, 33, 36, 35, 34, "HOME"), (49, 45, 48, 47, 46, "OTHER") })
        {
            if (Value(item, 1, address.Item1).Length > 0 || Value(item, 1, address.Item2).Length > 0)
                lines.Add($"ADR;TYPE={address.Item6}:;;" + string.Join(";",
                    new[] { address.Item1, address.Item2, address.Item3, address.Item4, address.Item5 }
                    .Select(t => Esc(Value(item, 1, t)))));
        }
        if (DateTimeOffset.TryParse(Value(item, 1, 8), out var birthday))
            lines.Add("BDAY:" + birthday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        lines.Add("END:VCARD");
        return MeetingMail.Fold(lines);
    }

    public sealed record Zone(TimeZoneInfo Info, string Id, string[] Lines);
    /// <summary>
    /// Holds the decoded blob and the VTIMEZONE lines so that Word, Transition and Rule can read
    /// and append through one by-ref value.
    /// </summary>
    private struct ZoneData { public byte[] data; public List<string> lines; }
    private struct Weekdays { public string[] weekdays; }
    /// <summary>
    /// Carries the zone, the shared UID and the output list across the master and exception Event
    /// calls.
    /// </summary>
    private struct EventData { public Zone zone; public List<string> lines; public string uid; }

    public static Zone CalendarZone(string encoded)
    {
        // No timezone data means times are treated as UTC and no VTIMEZONE block is emitted.
        if (encoded.Length == 0)
            return new(TimeZoneInfo.Utc, "UTC", Array.Empty<string>());
        var a = new ZoneData { data = Convert.FromBase64String(encoded) };
        if (a.data.Length != 172)
            throw new InvalidDataException("Unsupported EAS calendar timezone.");
        int bias = BitConverter.ToInt32(a.data, 0);
        int standardBias = BitConverter.ToInt32(a.data, 84);
        int daylightBias = BitConverter.ToInt32(a.data, 168);
        // Offsets are the negated sum of the base bias and the part bias. For example, bias -60
        // with standard bias 0 and daylight bias -60 gives standard 60 and daylight 120 minutes.
        int standard = -(bias + standardBias), daylight = -(bias + daylightBias);
        // 840 minutes is a 14-hour limit in either direction.
        if (Math.Abs(standard) > 840 || Math.Abs(daylight) > 840)
            throw new InvalidDataException("Invalid EAS timezone offset.");
        // The TZID comes from the first 16 hex digits of the blob's SHA-256, so identical blobs
        // always get the same zone name.
        string name = "EAS-" + Convert.ToHexString(SHA256.HashData(a.data))[..16];
        a.lines = new() { "BEGIN:VTIMEZONE", "TZID:" + name };
        TimeZoneInfo zone;
        // A zero month word in both transition blocks means there is no daylight saving, so a
        // fixed-offset zone with one STANDARD part is used.
        if (Word(68, 1, ref a) == 0 && Word(152, 1, ref a) == 0)
        {
            zone = TimeZoneInfo.CreateCustomTimeZone(name, TimeSpan.FromMinutes(standard), name, name);
            a.lines.AddRange(new[] { "BEGIN:STANDARD", "DTSTART:19700101T000000",
                "TZOFFSETFROM:" + Offset(standard), "TZOFFSETTO:" + Offset(standard), "END:STANDARD" });
        }
        else
        {
            // The block at 152 gives the switch into daylight time and the block at 68 the switch
            // back.
            var savingStart = Transition(152, ref a);
            var savingEnd = Transition(68, ref a);
            var rule = TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(new(1900, 1, 1),
                new(9999, 12, 31), TimeSpan.FromMinutes(daylight - standard), savingStart, savingEnd);
            zone = TimeZoneInfo.CreateCustomTimeZone(name, TimeSpan.FromMinutes(standard),
                name, name, name, new[] { rule });
            var weekdays = new Weekdays { weekdays = new[] { "SU", "MO", "TU", "WE", "TH", "FR", "SA" } };
            Rule("DAYLIGHT", savingStart, standard, daylight, ref a, ref weekdays);
            Rule("STANDARD", savingEnd, daylight, standard, ref a, ref weekdays);
        }
        a.lines.Add("END:VTIMEZONE");
        return new(zone, name, a.lines.ToArray());
    }

    /// <summary>
    /// Type 0 maps to DAILY, 1 to WEEKLY, 2 or 3 to MONTHLY and 5 or 6 to YEARLY. Types 3 and 6
    /// also take a week position; any other type throws.
    /// </summary>
    public static string Recurrence(XElement recurrence)
    {
        string V(int tag) => Value(recurrence, 4, tag);
        var type = int.Parse(V(28), CultureInfo.InvariantCulture);
        string freq = type switch
        {
            0 => "DAILY",
            1 => "WEEKLY",
            2 or 3 => "MONTHLY",
            5 or 6 => "YEARLY",
            _ => throw new InvalidDataException("Unsupported EAS recurrence type.")
        };
        var parts = new List<string> { "FREQ=" + freq };
        // Empty or "0" values are skipped, and the others are re-parsed as integers, so
        // non-numeric text throws.
        foreach (var tag in new[] { (31, "INTERVAL"), (30, "COUNT"), (33, "BYMONTHDAY"), (35, "BYMONTH") })
            if (V(tag.Item1).Length > 0 && V(tag.Item1) != "0")
                parts.Add(tag.Item2 + "=" + int.Parse(V(tag.Item1), CultureInfo.InvariantCulture));
        if (V(29).Length > 0) parts.Add("UNTIL=" + Utc(V(29)));
        int mask = 0;
        // Bit n of the mask selects days[n]; mask 34 (bits 1 and 5) gives BYDAY=MO,FR.
        if (int.TryParse(V(32), out mask) && mask > 0)
        {
            var days = new[] { "SU", "MO", "TU", "WE", "TH", "FR", "SA" };
            parts.Add("BYDAY=" + string.Join(",", Enumerable.Range(0, 7)
                .Where(n => (mask & (1 << n)) != 0).Select(n => days[n])));
        }
        if ((type == 3 || type == 6) && int.TryParse(V(34), out int position))
            parts.Add("BYSETPOS=" + (position == 5 ? -1 : position));
        return string.Join(";", parts);
    }

    public static string Calendar(XElement item, bool task)
    {
        if (task)
        {
            var todo = new List<string>
            {
                "BEGIN:VCALENDAR", "VERSION:2.0", "BEGIN:VTODO",
                "UID:" + Esc(item.Attribute("Id")!.Value),
                "SUMMARY:" + Esc(Value(item, 9, 32)),
                "DESCRIPTION:" + Esc(Notes(item)),
                "STATUS:" + (Value(item, 9, 10) == "1" ? "COMPLETED" : "NEEDS-ACTION")
            };
            // Each date is written in UTC through Utc, and only when its element has text.
            if (Value(item, 9, 13).Length > 0) todo.Add("DUE:" + Utc(Value(item, 9, 13)));
            if (Value(item, 9, 31).Length > 0) todo.Add("DTSTART:" + Utc(Value(item, 9, 31)));
            if (Value(item, 9, 11).Length > 0) todo.Add("COMPLETED:" + Utc(Value(item, 9, 11)));
            // Only the presence of Page9Tag15 matters, not its content.
            if (item.Element("Page9Tag15") != null) todo.Add("X-DESKTOPMAIL-EAS-READONLY:1");
            todo.AddRange(new[] { "END:VTODO", "END:VCALENDAR" });
            return MeetingMail.Fold(todo);
        }

        var a = new EventData();
        a.zone = CalendarZone(Value(item, 4, 5));
        // Tag 40 supplies the UID when present; otherwise the item's Id attribute is used. Every
        // VEVENT in this calendar shares that UID.
        a.uid = Value(item, 4, 40);
        if (a.uid.Length == 0)
            a.uid = item.Attribute("Id")!.Value;
        a.lines = new List<string>
        {
            "BEGIN:VCALENDAR", "VERSION:2.0", "PRODID:-//DesktopMail//EAS//EN"
        };
        a.lines.AddRange(a.zone.Lines);
        Event(item, null, ref a);
        // Exceptions whose tag 21 is "1" are excluded here and become EXDATE lines on the master
        // in Event.
        var exceptions = item.Element("Page4Tag20")?.Elements("Page4Tag19")
            .Where(e => Value(e, 4, 21) != "1") ?? Array.Empty<XElement>();
        foreach (var exception in exceptions)
        {
            // Each changed occurrence starts from a copy of the master with its recurrence rule
            // and exception list removed. Every child of the exception then replaces the master
            // children of the same name.
            var copy = new XElement(item);
            copy.Element("Page4Tag27")?.Remove();
            copy.Element("Page4Tag20")?.Remove();
            foreach (var element in exception.Elements())
            {
                copy.Elements(element.Name).Remove();
                copy.Add(new XElement(element));
            }
            Event(copy, Value(exception, 4, 22), ref a);
        }
        a.lines.Add("END:VCALENDAR");
        return MeetingMail.Fold(a.lines);
    }

    /// <summary>
    /// Reads the 16-bit value at word index `index` of the block starting at `offset`.
    /// </summary>
    private static short Word(int offset, int index, ref ZoneData a) =>
        BitConverter.ToInt16(a.data, offset + index * 2);

    internal static string Offset(int minutes)
    {
        string s = minutes < 0 ? "-" : "+";
        minutes = Math.Abs(minutes);
        // Formats minutes as a sign plus hhmm; -330 becomes "-0530" and 0 becomes "+0000".
        return s + (minutes / 60).ToString("00") + (minutes % 60).ToString("00");
    }

    private static TimeZoneInfo.TransitionTime Transition(int offset, ref ZoneData a)
    {
        // Word 0 must be zero, because only floating rules are built. Words 1, 3 and 2 give month,
        // week and weekday, and words 4 to 6 give hour, minute and second. Out-of-range values
        // make the TimeZoneInfo factories throw.
        if (Word(offset, 0, ref a) != 0)
            throw new InvalidDataException("Absolute EAS timezone transition not supported.");
        var time = new DateTime(1, 1, 1, Word(offset, 4, ref a), Word(offset, 5, ref a),
            Word(offset, 6, ref a));
        return TimeZoneInfo.TransitionTime.CreateFloatingDateRule(time,
            Word(offset, 1, ref a), Word(offset, 3, ref a), (DayOfWeek)Word(offset, 2, ref a));
    }

    private static void Rule(string kind, TimeZoneInfo.TransitionTime transition,
        int from, int to, ref ZoneData a, ref Weekdays b)
    {
        // The rule's first occurrence in 1970 becomes DTSTART. For March, week 2, Sunday:
        // 1970-03-01 is a Sunday, so day = 1 + 0 + 7 = 8.
        var first = new DateTime(1970, transition.Month, 1);
        int day = 1 + ((int)transition.DayOfWeek - (int)first.DayOfWeek + 7) % 7 + (transition.Week - 1) * 7;
        // Week 5 means the last occurrence. For October, week 5, Sunday: Oct 1 1970 is a Thursday,
        // so day = 1 + 3 + 28 = 32, which exceeds 31 and drops to 25.
        if (day > DateTime.DaysInMonth(1970, transition.Month)) day -= 7;
        string start = new DateTime(1970, transition.Month, day).Add(transition.TimeOfDay.TimeOfDay)
            .ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
        a.lines.AddRange(new[]
        {
            "BEGIN:" + kind, "DTSTART:" + start, "TZOFFSETFROM:" + Offset(from),
            "TZOFFSETTO:" + Offset(to),
            $"RRULE:FREQ=YEARLY;BYMONTH={transition.Month};BYDAY={(transition.Week == 5 ? -1 : transition.Week)}" +
                b.weekdays[(int)transition.DayOfWeek],
            "END:" + kind
        });
    }

    private static string When(string key, string value, bool all, ref EventData a)
    {
        // Input without an offset is taken as UTC and then shown in the event's zone. For all-day
        // events only the local date is kept.
        var date = TimeZoneInfo.ConvertTime(DateTimeOffset.Parse(value,
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal), a.zone.Info);
        if (!all)
            return key + ";TZID=" + a.zone.Id + ":" + date.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
        return key + ";VALUE=DATE:" + date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
    }

    private static void Event(XElement data, string recurrenceId, ref EventData a)
    {
        bool all = Value(data, 4, 6) == "1";
        a.lines.AddRange(new[]
        {
            "BEGIN:VEVENT", "UID:" + Esc(a.uid),
            "SUMMARY:" + Esc(Value(data, 4, 38)), "LOCATION:" + Esc(Value(data, 4, 23)),
            "DESCRIPTION:" + Esc(Notes(data)), When("DTSTART", Value(data, 4, 39), all, ref a),
            When("DTEND", Value(data, 4, 18), all, ref a)
        });
        // A non-null recurrenceId marks an exception VEVENT; only the master (null) gets the RRULE
        // and EXDATE lines.
        if (recurrenceId != null) a.lines.Add(When("RECURRENCE-ID", recurrenceId, all, ref a));
        if (recurrenceId == null) if (data.Element("Page4Tag27") is { } rule)
            a.lines.Add("RRULE:" + Recurrence(rule));
        if (Value(data, 4, 25).Length > 0)
            a.lines.Add("ORGANIZER:mailto:" + Value(data, 4, 25).Replace("\r", "").Replace("\n", ""));
        // Attendees whose address does not parse as a mailbox are dropped. Status "2", "3" and "4"
        // map to participation states, and anything else becomes NEEDS-ACTION.
        foreach (var attendee in data.Element("Page4Tag7")?.Elements("Page4Tag8") ?? Array.Empty<XElement>())
            if (MailboxAddress.TryParse(Value(attendee, 4, 9), out var mailbox))
            {
                string status = Value(attendee, 4, 41) switch
                {
                    "2" => "TENTATIVE", "3" => "ACCEPTED", "4" => "DECLINED", _ => "NEEDS-ACTION"
                };
                a.lines.Add("ATTENDEE;PARTSTAT=" + status + ":mailto:" + mailbox.Address);
            }
        // Each deleted occurrence's start, from tag 22, is written as EXDATE in the same form as
        // DTSTART.
        if (recurrenceId == null) foreach (var removed in data.Element("Page4Tag20")?.Elements("Page4Tag19")
            .Where(e => Value(e, 4, 21) == "1") ?? Array.Empty<XElement>())
            a.lines.Add(When("EXDATE", Value(removed, 4, 22), all, ref a));
        a.lines.Add("END:VEVENT");
    }
}
