/*
 * Extracts display fields from a parsed MIME message: sender text, one recipient list with the
 * header it came from, whether the body is a contact card, a calendar item or ordinary mail, and
 * for a vCard body the contact's name and address.
 */
using MimeKit;

namespace DesktopMail.Core;

public sealed record MessagePeople(string From, string Recipients, string RecipientRole, string Kind, string ContactName, string ContactEmail)
{
    public static MessagePeople Read(MimeMessage message)
    {
        // Sender falls back from the parsed From list to the Sender header, then to the raw From
        // header text.
        var from=message.From.Count>0?message.From.ToString():(message.Sender?.ToString()??RawFrom(message));
        // The first non-empty of To, Cc and Bcc wins; with none, the role is "To" and the
        // recipient text is the empty To list.
        var role=message.To.Count>0?"To":message.Cc.Count>0?"Cc":message.Bcc.Count>0?"Bcc":"To";
        var recipients=role=="Cc"?message.Cc.ToString():role=="Bcc"?message.Bcc.ToString():message.To.ToString();
        if(message.Body is TextPart text && text.ContentType.MimeType.ToLowerInvariant() is "text/vcard" or "text/x-vcard")
        {
            var row=GroupwareParser.Parse(text.Text).FirstOrDefault(r=>r.Kind=="Contact");
            return new(from,recipients,role,"Contact",row?.Title??message.Subject??"",row?.Email??"");
        }
        var kind=message.Body?.ContentType.MimeType.Equals("text/calendar",StringComparison.OrdinalIgnoreCase)==true?"Calendar":"Mail";
        return new(from,recipients,role,kind,"","");
    }
    public static string RawFrom(MimeMessage message)
    {
        if(message.From.Count>0)return message.From.ToString();
        var h=message.Headers.FirstOrDefault(x=>x.Id==HeaderId.From);if(h is null)return"";
        // Encoded words are decoded, then every run of spaces, tabs and folded line breaks
        // collapses to one space.
        var value=MimeKit.Utils.Rfc2047.DecodeText(h.RawValue);
        return string.Join(" ",value.Split(['\r','\n','\t',' '],StringSplitOptions.RemoveEmptyEntries));
    }
}
