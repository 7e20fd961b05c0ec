/*
 * Maps the folder shortcut buttons to candidate folder names used by different mail servers.
 * Clicking a shortcut opens the first matching folder, and the shortcut highlighting follows the
 * selected folder.
 */
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using DesktopMail.Core;

namespace DesktopMail;

public partial class MainWindow
{

    /// <summary>
    /// Names are in preference order because FolderShortcut_Click opens the first one present. An
    /// unknown key gets no names, so that shortcut never matches.
    /// </summary>
    private static string[] ShortcutNames(string key) => key switch
    {
        "Inbox" => new[] { "INBOX" },
        "Drafts" => new[] { "Drafts", "[Gmail]/Drafts", "[Google Mail]/Drafts", "INBOX.Drafts", "Draft", LocalDraftsFolder },
        "Sent" => new[] { "Sent Items", "Sent", "Sent Messages", "Sent Mail", "[Gmail]/Sent Mail", "[Google Mail]/Sent Mail" },
        "Trash" => new[] { "Deleted Items", "Trash", "Deleted Messages", "[Gmail]/Trash", "[Google Mail]/Trash", "[Gmail]/Bin", "[Google Mail]/Bin" },
        "Archive" => new[] { "Archive", "Archives" },
        _ => Array.Empty<string>(),
    };

    private void UpdateFolderShortcuts()
    {
        if (FolderShortcuts == null) return;
        var current = (FolderList.SelectedItem as FolderRow)?.FullName;
        // Matching ignores case. With no selected folder, every shortcut ends up unchecked.
        foreach (RadioButton shortcut in FolderShortcuts.Children)
            shortcut.IsChecked = ShortcutNames(shortcut.Tag?.ToString() ?? "")
                .Contains(current, StringComparer.OrdinalIgnoreCase);
    }

    private void FolderShortcut_Click(object sender, RoutedEventArgs e)
    {
        HideLocalPst();
        if (sender is not RadioButton shortcut) return;
        var folder = ShortcutNames(shortcut.Tag?.ToString() ?? "")
            .Select(name => Folders.FirstOrDefault(f => f.FullName.Equals(name, StringComparison.OrdinalIgnoreCase)))
            .FirstOrDefault(f => f != null);
        if (folder == null)
            StatusText.Text = $"{shortcut.Content} is not available in this account. Try Send / Receive → Refresh folders.";
        else
        {
            // Switches to the Mail tab and clears navigation filters before selecting, so the
            // folder's whole contents are shown.
            ModuleTabs.SelectedIndex = 0;
            ClearNavigationFilters();
            FolderList.SelectedItem = folder;
        }
        ResetFolderViewIfChanged();
        UpdateFolderShortcuts();
    }

}
