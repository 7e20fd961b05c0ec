using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DesktopMail.Core;

namespace DesktopMail;

/// <summary>The text size of every window: one scale, saved on this computer and applied to each
/// window as it loads.</summary>
internal static class DisplayScale
{
    public static readonly (double Scale, string Label)[] Choices =
        [(1.0, "Normal"), (1.1, "Large"), (1.25, "Larger"), (1.5, "Largest")];
    private static double? current;
    private static bool registered;
    private static string FilePath => Path.Combine(Paths.ConfigDirectory, "display-scale.txt");

    public static double Current
    {
        get
        {
            if (current is { } value) return value;
            try
            {
                current = File.Exists(FilePath) && double.TryParse(File.ReadAllText(FilePath).Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var saved) && Choices.Any(c => Math.Abs(c.Scale - saved) < 0.01) ? saved : 1.0;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { current = 1.0; }
            return current.Value;
        }
    }

    /// <summary>Every window that loads from now on takes the current scale.</summary>
    public static void Register()
    {
        if (registered) return;
        registered = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => Apply(sender as Window)));
    }

    public static void Set(double scale)
    {
        var choice = Choices.FirstOrDefault(c => Math.Abs(c.Scale - scale) < 0.01);
        if (choice.Label is null) return;
        current = choice.Scale;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, choice.Scale.ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        if (Application.Current is { } app)
            foreach (Window window in app.Windows) Apply(window);
    }

    private static void Apply(Window? window)
    {
        if (window?.Content is not FrameworkElement root) return;
        var scale = Current;
        root.LayoutTransform = Math.Abs(scale - 1.0) < 0.01 ? Transform.Identity : new ScaleTransform(scale, scale);
    }
}

/// <summary>Folder paths use '/' between levels.</summary>
internal static class FolderPathing
{
    /// <summary>The prefix every folder inside <paramref name="fullName"/> starts with.</summary>
    public static string ContainerPrefix(string fullName) => fullName.Length == 0 ? "" : fullName + "/";
}

internal static class Formatting
{
    public static string Bytes(long bytes) => MailRow.SizeText(bytes);
}

internal static class GridSorting
{
    /// <summary>The first click on a column sorted by one of <paramref name="paths"/> sorts it
    /// descending (largest, newest or busiest first); later clicks toggle as usual.</summary>
    public static void LargestFirst(DataGrid grid, params string[] paths)
    {
        grid.Sorting += (_, e) =>
        {
            var path = e.Column.SortMemberPath;
            if (e.Column.SortDirection != null || !paths.Contains(path)) return;
            e.Handled = true;
            var view = CollectionViewSource.GetDefaultView(grid.ItemsSource);
            foreach (var column in grid.Columns) if (column != e.Column) column.SortDirection = null;
            e.Column.SortDirection = ListSortDirection.Descending;
            if (view == null) return;
            using (view.DeferRefresh())
            {
                view.SortDescriptions.Clear();
                view.SortDescriptions.Add(new SortDescription(path, ListSortDirection.Descending));
            }
        };
    }
}

internal static class IconTools
{
    /// <summary>The program's icon from its embedded resources; a blank placeholder when the
    /// assembly carries none.</summary>
    public static ImageSource WindowIconFromEmbedded()
    {
        var assembly = typeof(IconTools).Assembly;
        var name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".ico", StringComparison.OrdinalIgnoreCase));
        if (name != null && assembly.GetManifestResourceStream(name) is { } stream)
            using (stream)
                return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        var blank = BitmapSource.Create(16, 16, 96, 96, PixelFormats.Bgra32, null, new byte[16 * 16 * 4], 16 * 4);
        blank.Freeze();
        return blank;
    }
}

/// <summary>Marks the list item that dragged mail would drop on.</summary>
internal static class MailDropTarget
{
    public static readonly DependencyProperty IsHighlightedProperty = DependencyProperty.RegisterAttached(
        "IsHighlighted", typeof(bool), typeof(MailDropTarget), new PropertyMetadata(false, (d, e) =>
        {
            if (d is not Control control) return;
            if ((bool)e.NewValue) control.Background = new SolidColorBrush(Color.FromRgb(0xCC, 0xE4, 0xF7));
            else control.ClearValue(Control.BackgroundProperty);
        }));

    public static bool GetIsHighlighted(DependencyObject element) => (bool)element.GetValue(IsHighlightedProperty);
    public static void SetIsHighlighted(DependencyObject element, bool value) => element.SetValue(IsHighlightedProperty, value);
}

internal static class MailScrolling
{
    private const double LinesPerNotch = 3, LineHeight = 16;

    /// <summary>Smooth, pixel-based scrolling of a virtualised message list.</summary>
    public static void Configure(ListBox list)
    {
        VirtualizingPanel.SetIsVirtualizing(list, true);
        VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
        VirtualizingPanel.SetScrollUnit(list, ScrollUnit.Pixel);
        ScrollViewer.SetCanContentScroll(list, true);
    }

    /// <summary>The same distance per wheel notch, whatever the content.</summary>
    public static void Wheel(ScrollViewer scroll, MouseWheelEventArgs e)
    {
        scroll.ScrollToVerticalOffset(scroll.VerticalOffset - Math.Sign(e.Delta) * LinesPerNotch * LineHeight);
        e.Handled = true;
    }
}

/// <summary>Paragraph spacing of a signature: single (no gap between lines) or the editor's
/// default.</summary>
internal static class SignatureSpacing
{
    public static bool? IsSingle(System.Windows.Documents.FlowDocument document)
    {
        var paragraphs = document.Blocks.OfType<System.Windows.Documents.Paragraph>().ToArray();
        if (paragraphs.Length == 0) return false;
        return paragraphs.All(p => p.Margin.Top == 0 && p.Margin.Bottom == 0);
    }

    public static void MakeSingle(System.Windows.Documents.FlowDocument document)
    {
        foreach (var paragraph in document.Blocks.OfType<System.Windows.Documents.Paragraph>())
            if (paragraph.Margin != new Thickness(0)) paragraph.Margin = new Thickness(0);
    }

    public static void MakeDefault(System.Windows.Documents.FlowDocument document)
    {
        foreach (var paragraph in document.Blocks.OfType<System.Windows.Documents.Paragraph>())
            paragraph.ClearValue(System.Windows.Documents.Block.MarginProperty);
    }
}

internal static class SnapTo
{
    /// <summary>Keeps the window on the screen's work area, its top at <paramref name="fraction"/>
    /// of the free height when it has no owner to centre on.</summary>
    public static void Screen(Window window, double fraction)
    {
        window.Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            var height = double.IsNaN(window.ActualHeight) ? window.Height : window.ActualHeight;
            var width = double.IsNaN(window.ActualWidth) ? window.Width : window.ActualWidth;
            if (window.Owner == null)
                window.Top = area.Top + Math.Max(0, area.Height - height) * fraction;
            window.Left = Math.Max(area.Left, Math.Min(window.Left, area.Right - width));
            window.Top = Math.Max(area.Top, Math.Min(window.Top, area.Bottom - height));
        };
    }
}

internal static class ToolTipPolicy
{
    private static bool registered;

    /// <summary>Tooltips appear quickly and stay long enough to read the longer explanations.
    /// An override WPF refuses (already made for the type) leaves its default.</summary>
    public static void Register()
    {
        if (registered) return;
        registered = true;
        try { ToolTipService.InitialShowDelayProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(400)); }
        catch (ArgumentException) { }
        try { ToolTipService.ShowDurationProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(20000)); }
        catch (ArgumentException) { }
    }
}

internal static class UiLayout
{
    /// <summary>Puts back the element's designed width when a layout pass changed it.</summary>
    public static void ApplyOriginalWidth(Window window, FrameworkElement element, double width)
    {
        if (element.Width != width) element.Width = width;
    }
}

internal static class AccountIdentity
{
    public static bool SameMailbox(AccountSettings a, AccountSettings b) =>
        string.Equals(a.StorageIdentity, b.StorageIdentity, StringComparison.Ordinal);
}

/// <summary>Orders the groups of the message list: date groups by time, other groups by name.</summary>
internal sealed class MailGroupComparer(string groupName, ListSortDirection direction) : IComparer
{
    private static readonly string[] DateOrder = ["Older", "This month", "Last week", "This week", "Yesterday", "Today"];

    public int Compare(object? x, object? y)
    {
        var a = (x as CollectionViewGroup)?.Name?.ToString() ?? "";
        var b = (y as CollectionViewGroup)?.Name?.ToString() ?? "";
        int result;
        if (groupName == "DateGroup" && Array.IndexOf(DateOrder, a) is var i and >= 0 && Array.IndexOf(DateOrder, b) is var j and >= 0)
            result = i.CompareTo(j);
        else
            result = StringComparer.CurrentCultureIgnoreCase.Compare(a, b);
        return direction == ListSortDirection.Descending ? -result : result;
    }
}
