/*
 * Turns mail HTML into three forms and turns WPF rich text into HTML. For preview, the input is
 * parsed and passed through Clean, which keeps only the tags and attributes in the shared
 * allowlists. Bare URLs are then linked, fonts are forced, and the result is wrapped in a page
 * with a Content-Security-Policy. ToPlainText and QuoteFragment turn received HTML into quotable
 * text or markup. Compose walks a FlowDocument through the recursive WriteBlock, WriteInline and
 * WriteImage, appending to one StringBuilder. IsWebUrl is the URL test shared by Clean and the
 * composer.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace DesktopMail.Core;

public static class HtmlMail
{
    /// <summary>
    /// Clean removes any element whose name is missing here, and its whole subtree with it, because
    /// the removed node's children are never visited.
    /// </summary>
    static readonly HashSet<string> Tags = new("html head body title style div span p br hr b strong i em u s strike sub sup blockquote pre code h1 h2 h3 h4 h5 h6 ul ol li table thead tbody tfoot tr td th colgroup col caption img a font center".Split(' '));
    /// <summary>
    /// Kept on every allowed element; src and href are absent, so they survive only through the
    /// image and link tests in Clean.
    /// </summary>
    static readonly HashSet<string> Attributes = new("style class id title alt width height align valign bgcolor color face size border cellpadding cellspacing colspan rowspan dir".Split(' '));

    /// <summary>Plain text as HTML the way the preview shows it: encoded, in a wrapping pre block.</summary>
    public static string PlainTextToHtml(string text) => "<pre style='white-space:pre-wrap'>" + WebUtility.HtmlEncode(text) + "</pre>";

    /// <summary>
    /// Removes non-text sections and appends a newline inside each line-level element so InnerText
    /// keeps the line structure. For example, "&lt;p&gt;a&lt;/p&gt;&lt;p&gt;b &amp;amp;
    /// c&lt;/p&gt;" becomes "a\nb &amp; c\n".
    /// </summary>
    public static string ToPlainText(string html)
    {
        // Oversized input throws instead of returning a fallback, unlike Preview.
        if (html.Length > 2_000_000) throw new InvalidOperationException("This HTML message is too large for an editable quote.");
        var doc = new HtmlDocument(); doc.LoadHtml(html);
        // ToArray snapshots the matches first, because removing nodes while Descendants is
        // enumerating would change the sequence.
        foreach (var node in doc.DocumentNode.Descendants().Where(n => n.Name is "script" or "style" or "head").ToArray()) node.Remove();
        // The newline goes in as the last child, so it follows the element's content; for an empty
        // br it is the whole line break.
        foreach (var boundary in doc.DocumentNode.Descendants().Where(n => n.Name is "br" or "p" or "div" or "tr" or "li").ToArray())
            boundary.AppendChild(doc.CreateTextNode("\n"));
        // InnerText still holds entities such as &amp;, so decoding happens last, after all
        // structural edits.
        return WebUtility.HtmlDecode(doc.DocumentNode.InnerText);
    }

    /// <summary>Sanitizes display HTML. Case-insensitive URL allowlists prevent javascript/file navigation.</summary>
    public static string Preview(string? html, string? text, bool images = false, bool links = true)
    {
        // Same markup as PlainTextToHtml; a null text shows a placeholder.
        if (string.IsNullOrEmpty(html)) html = "<pre style='white-space:pre-wrap'>" + WebUtility.HtmlEncode(text ?? "(Empty message)") + "</pre>";
        // The recursive call takes the fallback branch with a short notice, so it ends after one
        // level.
        if (html.Length > 1_000_000) return Preview(null, "This message is too large to preview. The complete original remains in its .eml file.", false, true);
        // Clean runs without cid, so cid: image sources are dropped here.
        var doc = new HtmlDocument(); doc.LoadHtml(html); Clean(doc.DocumentNode, images, links);
        if (links) LinkPlainUrls(doc);
        // The leading semicolon ends any existing declaration before the overrides are added. For
        // example, "color:red" becomes "color:red;font-size:13px!important;…".
        foreach (var node in doc.DocumentNode.Descendants().Where(n => n.NodeType == HtmlNodeType.Element && n.Name is not ("style" or "head" or "title")))
            node.SetAttributeValue("style", node.GetAttributeValue("style", "") + ";font-size:13px!important;font-family:Segoe UI,Arial,sans-serif!important");
        // default-src 'none' blocks every resource type not listed; images load only from data:
        // URIs unless images adds http and https.
        return "<!doctype html><html><head><meta charset='utf-8'><meta http-equiv='Content-Security-Policy' content=\"default-src 'none'; style-src 'unsafe-inline'; img-src data: " + (images ? "https: http:" : "") + "; form-action 'none'; base-uri 'none'\"><style>body{font:13px 'Segoe UI',sans-serif;margin:16px;overflow-wrap:anywhere}img{max-width:100%;height:auto}pre{white-space:pre-wrap}</style></head><body>" + doc.DocumentNode.InnerHtml + "</body></html>";
    }

    /// <summary>
    /// Each eligible text node is split around its URLs: text and anchor nodes are inserted before
    /// it in order, then the original is removed.
    /// </summary>
    static void LinkPlainUrls(HtmlDocument doc)
    {
        // Text already inside a link or a non-rendered element is skipped; ToArray is needed
        // because nodes are inserted and removed during the loop.
        foreach (var text in doc.DocumentNode.Descendants().OfType<HtmlTextNode>().Where(n => !n.Ancestors().Any(a => a.Name is "a" or "style" or "head" or "title")).ToArray())
        {
            var value = text.Text;
            // A match over the 100 ms timeout throws out of Preview.
            var matches = Regex.Matches(value, @"https?://[^\s<>""']+", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100));
            if (matches.Count == 0) continue;
            int position = 0; foreach (Match match in matches)
            {
                string url = match.Value.TrimEnd('.', ',', ';', ')', ']', '}');
                if (url.Length == 0) continue;
                // Text between the previous URL and this one is kept, still entity-encoded as it
                // was read.
                text.ParentNode.InsertBefore(doc.CreateTextNode(value[position..match.Index]), text);
                // Entities are decoded and then encoded again so the href and the link text hold
                // the same single-encoded value, for example "a&amp;b" to "a&b" to "a&amp;b".
                string decoded = HtmlEntity.DeEntitize(url);
                var a = doc.CreateElement("a"); a.SetAttributeValue("href", WebUtility.HtmlEncode(decoded)); a.InnerHtml = WebUtility.HtmlEncode(decoded); text.ParentNode.InsertBefore(a, text);
                position = match.Index + url.Length;
            }
            // Text after the last URL is kept before the original node is dropped.
            text.ParentNode.InsertBefore(doc.CreateTextNode(value[position..]), text); text.Remove();
        }
    }

    /// <summary>The sanitized body markup of a message, preceded by its head styles, for quoting.</summary>
    internal static string QuoteFragment(string html)
    {
        var doc = new HtmlDocument();
        doc.LoadHtml(html);
        // The cid flag keeps cid: image sources so inline attachments still resolve in the quote.
        Clean(doc.DocumentNode, images: true, links: true, cid: true);
        var body = doc.DocumentNode.SelectSingleNode("//body");
        // Without a body element, the whole cleaned markup is returned and head styles are not
        // gathered separately.
        if (body is null) return doc.DocumentNode.InnerHtml;
        // SelectNodes returns null when nothing matches, hence the empty fallback.
        var styles = doc.DocumentNode.SelectNodes("//head/style")?.Select(n => n.OuterHtml) ?? [];
        return string.Concat(styles) + body.InnerHtml;
    }

    /// <summary>
    /// Depth-first pass that filters each child's attributes before descending into it. Text nodes
    /// are kept, comments are removed, and removed elements are not visited.
    /// </summary>
    static void Clean(HtmlNode parent, bool images, bool links, bool cid = false)
    {
        foreach (var node in parent.ChildNodes.ToArray())
        {
            if (node.NodeType == HtmlNodeType.Comment) { node.Remove(); continue; }
            if (node.NodeType != HtmlNodeType.Element) continue;
            if (!Tags.Contains(node.Name)) { node.Remove(); continue; }
            foreach (var attr in node.Attributes.ToArray())
            {
                // An image source stays only when images is on and it is an http(s) URL, or when
                // cid is on and it begins with cid: in any case.
                bool safeImage = node.Name == "img" && attr.Name == "src" && images && (IsWebUrl(attr.Value) || (cid && attr.Value.StartsWith("cid:", StringComparison.OrdinalIgnoreCase)));
                bool safeLink = node.Name == "a" && attr.Name == "href" && links && IsWebUrl(attr.Value);
                if (!safeImage && !safeLink && !Attributes.Contains(attr.Name)) node.Attributes.Remove(attr);
            }
            Clean(node, images, links, cid);
        }
    }

    public static bool IsWebUrl(string value) => Uri.TryCreate(WebUtility.HtmlDecode(value), UriKind.Absolute, out var u) && u.Scheme is "https" or "http" && string.IsNullOrEmpty(u.UserInfo);

    /// <summary>Converts the subset produced by WPF rich editing back into safe sender HTML. Raw pasted text remains text.</summary>
    public static string Compose(System.Windows.Documents.FlowDocument document, Func<System.Windows.Controls.Image, string>? imageSource = null)
    {
        // The body style sets the base font; each top-level block is appended in document order.
        var html = new StringBuilder("<!doctype html><html><body style=\"font-family:Segoe UI,Arial,sans-serif;font-size:14px\">");
        foreach (System.Windows.Documents.Block block in document.Blocks) WriteBlock(html, block, imageSource);
        return html.Append("</body></html>").ToString();
    }

    /// <summary>
    /// Handles paragraphs, lists, sections, tables and image containers; any other block type
    /// writes nothing.
    /// </summary>
    static void WriteBlock(StringBuilder html, System.Windows.Documents.Block block, Func<System.Windows.Controls.Image, string>? imageSource)
    {
        if (block is System.Windows.Documents.Paragraph p)
        {
            // Margins go in CSS order top, right, bottom, left; non-finite values become 0, and
            // the invariant culture keeps a decimal point. TextAlignment.Center becomes "center".
            html.Append("<p style=\"margin:").Append(string.Join(" ", new[] { p.Margin.Top, p.Margin.Right, p.Margin.Bottom, p.Margin.Left }.Select(n => (double.IsFinite(n) ? n : 0).ToString(System.Globalization.CultureInfo.InvariantCulture) + "px"))).Append(";text-align:").Append(p.TextAlignment.ToString().ToLowerInvariant());
            if (double.IsFinite(p.Margin.Left) && p.Margin.Left > 0) html.Append(";margin-left:").Append(p.Margin.Left.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("px");
            html.Append("\">");
            // Empty paragraphs get a br so they still take up a line.
            if (!p.Inlines.Any() || p.Inlines.All(i => i is System.Windows.Documents.Run r && r.Text.Length == 0)) html.Append("<br>");
            foreach (var inline in p.Inlines) WriteInline(html, inline, imageSource);
            html.Append("</p>");
        }
        else if (block is System.Windows.Documents.List list)
        {
            // Numbered and lettered markers become ol and all others ul; the marker style itself
            // is not written.
            string tag = list.MarkerStyle is System.Windows.TextMarkerStyle.Decimal or System.Windows.TextMarkerStyle.UpperLatin or System.Windows.TextMarkerStyle.LowerLatin ? "ol" : "ul";
            html.Append('<').Append(tag).Append('>');
            foreach (var item in list.ListItems) { html.Append("<li>"); foreach (var b in item.Blocks) WriteBlock(html, b, imageSource); html.Append("</li>"); }
            html.Append("</").Append(tag).Append('>');
        }
        else if (block is System.Windows.Documents.Section section)
            foreach (var b in section.Blocks) WriteBlock(html, b, imageSource);
        else if (block is System.Windows.Documents.Table table)
        {
            // Without any star-sized column the table keeps its natural width; otherwise it
            // stretches to 100%.
            bool fixedWidth = table.Columns.Count > 0 && table.Columns.All(c => !c.Width.IsStar);
            html.Append("<table style=\"border-collapse:collapse;border:0;").Append(fixedWidth ? "" : "width:100%;").Append("max-width:100%\" border=\"0\" cellpadding=\"0\" cellspacing=\"0\"><colgroup>");
            foreach (var column in table.Columns)
            {
                // Only absolute widths are written; auto or star columns get a bare col.
                html.Append("<col"); if (column.Width.IsAbsolute) html.Append(" style=\"width:").Append(column.Width.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("px\""); html.Append('>');
            }
            html.Append("</colgroup>");
            // Rows from every row group are flattened into one sequence, with no thead or tbody.
            foreach (var group in table.RowGroups) foreach (var row in group.Rows)
            {
                html.Append("<tr>");
                foreach (var cell in row.Cells)
                {
                    html.Append("<td valign=\"middle\" style=\"vertical-align:middle;padding:0\" colspan=\"").Append(cell.ColumnSpan).Append("\" rowspan=\"").Append(cell.RowSpan).Append("\">");
                    foreach (var b in cell.Blocks) WriteBlock(html, b, imageSource);
                    html.Append("</td>");
                }
                html.Append("</tr>");
            }
            html.Append("</table>");
        }
        else if (block is System.Windows.Documents.BlockUIContainer { Child: System.Windows.Controls.Image image }) WriteImage(html, image, imageSource);
    }

    /// <summary>
    /// Writes one block with no document wrapper; images are always embedded as data URIs because
    /// no source callback is passed.
    /// </summary>
    public static string ComposeBlock(System.Windows.Documents.Block block) { var html = new StringBuilder(); WriteBlock(html, block, null); return html.ToString(); }

    /// <summary>
    /// Images and line breaks return early. Every other inline becomes a styled span, with text
    /// only for Run and children only for Span.
    /// </summary>
    static void WriteInline(StringBuilder html, System.Windows.Documents.Inline inline, Func<System.Windows.Controls.Image, string>? imageSource)
    {
        if (inline is System.Windows.Documents.InlineUIContainer { Child: System.Windows.Controls.Image image }) { WriteImage(html, image, imageSource); return; }
        if (inline is System.Windows.Documents.LineBreak) { html.Append("<br>"); return; }
        // A link is written only for an absolute http(s) URI that passes IsWebUrl, or for mailto;
        // otherwise the content is written without an anchor.
        bool link = inline is System.Windows.Documents.Hyperlink h && h.NavigateUri is { IsAbsoluteUri: true } u && (IsWebUrl(u.AbsoluteUri) || u.Scheme == "mailto");
        if (link) html.Append("<a href=\"").Append(WebUtility.HtmlEncode(((System.Windows.Documents.Hyperlink)inline).NavigateUri.AbsoluteUri)).Append("\">");
        // Quotes are removed from the font name so it cannot end the style attribute.
        // ToOpenTypeWeight gives Bold as 700, and only Italic maps to italic.
        html.Append("<span style=\"font-family:").Append(WebUtility.HtmlEncode(inline.FontFamily.Source.Replace("\"", ""))).Append(";font-size:").Append(inline.FontSize.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("px;font-weight:").Append(inline.FontWeight.ToOpenTypeWeight()).Append(";font-style:").Append(inline.FontStyle == System.Windows.FontStyles.Italic ? "italic" : "normal");
        // Foreground alpha is ignored; red 255, 0, 0 becomes #FF0000.
        if (inline.Foreground is System.Windows.Media.SolidColorBrush fore) html.Append(";color:#").Append(fore.Color.R.ToString("X2")).Append(fore.Color.G.ToString("X2")).Append(fore.Color.B.ToString("X2"));
        // A fully transparent background writes nothing.
        if (inline.Background is System.Windows.Media.SolidColorBrush back && back.Color.A > 0) html.Append(";background-color:#").Append(back.Color.R.ToString("X2")).Append(back.Color.G.ToString("X2")).Append(back.Color.B.ToString("X2"));
        if (inline.TextDecorations.Any(d => d.Location == System.Windows.TextDecorationLocation.Underline)) html.Append(";text-decoration:underline");
        html.Append("\">");
        if (inline is System.Windows.Documents.Run inlineRun) html.Append(WebUtility.HtmlEncode(inlineRun.Text));
        else if (inline is System.Windows.Documents.Span span) foreach (var child in span.Inlines) WriteInline(html, child, imageSource);
        html.Append("</span>");
        if (link) html.Append("</a>");
    }

    static void WriteImage(StringBuilder html, System.Windows.Controls.Image image, Func<System.Windows.Controls.Image, string>? imageSource)
    {
        // The callback chooses the src; without a callback, or when it returns null, the image's
        // PNG bytes are embedded as a base64 data URI.
        string source = imageSource?.Invoke(image) ?? ("data:image/png;base64," + Convert.ToBase64String(RichContent.ImageBytes(image)));
        html.Append("<img alt=\"Signature image\" src=\"").Append(WebUtility.HtmlEncode(source)).Append("\"");
        // The width is written only when it is finite and positive; max-width still limits it.
        if (double.IsFinite(image.Width) && image.Width > 0) html.Append(" width=\"").Append(image.Width.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("\"");
        html.Append(" style=\"max-width:100%;height:auto\">");
    }
}
