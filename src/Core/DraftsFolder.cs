using System.IO;
using System.Text;

namespace DesktopMail.Core;

using MimeKit;

/// <summary>
/// The Drafts folder, and how Quatevik tells an actual IMAP Drafts folder apart from its own
/// local one. The local one is named (`[Local] Drafts`) well away from anything a server could
/// plausibly offer.
/// </summary>
public static class DraftsFolder
{
    public const string LocalName = "[Local] Drafts";

    /// <summary>Whether a server folder name means Drafts (locale aside, these are the names servers actually use).</summary>
    public static bool IsServerDrafts(string? name) => !string.IsNullOrWhiteSpace(name) &&
        !name.Equals(LocalName, StringComparison.OrdinalIgnoreCase) &&
        (name.ToUpperInvariant() is "DRAFTS" or "DRAFT" or "[GMAIL]/DRAFTS" or "[GOOGLE MAIL]/DRAFTS" or "INBOX.DRAFTS" or "INBOX/DRAFTS");

    /// <summary>Whether a folder name is any of Quatevik's Drafts folders (local or IMAP).</summary>
    public static bool IsDrafts(string? name) => name is LocalName || IsServerDrafts(name);

    /// <summary>Folder rows, with the local Drafts folder added (or counted into the server's one) when there are local drafts.</summary>
    public static List<FolderRow> Merge(IEnumerable<FolderRow> rows, int localDrafts)
    {
        // Drops any earlier local entry, so merging twice never lists the local folder twice.
        var list = rows.Where(r => r.FullName != LocalName).ToList();
        int i = list.FindIndex(r => IsServerDrafts(r.FullName));
        if (i < 0)
        {
            // Added even when localDrafts is 0, with "local" standing in the UidValidity position.
            list.Add(new FolderRow(LocalName, "local", localDrafts));
        }
        else
        {
            var f = list[i];
            // The server unread badge is hidden because the count now includes local drafts that
            // have no unread state.
            list[i] = new FolderRow(f.FullName, f.UidValidity, f.Count + localDrafts) { ServerUnread = f.ServerUnread, ShowServerUnread = false, CountCheckedAt = f.CountCheckedAt };
        }
        return list;
    }

    /// <summary>
    /// A server-Drafts message as a local draft (to edit and send locally). The attachments are
    /// saved into <paramref name="attachmentRoot"/> immediately, so the returned draft is self-contained.
    /// </summary>
    public static SavedDraft FromServerMessage(MimeMessage message, string attachmentRoot)
    {
        var id = Guid.NewGuid();
        string folder = Path.Combine(attachmentRoot, id.ToString("N"));
        var paths = new List<string>();
        foreach (var part in message.Attachments.OfType<MimePart>())
        {
            // Created only inside the loop, so a message without attachments leaves no empty
            // folder behind.
            Directory.CreateDirectory(folder);
            // paths.Count gives each nameless attachment a distinct fallback such as
            // "attachment-2".
            string name = SafeName(part.FileName ?? part.ContentType.Name ?? "attachment", paths.Count);
            string path = Unique(Path.Combine(folder, name));
            // A part with no content still leaves an empty file, so the paths list keeps one entry
            // per attachment.
            using (var output = File.Create(path)) part.Content?.DecodeTo(output);
            paths.Add(path);
        }
        string text = message.TextBody ?? (message.HtmlBody is { } h ? HtmlMail.ToPlainText(h) : "");
        string rtf = PlainTextRtf(text);
        // The RTF is plain ASCII by construction, so ASCII encoding loses nothing before Base64.
        return new SavedDraft(id, message.To.ToString(), message.Cc.ToString(),
            message.Subject ?? "", Convert.ToBase64String(Encoding.ASCII.GetBytes(rtf)), paths.ToArray(), null,
            DateTimeOffset.Now, "Draft", message.Bcc.ToString(), false, null, null, null,
            message.Importance == MessageImportance.High ? "High" : message.Importance == MessageImportance.Low ? "Low" : "Normal");
    }

    /// <summary>A paragraph per line, in the editor's own RTF dialect (escaped, ASCII-only: ≤127 raw, else \uN? so any reader takes it).</summary>
    public static string PlainTextRtf(string text)
    {
        var sb = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Segoe UI;}}\f0\fs22 ");
        // CRLF is replaced before lone CR, so "\r\n" becomes one break, not two.
        string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            foreach (char c in lines[i])
            {
                switch (c)
                {
                    case '\\': case '{': case '}': sb.Append('\\').Append(c); break;
                    case '\t': sb.Append(@"\tab "); break;
                    default:
                        if (c > 127) sb.Append(@"\u").Append((short)c).Append('?'); else sb.Append(c);
                        break;
                }
            }
            // \par goes between lines only, so a trailing newline yields one empty last paragraph
            // and no extra one.
            if (i < lines.Length - 1) sb.Append(@"\par ");
        }
        return sb.Append('}').ToString();
    }

    private static string SafeName(string name, int index)
    {
        // GetFileName strips any directory parts from the sender's name so a file cannot land
        // outside the folder; trailing dots are removed as Windows drops them.
        string cleaned = string.Concat(Path.GetFileName(name).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim().TrimEnd('.');
        return cleaned.Length == 0 ? $"attachment-{index + 1}" : cleaned;
    }

    private static string Unique(string path)
    {
        if (!File.Exists(path)) return path;
        string dir = Path.GetDirectoryName(path)!, stem = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
        // Example: "report.pdf" taken gives "report (2).pdf", then "report (3).pdf".
        for (int n = 2; ; n++) { string candidate = Path.Combine(dir, $"{stem} ({n}){ext}"); if (!File.Exists(candidate)) return candidate; }
    }
}
