namespace DesktopMail;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

/// <summary>
/// "Text colour" control for the signature editor's RichTextBox toolbar:
/// a text button that opens a popup grid of colour swatches. Clicking a swatch
/// applies that colour to the selection. The button gets a Name
/// ("NewTextColor"/"ReplyTextColor") so UI automation can find it.
/// </summary>
internal static class SignatureColors
{
    /// <summary>
    /// Order sets grid position, left to right then top to bottom.
    /// </summary>
    internal static readonly (string Name, Color Color)[] Palette =
    [
        ("Automatic (black)", Colors.Black),
        ("Dark grey", Color.FromRgb(0x40, 0x40, 0x40)),
        ("Grey", Color.FromRgb(0x80, 0x80, 0x80)),
        ("Light grey", Color.FromRgb(0xBF, 0xBF, 0xBF)),
        ("White", Colors.White),
        ("Dark red", Color.FromRgb(0xC0, 0x00, 0x00)),
        ("Red", Color.FromRgb(0xFF, 0x00, 0x00)),
        ("Orange", Color.FromRgb(0xFF, 0xC0, 0x00)),
        ("Yellow", Color.FromRgb(0xFF, 0xFF, 0x00)),
        ("Light green", Color.FromRgb(0x92, 0xD0, 0x50)),
        ("Green", Color.FromRgb(0x00, 0xB0, 0x50)),
        ("Light blue", Color.FromRgb(0x00, 0xB0, 0xF0)),
        ("Blue", Color.FromRgb(0x00, 0x70, 0xC0)),
        ("Dark blue", Color.FromRgb(0x00, 0x20, 0x60)),
        ("Purple", Color.FromRgb(0x70, 0x30, 0xA0)),
        ("Navy", Color.FromRgb(0x1F, 0x38, 0x64)),
        ("Teal", Color.FromRgb(0x00, 0x80, 0x80)),
        ("Dark green", Color.FromRgb(0x37, 0x56, 0x23)),
        ("Brown", Color.FromRgb(0x84, 0x3C, 0x0C)),
        // Qualania primary #0F4C81.
        ("Qualania blue", Color.FromRgb(0x0F, 0x4C, 0x81)),
    ];

    /// <summary>Foreground colour for the current selection/caret.</summary>
    internal static void Apply(RichTextBox editor, Color color)
        => editor.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(color));

    /// <summary>A text button with a dropdown popup holding the colour-swatch grid. The bar
    /// under the "A" shows the last colour picked.</summary>
    internal static Button Button(RichTextBox editor, bool forReply)
    {
        // Small horizontal bar under an "A", marking the last colour picked.
        var bar = new Border { Height = 4, Width = 16, Background = Brushes.Black, Margin = new Thickness(0, 1, 0, 0) };
        var icon = new StackPanel { Children = { new TextBlock { Text = "A", FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center }, bar } };
        var content = new StackPanel { Orientation = Orientation.Horizontal, Children = { icon, new TextBlock { Text = " Text colour ▾", VerticalAlignment = VerticalAlignment.Center } } };
        var button = new Button
        {
            Content = content,
            Padding = new Thickness(7, 2, 7, 2),
            Margin = new Thickness(2),
            Focusable = false,
            ToolTip = "Text colour of the selected text",
            Name = forReply ? "ReplyTextColor" : "NewTextColor"
        };
        // Five columns over twenty palette entries gives a four-row grid; adding entries adds
        // rows.
        var panel = new UniformGrid { Columns = 5, Margin = new Thickness(6) };
        var popup = new Popup
        {
            PlacementTarget = button,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = new Border { Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(0xC8, 0xC8, 0xC8)), BorderThickness = new Thickness(1), Child = panel }
        };

        foreach (var (name, color) in Palette)
        {
            var swatch = new Button
            {
                Width = 24,
                Height = 24,
                Margin = new Thickness(2),
                Focusable = false,
                ToolTip = name,
                Background = new SolidColorBrush(color),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x9A, 0x9A, 0x9A)),
                Tag = color
            };
            // Accessible name for the swatch, so UI automation can find it by its colour name.
            AutomationProperties.SetName(swatch, name);
            swatch.Click += (_, _) =>
            {
                // With an empty selection this sets the colour at the caret, so the next typed
                // text takes it.
                Apply(editor, color);
                // Each click makes a new brush; the bar keeps the last colour picked, starting
                // black to match the first palette entry.
                bar.Background = new SolidColorBrush(color);
                popup.IsOpen = false;
                // Returns focus to the editor after the popup closes so typing continues at the
                // coloured selection.
                editor.Focus();
            };
            panel.Children.Add(swatch);
        }

        // Toggles rather than only opens: with StaysOpen false a click outside closes the popup,
        // and a second click on the button closes it too.
        button.Click += (_, _) => popup.IsOpen = !popup.IsOpen;
        // The popup is stored on the button so callers can reach it, for example to close it.
        button.Tag = popup;
        return button;
    }
}
