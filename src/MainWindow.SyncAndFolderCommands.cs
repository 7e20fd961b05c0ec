/*
 * Handles the main window's folder, rules, sync, repair and layout commands. The long-running
 * commands share `_workingCts` as a one-at-a-time gate. Each one returns early if it is already
 * set. Otherwise it sets it, disables the start buttons through ToggleWorking, and in its finally
 * block disposes and clears it, re-enables the UI and calls RefreshFolders. RunSyncAsync runs the
 * main sequence: mail download through `_mailService`, then rules, then Exchange ActiveSync Inbox
 * metadata, then optionally calendar and people, with progress routed into SyncUpdates and the
 * sync log. Stop_Click cancels whatever holds the gate and records pauses.
 */
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using DesktopMail.Core;

namespace DesktopMail;

public partial class MainWindow
{
    /// <summary>
    /// Disables every command that could start a second operation while one runs, and enables Stop
    /// only then. Settings stays enabled either way. showProgress affects only the busy bar, so
    /// ToggleWorking(true, false) enables Stop but leaves the bar collapsed.
    /// </summary>
    private void ToggleWorking(bool running, bool showProgress = true)
    {
        BusyBar.Visibility = running && showProgress ? Visibility.Visible : Visibility.Collapsed;
        StopButton.IsEnabled = running;
        SyncButton.IsEnabled = !running;
        SyncSelectedButton.IsEnabled = !running;
        RepairButton.IsEnabled = !running;
        SettingsButton.IsEnabled = true;
        FolderRefreshButton.IsEnabled = !running;
    }

    private async void NewFolder_Click(object sender, RoutedEventArgs e)
    {
        // Returns silently when no account is loaded or another operation still holds
        // `_workingCts`.
        if (_account is null || _index is null || _workingCts is not null) return;
        // The Outbox is not offered as a parent folder.
        var dialog = new NewFolderWindow(Folders.Where(f => f.FullName != OutboxFolder), _account.AccountLabel) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // The calls after the await use these locals, so they act on the account and index that
        // were current when the dialog closed, even if the fields change meanwhile.
        var account = _account;
        var index = _index;
        // After 45 seconds the token cancels by itself. The resulting exception lands in the catch
        // below like any other failure.
        _workingCts = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        ToggleWorking(true);
        StatusText.Text = "Creating folder on the server…";
        string? created = null;
        try
        {
            var full = await _mailService.CreateFolderAsync(account, dialog.ParentFolder, dialog.FolderName, _workingCts.Token);
            // `created` is set only once the server has returned the full name. In the catch, null
            // means the server never confirmed the folder. Non-null means the folder exists
            // remotely but the local index step failed.
            created = full;
            index.EnsureFolderIfMissing(full);
            StatusText.Text = $"Created folder: {full}";
        }
        catch (Exception ex)
        {
            StatusText.Text = created is null
                ? $"Folder creation was not confirmed: {ex.Message} Refresh folders before retrying."
                : $"Folder created on the server. Use Send / Receive → Refresh folders to show it: {ex.Message}";
            MessageBox.Show(this, StatusText.Text, "New folder", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            // The gate is released and the buttons re-enabled before the folder list is rebuilt.
            _workingCts.Dispose(); _workingCts = null; ToggleWorking(false);
            RefreshFolders();
            // Runs only after RefreshFolders, so the new row can be found. If it is not listed,
            // FirstOrDefault gives null and the selection is cleared.
            if (created is not null) FolderList.SelectedItem = Folders.FirstOrDefault(f => f.FullName == created);
        }
    }

    private async void RefreshFolderList_Click(object sender, RoutedEventArgs e) => await DiscoverFoldersAsync();

    /// <summary>
    /// Refreshes people data and then the server folder list, both on the thread pool with one
    /// token. The 30-second limit therefore covers both steps together.
    /// </summary>
    private async Task DiscoverFoldersAsync()
    {
        if (_account is null || _index is null || _workingCts is not null) return;
        _workingCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        ToggleWorking(true);
        StatusText.Text = "Reading the folder list from the server…";
        var account = _account;
        var index = _index;
        var ct = _workingCts.Token;
        try
        {
            // The people refresh completes before folder discovery starts. A cancellation in
            // either step skips the rest and reaches the OperationCanceledException handler.
            await Task.Run(() => index.RefreshMissingPeopleAsync(ct), ct);
            await Task.Run(() => _mailService.DiscoverFoldersAsync(account, index, ct), ct);
            StatusText.Text = "Folders ready. Counts are messages saved on this computer.";
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Folder refresh stopped or took too long. Your saved mail is still available; try Send / Receive → Refresh folders again.";
        }
        catch (Exception ex) { StatusText.Text = $"Showing the saved folder list; the server folder list could not be read: {ex.Message}"; }
        finally
        {
            _workingCts.Dispose(); _workingCts = null; ToggleWorking(false);
            RefreshFolders();
            // Waits for the tasks held in `_folderRefreshTask` and `_localMessageLoad`, so a
            // caller awaiting this method resumes only after they finish.
            await _folderRefreshTask;
            await _localMessageLoad;
        }
    }

    private void OpenArchive_Click(object sender, RoutedEventArgs e) => OpenLocalDirectory(_storage?.MessagesPath);
    /// <summary>
    /// Resolves to the Logs subfolder of the storage root, or does nothing while no storage is
    /// loaded.
    /// </summary>
    private void OpenSyncLog_Click(object sender, RoutedEventArgs e) => OpenLocalDirectory(_storage is null ? null : Path.Combine(_storage.Root, "Logs"));

    /// <summary>
    /// Does nothing for a null path. The directory is created first, so Explorer opens an existing
    /// folder even before anything was written there.
    /// </summary>
    private void OpenLocalDirectory(string? path)
    {
        if (path is null) return;
        try
        {
            Directory.CreateDirectory(path);
            // With UseShellExecute off, ArgumentList passes the path as one argument, so spaces in
            // it need no manual quoting.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe") { UseShellExecute = false, ArgumentList = { path } });
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Cannot open EML archive"); }
    }

    /// <summary>
    /// The outer catch reports dialog failures and any non-cancellation error from the rules run.
    /// The inner finally releases the gate before that catch runs.
    /// </summary>
    private async void Rules_Click(object sender, RoutedEventArgs e)
    {
        if (_storage is null || _index is null || _account is null || _workingCts is not null) return;
        try
        {
            var dialog = new MailRulesWindow(_storage, _index, Folders.Where(f => f.FullName != OutboxFolder).ToArray()) { Owner = this };
            // Rules are run here only if the dialog was confirmed and the user asked to run them
            // on existing mail.
            if (dialog.ShowDialog() != true || !dialog.RunExisting) return;
            // There is no time limit here, so only Stop ends a long rules run early.
            _workingCts = new CancellationTokenSource();
            ToggleWorking(true);
            try
            {
                var result = await ApplyRulesAsync(true, _workingCts.Token);
                StatusText.Text = $"Rules: {result.Applied} applied, {result.Review} need review (Rules → Activity).";
            }
            catch (OperationCanceledException) { StatusText.Text = "Rules stopped. Check Rules → Activity before running them again."; }
            finally { _workingCts.Dispose(); _workingCts = null; ToggleWorking(false); RefreshFolders(); }
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Rules & filters"); }
    }

    private void BlockSender_Click(object sender, RoutedEventArgs e)
    {
        if (_storage is null || _index is null || _account is null || _workingCts is not null ||
            MessageGrid.SelectedItem is not MailRow row) return;
        try
        {
            // Uses only the first mailbox parsed from the From text. Unparsable text, or a list
            // with no mailbox entries, raises the message shown in the catch.
            if (!MimeKit.InternetAddressList.TryParse(row.From, out var senders) ||
                senders.Mailboxes.FirstOrDefault() is not { } mailbox)
                throw new InvalidOperationException("Select an email with a valid sender address.");
            if (mailbox.Address.Equals(_account.EmailAddress, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("This message is from your own account. Select an incoming message to block its sender.");

            // The clicked element's Tag picks the rule kind. Any tag other than "Sender domain"
            // makes a single-address rule.
            var domainRule = (sender as FrameworkElement)?.Tag as string == "Sender domain";
            var value = domainRule ? mailbox.Address.Split('@').Last() : mailbox.Address;
            // Targets the first folder whose full name is one of the listed junk names, ignoring
            // case. The target is left empty when none exists, and the user can choose one in the
            // editor.
            var junk = Folders.FirstOrDefault(f => new[] { "Junk E-mail", "Junk Email", "Junk", "Spam" }.Contains(f.FullName, StringComparer.OrdinalIgnoreCase))?.FullName ?? "";
            var draft = new MailRule(Guid.NewGuid(), $"Block {value}", domainRule ? "Sender domain" : "Sender", value,
                "Move to folder", junk, _index.LastMessageId());
            var editor = new MailRuleEditor(Folders.Where(f => f.FullName != OutboxFolder), _index.LastMessageId(), draft) { Owner = this };
            if (editor.ShowDialog() != true) return;
            var rulesStore = new MailRulesStore(_storage);
            var rules = rulesStore.Load().ToList();
            // The edited rule, not the draft, is stored, and it goes at the front of the saved
            // list.
            rules.Insert(0, editor.SavedRule);
            rulesStore.Save(rules);
            // Saving does not run the rule; existing mail is touched only through Rules & filters.
            StatusText.Text = "Block rule saved for newly synced Inbox mail. Use Rules & filters → Run on existing Inbox to include saved mail.";
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Block mail"); }
    }

    /// <summary>
    /// Runs MailRulesRunner on the thread pool and keeps exactly one "Mail rules" row in
    /// SyncUpdates by removing the old row before adding the new one. When finished, the row shows
    /// Applied out of Applied + Review. For example, 3 applied and 2 for review gives 3 of 5 with
    /// state "Check activity". With 0 for review the state is "Complete".
    /// </summary>
    private async Task<(int Applied, int Review)> ApplyRulesAsync(bool existing, CancellationToken ct)
    {
        if (_account is null || _storage is null || _index is null) return (0, 0);
        var account = _account;
        var storage = _storage;
        var index = _index;
        // Progress posts each report back to the context it was created on, so these UI updates
        // run on the window's thread even though the runner works on a pool thread.
        var progress = new Progress<string>(message =>
        {
            // Reports that arrive after the window started closing are dropped.
            if (_closing) return;
            StatusText.Text = $"Rules · {message}";
            var current = SyncUpdates.FirstOrDefault(p => p.Folder == "Mail rules");
            if (current is not null) SyncUpdates.Remove(current);
            SyncUpdates.Add(new SyncProgress("Mail rules", 0, -1, message, false, "Applying"));
        });
        (int Applied, int Review) result = await Task.Run(() => MailRulesRunner.Run(account, storage, index, _mailService, existing, progress, ct), ct);
        var old = SyncUpdates.FirstOrDefault(p => p.Folder == "Mail rules");
        if (old is not null) SyncUpdates.Remove(old);
        SyncUpdates.Add(new SyncProgress("Mail rules", result.Applied, result.Applied + result.Review, $"{result.Applied} applied; {result.Review} need review.",
            false, result.Review > 0 ? "Check activity" : "Complete"));
        return result;
    }

    private void SendReceiveMenu_Opened(object sender, RoutedEventArgs e)
    {
        // Opened also bubbles up from nested submenus. Only the menu's own opening rebuilds the
        // list.
        if (!ReferenceEquals(e.Source, SendReceiveMenu)) return;
        // The sync items that the window built, from Sync selected folder on, follow the accounts.
        var syncItems = SendReceiveMenu.Items.Cast<object>().SkipWhile(item => !ReferenceEquals(item, SyncSelectedButton)).ToArray();
        // The menu is rebuilt on every opening, so account changes show up without extra
        // bookkeeping.
        SendReceiveMenu.Items.Clear();
        var all = new System.Windows.Controls.MenuItem { Header = "All Accounts", IsEnabled = !_closing };
        all.Click += SendReceiveAllAccounts_Click;
        SendReceiveMenu.Items.Add(all);
        SendReceiveMenu.Items.Add(new System.Windows.Controls.Separator());
        try
        {
            var accounts = _settings.VisibleAccounts();
            var defaultId = _settings.DefaultAccount()?.StorageIdentity;
            // Sorting by a bool in descending order puts the default account first.
            // OrderByDescending is stable, so the other accounts keep their original order.
            foreach (var account in accounts
                         .OrderByDescending(account => string.Equals(account.StorageIdentity, defaultId, StringComparison.OrdinalIgnoreCase)))
            {
                var item = new System.Windows.Controls.MenuItem
                {
                    Header = account.EmailAddress,
                    Tag = account,
                    ToolTip = $"{account.ProtocolDisplayName} — send and receive this account",
                    IsEnabled = !_closing
                };
                item.Click += SendReceiveAccount_Click;
                SendReceiveMenu.Items.Add(item);
            }
            if (accounts.Count == 0)
                SendReceiveMenu.Items.Add(new System.Windows.Controls.MenuItem { Header = "No email accounts configured", IsEnabled = false });
        }
        catch (Exception ex) { StatusText.Text = $"Cannot list accounts: {ex.Message}"; }
        SendReceiveMenu.Items.Add(new System.Windows.Controls.Separator());
        // The saved sync items are re-added after the account list and separator, keeping their
        // original order.
        foreach (var item in syncItems) SendReceiveMenu.Items.Add(item);
    }

    /// <summary>
    /// A manual full sync clears the initial-sync pause. Once it ends, push is resumed for accounts
    /// that have it enabled.
    /// </summary>
    private async void Sync_Click(object sender, RoutedEventArgs e)
    {
        _initialSyncPaused = false;
        await RunSyncAsync(null);
        if (_account?.PushEnabled == true) { _pushPaused = false; EnsureNativePush(); }
    }

    private async void SyncSelected_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when no folder row is selected.
        if (FolderList.SelectedItem is FolderRow row)
        {
            // Folders whose name starts with "[Local]" exist only on this computer and have
            // nothing to sync.
            if (row.FullName.StartsWith("[Local]"))
            {
                StatusText.Text = "This folder is local only.";
                return;
            }
            await RunSyncAsync(row.FullName);
        }
    }

    private async void SyncModules_Click(object sender, RoutedEventArgs e)
        => await RunSyncAsync(null, groupware: true);

    /// <summary>
    /// A null folderName means a full account sync. groupware adds calendar and people after mail.
    /// The cancellation token from the caller is linked into `_workingCts`, so both the caller and
    /// Stop can end the run.
    /// </summary>
    private async Task RunSyncAsync(string? folderName, bool automatic = false, bool groupware = false,
        CancellationToken cancellation = default)
    {
        // These flags mark other work in progress, and the sync silently does not start while any
        // of them is set.
        if (_navigatingAccount || _mailBatchPending || _rowDeletePending || _verificationCts is not null) return;
        if (_account is null || _index is null || _storage is null || _workingCts is not null ||
            (groupware && (CalendarView.IsBusy || PeopleView.IsBusy || ServerTasksView.IsBusy)))
            return;
        _workingCts = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        _automaticRun = automatic;
        _autoSync.Started();
        UpdateAutoSyncStatus();
        var syncSucceeded = false;
        _lastSyncSucceeded = false;
        // The busy bar is shown from the start for groupware runs and for accounts that are not
        // EAS, EWS or Microsoft 365. For native EAS mail runs, the progress handler switches the
        // bar on only while a report's state is "Downloading".
        ToggleWorking(true, groupware || (!_account.IsNativeEas && !_account.IsEws && !_account.IsMicrosoft365));
        _syncErrors.Clear();
        SyncUpdates.Clear();
        // Stopwatch used to throttle folder-count refreshes during download.
        var refreshClock = System.Diagnostics.Stopwatch.StartNew();
        var activityAccount = _account;
        var logRoot = _storage.Root;
        SyncLog.Note(logRoot, (folderName is null ? "Mail sync started" : "Folder sync started: " + folderName) + (automatic ? " (automatic)" : "") +
            " · " + AppIdentity.VersionLabel);
        // Every report is written to the sync log, even while closing. SyncUpdates holds one row
        // per folder, and a newer report replaces the folder's old row in place. Reports with an
        // empty folder name skip the table.
        var progress = new Progress<SyncProgress>(p =>
        {
            SyncLog.Write(logRoot, p);
            if (_closing) return;
            RecordSyncActivity(activityAccount, p);
            if (_navigatingAccount) return;
            if (_account?.IsNativeEas == true && !groupware)
                BusyBar.Visibility = p.State == "Downloading" ? Visibility.Visible : Visibility.Collapsed;
            SetInlineSyncStatus(activityAccount, p);
            if (p.Folder.Length > 0)
            {
                var old = SyncUpdates.Select((row, i) => (Row: row, Index: i)).FirstOrDefault(x => x.Row.Folder == p.Folder);
                if (old.Row is null) SyncUpdates.Add(p);
                else SyncUpdates[old.Index] = p;
                if (p.State == "Opening") SyncActivity.ScrollIntoView(p);
            }
            // Refresh present counts while mail is still downloading. Recounting after
            // every message would be expensive on large queued or archived mailboxes.
            if (p.FolderListChanged &&
                (p.State == "New mail" || p.Folder.Length == 0 || refreshClock.ElapsedMilliseconds >= 10000))
            {
                // Example: with the folder list changed and reports every 2 seconds in state
                // "Downloading", counts refresh at most about every 10 seconds. A "New mail"
                // report or one with an empty folder name refreshes at once.
                RefreshFolders();
                refreshClock.Restart();
            }
            // These states count as problems and later decide whether the sync succeeded.
            if (p.State is "Failed" or "Message error" or "Partial") _syncErrors.Add($"{p.Folder}: {p.Text}");
        });
        try
        {
            var ct = _workingCts.Token;
            // Only a full sync marks the start of an account sync in the local account info.
            if (folderName is null) AccountLocalInfo.BeginSync(_storage);
            _activeMailSyncFolder = folderName;
            _mailDownloadRunning = true;
            UpdateAutoSyncStatus();
            // The inner finally clears the download flags even when SyncAsync throws, before the
            // outer handlers run.
            try { await Task.Run(() => _mailService.SyncAsync(_account, _index, _storage, progress, ct, folderName), ct); }
            finally { _mailDownloadRunning = false; _newMailRequestPending = false; UpdateAutoSyncStatus(); }
            // Download priority is completed only after a full, error-free, uncancelled run.
            if (folderName is null && _syncErrors.Count == 0 && !ct.IsCancellationRequested)
                CompleteDownloadPriority(activityAccount);
            // Rules for newly synced mail (existing = false) run only after an error-free full or
            // INBOX sync. Items needing review count as sync problems.
            if (_syncErrors.Count == 0 && (folderName is null || folderName.Equals("INBOX", StringComparison.OrdinalIgnoreCase)))
            {
                var ruleResult = await ApplyRulesAsync(false, ct);
                if (ruleResult.Review > 0) _syncErrors.Add($"Mail rules: {ruleResult.Review} unconfirmed actions; see Rules → Activity");
            }
            // Inbox metadata over Exchange ActiveSync is fetched only for EAS accounts whose INBOX
            // passes the folder sync policy, after a full or INBOX sync.
            if (_account.UsesEas && (folderName is null || folderName.Equals("INBOX", StringComparison.OrdinalIgnoreCase)) &&
                FolderSyncPolicy.IsEnabled(_account, "INBOX", MailKit.FolderAttributes.Inbox, '/'))
            {
                var easProgress = new Progress<string>(message => ((IProgress<SyncProgress>)progress)
                    .Report(new SyncProgress("EAS Inbox metadata", 0, -1, message, false, "Syncing")));
                ((IProgress<SyncProgress>)progress).Report(new SyncProgress("EAS Inbox metadata", 0, -1,
                    "Connecting and checking device policy…", false, "Opening"));
                using var easTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The 3-minute limit is linked to the sync token, so either Stop or the time limit
                // ends the metadata download.
                easTimeout.CancelAfter(TimeSpan.FromMinutes(3));
                try
                {
                    // The record count is the number of child elements under the returned Items
                    // element.
                    var metadataItems = (await Task.Run(() => EasDiscovery.DownloadInboxMetadataAsync(
                        _account, Path.Combine(_storage.Root, "EAS"), easProgress, easTimeout.Token), easTimeout.Token))
                        .Element("Items")!.Elements().Count();
                    ((IProgress<SyncProgress>)progress).Report(new SyncProgress("EAS Inbox metadata", metadataItems, metadataItems,
                        $"{metadataItems:N0} records saved. Complete emails use IMAP.", false, "Complete", metadataItems));
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    _syncErrors.Add("EAS: time limit reached; saved batches will resume next sync.");
                    ((IProgress<SyncProgress>)progress).Report(new SyncProgress("EAS Inbox metadata", 0, -1,
                        "Time limit reached. Saved batches resume next sync.", false, "Paused"));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _syncErrors.Add("EAS: " + ex.Message);
                    ((IProgress<SyncProgress>)progress).Report(new SyncProgress("EAS Inbox metadata", 0, -1, ex.Message, false, "Error"));
                }
            }
            // Calendar, then tasks, then people. Cancellation is checked between the steps, so
            // Stop skips the remaining ones.
            if (groupware)
            {
                ct.ThrowIfCancellationRequested();
                StatusText.Text = "Mail complete · syncing Calendar…";
                // POP accounts sync the calendar only when a calendar URL is configured. People
                // follow the same rule with the contacts URL.
                if ((!_account.IsPop || !string.IsNullOrWhiteSpace(_account.CalendarUrl)) &&
                    !await CalendarView.SyncNowAsync(ct, interactive: false))
                    _syncErrors.Add("Calendar: see Calendar status");
                ServerTasksView.RefreshData();
                ct.ThrowIfCancellationRequested();
                StatusText.Text = "Syncing People…";
                if ((!_account.IsPop || !string.IsNullOrWhiteSpace(_account.ContactsUrl)) &&
                    !await PeopleView.SyncNowAsync(ct, false)) _syncErrors.Add("People: see People status");
                ct.ThrowIfCancellationRequested();
            }
            // Success means no problem was recorded anywhere in the run, including rule-review
            // entries and EAS errors.
            syncSucceeded = _syncErrors.Count == 0;
            // Only a successful full sync updates the recorded last-sync information.
            if (syncSucceeded && folderName is null) { AccountLocalInfo.RecordSync(_storage); RefreshAccountInfo(); }
            StatusText.Text = _syncErrors.Count > 0 ? $"Sync finished with {_syncErrors.Count} problem(s). Details are in Sync activity; mail already downloaded is kept." : "Mail is up to date.";
        }
        catch (OperationCanceledException) { StatusText.Text = "Sync stopped. Mail already downloaded is kept."; }
        catch (Exception ex) { StatusText.Text = "Sync failed: " + ex.Message; }
        finally
        {
            // The gate is released first, so a sync triggered from the completion callbacks below
            // is not refused.
            _workingCts.Dispose(); _workingCts = null;
            RecordSyncActivity(activityAccount, new SyncProgress("", 0, 0, StatusText.Text, false,
                syncSucceeded ? "Complete" : "Stopped / needs attention"));
            // The log line includes at most the first five problems.
            SyncLog.Note(logRoot, "Sync ended: " + StatusText.Text + (_syncErrors.Count > 0 ? " | " + string.Join(" | ", _syncErrors.Take(5)) : ""));
            _automaticRun = false;
            _lastSyncSucceeded = syncSucceeded;
            _autoSync.Completed(DateTimeOffset.Now, syncSucceeded);
            if (folderName is null)
            {
                // A cancelled or partially failed initial mail sync must be retried even
                // if the user later runs a folder-specific update.
                _initialSyncPending = !syncSucceeded;
                // The retry time is set on every full sync, but `_initialSyncPending` decides
                // whether it matters.
                _initialRetryAt = DateTimeOffset.UtcNow.AddSeconds(30);
            }
            // UI updates are skipped once the window is closing.
            if (!_closing)
            {
                ToggleWorking(false, true);
                RefreshFolders();
                UpdateAutoSyncStatus();
            }
        }
    }

    /// <summary>
    /// Clears any queued multi-account receive and stops parallel receives before dealing with the
    /// current download.
    /// </summary>
    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        _allReceivePending = false; _allReceiveTargets = null; _manualReceiveQueue.Clear();
        if (_allReceiveRunning) _allReceiveStop = true;
        StopParallelReceive();
        // While a queued download for a specific account is running, only that account is paused
        // and the current run cancelled. Push, auto-sync and the status text are left unchanged.
        var automatic = _queuedDownloadAccount;
        if (automatic is not null)
        {
            _pausedInitialAccounts.Add(automatic.StorageIdentity);
            _workingCts?.Cancel();
            return;
        }
        // Otherwise the current account is paused, and push and auto-sync are paused too, so
        // nothing restarts the download by itself.
        if (_account is not null) _pausedInitialAccounts.Add(_account.StorageIdentity);
        _initialSyncPaused = true;
        if (_account?.PushEnabled == true) { _pushPaused = true; StopNativePush(); }
        if (_autoSync.Enabled) _autoSync.Pause();
        _workingCts?.Cancel();
        StatusText.Text = "Download paused. You can read and send mail as usual. Resume it in File → Accounts → Mail sync.";
        UpdateAutoSyncStatus();
    }

    /// <summary>
    /// Toggles the reading pane by resizing the mail layout grid columns.
    /// </summary>
    private void ReadingPane_Click(object sender, RoutedEventArgs e)
    {
        var show = ReadingPane.Visibility != Visibility.Visible;
        // Inline compose lives in the reader, so it is popped out, without awaiting, before the
        // pane hides.
        if (!show && _inlineCompose is not null) _ = PopOutInlineAsync();
        ReadingPane.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // Column 3 holds the reader. Its minimum width must drop to 0 too, otherwise the collapsed
        // column would still take up 260 pixels.
        MailLayout.ColumnDefinitions[3].MinWidth = show ? 260 : 0;
        MailLayout.ColumnDefinitions[3].Width = show ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        // The collapsed reader yields its width to the message list.
        MailLayout.ColumnDefinitions[2].Width = show ? new GridLength(410) : new GridLength(1, GridUnitType.Star);
    }

    /// <summary>
    /// Rebuilds the local index from storage on the thread pool, reporting each progress text to
    /// the status bar. It has no time limit, so only Stop cancels it. The result is the number of
    /// manifests checked.
    /// </summary>
    private async void Repair_Click(object sender, RoutedEventArgs e)
    {
        if (_storage is null || _index is null || _workingCts is not null) return;
        _workingCts = new CancellationTokenSource(); ToggleWorking(true);
        try
        {
            var ct = _workingCts.Token;
            var progress = new Progress<string>(s => StatusText.Text = s);
            var repaired = await Task.Run(() => _index.RepairAsync(_storage, progress, ct), ct);
            StatusText.Text = $"Checked {repaired:N0} local manifests. Index repair complete.";
        }
        catch (OperationCanceledException) { StatusText.Text = "Index repair canceled."; }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Repair error"); }
        finally { _workingCts.Dispose(); _workingCts = null; ToggleWorking(false); RefreshFolders(); }
    }

    private void Compose_Click(object sender, RoutedEventArgs e)
    {
        // Compose is ignored while an archive operation runs.
        if (_archiveOperation) return;
        if (_account is null || _storage is null) { MessageBox.Show(this, "Set up an account first.", "No account"); return; }
        // Passes all visible accounts so the compose window can offer a choice of sender account.
        ShowComposeWindow(new ComposeWindow(_account, _storage, accounts: _settings.VisibleAccounts()));
    }
}
