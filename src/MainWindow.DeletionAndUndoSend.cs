/*
 * Handles what happens around the message list when mail is changed, deleted or sent. Annotation
 * writes go to the mail index on a worker thread, and a short-lived database lock is retried.
 * Deletes are queued by DeleteRowAsync, which removes the row from Messages at once. A single
 * DrainDeletesAsync loop then works through that queue, using the shared fields _deleteQueue,
 * _deletingRows, _rowDeletePending and _deleteDrainTask, and may resume a paused sync afterwards.
 * Queued sends reach OnMessageQueued, which shows an Undo toast that calls UndoSendAsync. The file
 * also saves a sender as a contact, sets the undo delay, resets download priority and keeps a
 * per-account sync activity log.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Anthropic;
using Google.Apis.Auth.OAuth2;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using Microsoft.Data.Sqlite;
using DesktopMail.Core;
using MimeKit;
using MimeKit.Utils;

namespace DesktopMail;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Returns false when there is no index, there are no rows, or the write fails with a SQLite,
    /// IO or invalid-operation error. Otherwise it returns true, including when the window is
    /// closing or the account changed; in those cases the list, reminders and favorites are not
    /// refreshed.
    /// </summary>
    internal async Task<bool> SaveAnnotationsAsync(
        IReadOnlyList<MailRow> rows,
        Action<MailIndex, MailRow> write,
        string done)
    {
        // The index is captured once, so the worker thread and the later ReferenceEquals check
        // both refer to the same index, even if _index is replaced while the write runs.
        var idx = _index;
        if (idx == null || rows.Count == 0) return false;
        // This runs before the write, so the counter also includes saves that fail.
        AnnotationSaves++;
        StatusText.Text = rows.Count == 1 ? "Saving…" : $"Saving {rows.Count:N0} messages…";
        try
        {
            // An error that outlasts RetryBusy leaves the foreach at that row. Rows written before
            // it stay written, and rows after it are not written.
            await Task.Run(() => { foreach (var row in rows) RetryBusy(() => write(idx, row)); });
        }
        catch (Exception error) when (error is SqliteException or IOException or
                                          InvalidOperationException)
        {
            // A window that is closing gets no status update.
            if (!_closing) StatusText.Text = "Could not save the follow-up change: " + error.Message;
            return false;
        }
        // If _index changed, reloading would show a different account's list, so the refresh is
        // skipped. The write still went to the captured index, so the method reports success.
        if (_closing || !ReferenceEquals(idx, _index)) return true;
        ReloadMessages(false, true);
        UpdateReminders();
        RefreshFavoriteCounts();
        StatusText.Text = done;
        return true;
    }

    /// Index writers can briefly collide with a running sync and hit
    /// SQLITE_BUSY or SQLITE_LOCKED. Retry only those errors.
    internal static void RetryBusy(Action write)
    {
        // The filter lets attempts 0 to 2 retry, so write runs at most four times with three
        // one-second sleeps in between; a fourth busy or locked error propagates. Thread.Sleep
        // blocks the caller, which in SaveAnnotationsAsync is a Task.Run worker.
        const int attempts = 3;
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                write();
                return;
            }
            catch (SqliteException error) when (error.SqliteErrorCode is 5 or 6 && attempt < attempts)
            {
                Thread.Sleep(1000);
            }
        }
    }

    internal int AnnotationSaves { get; private set; }
    /// <summary>
    /// If the clicked row belongs to a multi-selection, the whole selection is deleted; otherwise
    /// only that one row is.
    /// </summary>
    private async void RowDelete_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement { DataContext: MailRow row }) return;
        await DeleteRowsAsync(MessageGrid.SelectedItems.Contains(row)
            ? MessageGrid.SelectedItems.OfType<MailRow>().ToArray()
            : [row]);
    }

    /// <summary>
    /// Queues every target through DeleteRowAsync in batch mode, then picks the next selection
    /// once. It starts a drain only if none is running and returns the drain task so callers can
    /// await the whole delete.
    /// </summary>
    internal Task DeleteRowsAsync(IEnumerable<MailRow> rows)
    {
        // While account management is open, nothing is queued; only the status text changes.
        if (_accountManagementOpen)
        {
            StatusText.Text = "Opening Accounts as soon as the current step finishes…";
            return Task.CompletedTask;
        }
        // Rebind to the rows now in the list: a sync may have replaced these
        // MailRow instances, and a stale reference would fail Messages.Contains
        // and be skipped.
        var visible = Messages.ToDictionary(DeleteKey);
        // DistinctBy drops repeated keys. A row with no match in the list keeps its own instance,
        // and DeleteRowAsync then rejects it through its Messages.Contains check.
        var targets = rows.DistinctBy(DeleteKey)
            .Select(r => visible.GetValueOrDefault(DeleteKey(r)) ?? r).ToArray();
        // For Microsoft 365 accounts that sync Deleted Items, any answer other than Yes cancels
        // the whole batch, including rows from other folders.
        if (_account?.IsMicrosoft365 == true && _account.SyncDeletedItems &&
            targets.Any(r => r.Folder == "Deleted Items") &&
            MessageBox.Show(this,
                "Delete the selected messages from Deleted Items on Microsoft 365 and remove their local EML copies? Server retention policies may still apply.",
                "Delete from Microsoft 365 and this computer", MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return Task.CompletedTask;
        // Other EWS accounts use ConfirmPermanentDelete, which counts only the rows that are in
        // Deleted Items.
        if (_account is { IsEws: true, IsMicrosoft365: false } &&
            _account.SyncDeletedItems &&
            targets.Any(r => r.Folder == "Deleted Items") &&
            ConfirmPermanentDelete(
                targets.Count(r => r.Folder == "Deleted Items")) != MessageBoxResult.Yes)
            return Task.CompletedTask;
        // The grid order is recorded before any removal, so SelectAfterDeletion can find the
        // neighbours of the deleted rows.
        var snapshot = MessageGrid.Items.OfType<MailRow>().ToArray();
        // The flag makes DeleteRowAsync stop after enqueueing and skip its own selection and drain
        // start. The finally block clears the flag even if a call throws.
        _queueingDeleteBatch = true;
        try { foreach (var row in targets) _ = DeleteRowAsync(row); }
        finally { _queueingDeleteBatch = false; }
        SelectAfterDeletion(snapshot);
        // A running drain picks up the newly queued rows through its outer while loop. A batch
        // whose rows were all rejected queues nothing, so no drain is started.
        if (!_rowDeletePending && _deleteQueue.Count > 0)
        {
            _rowDeletePending = true;
            _deleteDrainTask = WithSyncFeedbackAsync(DrainDeletesAsync(), "Saving selected messages to Deleted Items…");
        }
        return _deleteDrainTask ?? Task.CompletedTask;
    }

    /// <summary>
    /// A non-null result from ConfirmPermanentDeleteOverride replaces the dialog. With a count of
    /// 3, the text reads "These 3 messages … get them back".
    /// </summary>
    private MessageBoxResult ConfirmPermanentDelete(int count) =>
        ConfirmPermanentDeleteOverride?.Invoke(count) ?? MessageBox.Show(this,
            (count == 1 ? "This message" : $"These {count:N0} messages") +
            " will be deleted from Deleted Items on the server. You will not be able to get " +
            (count == 1 ? "it" : "them") + " back in Triosync or webmail.\n\n" +
            "A copy stays in the mail archive on this computer.\n\nDelete permanently?",
            "Delete permanently", MessageBoxButton.YesNo, MessageBoxImage.Warning);

    /// <summary>
    /// Returns true, with a status explaining the wait, while a drain is pending, so the caller
    /// should not run its action. The "n of total saved" part appears only when more than one
    /// message is being staged.
    /// </summary>
    internal bool WaitForDelete(string action)
    {
        if (!_rowDeletePending) return false;
        var progress = _deleteProgress;
        StatusText.Text = action + " waits for the delete to finish" +
            (progress.Total > 1 ? $" ({progress.Done:N0} of {progress.Total:N0} saved)" : "") +
            ". Try again in a moment.";
        return true;
    }

    /// <summary>
    /// A row whose key is already in flight returns the running drain and is not queued again.
    /// Deletes are refused while an archive operation runs, or while another operation holds
    /// _workingCts, unless that operation is a mail download or receive-all that the drain can wait
    /// for, or a drain is already pending.
    /// </summary>
    internal Task DeleteRowAsync(MailRow row)
    {
        if (_deletingRows.Contains(DeleteKey(row))) return _deleteDrainTask ?? Task.CompletedTask;
        if (_archiveOperation || (!_rowDeletePending && _workingCts != null && !_mailDownloadRunning &&
            !_allReceiveRunning))
        { StatusText.Text = "Finish the current operation before deleting mail."; return Task.CompletedTask; }
        if (_account == null || _index == null || !Messages.Contains(row))
        { StatusText.Text = "The message list changed. Select the message again."; return Task.CompletedTask; }
        if (row.Folder == "[Local] Imported mail") { StatusText.Text = "Imported mail is local only; server actions do not apply."; return Task.CompletedTask; }
        // Only a single delete needs its own snapshot; batch mode uses the one taken by
        // DeleteRowsAsync.
        var before = _queueingDeleteBatch ? null : MessageGrid.Items.OfType<MailRow>().ToArray();
        _deletingRows.Add(DeleteKey(row));
        _deleteQueue.Enqueue(row);
        // ResumeAfterDeletesAsync waits until this moment has passed, so each new delete pushes a
        // sync resume about 3 seconds later.
        _mailInteractionUntil = DateTimeOffset.UtcNow.AddSeconds(3);
        _previewVersion++;
        _restoringMessages = true;
        try { Messages.Remove(row); }
        finally { _restoringMessages = false; }
        if (_queueingDeleteBatch) return Task.CompletedTask;
        SelectAfterDeletion(before);
        // While a drain is pending, the row only joins the queue; the running drain's outer loop
        // will process it.
        if (_rowDeletePending) { StatusText.Text = "Deleted. The server is updated in the background."; return _deleteDrainTask ?? Task.CompletedTask; }
        _rowDeletePending = true;
        return _deleteDrainTask = WithSyncFeedbackAsync(DrainDeletesAsync(), "Saving selected messages to Deleted Items…");
    }

    /// <summary>
    /// Keeps the current selection if it is still listed. Otherwise it selects the first surviving
    /// row after the first removed one, or else the last surviving row before it. With [A,B,C,D]
    /// and B,C removed, D is selected; with C,D removed, B is. If nothing survives, the preview is
    /// cleared.
    /// </summary>
    private void SelectAfterDeletion(MailRow[] before)
    {
        if (MessageGrid.SelectedItem is MailRow current && Messages.Contains(current)) return;
        var index = Array.FindIndex(before, r => !Messages.Contains(r));
        if (index < 0) return;
        var next = before.Skip(index).FirstOrDefault(Messages.Contains);
        if (next == null)
            next = before.Take(index).LastOrDefault(Messages.Contains);
        MessageGrid.SelectedItem = next;
        if (next != null)
            MessageGrid.ScrollIntoView(next);
        else
        {
            _previewBodyCts?.Cancel();
            _previewVersion++;
            AttachmentList.ItemsSource = null;
            AttachmentPanel.Visibility = Visibility.Collapsed;
            PreviewBody.Text = "";
            PreviewSubject.Text = "Select a message";
            PreviewFrom.Text = PreviewTo.Text = PreviewDate.Text = "";
        }
    }

    /// <summary>
    /// Repeats until the queue is empty, the window closes or the account changes. Each pass splits
    /// the batch in two. Rows that can be staged are moved locally into Deleted Items in bulk.
    /// Header-only rows, and rows already in a synced, server-backed Deleted Items, are instead
    /// sent one by one as a server "Delete" through ExecuteMailActionAsync.
    /// </summary>
    private async Task DrainDeletesAsync()
    {
        var account = _account!;
        var resume = false;
        var resumeFolder = _activeMailSyncFolder;
        var completed = 0;
        var failed = 0;
        // The counter is incremented atomically here and decremented in the finally block, so it
        // stays balanced on every exit path.
        Interlocked.Increment(ref _folderSendOperations);
        if (_storage != null) SpecialFolderPending.SetIdlePolicy(_storage, FolderUpdatesIdle);
        try
        {
        while (_deleteQueue.Count > 0 && !_closing && ReferenceEquals(_account, account))
            {
                var batch = new List<MailRow>();
                while (_deleteQueue.Count > 0) batch.Add(_deleteQueue.Dequeue());
                var index = _index!;
                var plan = await Task.Run(() =>
                {
                    var deleted = index.ResolveSpecialFolder("Deleted Items");
                    // Staging applies to a full message unless it is already in the resolved
                    // Deleted Items folder of an account that syncs that folder. Local folders,
                    // and folders LocalSpecialMail.Blocks reports, are staged even when they match
                    // Deleted Items.
                    return batch.Select(row => (Row: row, Stage: !row.IsHeaderOnly && (row.Folder != deleted ||
                        !account.SyncDeletedItems || LocalSpecialMail.IsLocal(row.Folder) ||
                        LocalSpecialMail.Blocks(account, row.Folder, index)))).ToArray();
                });
                var local = plan.Where(p => p.Stage).Select(p => p.Row).ToArray();
                if (local.Length > 0)
                {
                    var total = local.Length;
                    // WaitForDelete reads this pair to show how far the staging has got.
                    _deleteProgress = (0, total);
                    // Progress<int> is constructed on the UI thread, so its callback runs there
                    // and can update StatusText safely.
                    var progress = new Progress<int>(n =>
                    {
                        _deleteProgress = (n, total);
                        if (!_closing && total > 1) StatusText.Text = $"Deleting {n:N0} of {total:N0}… You can keep reading and writing mail.";
                    });
                    try
                    {
                        var failures = await Task.Run(() => SpecialFolderPending.StageManyAsync(
                            account, local, "Deleted Items", progress));
                        completed += total - failures.Count;
                        failed += failures.Count;
                        // Only the first failure's message is shown; the failed messages are still
                        // counted in the summary.
                        if (failures.Count > 0) StatusText.Text = "Could not delete; the message is kept: " + failures[0].Item2.Message;
                    }
                    catch (Exception ex) { failed += total; StatusText.Text = "Could not delete; the messages are kept: " + ex.Message; }
                }
                foreach (var row in plan.Where(p => !p.Stage).Select(p => p.Row))
                {
                    if (_closing || !ReferenceEquals(_account, account)) break;
                    // A running download is paused before the first server delete, and resume is
                    // noted. If the pause does not complete, the method returns. The finally block
                    // then clears the remaining queue without sending those deletes, and no resume
                    // is started.
                    if (_mailDownloadRunning)
                    {
                        resume = true;
                        if (!await PauseSyncForActionAsync(
                            "Pausing download to finish the selected delete…"))
                        {
                            StatusText.Text = "The download is still stopping. The delete has not been sent yet; try again in a moment.";
                            return;
                        }
                    }
                    // Polls every 100 ms for up to 30 seconds for the current operation to finish;
                    // after that the delete is sent anyway.
                    var wait = Stopwatch.StartNew();
                    while (_workingCts != null && !_closing &&
                        wait.Elapsed < TimeSpan.FromSeconds(30)) await Task.Delay(100);
                    await ExecuteMailActionAsync(row, "Delete");
                }
            }
            // A summary appears only when something was staged; server-only deletes leave the last
            // status in place.
            if (completed > 0)
                StatusText.Text = $"{completed} message(s) moved locally to Deleted Items." +
                    (failed > 0 ? $" {failed} could not be moved; retained in source." : " The server is updated in the background.");
        }
        catch (Exception ex) { StatusText.Text = "Delete could not finish: " + ex.Message; }
        finally
        {
            // Every exit path ends here. It clears the queue and the in-flight keys, resets the
            // pending flag so the next delete starts a new drain, and delays the next folder
            // update scan by DeleteSendDelay.
            _messageLoadRevision++;
            Interlocked.Decrement(ref _folderSendOperations);
            _deleteProgress = (0, 0);
            _folderUpdateScanAt = DateTimeOffset.UtcNow.Add(DeleteSendDelay);
            _deleteQueue.Clear();
            _deletingRows.Clear();
            _rowDeletePending = false;
            _mailInteractionUntil = DateTimeOffset.UtcNow.AddSeconds(3);
            if (!_closing && ReferenceEquals(_account, account)) RefreshFolders();
        }
        // A sync is resumed only if this drain paused one, and only when it exited normally, not
        // through the early return.
        if (resume && !_closing && ReferenceEquals(_account, account) && !_initialSyncPaused)
            _ = ResumeAfterDeletesAsync(account, resumeFolder);
    }

    /// <summary>
    /// Polls every 100 ms until the interaction window has passed and no drain is pending, so
    /// further deletes keep postponing the resume. It then gives up if the account, window or sync
    /// state changed. Native EAS push accounts restart push instead of running a sync.
    /// </summary>
    private async Task ResumeAfterDeletesAsync(AccountSettings account, string? folder)
    {
        try
        {
            while (DateTimeOffset.UtcNow < _mailInteractionUntil || _rowDeletePending) await Task.Delay(100);
            if (_closing || !ReferenceEquals(_account, account) || _initialSyncPaused ||
                _workingCts != null || _accountManagementOpen) return;
            if (account.IsNativeEas && account.EasPushEnabled)
            {
                EnsureNativePush();
                return;
            }
            await RunSyncAsync(folder, true, false, CancellationToken.None);
        }
        catch (Exception error)
        {
            if (!_closing) StatusText.Text = "Sync resume: " + error.Message;
        }
    }

    private void SaveSenderContact_Click(object sender, RoutedEventArgs e)
    {
        // Reads the first mailbox in From; if none can be parsed, First throws and the error is
        // shown in a message box. The display name is used when present, otherwise the address.
        if (_storage is null || MessageGrid.SelectedItem is not MailRow selected) return;
        try
        {
            var mailbox = InternetAddressList.Parse(selected.From).Mailboxes.First();
            var people = !string.IsNullOrWhiteSpace(mailbox.Name) ? mailbox.Name : mailbox.Address;
            var edit = new GroupwareEdit(people, mailbox.Address, "", "", "", DateTime.Today,
                DateTime.Today.AddHours(1), false, false, 0, null, false, null, null,
                null, null, false);
            // A blank contact payload is built from the sender and opened in the editor. Only a
            // confirmed dialog with a payload is saved.
            var blank = GroupwareEditor.Write(null, true, edit);
            var contactWindow = new GroupwareEditWindow(true, blank, [], false, false, false, true) { Owner = this };
            if (contactWindow.ShowDialog() != true || contactWindow.Payload is null) return;
            LocalContacts.Save(_storage, contactWindow.Payload);
            PeopleView.RefreshData();
            StatusText.Text = "Sender saved to local Contacts and recipient autocomplete.";
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "Cannot save contact");
        }
    }

    internal UndoSendToast? UndoToast => _undoToast;

    /// <summary>
    /// A named local function is used so the same delegate can be unsubscribed when this window
    /// closes.
    /// </summary>
    private void ConfigureSendUndo()
    {
        void queued(AccountSettings account, MessageStorage storage, Guid id, string subject,
            DateTimeOffset? sendAfter, bool scheduled) =>
            OnMessageQueued(account, storage, id, subject, sendAfter, scheduled);
        ComposeWindow.Queued += queued;
        Closed += (_, _) => ComposeWindow.Queued -= queued;
    }

    /// <summary>
    /// Every compose window (including ones out in their own windows) reports
    /// here once its message is safely queued. Unattended sends just pull the
    /// scheduler forward; a window that is showing gets a brief, unobtrusive
    /// toast with an Undo button for the whole delay.
    /// </summary>
    internal void OnMessageQueued(AccountSettings account, MessageStorage storage,
        Guid id, string subject, DateTimeOffset? sendAfter, bool scheduled)
    {
        // A scheduled message only gets a 20-second status and an Outbox start. An immediate send
        // with an undo delay gets a toast, but only while this window is visible; otherwise
        // nothing happens here.
        if (_closing) return;
        if (scheduled && sendAfter is { } on)
        {
            ShowHeldStatus($"“{subject}” is scheduled for {on.LocalDateTime:ddd d MMM, h:mm tt}. " +
                "It waits in the Outbox; Triosync sends it then while it is open.",
                TimeSpan.FromSeconds(20));
            StartOutbox(account);
            return;
        }
        if (sendAfter is not { } deadline || !IsVisible) return;
        // Only one toast is shown at a time; a new queued send closes the previous one.
        _undoToast?.Close();
        var toast = new UndoSendToast(this, subject, deadline, async () =>
            await UndoSendAsync(account, storage, id));
        toast.Closed += (_, _) =>
        {
            // The field is cleared only if no newer toast has replaced this one.
            if (ReferenceEquals(_undoToast, toast)) _undoToast = null;
            // The delay ended: send now instead of waiting for the next poll.
            StartOutbox(account);
        };
        _undoToast = toast;
        toast.Show();
    }

    /// <summary>
    /// Reverses a single pending Send: withdraw it from the Outbox, drop its
    /// queued receipt records, and put it back in Drafts. Safe to race the
    /// sender - whoever removes the message first wins, and a message already
    /// taken by the sender is reported as sent rather than undone.
    /// </summary>
    internal async Task<bool> UndoSendAsync(AccountSettings account, MessageStorage storage, Guid id,
        bool reopen = true)
    {
        // Withdraw returning false means the sender already removed the message, so nothing is
        // undone and false is returned.
        var withdrawn = await Task.Run(() => new OutboxStore(storage).Withdraw(id));
        if (!withdrawn)
        {
            ShowHeldStatus("Too late to undo: the message is already being sent. Check Sent Items.",
                TimeSpan.FromSeconds(15));
            return false;
        }
        // Receipt cleanup is best effort: IO errors are ignored so they cannot block the undo.
        try { new ReplyWatch(storage).Remove(id); } catch (IOException) { }
        try { new ReadReceiptStore(storage).Remove(id); } catch (IOException) { }
        // Compose saves the draft under the account it was opened with, which need not be the From
        // account that queued the message: that one is looked in first, then the other accounts.
        var (owner, draftStorage, draft) = await Task.Run(() =>
        {
            // DistinctBy keeps the first entry for each StorageIdentity, so the queuing account is
            // searched first and only once. Its storage is reused as it was passed in.
            foreach (var candidate in new[] { account }.Concat(_settings.Accounts()).DistinctBy(a => a.StorageIdentity))
            {
                var candidateStorage = candidate == account ? storage : new MessageStorage(candidate);
                if (new DraftStore(candidateStorage).Get(id) is { } saved) return (candidate, candidateStorage, saved);
            }
            return (account, storage, (SavedDraft?)null);
        });
        // The message has still been withdrawn, so this case returns true.
        if (draft is null)
        {
            ShowHeldStatus("The message was taken back out of the Outbox. Its draft could not be found.",
                TimeSpan.FromSeconds(15));
            return true;
        }
        // The saved draft is copied with its state set back to Draft and a new update time before
        // it is stored again.
        draft = draft with { State = "Draft", Updated = DateTimeOffset.Now };
        await Task.Run(() => new DraftStore(draftStorage).Save(draft));
        RefreshFolders();
        ShowHeldStatus("Not sent. The message is back in Drafts.", TimeSpan.FromSeconds(10));
        if (!reopen) return true;
        OpenComposeTab(new ComposeWindow(owner, draftStorage, null, draft, accounts: _settings.VisibleAccounts()), owner, draftStorage);
        return true;
    }

    private void UndoSendMenu_Opened(object sender, RoutedEventArgs e)
    {
        // Opened bubbles up from child submenus; only the submenu's own event
        // rebuilds its items.
        if (sender is not MenuItem submenu || !ReferenceEquals(e.OriginalSource, submenu)) return;
        submenu.Items.Clear();
        // The menu is rebuilt on every open, so the checked item always matches the stored
        // setting.
        var current = SendTiming.Load().UndoSeconds;
        foreach (var seconds in SendTiming.UndoChoices)
        {
            var item = new MenuItem { Header = SendTiming.UndoLabel(seconds), IsCheckable = true,
                IsChecked = seconds == current };
            item.Click += (_, _) =>
            {
                try
                {
                    // Settings are reloaded just before saving, so only UndoSeconds changes and
                    // any other stored timing values are kept; 0 means no undo delay.
                    SendTiming.Save(SendTiming.Load() with { UndoSeconds = seconds });
                    StatusText.Text = seconds == 0 ? "Messages are sent at once (no Undo)."
                        : $"After Send you can undo for {seconds} seconds.";
                }
                catch (IOException error) { StatusText.Text = error.Message; }
            };
            submenu.Items.Add(item);
        }
    }

    private event Action<string>? DownloadPriorityCleared;

    private void CompleteDownloadPriority(AccountSettings account)
    {
        try
        {
            // Nothing happens unless the account's flag is set. If Clear throws, the flag stays
            // true and the error goes to the status bar.
            if (!account.PauseExtraInboxChecks) return;
            DownloadPriorityLifetime.Clear(_settings, account.StorageIdentity);
            account.PauseExtraInboxChecks = false;
            // Subscribers receive the storage identity of the account that was reset.
            DownloadPriorityCleared?.Invoke(account.StorageIdentity);
        }
        catch (Exception error)
        {
            StatusText.Text = "Mail downloaded, but download priority could not be reset: " +
                error.Message;
        }
    }

    private ObservableCollection<AccountSyncActivity> ActivityFor(string identity)
    {
        // The collection is created the first time an identity is seen, and the same instance is
        // returned afterwards.
        if (!_accountActivity.TryGetValue(identity, out var rows))
            _accountActivity[identity] = rows = [];
        return rows;
    }

    private void RecordSyncActivity(AccountSettings account, SyncProgress progress)
    {
        NoteSyncTiming(account);
        UpdateSyncFeedback(account, progress);
        QueueReceivedMailRefresh(account, progress);
        NoteOtherAccountProgress(account, progress);
        // Keeps one entry per folder, newest at the top. A new update for Inbox removes Inbox's
        // older entry and inserts the new one at index 0. The log is capped at 300 entries by
        // dropping the bottom one.
        var rows = ActivityFor(account.StorageIdentity);
        var previous = rows.FirstOrDefault(row => row.Folder == progress.Folder);
        var updated = new AccountSyncActivity(DateTime.Now, progress.Folder, progress.State,
            progress.Text, progress.Downloaded, progress.Total)
        {
            Account = account.EmailAddress,
            Identity = account.StorageIdentity,
            RecentOnly = _allReceiveRunning
        };
        if (previous != null) rows.Remove(previous);
        rows.Insert(0, updated);
        if (rows.Count > 300) rows.RemoveAt(rows.Count - 1);
    }
}
