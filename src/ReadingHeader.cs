/*
 * Static helpers that turn message data into the strings, colors, brushes and flags the reading
 * pane shows for a sender, a sent time, HTML content and attachments. They share no state beyond a
 * fixed avatar palette, so calls can come in any order. Where input is missing they fall back to
 * "?", the "FILE" badge or -1.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Media;
using MimeKit;

namespace DesktopMail;

internal static class ReadingHeader
{
    /// <summary>
    /// Indexed by AvatarColor's hash, so reordering or resizing this palette reassigns every
    /// sender's color.
    /// </summary>
    private static readonly Color[] AvatarColors =
    {
        Color.FromRgb(0x6B, 0x3A, 0x2E), Color.FromRgb(0x0F, 0x6C, 0xBD),
        Color.FromRgb(0x10, 0x7C, 0x10), Color.FromRgb(0x8A, 0x2B, 0x8C),
        Color.FromRgb(0xC2, 0x39, 0x34), Color.FromRgb(0x00, 0x78, 0x7A),
        Color.FromRgb(0x5C, 0x2E, 0x91), Color.FromRgb(0x98, 0x6F, 0x0B),
        Color.FromRgb(0x40, 0x4F, 0x9E), Color.FromRgb(0xA0, 0x40, 0x6A),
    };

    internal static string Initials(string? name, string? address)
    {
        // Splits on whitespace, commas, dots, underscores and hyphens and keeps only pieces
        // starting with a letter or digit: "sales, east" gives "SE", while "(team)" yields no
        // words.
        var words = Regex.Split(name ?? "", @"[\s,._\-]+")
            .Where(w => w.Length > 0 && char.IsLetterOrDigit(w[0])).ToArray();
        if (words.Length >= 2)
            return $"{char.ToUpperInvariant(words[0][0])}{char.ToUpperInvariant(words[^1][0])}".Trim();
        if (words.Length == 1) return char.ToUpperInvariant(words[0][0]).ToString();
        // With no usable name, uses the first character before '@', so local part "info" gives
        // "I".
        var local = (address ?? "").Split('@')[0].Trim();
        return local.Length > 0 ? char.ToUpperInvariant(local[0]).ToString() : "?";
    }

    // Deterministic per key.
    internal static Color AvatarColor(string? key)
    {
        // unchecked lets the multiply-add wrap on long keys; masking with int.MaxValue clears the
        // sign bit so the modulo index is never negative.
        unchecked
        {
            int hash = 17;
            // Lower-casing makes the color case-insensitive; a null or empty key keeps hash 17 and
            // picks index 7.
            foreach (char ch in (key ?? "").ToLowerInvariant()) hash = hash * 31 + ch;
            return AvatarColors[(hash & int.MaxValue) % AvatarColors.Length];
        }
    }

    /// <summary>
    /// The address alone is shown when the name is blank or repeats it ignoring case, the name
    /// alone when there is no address.
    /// </summary>
    internal static string SenderLine(string? name, string? address)
        => string.IsNullOrWhiteSpace(name) || name.Equals(address, StringComparison.OrdinalIgnoreCase)
            ? address!
            : string.IsNullOrWhiteSpace(address) ? name : $"{name} <{address}>";

    // Time column: time today, weekday + time this week,
    // weekday + date + time otherwise.
    internal static string TimeText(DateTimeOffset sent, DateTime? now = null)
    {
        // Compares local calendar days; now only sets the reference day. Mail from exactly seven
        // days ago gets the full date, and a date after today takes the weekday form.
        var local = sent.LocalDateTime;
        var today = (now ?? DateTime.Now).Date;
        if (local.Date == today) return local.ToString("t");
        return local.Date > today.AddDays(-7) ? $"{local:ddd} {local:t}" : $"{local:ddd} {local:d} {local:t}";
    }

    internal static bool HasRemotePictures(string? html)
    {
        if (string.IsNullOrEmpty(html)) return false;
        // Counts only img sources starting with http:, https: or a protocol-relative //; relative
        // paths don't match.
        try
        {
            // absolute image URLs; data: sources are already local.
            return Regex.IsMatch(html,
                @"<img\b[^>]*\bsrc\s*=\s*[""']?\s*(https?:)?//", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(200));
        }
        catch (RegexMatchTimeoutException) { return true; } // hostile/pathological HTML: prompt
    }

    // Content length without reading the content into memory: base64 lines carry
    // 57 bytes in 76 characters plus CRLF, so the decoded size is about 57/78 of the stream.
    internal static long EstimatedSize(MimeEntity entity)
    {
        try
        {
            // Only a MimePart with a seekable stream is measured; a 7800-character base64 stream
            // estimates 7800*57/78 = 5700 bytes.
            if (entity is MimePart part && part.Content?.Stream is { CanSeek: true } content)
                return part.ContentTransferEncoding == ContentEncoding.Base64
                    ? content.Length * 57 / 78
                    : content.Length;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or ObjectDisposedException) { }
        return -1;
    }

    internal static string SizeText(long bytes) => DesktopMail.Core.MailRow.SizeText(bytes);

    // File-type badge for attachment chips.
    internal static string AttachmentKind(string fileName)
        => Path.GetExtension(fileName ?? "").ToLowerInvariant() switch
        {
            ".pdf" => "PDF",
            ".doc" or ".docx" or ".rtf" or ".odt" => "DOC",
            ".xls" or ".xlsx" or ".csv" or ".ods" => "XLS",
            ".ppt" or ".pptx" or ".odp" => "PPT",
            ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".tif" or ".tiff" or ".webp" or ".heic" => "IMG",
            ".zip" or ".rar" or ".7z" or ".gz" => "ZIP",
            ".eml" or ".msg" => "MAIL",
            ".ics" => "CAL",
            ".txt" or ".log" => "TXT",
            _ => "FILE",
        };

    internal static Brush AttachmentBrush(string kind)
    {
        var brush = new SolidColorBrush(kind switch
        {
            "PDF" => Color.FromRgb(0xC4, 0x31, 0x2B),
            "DOC" => Color.FromRgb(0x18, 0x5A, 0xBD),
            "XLS" => Color.FromRgb(0x10, 0x7C, 0x41),
            "PPT" => Color.FromRgb(0xC4, 0x3E, 0x1C),
            "IMG" => Color.FromRgb(0x8A, 0x2B, 0x8C),
            "ZIP" => Color.FromRgb(0x98, 0x6F, 0x0B),
            "MAIL" => Color.FromRgb(0x0F, 0x6C, 0xBD),
            "CAL" => Color.FromRgb(0x00, 0x78, 0x7A),
            _ => Color.FromRgb(0x61, 0x61, 0x61),
        });
        // Freezing makes the brush immutable, so it can be shared and used off the UI thread.
        brush.Freeze();
        return brush;
    }
}
