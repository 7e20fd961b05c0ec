/*
 * Builds a standalone HTML preview of a quoted message and turns an edited preview back into a
 * quote fragment. Html moves every img src into data-quatevik-source. It then inlines only cid:
 * images found in the saved MIME file, as base64 data: URLs within size limits. EditableHtml
 * restores only cid: and web sources from that attribute.
 */
using HtmlAgilityPack;
using MimeKit;
using System.IO;
using System.Net;

namespace DesktopMail.Core;

// Presentation only. Quoted images are read from MIME parts rather than loaded from arbitrary
// nested HTML sources. data: is chosen; script and network URLs are omitted.
internal static class QuotePresentation
{
    internal static string Html(ResponseDraft response)
    {
        // When there is no quoted HTML, the plain text is HTML-encoded inside pre, so it shows as
        // literal text.
        var document = new HtmlDocument(); document.LoadHtml(HtmlMail.QuoteFragment(response.QuotedHtml ?? "<pre>" + WebUtility.HtmlEncode(response.QuotedText) + "</pre>"));
        // Without an existing QuoteFile there is nothing to resolve cid: references against, so
        // every image stays without a source.
        using var message = response.QuoteFile is not null && System.IO.File.Exists(response.QuoteFile) ? MimeMessage.Load(response.QuoteFile) : null;
        long total = 0;
        foreach (var img in document.DocumentNode.Descendants("img"))
        {
            string src = img.GetAttributeValue("src", "");
            // src is removed first, so any image not inlined below is left with no source at all.
            img.Attributes.Remove("src");
            if (!string.IsNullOrEmpty(src)) img.SetAttributeValue("data-quatevik-source", src);
            if (!src.StartsWith("cid:", StringComparison.OrdinalIgnoreCase) || message is null) continue;
            // src[4..] strips "cid:"; matching ignores case and the first matching body part wins.
            var part = message.BodyParts.OfType<MimePart>().FirstOrDefault(p => string.Equals(p.ContentId, src[4..], StringComparison.OrdinalIgnoreCase));
            // Only the listed raster subtypes are inlined; any other image type is skipped.
            if (part?.Content is null || part.ContentType.MediaType != "image" || part.ContentType.MediaSubtype.ToLowerInvariant() is not ("png" or "jpeg" or "jpg" or "gif" or "bmp" or "webp")) continue;
            // ImageBuffer throws InvalidDataException past 5,000,000 bytes, which stops decoding
            // of an oversized image early and skips it.
            using var buffer = new ImageBuffer(); try { part.Content.DecodeTo(buffer); } catch (InvalidDataException) { continue; }
            // total counts every decoded image, even skipped ones. For example, three 4 MB images
            // total 12 MB; a fourth brings it to 16 MB, so that image and all later ones stay
            // blank.
            total += buffer.Length; if (buffer.Length > 5_000_000 || total > 15_000_000) continue;
            img.SetAttributeValue("src", "data:" + part.ContentType.MimeType + ";base64," + Convert.ToBase64String(buffer.ToArray()));
        }
        // The CSP blocks everything except data: images and inline styles, matching the only
        // sources Html sets.
        return "<!doctype html><html><head><meta charset='utf-8'><meta http-equiv='Content-Security-Policy' content=\"default-src 'none'; script-src 'none'; img-src data:; style-src 'unsafe-inline'; base-uri 'none'; form-action 'none'\"><style>html,body{margin:0;padding:0;background:white}body{font:14px 'Segoe UI',Arial,sans-serif;overflow-wrap:anywhere}img{max-width:100%;height:auto}pre{white-space:pre-wrap;font:inherit}body>div{display:flow-root}</style></head><body><div>" + document.DocumentNode.InnerHtml + "</div></body></html>";
    }
    internal static string EditableHtml(string html)
    {
        var document = new HtmlDocument(); document.LoadHtml(html);
        foreach (var img in document.DocumentNode.Descendants("img"))
        {
            // The attribute is the one Html set; an image without it ends up with no src.
            string src = img.GetAttributeValue("data-quatevik-source", "");
            // Only CID and web sources are restored.
            if (src.StartsWith("cid:", StringComparison.OrdinalIgnoreCase) || HtmlMail.IsWebUrl(src)) img.SetAttributeValue("src", src);
            else img.Attributes.Remove("src");
        }
        return HtmlMail.QuoteFragment(document.DocumentNode.InnerHtml);
    }
    private sealed class ImageBuffer : MemoryStream
    {
        /// <summary>
        /// The size is checked before bytes are appended, so the buffer never grows past the same
        /// 5,000,000-byte limit Html applies.
        /// </summary>
        private void Check(int count) { if (Length + count > 5_000_000) throw new InvalidDataException("Quoted image exceeds preview limit."); }
        public override void Write(byte[] buffer, int offset, int count) { Check(count); base.Write(buffer, offset, count); }
        public override void Write(ReadOnlySpan<byte> buffer) { Check(buffer.Length); base.Write(buffer); }
    }
}
