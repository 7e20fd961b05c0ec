using System.Windows;
using DesktopMail.Core;

namespace DesktopMail;

public partial class MainWindow
{
    /// <summary>
    /// Clearing the pause before applying means an explicit apply always resumes pending moves; the
    /// checkbox is unchecked to keep the UI in step with storage.
    /// </summary>
    private async void ApplyPendingFolderUpdates_Click(object sender, RoutedEventArgs e)
    {
        var account = picker.SelectedItem as AccountSettings;
        if (account is null)
        {
            return;
        }
        // Disabled for the whole run so a second click cannot start an overlapping apply; the
        // finally re-enables it even if applying throws.
        applyMoves.IsEnabled = false;
        try
        {
            SpecialFolderPending.SetPaused(new MessageStorage(account), false);
            pauseMoves.IsChecked = false;
            await ApplyFolderUpdatesAsync(account, text => controlStatus.Text = text);
        }
        finally
        {
            applyMoves.IsEnabled = true;
        }
    }
}
