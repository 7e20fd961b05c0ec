/*
 * Lets the user start, follow and stop mail sync, and choose which folders sync. A sync started
 * from the activity view first stops push and cancels running work, waits for it to end, then runs
 * RunSyncAsync for the chosen account. Progress reaches the status bar through UpdateSyncFeedback,
 * and a feedback window refreshes every 250 ms while any sync work is pending. BeginSyncFeedback
 * keeps a nesting count so that overlapping waits share one indicator. StopSyncFromFeedback sets
 * pause flags that the start path reads again before it restarts push.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DesktopMail.Core;
using Microsoft.Win32;
using MimeKit;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Mail;
using MailKit;
using MailKit.Net.Smtp;
namespace DesktopMail;

public partial class MainWindow
{
    /// <summary>
    /// Starts a sync for the chosen account once other work has stopped, and reports each step
    /// through the status callback instead of throwing.
    /// </summary>
    private async Task SyncFromActivityAsync(AccountSettings selected, Action<string> status, Func<bool> stopRequested)
    {
        // An account chosen here is no longer held back by an earlier stop from the feedback
        // window.
        _pausedInitialAccounts.Remove(selected.StorageIdentity);
        // If this Microsoft 365 or EWS account is already downloading and nothing is queued, the
        // running download is asked to check new mail rather than being restarted. The pending
        // flag is set only when there is no storage or InboxPriority.Request returns false.
        if (_queuedDownloadAccount == null && _mailDownloadRunning && _account?.StorageIdentity == selected.StorageIdentity
            && (selected.IsMicrosoft365 || selected.IsEws))
        {
            _newMailRequestPending = _storage == null || !InboxPriority.Request(_storage.Root, true);
            status("New mail is checked after the current message; the download then continues.");
            return;
        }
        // && binds tighter than ||, so the last test means a working token exists while no mail
        // download is running.
        if (_accountManagementOpen || _rowDeletePending || _bodyFetchCount > 0 || CalendarView.IsBusy || PeopleView.IsBusy || ServerTasksView.IsBusy || _workingCts != null && !_mailDownloadRunning)
        { status("Wait for the current task to finish, then start the sync."); return; }
        // Blocks other entry points that test this flag, such as the check above, until the
        // finally block clears it.
        _accountManagementOpen = true;
        try
        {
            status("Preparing the selected account…");
            StopNativePush();
            _workingCts?.Cancel();
            _listPreviewCts?.Cancel();
            var waitClock = Stopwatch.StartNew();
            // Polls every 50 ms. It ends when these fields are cleared elsewhere, the window
            // closes, or 30 seconds pass.
            while ((_workingCts != null || _listPreviewCts != null || _pushTask?.IsCompleted == false) && !_closing && waitClock.Elapsed < TimeSpan.FromSeconds(30))
                await Task.Delay(50);
            if (_closing) return;
            if (_workingCts != null || _listPreviewCts != null || _pushTask?.IsCompleted == false)
            {
                status("The previous download is still stopping. Try again in a moment.");
                return;
            }
            // Checked after the wait, because the user may cancel while it runs.
            if (stopRequested())
            {
                status("Sync start cancelled.");
                return;
            }
            // The account is read again by StorageIdentity from the saved settings, because it may
            // have been removed while the view was open.
            var account = _settings.Accounts().FirstOrDefault(a => a.StorageIdentity == selected.StorageIdentity);
            if (account == null) { status("This account is no longer configured. Reopen Sync Activity."); return; }
            if (_account?.StorageIdentity != account.StorageIdentity)
            {
                _settings.Activate(account);
                SetAccount(account);
            }
            // Clears the pause set by StopSyncFromFeedback so this sync and push can run again.
            _initialSyncPaused = false;
            _pushPaused = false;
            _autoSync.Resume(DateTimeOffset.Now);
            status($"Synchronizing {account.EmailAddress}. Close this view to keep working.");
            await RunSyncAsync(null);
            // RunSyncAsync returns normally after a stop, so the pause flag decides which message
            // is shown.
            status(_initialSyncPaused ? "Mail sync paused. Mail already downloaded is kept." : "Sync finished. The results are listed below.");
        }
        catch (Exception ex) { status("Could not start sync: " + ex.Message); }
        finally
        {
            _accountManagementOpen = false;
            // Push is restarted only if no stop happened during the sync.
            if (!_closing && !_initialSyncPaused && !_pushPaused) EnsureNativePush();
        }
    }

    /// <summary>
    /// True while any kind of receive or wait is active. RefreshSyncFeedback closes the feedback
    /// window once this becomes false.
    /// </summary>
    private bool SyncWorkPending =>
        _syncWaitDepth > 0 || _workingCts != null || _mailDownloadRunning || _allReceiveRunning ||
        _allReceivePending || _manualReceiveStarting || _manualReceiveQueue.Count > 0;

    private void UpdateSyncFeedback(AccountSettings account, SyncProgress progress)
    {
        // Kept so RefreshSyncFeedback can show this progress only while the same account is
        // displayed.
        _lastProgressAccount = account; _lastProgress = progress;
        SetInlineSyncStatus(account, progress);
        RefreshSyncFeedback();
    }

    /// <summary>
    /// Example: Total 120, Downloaded 45, Folder INBOX, Text Downloading gives "address · INBOX ·
    /// Downloading · 45/120". With Total 0 and Downloaded 7 the tail is " · 7 processed". A
    /// negative Downloaded shows as 0 only when Total is positive. N0 uses the current culture's
    /// group separator.
    /// </summary>
    internal static string InlineSyncStatus(AccountSettings account, SyncProgress progress)
    {
        string numbers = progress.Total > 0
            ? " · " + Math.Max(0, progress.Downloaded).ToString("N0") + "/" + progress.Total.ToString("N0")
            : progress.Downloaded > 0 ? " · " + progress.Downloaded.ToString("N0") + " processed" : "";
        return account.EmailAddress + (progress.Folder.Length == 0 ? "" : " · " + progress.Folder) +
               " · " + progress.Text + numbers;
    }

    /// <summary>
    /// Holds the text against progress updates until the hold ends. Other code that writes
    /// StatusText directly ignores the hold.
    /// </summary>
    internal void ShowHeldStatus(string text, TimeSpan hold)
    {
        StatusText.Text = text;
        _statusHoldUntil = DateTime.Now + hold;
    }

    private void SetInlineSyncStatus(AccountSettings account, SyncProgress progress)
    {
        // A specific operation result must not be replaced by the next progress tick.
        if (DateTime.Now < _statusHoldUntil) return;
        StatusText.Text = InlineSyncStatus(account, progress);
    }
    /// <summary>
    /// After the user closes the window by hand, it stays closed until ShowSyncFeedback is called
    /// again.
    /// </summary>
    private bool CanOpenSyncFeedback => _syncFeedbackRequested && !_syncPopupDismissed;

    private void ShowSyncFeedback()
    {
        _syncFeedbackRequested = true;
        _syncPopupDismissed = false;
        // When the main window is hidden or minimized, only the request is recorded, and
        // RefreshSyncFeedback opens the window later.
        if (_closing || !IsVisible || WindowState == WindowState.Minimized) return;
        if (_syncFeedbackWindow == null)
        {
            var window = new SyncFeedbackWindow(StopSyncFromFeedback) { Owner = this };
            _syncFeedbackWindow = window;
            // The timer lives only as long as the window and drives periodic refreshes between
            // progress events.
            _syncFeedbackTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _syncFeedbackTimer.Tick += (_, _) => RefreshSyncFeedback();
            _syncFeedbackTimer.Start();
            window.Closed += (_, _) =>
            {
                // A close made by RefreshSyncFeedback sets _closingSyncFeedback, so only a close
                // by the user counts as dismissal.
                if (!_closingSyncFeedback) { _syncPopupDismissed = true; _syncFeedbackRequested = false; }
                _syncFeedbackTimer?.Stop(); _syncFeedbackTimer = null;
                // A late Closed event from an older window must not clear the field for a newer
                // one.
                if (ReferenceEquals(_syncFeedbackWindow, window)) _syncFeedbackWindow = null;
            };
            window.Show();
        }
        RefreshSyncFeedback();
    }

    private void RefreshSyncFeedback()
    {
        // Stop is enabled only for work that StopSyncFromFeedback can cancel.
        StopButton.IsEnabled = _workingCts != null ||
            _allReceivePending || _manualReceiveQueue.Count > 0;
        if (_closing || !SyncWorkPending)
        {
            _syncFeedbackRequested = false;
            // Marks the next close as programmatic so the Closed handler does not treat it as the
            // user dismissing the window.
            _closingSyncFeedback = true;
            try { _syncFeedbackWindow?.Close(); }
            finally { _closingSyncFeedback = false; }
            return;
        }
        if (_syncFeedbackWindow == null)
        {
            if (CanOpenSyncFeedback && IsVisible && WindowState != WindowState.Minimized)
                ShowSyncFeedback();
            return;
        }
        // Order: active receive, folder update, queued download. The manual queue and the last
        // progress account count only when no working token exists, and the current account comes
        // last.
        var account = _currentReceiveAccount ?? _folderUpdatesAccount ?? _queuedDownloadAccount ??
            (_workingCts == null ? _manualReceiveQueue.Values.FirstOrDefault() ?? _lastProgressAccount : null) ?? _account;
        // Progress from another account is replaced by null, so numbers never appear under the
        // wrong address.
        var progress = account?.StorageIdentity == _lastProgressAccount?.StorageIdentity ? _lastProgress : null;
        _syncFeedbackWindow.Update(account?.EmailAddress ?? "", progress, _syncWaitReason,
            _workingCts != null || _allReceivePending || _manualReceiveQueue.Count > 0 ||
            _pushTask?.IsCompleted == false || _ewsCalendarRefreshing);
    }

    /// <summary>
    /// Stops everything from the feedback window and marks every configured account as paused, so
    /// no account restarts its initial sync on its own.
    /// </summary>
    private void StopSyncFromFeedback()
    {
        var account = _currentReceiveAccount ?? _folderUpdatesAccount ?? _queuedDownloadAccount ?? _account;
        foreach (var item in _settings.Accounts()) _pausedInitialAccounts.Add(item.StorageIdentity);
        // Also covers a current account that is no longer listed in settings.
        if (account != null) _pausedInitialAccounts.Add(account.StorageIdentity);
        _allReceiveStop = true; _allReceivePending = false; _allReceiveTargets = null;
        _manualReceiveQueue.Clear(); _workingCts?.Cancel(); StopParallelReceive();
        _ewsCalendarRefreshStop?.Cancel();
        StopNativePush();
        _initialSyncPaused = true; _pushPaused = true; _autoSync.Pause();
        StatusText.Text = "Stopping the sync. Mail already downloaded is kept.";
        UpdateAutoSyncStatus();
    }

    private IDisposable BeginSyncFeedback(string reason)
    {
        // Scopes can nest. A nested reason replaces the outer one and is not restored when the
        // inner scope ends, and the default text returns only when the count reaches zero.
        _syncWaitDepth++;
        _syncWaitReason = reason;
        StatusText.Text = reason;
        RefreshSyncFeedback();
        return new SyncFeedbackScope(() =>
        {
            _syncWaitDepth--;
            if (_syncWaitDepth == 0)
            {
                _syncWaitReason = "Reading and local actions remain available. Hide this window to keep working.";
                RefreshSyncFeedback();
            }
        });
    }

    private async Task WithSyncFeedbackAsync(Task work, string reason)
    {
        // The indicator appears only if the work takes longer than 300 ms. Awaiting work again
        // passes on its exception.
        if (await Task.WhenAny(work, Task.Delay(300)) == work) { await work; return; }
        using var display = BeginSyncFeedback(reason);
        await work;
    }

    /// <summary>
    /// Returns true only if the working token and push task ended within the timeout (30 seconds by
    /// default) and the window is not closing.
    /// </summary>
    internal async Task<bool> PauseSyncForActionAsync(string reason, bool managing = false, TimeSpan? timeout = null)
    {
        _syncActionWaits++;
        using var display = BeginSyncFeedback(reason);
        try
        {
            if (managing)
            {
                // Administration has priority over preview and EWS calendar refreshes.
                _ewsCalendarRefreshStop?.Cancel();
                _listPreviewCts?.Cancel();
            }
            // Push and parallel receive are stopped on every call. Preview and calendar refreshes
            // are cancelled only when managing.
            StopNativePush(); _workingCts?.Cancel(); StopParallelReceive();
            var clock = Stopwatch.StartNew();
            while ((_workingCts != null || _pushTask?.IsCompleted == false) && !_closing &&
                   clock.Elapsed < (timeout ?? TimeSpan.FromSeconds(30))) await Task.Delay(50);
            return !_closing && _workingCts == null && _pushTask?.IsCompleted != false;
        }
        finally { _syncActionWaits--; }
    }

    /// <summary>
    /// Exchange ActiveSync accounts go to the general settings and POP accounts get a notice, so
    /// only the other account types reach this dialog.
    /// </summary>
    private void ChooseSyncFolders_Click(object sender, RoutedEventArgs e)
    {
        if (_account == null || _workingCts != null) return;
        if (_account.IsNativeEas)
        {
            Settings_Click(sender, e);
            return;
        }
        if (_account.IsPop) { MessageBox.Show(this, "POP downloads Inbox only. Other POP folders are local."); return; }
        var account = _account;
        var window = new Window { Title = "Choose folders to sync", Width = 560, Height = 620, MinWidth = 400, MinHeight = 360, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var root = new DockPanel { Margin = new Thickness(18) }; window.Content = root;
        var intro = new TextBlock { Text = "Inbox is the default. Only checked folders will download during manual and automatic sync. Select subfolders individually. New server folders remain unchecked. Saved EML files are retained. Use Refresh folders first if a folder is missing.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(intro, Dock.Top); root.Children.Add(intro);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        var choices = new List<CheckBox>();
        var inbox = new Button { Content = "Inbox only" }; var all = new Button { Content = "Select all" }; var save = new Button { Content = "Save selection" };
        actions.Children.Add(inbox); actions.Children.Add(all); actions.Children.Add(save);
        var list = new StackPanel();
        root.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // Saved folders are merged in so that a saved folder missing from the current list stays
        // visible. Distinct is case-sensitive, so names that differ only in case both appear.
        foreach (var name in Folders.Select(f => f.FullName).Concat(account.SyncFolders ?? [])
                     .Where(n => !n.StartsWith("[Local]", StringComparison.OrdinalIgnoreCase))
                     .Distinct(StringComparer.Ordinal).Where(n => !FolderSyncPolicy.IsRssFolder(n))) // RSS hides from routine sync
        {
            var box = new CheckBox { Content = name, Tag = name, IsChecked = AccountFolderChoice.DefaultSelection(account, name, FolderAttributes.None), Margin = new Thickness(4, 6, 4, 6) };
            choices.Add(box); list.Children.Add(box);
        }
        // INBOX is matched without regard to case.
        inbox.Click += (_, _) => { foreach (var choice in choices) choice.IsChecked = ((string)choice.Tag!).Equals("INBOX", StringComparison.OrdinalIgnoreCase); };
        all.Click += (_, _) => { foreach (var choice in choices) choice.IsChecked = true; };
        save.Click += (_, _) =>
        {
            // A JSON round trip gives a separate copy of the old settings for
            // SpecialFolderSyncWarning.Apply to compare against.
            var original = JsonSerializer.Deserialize<AccountSettings>(JsonSerializer.Serialize(account))!;
            // Snapshot used by the catch block to undo changes if saving fails.
            var oldFolders = account.SyncFolders; var oldConfigured = account.SpecialFolderSyncConfigured;
            var oldChoice = account.FolderSelectionConfigured; var oldDeleted = account.SyncDeletedItems; var oldSpam = account.SyncSpam;
            var oldDefaults = account.SpecialFolderDefaultsReviewed;
            try
            {
                account.SyncFolders = choices.Where(c => c.IsChecked == true).Select(c => (string)c.Tag!).ToArray();
                var attributes = new MailIndex(new MessageStorage(account), null, true).FolderAttributesForSelection();
                account.SpecialFolderSyncConfigured = true; account.SpecialFolderDefaultsReviewed = true; account.FolderSelectionConfigured = true;
                // A folder counts as Trash by its index attributes, or by name-based attributes
                // when the index has no entry. Junk is decided the same way for SyncSpam.
                account.SyncDeletedItems = account.SyncFolders.Any(n =>
                    (attributes.GetValueOrDefault(n, FolderSyncPolicy.SpecialAttributes(n)) & FolderAttributes.Trash) != 0);
                account.SyncSpam = account.SyncFolders.Any(n =>
                    (attributes.GetValueOrDefault(n, FolderSyncPolicy.SpecialAttributes(n)) & FolderAttributes.Junk) != 0);
                SpecialFolderSyncWarning.Apply(original, account);
                // Setting DialogResult closes the dialog, and ShowDialog then returns.
                _settings.Activate(account); StopNativePush(); window.DialogResult = true;
                StatusText.Text = $"{account.SyncFolders.Length} folders selected for sync. Mail already downloaded is kept.";
            }
            catch (Exception ex) { account.SyncFolders = oldFolders; account.SpecialFolderSyncConfigured = oldConfigured; account.FolderSelectionConfigured = oldChoice; account.SyncDeletedItems = oldDeleted; account.SyncSpam = oldSpam; account.SpecialFolderDefaultsReviewed = oldDefaults; MessageBox.Show(window, ex.Message, "Could not save folder selection"); }
        };
        window.ShowDialog();
    }

    /// <summary>Removes a visible working indicator after its operation is done.</summary>
    private sealed class SyncFeedbackScope(Action finished) : IDisposable
    {
        /// <summary>
        /// Runs the callback on every Dispose, so each scope must be disposed exactly once to keep
        /// the nesting count right.
        /// </summary>
        public void Dispose() => finished();
    }
}
