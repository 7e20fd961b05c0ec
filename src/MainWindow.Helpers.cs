/*
 * Gathers small MainWindow helpers for ribbon buttons, compose tabs, message context menus,
 * backups, special-folder flushing, list paging, viewport restoration and catch-up syncing.
 * Context-menu items capture the active account identity and selected rows when they are built,
 * and each click checks them against the current state before it acts. List refreshes are tracked
 * by the _viewInteraction and _viewRefresh counters, so a restore that has gone stale does
 * nothing. Background work reads flags such as _closing, _rowDeletePending and _mailBatchPending
 * to decide whether it may run now or must wait.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using DesktopMail.Core;

namespace DesktopMail;

public partial class MainWindow : Window
{
    /// <summary>
    /// Adds a ribbon button whose caption, tooltip and automation name all
    /// carry the same label.
    /// </summary>
    private static void AddRibbonButton(ToolBar ribbon, Button button, string label, string geometry, string color)
    {
        button.Content = RibbonCaption(label, geometry, color);
        button.ToolTip = label;
        AutomationProperties.SetName(button, label);
        ribbon.Items.Add(button);
    }

    private static string ComposeTabTitle(ComposeWindow compose)
    {
        // A subject made only of whitespace counts as empty and gives "New message"; any other
        // subject is trimmed, so "  Lunch " becomes "Lunch".
        if (!string.IsNullOrWhiteSpace(compose.SubjectBox.Text))
        {
            return compose.SubjectBox.Text.Trim();
        }

        return "New message";
    }

    private static void UpdateComposeTabLabel(DocumentTab tab, ComposeWindow compose)
    {
        // ComposeTabTitle is called twice, and both calls read the same subject, so the label and
        // its tooltip always match.
        tab.Label.Text = ComposeTabTitle(compose);
        tab.Label.ToolTip = ComposeTabTitle(compose);
    }

    private void ComposeTabClosed(DocumentTab tab, AccountSettings account, bool queued)
    {
        // The tab is removed before the _closing check, so during shutdown it still goes away, but
        // the folder refresh and Outbox start are skipped.
        RemoveTab(tab);
        if (_closing)
        {
            return;
        }

        RefreshFolders();
        // Only a queued message updates the status and starts the Outbox, and it uses the sending
        // account, which need not be the one shown.
        if (queued)
        {
            StatusText.Text = $"Message queued in Outbox. Sending from {account.EmailAddress} in the background.";
            StartOutbox(account);
        }
    }

    /// <summary>
    /// Closes the in-window compose tab and reopens its saved draft in a
    /// separate compose window.
    /// </summary>
    private async void PopOutComposeTab(ComposeWindow compose, AccountSettings account, MessageStorage storage)
    {
        // The draft id is read before the hosted compose closes; a false result from
        // CloseHostedAsync means it stayed open, so nothing is reopened.
        Guid id = compose.DraftId;
        if (!await compose.CloseHostedAsync(true))
        {
            return;
        }

        // Reading the draft runs on the thread pool, so the UI thread stays free while DraftStore
        // loads it.
        SavedDraft? draft = await Task.Run(() => new DraftStore(storage).Get(id));
        if (draft is null)
        {
            StatusText.Text = "The message was saved in Drafts. Open it from Drafts.";
            return;
        }

        // The record copy made with `with` sets State to "Draft" and leaves the loaded draft
        // itself unchanged.
        ShowComposeWindow(new ComposeWindow(account, storage, null, draft with { State = "Draft" }, null,
            _settings.VisibleAccounts()));
    }

    private void MessageMenuConversations_Click(MenuItem conversations, RoutedEventArgs e)
    {
        // The menu's check state is pushed into the toolbar toggle, and the toggle's own click
        // handler is reused, so both entry points share one code path.
        ConversationToggle.IsChecked = conversations.IsChecked;
        ConversationToggle_Click(ConversationToggle, e);
    }

    private void MessageMenuGrouping_Click(MenuItem toggle, MenuItem option, RoutedEventArgs args)
    {
        // As with conversations, the option's state is copied to the toggle before the shared
        // grouping handler runs.
        toggle.IsChecked = option.IsChecked;
        AddressGrouping_Click(toggle, args);
    }

    private void AddMessageMenuItem(ContextMenu menu, string title, string tag, RoutedEventHandler handler,
                                    string? actionAccount, MailRow[] actionRows, MailRow row, bool enabled = true)
    {
        MenuItem item = new()
        {
            Header = title,
            Tag = tag,
            IsEnabled = enabled
        };
        // The lambda captures the tag, handler, account identity and rows as they were when the
        // menu was built, so a later click acts on that snapshot.
        item.Click += (sender, args) => MessageMenuItem_Click(sender, args, tag, handler, actionAccount, actionRows, row);
        menu.Items.Add(item);
    }

    /// <summary>
    /// Context-menu actions run against the rows captured when the menu opened,
    /// and only while the same account is still active.
    /// </summary>
    private void MessageMenuItem_Click(object sender, RoutedEventArgs args, string tag, RoutedEventHandler handler,
                                       string? actionAccount, MailRow[] actionRows, MailRow row)
    {
        // Identities are compared by StorageIdentity; a null _account gives null, which only
        // matches a null actionAccount.
        if (_account?.StorageIdentity != actionAccount)
        {
            StatusText.Text = "Account changed. Select the messages again.";
            return;
        }

        // Bulk actions use the captured rows directly and never call the passed handler.
        if (tag is "Read" or "Unread" or "Archive")
        {
            ExecuteSelectedMailActionsAsync(actionRows, tag);
            return;
        }

        if (tag == "Delete")
        {
            DeleteRowsAsync(actionRows);
            return;
        }

        if (tag is "Move" or "Copy")
        {
            ChooseTransferAsync(actionRows, tag == "Copy");
            return;
        }

        // Other actions find the captured row again with SameMessage, because the list may have
        // been rebuilt with new row objects since the menu opened.
        MailRow? current = Messages.FirstOrDefault(m => SameMessage(m, row));
        if (current is null)
        {
            StatusText.Text = "The message list changed. Select the message again.";
            return;
        }

        // A row that is already part of a multi-selection keeps that selection, so the handler
        // acts on all of it; otherwise the selection becomes this row alone.
        if (!MessageGrid.SelectedItems.Contains(current))
        {
            MessageGrid.SelectedItem = current;
        }

        handler(sender, args);
    }

    /// <summary>
    /// Two rows are the same message only when file path, folder, UID and UidValidity all match.
    /// </summary>
    private static bool SameMessage(MailRow m, MailRow row) =>
        m.FilePath == row.FilePath && m.Folder == row.Folder && m.Uid == row.Uid && m.UidValidity == row.UidValidity;

    private async Task<string> CreateVerifiedBackupAsync(string destination, IProgress<string> progress, CancellationToken ct)
    {
        // Verification runs only after creation completes; a failure in either step propagates to
        // the caller instead of producing the summary text.
        await ArchiveBackup.CreateAsync(_storage, destination, progress, ct);
        int files = await ArchiveBackup.VerifyAsync(destination, progress, ct);
        return $"Backup verified: {files:N0} files. {destination}";
    }

    /// <summary>
    /// Restores a backup into its own account folder under the chosen data
    /// directory; the current account is left unchanged.
    /// </summary>
    private static async Task<string> RestoreBackupCopyAsync(string source, string dataDirectory,
                                                             IProgress<string> progress, CancellationToken ct)
    {
        // The metadata file must exist in the backup folder, and GetProperty throws if
        // "AccountDirectory" is missing; a JSON null becomes an empty string before the name is
        // normalised.
        string text = await File.ReadAllTextAsync(Path.Combine(source, "BACKUP-COMPLETE.json"), ct);
        using JsonDocument metadata = JsonDocument.Parse(text);
        string name = metadata.RootElement.GetProperty("AccountDirectory").GetString() ?? "";
        name = ArchiveBackup.AccountDirectoryName(name);
        // The restore always targets accounts/<name> under the chosen data directory rather than
        // the running account's storage.
        string target = Path.Combine(dataDirectory, "accounts", name);
        int restored = await ArchiveBackup.RestoreAsync(source, target, progress, ct);
        return $"Restored {restored:N0} verified files. Current account unchanged. To use the copy, select this data directory in Account settings: {dataDirectory}";
    }

    private static (MessageStorage Storage, MailIndex Index, bool Ready, int Pending) LoadSpecialFolderPending(AccountSettings account)
    {
        MessageStorage storage = new(account);
        MailIndex index = new(storage, null, true);
        // When something is ready to flush, the pending count is reported as 0; otherwise it
        // counts entries in the Review or Sending state.
        bool ready = SpecialFolderPending.HasReady(account, index, storage);
        return (storage, index, ready,
            ready ? 0 : SpecialFolderPending.Read(storage, false).Count(p => p.State is "Review" or "Sending"));
    }

    private void RecordSpecialFolderProgress(AccountSettings account, SyncProgress p)
    {
        // Progress reports that arrive after the window starts closing are dropped.
        if (!_closing)
        {
            RecordSyncActivity(account, p);
        }
    }

    /// <summary>
    /// Manual flushes get 110 seconds and automatic ones 20. Automatic flushes also need idle
    /// folder updates and no pending row delete or mail batch, so an automatic check at 25 seconds
    /// returns false.
    /// </summary>
    private bool MayFlushSpecialFolders(Stopwatch clock, bool manual) =>
        clock.Elapsed < TimeSpan.FromSeconds(manual ? 110 : 20) &&
        (manual || (FolderUpdatesIdle() && !_rowDeletePending && !_mailBatchPending));

    /// <summary>
    /// The predicate is passed as a lambda, so FlushAsync re-reads the clock and flags each time it
    /// calls it.
    /// </summary>
    private Task FlushSpecialFoldersAsync(AccountSettings account,
                                          (MessageStorage Storage, MailIndex Index, bool Ready, int Pending) ready,
                                          Progress<SyncProgress> progress, CancellationTokenSource stop,
                                          Stopwatch clock, bool manual) =>
        SpecialFolderPending.FlushAsync(account, ready.Index, ready.Storage, _mailService, progress, stop.Token,
            () => MayFlushSpecialFolders(clock, manual));

    /// <summary>
    /// Loads one page of the list, asking for one row more than the limit so
    /// the caller can tell whether another page follows.
    /// </summary>
    private static IReadOnlyList<MailRow> LoadMessagePage(FolderRow? folder, MailIndex? index, bool conversations,
                                                          int offset, int limit, string? filter, string? sort,
                                                          bool ascending, string? focus, string[]? unreadSession,
                                                          string? search, string? field, bool all)
    {
        // A missing folder or index yields an empty page instead of an error.
        if (folder is null || index is null)
        {
            return new List<MailRow>();
        }

        if (!conversations)
        {
            // Requesting limit + 1 is skipped at int.MaxValue because the sum would overflow to a
            // negative number. For a limit of 50, 51 rows are requested, and getting 51 back means
            // another page exists.
            return index.GetMessages(folder.FullName, folder.UidValidity, search, offset,
                limit == int.MaxValue ? limit : limit + 1, filter, field, sort, ascending, all, unreadSession, focus);
        }

        // The conversation query takes no search text, field or all flag, so those arguments are
        // ignored in this mode.
        return index.GetConversations(folder.FullName, folder.UidValidity, offset,
            limit == int.MaxValue ? limit : limit + 1, filter, sort, ascending, focus, unreadSession);
    }

    private static bool IsDefaultAccount(AccountSettings account, string? defaultId) =>
        account.StorageIdentity == defaultId;

    private RoutedEventHandler ManualReceiveHandler(AccountSettings account) =>
        async (_, _) => await RequestManualReceiveAsync(account);

    private bool IsNotBeingDeleted(MailRow r) => !_deletingRows.Contains(DeleteKey(r));

    /// <summary>
    /// An existing instance is kept when its view key matches and SameRow holds, so the list keeps
    /// the object it already shows instead of an equal copy.
    /// </summary>
    private static MailRow ReuseExistingRow(Dictionary<string, MailRow> existing, MailRow r) =>
        existing.TryGetValue(ViewKey(r), out MailRow? current) && SameRow(current, r) ? current : r;

    /// <summary>
    /// Y is the item's top edge relative to the scroll viewer, the value ScrollToAnchor later
    /// compares with.
    /// </summary>
    private static (ListBoxItem Item, double Y) ItemOffset(ListBoxItem item, ScrollViewer scroll) =>
        (item, item.TranslatePoint(new Point(), scroll).Y);

    private static bool IsPrimaryRow(MailRow r, string? primary) => ViewKey(r) == primary;

    private static bool IsSelectedRow(MailRow r, HashSet<string> selected) => selected.Contains(ViewKey(r));

    /// <summary>
    /// Puts the anchor row back where it was on screen after a refresh, or
    /// falls back to the previous scroll offset.
    /// </summary>
    private void RestoreViewport(ScrollViewer scroll, int interaction, int refresh, string? anchor,
                                 MailRow[] next, double anchorY, double offset)
    {
        try
        {
            ScrollToAnchor(scroll, interaction, refresh, anchor, next, anchorY, offset);
        }
        finally
        {
            // Only the latest refresh clears _restoringViewport, so an older restore that finishes
            // late cannot clear the flag for a newer one.
            if (refresh == _viewRefresh)
            {
                _restoringViewport = false;
            }
        }
    }

    private void ScrollToAnchor(ScrollViewer scroll, int interaction, int refresh, string? anchor,
                                MailRow[] next, double anchorY, double offset)
    {
        // Both counters were captured when the restore was scheduled; any user interaction or
        // newer refresh since then cancels it.
        if (interaction != _viewInteraction || refresh != _viewRefresh || _closing)
        {
            return;
        }

        // Layout is updated first so item containers reflect the new rows before the anchor is
        // measured.
        MessageGrid.UpdateLayout();
        if (anchor is not null)
        {
            MailRow? target = next.FirstOrDefault(r => ViewKey(r) == anchor);
            if (target is not null)
            {
                MessageGrid.ScrollIntoView(target);
                MessageGrid.UpdateLayout();
                ListBoxItem? item = MessageVisuals(MessageGrid).OfType<ListBoxItem>()
                    .FirstOrDefault(i => ReferenceEquals(i.DataContext, target));
                if (item is not null)
                {
                    // The scroll moves by the anchor's drift: at offset 300, with the item now at
                    // 140 and the saved anchorY at 100, the new offset is 340 and the row sits 100
                    // px from the top again.
                    scroll.ScrollToVerticalOffset(scroll.VerticalOffset + item.TranslatePoint(new Point(), scroll).Y - anchorY);
                    return;
                }
            }
        }

        // This fallback runs when there is no anchor, the anchor row is gone, or its container was
        // not realized.
        scroll.ScrollToVerticalOffset(offset);
    }

    private void ReportSyncNotice(AccountSettings account, MessageStorage storage, CancellationTokenSource cts, string text)
    {
        // This one notice is only written to the sync log, and an IOException while writing it is
        // ignored.
        if (text == "Repeated server notice skipped: the last sync already included it")
        {
            try
            {
                SyncLog.Note(storage.Root, text);
            }
            catch (IOException)
            {
            }

            return;
        }

        // A notice is shown only while its account is still selected and its sync has not been
        // cancelled.
        if (ReferenceEquals(_account, account) && !cts.IsCancellationRequested)
        {
            _pushStatus = text;
            RecordSyncActivity(account, new SyncProgress("Connection", 0, 0, text, false, text, 0));
            UpdateAutoSyncStatus();
        }
    }

    /// <summary>
    /// Waits until the user is not busy with mail, then syncs each named folder
    /// in turn while the same account stays selected.
    /// </summary>
    private async Task CatchUpFoldersAsync(AccountSettings account, string[] names, CancellationToken ct)
    {
        while (_workingCts is not null || MailDialogBlocksSync() || _rowDeletePending || _folderDemandPending ||
               _mailBatchPending || _navigatingAccount || _verificationCts is not null ||
               DateTimeOffset.UtcNow < _mailInteractionUntil)
        {
            // The wait polls every 500 ms, and cancelling the token ends it with an exception from
            // Task.Delay.
            await Task.Delay(500, ct);
        }

        ct.ThrowIfCancellationRequested();
        if (!ReferenceEquals(_account, account))
        {
            return;
        }

        // An empty names array becomes one null entry, so RunSyncAsync still runs once, with a
        // null folder name.
        foreach (string name in names.Length == 0 ? new string[1] : names)
        {
            ct.ThrowIfCancellationRequested();
            if (!ReferenceEquals(_account, account))
            {
                return;
            }

            // The flag is reset before each run, so the value read afterwards belongs to that run,
            // and a failed run raises an exception so the caller retries.
            _lastSyncSucceeded = false;
            await RunSyncAsync(name, true, false, ct);
            if (!_lastSyncSucceeded)
            {
                throw new IOException("EWS catch-up incomplete; retry required.");
            }
        }
    }

    /// <summary>
    /// A missing state file or "Complete" attribute counts as incomplete.
    /// </summary>
    private static bool EasFolderComplete(MessageStorage storage, EasFolder f) =>
        ((bool?)EasNativeMail.LoadState(EasNativeMail.StatePath(storage, f.Id))?.Attribute("Complete")).GetValueOrDefault();
}
