using Microsoft.Data.Sqlite;

namespace DesktopMail.Core;

/// <summary>
/// The message store of one account, as the daily view reads it. An account without an index
/// has no source.
/// </summary>
public sealed class AccountMailSource(AccountSettings account, MessageStorage storage, MailIndex index)
{
    public AccountSettings Account { get; } = account;

    public MessageStorage Storage { get; } = storage;

    public MailIndex Index { get; } = index;

    /// <summary>
    /// A missing index file means the account was never synced; returning null keeps it out of the
    /// daily view instead of creating an empty index.
    /// </summary>
    public static AccountMailSource? Open(AccountSettings account)
    {
        var storage = new MessageStorage(account);
        return !File.Exists(storage.IndexPath) ? null : new AccountMailSource(account, storage, new MailIndex(storage, system: true));
    }

    /// <summary>
    /// Folder names compare without case, so "INBOX" also finds "Inbox"; with several matches the
    /// first listed wins.
    /// </summary>
    public FolderRow? Folder(string name) =>
        Index.ListFolders().FirstOrDefault(f => f.FullName.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Every top-level sent folder. A nested folder named "Sent" does not count.
    /// </summary>
    public IReadOnlyList<FolderRow> SentFolders() => Index.ListFolders()
        .Where(f => DailyWork.IsSentFolder(f.FullName) && !f.FullName.Contains('/') && !f.FullName.Contains('\\'))
        .ToArray();
}

/// <summary>A message, and the mailbox it lives in — every view across accounts names both.</summary>
public sealed record AccountMail(AccountSettings Account, MailRow Mail)
{
    public string AccountLabel => Account.EmailAddress;

    /// <summary>
    /// An unparsable date becomes MinValue, which sorts the message last when ordering newest
    /// first.
    /// </summary>
    public DateTimeOffset Date => DateTimeOffset.TryParse(Mail.DateUtc, out var d) ? d : DateTimeOffset.MinValue;
}
