/*
 * Keeps the open account's mail current in the background and sends its queued outgoing mail. A
 * push watcher (EWS or EAS) calls back into folder syncs, and each EAS sync waits until no other
 * mail work is running. It then claims _workingCts as the single work slot, runs the flush, folder
 * sync and read-status queue off the UI thread, and afterwards applies rules on the UI side. The
 * outbox loop drains each account's queued messages and updates the Outbox count. _account is
 * checked throughout so that work for an account the user has left stops touching the window.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;
using DesktopMail.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using MimeKit;
namespace DesktopMail;
public partial class MainWindow
{
    /// <summary>
    /// Runs one sync pass for the given EAS folders, or for every eligible folder when the list is
    /// empty. It returns without syncing if the account is no longer open by the time the UI
    /// becomes idle.
    /// </summary>
    async Task SyncAssignedFolderAsync(AccountSettings account, MessageStorage storage,
        MailIndex index, EasNativeSession session, IReadOnlyList<EasFolder> folders,
        CancellationToken ct)
    {
        // Polls every 500 ms until no other work owns the slot and no view or dialog is busy;
        // cancelling ct ends the wait by throwing from Task.Delay.
        while (_workingCts != null || CalendarView.IsBusy || PeopleView.IsBusy ||
               ServerTasksView.IsBusy || MailDialogBlocksSync())
            await Task.Delay(500, ct);
        ct.ThrowIfCancellationRequested();
        if (_account != account) return;
        // The linked source lets this pass be stopped through _workingCts on its own, while
        // cancelling ct still stops it too.
        using var working = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _workingCts = working;
        ToggleWorking(true);
        var refresh = Stopwatch.StartNew();
        // Progress captures the UI context here, so the callback runs on the UI thread. Reports
        // that arrive after closing, after an account switch, or after another pass took the slot
        // are dropped.
        var activity = new Progress<SyncProgress>(p =>
        {
            if (_closing || ct.IsCancellationRequested || _account != account ||
                _workingCts != working) return;
            RecordSyncActivity(account, p);
            BusyBar.Visibility = p.State == "Downloading"
                ? Visibility.Visible : Visibility.Collapsed;
            // Replace this folder's progress row instead of appending another.
            var item = SyncUpdates.Select((row, i) => (row, i))
                .FirstOrDefault(x => x.row.Folder == p.Folder);
            if (item.row == null) SyncUpdates.Add(p);
            else SyncUpdates[item.i] = p;
            StatusText.Text = $"{p.Folder} · {p.Text}";
            // Refreshes the folder list at most once per 10 seconds of reports. For example,
            // reports at 3 s and 11 s cause one refresh at 11 s, and the timer then restarts.
            if (refresh.ElapsedMilliseconds > 10000)
            {
                RefreshFolders(); refresh.Restart();
            }
        });
        try
        {
            _activeMailSyncFolder = null;
            _mailDownloadRunning = true;
            try
            {
                await Task.Run(async () =>
                {
                    // Pending special-folder changes go to the server before the storage lock is
                    // taken.
                    await SpecialFolderPending.FlushAsync(account, index, storage, _mailService,
                        activity, working.Token).ConfigureAwait(false);
                    // The lock is held through the folder sync and the read-queue drain, and is
                    // released when the lambda ends.
                    using var gate = EasMailBackend.Lock(storage);
                    // An empty list selects the enabled folders whose saved state is not marked
                    // Complete. With InboxFirstDownloads set, only type "2" folders and the open
                    // folder are selected.
                    if (folders.Count == 0)
                    {
                        var available = EasNativeMail.MailFolders(session.Folders);
                        folders = available
                            .Where(f => FolderSyncPolicy.IsEasEnabled(account, f, available) &&
                                (!account.InboxFirstDownloads || f.Type == "2" ||
                                 f.Name == account.OpenMailFolder) &&
                                !((bool?)EasNativeMail.LoadState(EasNativeMail.StatePath(storage, f.Id))?.Attribute("Complete"))
                                    .GetValueOrDefault())
                            .ToArray();
                    }
                    // Only a pass that actually syncs folders is recorded as started.
                    if (folders.Count > 0) AccountLocalInfo.BeginSync(storage);
                    EasNativeMail.UpdateFolders(index,
                        EasNativeMail.MailFolders(session.Folders));
                    // The predicate marks a folder for headers only when DownloadHeadersOnly is
                    // set, or when InboxFirstDownloads is on and the folder is neither type "2"
                    // nor the open folder.
                    await EasNativeMail.SyncFoldersAsync(session, folders, index, storage,
                        activity, working.Token,
                        f => account.DownloadHeadersOnly ||
                            (account.InboxFirstDownloads && f.Type != "2" &&
                             f.Name != account.OpenMailFolder),
                        account.DownloadHeadersOnly);
                    // Read-status messages are wrapped as SyncProgress with an empty folder name,
                    // so they all reuse one progress row.
                    await EasReadQueue.DrainAsync(session, storage, index,
                        working.Token, new Progress<string>(message =>
                            ((IProgress<SyncProgress>)activity).Report(new SyncProgress("", 0, 0, message, false,
                                "Updating read status"))));
                }, working.Token);
            }
            finally { _mailDownloadRunning = false; }
            // Rules run only when folders were synced; Review counts the rule results that need
            // attention.
            int ruleWarnings = 0;
            if (folders.Count > 0)
            {
                var appliedRules = await ApplyRulesAsync(false, working.Token);
                ruleWarnings = appliedRules.Review;
            }
            // A finished sync is recorded only when there are no rule warnings and every synced
            // folder is Complete. If one of two folders is still incomplete, nothing is recorded.
            if (folders.Count > 0 && ruleWarnings == 0 &&
                folders.All(f => ((bool?)EasNativeMail.LoadState(EasNativeMail.StatePath(storage, f.Id))?.Attribute("Complete"))
                    .GetValueOrDefault()))
            {
                AccountLocalInfo.RecordSync(storage);
                RefreshAccountInfo();
            }
            StatusText.Text = ruleWarnings > 0
                ? "EAS synchronized. Some mail rules need review; see Rules → Activity."
                : "";
        }
        catch (OperationCanceledException) when (working.IsCancellationRequested && !ct.IsCancellationRequested) { }
        finally
        {
            // Freeing the slot lets the next waiting pass leave its polling loop.
            _workingCts = null;
            if (!_closing && _account == account)
            {
                ToggleWorking(false, true);
                RefreshFolders();
            }
        }
    }
    /// <summary>
    /// Runs the account's push watcher until it is cancelled or it fails. It never lets an
    /// exception escape.
    /// </summary>
    async Task KeepAssignedSyncedAsync(AccountSettings account, MessageStorage storage,
        MailIndex index, Progress<string> progress, CancellationTokenSource cts)
    {
        try
        {
            if (account.IsEws)
            {
                // Each notice names the changed folders, and an empty list is the scheduled check
                // during an outage; CatchUpFoldersAsync syncs them once mail work is idle.
                await EwsPush.WatchAsync(account, (names, ct2) => CatchUpFoldersAsync(account, names, ct2),
                    progress, cts.Token);
            }
            else
            {
            await EasPush.WatchAsync(account, (session, folders, ct2) =>
                SyncAssignedFolderAsync(account, storage, index, session, folders, ct2),
                progress, cts.Token);
            // An EAS watcher that returned without being cancelled marks push as paused, but only
            // for the account that is still open.
            if (!cts.IsCancellationRequested && _account == account) _pushPaused = true;
            }
        }
        catch (OperationCanceledException) { /* background protocol stopped */ }
        catch (Exception ex)
        {
            // Other failures are shown as push status, but only if the account is still open.
            if (_account == account)
                _pushStatus = "Push stopped: " + ex.Message;
        }
    }
    /// <summary>
    /// Sends queued mail for the selected account, or for every account when none is selected, and
    /// then refreshes the Outbox counts.
    /// </summary>
    async Task OutboxLoopAsync(AccountSettings? selectedAccount, AccountSettings currentAccount,
        MessageStorage currentStorage)
    {
        try
        {
            // DistinctBy keeps the first occurrence, so the current account is processed first and
            // appears only once.
            var accounts = selectedAccount == null
                ? new[] { currentAccount }.Concat(_settings.Accounts()).DistinctBy(a => a.StorageIdentity)
                : new[] { selectedAccount };
            foreach (var account in accounts)
            {
                if (_outboxStop.IsCancellationRequested) break;
                try
                {
                    // The open account reuses its existing storage; other accounts get their own
                    // storage.
                    var storage = account.StorageIdentity ==
                        currentAccount.StorageIdentity
                        ? currentStorage : new MessageStorage(account);
                    var store = new OutboxStore(storage);
                    // This is evaluated before the drain, while the queued items are still
                    // present.
                    var refreshedGoogle = account.IsMicrosoft365 &&
                        await Task.Run(() => store.List().Any(i => i.State == "Queued"));
                    // The account's queued messages go out through the mail backend.
                    var scope = new OutboxSendScope { outbox = new() { owner = this }, store = store, account = account, storage = storage };
                    // The active IDs are captured before ProcessAsync so the results for those
                    // items can be reported afterwards.
                    var sendingIds = await Task.Run(() => scope.ActiveIds());
                    await Task.Run(() => scope.ProcessAsync());
                    // Items that were queued or sending are reconciled against the stored outbox
                    // after the drain.
                    if (sendingIds.Count > 0 && !_closing)
                    {
                        var items = await Task.Run(() => store.List());
                        ReportOutboxResults(account, storage, sendingIds, items);
                    }
                    if (!_closing && _account?.StorageIdentity == account.StorageIdentity)
                    {
                        if (refreshedGoogle) RefreshFolders();
                        var items = await Task.Run(() => store.List());
                        // The Outbox badge counts queued, sending and check-delivery items. For
                        // example, 2 queued, 1 sending and 1 check-delivery gives 4.
                        var pending = items.Count(i => i.State is "Queued" or "Sending");
                        var review = items.Count(i => i.State == "Check delivery");
                        var row = Folders.FirstOrDefault(f => f.FullName == OutboxFolder);
                        // The row and favorites are updated only when the count has changed.
                        if (row != null && row.Count != pending + review)
                        {
                            row.UpdateCounts(new FolderRow(OutboxFolder, "local", pending + review));
                            RefreshFavoriteFolders();
                        }
                    }
                    else if (!_closing)
                        await RefreshAccountFoldersAsync(account.StorageIdentity);
                }
                catch (OperationCanceledException) when (_outboxStop.IsCancellationRequested) { break; }
                catch (Exception ex) { if (!_closing) StatusText.Text = $"Outbox ({account.EmailAddress}): {ex.Message}"; }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!_closing) StatusText.Text = "Outbox: " + ex.Message; }
        finally
        {
            // A wake request made during this run starts another pass; the task field is cleared
            // before StartOutbox is called.
            if (_outboxWakeRequested && !_closing)
            {
                _outboxTask = null;
                StartOutbox();
            }
        }
    }
}
