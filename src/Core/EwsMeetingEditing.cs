/*
 * Builds Exchange Web Services calendar XML for attendee lists and recurrence edits. Addresses
 * reads attendee emails out of an item element, and ParseAddresses validates text typed by the
 * user. AddUpdates compares the values before and after an edit, checks that the user may make the
 * change, and appends SetItemField or DeleteItemField elements to the caller's updates list.
 */
using MimeKit;
using System.Globalization;
using System.Xml.Linq;

namespace DesktopMail.Core;

public static class EwsMeetingEditing
{
    /// <summary>
    /// A missing kind element gives an empty array, and attendees without a mailbox address are
    /// dropped.
    /// </summary>
    public static string[] Addresses(XElement item, string kind)
    {
        var e = item.Element(EwsSession.T + kind);
        return e?.Elements(EwsSession.T + "Attendee")
            .Select(a => a.Element(EwsSession.T + "Mailbox")?.Element(EwsSession.T + "EmailAddress")?.Value ?? "")
            .Where(a => a.Length > 0).ToArray() ?? [];
    }

    public static string[] ParseAddresses(string text) => text.Split([';', ',', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(a => MailboxAddress.TryParse(a, out var parsed) && parsed.Address.Contains('@') ? parsed.Address : throw new ArgumentException("Enter a valid attendee email address: " + a))
        .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    public static void AddUpdates(EwsCalendarItem item, GroupwareEdit before, GroupwareEdit edit, XElement? current, List<XElement> updates)
    {
        void Set(string name, XElement value) => updates.Add(new XElement(EwsSession.T + "SetItemField",
            new XElement(EwsSession.T + "FieldURI", new XAttribute("FieldURI", "calendar:" + name)), new XElement(EwsSession.T + "CalendarItem", value)));
        var timeChanged = before.Start != edit.Start || before.End != edit.End || before.AllDay != edit.AllDay;
        // A non-null attendee list counts as a change even when its contents are unchanged.
        if ((timeChanged || edit.RequiredAttendees != null || edit.OptionalAttendees != null) && !item.Organizer)
            throw new InvalidOperationException("Only your own meeting can be rescheduled or have attendees changed.");
        if (item.Recurring && timeChanged && current?.Element(EwsSession.T + "CalendarItemType")?.Value is "Occurrence" or "Exception")
            throw new InvalidOperationException("Open the recurring series master before editing the whole series.");
        // Only a change of date rewrites the recurrence; moving the time within the same day
        // leaves it as it is.
        if (item.Recurring && before.Start.Date != edit.Start.Date) {
            if (current?.Element(EwsSession.T + "Recurrence") is not {} recurrence) throw new InvalidOperationException("Sync this calendar before rescheduling: the server recurrence is unavailable.");
            // Edits a copy, so the caller's current element stays unchanged.
            var updated = new XElement(recurrence);
            // Treats the first child as the pattern and the last child as the range.
            var pattern = updated.Elements().First();
            var range = updated.Elements().Last();
            var days = (edit.Start.Date - before.Start.Date).Days;
            // Shifts only the leading yyyy-MM-dd part and keeps any suffix after it.
            foreach (var date in range.Elements().Where(e => e.Name.LocalName is "StartDate" or "EndDate"))
                date.Value = DateTime.ParseExact(date.Value[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + date.Value[10..];
            if (pattern.Element(EwsSession.T + "DaysOfWeek") is { } weekdays) {
                var names = weekdays.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Names that are not DayOfWeek values, such as grouped weekday names, fail to
                // parse.
                if (names.Any(n => !Enum.TryParse<DayOfWeek>(n, out _))) throw new InvalidOperationException("This grouped weekday recurrence must be rescheduled in the server calendar.");
                // Adding 7 keeps negative offsets in range; with days = -3, Monday (1) becomes (1
                // - 3 + 7) % 7 = 5, which is Friday.
                weekdays.Value = string.Join(" ", names.Select(n => ((DayOfWeek)(((int)Enum.Parse<DayOfWeek>(n) + days % 7 + 7) % 7)).ToString()));
            }
            if (pattern.Element(EwsSession.T + "DayOfMonth") is { } day) day.Value = edit.Start.Day.ToString(CultureInfo.InvariantCulture);
            if (pattern.Element(EwsSession.T + "Month") is { } month) month.Value = edit.Start.ToString("MMMM", CultureInfo.InvariantCulture);
            // If the date one week later falls in the next month, the index is Last; otherwise the
            // 15th gives 14 / 7 = 2, which is Third.
            if (pattern.Element(EwsSession.T + "DayOfWeekIndex") is { } index)
                index.Value = edit.Start.AddDays(7).Month == edit.Start.Month ? new[] { "First", "Second", "Third", "Fourth", "Last" }[(edit.Start.Day - 1) / 7] : "Last";
            Set("Recurrence", updated);
        }
        foreach (var (field, value) in new (string, string[]?)[] { ("RequiredAttendees", edit.RequiredAttendees), ("OptionalAttendees", edit.OptionalAttendees) }) {
            if (value is null) continue;
            var addresses = ParseAddresses(string.Join(";", value));
            // An empty list removes the field rather than writing an empty attendee element.
            if (addresses.Length == 0) updates.Add(new XElement(EwsSession.T + "DeleteItemField", new XElement(EwsSession.T + "FieldURI", new XAttribute("FieldURI", "calendar:" + field))));
            else Set(field, new XElement(EwsSession.T + field, addresses.Select(a => new XElement(EwsSession.T + "Attendee", new XElement(EwsSession.T + "Mailbox", new XElement(EwsSession.T + "EmailAddress", a))))));
        }
    }
}
