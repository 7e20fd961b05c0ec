/*
 * Builds the MIME body for a composed message from a rich-text document and adds a quoted earlier
 * message for replies and forwards. Build sets the plain text and, unless plain text is chosen,
 * HTML whose images become inline linked resources; AppendQuote then adds the quote to both parts
 * and copies the inline images it references.
 */
using System.IO;
using System.Windows.Controls;
using System.Windows.Documents;
using MimeKit;
using MimeKit.Text;

namespace DesktopMail.Core;

public static class ComposeBody
{
    public static BodyBuilder Build(FlowDocument document, bool plainText, string text)
    {
        var builder = new BodyBuilder { TextBody = text };
        if (!plainText)
            builder.HtmlBody = HtmlMail.Compose(document, image =>
            {
                // Each image is stored as an inline PNG under a fresh Content-ID, and the returned
                // cid: URL is what the HTML refers to.
                var link = builder.LinkedResources.Add("signature.png", RichContent.ImageBytes(image), new ContentType("image", "png"));
                link.ContentId = MessageIds.New();
                link.ContentDisposition = new ContentDisposition(ContentDisposition.Inline);
                return "cid:" + link.ContentId;
            });
        return builder;
    }

    public static void AppendQuote(BodyBuilder builder, ResponseDraft? response, bool plain)
    {
        // With no QuotedHtml nothing is added, even when QuotedText is set.
        if (response?.QuotedHtml is null) return;
        builder.TextBody += response.QuotedText;
        if (plain) return;
        var html = builder.HtmlBody ?? "";
        // The quote goes before the last closing body tag, or at the end when no such tag exists.
        var at = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        builder.HtmlBody = at < 0 ? html + response.QuotedHtml : html.Insert(at, response.QuotedHtml);
        if (response.QuoteFile is null) return;
        using var message = MimeMessage.Load(response.QuoteFile);
        // Only parts whose Content-ID appears as a cid: link in the quote are copied, with the
        // same Content-ID, so the quoted image references still resolve.
        foreach (var image in message.BodyParts.OfType<MimePart>().Where(p => p.Content is not null && !string.IsNullOrEmpty(p.ContentId)
            && response.QuotedHtml.Contains("cid:" + p.ContentId, StringComparison.OrdinalIgnoreCase)))
        {
            using var bytes = new MemoryStream();
            image.Content.DecodeTo(bytes);
            var link = builder.LinkedResources.Add(image.FileName ?? "inline", bytes.ToArray(), image.ContentType);
            link.ContentId = image.ContentId;
            link.ContentDisposition = new ContentDisposition(ContentDisposition.Inline);
        }
    }
}
