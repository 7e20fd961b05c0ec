/*
 * Manages the main window's account handling: it decides when background sync must wait for the
 * user, rebuilds the favorite folder buttons, runs the modal Accounts dialog and carries out the
 * action it returns, and tracks which accounts have their initial download paused. The fields hold
 * state shared across the window, such as busy flags, revision counters, cancellation sources and
 * child windows. ManageAccountsAsync first waits for pending delete work and refuses to open while
 * a user-started task runs. After the dialog closes it re-reads the pause state, switches or
 * clears the active account and dispatches the requested action. The dialog receives
 * IsInitialDownloadPaused and SetInitialDownloadPaused as callbacks, and a removal is finished
 * through ApplyAccountRemoval.
 */
using DesktopMail.Core;
using MimeKit;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace DesktopMail;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set only while ManageAccountsAsync runs; it stops a second Accounts dialog from opening and
    /// makes MailDialogBlocksSync hold back sync.
    /// </summary>
    private bool _accountManagementOpen;
    private bool _navigatingAccount;
    private int _accountNavigationRevision;
    private AccountSettings? _currentReceiveAccount;
    private bool _allReceivePending;
    private bool _allReceiveRunning;
    private bool _allReceiveStop;
    private HashSet<string>? _allReceiveTargets;
    private CancellationTokenSource? _parallelReceiveStop;
    private bool _updateRunning;
    internal static Func<UpdateInfo, UpdateChoice>? UpdatePromptOverride;
    private bool _oofCheckRunning;
    private bool _calendarReminderChecking;
    private Window? _calendarReminderWindow;
    private bool _cleanupUserSelection;
    private MailRow? _cleanupReading;
    private MessageStorage? _cleanupStorage;
    private Window? _advancedActivityWindow;
    private string? _syncStartedIdentity;
    private UnifiedInboxView _unifiedInbox;
    private TodayView _todayView;
    private bool _dailySelecting;
    private ComposeWindow? _dailyCompose;
    private DispatcherTimer? _diskTimer;
    private bool _ewsCalendarRefreshing;
    private CancellationTokenSource? _ewsCalendarRefreshStop;
    private Task? _ewsCalendarRefreshTask;
    private bool _folderMenuOperation;
    private bool _folderDemandPending;
    private string? _requestedOpenFolder;
    private int _folderSendOperations;
    private bool _idleFolderUpdatesRunning;
    private AccountSettings? _folderUpdatesAccount;
    private DateTimeOffset _folderUpdateScanAt;
    private DateTimeOffset _lastDownloadInterruptForFolders;
    private string? _viewFolderKey;
    private bool _resettingView;
    private int _favoriteCountRevision;
    private CancellationTokenSource? _previewBodyCts;
    private int _bodyFetchCount;
    private DataGrid? _importActivityGrid;
    private bool _hasMoreMessages;
    private bool _loadingMoreMessages;
    private AccountSettings? _queuedDownloadAccount;
    private string? _queuedDownloadRoot;
    private bool _checkingInitialAccounts;
    private ComposeWindow? _inlineCompose;
    private AccountSettings? _inlineAccount;
    private MessageStorage? _inlineStorage;
    private string? _inlineSourceFile;
    private bool _inlineClosing;
    /// <summary>
    /// Local folder names carry the eight-character "[Local] " prefix, the same length
    /// RefreshFavoriteFolders removes with Substring(8).
    /// </summary>
    private const string LocalDraftsFolder = "[Local] Drafts";
    private Guid? _selectedLocalDraftId;
    internal static Func<string, bool>? ConfirmDraftDeleteOverride;
    private bool _pstSidebarInitialized;
    private object? _folderBeforePst;
    private bool _mailBatchPending;
    private const string MailDragFormat = "Quatevik.MailRows";
    private bool _mailDragActive;
    private Window? _mailReminderWindow;
    internal const string SnoozeTip = "Snooze puts a message aside until later: it leaves the folder and comes back to the top, unread, at the time you choose.";
    private DocumentTab? _activeTab;
    private Border? _tabStrip;
    private StackPanel? _tabRow;
    private Grid? _documentHost;
    private Border? _mailChip;
    private readonly SettingsStore _settings;
    private readonly IMailBackend _mailService;
    private bool _mailDownloadRunning;
    private bool _rowDeletePending;
    private string? _activeMailSyncFolder;
    private AccountSettings? _account;
    private MessageStorage? _storage;
    private MailIndex? _index;
    /// <summary>
    /// Non-null while a cancellable task runs. SetInitialDownloadPaused cancels it to stop a paused
    /// account's download, and ManageAccountsAsync treats it as a user task unless one of the
    /// background runs is active.
    /// </summary>
    private CancellationTokenSource? _workingCts;
    private CancellationTokenSource? _listPreviewCts;
    private int _offset;
    private int _previewVersion;
    private bool _archiveOperation;
    private DateTime _remindersChecked;
    private bool _lastSyncSucceeded;
    private bool _automaticRun;
    private bool _closing;
    private bool _restoringFolders;
    private bool _restoringMessages;
    private bool _initialSyncPending;
    private bool _initialSyncPaused;
    private DateTimeOffset _initialRetryAt;
    private bool _offlinePrepared;
    private int _folderRefreshRevision;
    private int _messageLoadRevision;
    private bool _sortAscending;
    private bool _navigationCollapsed;
    private ListSortDirection? _groupSortDirection;
    private ListSortDirection? _appliedGroupSortDirection;
    private bool _newMailRequestPending;
    private bool _manualReceiveStarting;
    private int _viewInteraction;
    private int _viewRefresh;
    private bool _restoringViewport;
    private CancellationTokenSource? _pushCts;
    private Task? _pushTask;
    private bool _pushPaused;
    private DesktopAlertWindow? _desktopAlert;
    private bool _alertCheckRunning;
    private bool _alertsConfigured;
    private const string OutboxFolder = "[Local] Outbox";
    private DispatcherTimer? _outboxViewTimer;
    private Task? _outboxTask;
    private bool _outboxWakeRequested;
    private const string FolderOrderFormat = "Quatevik.FolderOrder";
    private const string AccountOrderFormat = "Quatevik.AccountOrder";
    private PaneOrder? _paneOrder;
    private InsertionAdorner? _insertion;
    internal const int PaymentsTab = 5;
    private PaymentStore? _paymentStore;
    internal const int TodayTab = 6;
    private bool _todayCountRunning;
    private DateTime _todayCountAt;
    private bool _paymentCheckRunning;
    private DateTime _paymentCheckedAt;
    private EmptyFolderProgressWindow? _emptyCommandWindow;
    private OnlineMeetingLink? _joinLink;
    private (MailRow, string, string, MailboxAddress)? _receiptRequest;
    private MailRow? _receiptRow;
    private bool _receivedListDirty;
    private bool _receivedListRefreshRunning;
    private bool _replyCheckRunning;
    private DateTime _replyCheckedAt;
    /// <summary>
    /// Drains queued deletes; ManageAccountsAsync waits up to 30 seconds for it when
    /// _rowDeletePending is set.
    /// </summary>
    private Task? _deleteDrainTask;
    /// <summary>
    /// Until this UTC time MailDialogBlocksSync keeps sync waiting after mail interaction.
    /// </summary>
    private DateTimeOffset _mailInteractionUntil;
    internal static Func<int, MessageBoxResult>? ConfirmPermanentDeleteOverride;
    private bool _queueingDeleteBatch;
    private (int Done, int Total) _deleteProgress;
    private UndoSendToast? _undoToast;
    private Window? _activityWindow;
    private SyncFeedbackWindow? _syncFeedbackWindow;
    private DispatcherTimer? _syncFeedbackTimer;
    private int _syncWaitDepth;
    private int _syncActionWaits;
    private bool _syncPopupDismissed;
    private bool _closingSyncFeedback;
    private bool _syncFeedbackRequested;
    private AccountSettings? _lastProgressAccount;
    private SyncProgress? _lastProgress;
    private DateTime _statusHoldUntil;
    private CancellationTokenSource? _verificationCts;
    private Window? _taskReminderWindow;

    /// <summary>
    /// Win32 FlashWindowEx flashes the window's caption or taskbar button; the FLASHWINFO settings
    /// are passed by reference as the API requires.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "FlashWindowEx")]
    private static extern bool FlashWindowEx(ref FLASHWINFO info);

    /// <summary>
    /// Returns true when sync should wait because the user is in the middle of a mail action, a
    /// dialog or navigation.
    /// </summary>
    private bool MailDialogBlocksSync()
    {
        // Any owned window blocks sync except compose windows, the sync activity window and
        // windows tagged "LocalMailOperation".
        if (_mailDragActive || _mailBatchPending || _navigatingAccount || _bodyFetchCount > 0
            || _folderMenuOperation || _folderDemandPending || _accountManagementOpen
            || DateTimeOffset.UtcNow < _mailInteractionUntil || _rowDeletePending
            || OwnedWindows.Cast<Window>().Any(w => w is not ComposeWindow
                && w != _activityWindow && w.Tag as string != "LocalMailOperation"))
            return true;
        // A disabled main window, as while a modal dialog is shown, still blocks sync unless a
        // compose window is among the owned windows.
        return !IsEnabled && !OwnedWindows.Cast<Window>().Any(w => w is ComposeWindow);
    }

    private void RefreshAccountInfo()
    {
    }

    /// <summary>
    /// Rebuilds every favorite button from the stored favorites; with no storage the panel is just
    /// left empty.
    /// </summary>
    private void RefreshFavoriteFolders()
    {
        FavoriteFolders.Children.Clear();
        if (_storage == null) return;
        try
        {
            // Local favorites lose their prefix and are resolved through the index, so "[Local]
            // Drafts" becomes "Drafts" or the server folder the index maps it to. A local and a
            // server favorite for the same folder then share one button.
            var groups = AccountLocalInfo.Favorites(_storage).GroupBy(n =>
                LocalSpecialMail.IsLocal(n)
                    ? _index?.ResolveSpecialFolder(n.Substring(8)) ?? n.Substring(8)
                    : n, StringComparer.Ordinal);
            foreach (var group in groups)
            {
                var name = group.Key;
                // The folder is looked up once here. If it is not in Folders, the button shows the
                // raw name and "…" and its click selects nothing.
                var folder = Folders.FirstOrDefault(f => f.FullName == name);
                var button = new Button
                {
                    Content = (folder?.FriendlyName ?? name) + "   " + (folder?.SidebarCount ?? "…"),
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    ToolTip = folder?.CountHint ?? name,
                    Style = (Style)FindResource("FavoriteLink"),
                };
                // Clicking leaves the PST view and resets the mail filter and module tab to their
                // first entries before selecting the folder.
                button.Click += (_, _) =>
                {
                    HideLocalPst();
                    MailFilter.SelectedIndex = 0;
                    ModuleTabs.SelectedIndex = 0;
                    if (folder != null)
                        FolderList.SelectedItem = folder;
                };
                var menu = new ContextMenu();
                var remove = new MenuItem { Header = "Remove from Favorites" };
                // Each raw favorite name in the group is toggled, so every entry merged into this
                // button is switched, and then the list is rebuilt.
                remove.Click += (_, _) =>
                {
                    try
                    {
                        foreach (var favorite in group)
                            AccountLocalInfo.ToggleFavorite(_storage, favorite);
                        RefreshFavoriteFolders();
                    }
                    catch (Exception ex)
                    {
                        StatusText.Text = ex.Message;
                    }
                };
                menu.Items.Add(remove);
                button.ContextMenu = menu;
                FavoriteFolders.Children.Add(button);
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "Favorites: " + ex.Message;
        }
    }

    /// <summary>
    /// Opens the Accounts dialog modally and then applies its outcome. addShared is passed on to
    /// the dialog's AddSharedOnLoad.
    /// </summary>
    private async Task ManageAccountsAsync(bool addShared = false)
    {
        if (_accountManagementOpen) return;
        // Pending row deletes must be saved before account settings can change under them.
        if (_rowDeletePending && _deleteDrainTask is { } deleting)
        {
            using (BeginSyncFeedback("Saving selected mail actions before opening Accounts…"))
            {
                // The 30-second wait does not cancel the drain; it only gives up opening the
                // dialog for now.
                if (await Task.WhenAny(deleting, Task.Delay(TimeSpan.FromSeconds(30))) != deleting)
                {
                    StatusText.Text = "Mail changes are still being saved. Open Accounts again in a moment.";
                    return;
                }
                // Awaiting the finished task surfaces any exception it ended with. The flags are
                // checked again because the window may have closed or another call may have opened
                // Accounts during the wait.
                await deleting;
                if (_closing || _accountManagementOpen) return;
            }
        }
        // && binds tighter than ||, so _workingCts only counts as busy when no download,
        // all-account receive, idle folder update or automatic run owns it.
        if (_bodyFetchCount > 0 || CalendarView.IsBusy || PeopleView.IsBusy || ServerTasksView.IsBusy
            || _workingCts != null && !_mailDownloadRunning && !_allReceiveRunning
                && !_idleFolderUpdatesRunning && !_automaticRun)
        {
            StatusText.Text = "Wait for the current task to finish, then open Accounts.";
            return;
        }
        _accountManagementOpen = true;
        var prior = _account;
        // The pause state is recomputed after the dialog because the dialog can change it through
        // SetDownloadPaused and StopMailWork.
        bool wasPaused = _initialSyncPaused || _pushPaused || _autoSync.Paused;
        string action = "";
        try
        {
            if (_closing) return;
            FinishCleanupRead(false);
            // The dialog gets callbacks instead of the window's state: an outbox-still-sending
            // check, per-account pause and a way to stop mail work before its own operations.
            var manager = new AccountsWindow(prior, _mailService,
                () => _outboxTask is { IsCompleted: false }, null)
            {
                Owner = this,
                IsDownloadPaused = IsInitialDownloadPaused,
                SetDownloadPaused = SetInitialDownloadPaused,
                StopMailWork = reason => PauseSyncForActionAsync(reason, true, null),
                AddSharedOnLoad = addShared,
            };
            manager.ShowDialog();
            action = manager.RequestedAction;
            // Folder and Modules syncs need running mail work paused first. If that fails, nothing
            // else from the dialog is applied.
            if ((action == "Folder" || action == "Modules")
                && !await PauseSyncForActionAsync("Preparing the requested sync…", true, null))
            {
                StatusText.Text = "Mail work is still finishing. Try the sync again in a moment.";
                return;
            }
            wasPaused = _initialSyncPaused || _pushPaused || _autoSync.Paused;
            if (action == "Removed")
            {
                // A removal takes over fully, using the pause state read after the dialog.
                ApplyAccountRemoval(prior, wasPaused);
                return;
            }
            var accounts = _settings.VisibleAccounts();
            // Signatures edited in the dialog are copied onto the live _account object so new
            // messages pick them up without switching accounts.
            if (manager.SignaturesChanged && _account != null)
            {
                var saved = accounts.FirstOrDefault(a => a.StorageIdentity == _account.StorageIdentity);
                if (saved != null)
                {
                    _account.NewMessageSignature = saved.NewMessageSignature;
                    _account.ReplySignature = saved.ReplySignature;
                    _account.NewSignaturePackage = saved.NewSignaturePackage;
                    _account.ReplySignaturePackage = saved.ReplySignaturePackage;
                }
            }
            // An action that targets a hidden account is dropped, and the account selection below
            // falls back to the previous or default account.
            if (action.Length > 0 && manager.SelectedAccount is { Hidden: true })
            {
                action = "";
                StatusText.Text = "That account is hidden. Show it in Accounts first.";
            }
            // Without an action, the previously active account is kept if still visible, else the
            // default; for example, hiding the current account switches to the default one.
            var selected = action.Length > 0
                ? manager.SelectedAccount
                : accounts.FirstOrDefault(a => a.StorageIdentity == prior?.StorageIdentity)
                    ?? _settings.DefaultAccount();
            // The account is re-set even when its identity is unchanged if the account list
            // changed, so edited settings take effect.
            if (selected != null
                && (manager.AccountsChanged || selected.StorageIdentity != _account?.StorageIdentity))
            {
                _settings.Activate(selected);
                SetAccount(selected, null, false);
            }
            if (manager.AccountsChanged)
                ApplyHiddenAccounts();
            if (action == "Pause")
            {
                Stop_Click(this, new RoutedEventArgs());
                return;
            }
            if (action == "Activity")
            {
                // Stop is called again to reapply the pause recorded after the dialog before the
                // activity view opens.
                if (wasPaused) Stop_Click(this, new RoutedEventArgs());
                ShowSyncActivity_Click(this, new RoutedEventArgs());
                return;
            }
            if (action == "AdvancedActivity")
            {
                if (wasPaused) Stop_Click(this, new RoutedEventArgs());
                OpenAdvancedSyncActivity(selected?.StorageIdentity);
                return;
            }
            // An explicit sync clears every pause and resumes automatic sync. Folder passes the
            // requested folder and Modules sets the modules flag.
            if (action is "Sync" or "Folder" or "Modules")
            {
                _initialSyncPaused = false;
                _pushPaused = false;
                _autoSync.Resume(DateTimeOffset.Now);
                await RunSyncAsync(action == "Folder" ? manager.RequestedFolder : null, false,
                    action == "Modules", default);
                return;
            }
            if (wasPaused)
            {
                Stop_Click(this, new RoutedEventArgs());
                return;
            }
            StatusText.Text = "Account settings ready.";
        }
        catch (Exception ex)
        {
            if (!_closing)
                MessageBox.Show(this, ex.Message, "Accounts");
        }
        finally
        {
            // Runs on every exit, including the early returns. Native push is restarted only when
            // the window is not closing and neither pause flag is set.
            _accountManagementOpen = false;
            if (!_closing && !_initialSyncPaused && !_pushPaused)
                EnsureNativePush();
        }
    }

    /// <summary>
    /// Paused when the identity is in the paused set, or when it is the active account and
    /// _initialSyncPaused is set; || binds looser than &amp;&amp;.
    /// </summary>
    internal bool IsInitialDownloadPaused(AccountSettings account) =>
        _pausedInitialAccounts.Contains(account.StorageIdentity)
        || account.StorageIdentity == _account?.StorageIdentity && _initialSyncPaused;

    /// <summary>
    /// Pausing or resuming one account's initial download. The current account also drives the
    /// window-wide pause flags.
    /// </summary>
    internal void SetInitialDownloadPaused(AccountSettings account, bool pause)
    {
        var identity = account.StorageIdentity;
        bool current = identity == _account?.StorageIdentity;
        if (pause)
        {
            _pausedInitialAccounts.Add(identity);
            if (current) _initialSyncPaused = true;
            // A running download is cancelled only when it belongs to this account, the queued
            // download account or else the active one.
            if (_mailDownloadRunning
                && (_queuedDownloadAccount ?? _account)?.StorageIdentity == identity)
                _workingCts?.Cancel();
        }
        else
        {
            _pausedInitialAccounts.Remove(identity);
            // Resuming clears retry backoff and schedules an immediate retry for the current
            // account, whose push and automatic sync that Stop paused resume with it.
            _initialAccountRetries.Remove(identity);
            if (current)
            {
                _initialSyncPaused = false;
                _pushPaused = false;
                _autoSync.Resume(DateTimeOffset.Now);
                _initialRetryAt = DateTimeOffset.UtcNow;
            }
        }
        UpdateAutoSyncStatus();
    }

    /// <summary>
    /// Switches to the previous account if it is still visible, else the default, or clears the
    /// window when no account remains. The open sync activity windows are closed first.
    /// </summary>
    internal void ApplyAccountRemoval(AccountSettings? prior, bool wasPaused)
    {
        _activityWindow?.Close();
        _advancedActivityWindow?.Close();
        var next = _settings.VisibleAccounts()
            .FirstOrDefault(a => a.StorageIdentity == prior?.StorageIdentity)
            ?? _settings.DefaultAccount();
        if (next != null)
        {
            _settings.Activate(next);
            SetAccount(next, null, false);
            // A pause that existed before removal is reapplied through Stop after the new account
            // is set.
            if (wasPaused)
                Stop_Click(this, new RoutedEventArgs());
        }
        else
        {
            ClearRemovedAccount();
        }
        StatusText.Text = next == null
            ? "Account removed. Choose Accounts to add an account."
            : "Account removed. Remaining accounts are ready.";
        // The window is re-activated only when shown, so a hidden main window stays hidden.
        if (IsVisible)
            Activate();
    }
}
