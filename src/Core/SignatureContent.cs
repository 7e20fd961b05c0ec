/*
 * Builds signature FlowDocuments from a saved package and text, and can restore a richer version
 * from RTF signature files. When the saved content has no table and its normalized text is at
 * least 100 characters, Load scans up to 20 RTF files in a Signatures folder under roaming
 * application data. It uses a file only if exactly one has the same text, an image and a table.
 * Results, including "no unique match", are cached in Restored under a lock. ImportOutlook reads
 * an RTF file, then uses its companion HTML to size table columns and add images the RTF lacks.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
namespace DesktopMail.Core;
public static class SignatureContent
{
    public static FlowDocument Load(string? package, string? text)
    {
        var saved = RichContent.Load(package, text);
        // Content that already has a table is taken as already restored, so it is only tidied and
        // returned.
        if (Blocks(saved.Blocks).OfType<Table>().Any())
        {
            SignatureLayout.DropEmptyPicture(saved);
            SignatureLayout.FitPictureColumns(saved);
            return SealTypography(saved);
        }
        var value = Normalize(new TextRange(saved.ContentStart, saved.ContentEnd).Text);
        // Short texts skip the file scan. Example: "Kind regards, Sales" normalizes to
        // "kindregardssales" (16 characters), so saved is returned as is.
        if (value.Length < 100) return saved;
        var folder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Signatures");
        // The lock covers both the cache and the scan, so concurrent callers never scan the same
        // text twice.
        lock (Restored)
        {
            if (Restored.TryGetValue(value, out var cachedPackage))
                return cachedPackage.Length == 0 ? saved : SealTypography(RichContent.Load(cachedPackage, text));
            try
            {
                string? matched = null;
                var count = 0;
                if (Directory.Exists(folder))
                    foreach (var file in Directory.EnumerateFiles(folder, "*.rtf").OrderBy(f => f).Take(20))
                        try
                        {
                            var imported = ImportOutlook(file);
                            if (Normalize(new TextRange(imported.ContentStart, imported.ContentEnd).Text) == value
                                && HasImage(imported) && Blocks(imported.Blocks).OfType<Table>().Any())
                            {
                                matched = RichContent.Save(imported);
                                // The scan stops at the second match, and count 2 then fails the
                                // uniqueness check below, so an ambiguous match falls through to
                                // the empty cache entry.
                                if (++count > 1) break;
                            }
                        }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                        catch (System.ArgumentException) { }
                if (count == 1 && matched != null)
                {
                    Restored[value] = matched; // remember the unique match, or the safe absence of one
                    return SealTypography(RichContent.Load(matched, text));
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.ArgumentException) { }
            // Also reached when the folder is missing or enumeration throws, so those texts are
            // never rescanned.
            Restored[value] = "";
            return saved;
        }
    }
    // Import Outlook's RTF without invoking Outlook's automation API. The RTF retains Outlook's
    // aspect-ratio-locked image width even when the placeholder bitmap has a different native ratio.
    // Outlook's companion HTML stores the designer's actual width and height, and its columns make
    // Outlook leave the logo cell visually wider than a manually rebuilt table would.
    public static FlowDocument ImportOutlook(string file)
    {
        // Size limits are in bytes. The ArgumentException is caught by Load's per-file handler.
        if (new FileInfo(file).Length > 5_000_000) throw new System.ArgumentException("Choose a signature smaller than 5 MB.");
        var document = new FlowDocument();
        using (var stream = File.OpenRead(file))
            new TextRange(document.ContentStart, document.ContentEnd)
                .Load(stream, DataFormats.Rtf);
        SealTypography(document);
        // NaN widths let the document follow its host's width instead of a fixed page.
        document.PageWidth = double.NaN; document.ColumnWidth = double.NaN; document.PagePadding = new Thickness(0);
        // .htm is preferred, and .html is tried only when .htm is missing.
        var html = Path.ChangeExtension(file, ".htm"); if (!File.Exists(html)) html = Path.ChangeExtension(file, ".html");
        if (!File.Exists(html)) return document;
        if (new System.IO.FileInfo(html).Length > 5_000_000) throw new System.ArgumentException("The matching signature HTML exceeds 5 MB.");
        var page = new HtmlAgilityPack.HtmlDocument(); page.Load(html);
        var htmlTables = page.DocumentNode.Descendants("table").ToList();
        var tables = Blocks(document.Blocks).OfType<Table>().ToList();
        // HTML and RTF tables are paired by position. Only percent-width HTML tables matched with
        // two-column RTF tables get the first column set to the image's width, clamped to 1..1200.
        for (var i = 0; i < System.Math.Min(htmlTables.Count, tables.Count); i++)
            if (htmlTables[i].GetAttributeValue("width", "").Contains('%') && tables[i].Columns.Count == 2)
            {
                var image = htmlTables[i].Descendants("img").FirstOrDefault(); if (image == null) continue;
                tables[i].Columns[0].Width = new GridLength(System.Math.Clamp(image.GetAttributeValue("width", 227d), 1, 1200));
                tables[i].Columns[1].Width = GridLength.Auto;
            }
        // If the RTF already carries an image, the HTML img tags are not used.
        SignatureLayout.FitPictureColumns(document); if (HasImage(document)) return document;
        // The trailing separator stops the prefix check from accepting a sibling folder such as
        // "Signatures2".
        var directory = Path.GetFullPath(Path.GetDirectoryName(file)!) + Path.DirectorySeparatorChar;
        foreach (var image in page.DocumentNode.Descendants("img"))
        {
            var source = System.Net.WebUtility.HtmlDecode(image.GetAttributeValue("src", ""));
            // Absolute URIs are skipped, so only relative files beside the signature are read.
            if (string.IsNullOrWhiteSpace(source) || System.Uri.TryCreate(source, System.UriKind.Absolute, out _)) continue;
            var path = Path.GetFullPath(Path.Combine(directory, System.Uri.UnescapeDataString(source)));
            if (!path.StartsWith(directory, System.StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) continue;
            var width = image.GetAttributeValue("width", 227d); var height = image.GetAttributeValue("height", 70d);
            var picture = RichContent.ReadImage(path, System.Math.Clamp(width, 1, 1200));
            picture.Height = System.Math.Clamp(height, 1, 1200);
            var htmlTable = image.Ancestors("table").FirstOrDefault();
            var tableIndex = htmlTable == null ? -1 : htmlTables.IndexOf(htmlTable);
            var htmlCell = image.Ancestors("td").FirstOrDefault();
            TableCell? rtfCell = null;
            if (tableIndex >= 0 && tableIndex < tables.Count && htmlCell != null)
            {
                // Only cells whose nearest table is this table are counted. That index is then
                // matched against the RTF table's cells flattened row by row.
                var cellIndex = htmlTable!.Descendants("td").Where(c => c.Ancestors("table").FirstOrDefault() == htmlTable).ToList()
                    .IndexOf(htmlCell);
                rtfCell = tables[tableIndex].RowGroups.SelectMany(g => g.Rows).SelectMany(r => r.Cells).ElementAtOrDefault(cellIndex);
                var imageTable = tables[tableIndex];
                if (imageTable.Columns.Count == 2)
                {
                    imageTable.Columns[0].Width = new GridLength(picture.Width);
                    imageTable.Columns[1].Width = GridLength.Auto;
                }
            }
            if (rtfCell != null)
            {
                var paragraph = rtfCell.Blocks.OfType<Paragraph>().FirstOrDefault(); if (paragraph == null) { paragraph = new Paragraph(); rtfCell.Blocks.Add(paragraph); }
                paragraph.Inlines.Add(new InlineUIContainer(picture));
            }
            else document.Blocks.Add(new Paragraph(new InlineUIContainer(picture)));
        }
        return document;
    }
    /// <summary>
    /// Keeps letters and digits, lowercased, so spacing, punctuation and case do not affect
    /// matching. Example: "Hi, A-1!" becomes "hia1".
    /// </summary>
    private static string Normalize(string value) => new(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    /// <summary>
    /// Assigning each top-level block's inherited font and brush values as local values pins them,
    /// so they no longer follow the host's settings.
    /// </summary>
    private static FlowDocument SealTypography(FlowDocument document)
    {
        foreach (var block in document.Blocks)
        { block.FontFamily = block.FontFamily; block.FontSize = block.FontSize; block.Foreground = block.Foreground; }
        return document;
    }
    /// <summary>
    /// Depth-first and parent-first: each Section's children and every table cell's blocks,
    /// including those of nested tables, follow their container.
    /// </summary>
    internal static IEnumerable<Block> Blocks(BlockCollection blocks)
    {
        foreach (Block block in blocks)
        {
            yield return block;
            if (block is Section section) foreach (var child in Blocks(section.Blocks)) yield return child;
            if (block is Table table) foreach (var cell in table.RowGroups.SelectMany(g => g.Rows).SelectMany(r => r.Cells))
                    foreach (var child in Blocks(cell.Blocks)) yield return child;
        }
    }
    /// <summary>
    /// Counts images placed either as block containers or as inline containers inside paragraphs,
    /// including ones nested in spans.
    /// </summary>
    internal static bool HasImage(FlowDocument document) =>
        Blocks(document.Blocks).Any(b => b is BlockUIContainer { Child: Image } || b is Paragraph p && Images(p.Inlines));
    private static bool Images(InlineCollection inlines) => inlines.Any(i => i is InlineUIContainer { Child: Image }
        || i is Span span && Images(span.Inlines));
    // Restoration is exact: same-identity Outlook RTF supplies images inside Outlook's original
    // matched table rendering. Failure or ambiguity keeps the saved RTF rather than guessing.
    private static readonly Dictionary<string, string> Restored = new(System.StringComparer.Ordinal);
}
