using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace DesktopMail.Core;

/// <summary>
/// The signature layout with a logo beside the signature text: a two-column table that holds the
/// picture in one cell and the text in the other. Built from plain WPF.
///
///     +--------+--------------+
///     |        | Name         |
///     |  logo  | Title        |
///     |        |              |
///     +--------+--------------+
/// </summary>
public static class SignatureLayout
{
    /// <summary>Space added to the picture column beside the logo.</summary>
    public const double Gap = 16;

    /// <summary>Locate the two-column picture/text table.</summary>
    public static (Table Table, TableCell Picture, TableCell Text)? Find(FlowDocument document)
    {
        foreach (var table in document.Blocks.OfType<Table>())
        {
            var cells = table.RowGroups.SelectMany(g => g.Rows).ToArray();
            if (cells.Length != 1 || cells[0].Cells.Count != 2) continue;
            var row = cells[0].Cells;
            // The first cell is tested first, so when both cells hold only pictures, the left one
            // is taken as the picture.
            if (PictureOnly(row[0])) return (table, row[0], row[1]);
            if (PictureOnly(row[1])) return (table, row[1], row[0]);
        }
        return null;
    }

    /// <summary>True when the banner logo has been placed on the left.</summary>
    public static bool PictureLeft(FlowDocument document)
    {
        var found = Find(document);
        // The picture side is read from the cell's position in the first row, because Find returns
        // cells in picture/text order whichever side the picture is on.
        return found is (var t, var pic, _) && t.RowGroups[0].Rows[0].Cells[0] == pic;
    }

    /// <summary>Does this cell hold nothing but a picture (and whitespace)?</summary>
    private static bool PictureOnly(TableCell cell)
    {
        var blocks = cell.Blocks.ToArray();
        if (blocks.Length == 0) return false;
        // A cell qualifies only when every block is an image container or a paragraph made of
        // images and whitespace runs, with at least one inline image. An all-whitespace paragraph
        // alone does not count.
        return blocks.All(b =>
            (b is BlockUIContainer { Child: Image }) ||
            (b is Paragraph p && p.Inlines.Count > 0 && p.Inlines.All(i =>
                (i is InlineUIContainer { Child: Image }) || (i is Run r && string.IsNullOrWhiteSpace(r.Text))) &&
                p.Inlines.OfType<InlineUIContainer>().Any()));
    }

    /// <summary>
    /// Lay the picture beside the text. An existing picture/text table is rebuilt in place with its
    /// text; otherwise the whole document (or the single cell of a one-cell table) becomes the text,
    /// without trailing empty paragraphs.
    /// </summary>
    public static Table PlaceBeside(FlowDocument document, System.Windows.Controls.Image image, bool left)
    {
        var found = Find(document);
        List<Block> text;
        if (found is { } pair)
        {
            text = pair.Text.Blocks.ToList();
            // The text cell is emptied before its blocks are re-parented into the new table,
            // because a block can belong to only one collection at a time.
            pair.Text.Blocks.Clear();
            // The table is rebuilt rather than edited, so the blocks before and after it are
            // lifted out and re-added around the new table to keep its position in the document.
            var at = document.Blocks.ToList().IndexOf(pair.Table);
            var keep = document.Blocks.ToList().Take(at).ToList();
            var after = document.Blocks.ToList().Skip(at + 1).ToList();
            document.Blocks.Clear();
            foreach (var b in keep) document.Blocks.Add(b);
            var rebuilt = Build(image, text, left);
            document.Blocks.Add(rebuilt);
            foreach (var b in after) document.Blocks.Add(b);
            return rebuilt;
        }

        text = document.Blocks.ToList();
        document.Blocks.Clear();
        // A lone one-row, one-cell table is unwrapped so its contents become the text, rather than
        // the table being nested inside the new text cell.
        if (text.Count == 1 && text[0] is Table table && table.RowGroups is [var group]
            && group.Rows is [var row] && row.Cells is [var cell])
        {
            text = cell.Blocks.ToList();
            cell.Blocks.Clear();
        }
        // Trailing paragraphs that have no visible text and no embedded element are dropped, but
        // the first block is always kept, so a blank document still yields one text block.
        while (text.Count > 1 && text[^1] is Paragraph tail
            && new TextRange(tail.ContentStart, tail.ContentEnd).Text.Trim().Length == 0
            && !tail.Inlines.OfType<InlineUIContainer>().Any())
            text.RemoveAt(text.Count - 1);
        var built = Build(image, text, left);
        document.Blocks.Add(built);
        return built;
    }

    /// <summary>
    /// Drop the empty cell (and its column) from a two-column table whose other cell has content,
    /// leaving the remaining column to size itself. Returns true if anything was removed.
    /// </summary>
    public static bool DropEmptyPicture(FlowDocument document)
    {
        var changed = false;
        foreach (var table in SignatureContent.Blocks(document.Blocks).OfType<Table>().ToArray())
        {
            var cells = table.RowGroups.SelectMany(g => g.Rows).ToArray();
            if (cells.Length != 1 || cells[0].Cells.Count != 2 || table.Columns.Count != 2) continue;
            var row = cells[0].Cells;
            // The column is dropped only when exactly one cell is empty. Two empty cells, or two
            // filled ones, give -1 and the table is kept.
            var side = IsEmpty(row[0]) && !IsEmpty(row[1]) ? 0 : IsEmpty(row[1]) && !IsEmpty(row[0]) ? 1 : -1;
            if (side < 0) continue;

            row.RemoveAt(side);
            table.Columns.RemoveAt(side);
            // After a removal only one column remains at index 0, and it is set to size itself.
            table.Columns[0].Width = GridLength.Auto;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// A cell that holds a picture counts as filled even when it has no text.
    /// </summary>
    private static bool IsEmpty(TableCell cell)
        => !cell.Blocks.Any(HasPicture)
           && new TextRange(cell.ContentStart, cell.ContentEnd).Text.Trim().Length == 0;

    /// <summary>
    /// Walks nested sections, lists, tables and one level of spans. Any other block counts as
    /// having no picture.
    /// </summary>
    private static bool HasPicture(Block block) => block switch
    {
        BlockUIContainer container => container.Child is Image,
        Paragraph paragraph => paragraph.Inlines.Any(i =>
            i is InlineUIContainer { Child: Image } ||
            (i is Span span && span.Inlines.OfType<InlineUIContainer>().Any())),
        Section section => section.Blocks.Any(HasPicture),
        List list => list.ListItems.Any(item => item.Blocks.Any(HasPicture)),
        Table table => table.RowGroups.SelectMany(g => g.Rows).SelectMany(r => r.Cells)
            .Any(c => c.Blocks.Any(HasPicture)),
        _ => false,
    };

    /// <summary>
    /// Size the picture column of each picture/text table to the picture's width plus
    /// <see cref="Gap"/>, let the text column size itself, and remove the vertical margins of the
    /// paragraphs in the picture cell. Returns true if anything changed.
    /// </summary>
    public static bool FitPictureColumns(FlowDocument document)
    {
        var changed = false;
        foreach (var table in SignatureContent.Blocks(document.Blocks).OfType<Table>().ToArray())
        {
            var cells = table.RowGroups.SelectMany(g => g.Rows).ToArray();
            // Tables with more than two columns are left untouched. Tables with fewer are accepted
            // here and then padded to two below.
            if (cells.Length != 1 || cells[0].Cells.Count != 2 || table.Columns.Count > 2) continue;
            var row = cells[0].Cells;
            var side = PictureOnly(row[0]) ? 0 : PictureOnly(row[1]) ? 1 : -1;
            if (side < 0) continue;
            if (PictureIn(row[side]) is not { } picture) continue;

            // A table can come with fewer than two columns; give it both before sizing them.
            while (table.Columns.Count < 2) { table.Columns.Add(new TableColumn()); changed = true; }

            // For example, a picture 120.3 wide gives ceil(120.3 + 16) = 137.
            var want = Math.Ceiling(PictureWidth(picture) + Gap);
            var column = table.Columns[side];
            var other = table.Columns[1 - side];
            // The column is only ever widened. A column already within half a unit of the target,
            // or wider, is left alone so repeated fits do not keep reporting a change.
            if (!column.Width.IsAbsolute || column.Width.Value < want - 0.5)
            {
                column.Width = new GridLength(want);
                changed = true;
            }
            if (!other.Width.IsAuto) { other.Width = GridLength.Auto; changed = true; }

            foreach (var paragraph in row[side].Blocks.OfType<Paragraph>().ToArray())
                if (paragraph.Margin.Top != 0 || paragraph.Margin.Bottom != 0)
                {
                    paragraph.Margin = new Thickness(paragraph.Margin.Left, 0, paragraph.Margin.Right, 0);
                    changed = true;
                }
        }
        return changed;
    }

    private static Image? PictureIn(TableCell cell)
        => cell.Blocks.OfType<Paragraph>()
               .SelectMany(p => p.Inlines.OfType<InlineUIContainer>())
               .Select(c => c.Child).OfType<Image>().FirstOrDefault()
           ?? cell.Blocks.OfType<BlockUIContainer>()
               .Select(b => b.Child).OfType<Image>().FirstOrDefault();

    /// <summary>
    /// Uses a finite positive explicit Width, otherwise the source's width, and 120 when the image
    /// has no source.
    /// </summary>
    private static double PictureWidth(Image image)
        => image.Width is > 0 and not double.NaN && double.IsFinite(image.Width)
            ? image.Width
            : image.Source?.Width ?? 120;

    /// <summary>
    /// Vertically centre the picture against the text in the other cell, by giving the picture a
    /// top margin of half the difference in height.
    /// </summary>
    public static void CentrePictures(FlowDocument document)
    {
        foreach (var table in SignatureContent.Blocks(document.Blocks).OfType<Table>().ToArray())
        {
            var cells = table.RowGroups.SelectMany(g => g.Rows).ToArray();
            if (cells.Length != 1 || cells[0].Cells.Count != 2) continue;
            var row = cells[0].Cells;
            var side = PictureOnly(row[0]) ? 0 : PictureOnly(row[1]) ? 1 : -1;
            if (side < 0) continue;
            if (PictureIn(row[side]) is not { } picture) continue;

            var text = row[1 - side];
            var textTop = text.ContentStart.GetCharacterRect(LogicalDirection.Forward);
            var textBottom = text.ContentEnd.GetCharacterRect(LogicalDirection.Backward);
            // An empty rectangle means the cell has not been laid out yet; Loaded or SizeChanged
            // queues another pass once it has been.
            if (textTop.IsEmpty || textBottom.IsEmpty) continue;   // not rendered yet; we will be asked again

            // Prefer the rendered height, then a finite positive explicit Height; with neither,
            // the picture is skipped.
            var picHeight = picture.ActualHeight > 0 ? picture.ActualHeight
                : picture.Height is > 0 and not double.NaN && double.IsFinite(picture.Height) ? picture.Height
                : 0;
            if (picHeight <= 0) continue;

            // Half the spare height goes above the picture, rounded down and never negative. For
            // example, text 100 high and a picture 61 high give a top margin of 19; a picture
            // taller than the text gets 0.
            var ideal = Math.Max(0, Math.Floor((textBottom.Bottom - textTop.Top - picHeight) / 2));

            // A change under one unit is ignored. Setting the margin re-lays out the document and
            // can raise TextChanged again, so this check keeps the refresh from repeating.
            if (Math.Abs(picture.Margin.Top - ideal) < 1) continue;   // already level
            picture.Margin = new Thickness(0, ideal, 0, 0);
        }
    }

    /// <summary>
    /// Re-centre the logo whenever the box loads, resizes or its text changes, and refit the picture
    /// columns after a paste.
    /// </summary>
    public static void Attach(System.Windows.Controls.RichTextBox box)
    {
        // Only one centring pass is pending at a time; bursts of events collapse into a single
        // Background-priority call, after layout has run.
        var queued = false;
        void queue()
        {
            if (queued) return;
            queued = true;
            // The flag is cleared before centring, so events raised by the margin change queue one
            // more pass rather than being lost.
            box.Dispatcher.BeginInvoke(new Action(() => { queued = false; CentrePictures(box.Document); }),
                System.Windows.Threading.DispatcherPriority.Background);
        }
        box.Loaded += (_, _) => queue();
        box.SizeChanged += (_, _) => queue();
        box.TextChanged += (_, _) => queue();

        // Pasted content can bring its own column widths; refit once the paste has landed.
        System.Windows.DataObject.AddPastingHandler(box, (_, _) =>
            box.Dispatcher.BeginInvoke(new Action(() => { FitPictureColumns(box.Document); queue(); }),
                System.Windows.Threading.DispatcherPriority.Background));

        // Centres immediately for a box that is already loaded.
        queue();
    }

    /// <summary>Move the logo to the other side, keeping the text. Returns false if no logo is placed.</summary>
    public static bool Swap(FlowDocument document)
    {
        if (Find(document) is not (var table, var picCell, var textCell)) return false;
        var left = table.RowGroups[0].Rows[0].Cells[0] == picCell;
        var image = picCell.Blocks.OfType<Paragraph>()
                        .SelectMany(p => p.Inlines.OfType<InlineUIContainer>())
                        .Select(c => c.Child).OfType<System.Windows.Controls.Image>().FirstOrDefault()
                    ?? picCell.Blocks.OfType<BlockUIContainer>()
                        .Select(b => b.Child).OfType<System.Windows.Controls.Image>().First();
        // The rebuild takes its text from the found table, so the text keeps its blocks and only
        // the sides change.
        PlaceBeside(document, image, !left);
        return true;
    }

    /// <summary>
    /// The image is detached from its old container first, so a picture already inside a table can
    /// be passed back in; the old picture cell is then discarded with the table it belonged to.
    /// </summary>
    private static Table Build(System.Windows.Controls.Image image, List<Block> text, bool left)
    {
        // The image is being MOVED out of its current container — WPF won't let one element have two
        // parents, so the source one has to let go first.
        if (image.Parent is InlineUIContainer inline) inline.Child = null;
        else if (image.Parent is BlockUIContainer block) block.Child = null;

        // The picture column is the picture's width plus Gap.
        var width = image.Width is > 0 and not double.NaN && double.IsFinite(image.Width)
            ? image.Width
            : image.Source?.Width ?? 120;

        var table = new Table { CellSpacing = 0, BorderThickness = new Thickness(0), Margin = new Thickness(0) };
        var pictureColumn = new TableColumn { Width = new GridLength(width + Gap) };
        var textColumn = new TableColumn { Width = GridLength.Auto };

        var pictureCell = new TableCell(new Paragraph(new InlineUIContainer(image))
            { Margin = new Thickness(0), TextAlignment = left ? TextAlignment.Left : TextAlignment.Right })
        { Padding = new Thickness(0), BorderThickness = new Thickness(0) };
        var textCell = new TableCell { Padding = new Thickness(0), BorderThickness = new Thickness(0) };
        foreach (var block in text) textCell.Blocks.Add(block);
        // An empty text cell gets a blank paragraph, so the caret still has a place to land.
        if (textCell.Blocks.Count == 0)
            textCell.Blocks.Add(new Paragraph { Margin = new Thickness(0) });

        var row = new TableRow();
        if (left)
        {
            table.Columns.Add(pictureColumn);
            table.Columns.Add(textColumn);
            row.Cells.Add(pictureCell);
            row.Cells.Add(textCell);
        }
        else
        {
            table.Columns.Add(textColumn);
            table.Columns.Add(pictureColumn);
            row.Cells.Add(textCell);
            row.Cells.Add(pictureCell);
        }
        var group = new TableRowGroup();
        group.Rows.Add(row);
        table.RowGroups.Add(group);
        return table;
    }
}
