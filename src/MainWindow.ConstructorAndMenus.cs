/*
 * Holds the main window's shared state, wires up the window when it is constructed, builds the
 * right-click menus for the message and folder lists, and runs backup and restore. The constructor
 * must call InitializeComponent before any step that touches named controls. It then attaches
 * handlers in order and registers Closed handlers that cancel pending work and stop the views. A
 * right-click on the message list saves the selected rows, and the menu built on opening acts on
 * that saved set until it closes. Backup and restore share RunArchiveOperation. While it runs,
 * _archiveOperation and _workingCts are set, which suppresses the mail menu and blocks another
 * backup or restore.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using DesktopMail.Core;
using Microsoft.Win32;

namespace DesktopMail;

public partial class MainWindow
{
    readonly Dictionary<string, DateTime> _otherAccountRefreshAt = new(StringComparer.Ordinal);
    readonly Dictionary<string, DateTimeOffset> _regularMailDue = [];
    readonly HashSet<string> _oofChecked = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set once when the window is created, to thirty seconds after that moment; because it is
    /// readonly, it never moves later.
    /// </summary>
    readonly DateTimeOffset _oofCheckAfter = DateTimeOffset.UtcNow.AddSeconds(30);
    readonly System.Diagnostics.Stopwatch _cleanupClock = new();
    MailViewPreferences _viewPrefs = MailViewPreferences.Load();
    string _focusTab = "Focused";
    readonly HashSet<string> _expandedThreads = new(StringComparer.Ordinal);
    DateTime _syncStartedAt = DateTime.MinValue;
    DateTime _lastProgressAt = DateTime.MinValue;

    readonly Dictionary<string, AccountMailSource> _dailySources = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, DateTime> _ewsCalendarNext = [];
    readonly HashSet<string> _collapsedMailFolders = new(StringComparer.Ordinal);
    /// <summary>
    /// Each semaphore starts with one free slot and allows at most one, so only one caller at a
    /// time can pass each gate.
    /// </summary>
    readonly SemaphoreSlim _favoriteCountGate = new(1,1), _bodyFetchGate = new(1,1);
    /// <summary>
    /// Cancelled in the Closed handler, which ends any body fetch that observes this token.
    /// </summary>
    readonly CancellationTokenSource _bodyLifetime = new();
    readonly HashSet<string> _hiddenPaused = [];
    readonly ObservableCollection<ImportActivityRow> _importActivity = [];
    /// <summary>
    /// Starts at 50.
    /// </summary>
    int _messageWindowLimit = 50;
    readonly HashSet<string> _pausedInitialAccounts = new(StringComparer.Ordinal);
    readonly Dictionary<string, DateTimeOffset> _initialAccountRetries = new(StringComparer.Ordinal);
    readonly Dictionary<string, LocalMailArchive> _localArchives = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys are matched case-insensitively; each entry pairs a window with the token source that
    /// can cancel its job.
    /// </summary>
    readonly Dictionary<string, (Window window, CancellationTokenSource cts)> _localJobs = new(StringComparer.OrdinalIgnoreCase);
    readonly LocalPstFiles _localPsts = new();
    readonly Dictionary<string, PstViewerControl> _pstViews = new(StringComparer.OrdinalIgnoreCase);
    MailRow[] _mailContextRows = [];
    readonly HashSet<string> _shownMailReminders = [];

    public ObservableCollection<FolderRow> Folders { get; } = [];
    /// <summary>
    /// SyncUpdates is bound to the SyncActivity list in the constructor; DataContext = this exposes
    /// these public collections to bindings.
    /// </summary>
    public BulkObservableCollection<MailRow> Messages { get; } = [];    public ObservableCollection<SyncProgress> SyncUpdates { get; } = [];
    readonly List<string> _syncErrors = [];
    readonly AutoSyncSchedule _autoSync = new();
    /// <summary>
    /// Fires every five seconds; the constructor attaches AutoSyncTick, and the Closed handler
    /// stops the timer.
    /// </summary>
    readonly DispatcherTimer _autoTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    Task _folderRefreshTask = Task.CompletedTask;
    readonly SemaphoreSlim _folderQueryGate = new(1, 1);
    readonly SemaphoreSlim _messageQueryGate = new(1, 1);
    Task _localMessageLoad = Task.CompletedTask;
    double _navigationExpandedWidth = 230;
    readonly Dictionary<string, CancellationTokenSource> _readSends = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, AccountSettings> _manualReceiveQueue = new();
    string _pushStatus = "Connecting…";
    readonly NewMailWatch _newMailWatch = new();
    readonly Dictionary<string, MailIndex> _alertIndexes = new(StringComparer.OrdinalIgnoreCase);
    readonly List<DocumentTab> _tabs = [];
    readonly List<ComposeWindow> _composeWindows = [];
    readonly DispatcherTimer _newMailAlertTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    NewMailAlertSettings _alertSettings = NewMailAlertSettings.Load();
    /// <summary>
    /// Cancelled by the first Closed handler.
    /// </summary>
    readonly CancellationTokenSource _outboxStop = new();
    readonly HashSet<string> _sentRefreshDue = new(StringComparer.Ordinal);
    readonly HashSet<string> _unreadReadSession = new(StringComparer.OrdinalIgnoreCase);
    readonly Queue<MailRow> _deleteQueue = [];
    readonly HashSet<string> _deletingRows = new(StringComparer.Ordinal);
    readonly Dictionary<string, ObservableCollection<AccountSyncActivity>> _accountActivity = new(StringComparer.Ordinal);
    string _syncWaitReason = "Reading and local actions remain available. Hide this window to keep working.";

    /// <summary>
    /// Passes null settings, so the internal constructor creates its own SettingsStore and performs
    /// the registrations that apply only in that case.
    /// </summary>
    public MainWindow() : this(new KerioMailService())
    {
    }

    /// <summary>
    /// When settings is supplied, DisplayScale registration and the new-mail alert setup on Loaded
    /// are both skipped; only the null path performs them.
    /// </summary>
    internal MainWindow(IMailBackend mailService, SettingsStore? settings = null)
    {
        ToolTipPolicy.Register();
        _settings = settings ?? new SettingsStore();
        _mailService = mailService;
        if (settings is null) DisplayScale.Register();
        InitializeComponent();
        ConfigureOutlook();
        StateChanged += (_, _) => ApplyMaximizedInset();
        SourceInitialized += (_, _) => ApplyMaximizedInset();
        // Called now and again on StateChanged and SourceInitialized, so the inset matches the
        // window state from the start.
        ApplyMaximizedInset();

        PreviewMouseDown += (_, _) => KeepAcknowledgedVisualState();
        PreviewMouseWheel += (_, _) => KeepAcknowledgedVisualState();
        PreviewKeyDown += (_, _) => KeepAcknowledgedVisualState();

        // A failure here only shows a message in the status bar; construction continues.
        try { DesktopMail.Core.DownloadPriorityLifetime.ResetOnStartup(_settings); }
        catch (Exception ex) { StatusText.Text = $"Could not reset download priority: {ex.Message}"; }
        LoadConditionalFormatting();
        NavigationLabels_Click(this, new());
        ModuleTabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged bubbles up from nested selectors, so events whose source is not
            // ModuleTabs are ignored. The mail command row is shown only while the first tab
            // (index 0) is selected.
            if (e.Source != ModuleTabs) return;
            MailCommandRow.Visibility = ModuleTabs.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            ResumeReceivedMailRefresh();
        };
        MailScrolling.Configure(MessageGrid);
        ConfigureStableMessageView();
        ConfigureMailViews();
        NavigationScroll.PreviewMouseWheel += (_, e) => MailScrolling.Wheel(NavigationScroll, e);
        DataContext = this;
        FolderList.ItemsSource = Folders;
        SyncActivity.ItemsSource = SyncUpdates;
        ConfigureContextMenus();
        ConfigureMailDragDrop();
        ConfigureFolderReorder();
        ConfigureAccountReorder();
        ScheduleUpdateCheck();
        StartDiskSpaceWatch();
        KeyDown += RefreshKey;
        ConfigureCleanupTracking();
        PreviewKeyDown += MainShortcut;
        TasksView.Changed += UpdateReminders;
        ConfigurePaymentsModule();
        ConfigureSendUndo();
        ConfigureTabs();
        _autoTimer.Tick += AutoSyncTick;
        if (settings is null) Loaded += (_, _) => ConfigureNewMailAlerts();
        // Two Closed handlers are attached; together they cancel every token source this window
        // holds and stop timers, push, parallel receive and the calendar, people and server-task
        // views.
        Closed += (_, _) => { _outboxStop.Cancel(); _outboxViewTimer?.Stop(); };
        Closed += (_, _) => { _closing = true; _verificationCts?.Cancel(); _previewBodyCts?.Cancel(); _bodyLifetime.Cancel(); StopNativePush(); _listPreviewCts?.Cancel(); _autoTimer.Stop(); _workingCts?.Cancel(); StopParallelReceive(); SaveAndHideInlineCompose(); CalendarView.Stop(); PeopleView.Stop(); ServerTasksView.Stop(); };
    }

    void ConfigureContextMenus()
    {
        MessageGrid.ContextMenu = new();
        MessageGrid.PreviewMouseRightButtonDown += (_, e) =>
        {
            // Finds the list item under the pointer. Null means the click landed on empty space,
            // which clears the selection.
            var item = ItemsControl.ContainerFromElement(MessageGrid, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item is null)
                MessageGrid.UnselectAll();
            else if (!item.IsSelected)
                MessageGrid.SelectedItem = item.DataContext;

            // Saves the selection at right-click time; BuildMailContextMenu prefers this set, and
            // it is emptied when the menu closes.
            _mailContextRows = MessageGrid.SelectedItems.OfType<MailRow>().ToArray();
            if (item is not null && MessageGrid.SelectedItems.Count <= 1) item.Focus();
            // Marking the event handled stops the list's own mouse-down handling from changing the
            // selection that was just set.
            if (item?.IsSelected == true) e.Handled = true;
        };
        MessageGrid.ContextMenuOpening += (_, e) => BuildMailContextMenu(e);
        MessageGrid.ContextMenu.Closed += (_, _) => _mailContextRows = [];
        ConfigureFolderContextMenu();
    }

    internal void BuildMailContextMenu(RoutedEventArgs e)
    {
        // Setting Handled during an archive operation stops the menu from opening.
        if (_archiveOperation) { e.Handled = true; return; }
        var menu = MessageGrid.ContextMenu;
        // The menu is rebuilt from scratch each time it opens, so its checked states and enabled
        // flags reflect the current controls.
        menu.Items.Clear();
        // Falls back to the live selection when no right-click set was saved.
        var actionRows = _mailContextRows.Length > 0
            ? _mailContextRows
            : MessageGrid.SelectedItems.OfType<MailRow>().ToArray();
        var actionAccount = _account?.StorageIdentity;
        var conversations = new MenuItem { Header = "Show as conversations", IsCheckable = true, IsChecked = ConversationToggle.IsChecked };
        conversations.Click += (_, _) => { ConversationToggle.IsChecked = conversations.IsChecked; SaveViewPreferencesFromControls(); ApplyMessageView(); };
        menu.Items.Add(conversations);
        // Each menu option copies the header and checked state of its toggle. Clicking writes the
        // state back, refreshes control state, saves preferences and reapplies the view.
        foreach (var toggle in new[] { FromAddressToggle, ToAddressToggle, FromDomainToggle, ToDomainToggle })
        {
            var option = new MenuItem { Header = toggle.Header, IsCheckable = true, IsChecked = toggle.IsChecked };
            option.Click += (_, _) => { toggle.IsChecked = option.IsChecked; ApplyViewControlState(); SaveViewPreferencesFromControls(); ApplyMessageView(); };
            menu.Items.Add(option);
        }
        var order = new MenuItem { Header = "Group order" };
        foreach (var source in new[] { GroupAscending, GroupDescending })
        {
            // Tag is copied from the source control, so GroupOrder_Click can tell ascending from
            // descending.
            var option = new MenuItem { Header = source.Header, Tag = source.Tag, IsCheckable = true, IsChecked = source.IsChecked };
            option.Click += GroupOrder_Click;
            order.Items.Add(option);
        }
        menu.Items.Add(order);
        var collapseAll = new MenuItem { Header = "Collapse all groups" };
        collapseAll.Click += CollapseConversations_Click;
        menu.Items.Add(collapseAll);
        var expandAll = new MenuItem { Header = "Expand all groups" };
        expandAll.Click += ExpandConversations_Click;
        menu.Items.Add(expandAll);
        // View options appear on every opening; the message actions below are added only when a
        // MailRow is selected.
        if (MessageGrid.SelectedItem is not MailRow row) return;
        menu.Items.Add(new Separator());
        // Blocking is allowed only with no running work, an account open, and a folder not
        // prefixed "[Local]" (checked case-insensitively); for example, "[local]/Inbox" disables
        // both Block items.
        var canAct = _workingCts is null && _account is not null && !row.Folder.StartsWith("[Local]", StringComparison.OrdinalIgnoreCase);
        // Gates read and unread marking, snooze, move, copy, archive and delete on whether
        // CanChangeMail allows changes to the rows being acted on.
        var read = CanChangeMail(actionRows);
        Item(menu, "Save sender to Contacts…", "", SaveSenderContact_Click);
        Item(menu, "Respond to meeting…", "", MeetingResponse_Click);
        Item(menu, "Reply", "Reply", Response_Click);
        Item(menu, "Reply all", "ReplyAll", Response_Click);
        Item(menu, "Forward", "Forward", Response_Click);
        menu.Items.Add(new Separator());

        Item(menu, "Mark as read", "Read", MailAction_Click, read);
        Item(menu, "Mark as unread", "Unread", MailAction_Click, read);
        AddFollowUpMenus(menu);
        AddSnoozeMenu(menu, actionRows, read);
        AddReplyWatchMenu(menu, actionRows);
        AddHighlightSenderMenu(menu, actionRows);
        AddFocusMenu(menu, actionRows);
        menu.Items.Add(new Separator());
        Item(menu, "Move to…", "Move", Transfer_Click, read);
        // Copy also needs an account that is not native EAS; with no account, the null-conditional
        // makes the check pass, so only read decides.
        Item(menu, "Copy to…", "Copy", Transfer_Click, read && _account?.IsNativeEas != true);
        Item(menu, "Archive", "Archive", MailAction_Click, read);
        Item(menu, "Delete (move to Deleted Items)", "Delete", MailAction_Click, read);
        menu.Items.Add(new Separator());
        Item(menu, "Block sender…", "Sender", BlockSender_Click, canAct);
        Item(menu, "Block sender domain…", "Sender domain", BlockSender_Click, canAct);
        menu.Items.Add(new Separator());
        Item(menu, "Print / PDF…", "", Print_Click);
        Item(menu, "Summarise with AI…", "", SummariseAi_Click);
        Item(menu, "Smart cleanup suggestions…", "", CleanupReview_Click);
        Item(menu, "View message headers…", "", ViewHeaders_Click);
        Item(menu, "Save original email (.eml)…", "", ExportEml_Click);
    }

    void ConfigureFolderContextMenu()
    {
      // A left press anywhere on the folder list hides the local PST view.
      FolderList.PreviewMouseLeftButtonDown += (_, _) => HideLocalPst();
        FolderList.ContextMenu = new();
        FolderList.PreviewMouseRightButtonDown += (_, e) =>
        {
            var item = ItemsControl.ContainerFromElement(FolderList, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item is not null)
            {
                // Selects the folder under the pointer before the menu opens, so the folder menu
                // acts on it; a right-click on empty space leaves the selection unchanged.
                FolderList.SelectedItem = item.DataContext;
                item.Focus();
            }
        };
        FolderList.ContextMenuOpening += (_, _) => BuildFolderContextMenu();
    }

    async void ViewHeaders_Click(object sender, RoutedEventArgs e)
    {
        if (MessageGrid.SelectedItem is not MailRow row) return;
        try {
            // The body is ensured first so that row.FilePath can be read; the headers are then
            // parsed on a worker thread.
            await EnsureMessageBodyAsync(row);
            var headers = await Task.Run(() => MessageHeaders.ReadAsync(row.FilePath));
            // _closing is checked after the awaits, so no dialog opens on a window that is
            // closing.
            if (!_closing) new MessageHeadersWindow(row, headers) { Owner = this }.ShowDialog();
        } catch (Exception ex) { if (!_closing) MessageBox.Show(this, ex.Message, "Cannot read message headers"); }
    }

    void ShowSyncActivity_Click(object sender, RoutedEventArgs e) => OpenSyncActivity();

    async void Backup_Click(object sender, RoutedEventArgs e)
    {
        // Refuses while storage is absent, other work is running, or the calendar, people or
        // server-task view is busy.
        if (_storage is null || _workingCts is not null || CalendarView.IsBusy || PeopleView.IsBusy || ServerTasksView.IsBusy)
        { StatusText.Text = "Wait for syncing to finish, then start the backup."; return; }
        var dialog = new OpenFolderDialog { Title = "Choose a backup destination outside your mail archive" };
        if (dialog.ShowDialog(this) != true) return;
        // The folder name combines a local timestamp in yyyyMMdd-HHmmss form with the first six
        // hex characters of a new GUID, so two backups started in the same second still get
        // different names.
        var destination = Path.Combine(dialog.FolderName, "Triosync-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6]);
        await RunArchiveOperation((progress, ct) => Task.Run(() => CreateVerifiedBackupAsync(destination, progress, ct), ct));
    }

    async void Restore_Click(object sender, RoutedEventArgs e)
    {
        // Unlike Backup_Click, this does not check _storage and returns without any status
        // message.
        if (_workingCts is not null || CalendarView.IsBusy || PeopleView.IsBusy || ServerTasksView.IsBusy) return;
        var source = new OpenFolderDialog { Title = "Choose a completed Triosync or DesktopMail backup" };
        if (source.ShowDialog(this) != true) return;
        var target = new OpenFolderDialog { Title = "Choose where to create a separate restored data folder" };
        if (target.ShowDialog(this) != true) return;
        // The restore is written to a new folder under the chosen target, not over the source
        // backup.
        var destination = Path.Combine(target.FolderName, "Triosync-restored-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6]);
        await RunArchiveOperation((progress, ct) => Task.Run(() => RestoreBackupCopyAsync(source.FolderName, destination, progress, ct), ct));
    }

    /// <summary>
    /// The operation returns the final status text, which replaces the progress messages when it
    /// completes.
    /// </summary>
    async Task RunArchiveOperation(Func<IProgress<string>, CancellationToken, Task<string>> operation)
    {
        // These are set before the first await, so the mail menu, Backup and Restore see the busy
        // state at once.
        _archiveOperation = true;
        _workingCts = new();
        ToggleWorking(true, true);
        CalendarView.IsEnabled = PeopleView.IsEnabled = ServerTasksView.IsEnabled = TasksView.IsEnabled = NotesView.IsEnabled = NewMailButton.IsEnabled = false;
        try
        {
            // The Progress object is created on the UI thread, so its callback runs there; updates
            // are dropped once the window is closing.
            var progress = new Progress<string>(s => { if (!_closing) StatusText.Text = s; });
            var ct = _workingCts.Token;
            StatusText.Text = "Checking archive files…";
            // The token is passed to both Task.Run and the operation. Cancelling it, including
            // from the Closed handler, ends the work with OperationCanceledException.
            StatusText.Text = await Task.Run(() => operation(progress, ct), ct);
        }
        catch (OperationCanceledException) { StatusText.Text = "Stopped. The partly written copy is kept; your mail archive is unchanged."; }
        catch (Exception ex) { StatusText.Text = "Archive operation failed: " + ex.Message; }
        finally
        {
            // The finally block always clears the flag, disposes and clears _workingCts, and
            // re-enables the views, whether the operation succeeded, failed or was cancelled.
            _archiveOperation = false;
            _workingCts.Dispose(); _workingCts = null;
            ToggleWorking(false, true);
            CalendarView.IsEnabled = PeopleView.IsEnabled = ServerTasksView.IsEnabled = TasksView.IsEnabled = NotesView.IsEnabled = NewMailButton.IsEnabled = true;
        }
    }
}
