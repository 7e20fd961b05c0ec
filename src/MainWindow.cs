#nullable disable

using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DesktopMail.Core;
using HtmlAgilityPack;

namespace DesktopMail
{
    public partial class MainWindow
    {
        /// <summary>
        /// Runs a folder menu command only once any running download has stopped. It returns
        /// without acting if the account or the selected folder changed while it waited.
        /// </summary>
        private async Task RunFolderMenuActionAsync(RoutedEventHandler action,
            object sender, RoutedEventArgs args)
        {
            if (WaitForDelete("This folder command")) return;
            var account = _account;
            string selected = (FolderList.SelectedItem as FolderRow)?.FullName;
            // The flag stays set across the whole wait and the action, and the finally block
            // always clears it.
            _folderMenuOperation = true;
            try
            {
                // Only a download gets cancelled for a folder command. Any other operation that
                // holds _workingCts is left to finish.
                if (_workingCts is not null && !_mailDownloadRunning)
                {
                    StatusText.Text = "Finish the current operation first.";
                    return;
                }
                if (_mailDownloadRunning)
                {
                    StatusText.Text = "Pausing the download for this folder action…";
                    _workingCts?.Cancel();
                    var wait = System.Diagnostics.Stopwatch.StartNew();
                    // Clearing the pending request stops the opened-folder loop from starting
                    // another pass after the cancel. That is also why the wait covers
                    // _folderDemandPending.
                    _requestedOpenFolder = null;
                    // Polls every 50 ms for up to 30 seconds, so at most about 600 checks.
                    while ((_workingCts is not null || _folderDemandPending)
                        && !_closing && wait.Elapsed < TimeSpan.FromSeconds(30))
                        await Task.Delay(50);
                }
                // While the method awaited, the user may have switched account or folder, and the
                // action would then apply to the wrong target.
                if (_closing || !ReferenceEquals(_account, account)
                    || (FolderList.SelectedItem as FolderRow)?.FullName != selected) return;
                // The wait timed out. Report it rather than run the action alongside work that is
                // still stopping.
                if (_workingCts is not null || _folderDemandPending)
                {
                    StatusText.Text = "The download is still stopping. Try the folder action again in a moment.";
                    return;
                }
                action(sender, args);
            }
            finally
            {
                _folderMenuOperation = false;
            }
        }
        /// <summary>
        /// Builds a flat, depth-tagged tree. Internal folders are dropped, only Pictures-location
        /// rows are kept, and Gmail containers are kept only when their count is non-zero. Within
        /// each level, all siblings are added in the saved pane order, then in display-name order,
        /// before any of their subtrees are visited.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyList<FolderRow> ArrangeMailFolders(
            System.Collections.Generic.IEnumerable<FolderRow> source,
            System.Collections.Generic.ISet<string> collapsed,
            System.Collections.Generic.IReadOnlyList<string> order = null)
        {
            var all = source.Where(r => !FolderSyncPolicy.IsInternalMailFolder(r.FullName))
                .ToArray();
            // Keys are compared ordinally. A duplicate FullName among the kept rows makes
            // ToDictionary throw.
            var rows = all.Where(r => FolderSyncPolicy.IsPicturesLocation(r.FullName))
                .Where(r => !FolderSyncPolicy.IsGmailContainer(r.FullName) || r.Count != 0)
                .ToDictionary(r => r.FullName, StringComparer.Ordinal);
            // Add begins from the empty parent key, so only rows whose ParentPath is empty form
            // the top level.
            var children = rows.Values.GroupBy(r => r.ParentPath)
                .ToDictionary(
                    g => g.Key,
                    g => g.ToArray(), StringComparer.Ordinal);
            var result = new List<FolderRow>();
            void Add(string parent, int depth, bool ancestorsCollapsed)
            {
                // The subtree of a collapsed folder is not listed.
                if (ancestorsCollapsed) return;
                // A folder with no kept children adds nothing at this level.
                if (!children.TryGetValue(parent, out var group)) return;
                // A Pictures favorite may name an intermediate folder that has
                // no row of its own. Descend only into those paths; ordinary
                // invisible containers remain pruned.
                var includedParents = source.Select(r => r.ParentPath)
                    .Distinct(StringComparer.Ordinal)
                    .Where(p => !string.IsNullOrEmpty(p)
                        && FolderSyncPolicy.IsPicturesLocation(p)
                        && !rows.ContainsKey(p) && p.StartsWith(
                            parent.Length == 0 ? "" : parent + "/",
                            StringComparison.Ordinal));
                foreach (var row in PaneOrder.Apply(group.OrderBy(r => r.DisplayName,
                    StringComparer.CurrentCultureIgnoreCase), r => r.FullName, order))
                    result.Add(row.AtDepth(depth));
                // Pictures parents that have no row of their own get a synthetic row with a count
                // of 0, at the same depth as the real siblings.
                foreach (var row in includedParents.OrderBy(p => p,
                    StringComparer.CurrentCultureIgnoreCase))
                    result.Add(new FolderRow(row, row, 0).AtDepth(depth));
                foreach (var row in group)
                {
                    // A row also counts as having children when a synthetic parent lies under its
                    // container prefix.
                    string prefix = FolderPathing.ContainerPrefix(row.FullName);
                    bool hasChildren = children.ContainsKey(row.FullName)
                        || includedParents.Any(
                            p => p.StartsWith(prefix, StringComparison.Ordinal));
                    bool mine = hasChildren && !ancestorsCollapsed
                        && !collapsed.Contains(row.FullName);
                    // Only rows with children get an expand state. It is true unless the folder's
                    // path is in the collapsed set.
                    if (hasChildren)
                        row.SetExpandable(!collapsed.Contains(row.FullName));
                    // Once any ancestor is collapsed, the flag stays true for every descendant.
                    Add(row.FullName, depth + 1,
                        ancestorsCollapsed || !mine);
                }
                foreach (var parentPath in includedParents)
                {
                    // Only direct children of the current parent qualify, meaning there is no
                    // further '/' after the prefix. With parent "A", "A/B" is taken and "A/B/C"
                    // waits for the recursion under "A/B".
                    string prefix = parent.Length == 0 ? "" : parent + "/";
                    if (!parentPath.StartsWith(prefix, StringComparison.Ordinal)
                        || parentPath.IndexOf('/', prefix.Length) >= 0) continue;
                    var row = new FolderRow(parentPath, parentPath, 0);
                    bool mine = !ancestorsCollapsed && !collapsed.Contains(parentPath);
                    row.SetExpandable(!collapsed.Contains(parentPath));
                    // The synthetic row's count sums every non-internal row under its prefix,
                    // including rows the Pictures filter left out of the tree.
                    foreach (var entry in all.Where(f =>
                        f.FullName.StartsWith(FolderPathing.ContainerPrefix(row.FullName),
                            StringComparison.Ordinal))) row.AddCount(entry);
                    result.Add(row.AtDepth(depth));
                    Add(parentPath, depth + 1, ancestorsCollapsed || !mine);
                }
            }
            Add("", 0, false);
            return result;
        }

        /// <summary>
        /// Collapsed keys are stored as "identity|folder". For identity "x", the key "x|Inbox/Sub"
        /// becomes "Inbox/Sub".
        /// </summary>
        private IReadOnlyList<FolderRow> ArrangeAccountFolders(
            IEnumerable<FolderRow> rows, string identity)
        {
            string prefix = identity + "|";
            return ArrangeMailFolders(rows,
                _collapsedMailFolders.Where(s => s.StartsWith(prefix,
                    StringComparison.Ordinal)).Select(s => s[prefix.Length..])
                    .ToHashSet(StringComparer.Ordinal),
                PaneOrderSettings.Folders.GetValueOrDefault(identity));
        }
        /// <summary>
        /// Toggles one folder's collapsed state. HashSet.Add returns false when the key is already
        /// there, so a second click removes it.
        /// </summary>
        private void FolderChevron_Click(object sender, RoutedEventArgs e)
        {
            // Marked handled so the click on the chevron does not also act as a click on the row.
            e.Handled = true;
            if (sender is not Button
                { DataContext: FolderRow { FullName: string folder } }) return;
            // The main folder list uses the current account's identity. Any other list carries its
            // identity in Tag.
            ListBox list = ItemsControl.ContainerFromElement(FolderList, (DependencyObject)sender)
                is ListBoxItem ? FolderList : FindParentList(sender as DependencyObject);
            if (list is null) return;
            string identity = list == FolderList ? _account?.StorageIdentity ?? ""
                : (list.Tag ?? "").ToString();
            string key = identity + "|" + folder;
            if (!_collapsedMailFolders.Add(key)) _collapsedMailFolders.Remove(key);
            _ = RefreshAccountFoldersAsync(identity);
        }
        static ListBox FindParentList(DependencyObject child)
        {
            for (var parent = VisualTreeHelper.GetParent(child); parent is not null;
                parent = VisualTreeHelper.GetParent(parent))
                if (parent is ListBox list) return list;
            return null;
        }
        /// <summary>
        /// Starts or redirects the download of the folder the user has just opened. POP accounts,
        /// local folders and folders the sync policy disables are skipped.
        /// </summary>
        private void RequestOpenedFolder()
        {
            if (!IsLoaded || _account is not { ManualReceiveOnly: false } account) return;
            string folder = (FolderList.SelectedItem as FolderRow)?.FullName;
            // A preference this early still becomes a session override later.
            account.OpenMailFolder = folder;
            if (_initialSyncPending || _navigatingAccount
                || _queuedDownloadAccount is not null) return;
            if (!account.InboxFirstDownloads || account.IsPop || _initialSyncPaused
                || _accountManagementOpen || folder is null
                || folder.StartsWith("[Local]", StringComparison.Ordinal)) return;
            var attributes = _index?.FolderAttributesForSelection().GetValueOrDefault(folder)
                ?? MailKit.FolderAttributes.None;
            if (!FolderSyncPolicy.IsEnabled(account, folder, attributes)) return;
            _requestedOpenFolder = folder;
            // A slower selection updates the row while its successor's effects
            // are still in progress. Never start a second pass in that window.
            if (_folderDemandPending)
            {
                if (_mailDownloadRunning) _workingCts?.Cancel();
                return;
            }
            _folderDemandPending = true;
            // Started without awaiting. The loop catches its own exceptions and reports them in
            // the status text.
            _ = DownloadOpenedFoldersAsync(account);
        }
        private async Task DownloadOpenedFoldersAsync(AccountSettings account)
        {
            try
            {
                // Each pass takes the most recent request. Selections made during a sync set a new
                // request, and that request triggers another pass.
                while (_requestedOpenFolder is { } folder && !_closing
                    && ReferenceEquals(_account, account))
                {
                    _requestedOpenFolder = null;
                    if (_mailDownloadRunning) _workingCts?.Cancel();
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    // Waits up to 30 seconds for the previous work and any row delete to finish
                    // before syncing.
                    while ((_workingCts is not null || _rowDeletePending)
                        && !_closing && clock.Elapsed < TimeSpan.FromSeconds(30))
                        await Task.Delay(50);
                    if (_closing || !ReferenceEquals(_account, account)
                        || _initialSyncPaused || _accountManagementOpen) return;
                    if (_workingCts is not null || _rowDeletePending)
                    {
                        StatusText.Text = "The current task is still finishing. Try again with Send / Receive → Sync selected folder.";
                        return;
                    }
                    // The user has since opened another folder, so this stale request is skipped.
                    if (account.OpenMailFolder != folder) continue;
                    await RunSyncAsync(folder, automatic: true);
                }
            }
            catch (Exception ex)
            {
                if (!_closing)
                    StatusText.Text = "Folder download: " + ex.Message;
            }
            finally
            {
                // Clearing both fields lets the next selection start a new loop.
                _folderDemandPending = false;
                _requestedOpenFolder = null;
                // Preserve the native IDLE/NOOP/nightly check schedule after
                // queued folder work.
                if (!_closing && !_initialSyncPaused) EnsureNativePush();
            }
        }
        /// <summary>
        /// Read through Volatile so that a count written on another thread is observed here.
        /// </summary>
        bool FolderUpdatesIdle() => System.Threading.Volatile.Read(ref _folderSendOperations) == 0
            && !_rowDeletePending;
        internal async Task<bool> RunIdleFolderUpdatesAsync()
        {
            // A slow account sans-IO scan is read-only; allowing at most one at
            // a time collapses push bursts. Never share a mailbox client or open
            // a second index/SQLite write session here.
            if (_idleFolderUpdatesRunning || _closing || !FolderUpdatesIdle()
                || MailDialogBlocksSync() || _archiveOperation
                || (_workingCts is not null && !_mailDownloadRunning)
                || DateTimeOffset.UtcNow < _folderUpdateScanAt) return false;
            // Set before the first await, so a re-entrant call returns false. The 15-second
            // backoff applies even when the scan then fails or finds nothing.
            _idleFolderUpdatesRunning = true;
            // Even an empty read error merits backoff; a push/timer wave may
            // have hundreds of queued rows while no folder update is actually
            // under way (or a folder's flush is waiting for the post-drain grace).
            _folderUpdateScanAt = DateTimeOffset.UtcNow.AddSeconds(15);

            bool owns = false, resume = false;
            AccountSettings account = null;
            string folder = null;
            AccountSettings queued = null;

            try
            {
                // A snapshot, used after the background scan to detect that another operation took
                // _workingCts in the meantime.
                var previousWork = _workingCts;
                // If a download is running, account order is irrelevant: a
                // queued update belongs to the cancelled account.
                var candidates = _workingCts is not null
                    ? new[] { _account, _queuedDownloadAccount }.OfType<AccountSettings>()
                        .DistinctBy(a => a.StorageIdentity).ToArray()
                    : _settings.VisibleAccounts()
                        .OrderByDescending(a => a.StorageIdentity == _account?.StorageIdentity)
                        .ToArray();
                // Opening storage and the index happens off the UI thread. The first candidate
                // with ready updates wins, and the current account is tried first when nothing is
                // running.
                var (selected, selectedStorage, selectedIndex) = await Task.Run(() =>
                {
                    foreach (var candidate in candidates)
                    {
                        var candidateStorage = new MessageStorage(candidate);
                        if (!candidate.ManualReceiveOnly && !candidate.IsPop
                            && !SpecialFolderPending.IsPaused(candidateStorage))
                        {
                            var candidateIndex = new MailIndex(candidateStorage, null, true);
                            if (SpecialFolderPending.HasReady(candidate, candidateIndex, candidateStorage))
                                return (candidate, candidateStorage, candidateIndex);
                        }
                    }
                    return (null, null, null);
                });
                // Everything checked before the await is checked again, because the UI state may
                // have changed during the scan.
                if (selected is null || _closing || !FolderUpdatesIdle()
                    || MailDialogBlocksSync()
                    || !ReferenceEquals(_workingCts, previousWork)) return false;
                // A never-ending pass leaves the index DB busy the whole time. Yield
                // occasionally so a Move/Mark/Delete can win the idle mail DB.
                if (_mailDownloadRunning && DateTimeOffset.UtcNow - _lastDownloadInterruptForFolders
                    < DownloadInterruptInterval) return false;

                account = selected;
                resume = _mailDownloadRunning;
                folder = _activeMailSyncFolder;
                queued = _queuedDownloadAccount;
                // This timestamp rate-limits how often a running download is interrupted for
                // folder updates.
                if (resume) _lastDownloadInterruptForFolders = DateTimeOffset.UtcNow;

                // A concurrent action can only block up to its own 20-second
                // flush bound. Flushing also converges uploads remaining when
                // foreground work exited.
                SpecialFolderPending.SetIdlePolicy(selectedStorage, FolderUpdatesIdle);
                _mailBatchPending = true;
                // owns tells the finally block that this call set _mailBatchPending and must clear
                // it and resume the paused work.
                owns = true;

                if (resume)
                {
                    _workingCts?.Cancel();
                    var wait = System.Diagnostics.Stopwatch.StartNew();
                    while (_workingCts is not null && !_closing && wait.Elapsed < TimeSpan.FromSeconds(30))
                        await Task.Delay(50);
                    // Returns true without flushing when the download will not stop. Because owns
                    // is set, the batch flag is still cleared.
                    if (_workingCts is not null) return true;
                }
                if (_closing || !FolderUpdatesIdle()) return true;

                using var stop = new CancellationTokenSource();
                _workingCts = stop;
                _folderUpdatesAccount = account;
                try
                {
                    // The idle callback can expire before a just-started upload
                    // finishes. The flush cleanup itself may retain some folders
                    // for the post-drain grace, so accept a 20-second time budget
                    // rather than requiring a specific count of uploaded folders.
                    var progress = new Progress<SyncProgress>(p =>
                        { if (!_closing) RecordSyncActivity(account, p); });
                    var batchClock = System.Diagnostics.Stopwatch.StartNew();
                    // The idle callback ends the flush as soon as foreground work starts or 20
                    // seconds have passed.
                    await Task.Run(() => SpecialFolderPending.FlushAsync(account, selectedIndex,
                        selectedStorage, _mailService, progress, stop.Token,
                        () => FolderUpdatesIdle() && batchClock.Elapsed < TimeSpan.FromSeconds(20)));
                }
                finally
                {
                    // Released in a finally block, so a failed flush never leaves _workingCts
                    // pointing at a disposed source.
                    _workingCts = null;
                    _folderUpdatesAccount = null;
                    RefreshSyncFeedback();
                }
                return true;
            }
            catch (Exception ex)
            {
                if (!_closing)
                    StatusText.Text = "Queued folder updates retained: " + ex.Message;
                return false;
            }
            finally
            {
                _idleFolderUpdatesRunning = false;
                if (owns)
                {
                    _mailBatchPending = false;
                    if (!_closing)
                    {
                        // Folders are refreshed only when the flushed account is the one on
                        // screen.
                        if (account?.StorageIdentity == _account?.StorageIdentity) RefreshFolders();
                        if (resume && _workingCts is null)
                        {
                            // Queued content retains precedence over work paused
                            // to make room to tell the server about flag changes.
                            if (queued is not null)
                                _initialAccountRetries[queued.StorageIdentity] = DateTimeOffset.UtcNow;
                            else if (account is not null && !_initialSyncPaused)
                                ResumeAfterDeletesAsync(account, folder);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// A user-requested flush for the selected account. It has no time budget, because its idle
        /// callback always returns true.
        /// </summary>
        private async Task ApplyFolderUpdatesAsync(AccountSettings selected,
            Action<string> status)
        {
            if (_account?.StorageIdentity != selected.StorageIdentity)
            {
                status("Select this account in the main mail pane, then sync its queued updates.");
                return;
            }
            if (_mailBatchPending || _rowDeletePending
                || (_workingCts is not null && !_mailDownloadRunning))
            {
                status("Finish the current action before applying folder updates.");
                return;
            }
            var account = _account;
            bool resume = _mailDownloadRunning;
            string folder = _activeMailSyncFolder;
            _mailBatchPending = true;
            try
            {
                if (resume)
                {
                    _workingCts?.Cancel();
                    var wait = System.Diagnostics.Stopwatch.StartNew();
                    while (_workingCts is not null && !_closing && wait.Elapsed < TimeSpan.FromSeconds(30))
                        await Task.Delay(50);
                    if (_workingCts is not null)
                    {
                        status("The download is finishing its current step; try again in a moment.");
                        return;
                    }
                }
                if (_closing) return;
                using var stop = new CancellationTokenSource();
                _workingCts = stop;
                _folderUpdatesAccount = account;
                try
                {
                    var progress = new Progress<SyncProgress>(p
                        => { RecordSyncActivity(account, p); status(p.Text); });
                    await Task.Run(() => SpecialFolderPending.FlushAsync(account, _index,
                        _storage, _mailService, progress, stop.Token, () => true));
                    status("Folder changes sent. Changes for folders that are not synced, and any the server did not confirm, stay on this computer (see Sync activity).");
                }
                finally
                {
                    _workingCts = null;
                    _folderUpdatesAccount = null;
                    RefreshSyncFeedback();
                }
            }
            catch (Exception ex) { status("Folder changes stopped; the rest are sent later. " + ex.Message); }
            finally
            {
                _mailBatchPending = false;
                // Gives a 3-second window of recent interaction after the manual flush.
                _mailInteractionUntil = DateTimeOffset.UtcNow.AddSeconds(3);
                if (!_closing)
                {
                    RefreshFolders();
                    if (resume && !_initialSyncPaused)
                        ResumeAfterDeletesAsync(account, folder);
                }
            }
        }
        /// <summary>
        /// The key joins the storage root and the folder with a newline, so a change in either one
        /// resets the view.
        /// </summary>
        private void ResetFolderViewIfChanged()
        {
            string key = _storage?.Root + "\n"
                + (FolderList.SelectedItem as FolderRow)?.FullName;
            if (key == _viewFolderKey) return;
            _viewFolderKey = key;
            _unreadReadSession.Clear();
            // Suppresses the change handlers while the pickers are reset, so the resets do not
            // trigger reloads or searches.
            _resettingView = true;
            try
            {
                PageSizePicker.SelectedIndex = 1;
                SearchScope.SelectedIndex = 0;
                SearchBox.Clear();
                MailFilter.SelectedIndex = 0;
                _offset = 0;
            }
            finally { _resettingView = false; }
        }
        private void PageSize_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded && !_resettingView) ReloadMessages();
        }
        private void SearchScope_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded && !_resettingView) Search_Click(sender, e);
        }
        private async void AccountInformation_Click(object sender, RoutedEventArgs e)
        {
            if (_storage is null) return;
            var storage = _storage;
            try
            {
                string report = await Task.Run(
                    () => AccountLocalInfo.Describe(storage, CancellationToken.None));
                MessageBox.Show(this, storage.AccountEmail + "\n\n" + report,
                    "Storage and sync information",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Storage information unavailable");
            }
        }
        /// <summary>
        /// Falls back to "All" when no tagged item is selected or the control does not exist yet.
        /// </summary>
        string FavoriteFilter
            => (MailFilter is not null
                && MailFilter.SelectedItem is ListBoxItem { Tag: { } tag }) ? tag.ToString() : "All";
        private async void RefreshFavoriteCounts()
        {
            if (FavoriteAllCount is null) return;
            var folder = FolderList.SelectedItem as FolderRow;
            var index = _index;
            // Each call takes a new revision, and only the newest one may write results. The gate
            // serializes the index reads.
            int revision = ++_favoriteCountRevision;
            var inbox = InboxRow();
            int unreadInInbox = 0;
            await _favoriteCountGate.WaitAsync();
            (int All, int Unread, int FollowUp) counts;
            try
            {
                if (_closing || revision != _favoriteCountRevision
                    || !ReferenceEquals(index, _index)) return;
                counts = await Task.Run(() => index?.FavoriteCounts(
                    folder?.FullName ?? "", folder?.UidValidity ?? "")
                    ?? (0, 0, 0));
                // The inbox's unread count is reused when the inbox is itself the selected folder,
                // or when there is no inbox row.
                unreadInInbox = inbox is null ? counts.Unread
                    : inbox == folder ? counts.Unread
                    : await Task.Run(() => index?.FavoriteCounts(
                        inbox.FullName, inbox.UidValidity).Unread ?? 0);
            }
            catch (Exception ex)
            {
                if (revision == _favoriteCountRevision)
                    StatusText.Text = "Cannot read folder counts: " + ex.Message;
                return;
            }
            finally { _favoriteCountGate.Release(); }
            // Results are discarded if a newer call started, the index changed, or the selection
            // moved during the awaits.
            if (_closing || revision != _favoriteCountRevision
                || !ReferenceEquals(index, _index)
                || folder != FolderList.SelectedItem as FolderRow) return;
            // Drafts and the Outbox show the folder row's own count instead of the index's total.
            FolderStatusText.Text = "Items: "
                + (DraftsFolder.IsDrafts(folder?.FullName)
                   || folder?.FullName == OutboxFolder
                    ? folder.Count : counts.All).ToString("N0")
                + "   Unread: " + counts.Unread.ToString("N0");
            FavoriteAllCount.Text = counts.All.ToString("N0");
            FavoriteUnreadCount.Text = unreadInInbox.ToString("N0");
            FavoriteFollowUpCount.Text = counts.FollowUp.ToString("N0");
            RefreshSnoozedCount();
        }
    }
}
