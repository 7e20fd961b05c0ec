using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DesktopMail;

/// <summary>A read-only look at an attachment held in memory: pictures and text are shown here,
/// anything else is left to Open or Save.</summary>
public sealed class AttachmentPreviewWindow : Window
{
    public AttachmentPreviewWindow(string fileName, string mimeType, byte[] data)
    {
        Title = fileName;
        Width = 900;
        Height = 680;
        MinWidth = 400;
        MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;

        UIElement body;
        try
        {
            if (mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(data);
                image.EndInit();
                image.Freeze();
                body = new ScrollViewer
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = new Image { Source = image, Stretch = Stretch.None }
                };
            }
            else if (mimeType.StartsWith("text/", StringComparison.OrdinalIgnoreCase) || mimeType is "application/json" or "application/xml")
                body = new TextBox
                {
                    Text = Encoding.UTF8.GetString(data), IsReadOnly = true, FontFamily = new FontFamily("Consolas"),
                    TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, BorderThickness = new Thickness(0)
                };
            else
                body = Message("There is no preview for this kind of file (" + mimeType + "). Use Open or Save as.");
        }
        catch (Exception ex) when (ex is NotSupportedException or IOException or ArgumentException or InvalidOperationException)
        {
            body = Message("This attachment could not be shown: " + ex.Message);
        }
        var close = new Button { Content = "Close", Width = 90, Height = 28, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        var root = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        root.Children.Add(body);
        Content = root;
    }

    private static TextBlock Message(string text) =>
        new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8), Foreground = Brushes.DimGray };
}
