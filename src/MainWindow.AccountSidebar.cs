using DesktopMail.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DesktopMail;

public partial class MainWindow : Window
{
    internal void ClearRemovedAccount()
    {
        _autoTimer.Stop();
        StopNativePush();
        _previewBodyCts?.Cancel();
        _listPreviewCts?.Cancel();
        _previewVersion++;
        _messageLoadRevision++;
        FinishCleanupRead(movedToNext: false);
        HideLocalPst();
        HideOutboxFolder();
        // The account, storage and index are cleared only after push and previews have stopped, so
        // running work cannot reach a null account mid-step.
        _account = null;
        _storage = null;
        _index = null;
        _initialSyncPending = false;
        _newMailRequestPending = false;
        _autoSync.Configure(false, 5, System.DateTimeOffset.Now);
        // Both flags suppress the selection-changed handlers while the lists are emptied; finally
        // clears them even if clearing throws.
        _restoringFolders = true;
        _restoringMessages = true;
        try
        {
            FolderList.SelectedItem = null;
            Folders.Clear();
            MessageGrid.SelectedItem = null;
            Messages.Clear();
        }
        finally
        {
            _restoringFolders = false;
            _restoringMessages = false;
        }

        FavoriteFolders.Children.Clear();
        OtherAccounts.Children.Clear();
        SyncUpdates.Clear();
        CalendarView.ClearAccount();
        PeopleView.ClearAccount();
        ServerTasksView.ClearAccount();
        TasksView.ClearAccount();
        NotesView.ClearAccount();
        AttachmentList.ItemsSource = null;
        AttachmentPanel.Visibility = Visibility.Collapsed;
        PreviewBody.Text = "";
        PreviewSubject.Text = "Select an account";
        PreviewFrom.Text = PreviewTo.Text = PreviewDate.Text = "";
        AccountLabel.Text = "No accounts configured";
        AccountLabel.ToolTip = null;
        ConnectionLabel.Text = "";
        FolderTitle.Text = "Mail";
        CountText.Text = "";
        FolderStatusText.Text = "";
        ReminderStatus.Text = "";
        FavoriteUnreadCount.Text = FavoriteFollowUpCount.Text = "0";
        FavoriteLargeCount.Text = FavoriteSnoozedCount.Text = "";
        Title = "Triosync | Qualania";
        UpdateAutoSyncStatus();
    }

    internal async Task NavigateAccountFolderAsync(AccountSettings account, string folderName)
    {
        // Every request gets its own revision; the newest one wins.
        int revision = ++_accountNavigationRevision;
        if (_navigatingAccount)
        {
            // Keep this request pending for a bounded time instead of rejecting it at once.
            StatusText.Text = $"Opening {account.EmailAddress} as soon as the current step finishes…";
            Stopwatch waited = Stopwatch.StartNew();
            // The loop gives up after AccountSwitchWait, when the window starts closing, or as
            // soon as a newer request bumps the revision; a superseded request returns without
            // touching the UI.
            while (_navigatingAccount && !_closing && waited.Elapsed < AccountSwitchWait)
            {
                await Task.Delay(200);
                if (revision != _accountNavigationRevision) return;
            }
            // Still busy after the wait: the clicked folder row is deselected so clicking it again
            // raises SelectionChanged and retries.
            if (_navigatingAccount || _closing)
            {
                if (!_closing) StatusText.Text = "The current step is still running. Click the folder again in a moment.";
                ClearOtherAccountSelection(account);
                return;
            }
        }
        ClearNavigationFilters();
        HideLocalPst();
        _navigatingAccount = true;
        bool ownsNavigation = true;
        _messageLoadRevision++;
        _previewVersion++;
        _listPreviewCts?.Cancel();
        _previewBodyCts?.Cancel();
        _restoringMessages = true;
        try { Messages.Clear(); } finally { _restoringMessages = false; }
        PreviewSubject.Text = "Loading selected folder…";
        PreviewFrom.Text = PreviewTo.Text = PreviewDate.Text = "";
        FolderTitle.Text = folderName;
        StatusText.Text = $"Opening saved mail for {account.EmailAddress}…";
        StopNativePush();
        _workingCts?.Cancel();
        SaveAndHideInlineCompose();
        try
        {
            // Leave the previous account's mail engine before making the new one current. A
            // bounded sync pass may still be finishing a server command; opening the new mailbox
            // while that account still owns _workingCts can momentarily mix two accounts in the
            // same global status/preview UI.
            while ((_workingCts != null || (_pushTask is { IsCompleted: false })) && !_closing)
            {
                await Task.Delay(50);
                if (revision != _accountNavigationRevision) return;
            }
            MailIndex index = await Task.Run(() => OpenAccount(account));
            // OpenAccount ran off the UI thread, so the window may have closed or a newer request
            // may have started meanwhile; neither may activate this account.
            if (_closing || revision != _accountNavigationRevision) return;
            _settings.Activate(account);
            // Cleared before SetAccount, not only in finally, so anything SetAccount starts sees
            // the switch as done.
            _navigatingAccount = false;
            ownsNavigation = false;
            SetAccount(account, index, deferNetwork: true);
            // Wait for the destination account's own folder load before looking up the requested folder.
            await _folderRefreshTask;
            if (revision != _accountNavigationRevision) return;
            FolderRow target = Folders.FirstOrDefault(f => string.Equals(f.FullName, folderName, StringComparison.OrdinalIgnoreCase));
            if (target != null) FolderList.SelectedItem = target;
            else
            {
                // The suppression flag keeps the cleared selection from triggering a folder load
                // of its own; the message list is then reloaded explicitly.
                _restoringFolders = true;
                try { FolderList.SelectedItem = null; } finally { _restoringFolders = false; }
                ReloadMessages(resetPage: true, preserveSelection: false);
                StatusText.Text = "This folder has not been downloaded yet.";
            }
            await _localMessageLoad;
            if (revision != _accountNavigationRevision) return;
            // The auto-sync timer restarts only after the local messages loaded and only for the
            // newest request; ClearRemovedAccount stops it.
            _autoTimer.Start();
        }
        catch (Exception ex)
        {
            if (revision == _accountNavigationRevision) StatusText.Text = $"Cannot open account: {ex.Message}";
        }
        finally
        {
            // A request clears the busy flag while it still holds it or when it is the newest;
            // an older request that already released it must not unblock a newer one still running.
            if (ownsNavigation || revision == _accountNavigationRevision) _navigatingAccount = false;
        }
    }

    void ClearOtherAccountSelection(AccountSettings account)
    {
        // Other accounts' folder lists live inside one Expander per account.
        foreach (ListBox folders in OtherAccounts.Children.OfType<Expander>()
            .Where(e => e.Tag as string == account.StorageIdentity)
            .Select(e => e.Content).OfType<StackPanel>()
            .SelectMany(p => p.Children.OfType<ListBox>()))
            folders.SelectedItem = null;
    }

    void RefreshOtherAccounts()
    {
        var others = _settings.VisibleAccounts().ToList();
        // The active account may be absent from the visible accounts; keep it in the sidebar.
        if (_account != null && !others.Any(a => a.StorageIdentity == _account.StorageIdentity)) others.Add(_account);
        RenderAccountSidebar(others, _settings.DefaultAccount()?.StorageIdentity);
    }

    TextBlock AccountHeader(AccountSettings account, string label)
    {
        TextBlock header = new() { Text = label, Tag = account.StorageIdentity };
        // Every account row can reorder accounts.
        EnableAccountDrag(header, account);
        // Rebuilt on every open: hide/visibility gates must reflect the current window state
        // (for example a sync that started after an earlier context menu was left open).
        ContextMenu menu = new();
        header.ContextMenu = menu;
        // The menu starts empty and is filled on every Opened event, so its enabled states are
        // computed at the moment it opens.
        menu.Opened += (_, _) => BuildAccountMenu(menu, account);
        return header;
    }

    internal void BuildAccountMenu(ContextMenu menu, AccountSettings account)
    {
        menu.Items.Clear();
        MenuItem newFolder = new() { Header = "New Folder…" };
        // A running mail download alone does not block folder creation; other work holding
        // _workingCts does.
        bool changeInProgress = _rowDeletePending || _folderMenuOperation || _mailBatchPending
            || (_workingCts != null && !_mailDownloadRunning);
        if (account.IsPop)
        {
            // A POP mailbox has no IMAP folder namespace on the server at all - this isn't
            // waiting on a sync, the action genuinely never applies.
            newFolder.IsEnabled = false;
            newFolder.ToolTip = "POP accounts have no folders on the mail server.";
        }
        else if (changeInProgress)
        {
            newFolder.IsEnabled = false;
            newFolder.ToolTip = "Finish the current operation first.";
        }
        else
        {
            newFolder.ToolTip = "Create a folder in " + account.AccountLabel;
        }
        // Disabled items keep showing their tooltip so the reason they are disabled stays visible.
        ToolTipService.SetShowOnDisabled(newFolder, true);
        newFolder.Click += async (s, e) => await NewFolderForAccountAsync(account, s, e);
        menu.Items.Add(newFolder);
        menu.Items.Add(new Separator());
        MenuItem hide = new() { Header = "Hide account" };
        hide.ToolTip = $"Hide {account.EmailAddress} and stop syncing it. Its mail stays on this computer. Show it again in Accounts › Manage accounts…";
        // Counts only visible accounts, so hiding can never leave the sidebar with none.
        if (_settings.VisibleAccounts().Count < 2)
        {
            hide.IsEnabled = false;
            hide.ToolTip = "Keep at least one account visible.";
        }
        ToolTipService.SetShowOnDisabled(hide, true);
        hide.Click += async (_, _) => await HideAccountAsync(account);
        menu.Items.Add(hide);
        bool hasFolderOrder = PaneOrderSettings.Folders.ContainsKey(account.StorageIdentity);
        bool hasAccountOrder = PaneOrderSettings.Accounts.Count > 0;
        // One separator is added before the reset items, and only when at least one of them
        // appears.
        if (hasFolderOrder || hasAccountOrder) menu.Items.Add(new Separator());
        if (hasFolderOrder)
        {
            MenuItem reset = new() { Header = "Reset folder order" };
            reset.Click += (_, _) => ResetFolderOrder(account.StorageIdentity);
            menu.Items.Add(reset);
        }
        if (hasAccountOrder)
        {
            MenuItem reset = new() { Header = "Reset account order" };
            reset.Click += (_, _) => ResetAccountOrder();
            menu.Items.Add(reset);
        }
    }

    async Task NewFolderForAccountAsync(AccountSettings account, object sender, RoutedEventArgs e)
    {
        // Switch to the account first, then run the folder action against its loaded folder list.
        if (_account?.StorageIdentity != account.StorageIdentity)
        {
            await NavigateAccountFolderAsync(account, "INBOX");
            // Navigation can fail, time out or be superseded; the folder action then must not run
            // against whichever account is current.
            if (_account?.StorageIdentity != account.StorageIdentity) return;
            if (_folderRefreshTask != null) await _folderRefreshTask;
        }
        await RunFolderMenuActionAsync(NewFolder_Click, sender, e);
    }

    internal void RenderAccountSidebar(IEnumerable<AccountSettings> accounts, string defaultIdentity)
    {
        // Expanded groups are remembered by account identity so rebuilding the sidebar keeps them
        // open.
        var expanded = OtherAccounts.Children.OfType<Expander>()
            .Where(e => e.IsExpanded).Select(e => e.Tag?.ToString()).ToHashSet();
        // FolderList is one shared control that may sit in only one parent; it is detached from
        // its old Expander before being placed in the active account's group.
        if (FolderList.Parent is ContentControl previous) previous.Content = null;
        OtherAccounts.Children.Clear();
        foreach (AccountSettings account in AccountOrdering.Arrange(accounts,
                     defaultIdentity, PaneOrderSettings.Accounts))
        {
            StackPanel folders = new() { Margin = new Thickness(0, 2, 0, 6) };
            string header = account.AccountLabel;
            Expander group = new()
            {
                Header = AccountHeader(account, header),
                Content = folders,
                Margin = new Thickness(0, 3, 0, 3),
                ToolTip = header,
                Tag = account.StorageIdentity,
                FontSize = 13
            };
            if (account.StorageIdentity == _account?.StorageIdentity)
            {
                // The active account reuses the main FolderList instead of a per-account ListBox,
                // so selection there drives the normal folder handling.
                group.Content = FolderList;
                group.IsExpanded = true;
                OtherAccounts.Children.Add(group);
            }
            else
            {
                // Loading is deferred to expansion so the app starts instantly, keeps the
                // sidebar compact, and enumerates any given mailbox at most once per toggle.
                group.Expanded += async (_, e) =>
                {
                    // Marked handled so the Expanded event does not bubble to outer Expanders.
                    e.Handled = true;
                    await LoadAccountFoldersAsync(group, folders, account, quiet: false);
                };
                OtherAccounts.Children.Add(group);
                // Expansion is restored after the Expanded handler is attached, so a restored
                // group loads its folders right away.
                group.IsExpanded = expanded.Contains(account.StorageIdentity);
            }
        }
    }

    async Task LoadAccountFoldersAsync(Expander group, StackPanel folders,
        AccountSettings account, bool quiet)
    {
        // Taken before the list is cleared so a quiet refresh can compare against what is on
        // screen.
        ListBox shown = folders.Children.OfType<ListBox>().FirstOrDefault();
        if (!quiet)
        {
            folders.Children.Clear();
            folders.Children.Add(new TextBlock { Text = "Loading folders…" });
        }
        try
        {
            IReadOnlyList<FolderRow> rows = await Task.Run(() => AccountFolderRows(account));
            // The group may have been removed or collapsed while the folders loaded.
            if (!OtherAccounts.Children.Contains(group) || !group.IsExpanded) return;
            // Keep the same deterministic order used when this account entry was replanted;
            // clicking one account folder must not move its siblings, including Outbox.
            IReadOnlyList<FolderRow> arranged = ArrangeAccountFolders(rows, account.StorageIdentity);
            // In-place updating applies only when the same folders appear in the same order; any
            // added, removed or reordered folder rebuilds the whole list.
            if (quiet && shown != null && folders.Children.Contains(shown) && shown.ItemsSource is IReadOnlyList<FolderRow> existing
                && existing.Select(r => r.FullName).SequenceEqual(arranged.Select(r => r.FullName)))
            {
                // A catching-up drain publishes frequently. Unchanged folders update their counts
                // in place: no container churn, and a clicked row cannot vanish under the pointer.
                Dictionary<string, FolderRow> fresh = arranged.ToDictionary(r => r.FullName, StringComparer.Ordinal);
                foreach (FolderRow old in existing)
                    if (fresh.TryGetValue(old.FullName, out FolderRow updated)) old.UpdateCounts(updated);
                return;
            }
            folders.Children.Clear();
            ListBox list = new()
            {
                ItemsSource = arranged,
                Tag = account.StorageIdentity,
                ItemTemplate = FolderList.ItemTemplate,
                ItemContainerStyle = FolderList.ItemContainerStyle,
                Background = FolderList.Background,
                BorderThickness = new Thickness(0),
                FontSize = FolderList.FontSize
            };
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            list.PreviewMouseLeftButtonDown += Folder_NavigationClick;
            list.SelectionChanged += async (_, args) =>
            {
                // Handled so the selection change does not bubble up to the sidebar's own
                // handlers.
                args.Handled = true;
                if (list.SelectedItem is not FolderRow folder) return;
                await NavigateAccountFolderAsync(account, folder.FullName);
            };
            folders.Children.Add(list);
        }
        catch (Exception ex) when (!quiet)
        {
            folders.Children.Clear();
            folders.Children.Add(new TextBlock { Text = ex.Message, TextWrapping = TextWrapping.Wrap });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
            or Microsoft.Data.Sqlite.SqliteException)
        {
            // Quiet refresh (progress/timer repaint): the already-shown folders stay the truth; never
            // swap in a failure panel under the user for a background tick.
        }
    }

    internal static IReadOnlyList<FolderRow> AccountFolderRows(AccountSettings account)
    {
        MessageStorage storage = new(account);
        MailIndex index = new(storage, null, true);
        List<FolderRow> rows = index.ListFolders()
            .Where(f => !f.FullName.Equals("Outbox", StringComparison.OrdinalIgnoreCase) && f.FullName != OutboxFolder)
            .ToList();
        // An account with no downloaded folders still shows an INBOX row with a zero count.
        if (rows.Count == 0) rows.Add(new FolderRow("INBOX", "", 0));
        rows.Add(new FolderRow(OutboxFolder, "local",
            new OutboxStore(storage).List().Count(i => i.State is "Queued" or "Sending" or "Check delivery")));
        return DraftsFolder.Merge(rows, new DraftStore(storage).List(out _).Count);
    }

    // Refreshes the folder list of the given account wherever the sidebar currently shows it.
    internal Task RefreshAccountFoldersAsync(string identity)
    {
        if (identity == _account?.StorageIdentity)
        {
            RefreshFolders();
            // The active account's refresh is tracked through _folderRefreshTask; if it is null
            // the caller gets an already completed task.
            return _folderRefreshTask ?? Task.CompletedTask;
        }
        Expander group = OtherAccounts.Children.OfType<Expander>()
            .FirstOrDefault(g => g.Tag as string == identity && g.IsExpanded);
        // Collapsed or absent groups are skipped; their folders load fresh when next expanded.
        if (group?.Content is not StackPanel folders) return Task.CompletedTask;
        AccountSettings account = _settings.VisibleAccounts()
            .FirstOrDefault(a => a.StorageIdentity == identity);
        return account == null
            ? Task.CompletedTask
            : LoadAccountFoldersAsync(group, folders, account, quiet: true);
    }

    void NoteOtherAccountProgress(AccountSettings account, SyncProgress progress)
    {
        // Refresh retained folder counts on any terminal event (and on new folders), but rate a
        // busy many-folder batch to one repaint per account per few seconds. The open account is
        // refreshed through its own folder list instead.
        if (_closing || account.StorageIdentity == _account?.StorageIdentity ||
            (!progress.FolderListChanged && progress.State is not ("Complete" or "New mail"))) return;
        // Terminal states and events without a folder name always refresh; other progress is
        // throttled to one refresh per account every 5 seconds. For example, with a refresh at
        // 10:00:00, a folder event at 10:00:03 is skipped but one at 10:00:06 refreshes.
        if (progress.State is not ("Complete" or "New mail") && progress.Folder.Length != 0 &&
            _otherAccountRefreshAt.TryGetValue(account.StorageIdentity, out DateTime last) &&
            DateTime.UtcNow - last < TimeSpan.FromSeconds(5)) return;
        // The timestamp is set before the refresh starts, so events arriving while it runs are
        // throttled too.
        _otherAccountRefreshAt[account.StorageIdentity] = DateTime.UtcNow;
        // Fire-and-forget: errors a quiet refresh does not swallow fault the returned task, which
        // nothing here observes.
        RefreshAccountFoldersAsync(account.StorageIdentity);
    }
}
