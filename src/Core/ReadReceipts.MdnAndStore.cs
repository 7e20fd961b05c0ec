using System.IO;
using System.Text;
using System.Text.Json;
using MimeKit;

namespace DesktopMail.Core;

/// <summary>MDN (RFC 3798) read receipts: requesting with the same
/// <c>Disposition-Notification-To</c> Gmail and Outlook use, answering an incoming
/// request, and recording the answers that arrive.</summary>
public static class ReadReceipts
{
    public const string RequestHeader = "Disposition-Notification-To";

    /// <summary>How long a sent message stays watched for receipts.</summary>
    public static readonly TimeSpan TrackFor = TimeSpan.FromDays(30);

    /// <summary>Asks for a receipt from every recipient: the header names the same
    /// mailbox the From address uses.</summary>
    public static void Request(MimeMessage mail)
    {
        var from = mail.From.Mailboxes.FirstOrDefault()
            ?? throw new InvalidOperationException("The message has no sender.");
        mail.Headers.Remove(RequestHeader);
        // Any earlier request header is removed first, so calling this twice still leaves exactly
        // one, naming the first From mailbox without whatever else the From header carries.
        mail.Headers.Add(RequestHeader, new MailboxAddress(from.Name, from.Address).ToString());
        MessageIds.Ensure(mail); // a receipt without a Message-ID cannot be matched
    }

    /// <summary>The address a message asks for a receipt to, or null when it asks for none.</summary>
    public static MailboxAddress? RequestedBy(HeaderList headers)
    {
        // The indexer gives the first header of this name; null or blank means no receipt was
        // asked for.
        var raw = headers[RequestHeader];
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            // Only a mailbox with an '@' can be answered, so a list holding just a bare name
            // yields null.
            return InternetAddressList.Parse(raw).Mailboxes.FirstOrDefault(m => m.Address.Contains('@'));
        }
        catch (ParseException)
        {
            return null;
        }
    }

    /// <summary>Whether to send a receipt to <c>to</c>, the address the message asks
    /// it be sent to: "" for no, "Send" to send it at once, "Ask" to ask first.</summary>
    public static string Decide(string mode, string folder, string messageId,
        MailboxAddress? to, string sender, string me, bool answered)
    {
        // Checks run cheapest first; any "" stops everything, so a message without a Message-ID,
        // already answered, or in "Never" mode never gets a receipt.
        if (to is null || messageId.Trim('<', '>').Length == 0 || answered || mode == "Never") return "";
        if (!SenderIdentity.IsIncomingFolder(folder) || IsJunk(folder)) return "";
        // A request pointing back at this account, or a message this account sent itself, would
        // answer ourselves.
        if (to.Address.Equals(me, StringComparison.OrdinalIgnoreCase)
            || sender.Equals(me, StringComparison.OrdinalIgnoreCase)) return "";
        // Sending at once needs "Always" and a receipt address equal to the sender; a receipt
        // redirected to another mailbox always falls back to asking.
        return mode == "Always" && to.Address.Equals(sender, StringComparison.OrdinalIgnoreCase)
            ? "Send" : "Ask";
    }

    /// <summary>
    /// Only the last path segment counts, with either slash as separator, so "Inbox/Spam" is junk
    /// but "Spam/Clients" is not.
    /// </summary>
    private static bool IsJunk(string folder) =>
        folder.Replace('\\', '/').Split('/').Last().ToUpperInvariant()
            is "JUNK" or "JUNK E-MAIL" or "JUNK EMAIL" or "SPAM" or "BULK MAIL";

    /// <summary>The machine-readable part of a receipt on its way back.</summary>
    public static ParsedReceipt? Parse(MimeMessage message)
    {
        // A real receipt is always multipart.
        if (message.Body is not Multipart) return null;
        // Only the first disposition-notification part is read; any later ones are ignored.
        var part = message.BodyParts.OfType<MimePart>().FirstOrDefault(p =>
            p.ContentType.MimeType.Equals("message/disposition-notification", StringComparison.OrdinalIgnoreCase));
        if (part?.Content is null) return null;

        using var buffer = new MemoryStream();
        part.Content.DecodeTo(buffer);
        var fields = Fields(Encoding.UTF8.GetString(buffer.ToArray()));
        // Angle brackets and spaces are stripped so the id compares equal to the bare form the
        // store keeps.
        var original = fields.GetValueOrDefault("original-message-id", "").Trim().Trim('<', '>').Trim();
        if (original.Length == 0) return null; // nothing to match to

        var recipient = fields.GetValueOrDefault("final-recipient",
            fields.GetValueOrDefault("original-recipient", ""));
        var semi = recipient.IndexOf(';');
        if (semi >= 0) recipient = recipient[(semi + 1)..];
        recipient = recipient.Trim().Trim('<', '>');
        // A receipt that somehow omits the mailbox still tells us it was read.
        if (!recipient.Contains('@'))
            recipient = message.From.Mailboxes.FirstOrDefault()?.Address ?? "";

        var disposition = fields.GetValueOrDefault("disposition", "");
        var slash = disposition.IndexOf(';');
        // "manual-action/MDN-sent-manually; displayed" gives "displayed"; without a ';' the first
        // word before any '/' is used instead.
        var action = (slash >= 0 ? disposition[(slash + 1)..] : disposition)
            .Split('/')[0].Trim().ToLowerInvariant();
        if (action.Length == 0) return null;

        // A missing Date header parses as MinValue, so the time of parsing stands in.
        return new ParsedReceipt(original, recipient.ToLowerInvariant(), action,
            message.Date == DateTimeOffset.MinValue ? DateTimeOffset.UtcNow : message.Date);
    }

    private static Dictionary<string, string> Fields(string text)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? last = null;
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            // A line starting with space or tab continues the previous field; after a duplicate or
            // malformed line there is no field to continue, so it is dropped.
            if (raw.Length > 0 && (raw[0] == ' ' || raw[0] == '\t') && last is not null)
            {
                fields[last] += " " + raw.Trim(); // continuation
                continue;
            }
            var colon = raw.IndexOf(':');
            // A line with no colon, or one starting with it, ends any continuation.
            if (colon <= 0) { last = null; continue; }
            last = raw[..colon].Trim();
            // The first copy of a field wins; later copies and their continuation lines are
            // ignored.
            if (!fields.ContainsKey(last)) fields[last] = raw[(colon + 1)..].Trim();
            else last = null; // a second copy of the same field is not ours
        }
        return fields;
    }

    /// <summary>A receipt for <paramref name="original"/>, answering for the open account.</summary>
    public static MimeMessage Build(MimeMessage original, MailboxAddress me, MailboxAddress to,
        bool automatic, DateTimeOffset readAt)
    {
        // Stored without brackets; they are added back only where Original-Message-ID needs them.
        var id = (original.MessageId ?? "").Trim('<', '>');
        var mail = new MimeMessage();
        mail.From.Add(new MailboxAddress(me.Name, me.Address));
        mail.To.Add(to);
        mail.Subject = "Read: " + original.Subject;
        mail.Date = readAt;
        // With no Message-ID the receipt still goes out, but carries no threading headers and no
        // Original-Message-ID, so the asker's Parse returns null for it.
        if (id.Length > 0)
        {
            mail.InReplyTo = id;
            mail.References.Add(id);
        }
        mail.Headers.Add("Auto-Submitted", "auto-replied"); // no one should answer a receipt

        var addressed = string.Join("; ", original.To.Mailboxes.Concat(original.Cc.Mailboxes)
            .Select(m => m.Address));
        var body = new TextPart("plain")
        {
            Text = $"Your message\r\n\r\n  To: {addressed}\r\n  Subject: {original.Subject}\r\n"
                 + $"  Sent: {(original.Date == DateTimeOffset.MinValue ? "" : original.Date.ToString("f"))}"
                 + $"\r\n\r\nwas read on {readAt.LocalDateTime:f}.\r\n"
        };
        // RFC 3798 section 3.1 sub-headers.
        var notification =
            "Reporting-UA: Quatevik\r\n" +
            "Final-Recipient: rfc822;" + me.Address + "\r\n" +
            (id.Length > 0 ? "Original-Message-ID: <" + id + ">\r\n" : "") +
            "Disposition: " + (automatic
                ? "automatic-action/MDN-sent-automatically" : "manual-action/MDN-sent-manually") +
            "; displayed\r\n";
        // Seven-bit is declared, so the sub-headers must stay ASCII; an address with other
        // characters would break that.
        var receipt = new MimePart("message", "disposition-notification")
        {
            Content = new MimeContent(new MemoryStream(Encoding.UTF8.GetBytes(notification))),
            ContentTransferEncoding = ContentEncoding.SevenBit,
        };
        // The multipart/report body keeps the human text first and the machine part second.
        mail.Body = new MultipartReport("disposition-notification") { body, receipt };
        return mail;
    }
}

/// <summary>Tracked sent messages and the receipts they have collected, kept as JSON
/// beside the other per-account records.</summary>
public sealed class ReadReceiptStore(MessageStorage storage)
{
    private readonly MessageStorage storage = storage;
    /// <summary>
    /// Static, so every store instance in the process shares one lock; it does not guard other
    /// processes.
    /// </summary>
    private static readonly object Gate = new();

    private string Folder => Path.Combine(storage.Root, "ReadReceipts");
    private string SentPath => Path.Combine(Folder, "requested.json");
    private string AnsweredPath => Path.Combine(Folder, "answered.json");

    public IReadOnlyList<ReadReceiptItem> Load() =>
        Read<List<ReadReceiptItem>>(SentPath) ?? [];

    public ReadReceiptItem Add(Guid id, string messageId, string subject,
        IEnumerable<string> recipients, DateTimeOffset sent)
    {
        // Recipients are lowercased, trimmed, deduplicated, and anything without '@' is dropped
        // before being joined with ", ".
        var item = new ReadReceiptItem(id, messageId.Trim('<', '>'), subject,
            string.Join(", ", recipients.Select(r => r.Trim().ToLowerInvariant())
                .Where(r => r.Contains('@')).Distinct()), sent.ToUniversalTime(), null);
        lock (Gate)
            Write(SentPath, (ReadForUpdate<List<ReadReceiptItem>>(SentPath) ?? [])
                .Where(i => i.Id != id).Append(item).ToArray());
        return item;
    }

    public void Remove(Guid id)
    {
        lock (Gate)
        {
            var items = Load();
            if (items.Any(i => i.Id == id))
                Write(SentPath, items.Where(i => i.Id != id).ToArray());
        }
    }

    public ReadReceiptItem? Find(string? messageId)
    {
        var id = (messageId ?? "").Trim().Trim('<', '>');
        return id.Length == 0 ? null
            : Load().LastOrDefault(i => i.MessageId.Equals(id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Looks for receipts to a tracked message that have not been seen yet and
    /// stores them with the ones already known, one per recipient.</summary>
    public ReadReceiptItem Check(MailIndex index, ReadReceiptItem item)
    {
        // Files already recorded are skipped, so each Check costs only the new candidates.
        var known = item.AllReads.Select(r => r.File).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var reads = new List<ReceiptRead>();
        foreach (var file in index.ReceiptCandidates(item.SentUtc, SubjectWord(item.Subject)))
        {
            if (known.Contains(file)) continue;
            try
            {
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Only headers are read first, so most non-receipts are rejected without parsing
                // the body.
                if (HeaderList.Load(stream)[HeaderId.ContentType]?
                        .Contains("multipart", StringComparison.OrdinalIgnoreCase) != true)
                    continue; // a receipt is always multipart
                // HeaderList.Load moved the stream; the full parse must start again at byte 0.
                stream.Position = 0;
                using var message = MimeMessage.Load(stream);
                var receipt = ReadReceipts.Parse(message);
                // Subject and date narrow the candidates; the one test that proves it
                // answers this message is where its disposition names it.
                if (receipt is not null
                    && receipt.OriginalMessageId.Equals(item.MessageId, StringComparison.OrdinalIgnoreCase))
                    reads.Add(new ReceiptRead(receipt.Address, receipt.At,
                        receipt.Disposition, file));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or FormatException or ArgumentException) { }
        }
        if (reads.Count == 0) return item;

        // One entry per address: an actual read beats any other disposition, then the later one
        // wins; the result is sorted oldest first.
        var all = item.AllReads.Concat(reads)
            .GroupBy(r => r.Address, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(r => r.Read).ThenByDescending(r => r.At).First())
            .OrderBy(r => r.At)
            .ToArray();
        var updated = item with { Reads = all };
        lock (Gate)
            Write(SentPath, (ReadForUpdate<List<ReadReceiptItem>>(SentPath) ?? [])
                .Select(i => i.Id == item.Id ? updated : i).ToArray());
        return updated;
    }

    /// <summary>The longest real word in a subject — what a person would search for.
    /// Ascii only, so a mangled Hebrew subject cannot outweigh the words around it.</summary>
    internal static string SubjectWord(string subject) =>
        DailyWork.Topic(subject).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length >= 3 && w.All(c => c < 128))
            .OrderByDescending(w => w.Length).FirstOrDefault() ?? "";

    /// <summary>One line telling who has read the message, who answered otherwise and
    /// how many have not answered yet.</summary>
    public static string Summary(ReadReceiptItem item)
    {
        var read = item.AllReads.Where(r => r.Read)
            .Select(r => $"{r.Address} ({r.At.LocalDateTime:ddd d MMM, HH:mm})")
            .ToArray();
        var other = item.AllReads.Where(r => !r.Read)
            .Select(r => r.Address + " (" + (r.Disposition switch
            {
                "deleted" => "deleted without reading",
                "denied" => "declined to send a receipt",
                _ => r.Disposition,
            }) + ")")
            .ToArray();
        var answered = item.AllReads.Select(r => r.Address).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Recipients are compared case-insensitively with receipt addresses, which Parse already
        // lowercases.
        var waiting = item.Recipients
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Count(r => !answered.Contains(r));

        var parts = new List<string>();
        if (read.Length > 0) parts.Add("Read by " + string.Join(", ", read));
        if (other.Length > 0) parts.Add(string.Join(", ", other));
        if (waiting > 0)
            parts.Add(read.Length + other.Length == 0 ? "No read receipt yet" : $"no receipt yet from {waiting} more");
        return "Read receipt requested. " + string.Join("; ", parts) + ".";
    }

    /// <summary>Whether a receipt has already been sent for this message, so a message
    /// shown twice never gets a second answer.</summary>
    public bool Answered(string? messageId)
    {
        var id = (messageId ?? "").Trim('<', '>');
        return id.Length > 0
            && (Read<HashSet<string>>(AnsweredPath) ?? []).Contains(id.ToLowerInvariant());
    }

    /// <summary>Atomic add: the set lives in <c>answered.json</c>, written only here under lock.</summary>
    public void MarkAnswered(string? messageId)
    {
        // Lowercased here and in Answered, so the two always compare the same form.
        var id = (messageId ?? "").Trim('<', '>').ToLowerInvariant();
        if (id.Length == 0) return;
        lock (Gate)
        {
            var set = ReadForUpdate<HashSet<string>>(AnsweredPath) ?? [];
            if (set.Add(id)) Write(AnsweredPath, set);
        }
    }

    private static T? Read<T>(string path) where T : class
    {
        // A missing, locked or corrupt file reads as empty instead of failing.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null; }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        { return null; }
    }

    private static T? ReadForUpdate<T>(string path) where T : class
    {
        // A missing or corrupt file starts empty; a file that cannot be read now stops the
        // update instead of being replaced.
        if (!File.Exists(path)) return null;
        var text = File.ReadAllText(path);
        try { return JsonSerializer.Deserialize<T>(text); }
        catch (JsonException) { return null; }
    }

    private void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Folder);
        // Written to a side file and moved over the target, so a crash mid-write leaves the old
        // file whole.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value));
        File.Move(path + ".tmp", path, true);
    }
}
