using System.Globalization;
using System.Text;
using DesktopMail.Core;

namespace DesktopMail;

/// <summary>Writes a recurrence into an event's iCalendar text, or takes it out.</summary>
internal static class CalendarRecurrenceText
{
    /// <summary>
    /// With a rule (an RRULE value without the "RRULE:" name), the event gets that rule, and start
    /// and end, when given, become its DTSTART and DTEND. With none, the recurrence is removed and
    /// the event keeps its own times. Either way the dates and changed occurrences of the old
    /// pattern (EXDATE, RDATE, RECURRENCE-ID events) are dropped, since they belong to it.
    /// </summary>
    public static string SetRule(string text, string? rrule, DateTime? start, DateTime? end, bool allDay)
    {
        string Date(DateTime value) => allDay
            ? value.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
            : value.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        string DateLine(string key, DateTime value) => key + (allDay ? ";VALUE=DATE:" : ":") + Date(value);
        static string Key(string line) => line.Split(':', 2)[0].Split(';', 2)[0].ToUpperInvariant();

        var replacements = new Dictionary<string, string>();
        if (start is { } from) replacements["DTSTART"] = DateLine("DTSTART", from);
        if (end is { } to) replacements["DTEND"] = DateLine("DTEND", to);
        if (rrule is not null) replacements["RRULE"] = "RRULE:" + rrule;

        var lines = new List<string>();
        var written = new HashSet<string>();
        int depth = 0;
        foreach (var line in GroupwareEditor.Lines(CalendarSeries.EditorDocument(text, true)).Where(l => l.Length > 0))
        {
            var key = Key(line);
            if (line.Equals("BEGIN:VEVENT", StringComparison.OrdinalIgnoreCase)) { depth = 1; lines.Add(line); continue; }
            if (depth == 0) { lines.Add(line); continue; }
            if (key == "BEGIN") depth++;
            else if (key == "END" && --depth == 0)
                foreach (var missing in replacements.Where(r => !written.Contains(r.Key))) lines.Add(missing.Value);
            if (depth == 1 && key is "RRULE" or "RDATE" or "EXDATE" or "DURATION" or "DTSTART" or "DTEND")
            {
                // A replaced time keeps its place; a DURATION gives way to a new DTEND.
                if (replacements.TryGetValue(key, out var replaced) && written.Add(key)) lines.Add(replaced);
                else if (key is "DTSTART" or "DTEND" && !replacements.ContainsKey(key)) lines.Add(line);
                else if (key == "DURATION" && !replacements.ContainsKey("DTEND")) lines.Add(line);
                continue;
            }
            lines.Add(line);
        }
        // Lines are folded at 75 octets, as the editor writes them.
        var sb = new StringBuilder();
        foreach (var line in lines)
        {
            int length = 0;
            foreach (var rune in line.EnumerateRunes())
            {
                if (length + rune.Utf8SequenceLength > 75) { sb.Append("\r\n "); length = 1; }
                sb.Append(rune);
                length += rune.Utf8SequenceLength;
            }
            sb.Append("\r\n");
        }
        return sb.ToString();
    }
}
