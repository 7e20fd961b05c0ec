/*
 * Stores a product registration as JSON, converts PST mail items into MIME messages, and builds a
 * filtered tree of PST mail folders. RegistrationStore.Save trims and validates the input, then
 * calls Load so an existing record keeps its Id and registration time. It writes to a temporary
 * file before moving that file over the real one. PstEmlConverter.Convert starts from the item's
 * stored transport headers when they exist, fills fields from the PST item, builds the body and
 * attachments, and recurses into attached emails. PstMailFolders walks folders recursively, drops
 * non-mail folders and lifts the children of empty structural folders up a level.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Globalization;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using Microsoft.Data.Sqlite;
using MimeKit;
using XstReader;

namespace DesktopMail.Core;
public sealed class RegistrationStore
{
    private readonly string? directory;
    public RegistrationStore(string? directory = null) => this.directory = directory;
    /// <summary>
    /// When no directory is given, the file lives in Paths.ConfigDirectory.
    /// </summary>
    private string FilePath => Path.Combine(directory ?? Paths.ConfigDirectory, "triosync-registration.json");

    public ProductRegistration? Load()
    {
        // A missing file yields null, which Save treats as a first registration.
        if (!File.Exists(FilePath)) return null;
        var registration = JsonSerializer.Deserialize<ProductRegistration>(File.ReadAllText(FilePath)) ??
            throw new InvalidDataException("Registration is unreadable. The existing file has been retained.");
        // A record with an empty Id or a default timestamp is rejected like unparseable JSON, and
        // the file is left on disk.
        if (registration.Id == Guid.Empty || registration.RegisteredUtc == default)
            throw new InvalidDataException("Registration is unreadable. The existing file has been retained.");
        Validate(registration.Name, registration.Email);
        return registration;
    }

    public ProductRegistration Save(string name, string email, DateTimeOffset now)
    {
        name = name.Trim(); email = email.Trim();
        Validate(name, email);
        // Because Load throws on an unreadable file, Save fails as well instead of overwriting
        // that file.
        var existing = Load();
        // An existing record keeps its Id and RegisteredUtc, so now is used only for the first
        // save.
        var registration = existing is null
            ? new ProductRegistration(Guid.NewGuid(), name, email, now.ToUniversalTime())
            : existing with { Name = name, Email = email };
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Any leftover .tmp file is truncated by FileMode.Create; the target is replaced only
        // after the new JSON has been flushed to disk.
        var temporary = FilePath + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, registration);
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporary, FilePath, overwrite: true);
        return registration;
    }

    private static void Validate(string name, string email)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 150 || name.Any(char.IsControl))
            throw new ArgumentException("Enter your name (up to 150 characters).");
        if (string.IsNullOrWhiteSpace(email) || email.Length > 254 || email.Any(char.IsControl) ||
            !MailboxAddress.TryParse(email, out var parsed) || !parsed.Address.Equals(email, StringComparison.OrdinalIgnoreCase) ||
            email.IndexOf('@') <= 0 || email.EndsWith('@'))
            throw new ArgumentException("Enter a valid email address, such as name@example.com.");
    }
}

public static class PstEmlConverter
{
    private static string RtfToText(string rtf)
    {
        // The RTF string is loaded into a WPF FlowDocument as UTF-8 bytes, and its text is read
        // back as plain text.
        var document = new System.Windows.Documents.FlowDocument();
        var range = new System.Windows.Documents.TextRange(document.ContentStart, document.ContentEnd);
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(rtf));
        range.Load(stream, System.Windows.DataFormats.Rtf);
        return range.Text;
    }

    internal static void SetSourceMessageId(MimeMessage mail, string value)
    {
        // A blank value keeps whatever Message-ID came from the transport headers.
        if (string.IsNullOrWhiteSpace(value)) return;
        // If the setter rejects the value, a new ID is made from the first sender address, and the
        // original value is kept Base64-encoded in a custom header so it is not lost.
        try { mail.MessageId = value; }
        catch (ArgumentException)
        {
            mail.MessageId = MessageIds.New(mail.From.Mailboxes.FirstOrDefault()?.Address);
            mail.Headers.Add("X-Triosync-PST-Message-ID-Base64", System.Convert.ToBase64String(Encoding.UTF8.GetBytes(value)));
        }
    }

    public static MimeMessage Convert(XstMessage source, CancellationToken token, int depth = 0)
    {
        token.ThrowIfCancellationRequested();
        // The top-level message is depth 0, and each attached email adds one, so chains deeper
        // than 20 levels fail the whole conversion.
        if (depth > 20) throw new InvalidDataException("Too many nested attached messages.");

        /* The stored transport headers, when present, are loaded as the
           starting message; the fields below are then set from the PST item. */
        string raw = System.Convert.ToString(source.Properties[ElementProperties.PropertyCanonicalName.PidTagTransportMessageHeaders]?.Value);
        MimeMessage mail;
        if (!string.IsNullOrWhiteSpace(raw))
        {
            // The trimmed headers are followed by a blank line so the parser sees the end of the
            // headers and an empty body.
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(raw.TrimEnd() + "\r\n\r\n"));
            mail = MimeMessage.Load(stream, token);
        }
        else mail = new MimeMessage();

        // Collects created parts so they can be disposed together with the message if a later step
        // throws.
        var attachments = new List<MimeEntity>();
        try
        {
        mail.Subject = source.Subject ?? "";
        if (source.Date is { } date) mail.Date = new DateTimeOffset(date);
        SetSourceMessageId(mail, source.InternetMessageId);
        var recipients = source.Recipients;
        // The sender becomes a one-element sequence; AddRecipients leaves From alone when the
        // headers already filled it.
        AddRecipients(mail.From, recipients.Sender is null ? Array.Empty<XstRecipient>() : [recipients.Sender]);
        AddRecipients(mail.To, recipients.To);
        AddRecipients(mail.Cc, recipients.Cc);
        AddRecipients(mail.Bcc, recipients.Bcc);
        // Sender or recipient text that gave no usable address is kept raw in custom headers.
        if (mail.From.Count == 0 && !string.IsNullOrWhiteSpace(source.From))
            mail.Headers.Add("X-Triosync-PST-Sender", source.From);
        if (mail.To.Count == 0 && !string.IsNullOrWhiteSpace(source.To))
            mail.Headers.Add("X-Triosync-PST-Recipients", source.To);
        mail.Headers.Add("X-Triosync-Origin", "Converted from PST; original PST retained");

        var body = source.Body;
        var builder = new BodyBuilder();
        if (body is null) builder.TextBody = "";
        else if (body.Format.ToString() == "Html")
        {
            var html = body.Text ?? "";
            builder.HtmlBody = html;
            // The HTML body is kept whole, but the plain-text version is built from at most its
            // first 500,000 characters.
            builder.TextBody = HtmlMail.ToPlainText(html.Length > 500_000 ? html[..500_000] : html);
        }
        else if (body.Format.ToString() == "Rtf")
        {
            var rtf = body.Text ?? "";
            builder.TextBody = RtfToText(rtf);
            // The text from the RTF loses formatting, so the original RTF is also attached.
            builder.Attachments.Add("Original message body.rtf", Encoding.UTF8.GetBytes(rtf), new ContentType("application", "rtf"));
        }
        else builder.TextBody = body.Text ?? "";

        foreach (var attachment in source.Attachments ?? [])
        {
            token.ThrowIfCancellationRequested();
            if (attachment.IsEmail)
            {
                // The attached email is converted recursively and wrapped as an attachment part;
                // Path.GetFileName strips any directory part from the stored name.
                var nested = new MessagePart
                {
                    Message = Convert(attachment.AttachedEmailMessage!, token, depth + 1),
                    ContentDisposition = new ContentDisposition(ContentDisposition.Attachment)
                    {
                        FileName = Path.GetFileName(attachment.FileNameForSaving ?? "Attached message.eml")
                    }
                };
                attachments.Add(nested);
                builder.Attachments.Add(nested);
                continue;
            }
            // An attachment that is neither an email nor a file aborts conversion of the whole
            // message.
            if (!attachment.IsFile)
                throw new InvalidDataException("Unsupported PST attachment type; message left in PST for review.");
            string tempPath = Path.Combine(Path.GetTempPath(), "triosync-pst-" + Guid.NewGuid().ToString("N"));
            // The content goes to a uniquely named temp file opened with DeleteOnClose, so the
            // file disappears when the stream is disposed.
            var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 64 * 1024, FileOptions.DeleteOnClose);
            try
            {
                // Rewinding makes the MIME content read from the first byte that was written.
                attachment.SaveToStream(stream); stream.Position = 0;
                string name = Path.GetFileName(attachment.FileNameForSaving ?? "attachment");
                // GetFileName returns empty when the stored name ends with a path separator.
                if (string.IsNullOrEmpty(name)) name = "attachment";
                // The content type is guessed from the file-name extension.
                var part = new MimePart(ContentType.Parse(MimeTypes.GetMimeType(name)))
                {
                    Content = new MimeContent(stream),
                    FileName = name,
                    ContentTransferEncoding = ContentEncoding.Base64
                };
                attachments.Add(part);
                // Parts with a content ID become linked resources with the angle brackets removed;
                // all other parts are ordinary attachments.
                if (attachment.HasContentId) { part.ContentId = attachment.ContentId.Trim(['<','>']); builder.LinkedResources.Add(part); }
                else builder.Attachments.Add(part);
            }
            catch { stream.Dispose(); throw; }
        }
        mail.Body = builder.ToMessageBody();
        return mail;
        }
        catch { mail.Dispose(); foreach (var stream in attachments) stream.Dispose(); throw; }
    }

    /* Recipients already present from the transport headers take precedence;
       otherwise only parseable addresses from the PST item are added. */
    internal static void AddRecipients(InternetAddressList target, IEnumerable<XstRecipient>? recipients)
    {
        // A list that already holds addresses, such as one taken from the transport headers, is
        // left as it is.
        if (target.Count > 0 || recipients is null) return;
        foreach (var recipient in recipients)
            if (!string.IsNullOrWhiteSpace(recipient.Address) &&
                MailboxAddress.TryParse(recipient.Address, out var parsed) && parsed.Address.Contains('@'))
                target.Add(new MailboxAddress(recipient.DisplayName ?? "", parsed.Address));
    }
}

/* Only mail folders are listed: hidden folders, folders with a non-mail
   container class and known non-mail folders are skipped, and empty
   top-level structural folders are replaced by their children. */
public static class PstMailFolders
{
    /// <summary>
    /// A kept folder together with its already filtered subfolders.
    /// </summary>
    public sealed record Entry(XstFolder Folder, Entry[] Children);
    /// <summary>
    /// Names are matched ignoring case and include some French folder names.
    /// </summary>
    private static readonly HashSet<string> NonMailNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Contacts", "Calendar", "Tasks", "Notes", "Journal", "RSS Feeds", "Sync Issues", "Conversation Action Settings",
        "Quick Step Settings", "Suggested Contacts", "Racine (pour la recherche)", "Search Root", "Finder"
    };
    /// <summary>
    /// A blank class counts as mail, as do "IPF.Note" and names under "IPF.Note." such as
    /// "IPF.Note.X". "IPF.Contact" and "IPF.Notes" do not.
    /// </summary>
    public static bool IsMailClass(string? value) =>
        string.IsNullOrWhiteSpace(value) || value.Equals("IPF.Note", StringComparison.OrdinalIgnoreCase)
        || value.StartsWith("IPF.Note.", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The root itself never becomes an entry; only its filtered descendants do.
    /// </summary>
    public static Entry[] Read(XstFolder root) => Children(root);

    private static Entry[] Children(XstFolder parent)
    {
        var result = new List<Entry>();
        foreach (var folder in parent.Folders)
        {
            string name = folder.DisplayName;
            // Names beginning with IPM_ are skipped, except IPM_SUBTREE, which is handled as a
            // structural folder below.
            if (name.StartsWith("IPM_", StringComparison.OrdinalIgnoreCase) &&
                !name.Equals("IPM_SUBTREE", StringComparison.OrdinalIgnoreCase)) continue;
            if (NonMailNames.Contains(name)) continue;
            if (folder.Properties[ElementProperties.PropertyCanonicalName.PidTagAttributeHidden]?.Value is true) continue;
            if (!IsMailClass(Convert.ToString(folder.Properties[ElementProperties.PropertyCanonicalName.PidTagContainerClass]?.Value))) continue;
            // A folder counts as structural only if it holds no items directly and has one of
            // these names. For example, root → "Top of Outlook data file" (0 items) → Inbox, Sent
            // gives Inbox and Sent at the top level.
            bool structural = folder.ContentCount == 0 && (name.Equals("Top of Outlook data file", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Top of Personal Folders", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Début du fichier de données Outlook", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("IPM_SUBTREE", StringComparison.OrdinalIgnoreCase));
            // Subfolders are filtered before the structural check, so lifted children have already
            // passed every filter.
            var subfolders = Children(folder);
            if (structural) { result.AddRange(subfolders); continue; }
            result.Add(new Entry(folder, subfolders));
        }
        // Each level is sorted by FolderRow.SortPriority and then by name ignoring case, including
        // children lifted from structural folders.
        return result.OrderBy(entry => FolderRow.SortPriority(entry.Folder.DisplayName))
            .ThenBy(entry => entry.Folder.DisplayName, StringComparer.OrdinalIgnoreCase).ToArray();
    }
}

/// <summary>
/// A flat list row for a PST message; Body is optional and defaults to null.
/// </summary>
public sealed record PstCachedMessage(int Index, string From, string To, string Subject,
                                       string DateUtc, bool IsRead, bool HasAttachments,
                                       string? Body = null);
