using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DesktopMail.Core;

namespace DesktopMail;

public partial class MainWindow
{
    // Created on first use; under a test directory the store lives in its
    // Payments folder.
    internal PaymentStore Payments => _paymentStore ??= new PaymentStore(
        SettingsStore.TestDirectory is null ? null : Path.Combine(SettingsStore.TestDirectory, "Payments"));

    /// <summary>
    /// Replaces the lazily created store and configures the screen with it, so later calls use this
    /// store.
    /// </summary>
    internal void UsePaymentStore(PaymentStore store)
    {
        _paymentStore = store;
        PaymentsModule.Configure(store);
    }

    /// <summary>Wires the Payments tab (tab 5) lazily and reloads on entry.</summary>
    private void ConfigurePaymentsModule()
    {
        ModuleTabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged bubbles up from inner selectors; the Source check ignores those.
            if (!ReferenceEquals(e.Source, ModuleTabs) || ModuleTabs.SelectedIndex != PaymentsTab) return;
            // Lazy use: the screen needs the store on first entry.
            if (PaymentsModule.Store is null) PaymentsModule.Configure(Payments);
            else PaymentsModule.Reload();
        };
        // When a payment changes, Today reloads while it is showing.
        PaymentsModule.Changed += () =>
        {
            // The reload is not awaited.
            if (_todayView is not null && DailyViewVisible) _ = _todayView.ReloadAsync();
        };
        // Selecting the Today tab shows Today; clicking the Mail tab while
        // Today is showing returns to the mail list.
        ModuleTabs.SelectionChanged += (_, e) =>
        {
            if (!ReferenceEquals(e.Source, ModuleTabs) || ModuleTabs.SelectedIndex != TodayTab) return;
            // Deferred so the tab selection finishes before the view switches.
            Dispatcher.BeginInvoke(ShowToday);
        };
        if (ModuleTabs.Items[0] is TabItem mail)
            mail.PreviewMouseLeftButtonUp += (_, _) =>
            {
                if (DailyViewVisible) Dispatcher.BeginInvoke(ShowMailList);
            };
    }

    /// <summary>Leaves the Today view and shows the account's mail list.</summary>
    internal void ShowMailList()
    {
        if (!DailyViewVisible) return;
        HideLocalPst();
        ModuleTabs.SelectedIndex = 0;
    }

    /// <summary>
    /// Keeps the Today count current from local account sources and the
    /// payments file. Skipped while Today itself is showing, and coalesced: a
    /// tick skips if the previous count is still reading; a failure just keeps
    /// the last number.
    /// </summary>
    internal async Task RefreshTodayCountAsync(bool force = false)
    {
        // The interval applies to the start time, set before the read, so a failed count still
        // waits a full interval unless forced.
        if (_todayCountRunning || _closing
            || !force && DateTime.Now - _todayCountAt < TodayCountInterval) return;
        // While Today shows, its own view already holds the count.
        if (DailyViewVisible && PstHost.Content is TodayView) return;
        _todayCountRunning = true;
        _todayCountAt = DateTime.Now;
        try
        {
            // Collected on the UI thread before the background read.
            var sources = DailySources();
            var store = Payments;
            var data = await Task.Run(() =>
            {
                IReadOnlyList<Payment> all;
                // An unreadable payments file counts as no payments, so account items are still
                // counted.
                try { all = store.List(); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                { all = Array.Empty<Payment>(); }
                return TodayData.Build(sources, DateTimeOffset.Now, all);
            });
            if (!_closing) ShowTodayCount(data.AttentionCount);
        }
        catch (Exception e) when (e is IOException or Microsoft.Data.Sqlite.SqliteException
            or InvalidOperationException or AggregateException)
        {
            // Busy or unreadable files are expected while accounts sync; the
            // last count stays.
        }
        finally { _todayCountRunning = false; }
    }

    internal void ShowTodayCount(int count)
    {
        // Zero shows no badge rather than "0".
        TodayCount.Text = count > 0 ? count.ToString() : "";
    }

    internal void ShowPaymentsModule()
    {
        ModuleTabs.SelectedIndex = PaymentsTab;
    }

    /// <summary>Payment reminders from the local payments file, independent
    /// of account readiness.</summary>
    internal async Task CheckPaymentRemindersAsync()
    {
        // Runs at most once a minute, and one at a time.
        if (_paymentCheckRunning || _closing
            || DateTime.Now - _paymentCheckedAt < TimeSpan.FromMinutes(1)) return;
        _paymentCheckRunning = true;
        _paymentCheckedAt = DateTime.Now;
        try
        {
            // The scope marks each raised reminder on its bill, so it is raised once a day.
            var scope = new PaymentReminderScope { store = Payments, now = DateTime.Now };
            var due = await Task.Run(scope.MarkDueReminders);
            if (due.Count == 0 || _closing) return;
            // At most three arrivals are shown; the batch still reports the full count.
            var arrivals = due.Take(3).Select(scope.ToArrival).ToArray();
            AnnounceNewMail(new NewMailBatch(due.Count, arrivals, due.Count == 1
                ? "Payment " + scope.DueText(due[0].Item2) + ": " + due[0].Item1.Title
                : $"{due.Count} payments due"), ShowPaymentsFromAlert);
            if (PaymentsModule.Store is not null) PaymentsModule.Reload();
        }
        catch (Exception e)
            when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
        finally { _paymentCheckRunning = false; }
    }

    /// <summary>A reminder may surface while the app is hidden to the tray,
    /// minimized, or behind other windows; bring it forward on Payments.</summary>
    private void ShowPaymentsFromAlert()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
        // Toggling Topmost raises the window above others without keeping it on top.
        Topmost = true;
        Topmost = false;
        Focus();
        ShowPaymentsModule();
    }

    /// <summary>The warning shown before permanently emptying a folder. Kept
    /// separate from the message box so the wording can be tested.</summary>
    internal static string PermanentEmptyConfirmation(AccountSettings account, string folder) =>
        $"Permanently empty '{folder}' for {account.EmailAddress}?\n\n"
        + "This removes the folder's current messages from Triosync AND the server, including messages not "
        + "downloaded yet. Messages moved here locally will also be removed from their original server "
        + "folders. Subfolders are not emptied.\n\n"
        + "This explicit action applies even if regular synchronization for this folder is off. It cannot be "
        + "undone in Triosync; server retention policies may still apply. Original downloaded EML archives "
        + "are retained.\n\n"
        + "If an earlier empty was interrupted, only its saved message list will be resumed.";

    private async Task EmptySpecialFolderAsync(FolderRow folder)
    {
        if (_account == null || _storage == null || _index == null) return;
        // A pending mail batch blocks the command only when none of the background sync runs is
        // the reason for it.
        if (_folderMenuOperation || _rowDeletePending
            || (_mailBatchPending && !_allReceiveRunning
                && !_mailDownloadRunning && !_idleFolderUpdatesRunning))
        {
            MessageBox.Show(this,
                "The empty command has not started. Finish the current folder operation, then choose Empty again.",
                "Folder operation in progress", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Captured now, since the current account may change while the confirmation is open.
        var bound = _account;
        var storage = _storage;
        var index = _index;
        if (_mailService is not IPermanentEmptyBackend backend)
        {
            StatusText.Text = "This account does not support permanent server empty.";
            return;
        }
        if (bound.IsNativeEas)
        {
            MessageBox.Show(this,
                "Permanent server empty is not available over ActiveSync. Empty this folder in webmail, then synchronize Triosync. Local messages were not changed.",
                "Empty folder", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The default button is No, so Enter does not empty the folder.
        var answer = MessageBox.Show(this, PermanentEmptyConfirmation(bound, folder.FullName),
            "Permanently empty folder", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes) return;
        await RunConfirmedEmptyCommandAsync(bound, index, storage, folder, backend);
    }

    /// <summary>
    /// Runs the Empty command once it has been confirmed, showing progress
    /// with a way to cancel.
    /// </summary>
    internal async Task RunConfirmedEmptyCommandAsync(
        AccountSettings account, MailIndex index, MessageStorage storage,
        FolderRow folder, IPermanentEmptyBackend backend)
    {
        // Linked to the body lifetime, so closing the window also cancels the empty.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(_bodyLifetime.Token);
        var display = new EmptyFolderProgressWindow(account.EmailAddress, folder.FriendlyName, () => stop.Cancel());
        _emptyCommandWindow = display;
        // An owner can only be set on a shown window; when hidden, the progress window is not
        // shown.
        if (IsVisible)
        {
            display.Owner = this;
            display.Show();
        }
        // These flags block other folder commands until the finally block clears them.
        _folderMenuOperation = true;
        _mailBatchPending = true;
        // The running download state is recorded before pausing, so it can be restarted
        // afterwards.
        var resume = _mailDownloadRunning;
        var downloadFolder = _activeMailSyncFolder;
        var queued = _queuedDownloadAccount;
        try
        {
            StatusText.Text = "Empty command started for " + account.EmailAddress + " · " + folder.FriendlyName;
            display.Update(new SyncProgress(folder.FullName, 0, -1,
                "Waiting for the current sync step to finish…", false, "Preparing", 0));
            // Pause synchronization first, as the other destructive folder
            // operations do.
            if (!await PauseSyncForActionAsync("Pausing synchronization before permanently emptying the folder…"))
            {
                StatusText.Text = "The sync is finishing its current step; try again in a moment.";
                display.Finish(false, StatusText.Text);
                return;
            }
            stop.Token.ThrowIfCancellationRequested();
            // Stops if the window is closing or the user switched account during the pause.
            if (_closing || _account?.StorageIdentity != account.StorageIdentity) return;
            _workingCts = stop;
            _folderUpdatesAccount = account;
            try
            {
                var progress = new Progress<SyncProgress>(p =>
                {
                    // Progress reports posted after close are dropped.
                    if (_closing) return;
                    RecordSyncActivity(account, p);
                    display.Update(p);
                });
                var deleted = await Task.Run(() => PermanentFolderEmpty.RunAsync(
                    account, index, storage, folder.FullName, backend, progress, stop.Token));
                StatusText.Text = $"Permanently emptied {folder.FriendlyName}: {deleted:N0} local items removed; the server confirmed the deletion.";
                display.Finish(true, "Folder emptied. Server deletion confirmed.");
            }
            finally
            {
                _workingCts = null;
                _folderUpdatesAccount = null;
                // Runs whether the empty finished, failed or was cancelled.
                RefreshSyncFeedback();
            }
        }
        catch (Exception e)
        {
            StatusText.Text = "Permanent empty stopped: " + e.Message +
                (PermanentFolderEmpty.Pending(storage, folder.FullName)
                    ? " Saved progress is retained; use Resume permanent empty on this folder."
                    : " The folder was not cleared. Retry the Empty command when ready.");
            display.Finish(false, StatusText.Text);
        }
        finally
        {
            // Ensures the progress window always ends in a finished state, including the early
            // returns.
            if (!display.Finished) display.Finish(false, "Empty command stopped before completion.");
            _folderMenuOperation = false;
            _mailBatchPending = false;
            if (!_closing)
            {
                if (_account?.StorageIdentity == account.StorageIdentity)
                {
                    RefreshFolders();
                    ReloadMessages(false);
                }
                if (resume && !_initialSyncPaused)
                {
                    // A queued account's download retries through its retry time rather than
                    // resuming here.
                    if (queued is not null) _initialAccountRetries[queued.StorageIdentity] = DateTimeOffset.UtcNow;
                    else _ = ResumeAfterDeletesAsync(account, downloadFolder);
                }
            }
        }
    }
}
