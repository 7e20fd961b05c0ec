using System.Text;
using MimeKit;

namespace DesktopMail.Core;

/// <summary>
/// Meeting invitations: a <c>text/calendar</c> part with a <c>METHOD:REQUEST</c>, and replies to
/// such invitations. Generation reuses <see cref="GroupwareEditor"/>; this class owns the
/// scheduling framing, attendees, MIME attachment and refolding, plus reading such parts back
/// for review. CRLF line endings and folding matter, hence the writer here.
/// </summary>
public static class MeetingMail
{
    /// <summary>Validates a mailto address; the single accepted form of an attendee.</summary>
    public static string Address(string value)
    {
        // The address goes verbatim after "mailto:" in a content line, where commas, colons,
        // semicolons and control characters act as delimiters, so they are refused.
        if (!MailboxAddress.TryParse(value.Trim(), out var parsed)
            || !parsed.Address.Contains('@')
            || parsed.Address.Any(c => char.IsControl(c) || c is ',' or ':' or ';'))
            throw new ArgumentException("Use a valid meeting email address.");
        return parsed.Address;
    }

    /// <summary>Generates invitation text for the edit. The organizer and attendees are messaging
    /// metadata, not part of the editable appointment, so callers supply them here.</summary>
    public static string Request(GroupwareEdit edit, string organizer, IEnumerable<string> recipients)
    {
        organizer = Address(organizer);
        // The organizer is removed and repeated attendees are dropped ignoring case. If nobody
        // remains, the method throws.
        var guests = recipients.Select(Address)
            .Where(a => !a.Equals(organizer, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (guests.Length == 0) throw new ArgumentException("Add at least one attendee other than yourself.");

        var lines = GroupwareEditor.Lines(GroupwareEditor.Write(null, false, edit, false, false)).Where(l => l.Length > 0).ToList();
        // METHOD becomes the second line, directly after the first.
        lines.Insert(1, "METHOD:REQUEST");
        // Properties go before the first END:VEVENT so that they belong to the event. If that line
        // is absent, IndexOf returns -1 and InsertRange throws.
        int end = lines.IndexOf("END:VEVENT");
        lines.InsertRange(end,
        [
            "SEQUENCE:0",
            "ORGANIZER:mailto:" + organizer,
            .. guests.Select(a => "ATTENDEE;ROLE=REQ-PARTICIPANT;RSVP=TRUE;PARTSTAT=NEEDS-ACTION:mailto:" + a)
        ]);
        return Fold(lines);
    }

    /// <summary>Folds content lines at 75 octets (RFC 5545 §3.1) followed by CRLF, continuations
    /// beginning with one space, never splitting a character.</summary>
    public static string Fold(IEnumerable<string> lines)
    {
        var out_ = new StringBuilder();
        foreach (var line in lines)
        {
            int width = 0;
            foreach (var rune in line.EnumerateRunes())
            {
                int n = rune.Utf8SequenceLength;
                // Width counts UTF-8 bytes, not characters. A continuation starts at 1 to account
                // for its leading space. For example, an 80-byte ASCII line becomes 75 bytes, then
                // CRLF, then a space and the remaining 5 bytes.
                if (width + n > 75) { out_.Append("\r\n "); width = 1; }
                out_.Append(rune);
                width += n;
            }
            out_.Append("\r\n");
        }
        return out_.ToString();
    }

    /// <summary>The RFC 5545 content as a mail attachment named <c>meeting.ics</c>. The METHOD
    /// is also given as the content-type parameter.</summary>
    public static TextPart Attachment(string calendar)
    {
        // [7..] strips "METHOD:". Content with no METHOD line is treated as a request.
        string? method = GroupwareEditor.Lines(calendar)
            .FirstOrDefault(l => l.StartsWith("METHOD:", StringComparison.OrdinalIgnoreCase))?[7..] ?? "REQUEST";
        if (method is not ("REQUEST" or "REPLY")) throw new InvalidDataException("Unsupported meeting method.");
        return new TextPart("calendar")
        {
            Text = calendar,
            ContentTransferEncoding = ContentEncoding.Base64,
            ContentDisposition = new ContentDisposition(ContentDisposition.Attachment) { FileName = "meeting.ics" },
            ContentType = { Parameters = { ["method"] = method }, Charset = "utf-8" }
        };
    }

    /// <summary>Builds an iMIP PARTSTAT REPLY from a received <c>METHOD:REQUEST</c>, returning
    /// the organizer's address, subject and calendar text for the caller to wrap in mail.
    /// The reply carries this account's address as the sole attendee with only the chosen
    /// participation.
    /// <para><paramref name="self"/> must be a listed attendee; cancellations and
    /// multi-event payloads are rejected.</para>
    /// </summary>
    public static (string To, string Subject, string Calendar) Respond(string raw, string self, string participation)
    {
        if (participation is not ("ACCEPTED" or "TENTATIVE" or "DECLINED"))
            throw new ArgumentException("Choose an RSVP response.");
        self = Address(self);
        var lines = GroupwareEditor.Lines(raw);
        // This is where cancellations, replies and multi-event calendars are turned away.
        if (!lines.Any(l => l.Equals("METHOD:REQUEST", StringComparison.OrdinalIgnoreCase))
            || lines.Count(l => l == "BEGIN:VEVENT") != 1)
            throw new InvalidOperationException("Select a single meeting invitation, not a cancellation or response.");

        int event_ = Array.IndexOf(lines, "BEGIN:VEVENT");
        int after = Array.IndexOf(lines, "END:VEVENT");
        // This also catches a missing END:VEVENT, since IndexOf then returns -1.
        if (after <= event_) throw new InvalidDataException("Invalid calendar event.");

        // Properties directly on the event; properties of nested components (e.g. VALARM) are skipped.
        var event_props = new List<string>();
        // Depth counts nested BEGIN/END pairs, so only lines at depth 0 are the event's own
        // properties.
        int depth = 0;
        foreach (var line in lines.Skip(event_ + 1).Take(after - event_ - 1))
        {
            if (line.StartsWith("BEGIN:")) depth++;
            else if (line.StartsWith("END:")) depth--;
            else if (depth == 0) event_props.Add(line);
        }
        // SingleOrDefault throws if ORGANIZER appears more than once.
        var organizer = event_props.SingleOrDefault(l => Property(l) == "ORGANIZER")
            ?? throw new InvalidDataException("Invitation has no organizer.");
        string to = Address(Value(organizer).Replace("mailto:", "", StringComparison.OrdinalIgnoreCase));
        // Parameters before the colon are ignored. The value must equal "mailto:" plus this
        // address, ignoring case.
        if (!event_props.Where(l => Property(l) == "ATTENDEE").Any(l => Value(l).Equals("mailto:" + self, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("This account is not a listed attendee. Switch to the invited account before responding.");
        if (!event_props.Any(l => Property(l) == "UID"))
            throw new InvalidDataException("Invitation has no UID.");

        var reply = new List<string> { "BEGIN:VCALENDAR", "VERSION:2.0", "PRODID:-//DesktopMail//Meetings//EN", "METHOD:REPLY" };
        // Every time zone definition of the invitation is copied into the reply.
        int tz = 0;
        foreach (var line in lines)
        {
            if (line == "BEGIN:VTIMEZONE") tz = 1;
            else if (tz > 0 && line.StartsWith("BEGIN:")) tz++;
            if (tz > 0) { reply.Add(line); if (line.StartsWith("END:")) tz--; }
        }
        reply.Add("BEGIN:VEVENT");
        // Only the identifying and timing properties are copied, so the reply matches the invited
        // instance, including a RECURRENCE-ID.
        reply.AddRange(event_props.Where(l => Property(l) is "UID" or "SEQUENCE" or "DURATION" or "DTSTART" or "SUMMARY" or "DTEND" or "RECURRENCE-ID"));
        reply.Add("DTSTAMP:" + DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture));
        reply.Add(organizer);
        reply.Add("ATTENDEE;PARTSTAT=" + participation + ";RSVP=FALSE:mailto:" + self);
        reply.Add("END:VEVENT");
        reply.Add("END:VCALENDAR");

        var summary = event_props.FirstOrDefault(l => Property(l) == "SUMMARY");
        string subject = GroupwareEditor.Unescape(summary is null ? "Meeting" : Value(summary));
        return (to, subject, Fold(reply));
    }

    /// <summary>The invitation text of a received email. <paramref name="path"/> is the saved
    /// message; the caller gives the extracted text to <see cref="Respond"/>.</summary>
    public static async Task<string> FromMessage(string path)
    {
        await using var stream = File.OpenRead(path);
        // With persistent loading, part content is read from the stream on demand, so the stream
        // must stay open until Text has been read.
        using var message = await MimeMessage.LoadAsync(stream, persistent: true);
        var parts = message.BodyParts.Where(p => p.ContentType.MimeType.Equals("text/calendar", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (parts.Length != 1 || parts[0] is not TextPart part) throw new InvalidOperationException("Select an email containing one calendar invitation.");
        // The limit is compared against UTF-16 characters, not bytes.
        if (part.Text.Length > 1_048_576) throw new InvalidOperationException("Meeting invitation exceeds the 1 MB review limit.");
        return part.Text;
    }

    /// <summary>
    /// The property name is the text before the first colon and then before the first semicolon,
    /// uppercased. For example, "DTSTART;TZID=X:..." gives "DTSTART".
    /// </summary>
    internal static string Property(string line) => line.Split(':', 2)[0].Split(';', 2)[0].ToUpperInvariant();
    internal static string Value(string line)
    {
        // The value begins after the first colon that is not inside a quoted parameter value.
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            if (line[i] == '"') quoted = !quoted;
            else if (line[i] == ':' && !quoted) return line[(i + 1)..];
        }
        return line;
    }
}
