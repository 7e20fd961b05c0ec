using System.Net;
using System.Text.RegularExpressions;

namespace DesktopMail.Core;

/// <summary>Summarizes HTML or plain text into a safe, single List row first line.</summary>
public static class MailListPreview
{
    public static string FirstLine(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        // Decoding only the first 2,048 characters bounds cost on large bodies; the first line
        // almost always lies within that cut.
        text = WebUtility.HtmlDecode(text.Length > 2_048 ? text[..2_048] : text);
        // Lines that are only whitespace collapse to empty after trimming and are skipped, so the
        // row shows the first line with visible text.
        var first = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(s => Regex.Replace(s, @"\s+", " ").Trim())
            .FirstOrDefault(s => s.Length > 0) ?? "";
        // A 200-character line becomes its first 180 characters plus an ellipsis, 181 characters
        // in all.
        return first.Length <= 180 ? first : first[..180] + "…";
    }
}
