using MailKit;

namespace DesktopMail.Core;

/// <summary>
/// Classifies IMAP and EAS folder paths for sync; every check here is a pure string or attribute
/// test with no server calls.
/// </summary>
public static class FolderSyncPolicy
{
    /// <summary>
    /// Only the last path segment counts, with backslashes treated as slashes; "B" format means a
    /// braced GUID such as {xxxxxxxx-xxxx-...}.
    /// </summary>
    public static bool IsGuidNamedFolder(string name) =>
        Guid.TryParseExact((name.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? ""), "B", out _);
    private static readonly string[] GmailContainers = ["[Gmail]", "[Google Mail]"];
    public static bool IsGmailContainer(string name) => GmailContainers.Contains(name, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Returns the part after "[Gmail]" or "[Google Mail]" plus a '.' or '/' separator, or null;
    /// the length check rejects the bare container and "[Gmail]/".
    /// </summary>
    public static string? GmailSystemLeaf(string fullName)
    {
        foreach (var c in GmailContainers)
            if (fullName.Length > c.Length + 1 && fullName.StartsWith(c, StringComparison.OrdinalIgnoreCase) &&
                fullName[c.Length] is '.' or '/') return fullName[(c.Length + 1)..];
        return null;
    }
    // Gmail's All Mail, Important and Starred folders hold copies of messages that live
    // in other folders; never upload them separately.
    public static bool IsGmailCopyFolder(string fullName, FolderAttributes attributes = FolderAttributes.None)
    {
        var leaf = GmailSystemLeaf(fullName);
        // Any SPECIAL-USE All or Flagged attribute marks a copy folder, but only under a Gmail
        // container, so a non-Gmail folder named Starred is unaffected.
        return leaf is not null && ((attributes & (FolderAttributes.All | FolderAttributes.Flagged)) != 0 ||
            leaf.Equals("All Mail", StringComparison.OrdinalIgnoreCase) ||
            leaf.Equals("Important", StringComparison.OrdinalIgnoreCase) ||
            leaf.Equals("Starred", StringComparison.OrdinalIgnoreCase));
    }
    public static bool IsGmailSmtp(AccountSettings account) =>
        account.SmtpHost.Equals("smtp.gmail.com", StringComparison.OrdinalIgnoreCase) || account.SmtpHost.Equals("smtp.googlemail.com", StringComparison.OrdinalIgnoreCase);

    // Kerio mirrors messages under folders named __Keriomapi__*. They are not
    // user mailboxes.
    public static bool IsInternalMailFolder(string name, char separator = '/') => name.Split(separator, '/', '\\').Any(part => part.StartsWith("__keriomapi__", StringComparison.OrdinalIgnoreCase));

    // Providers can expose Spam and "Deleted Items" paths without IMAP SPECIAL-USE attributes.
    public static FolderAttributes SpecialAttributes(string fullName, char separator = '/')
    {
        // Each segment is trimmed and upper-cased so "Trash", " trash " and "TRASH" all match the
        // invariant upper-case names below.
        var parts = fullName.Split(separator, '/', '\\').Select(p => p.Trim().ToUpperInvariant());
        var attrs = FolderAttributes.None;
        foreach (var part in parts)
        {
            if (part is "DELETED ITEMS" or "DELETED MESSAGES" or "TRASH") attrs |= FolderAttributes.Trash;
            if (part is "JUNK" or "JUNK EMAIL" or "JUNK E-MAIL" or "SPAM" or "SPAM / JUNK E-MAIL") attrs |= FolderAttributes.Junk;
        }
        var gmailLeaf = GmailSystemLeaf(fullName);
        // Localized Gmail exposes Trash as "Bin" under the container; only that position counts,
        // so a top-level "Bin" label stays ordinary.
        if (gmailLeaf is not null && gmailLeaf.Equals("Bin", StringComparison.OrdinalIgnoreCase)) attrs |= FolderAttributes.Trash;
        return attrs;
    }

    /// <summary>
    /// EAS type "2" is treated as the inbox and type "4" as deleted items; a folder is trash when
    /// it is a type "4" folder or sits beneath one by name.
    /// </summary>
    public static bool IsEasEnabled(AccountSettings account, EasFolder folder, IReadOnlyList<EasFolder> folders)
    {
        var attributes = folder.Type == "2" ? FolderAttributes.Inbox : FolderAttributes.None;
        if (folders.Any(f => f.Type == "4" && (folder.Id == f.Id || folder.Name.StartsWith(f.Name + "/", StringComparison.Ordinal))))
            attributes |= FolderAttributes.Trash;
        return IsEnabled(account, folder.Name, attributes, '/');
    }

    /// <summary>
    /// Lower sorts first: 0 for the inbox, 1 for sent folders by attribute or known name, 2 for
    /// everything else.
    /// </summary>
    public static int Priority(string name, FolderAttributes attributes = FolderAttributes.None)
    {
        if ((attributes & FolderAttributes.Inbox) != 0 || name.Equals("INBOX", StringComparison.OrdinalIgnoreCase)) return 0;
        return (attributes & FolderAttributes.Sent) == 0 && !new[] { "Sent", "Sent Items", "Sent Mail", "Sent Messages" }.Contains(GmailSystemLeaf(name) ?? name, StringComparer.OrdinalIgnoreCase) ? 2 : 1;
    }

    // RSS readers commonly use labels containing a dot/period, so split on dots
    // as well as on folder separators.
    public static bool IsRssFolder(string name, char separator = '/') => name.Split(separator, '/', '\\', '.')
        .Any(part => part.Equals("RSS Feeds", StringComparison.OrdinalIgnoreCase) ||
                     part.Equals("RSS Subscriptions", StringComparison.OrdinalIgnoreCase));

    /// <summary>A location the folder pane shows: any mail folder path, also one with no folder
    /// row of its own, except feed and internal folders.</summary>
    public static bool IsPicturesLocation(string fullName) => !IsRssFolder(fullName) && !IsInternalMailFolder(fullName);

    public static bool IsEnabled(AccountSettings account, string fullName, FolderAttributes attributes, char separator = '/')
    {
        // Feed and internal folders are excluded before any user selection is consulted, so
        // choosing them in Settings has no effect.
        if (IsRssFolder(fullName, separator) || IsInternalMailFolder(fullName, separator)) return false;
        // Locally saved diagnostic copy is not another synchronizable IMAP mailbox.
        if (fullName.StartsWith("[Local]", StringComparison.OrdinalIgnoreCase)) return false;
        // Gmail containers appear as [Gmail] and localized [Google Mail]; synchronizing the container duplicates all labels.
        if (IsGmailContainer(fullName)) return false;
        // Name-derived Trash/Junk bits are merged with the server's attributes, so either source
        // is enough to apply the deleted-items and spam settings.
        attributes |= SpecialAttributes(fullName, separator);
        var trash = (attributes & FolderAttributes.Trash) != 0;
        var junk = (attributes & FolderAttributes.Junk) != 0;
        // Explicit Settings selections are the user's complete sync set.
        if (account.FolderSelectionConfigured && !(account.SyncFolders?.Contains(fullName, StringComparer.Ordinal) ?? false))
            return false;
        // Gmail copy folders are skipped unless listed explicitly, even when no selection is
        // configured; otherwise every message would arrive twice.
        if (IsGmailCopyFolder(fullName, attributes) && !(account.SyncFolders?.Contains(fullName, StringComparer.Ordinal) ?? false)) return false;
        // EAS and EWS accounts sync every remaining folder, gated only by the deleted-items and
        // spam switches.
        if (account.IsNativeEas || account.IsEws) return (!trash || account.SyncDeletedItems) && (!junk || account.SyncSpam);
        if (account.SpecialFolderSyncConfigured && (trash || junk)) return (!trash || account.SyncDeletedItems) && (!junk || account.SyncSpam);
        // A non-null SyncFolders list without FolderSelectionConfigured still acts as an
        // allow-list; an empty list enables nothing.
        if (account.SyncFolders != null) return account.SyncFolders.Contains(fullName, StringComparer.Ordinal);
        // With no list, ordinary folders are on and trash or junk follow their switches.
        return (!trash && !junk) || ((!trash || account.SyncDeletedItems) && (!junk || account.SyncSpam));
    }
}
