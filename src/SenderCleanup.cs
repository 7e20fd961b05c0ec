using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using DesktopMail.Core;
using MimeKit;

namespace DesktopMail;

/// <summary>All Inbox mail of one sender (the aggregate of the index's
/// <see cref="MailIndex.SenderRow"/>s that share an address) and what the clean-up makes of it.</summary>
public sealed record SenderGroup(string Address, string Display, int Count, long Bytes, DateTimeOffset Last)
{
    /// <summary>Marketing, Newsletter, Automated, Important, OneTime or NeverAnswered.</summary>
    public string Kind { get; init; } = "";
    /// <summary>Delete, Keep or Review.</summary>
    public string Suggestion { get; init; } = "";
    public string SignalsText { get; init; } = "";
    public IReadOnlyList<string> RecentSubjects { get; init; } = [];
    /// <summary>The sender's unsubscribe target (an https address or a mailto:), or empty.</summary>
    public string Unsubscribe { get; init; } = "";
    public bool CanUnsubscribe => Unsubscribe.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
        || SenderCleanup.Mailto(Unsubscribe) is not null;
    public string SizeText => MailRow.SizeText(Bytes);
    public string LastText => Last == DateTimeOffset.MinValue ? "" : Last.LocalDateTime.ToString("d", CultureInfo.CurrentCulture);
}

/// <summary>One message in the review of a sender's mail; ticked for deletion until unticked.</summary>
public sealed class ReviewMail(MailRow mail) : INotifyPropertyChanged
{
    private bool marked = true;
    public MailRow Mail { get; } = mail;
    public bool Marked
    {
        get => marked;
        set { if (marked == value) return; marked = value; PropertyChanged?.Invoke(this, new(nameof(Marked))); }
    }
    public DateTimeOffset Received => SenderCleanup.Date(Mail.DateUtc);
    public string When => Mail.DateDisplay;
    public string Subject => Mail.Subject;
    public long Bytes => Mail.Size;
    public string Size => Mail.Size > 0 ? MailRow.SizeText(Mail.Size) : "";
    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>Senders the person chose to keep: never suggested again. One JSON list per account.</summary>
public sealed class SenderKeepList(MessageStorage storage)
{
    private string FilePath => Path.Combine(storage.Root, "sender-keep-list.json");

    public IReadOnlySet<string> Load() => File.Exists(FilePath)
        ? new HashSet<string>(JsonSerializer.Deserialize<string[]>(File.ReadAllText(FilePath)) ?? [], StringComparer.OrdinalIgnoreCase)
        : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public void Add(IEnumerable<string> addresses)
    {
        var all = Load().Concat(addresses).Select(a => a.Trim().ToLowerInvariant()).Where(a => a.Contains('@'))
            .Distinct().Order(StringComparer.Ordinal).ToArray();
        Directory.CreateDirectory(storage.Root);
        File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(all));
        File.Move(FilePath + ".tmp", FilePath, overwrite: true);
    }
}

/// <summary>Groups the Inbox by sender and says which senders' mail is probably not needed.</summary>
public static class SenderCleanup
{
    private const int SubjectsKept = 3;

    public static IReadOnlyList<SenderGroup> Suggest(AccountMailSource source, IReadOnlyCollection<string> people,
        IReadOnlySet<string> keepList, DateTimeOffset now, IProgress<string>? progress, CancellationToken ct)
    {
        var own = source.Account.EmailAddress.Trim();
        var ownDomain = own.Contains('@') ? own[(own.IndexOf('@') + 1)..] : "";
        // Everyone written to from a sent folder, and the contacts, are the people the user knows.
        var known = new HashSet<string>(people, StringComparer.OrdinalIgnoreCase);
        foreach (var sent in source.SentFolders())
            foreach (var header in source.Index.SentRecipientHeaders(sent.FullName))
                if (InternetAddressList.TryParse(header, out var list))
                    known.UnionWith(list.Mailboxes.Select(m => m.Address));
        ct.ThrowIfCancellationRequested();

        var senders = source.Index.InboxSenderRows()
            .Select(r => (Row: r, Mailbox: MailboxAddress.TryParse(r.Sender, out var m) ? m : null))
            .Where(x => x.Mailbox is not null && x.Mailbox.Address.Contains('@'))
            .GroupBy(x => x.Mailbox!.Address.ToLowerInvariant())
            .Where(g => !g.Key.Equals(own, StringComparison.OrdinalIgnoreCase) && !keepList.Contains(g.Key))
            .ToArray();
        var groups = new List<SenderGroup>();
        var done = 0;
        foreach (var sender in senders)
        {
            ct.ThrowIfCancellationRequested();
            if (++done % 50 == 0) progress?.Report($"Reading the Inbox… {done:N0} of {senders.Length:N0} senders");
            var newest = sender.OrderByDescending(x => Date(x.Row.Date)).ToArray();
            var subjects = newest.Select(x => x.Row.Subject).Where(s => s.Trim().Length > 0).Distinct().Take(SubjectsKept).ToArray();
            var file = newest.Select(x => x.Row.File).FirstOrDefault(File.Exists);
            SenderSignals signals;
            var link = "";
            if (file is null)
                signals = new(false, SenderSignalReader.MarketingAddress(sender.Key, ownDomain), "",
                    SenderSignalReader.KeepWord(subjects), false, false);
            else
            {
                signals = SenderSignalReader.Read(file, sender.Key, subjects, ownDomain);
                link = SenderSignalReader.ReadFile(file).UnsubscribeLink ?? "";
            }
            var (kind, suggestion) = Classify(signals, sender.Count(), known.Contains(sender.Key));
            if (kind is null) continue;
            var name = newest.Select(x => x.Mailbox!.Name).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
            groups.Add(new SenderGroup(sender.Key, name ?? sender.Key, sender.Count(), sender.Sum(x => Math.Max(0, x.Row.Size)),
                Date(newest[0].Row.Date))
            {
                Kind = kind,
                Suggestion = suggestion,
                SignalsText = signals.Text,
                RecentSubjects = subjects,
                Unsubscribe = link,
            });
        }
        progress?.Report($"{groups.Count:N0} sender(s) found.");
        return groups.OrderByDescending(g => g.Count).ThenByDescending(g => g.Bytes).ToArray();
    }

    /// <summary>The kind of a sender and the suggestion for their mail; a null kind leaves the
    /// sender out: someone the user writes to or has as a contact, unless their mail is a
    /// newsletter or marketing.</summary>
    internal static (string? Kind, string Suggestion) Classify(SenderSignals signals, int count, bool known)
    {
        if (signals.Important) return known ? (null, "") : ("Important", "Keep");
        if (signals.MarketingAddress.Length > 0 || signals.BulkService.Length > 0) return ("Marketing", "Delete");
        if (signals.ListHeader || signals.UnsubscribeLink) return ("Newsletter", "Delete");
        if (known) return (null, "");
        if (signals.AutomatedHeader) return ("Automated", "Delete");
        return count == 1 ? ("OneTime", "Review") : ("NeverAnswered", "Review");
    }

    /// <summary>Every Inbox message from <paramref name="address"/>, newest first.</summary>
    public static IReadOnlyList<MailRow> Messages(AccountMailSource source, string address)
    {
        var inbox = source.Folder("INBOX");
        if (inbox is null) return [];
        return source.Index.GetMessages(inbox.FullName, inbox.UidValidity, address, 0, 100_000, "All", "From")
            .Where(r => MailboxAddress.TryParse(r.From, out var m) && m.Address.Equals(address, StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }

    /// <summary>The address and subject of a mailto: unsubscribe target; null for anything else.</summary>
    public static (string Address, string Subject)? Mailto(string target)
    {
        if (!target.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) return null;
        var rest = target["mailto:".Length..];
        var query = rest.IndexOf('?');
        var address = Uri.UnescapeDataString(query < 0 ? rest : rest[..query]).Trim();
        if (!MailboxAddress.TryParse(address, out var mailbox) || !mailbox.Address.Contains('@')) return null;
        var subject = "unsubscribe";
        if (query >= 0)
            foreach (var pair in rest[(query + 1)..].Split('&'))
                if (pair.StartsWith("subject=", StringComparison.OrdinalIgnoreCase))
                    subject = Uri.UnescapeDataString(pair["subject=".Length..].Replace('+', ' '));
        return (mailbox.Address, subject);
    }

    internal static DateTimeOffset Date(string value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date) ? date : DateTimeOffset.MinValue;
}
