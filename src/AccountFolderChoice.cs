/*
 * Wraps a folder row as a selectable sync choice whose initial Selected state comes from the
 * account, then folds a set of choices back into a copied AccountSettings.
 */
using DesktopMail.Core;
using MailKit;
using System.Text.Json;

namespace DesktopMail;

public sealed class AccountFolderChoice(FolderRow folder, FolderAttributes attributes, AccountSettings account)
{
    public string Name { get; } = folder.FullName;
    public string DisplayName { get; } = folder.FriendlyName;
    public int Count { get; } = folder.Count;
    /// <summary>
    /// Attributes inferred from the '/'-separated full name are combined with the server-reported
    /// ones.
    /// </summary>
    public FolderAttributes Attributes { get; } = attributes | FolderSyncPolicy.SpecialAttributes(folder.FullName, '/');
    public bool Selected { get; set; } = DefaultSelection(account, folder.FullName, attributes | FolderSyncPolicy.SpecialAttributes(folder.FullName, '/'));

    internal static bool DefaultSelection(AccountSettings account, string name, FolderAttributes attributes)
    {
        // POP accounts only preselect INBOX, matched case-insensitively.
        if (account.IsPop)
            return name.Equals("INBOX", StringComparison.OrdinalIgnoreCase);
        // Until the account's special-folder defaults are reviewed, Junk and Trash folders start
        // selected.
        if (!account.SpecialFolderDefaultsReviewed && ((attributes | FolderSyncPolicy.SpecialAttributes(name, '/')) & (FolderAttributes.Junk | FolderAttributes.Trash)) != 0)
            return true;
        return FolderSyncPolicy.IsEnabled(account, name, attributes, '/');
    }

    public static AccountSettings Apply(AccountSettings account, IEnumerable<AccountFolderChoice> choices)
    {
        // The JSON round trip yields a separate copy, so the caller's account is left unmodified.
        var clone = JsonSerializer.Deserialize<AccountSettings>(JsonSerializer.Serialize(account))!;
        var selected = choices.Where(c => c.Selected).ToArray();
        clone.SyncFolders = selected.Select(c => c.Name).ToArray();
        clone.FolderSelectionConfigured = true;
        clone.SpecialFolderSyncConfigured = true;
        clone.SpecialFolderDefaultsReviewed = true;
        // These flags follow the selection, so with no selected Trash folder SyncDeletedItems
        // becomes false.
        clone.SyncDeletedItems = selected.Any(c => (c.Attributes & FolderAttributes.Trash) != 0);
        clone.SyncSpam = selected.Any(c => (c.Attributes & FolderAttributes.Junk) != 0);
        return clone;
    }
}
