/*
 * GroupwareEditor turns a single vCard, VEVENT or VTODO into a GroupwareEdit and writes edits
 * back. It replaces only the edited properties in the original text and keeps every other line as
 * it was. GroupwareParser lists the cards, events and tasks in a body as display rows. Read and
 * Write call ValidateEditable before any change; the one exception is a contact edit with Contact
 * set, which is handed to ContactVCard. Events pass through CalendarSeries.EditorDocument, and a
 * recurring series keeps its DTSTART/DTEND and gets its exceptions back from the unaltered body.
 * Input is unfolded with Lines, and output is folded again at 75 UTF-8 bytes.
 */
using System.Text.RegularExpressions;

namespace DesktopMail.Core;

/// <summary>Lossless-preferring edit model for contact/calendar bodies. Preserves unknown properties.</summary>
public static class GroupwareEditor
{
    /// <summary>
    /// Removes each line break followed by a space or tab, which joins folded lines; then drops
    /// leftover CRs and splits on LF. For example "NOTE:ab\r\n cd" becomes "NOTE:abcd". A body
    /// ending in a newline yields a trailing empty element.
    /// </summary>
    public static string[] Lines(string raw) => Regex.Replace(raw, "\r?\n[ \t]", "").Replace("\r","").Split('\n');
    /// <summary>
    /// Upper-cased property name: the text before the first colon, then before the first semicolon,
    /// then after the last dot. So "item1.EMAIL;TYPE=work:x" gives "EMAIL", and "BEGIN:VEVENT"
    /// gives "BEGIN".
    /// </summary>
    static string Key(string line) => line.Split(':',2)[0].Split(';',2)[0].Split('.')[^1].ToUpperInvariant();
    /// <summary>
    /// Everything after the first colon outside a quoted parameter, so colons inside the value are
    /// kept. A line with no colon yields "".
    /// </summary>
    static string Value(string line) => line.Contains(':') ? MeetingMail.Value(line) : "";
    /// <summary>
    /// Backslashes are doubled first so that the backslashes added afterwards are not doubled
    /// again. All line-break forms become a literal \n, and semicolons and commas are escaped; for
    /// example a;b plus CRLF plus c becomes a\;b\nc.
    /// </summary>
    public static string Escape(string value) => value.Replace("\\","\\\\").Replace("\r\n","\n").Replace("\r","\n").Replace("\n","\\n").Replace(";","\\;").Replace(",","\\,");
    /// <summary>
    /// A single regex pass, so an escaped backslash followed by n yields a backslash and "n", not a
    /// newline. \N also counts as a newline. Other backslash sequences, such as \:, are left as
    /// they are.
    /// </summary>
    public static string Unescape(string value) => Regex.Replace(value, @"\\([nN,;\\])", m => m.Groups[1].Value.ToLowerInvariant() == "n" ? "\n" : m.Groups[1].Value);

    /// <summary>
    /// Throws InvalidOperationException when the body cannot be edited here; it returns nothing
    /// otherwise.
    /// </summary>
    public static void ValidateEditable(string raw, bool contact, bool task = false, bool allowMeetings = false)
    {
        // Events are checked on the same CalendarSeries editor document that Read parses.
        if (!contact && !task) raw = CalendarSeries.EditorDocument(raw, allowMeetings);
        var all = Lines(raw);
        var kind = contact ? "VCARD" : task ? "VTODO" : "VEVENT";
        // Needs exactly one BEGIN and one END line of the kind, compared as whole lines ignoring
        // case.
        if (all.Count(l => l.Equals("BEGIN:" + kind, StringComparison.OrdinalIgnoreCase)) != 1 ||
            all.Count(l => l.Equals("END:" + kind, StringComparison.OrdinalIgnoreCase)) != 1)
            throw new InvalidOperationException("Only a single contact or appointment can be edited here.");
        // Any VERSION line other than 3.0 or 4.0 is rejected. A card with no VERSION line passes
        // this check.
        if (contact && all.Any(l => Key(l) == "VERSION" && Value(l) is not ("3.0" or "4.0")))
            throw new InvalidOperationException("This legacy vCard is view/export only. Editing supports vCard 3.0 and 4.0.");
        // Matches the substring anywhere in a line, including in a value.
        if (all.Any(l => l.Contains("ENCODING=QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Encoded legacy fields are view/export only.");
        // Because && binds tighter than ||, each clause stands alone. RECURRENCE-ID is always
        // refused. ATTENDEE, and METHOD other than PUBLISH, are refused unless allowMeetings is
        // set. A component of the other calendar kind is refused; this check is case-sensitive.
        if (!contact && all.Any(l => Key(l) == "RECURRENCE-ID" || !allowMeetings && Key(l) == "ATTENDEE" ||
                !allowMeetings && Key(l) == "METHOD" && !Value(l).Equals("PUBLISH", StringComparison.OrdinalIgnoreCase) ||
                !task && l == "BEGIN:VTODO" || task && l == "BEGIN:VEVENT"))
            throw new InvalidOperationException("Meeting invitations and individual recurrence exceptions require server editing. Personal series details can be edited here.");
    }

    /// <summary>
    /// Runs validation, then collects only the property lines directly inside the first component
    /// of the kind. Lines before that component and properties of nested components such as alarms
    /// are skipped.
    /// </summary>
    public static GroupwareEdit Read(string raw, bool contact, bool task = false, bool allowMeetings = false)
    {
        ValidateEditable(raw, contact, task, allowMeetings);
        if (!contact && !task) raw = CalendarSeries.EditorDocument(raw, allowMeetings);
        var all = Lines(raw);
        var kind = contact ? "VCARD" : task ? "VTODO" : "VEVENT";
        int depth = 0; List<string> fields = new();
        foreach (var line in all)
        {
            // A BEGIN line of the kind sets depth to 1, and any other BEGIN or END moves it up or
            // down. The loop stops when the component's own END brings depth back to 0.
            if (line.Equals("BEGIN:" + kind, StringComparison.OrdinalIgnoreCase)) depth = 1;
            else if (depth == 0) continue;
            else if (Key(line) == "BEGIN") depth++;
            else if (Key(line) == "END") { if (--depth == 0) break; }
            else if (depth == 1) fields.Add(line);
        }
        // Takes the first field with the key and unescapes it; a missing key gives "".
        string Get(string key) => Unescape(Value(fields.FirstOrDefault(l => Key(l) == key) ?? ""));
        // Tasks use DUE in the place where events use DTSTART.
        var start = fields.FirstOrDefault(l => Key(l) == (task ? "DUE" : "DTSTART")) ?? "";
        var end = fields.FirstOrDefault(l => Key(l) == "DTEND") ?? "";
        // All-day only when the value is exactly the 8-character yyyyMMdd form; an empty start is
        // not all-day.
        bool allDay = Value(start).Length == 8;
        // Contacts, and tasks without DUE, get today at 09:00. An event without DTSTART reaches
        // ParseDate with "" and throws.
        var parsedStart = !contact && (!task || start.Length > 0) ? ParseDate(start) : DateTime.Today.AddHours(9);
        // Without DTEND, an all-day event ends one day after its start and a timed one ends at its
        // start; a contact gets start plus one hour.
        var parsedEnd = contact ? parsedStart.AddHours(1) : end.Length > 0 ? ParseDate(end) : parsedStart.AddDays(allDay ? 1 : 0);
        if (!contact && !task)
        {
            // DURATION overrides DTEND. XmlConvert parses xs:duration, which has no week unit, so
            // a value such as P2W is matched separately and gives 14 days.
            var duration = fields.FirstOrDefault(l => Key(l) == "DURATION");
            if (duration != null)
            {
                var value = Value(duration);
                var weeks = Regex.Match(value, @"^P(\d+)W$");
                var span = weeks.Success ? TimeSpan.FromDays(int.Parse(weeks.Groups[1].Value) * 7) : System.Xml.XmlConvert.ToTimeSpan(value);
                if (span < TimeSpan.Zero) throw new InvalidOperationException("Negative appointment duration is unsupported.");
                parsedEnd = parsedStart.Add(span);
            }
        }
        // EMAIL and TEL are read for every kind. Completed needs STATUS to be exactly "COMPLETED",
        // and a missing or non-numeric PRIORITY gives 0. ShowAs is filled only for events.
        return new GroupwareEdit(Get(contact ? "FN" : "SUMMARY"), Get("EMAIL"), Get("TEL"), Get(contact ? "ORG" : "LOCATION"),
            Get(contact ? "NOTE" : "DESCRIPTION"), parsedStart, parsedEnd, allDay,
            Get("STATUS") == "COMPLETED", int.TryParse(Get("PRIORITY"), out var priority) ? priority : 0,
            ShowAs: contact || task ? null : DesktopMail.Core.ShowAsStatus.FromIcs(Get("X-MICROSOFT-CDO-BUSYSTATUS"), Get("TRANSP")));
    }

    /// <summary>
    /// Returns a local wall time. A date-only value gives midnight with Unspecified kind. A
    /// trailing Z is read as UTC and converted to local time; otherwise TZID decides, and without
    /// it the time is returned unchanged as floating time.
    /// </summary>
    public static DateTime ParseDate(string line)
    {
        var text = Value(line);
        if (DateTime.TryParseExact(text, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day)) return day;
        var utc = text.EndsWith('Z');
        if (!DateTime.TryParseExact(text.TrimEnd('Z'), "yyyyMMdd'T'HHmmss", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var value)) throw new InvalidOperationException("Unsupported calendar date: " + text);
        if (utc) return DateTime.SpecifyKind(value, DateTimeKind.Utc).ToLocalTime();
        // line[..^(text.Length + 1)] is the name-and-parameters part before the value's colon.
        // TZID is looked for only there, with or without quotes.
        var tz = Regex.Match(line[..^(text.Length + 1)], "TZID=\"?([^;\"]+)", RegexOptions.IgnoreCase);
        if (tz.Success)
        {
            var source = CalendarTimeZones.Find(tz.Groups[1].Value, null) ?? throw new InvalidOperationException("Unknown calendar time zone: " + tz.Groups[1].Value);
            // A wall time in a gap or an overlap has no single instant, so it is refused rather
            // than guessed.
            if (source.IsInvalidTime(value) || source.IsAmbiguousTime(value))
                throw new InvalidOperationException("This appointment falls in a daylight-saving transition; edit it in the server.");
            return TimeZoneInfo.ConvertTime(value, source, TimeZoneInfo.Local);
        }
        return value;
    }

    /// <summary>
    /// Returns the new body text; original is null for a new item.
    /// </summary>
    public static string Write(string? original, bool contact, GroupwareEdit edit, bool task = false, bool allowMeetings = false)
    {
        if (contact && edit.Contact is not null) return ContactVCard.Write(original, edit.Contact);
        if (string.IsNullOrWhiteSpace(edit.Title)) throw new ArgumentException(contact ? "Enter a contact name." : "Enter a subject.");
        if (edit.Email.Length > 0 && !MimeKit.MailboxAddress.TryParse(edit.Email, out _)) throw new ArgumentException("Enter a valid email address.");
        // A contact keeps only the address part, so any display name typed with the address is
        // dropped.
        if (contact && edit.Email.Length > 0) edit = edit with { Email = MimeKit.MailboxAddress.Parse(edit.Email).Address };
        // A series is exempt because its DTSTART/DTEND are never rewritten below.
        if (!contact && !task && edit.End <= edit.Start &&
            (original is null || !CalendarSeries.IsSeries(original))) throw new ArgumentException("End must be after start. For all-day events, end is the following day.");
        // Timed values are converted with ToUniversalTime, which needs a local time that occurs
        // exactly once. Tasks check only Start.
        if (!contact && !edit.AllDay && (TimeZoneInfo.Local.IsInvalidTime(edit.Start) || TimeZoneInfo.Local.IsAmbiguousTime(edit.Start) ||
            !task && (TimeZoneInfo.Local.IsInvalidTime(edit.End) || TimeZoneInfo.Local.IsAmbiguousTime(edit.End))))
            throw new ArgumentException("Choose an unambiguous local time outside a daylight-saving transition.");
        var kind = contact ? "VCARD" : task ? "VTODO" : "VEVENT";
        // A new item starts from a skeleton with a fresh UID; vCards get VERSION 3.0 so that
        // validation passes.
        if (original is null)
            original = contact ? $"BEGIN:VCARD\r\nVERSION:3.0\r\nUID:{Guid.NewGuid()}\r\nEND:VCARD\r\n" :
                $"BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//DesktopMail//EN\r\nBEGIN:{kind}\r\nUID:{Guid.NewGuid()}\r\nEND:{kind}\r\nEND:VCALENDAR\r\n";
        ValidateEditable(original, contact, task, allowMeetings);
        // Keeps the unaltered body for RestoreExceptions, because original may be replaced by the
        // editor document.
        var networkBody = original;
        var recurringSeries = !contact && !task && CalendarSeries.IsSeries(original);
        if (recurringSeries) original = CalendarSeries.EditorDocument(original, allowMeetings);
        // Maps each property name to its new value. Each key either replaces its first direct
        // property line or is appended before the component's END.
        var replacements = new Dictionary<string, string>
        {
            [contact ? "FN" : "SUMMARY"] = Escape(edit.Title), [contact ? "ORG" : "LOCATION"] = Escape(edit.Location),
            [contact ? "NOTE" : "DESCRIPTION"] = Escape(edit.Notes)
        };
        if (contact)
        {
            replacements["EMAIL"] = Escape(edit.Email);
            replacements["TEL"] = Escape(edit.Phone);
            var existingName = Unescape(Lines(original).Where(l => Key(l) == "FN").Select(Value).FirstOrDefault() ?? "");
            // N is written when it is missing or when FN changed. The title goes in the second,
            // given-name field, so a title T gives ";T;;;".
            if (!Lines(original).Any(l => Key(l) == "N") || existingName != edit.Title)
                replacements["N"] = ";" + Escape(edit.Title) + ";;;";
        }
        else
        {
            // Timed values are written in UTC with Z; for example 09:00 local at UTC+2 becomes
            // T070000Z. Format uses the bare key for calendar items, so an existing TZID is not
            // kept.
            replacements[task ? "DUE" : "DTSTART"] = edit.AllDay
                ? edit.Start.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) : edit.Start.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture);
            if (!task) replacements["DTEND"] = edit.AllDay
                ? edit.End.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) : edit.End.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture);
            if (task)
            {
                replacements["STATUS"] = edit.Completed ? "COMPLETED" : "NEEDS-ACTION";
                // Any old COMPLETED line is dropped in the loop below, so a task that is no longer
                // complete loses it and a completed one gets the current time.
                if (edit.Completed) replacements["COMPLETED"] = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture);
                replacements["PERCENT-COMPLETE"] = edit.Completed ? "100" : "0";
                // For example, 12 becomes 9 and -1 becomes 0.
                replacements["PRIORITY"] = Math.Clamp(edit.Priority, 0, 9).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            if (!task && edit.ShowAs is not null)
            {
                replacements["X-MICROSOFT-CDO-BUSYSTATUS"] = ShowAsStatus.ToIcs(edit.ShowAs);
                replacements["TRANSP"] = edit.ShowAs == "Free" ? "TRANSPARENT" : "OPAQUE";
            }
            replacements["DTSTAMP"] = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture);
            replacements["LAST-MODIFIED"] = replacements["DTSTAMP"];
            // Takes the first SEQUENCE line anywhere in the document; if it is missing or not a
            // number it counts as 0, so the new value is 1.
            int.TryParse(Lines(original).Where(l => Key(l) == "SEQUENCE").Select(Value).FirstOrDefault(), out var sequence);
            replacements["SEQUENCE"] = (sequence + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        var rebuilt = new List<string>();
        var changed = new HashSet<string>();
        int nested = 0;
        // A series keeps its own start and end lines; only the other properties change.
        if (recurringSeries) { replacements.Remove("DTSTART"); replacements.Remove("DTEND"); }
        // Blank lines are dropped, which also removes the empty element after the last newline.
        foreach (var line in Lines(original).Where(l => l.Length > 0))
        {
            if (line.Equals("BEGIN:" + kind, StringComparison.OrdinalIgnoreCase)) { nested = 1; rebuilt.Add(line); continue; }
            var key = Key(line);
            // DTEND is always written for a single event, so an old DURATION would conflict with
            // it.
            if (!contact && !task && !recurringSeries && nested == 1 && key == "DURATION") continue;
            if (task && nested == 1 && key == "COMPLETED") continue;
            // At the component's own END, keys not yet replaced are inserted before the END line
            // so they stay inside the component.
            if (nested > 0 && key == "END")
            {
                if (nested == 1)
                    foreach (var missing in replacements.Keys.Where(k => !changed.Contains(k))) rebuilt.Add(Format(missing));
                nested--;
            }
            // changed.Add succeeds only once per key, so only the first occurrence is replaced and
            // later duplicates are kept as they are.
            if (nested == 1 && replacements.ContainsKey(key) && changed.Add(key)) rebuilt.Add(Format(key, line));
            else rebuilt.Add(line);
            // A nested BEGIN such as an alarm raises the level, which keeps its properties from
            // being replaced.
            if (nested > 0 && key == "BEGIN") nested++;
        }
        var sb = new System.Text.StringBuilder();
        foreach (var line in rebuilt)
        { int length = 0; foreach (var rune in line.EnumerateRunes()) { if (length + rune.Utf8SequenceLength > 75) { sb.Append("\r\n "); length = 1; } sb.Append(rune); length += rune.Utf8SequenceLength; } sb.Append("\r\n"); }
        // Reminder data is written only for events, and only when UpdateReminder is set.
        var body = !contact && !task && edit.UpdateReminder ? CalendarReminderData.Set(sb.ToString(), edit.ReminderMinutes) : sb.ToString();
        if (!recurringSeries) return body;
        // Puts the series exceptions from the unaltered body back around the edited master.
        return CalendarSeries.RestoreExceptions(networkBody, body, allowMeetings);
        string Format(string key, string? existing = null)
        {
            // Contacts keep the existing name and parameters up to the first colon, while calendar
            // items use the bare key.
            var parts = existing is null || !contact ? key : existing[..existing.IndexOf(':')];
            // The value written is plain text, so a VALUE=uri parameter would no longer match it.
            if (contact && key is "TEL" or "EMAIL" && parts.Contains("VALUE=uri", StringComparison.OrdinalIgnoreCase))
                parts = Regex.Replace(parts, "VALUE=uri", "VALUE=text", RegexOptions.IgnoreCase);
            if (!contact && edit.AllDay && key is "DTSTART" or "DTEND" or "DUE") parts += ";VALUE=DATE";
            return parts + ":" + replacements[key];
        }
    }
}

/// <summary>Parses vCard, VEVENT and VTODO entries for inspection/export.</summary>
public static class GroupwareParser
{
    /// <summary>
    /// Produces one row per top-level VEVENT, VTODO or VCARD in document order, each tagged with
    /// file.
    /// </summary>
    public static IReadOnlyList<GroupwareRow> Parse(string raw, string file = "")
    {
        var result = new List<GroupwareRow>();
        // Unfolds but keeps CRs, which are trimmed from each line below.
        var unfolded = Regex.Replace(raw, "\\r?\\n[ \\t]", "");
        var fields = new List<(string Name, string Params, string Value)>();
        string kind = ""; int depth = 0; var card = new List<string>();
        foreach (var lineRaw in unfolded.Split('\n'))
        {
            // Gathers a vCard's raw lines from its BEGIN line through its END line; END is added
            // before kind is cleared. These lines feed ReadCard.
            if (kind == "VCARD" || lineRaw.TrimEnd('\r').Equals("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase)) card.Add(lineRaw.TrimEnd('\r'));
            // The value is the text after the first unquoted colon, so the colon index is the
            // length minus the value length minus 1. A negative index skips the line.
            var colon = lineRaw.Length - MeetingMail.Value(lineRaw).Length - 1;
            if (colon < 0) continue;
            var l = lineRaw.Substring(0, colon).Trim(); var value = lineRaw.Substring(colon + 1).TrimEnd('\r');
            var name = l.Split(';')[0].ToUpperInvariant(); if (name.Contains('.')) name = name[(name.IndexOf('.') + 1)..];
            // Outside an item, only these three kinds start one, matched case-sensitively. Inside
            // an item, any BEGIN raises depth, so the nested component's properties are ignored.
            if (name == "BEGIN") { if (kind.Length > 0) depth++; else if (value is "VEVENT" or "VTODO" or "VCARD") { kind = value; fields.Clear(); if (kind != "VCARD") card.Clear(); } }
            else if (kind.Length == 0) continue;
            else if (name == "END") { if (depth > 0) depth--; else { string when = ""; var start = fields.FirstOrDefault(f => f.Name == (kind == "VTODO" ? "DUE" : "DTSTART")); if (start.Value != null) when = FormatDate(start.Value, start.Params); if (fields.Any(f => f.Name == "RRULE")) when += " • recurring series"; string Get(string k) => Unescape(fields.FirstOrDefault(f => f.Name == k).Value ?? ""); result.Add(new(kind == "VCARD" ? "Contact" : kind == "VTODO" ? "Task" : "Event", kind == "VCARD" ? Get("FN") : Get("SUMMARY"), when, Get("EMAIL"), Get("TEL"), kind == "VCARD" ? Get("ORG") : Get("LOCATION"), kind == "VCARD" ? Get("NOTE") : kind == "VTODO" ? $"Status: {Get("STATUS")} · Priority: {Get("PRIORITY")}\n{Get("DESCRIPTION")}" : Get("DESCRIPTION"), file) { Card = kind == "VCARD" ? ReadCard(card) : null }); card.Clear(); kind = ""; } }
            else if (depth == 0) fields.Add((name, l, value));
        }
        return result;
    }

    /// <summary>
    /// Display text: a date-only value shows as the day marked all day, a Z value as local time
    /// with offset, and another timed value as wall time with its TZID or "floating time". Anything
    /// else is returned unchanged.
    /// </summary>
    public static string FormatDate(string value, string parameters)
    {
        if (DateTime.TryParseExact(value, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day)) return day.ToString("yyyy-MM-dd") + " (all day)";
        if (value.EndsWith('Z') && DateTimeOffset.TryParseExact(value, "yyyyMMdd'T'HHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var utc)) return utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm zzz");
        if (DateTime.TryParseExact(value, "yyyyMMdd'T'HHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt))
        {
            var zone = parameters.Split(';').FirstOrDefault(p => p.StartsWith("TZID=", StringComparison.OrdinalIgnoreCase))?[5..].Trim('"') ?? "floating time";
            return dt.ToString("yyyy-MM-dd HH:mm") + " (" + zone + ")";
        }
        return value;
    }

    static ContactCard? ReadCard(List<string> lines)
    {
        // A card that ContactVCard cannot read still gets a row, with Card null.
        try { return ContactVCard.Read(string.Join("\r\n", lines) + "\r\n"); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException) { return null; }
    }

    /// <summary>
    /// Sequential replacements, with \n first and case-insensitive. So an escaped backslash
    /// followed by n becomes a backslash and a newline.
    /// </summary>
    static string Unescape(string text) => text.Replace("\\n", "\n", StringComparison.OrdinalIgnoreCase).Replace("\\,", ",").Replace("\\;", ";").Replace("\\\\", "\\");
}
