/*
 * Builds reply and forward drafts from a MimeMessage. Create chooses recipients, prefixes the
 * subject, and builds a plain-text quote headed by the original's header block. For HTML bodies of
 * up to 500,000 characters it also builds an HTML quote, and it sets the threading ids.
 * OriginalHeader supplies the header pairs that both quote forms use. ForwardAttachment wraps a
 * saved message file as an attachment.
 */
using MimeKit;

namespace DesktopMail.Core;

public sealed record ResponseDraft(string To, string Cc, string Subject, string QuotedText, string? InReplyTo,
    string[] References, string OriginalFile, string? QuotedHtml = null, string? QuoteFile = null)
{
    public static MessagePart ForwardAttachment(string path)
    {
        var original = MimeMessage.Load(path);
        // Both blind-copy lists are cleared so the attached copy does not show its blind-copy
        // recipients to the new readers.
        original.Bcc.Clear(); original.ResentBcc.Clear();
        return new MessagePart("rfc822")
        {
            Message = original,
            ContentDisposition = new ContentDisposition("attachment") { FileName = "Original message.eml" },
            ContentType = { Name = "Original message.eml" }
        };
    }

    public static ResponseDraft Create(MimeMessage original, string self, ResponseKind kind, string originalFile)
    {
        var to = new InternetAddressList();
        var cc = new InternetAddressList();
        // Seeding seen with self keeps the user's own address out of To and Cc. Because seen is
        // shared by both lists and ignores case, an address already placed in To is skipped when
        // Cc is filled.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { self };
        if (kind != ResponseKind.Forward)
        {
            bool mine(MailboxAddress m) => m.Address.Equals(self, StringComparison.OrdinalIgnoreCase);
            // If the user sent the original, the reply goes back to its To recipients. Otherwise
            // it goes to Reply-To when present, else to From. ReplyAll then adds the original To
            // and Cc, and seen drops any repeats.
            if (original.From.Mailboxes.Any(mine)) Add(to, original.To.Mailboxes);
            else                                   Add(to, (original.ReplyTo.Count > 0 ? original.ReplyTo : original.From).Mailboxes);
            if (kind == ResponseKind.ReplyAll)
            {
                Add(to, original.To.Mailboxes);
                Add(cc, original.Cc.Mailboxes);
            }
        }
        var prefix = kind == ResponseKind.Forward ? "FW:" : "RE:";
        var subject = original.Subject ?? "";
        // The prefix check ignores case. Forwarding "Fwd: Plan" keeps that subject, while replying
        // to it gives "RE: Fwd: Plan".
        if (!(kind == ResponseKind.Forward ? new[] { "FW:", "Fwd:" } : new[] { "RE:" })
            .Any(p => subject.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            subject = prefix + " " + subject;

        // The plain-text body is preferred; the HTML body is converted only when no text body
        // exists, and the source is empty if there is neither.
        var source = original.TextBody ?? (original.HtmlBody is { } h ? HtmlMail.ToPlainText(h) : "");
        if (source.Length > 500_000)
            throw new InvalidOperationException("This message is too large for an editable quote. Use New Email and attach the original EML instead.");
        var header = OriginalHeader(original);
        var quote = "\n\n________________________________\n"
            + string.Join("\n", header.Select(h => h.Name + ": " + h.Value))
            + "\n\n" + source;
        // A reply's References are the original's References plus its Message-Id, deduplicated.
        // Forwards get no References and no In-Reply-To.
        var references = kind == ResponseKind.Forward ? Array.Empty<string>() :
            original.References.Concat(string.IsNullOrWhiteSpace(original.MessageId)
                ? Array.Empty<string>() : [original.MessageId!]).Distinct().ToArray();
        // Only forwards keep originalFile as OriginalFile. The trailing "</div>" closes the outer
        // div that HeaderHtml opens but leaves open.
        return new(to.ToString(), cc.ToString(), subject, quote,
            kind == ResponseKind.Forward ? null : original.MessageId,
            references, kind == ResponseKind.Forward ? originalFile : null,
            original.HtmlBody is { Length: > 0 and <= 500_000 } ? HeaderHtml(header) + HtmlMail.QuoteFragment(original.HtmlBody) + "</div>" : null,
            original.HtmlBody is { Length: > 0 and <= 500_000 } ? originalFile : null);

        void Add(InternetAddressList destination, IEnumerable<MailboxAddress> mailboxes)
        {
            foreach (var mailbox in mailboxes)
                if (seen.Add(mailbox.Address))
                    destination.Add(new MailboxAddress(mailbox.Name, mailbox.Address));
        }
    }

    internal static (string Name, string Value)[] OriginalHeader(MimeMessage original)
    {
        static string Who(InternetAddressList list) => string.Join("; ", list.Mailboxes.Select(m => string.IsNullOrWhiteSpace(m.Name) ? m.Address : m.Name + " <" + m.Address + ">"));
        // The date is shown in local time as a long date plus a short time, both formatted by the
        // current culture.
        var local = original.Date.ToLocalTime();
        var header = new List<(string Name, string Value)>
        {
            ("From", Who(original.From)),
            ("Sent", $"{local:D} {local:t}"),
            ("To", Who(original.To))
        };
        if (original.Cc.Count > 0) header.Add(("Cc", Who(original.Cc)));
        header.Add(("Subject", original.Subject ?? ""));
        return header.ToArray();
    }

    /// <summary>
    /// Only the values are HTML-encoded; the names are fixed labels from OriginalHeader.
    /// </summary>
    private static string HeaderHtml((string Name, string Value)[] header) =>
        "<div><div style=\"border:none;border-top:solid #E1E1E1 1.0pt;padding:3.0pt 0 0 0;margin-top:12pt\">"
        + "<p style=\"margin:0 0 12pt 0;font-family:Calibri,'Segoe UI',sans-serif;font-size:11pt\">"
        + string.Join("<br>", header.Select(h => "<b>" + h.Name + ":</b> " + System.Net.WebUtility.HtmlEncode(h.Value)))
        + "</p></div>";
}
