using System.Text.RegularExpressions;
using MimeKit;

namespace DesktopMail;

/// <summary>Attachments opened from a saved message are written to a temporary folder of their
/// own; the .eml file itself is only read.</summary>
internal static class AttachmentFiles
{
    public static async Task<string> PrepareOpenAsync(string emlPath, int index, string fileName)
    {
        using var message = await MimeMessage.LoadAsync(emlPath);
        var part = message.Attachments.ElementAtOrDefault(index)
            ?? throw new InvalidOperationException("The attachment is no longer in the saved message.");
        var safe = string.Concat((Path.GetFileName(fileName) ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim(' ', '.');
        if (safe.Length == 0) safe = "attachment";
        var folder = Path.Combine(Path.GetTempPath(), "DesktopMail", "Attachments", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, safe);
        await using (var output = File.Create(path))
        {
            if (part is MimePart mime) await mime.Content.DecodeToAsync(output);
            else if (part is MessagePart attached) await attached.Message.WriteToAsync(output);
        }
        return path;
    }
}

/// <summary>Finds the words that promise an attachment, so a send without one can be questioned.</summary>
internal static class AttachmentReminder
{
    private static readonly Regex Words = new(
        @"\b(attached|attachment|attachments|attaching|enclosed|see the file|I attach|I've attached|I have attached)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));

    /// <summary>The first such word in the body, then in the subject (null when there is no
    /// subject to check); null when none is found.</summary>
    public static string? Mention(string body, string? subject)
    {
        foreach (var text in new[] { body ?? "", subject ?? "" })
        {
            try
            {
                var match = Words.Match(text);
                if (match.Success) return match.Value;
            }
            catch (RegexMatchTimeoutException) { }
        }
        return null;
    }
}
