namespace DesktopMail.Core;

using MimeKit;
using System.Text.Json;

/// <summary>A sent message that must get an answer.</summary>
public sealed record ReplyWatchItem(
    Guid Id,
    string MessageId,
    string Subject,
    string Recipients,
    DateTimeOffset SentUtc,
    DateTimeOffset DueUtc,
    bool Notified = false,
    bool Done = false,
    bool Replied = false);

/// <summary>
/// Reminders that stay open until the thread gets an answer or the person closes them.
/// They are kept in their own JSON file under the storage root.
/// </summary>
public sealed class ReplyWatch
{
    MessageStorage storage;

    public ReplyWatch(MessageStorage storage) => this.storage = storage;

    string FilePath => Path.Combine(storage.Root, "ReplyWatch", "reminders.json");

    /// <summary>The choices a reminder is made with, as their day counts.</summary>
    public static readonly (string Label, int Days)[] Choices =
    {
        ("1 day", 1),
        ("2 days", 2),
        ("3 days", 3),
        ("1 week", 7)
    };

    /// <summary>An absent file means no reminders; an unreadable one yields an empty list.</summary>
    public IReadOnlyList<ReplyWatchItem> Load()
    {
        try
        {
            return Read();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Any IO or access failure reads as no reminders here; Read already takes damaged JSON
            // as empty. The methods that save read through Read, so a file that cannot be read now
            // stops them instead of being replaced; a damaged one is still replaced with only the
            // new items.
            return Array.Empty<ReplyWatchItem>();
        }
    }

    /// <summary>Reads the file, letting IO and access failures through; damaged JSON reads as empty.</summary>
    List<ReplyWatchItem> Read()
    {
        if (!File.Exists(FilePath)) return new();
        var text = File.ReadAllText(FilePath);
        try { return JsonSerializer.Deserialize<List<ReplyWatchItem>>(text) ?? new(); }
        catch (JsonException) { return new(); }
    }

    /// <summary>Every change rewrites the whole file, through a temp file and a move.</summary>
    void Save(IEnumerable<ReplyWatchItem> items)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Writing to a temp file and then moving it means a crash mid-write leaves the old file
        // whole instead of a truncated one.
        File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(items));
        File.Move(FilePath + ".tmp", FilePath, overwrite: true);
    }

    /// <summary>Replaces one item in place, which is why it takes the whole list out
    /// and back in rather than writing the item alone.</summary>
    void Change(Guid id, Func<ReplyWatchItem, ReplyWatchItem> change)
    {
        // An unknown id saves the list unchanged; with no file, an empty file is created.
        Save(Read().Select(i => i.Id == id ? change(i) : i).ToArray());
    }

    /// <summary>A message was just sent. The reminder comes due <paramref name="days"/>
    /// days after <paramref name="sent"/>; an existing item with the same id is replaced.</summary>
    public ReplyWatchItem Add(
        Guid id, string messageId, string subject, IEnumerable<string> recipients,
        DateTimeOffset sent, int days)
    {
        var item = new ReplyWatchItem(
            id,
            messageId.Trim('<', '>'),
            subject,
            string.Join(", ", recipients.Select(r => r.Trim().ToLowerInvariant()).Where(r => r.Contains('@')).Distinct()),
            sent.ToUniversalTime(),
            sent.ToUniversalTime().AddDays(days));
        Save(Read().Where(i => i.Id != id).Append(item).ToArray());
        return item;
    }

    /// <summary>Deletes the reminder; the file is only rewritten if it was there.</summary>
    public void Remove(Guid id)
    {
        var existing = Load();
        // An unknown id leaves the file untouched, and no file is created.
        if (existing.Any(i => i.Id == id))
            Save(existing.Where(i => i.Id != id).ToArray());
    }

    /// <summary>The thread is closed without an answer having come in.</summary>
    public void Close(Guid id) => Change(id, i => i with { Done = true });

    /// <summary>The reminder is due again at this time.</summary>
    public void RemindAgain(Guid id, DateTimeOffset at) =>
        Change(id, i => i with { DueUtc = at.ToUniversalTime(), Notified = false });

    /// <summary>A notification has been shown for these.</summary>
    public void MarkNotified(IEnumerable<Guid> ids)
    {
        // Ids that match no item are ignored; the file is always rewritten.
        var set = ids.ToHashSet();
        Save(Read().Select(i => set.Contains(i.Id) ? i with { Notified = true } : i).ToArray());
    }

    /// <summary>Open, unanswered reminders whose time has come, earliest first.</summary>
    public IReadOnlyList<ReplyWatchItem> Due(DateTimeOffset now) =>
        Load().Where(i => !i.Done && !i.Replied && i.DueUtc <= now)
              .OrderBy(i => i.DueUtc)
              .ToArray();

    /// <summary>Marks open reminders answered when a named recipient has written back in
    /// the same thread since the message was sent. Returns how many were answered.</summary>
    public int CheckReplies(MailIndex index)
    {
        var items = Load();
        var open = items.Where(i => !i.Done && !i.Replied).ToArray();
        if (open.Length == 0) return 0;
        // One index query from the oldest open send time covers every open item; each item then
        // drops the mail older than itself.
        var earliest = open.Min(i => i.SentUtc);
        var mail = index.MailSince(earliest);
        var answered = 0;
        var result = items.Select(item =>
        {
            // Closed or answered items pass through unchanged so the saved list keeps every item.
            if (item.Done || item.Replied) return item;
            var named = item.Recipients.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var topic = DailyWork.Topic(item.Subject);
            foreach (var (from, subject, file, when) in mail)
            {
                // Mail from before the reminder's own send time cannot be its answer, and a From
                // that does not parse is skipped rather than failing the whole check.
                if (when < item.SentUtc || !MailboxAddress.TryParse(from, out var sender)) continue;
                // Senders are matched exactly: a substring test would let a look-alike
                // address mark the reminder answered when it was never replied to.
                if (!named.Contains(sender.Address)) continue;
                // The thread, or the message's own answer: some senders replace
                // the Re: with a subject of their own.
                if (DailyWork.Topic(subject) != topic && !Answers(file, item.MessageId)) continue;
                answered++;
                return item with { Replied = true };
            }
            return item;
        }).ToArray();
        // The file is rewritten only when something changed.
        if (answered > 0) Save(result);
        return answered;
    }

    /// <summary>Reads the message file's headers; the file can have gone since it
    /// was indexed.</summary>
    static bool Answers(string file, string messageId)
    {
        // An empty id would be contained in every header, so it would count every message as an
        // answer.
        if (messageId.Length == 0) return false;
        try
        {
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var headers = HeaderList.Load(stream);
            // A substring match because In-Reply-To and References keep the id inside angle
            // brackets, and References can list many ids.
            return (headers[HeaderId.InReplyTo] ?? "").Contains(messageId, StringComparison.OrdinalIgnoreCase)
                || (headers[HeaderId.References] ?? "").Contains(messageId, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException or ArgumentException)
        {
            return false;
        }
    }
}
