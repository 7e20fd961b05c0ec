/*
 * Downloads accounts that still need their first sync, one at a time, and hosts a compose editor
 * inside the reading pane. RunNextInitialAccountAsync picks the first eligible account, runs its
 * sync while holding _workingCts, and, once a download has started, blocks that account from being
 * picked again for two minutes. The four inline fields (_inlineCompose, _inlineAccount,
 * _inlineStorage, _inlineSourceFile) are set together in ShowInlineComposeAsync and cleared
 * together in InlineFinished, while _inlineClosing keeps a close and a pop-out from overlapping.
 * The rest builds the Kerio menu and webmail dialog and shows a just-saved draft.
 */
using DesktopMail.Core;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DesktopMail;

public partial class MainWindow
{
    /// <summary>
    /// Returns true once a download has been attempted, even if it failed or was cancelled, and
    /// false when nothing ran or choosing an account threw.
    /// </summary>
    internal async Task<bool> RunNextInitialAccountAsync()
    {
        // _checkingInitialAccounts stops re-entry while the awaits below are pending, and a
        // non-null _workingCts means another download already owns the connection.
        if (_checkingInitialAccounts || _closing || _workingCts is not null || MailDialogBlocksSync())
            return false;
        _checkingInitialAccounts = true;
        try
        {
            // Skips manual-only, paused and currently open accounts, as well as those whose retry
            // time has not passed. The result is copied into an array before the work moves off
            // this thread.
            var accounts = _settings.VisibleAccounts()
                .Where(a => !a.ManualReceiveOnly &&
                            a.StorageIdentity != _account?.StorageIdentity &&
                            !_pausedInitialAccounts.Contains(a.StorageIdentity) &&
                            (!_initialAccountRetries.TryGetValue(a.StorageIdentity, out var retryAfter) || retryAfter <= DateTimeOffset.UtcNow))
                .ToArray();
            // NeedsInitialSync reads local storage, so the scan runs on the thread pool and
            // returns the first match in settings order.
            var next = await Task.Run(() => accounts.FirstOrDefault(a =>
                AccountLocalInfo.NeedsInitialSync(new MessageStorage(a))));
            // The checks are repeated because while the scan was awaited the user may have paused
            // or opened this account, other work may have started, or the window may be closing.
            if (next is null || _pausedInitialAccounts.Contains(next.StorageIdentity) ||
                next.StorageIdentity == _account?.StorageIdentity ||
                _closing || _workingCts is not null ||
                MailDialogBlocksSync()) return false;

            using var cts = new CancellationTokenSource();
            // Setting _workingCts makes the guards at the top refuse any other download until the
            // finally block clears it.
            _workingCts = cts;
            _queuedDownloadAccount = next;
            _mailDownloadRunning = true;
            UpdateAutoSyncStatus();
            StopNativePush();
            bool rememberComplete = false;
            int errors = 0;
            // The callback can run on a worker thread, so errors is bumped with Interlocked and UI
            // updates go through the Dispatcher. _queuedDownloadRoot is null until the worker sets
            // it, so earlier reports are not written to the log.
            var progress = new QueueProgress(p =>
            {
                if (p.State is "Failed" or "Message error" or "Partial" or "Error")
                    Interlocked.Increment(ref errors);
                string? file = _queuedDownloadRoot;
                if (file is not null) SyncLog.Write(file, p);
                Dispatcher.BeginInvoke(() =>
                {
                    if (!_closing) RecordSyncActivity(next, p);
                });
            });
            try
            {
                // After StopNativePush, any push task still running is awaited so it does not
                // overlap the download. Its cancellation is ignored, and any other exception falls
                // to the general catch below.
                var pendingPush = _pushTask;
                if (pendingPush is not null && !pendingPush.IsCompleted)
                {
                    try { await _pushTask; } catch (OperationCanceledException) { }
                }
                cts.Token.ThrowIfCancellationRequested();
                await Task.Run(async () =>
                {
                    var storage = new MessageStorage(next);
                    _queuedDownloadRoot = storage.Root;
                    next.InboxFirstDownloads = false;
                    var index = new MailIndex(storage, null, true);
                    AccountLocalInfo.BeginSync(storage);
                    await _mailService.SyncAsync(next, index, storage, progress, cts.Token);
                    cts.Token.ThrowIfCancellationRequested();
                    // Completion is recorded only when no report carried a failure state. For
                    // example, a single "Partial" report leaves errors at 1, so RecordSync is
                    // skipped and the account stays eligible after the retry delay.
                    if (Volatile.Read(ref errors) == 0)
                    {
                        AccountLocalInfo.RecordSync(storage);
                        rememberComplete = true;
                    }
                }, cts.Token);
                if (rememberComplete) CompleteDownloadPriority(next);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { progress.Report(new SyncProgress("", 0, -1, ex.Message, false, "Error")); }
            finally
            {
                // This runs for every attempted account, successful or not, and keeps the filter
                // above from choosing it again for two minutes.
                _initialAccountRetries[next.StorageIdentity] = DateTimeOffset.UtcNow.AddMinutes(2);
                _workingCts = null; _queuedDownloadAccount = null;
                _queuedDownloadRoot = null; _mailDownloadRunning = false;
                // Posts the final status row, which describes the result as complete only when the
                // completion step above ran.
                RecordSyncActivity(next, new SyncProgress("", 0, 0,
                    rememberComplete ? "Initial account download complete." : "Saved progress retained; paused or waiting to retry.", false,
                    rememberComplete ? "Complete" : "Stopped / needs attention"));
                if (!_closing) UpdateAutoSyncStatus();
            }
            return true;
        }
        catch (Exception ex)
        {
            if (!_closing) StatusText.Text = "Initial account queue: " + ex.Message;
            return false;
        }
        finally
        {
            _checkingInitialAccounts = false;
        }
    }

    internal ComposeWindow? InlineCompose => _inlineCompose;

    /// <summary>
    /// Inline composing needs the reading pane visible and at least 420 wide, with neither the PST
    /// view nor the Outbox view covering it.
    /// </summary>
    private bool CanComposeInline() =>
        ReadingPane.Visibility == Visibility.Visible && ReadingPane.ActualWidth >= 420 &&
        PstHost.Visibility != Visibility.Visible && OutboxHost.Visibility != Visibility.Visible;

    internal async Task ShowInlineComposeAsync(ComposeWindow compose, AccountSettings account,
        MessageStorage storage, string? sourceFile)
    {
        // An existing inline compose must close first. If it declines, the new compose window is
        // closed and discarded, so only one can be hosted at a time.
        if (_inlineCompose is not null && !await CloseInlineComposeAsync()) { compose.Close(); return; }
        _inlineCompose = compose; _inlineAccount = account; _inlineStorage = storage; _inlineSourceFile = sourceFile;
        // The handlers capture this compose instance, which lets InlineFinished ignore events from
        // a compose that has since been replaced.
        compose.HostedFinished += queued => InlineFinished(compose, queued);
        compose.PopOutRequested += async () => await PopOutInlineAsync();
        InlineComposeHost.Content = compose.HostIn(this);
        InlineComposeHost.Visibility = Visibility.Visible;
        PreviewBody.Visibility = Visibility.Collapsed;
        StatusText.Text = "Writing in the reading pane. Pop Out opens it in its own window.";
    }

    private void InlineFinished(ComposeWindow compose, bool queued)
    {
        // Ignores a late finish from a compose that is no longer the hosted one, so it cannot tear
        // down its successor.
        if (!ReferenceEquals(compose, _inlineCompose)) return;
        InlineComposeHost.Content = null;
        InlineComposeHost.Visibility = Visibility.Collapsed;
        PreviewBody.Visibility = Visibility.Visible;
        _inlineCompose = null; _inlineAccount = null; _inlineStorage = null; _inlineSourceFile = null;
        // While the window is closing, only the hosted state is cleared. Refreshing and starting
        // the Outbox are skipped.
        if (_closing) return;
        RefreshFolders();
        if (queued) { StatusText.Text = "Message queued in Outbox. Sending in the background."; StartOutbox(null); }
        MessageGrid.Focus();
    }

    /// <summary>
    /// Returns true when nothing is hosted and false while another close is in progress. Otherwise
    /// it passes on the compose's own answer.
    /// </summary>
    internal async Task<bool> CloseInlineComposeAsync()
    {
        var compose = _inlineCompose;
        if (compose is null) return true;
        if (_inlineClosing) return false;
        _inlineClosing = true;
        try
        {
            bool closed = await compose.CloseHostedAsync();
            if (closed && !_closing) StatusText.Text = "Your unsent message was saved in Drafts.";
            return closed;
        }
        finally { _inlineClosing = false; }
    }

    private async Task PopOutInlineAsync()
    {
        if (_inlineCompose is not { } compose || _inlineAccount is not { } account || _inlineStorage is not { } storage)
            return;
        // The draft id is read before closing so the saved draft can be found again by Id in the
        // list below.
        Guid id = compose.DraftId;
        _inlineClosing = true;
        bool closed;
        try { closed = await compose.CloseHostedAsync(keepDraft: true); }
        finally { _inlineClosing = false; }
        if (!closed) return;
        // Draft storage is read off the UI thread. If the draft is not found, the user is pointed
        // to Drafts rather than shown an empty window.
        var saved = await Task.Run(() => new DraftStore(storage).List(out _).FirstOrDefault(d => d.Id == id));
        if (saved is null)
        {
            StatusText.Text = "The message was saved in Drafts. Open it from Drafts.";
            return;
        }
        ShowComposeWindow(new ComposeWindow(account, storage, null, saved, null,
            _settings.VisibleAccounts()));
    }

    private void CloseInlineComposeForSelection()
    {
        // Leaves the compose open while it is already closing or messages are being restored, when
        // the selection is not a MailRow, or when the selected row is the file being answered
        // (paths compared ignoring case).
        if (_inlineCompose is null || _inlineClosing || _restoringMessages) return;
        if (MessageGrid.SelectedItem is not MailRow row || string.Equals(row.FilePath, _inlineSourceFile, StringComparison.OrdinalIgnoreCase))
            return;
        // Started without awaiting so the selection handler does not block, and _inlineClosing
        // rejects any repeat while the close is running.
        _ = CloseInlineComposeAsync();
    }

    /// <summary>
    /// Saves synchronously, for the exit path. It also saves the all-inboxes compose, then tears
    /// down through InlineFinished with queued false.
    /// </summary>
    private void SaveAndHideInlineCompose()
    {
        SaveAllInboxesCompose();
        var compose = _inlineCompose;
        if (compose is null) return;
        compose.SaveHostedOnExit();
        InlineFinished(compose, false);
    }

    private void KerioConnect_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = sender as UIElement, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // EWS accounts get the built-in Automatic Replies dialog. Other accounts get webmail
        // instructions instead.
        if (_account?.IsEws == true)
        {
            var outOfOffice = new MenuItem { Header = "Automatic Replies (Out of Office)…" };
            outOfOffice.Click += (_, _) => ShowAutomaticReplies();
            menu.Items.Add(outOfOffice);
        }
        else AddKerioWebItem(menu, "Out of Office… (Kerio webmail)",
            "In Kerio webmail, click your name → Out of Office. Set the message and optional date range, then Save. This is the server's automatic reply.");
        AddKerioWebItem(menu, "Server mail filters… (Kerio webmail)",
            "In Kerio webmail, open your name → Settings and locate email filters. These are Kerio server filters, separate from Triosync's local Rules & filters.");
        AddKerioWebItem(menu, "Server settings… (Kerio webmail)",
            "In Kerio webmail, click your name → Settings for the options available to your account, including spam preferences and sharing/delegation where supported.");
        AddKerioWebItem(menu, "Open Kerio webmail…",
            "Open the Kerio web client for the active account. Sign in to the account shown below if the browser is using another account.");
        menu.IsOpen = true;
    }

    private void ShowKerioWebSettings(string title, string instructions)
    {
        if (_account is not { } account) return;
        var dialog = new Window { Title = title, Width = 560, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new StackPanel { Margin = new Thickness(20) };
        dialog.Content = panel;
        panel.Children.Add(new TextBlock { Text = account.EmailAddress, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
        panel.Children.Add(new TextBlock { Text = instructions, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "These settings are managed in Kerio's web client. Triosync does not edit them directly.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) });
        panel.Children.Add(new TextBlock { Text = "Webmail address (adjust if your webmail uses a different address):", TextWrapping = TextWrapping.Wrap });
        string defaultAddress;
        // If no default address can be built, the box starts empty so the user can type one.
        try { defaultAddress = KerioWebAccess.DefaultAddress(account).AbsoluteUri; }
        catch (ArgumentException) { defaultAddress = ""; }
        var address = new TextBox { Text = defaultAddress, Margin = new Thickness(0, 6, 0, 12) };
        panel.Children.Add(address);
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        panel.Children.Add(buttons);
        var open = new Button { Content = "Open Kerio webmail", IsDefault = true };
        var close = new Button { Content = "Close", IsCancel = true };
        buttons.Children.Add(open);
        buttons.Children.Add(close);
        open.Click += (_, _) =>
        {
            try
            {
                // The typed text is validated before being opened in the browser. Any failure is
                // shown over the dialog, which stays open for correction.
                Process.Start(new ProcessStartInfo(KerioWebAccess.Validate(address.Text).AbsoluteUri)
                {
                    UseShellExecute = true
                });
                dialog.Close();
            }
            catch (Exception ex) { MessageBox.Show(dialog, ex.Message, "Cannot open Kerio webmail"); }
        };
        dialog.ShowDialog();
    }

    internal async Task RevealSavedDraft(string ownerIdentity, Guid draftId)
    {
        // Acts only if the draft's account is still the active one, and checks again after the
        // folder refresh because the user may switch accounts during the await.
        if (_account?.StorageIdentity != ownerIdentity) return;
        // The draft id is stored before the folders are refreshed, and the Mail tab and first
        // filter are selected so that the Drafts folder is reachable.
        _selectedLocalDraftId = draftId;
        ModuleTabs.SelectedIndex = 0;
        MailFilter.SelectedIndex = 0;
        RefreshFolders();
        await _folderRefreshTask;
        if (_account?.StorageIdentity != ownerIdentity) return;
        // Prefers the server Drafts folder and falls back to the local drafts folder when there is
        // none.
        FolderList.SelectedItem = Folders.FirstOrDefault(f => DraftsFolder.IsServerDrafts(f.FullName))
            ?? Folders.FirstOrDefault(f => f.FullName == LocalDraftsFolder);
        ShowLocalDraftsFolder();
        StatusText.Text = "Draft saved in Drafts on this computer.";
    }
}
