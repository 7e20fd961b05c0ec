using System.Windows;
using System.Windows.Controls;
using DesktopMail.Core;

namespace DesktopMail;

// A second form of the snapshot load that SyncActivityView.RefreshOverview and Refresh_Click do
// (MainWindow.SyncActivityView.cs), cut out of a window with per-account radio buttons
// (activityAccounts, mailCounts, ShowActivity) that stands nowhere else. It stays out of the build
// (DesktopMail.csproj).

public partial class MainWindow
{
    /// <summary>
    /// countMessages makes the snapshot also count messages and disables Refresh until done; active
    /// keeps the currently checked account when not supplied.
    /// </summary>
    private void LoadActivity(bool countMessages, string? active = null)
    {
        // A load already in flight wins; this call is dropped rather than queued.
        if (loading)
        {
            return;
        }
        active ??= (activityAccounts.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true)?.Tag as AccountSyncActivity)?.Identity;
        loading = true;
        refresh.IsEnabled = !countMessages;
        // Copied so the background read never touches the live dictionary; each account gets its
        // last counts as a fallback.
        var previous = new Dictionary<string, ActivityMailCounts>(mailCounts);
        var task = Task.Run(() => accounts.Select(a =>
            ActivitySnapshot.Read(a, countMessages, previous.GetValueOrDefault(a.StorageIdentity))).ToArray());
        // The continuation runs on the UI context, so snapshots and controls are touched only on
        // the UI thread.
        task.GetAwaiter().OnCompleted(() =>
        {
            loading = false;
            if (closed)
            {
                return;
            }
            refresh.IsEnabled = true;
            // On failure or cancel, old snapshots stay and are shown again.
            if (task.Status == TaskStatus.RanToCompletion)
            {
                foreach (var item in task.Result)
                {
                    snapshots[item.Identity] = item;
                }
            }
            ShowActivity();
        });
    }

    private void RefreshActivity_Click(object sender, RoutedEventArgs e) => LoadActivity(true);
}
