/*
 * Stores a WPF FlowDocument as a Base64 string of its XamlPackage form and rebuilds it, so Save
 * and Load are inverses. Signature images are read from disk with size limits and re-encoded to
 * PNG bytes.
 */
#nullable enable
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;

namespace DesktopMail.Core;

public static class RichContent
{
    public static string Save(FlowDocument document)
    {
        using var stream = new MemoryStream();
        // XamlPackage keeps embedded images together with the text, and Base64 lets the package be
        // stored as a string.
        new TextRange(document.ContentStart, document.ContentEnd).Save(stream, DataFormats.XamlPackage);
        return Convert.ToBase64String(stream.ToArray());
    }

    public static FlowDocument Load(string? package, string fallback = "")
    {
        // Loading replaces the whole range, so the fallback text survives only when package is
        // null or empty. A malformed Base64 string throws a FormatException.
        var document = new FlowDocument(new Paragraph(new Run(fallback)));
        if (!string.IsNullOrEmpty(package))
            using (var stream = new MemoryStream(Convert.FromBase64String(package)))
                new TextRange(document.ContentStart, document.ContentEnd).Load(stream, DataFormats.XamlPackage);
        return document;
    }

    public static byte[] ImageBytes(Image image)
    {
        // Any BitmapSource is re-encoded as PNG, whatever its original format was.
        if (image.Source is not BitmapSource source) throw new InvalidOperationException("Unsupported signature image.");
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    public static Image ReadImage(string path, double width = 240)
    {
        if (new FileInfo(path).Length > 5_000_000) throw new ArgumentException("Choose an image smaller than 5 MB.");
        using var file = File.OpenRead(path);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        // Decoding images wider than 1,200 pixels at 1,200 pixels wide caps memory for large photos.
        var pixelWidth = BitmapDecoder.Create(file, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0].PixelWidth;
        // The width probe reads from the same stream, so the position must go back to zero before
        // BitmapImage reads it.
        file.Position = 0;
        if (pixelWidth > 1_200) image.DecodePixelWidth = 1_200;
        image.StreamSource = file;
        image.EndInit();
        // OnLoad finishes decoding at EndInit, so the stream can be disposed on return; freezing
        // makes the bitmap usable from other threads.
        image.Freeze();
        // The width is capped at both the requested width and the bitmap's own width, so small
        // images are never enlarged.
        return new Image { Source = image, Width = Math.Min(width, image.Width), Stretch = System.Windows.Media.Stretch.Uniform };
    }
}
