/*
 * Reduces a multi-event iCalendar resource to its single recurring master for editing, then
 * splices the edited master back among the original's untouched exception events. EditorDocument
 * both checks that every event belongs to one series and strips the overrides; RestoreExceptions
 * reruns that check on the original before splicing, so both calls should get the same original
 * and allowMeetings value.
 */
using System.Text.RegularExpressions;

namespace DesktopMail.Core;

public static class CalendarSeries
{
    /// <summary>
    /// Each match runs from a line-start BEGIN:VEVENT through its END:VEVENT line and trailing line
    /// break, so cutting a match by Index and Length leaves no blank line behind.
    /// </summary>
    private static Match[] Events(string raw) => [
        .. Regex.Matches(raw, @"^BEGIN:VEVENT\r?\n.*?^END:VEVENT(?:\r?\n|$)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline).Cast<Match>()];
    public static bool IsSeries(string raw) => Events(raw).Any(m => HasRecurrence(m.Value));
    /// <summary>
    /// BEGIN and END lines move a nesting depth, so only RRULE or RDATE lines directly inside the
    /// VEVENT (depth 1) count; a rule inside a nested component such as a VALARM sits at depth 2
    /// and is ignored.
    /// </summary>
    private static bool HasRecurrence(string value) { int depth = 0; foreach (var line in GroupwareEditor.Lines(value)) { if (line.StartsWith("BEGIN:", StringComparison.OrdinalIgnoreCase)) depth++; else if (line.StartsWith("END:", StringComparison.OrdinalIgnoreCase)) depth--; else if (depth == 1 && (line.StartsWith("RRULE:", StringComparison.OrdinalIgnoreCase) || line.StartsWith("RDATE", StringComparison.OrdinalIgnoreCase))) return true; } return false; }
    private static bool Override(string value) => GroupwareEditor.Lines(value).Any(l => l.StartsWith("RECURRENCE-ID", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Returns the whole UID line, so UID checks compare complete lines.
    /// </summary>
    private static string? Uid(string value) => GroupwareEditor.Lines(value).FirstOrDefault(l => l.StartsWith("UID:", StringComparison.OrdinalIgnoreCase));

    /// <summary>Shows only the recurring master.</summary>
    public static string EditorDocument(string raw, bool allowMeetings = false)
    {
        var events = Events(raw);
        if (events.Length <= 1) return raw;
        var masters = events.Where(m => !Override(m.Value)).ToArray();
        if (masters.Length != 1 || !IsSeries(masters[0].Value) || Uid(masters[0].Value) is null
            || events.Any(m => Uid(m.Value) != Uid(masters[0].Value)))
            throw new InvalidOperationException("This calendar resource contains unrelated events; edit it on the server.");
        if (!allowMeetings && GroupwareEditor.Lines(raw).Any(l => l.StartsWith("ATTENDEE", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Meeting invitations require organizer scheduling support. Edit this meeting on the server.");
        // Cutting from the last match backwards keeps earlier matches' Index values valid; for
        // master, override, override, the third span is cut first, then the second.
        foreach (var override_ in Enumerable.Reverse(events)) if (override_ != masters[0]) raw = raw.Remove(override_.Index, override_.Length);
        return raw;
    }

    public static string RestoreExceptions(string original, string edited, bool allowMeetings = false)
    {
        var events = Events(original);
        if (events.Length <= 1) return edited;
        EditorDocument(original, allowMeetings);
        var master = events.Single(m => !Override(m.Value));
        var editedMaster = Events(edited).Single(m => !Override(m.Value));
        // Only the master's span is replaced; overrides, VTIMEZONE blocks and all other original
        // text are kept, so edits made outside the master are dropped.
        return original[..master.Index] + editedMaster.Value + original[(master.Index + master.Length)..];
    }
}
