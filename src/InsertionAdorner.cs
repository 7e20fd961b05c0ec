using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace DesktopMail;

/// <summary>
/// Marks where the row being dragged will be inserted: a line along the top or bottom
/// of the row it is hovering over. There is exactly one of these, placed and removed
/// by <see cref="MessageListDragController"/>.
/// </summary>
internal sealed class InsertionAdorner : Adorner
{
    // Frozen, so WPF need not handle cross-thread sharing of a mutable pen.
    private static readonly Pen Line = CreatePen();

    private static Pen CreatePen()
    {
        var pen = new Pen(
            new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD4)),
            2);
        // A frozen pen is read-only and can be shared by every instance through the static field.
        pen.Freeze();
        return pen;
    }

    private readonly bool _after;

    public InsertionAdorner(UIElement element, bool after) : base(element)
    {
        _after = after;
        // The line sits over the drop target, so it must not take the drag-over hit test from the
        // row beneath.
        IsHitTestVisible = false;
    }

    /// <summary>True when the line belongs under the row rather than above it.</summary>
    internal bool After => _after;

    protected override void OnRender(DrawingContext dc)
    {
        Size size = AdornedElement.RenderSize;
        // One pixel in from the edge so the 2-pixel line stays inside the row's bounds instead of
        // being half clipped.
        double y = _after ? size.Height - 1 : 1;
        // Max keeps the end point from passing the start on a row narrower than 4 pixels.
        dc.DrawLine(Line, new Point(2, y), new Point(System.Math.Max(2, size.Width - 2), y));
    }
}
