using System.Text.Json;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DesktopMail;

public partial class MainWindow : Window
{
    /// <summary>
    /// These fields are assigned only inside InitializeComponent, so they stay null until it runs
    /// and handlers must not touch them earlier.
    /// </summary>
    internal Grid MainTitleBar;
    internal Grid BrandHeader;
    internal ColumnDefinition ToolbarNavigationColumn;
    internal ColumnDefinition ToolbarSearchColumn;
    internal StackPanel FolderShortcuts;
    internal Menu HeaderLeftMenu;
    internal MenuItem RefreshViewButton;
    internal MenuItem SendReceiveMenu;
    internal MenuItem ConversationToggle;
    internal MenuItem FocusedInboxToggle;
    internal MenuItem FromAddressToggle;
    internal MenuItem ToAddressToggle;
    internal MenuItem FromDomainToggle;
    internal MenuItem ToDomainToggle;
    internal MenuItem GroupAscending;
    internal MenuItem GroupDescending;
    internal MenuItem UndoSendMenu;
    internal MenuItem ReadReceiptMenu;
    internal MenuItem AutomaticRepliesMenu;
    internal MenuItem TextSizeMenu;
    internal MenuItem NewMailAlertsMenu;
    internal MenuItem UpdateRemindersMenu;
    internal MenuItem AttachPstAction;
    internal MenuItem AttachPstAsEmlAction;
    internal MenuItem RepairButton;
    internal Menu HeaderRightMenu;
    internal MenuItem KerioMenu;
    internal MenuItem SettingsButton;
    internal MenuItem SyncSelectedButton;
    internal MenuItem AutoSyncToggle;
    internal MenuItem StopButton;
    internal MenuItem FolderRefreshButton;
    internal TextBlock ConnectionLabel;
    internal Grid MailCommandRow;
    internal ToolBar ComposeToolbar;
    internal Button NewMailButton;
    internal Border HeaderSearch;
    internal ComboBox SearchField;
    internal ComboBox SearchScope;
    internal TextBox SearchBox;
    internal ToolBar AccountToolbar;
    internal Button SyncButton;
    internal Button ToolbarReply;
    internal Button ToolbarReplyAll;
    internal Button ToolbarForward;
    internal TextBlock ReminderStatus;
    internal TextBlock AutoSyncStatus;
    internal ProgressBar BusyBar;
    internal TextBlock FolderStatusText;
    internal TextBlock StatusText;
    internal DockPanel ImportActivityContainer;
    internal Expander ImportActivityPanel;
    internal Expander SyncPanel;
    internal DataGrid SyncActivity;
    internal TabControl ModuleTabs;
    internal Grid MailLayout;
    internal ColumnDefinition NavigationColumn;
    internal Button NavigationCollapse;
    internal TextBlock NavigationCollapseGlyph;
    internal DockPanel NavigationContents;
    internal Expander FavoritesExpander;
    internal ListBox DailyViews;
    internal TextBlock TodayCount;
    internal TextBlock AllInboxesCount;
    internal ListBox MailFilter;
    internal TextBlock FavoriteAllCount;
    internal TextBlock FavoriteUnreadCount;
    internal TextBlock FavoriteFollowUpCount;
    internal TextBlock FavoriteLargeCount;
    internal TextBlock FavoriteSnoozedCount;
    internal StackPanel FavoriteFolders;
    internal Border FavoritesDivider;
    internal TextBlock AccountLabel;
    internal TextBlock AccountStorageText;
    internal TextBlock ServerMailHeading;
    internal ScrollViewer NavigationScroll;
    internal StackPanel OtherAccounts;
    internal StackPanel LocalDataFiles;
    internal ContentControl FolderListParking;
    internal ListBox FolderList;
    internal GridSplitter NavigationSplitter;
    internal Border MailListPane;
    internal Border DiskBar;
    internal TextBlock DiskBarText;
    internal Border OofBanner;
    internal Button OofTurnOff;
    internal TextBlock OofBannerText;
    internal Run OofBannerDetail;
    internal Grid FolderHeader;
    internal TextBlock FolderTitle;
    internal TextBlock CountText;
    internal Button PrevPage;
    internal TextBlock PageText;
    internal Button NextPage;
    internal ComboBox PageSizePicker;
    internal Border ScheduledBar;
    internal TextBlock ScheduledBarText;
    internal StackPanel FocusTabs;
    internal RadioButton FocusedTab;
    internal RadioButton OtherTab;
    internal ComboBox MailSort;
    internal Button MailSortDirection;
    internal ListBox MessageGrid;
    internal Border ReadingPane;
    internal TextBlock ReadingEmptyState;
    internal Grid ReadingContents;
    internal TextBlock PreviewSubject;
    internal Border SenderAvatar;
    internal TextBlock SenderInitials;
    internal TextBlock PreviewFrom;
    internal TextBlock PreviewTo;
    internal Button ReadingMore;
    internal ContextMenu ReadingMoreMenu;
    internal MenuItem AllowImages;
    internal MenuItem AllowLinks;
    internal MenuItem SaveAllAttachmentsItem;
    internal TextBlock PreviewDate;
    internal TextBlock SenderWarning;
    internal Button PicturesBar;
    internal Border ReceiptBar;
    internal StackPanel ReceiptActions;
    internal Button ReceiptSendButton;
    internal Button ReceiptDeclineButton;
    internal TextBlock ReceiptText;
    internal Button JoinMeetingButton;
    internal TextBlock JoinMeetingLabel;
    internal Border AttachmentPanel;
    internal ListBox AttachmentList;
    internal HtmlPreview PreviewBody;
    internal ContentControl PstHost;
    internal ContentControl OutboxHost;
    internal ContentControl InlineComposeHost;
    internal GroupwareView CalendarView;
    internal OrganizerView TasksView;
    internal GroupwareView ServerTasksView;
    internal OrganizerView NotesView;
    internal GroupwareView PeopleView;
    internal PaymentsView PaymentsModule;
    internal ToggleButton NavigationLabels;

    /// <summary>
    /// Creates a button with its click handler attached. Buttons that are never stored in a field
    /// can only be reached through the handler's sender.
    /// </summary>
    private static Button NewButton(RoutedEventHandler click)
    {
        var button = new Button();
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Creates a menu item with its click handler attached, for items that need no field.
    /// </summary>
    private static MenuItem NewItem(RoutedEventHandler click)
    {
        var item = new MenuItem();
        item.Click += click;
        return item;
    }

    /// <summary>
    /// Wires a handler onto a caller-made item and returns that same item, so the field and the
    /// menu share one instance.
    /// </summary>
    private static MenuItem NewItem(MenuItem item, RoutedEventHandler click)
    {
        item.Click += click;
        return item;
    }

    /// <summary>
    /// Several radios can share one handler, such as the five folder shortcuts or the Focused and
    /// Other tabs, so the handler has to tell them apart by sender.
    /// </summary>
    private static RadioButton NewRadio(RoutedEventHandler click)
    {
        var radio = new RadioButton();
        radio.Click += click;
        return radio;
    }

    /// <summary>
    /// Builds the whole tree in code. The order children are added to each DockPanel is
    /// significant. Docked children claim edges in the order they are added, and the last child
    /// fills the remaining space because LastChildFill is on by default. That is why SearchBox,
    /// MessageGrid, PreviewBody, NavigationScroll and finally ModuleTabs are each added last in
    /// their panel. NavigationLabels must be added before ModuleTabs, or the tabs would no longer
    /// be the fill child. At the bottom edge, the status bar is added first, so it sits below the
    /// import panel and the sync panel. In MailLayout, PstHost and OutboxHost span columns 2 and 3
    /// and are added after both panes, so they draw over them when shown.
    /// </summary>
    public void InitializeComponent()
    {
        Loaded += Window_Loaded;

        var root = new DockPanel();
        Content = root;

        // Title bar with caption buttons
        MainTitleBar = new Grid();
        var captionButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        captionButtons.Children.Add(NewButton(CaptionMinimize_Click));
        captionButtons.Children.Add(NewButton(CaptionMaximize_Click));
        captionButtons.Children.Add(NewButton(CaptionClose_Click));
        MainTitleBar.Children.Add(captionButtons);
        DockPanel.SetDock(MainTitleBar, Dock.Top);
        root.Children.Add(MainTitleBar);

        // Header with folder shortcuts and menus
        BrandHeader = new Grid();
        ToolbarNavigationColumn = new ColumnDefinition();
        ToolbarSearchColumn = new ColumnDefinition();
        BrandHeader.ColumnDefinitions.Add(ToolbarNavigationColumn);
        BrandHeader.ColumnDefinitions.Add(ToolbarSearchColumn);

        FolderShortcuts = new StackPanel { Orientation = Orientation.Horizontal };
        for (int i = 0; i < 5; i++)
            FolderShortcuts.Children.Add(NewRadio(FolderShortcut_Click));
        BrandHeader.Children.Add(FolderShortcuts);

        HeaderLeftMenu = new Menu();
        RefreshViewButton = NewItem(new MenuItem(), RefreshView_Click);
        HeaderLeftMenu.Items.Add(RefreshViewButton);
        SendReceiveMenu = new MenuItem();
        SendReceiveMenu.SubmenuOpened += SendReceiveMenu_Opened;
        HeaderLeftMenu.Items.Add(SendReceiveMenu);
        HeaderLeftMenu.Items.Add(NewItem(ConditionalFormatting_Click));
        ConversationToggle = NewItem(new MenuItem(), ConversationToggle_Click);
        HeaderLeftMenu.Items.Add(ConversationToggle);
        FocusedInboxToggle = NewItem(new MenuItem(), FocusedInboxToggle_Click);
        HeaderLeftMenu.Items.Add(FocusedInboxToggle);
        FromAddressToggle = NewItem(new MenuItem(), AddressGrouping_Click);
        HeaderLeftMenu.Items.Add(FromAddressToggle);
        ToAddressToggle = NewItem(new MenuItem(), AddressGrouping_Click);
        HeaderLeftMenu.Items.Add(ToAddressToggle);
        FromDomainToggle = NewItem(new MenuItem(), AddressGrouping_Click);
        HeaderLeftMenu.Items.Add(FromDomainToggle);
        ToDomainToggle = NewItem(new MenuItem(), AddressGrouping_Click);
        HeaderLeftMenu.Items.Add(ToDomainToggle);
        GroupAscending = NewItem(new MenuItem(), GroupOrder_Click);
        HeaderLeftMenu.Items.Add(GroupAscending);
        GroupDescending = NewItem(new MenuItem(), GroupOrder_Click);
        HeaderLeftMenu.Items.Add(GroupDescending);
        HeaderLeftMenu.Items.Add(NewItem(CollapseConversations_Click));
        HeaderLeftMenu.Items.Add(NewItem(ExpandConversations_Click));
        HeaderLeftMenu.Items.Add(NewItem(ReadingPane_Click));
        HeaderLeftMenu.Items.Add(NewItem(FullSearch_Click));
        HeaderLeftMenu.Items.Add(NewItem(Rules_Click));
        HeaderLeftMenu.Items.Add(NewItem(BlockSender_Click));
        HeaderLeftMenu.Items.Add(NewItem(SenderCleanup_Click));
        HeaderLeftMenu.Items.Add(NewItem(SuggestedContacts_Click));
        UndoSendMenu = new MenuItem();
        UndoSendMenu.SubmenuOpened += UndoSendMenu_Opened;
        HeaderLeftMenu.Items.Add(UndoSendMenu);
        ReadReceiptMenu = new MenuItem();
        ReadReceiptMenu.SubmenuOpened += ReadReceiptMenu_Opened;
        HeaderLeftMenu.Items.Add(ReadReceiptMenu);
        HeaderLeftMenu.Items.Add(NewItem(AiSettings_Click));
        AutomaticRepliesMenu = NewItem(new MenuItem(), AutomaticReplies_Click);
        HeaderLeftMenu.Items.Add(AutomaticRepliesMenu);
        TextSizeMenu = new MenuItem();
        TextSizeMenu.SubmenuOpened += TextSize_SubmenuOpened;
        for (int i = 0; i < 4; i++)
            TextSizeMenu.Items.Add(NewItem(TextSize_Click));
        HeaderLeftMenu.Items.Add(TextSizeMenu);
        NewMailAlertsMenu = new MenuItem();
        NewMailAlertsMenu.SubmenuOpened += NewMailAlerts_SubmenuOpened;
        for (int i = 0; i < 4; i++)
            NewMailAlertsMenu.Items.Add(NewItem(NewMailAlertOption_Click));
        NewMailAlertsMenu.Items.Add(NewItem(TestNewMailAlert_Click));
        HeaderLeftMenu.Items.Add(NewMailAlertsMenu);
        UpdateRemindersMenu = NewItem(new MenuItem(), UpdateReminders_Click);
        HeaderLeftMenu.Items.Add(UpdateRemindersMenu);
        HeaderLeftMenu.Items.Add(NewItem(ShowPstActivity_Click));
        HeaderLeftMenu.Items.Add(NewItem(ImportEml_Click));
        AttachPstAction = NewItem(new MenuItem(), OpenPst_Click);
        HeaderLeftMenu.Items.Add(AttachPstAction);
        AttachPstAsEmlAction = NewItem(new MenuItem(), ImportPstLocal_Click);
        HeaderLeftMenu.Items.Add(AttachPstAsEmlAction);
        HeaderLeftMenu.Items.Add(NewItem(ExportEml_Click));
        HeaderLeftMenu.Items.Add(NewItem(Backup_Click));
        HeaderLeftMenu.Items.Add(NewItem(Restore_Click));
        HeaderLeftMenu.Items.Add(NewItem(OpenArchive_Click));
        RepairButton = NewItem(new MenuItem(), Repair_Click);
        HeaderLeftMenu.Items.Add(RepairButton);
        HeaderLeftMenu.Items.Add(NewItem(ReindexLocalMail_Click));
        BrandHeader.Children.Add(HeaderLeftMenu);

        HeaderRightMenu = new Menu { HorizontalAlignment = HorizontalAlignment.Right };
        HeaderRightMenu.Items.Add(NewItem(Accounts_Click));
        KerioMenu = NewItem(new MenuItem(), KerioConnect_Click);
        HeaderRightMenu.Items.Add(KerioMenu);
        HeaderRightMenu.Items.Add(NewItem(UserGuide_Click));
        HeaderRightMenu.Items.Add(NewItem(Microsoft365SetupGuide_Click));
        HeaderRightMenu.Items.Add(NewItem(WelcomeTour_Click));
        HeaderRightMenu.Items.Add(NewItem(Registration_Click));
        HeaderRightMenu.Items.Add(NewItem(VersionUpdates_Click));
        HeaderRightMenu.Items.Add(NewItem(KeyboardHelp_Click));
        HeaderRightMenu.Items.Add(NewItem(ReportBug_Click));
        HeaderRightMenu.Items.Add(NewItem(OpenSyncLog_Click));
        HeaderRightMenu.Items.Add(NewItem(About_Click));
        HeaderRightMenu.Items.Add(NewItem(AccountInformation_Click));
        HeaderRightMenu.Items.Add(NewItem(Accounts_Click));
        HeaderRightMenu.Items.Add(NewItem(AddSharedMailbox_Click));
        SettingsButton = NewItem(new MenuItem(), Settings_Click);
        HeaderRightMenu.Items.Add(SettingsButton);
        SyncSelectedButton = NewItem(new MenuItem(), SyncSelected_Click);
        HeaderRightMenu.Items.Add(SyncSelectedButton);
        HeaderRightMenu.Items.Add(NewItem(SyncModules_Click));
        HeaderRightMenu.Items.Add(NewItem(ChooseSyncFolders_Click));
        AutoSyncToggle = NewItem(new MenuItem(), AutoSyncToggle_Click);
        HeaderRightMenu.Items.Add(AutoSyncToggle);
        StopButton = NewItem(new MenuItem(), Stop_Click);
        HeaderRightMenu.Items.Add(StopButton);
        HeaderRightMenu.Items.Add(NewItem(ShowSyncActivity_Click));
        FolderRefreshButton = NewItem(new MenuItem(), RefreshFolderList_Click);
        HeaderRightMenu.Items.Add(FolderRefreshButton);
        Grid.SetColumn(HeaderRightMenu, 1);
        BrandHeader.Children.Add(HeaderRightMenu);

        ConnectionLabel = new TextBlock();
        Grid.SetColumn(ConnectionLabel, 1);
        BrandHeader.Children.Add(ConnectionLabel);
        DockPanel.SetDock(BrandHeader, Dock.Top);
        root.Children.Add(BrandHeader);

        // Mail command row with compose, search and account toolbars
        MailCommandRow = new Grid();
        MailCommandRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        MailCommandRow.ColumnDefinitions.Add(new ColumnDefinition());
        MailCommandRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        ComposeToolbar = new ToolBar();
        ComposeToolbar.Loaded += HeaderToolbar_Loaded;
        NewMailButton = NewButton(Compose_Click);
        ComposeToolbar.Items.Add(NewMailButton);
        ComposeToolbar.Items.Add(NewButton(NewMeeting_Click));
        MailCommandRow.Children.Add(ComposeToolbar);

        HeaderSearch = new Border();
        var searchPanel = new DockPanel();
        SearchField = new ComboBox();
        DockPanel.SetDock(SearchField, Dock.Left);
        searchPanel.Children.Add(SearchField);
        var searchButton = NewButton(Search_Click);
        DockPanel.SetDock(searchButton, Dock.Right);
        searchPanel.Children.Add(searchButton);
        var clearSearchButton = NewButton(ClearSearch_Click);
        DockPanel.SetDock(clearSearchButton, Dock.Right);
        searchPanel.Children.Add(clearSearchButton);
        SearchScope = new ComboBox();
        SearchScope.SelectionChanged += SearchScope_Changed;
        DockPanel.SetDock(SearchScope, Dock.Right);
        searchPanel.Children.Add(SearchScope);
        SearchBox = new TextBox();
        SearchBox.KeyDown += Search_KeyDown;
        searchPanel.Children.Add(SearchBox);
        HeaderSearch.Child = searchPanel;
        Grid.SetColumn(HeaderSearch, 1);
        MailCommandRow.Children.Add(HeaderSearch);

        AccountToolbar = new ToolBar();
        AccountToolbar.Loaded += HeaderToolbar_Loaded;
        SyncButton = NewButton(Sync_Click);
        AccountToolbar.Items.Add(SyncButton);
        AccountToolbar.Items.Add(NewButton(MailAction_Click));
        ToolbarReply = NewButton(Response_Click);
        AccountToolbar.Items.Add(ToolbarReply);
        ToolbarReplyAll = NewButton(Response_Click);
        AccountToolbar.Items.Add(ToolbarReplyAll);
        ToolbarForward = NewButton(Response_Click);
        AccountToolbar.Items.Add(ToolbarForward);
        AccountToolbar.Items.Add(NewButton(Transfer_Click));
        AccountToolbar.Items.Add(NewButton(ShowSyncActivity_Click));
        Grid.SetColumn(AccountToolbar, 2);
        MailCommandRow.Children.Add(AccountToolbar);
        DockPanel.SetDock(MailCommandRow, Dock.Top);
        root.Children.Add(MailCommandRow);

        // Status bar
        var statusBar = new StackPanel { Orientation = Orientation.Horizontal };
        ReminderStatus = new TextBlock();
        statusBar.Children.Add(ReminderStatus);
        AutoSyncStatus = new TextBlock();
        statusBar.Children.Add(AutoSyncStatus);
        BusyBar = new ProgressBar();
        statusBar.Children.Add(BusyBar);
        FolderStatusText = new TextBlock();
        statusBar.Children.Add(FolderStatusText);
        StatusText = new TextBlock();
        statusBar.Children.Add(StatusText);
        DockPanel.SetDock(statusBar, Dock.Bottom);
        root.Children.Add(statusBar);

        // Import and sync activity panels
        ImportActivityContainer = new DockPanel();
        var closeImportActivity = NewButton(ClosePstActivity_Click);
        DockPanel.SetDock(closeImportActivity, Dock.Right);
        ImportActivityContainer.Children.Add(closeImportActivity);
        ImportActivityPanel = new Expander();
        ImportActivityPanel.Expanded += ImportActivity_Expanded;
        ImportActivityContainer.Children.Add(ImportActivityPanel);
        DockPanel.SetDock(ImportActivityContainer, Dock.Bottom);
        root.Children.Add(ImportActivityContainer);

        SyncPanel = new Expander();
        SyncActivity = new DataGrid();
        SyncPanel.Content = SyncActivity;
        DockPanel.SetDock(SyncPanel, Dock.Bottom);
        root.Children.Add(SyncPanel);

        // Module tabs
        ModuleTabs = new TabControl();
        ModuleTabs.LayoutUpdated += ModuleNavigation_LayoutUpdated;

        MailLayout = new Grid();
        NavigationColumn = new ColumnDefinition();
        MailLayout.ColumnDefinitions.Add(NavigationColumn);
        MailLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        MailLayout.ColumnDefinitions.Add(new ColumnDefinition());
        MailLayout.ColumnDefinitions.Add(new ColumnDefinition());

        // Navigation sidebar
        var navigationSidebar = new Border();
        navigationSidebar.SizeChanged += NavigationSidebar_SizeChanged;
        var navigationDock = new DockPanel();
        NavigationCollapse = NewButton(NavigationCollapse_Click);
        NavigationCollapseGlyph = new TextBlock();
        NavigationCollapse.Content = NavigationCollapseGlyph;
        DockPanel.SetDock(NavigationCollapse, Dock.Top);
        navigationDock.Children.Add(NavigationCollapse);

        NavigationContents = new DockPanel();
        FavoritesExpander = new Expander();
        var favoritesPanel = new StackPanel();
        DailyViews = new ListBox();
        DailyViews.SelectionChanged += DailyViews_Changed;
        DailyViews.PreviewMouseLeftButtonUp += DailyViews_Click;
        TodayCount = new TextBlock();
        DailyViews.Items.Add(new ListBoxItem { Content = TodayCount });
        AllInboxesCount = new TextBlock();
        DailyViews.Items.Add(new ListBoxItem { Content = AllInboxesCount });
        favoritesPanel.Children.Add(DailyViews);
        MailFilter = new ListBox();
        MailFilter.SelectionChanged += MailFilter_Changed;
        FavoriteAllCount = new TextBlock();
        MailFilter.Items.Add(new ListBoxItem { Content = FavoriteAllCount });
        FavoriteUnreadCount = new TextBlock();
        MailFilter.Items.Add(new ListBoxItem { Content = FavoriteUnreadCount });
        FavoriteFollowUpCount = new TextBlock();
        MailFilter.Items.Add(new ListBoxItem { Content = FavoriteFollowUpCount });
        FavoriteLargeCount = new TextBlock();
        MailFilter.Items.Add(new ListBoxItem { Content = FavoriteLargeCount });
        FavoriteSnoozedCount = new TextBlock();
        MailFilter.Items.Add(new ListBoxItem { Content = FavoriteSnoozedCount });
        favoritesPanel.Children.Add(MailFilter);
        FavoriteFolders = new StackPanel();
        favoritesPanel.Children.Add(FavoriteFolders);
        FavoritesExpander.Content = favoritesPanel;
        DockPanel.SetDock(FavoritesExpander, Dock.Top);
        NavigationContents.Children.Add(FavoritesExpander);

        FavoritesDivider = new Border();
        DockPanel.SetDock(FavoritesDivider, Dock.Top);
        NavigationContents.Children.Add(FavoritesDivider);
        AccountLabel = new TextBlock();
        DockPanel.SetDock(AccountLabel, Dock.Top);
        NavigationContents.Children.Add(AccountLabel);
        AccountStorageText = new TextBlock();
        DockPanel.SetDock(AccountStorageText, Dock.Top);
        NavigationContents.Children.Add(AccountStorageText);
        ServerMailHeading = new TextBlock();
        DockPanel.SetDock(ServerMailHeading, Dock.Top);
        NavigationContents.Children.Add(ServerMailHeading);

        NavigationScroll = new ScrollViewer();
        var accountsPanel = new StackPanel();
        OtherAccounts = new StackPanel();
        accountsPanel.Children.Add(OtherAccounts);
        LocalDataFiles = new StackPanel();
        accountsPanel.Children.Add(LocalDataFiles);
        FolderListParking = new ContentControl();
        FolderList = new ListBox();
        FolderList.PreviewMouseLeftButtonDown += Folder_NavigationClick;
        FolderList.SelectionChanged += Folder_SelectionChanged;
        FolderListParking.Content = FolderList;
        accountsPanel.Children.Add(FolderListParking);
        NavigationScroll.Content = accountsPanel;
        NavigationContents.Children.Add(NavigationScroll);
        navigationDock.Children.Add(NavigationContents);
        navigationSidebar.Child = navigationDock;
        MailLayout.Children.Add(navigationSidebar);

        NavigationSplitter = new GridSplitter();
        Grid.SetColumn(NavigationSplitter, 1);
        MailLayout.Children.Add(NavigationSplitter);

        // Message list pane
        MailListPane = new Border();
        MailListPane.SizeChanged += MailListPane_SizeChanged;
        var mailListDock = new DockPanel();

        DiskBar = new Border();
        DiskBarText = new TextBlock();
        DiskBar.Child = DiskBarText;
        DockPanel.SetDock(DiskBar, Dock.Top);
        mailListDock.Children.Add(DiskBar);

        OofBanner = new Border();
        var oofPanel = new DockPanel();
        OofTurnOff = NewButton(OofTurnOff_Click);
        DockPanel.SetDock(OofTurnOff, Dock.Right);
        oofPanel.Children.Add(OofTurnOff);
        OofBannerText = new TextBlock();
        OofBannerDetail = new Run();
        OofBannerText.Inlines.Add(OofBannerDetail);
        oofPanel.Children.Add(OofBannerText);
        OofBanner.Child = oofPanel;
        DockPanel.SetDock(OofBanner, Dock.Top);
        mailListDock.Children.Add(OofBanner);

        FolderHeader = new Grid();
        var folderHeaderPanel = new StackPanel { Orientation = Orientation.Horizontal };
        FolderTitle = new TextBlock();
        folderHeaderPanel.Children.Add(FolderTitle);
        CountText = new TextBlock();
        folderHeaderPanel.Children.Add(CountText);
        PrevPage = NewButton(Prev_Click);
        folderHeaderPanel.Children.Add(PrevPage);
        PageText = new TextBlock();
        folderHeaderPanel.Children.Add(PageText);
        NextPage = NewButton(Next_Click);
        folderHeaderPanel.Children.Add(NextPage);
        PageSizePicker = new ComboBox();
        PageSizePicker.SelectionChanged += PageSize_Changed;
        folderHeaderPanel.Children.Add(PageSizePicker);
        FolderHeader.Children.Add(folderHeaderPanel);
        DockPanel.SetDock(FolderHeader, Dock.Top);
        mailListDock.Children.Add(FolderHeader);

        ScheduledBar = new Border();
        var scheduledPanel = new DockPanel();
        var scheduledOpenOutbox = NewButton(ScheduledOpenOutbox_Click);
        DockPanel.SetDock(scheduledOpenOutbox, Dock.Right);
        scheduledPanel.Children.Add(scheduledOpenOutbox);
        ScheduledBarText = new TextBlock();
        scheduledPanel.Children.Add(ScheduledBarText);
        ScheduledBar.Child = scheduledPanel;
        DockPanel.SetDock(ScheduledBar, Dock.Top);
        mailListDock.Children.Add(ScheduledBar);

        var listHeader = new StackPanel { Orientation = Orientation.Horizontal };
        FocusTabs = new StackPanel { Orientation = Orientation.Horizontal };
        FocusedTab = NewRadio(FocusTab_Click);
        FocusTabs.Children.Add(FocusedTab);
        OtherTab = NewRadio(FocusTab_Click);
        FocusTabs.Children.Add(OtherTab);
        listHeader.Children.Add(FocusTabs);
        listHeader.Children.Add(NewButton(HeaderFilter_Click));
        listHeader.Children.Add(NewButton(HeaderFilter_Click));
        MailSort = new ComboBox();
        MailSort.SelectionChanged += MailSort_Changed;
        listHeader.Children.Add(MailSort);
        MailSortDirection = NewButton(SortDirection_Click);
        listHeader.Children.Add(MailSortDirection);
        DockPanel.SetDock(listHeader, Dock.Top);
        mailListDock.Children.Add(listHeader);

        MessageGrid = new ListBox();
        MessageGrid.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(MessageGrid_ScrollChanged));
        MessageGrid.SelectionChanged += Message_SelectionChanged;
        MessageGrid.MouseDoubleClick += OpenMessageWindow_Click;
        mailListDock.Children.Add(MessageGrid);
        MailListPane.Child = mailListDock;
        Grid.SetColumn(MailListPane, 2);
        MailLayout.Children.Add(MailListPane);

        // Reading pane
        ReadingPane = new Border();
        var readingGrid = new Grid();
        ReadingEmptyState = new TextBlock();
        readingGrid.Children.Add(ReadingEmptyState);
        ReadingContents = new Grid();
        var readingDock = new DockPanel();

        PreviewSubject = new TextBlock();
        DockPanel.SetDock(PreviewSubject, Dock.Top);
        readingDock.Children.Add(PreviewSubject);

        var senderRow = new DockPanel();
        SenderAvatar = new Border();
        SenderInitials = new TextBlock();
        SenderAvatar.Child = SenderInitials;
        DockPanel.SetDock(SenderAvatar, Dock.Left);
        senderRow.Children.Add(SenderAvatar);
        var responseButtons = new StackPanel { Orientation = Orientation.Horizontal };
        responseButtons.Children.Add(NewButton(Response_Click));
        responseButtons.Children.Add(NewButton(Response_Click));
        responseButtons.Children.Add(NewButton(Response_Click));
        ReadingMore = NewButton(ReadingMore_Click);
        ReadingMoreMenu = new ContextMenu();
        ReadingMoreMenu.Items.Add(NewItem(Response_Click));
        ReadingMoreMenu.Items.Add(NewItem(Response_Click));
        ReadingMoreMenu.Items.Add(NewItem(Response_Click));
        AllowImages = NewItem(new MenuItem(), PreviewOptions_Click);
        ReadingMoreMenu.Items.Add(AllowImages);
        AllowLinks = NewItem(new MenuItem(), PreviewOptions_Click);
        ReadingMoreMenu.Items.Add(AllowLinks);
        ReadingMoreMenu.Items.Add(NewItem(Print_Click));
        ReadingMoreMenu.Items.Add(NewItem(SaveMessageAs_Click));
        ReadingMoreMenu.Items.Add(NewItem(OpenInWindow_Click));
        ReadingMoreMenu.Items.Add(NewItem(SummariseAi_Click));
        ReadingMoreMenu.Items.Add(NewItem(ViewHeaders_Click));
        SaveAllAttachmentsItem = NewItem(new MenuItem(), SaveAllAttachments_Click);
        ReadingMoreMenu.Items.Add(SaveAllAttachmentsItem);
        ReadingMore.ContextMenu = ReadingMoreMenu;
        responseButtons.Children.Add(ReadingMore);
        DockPanel.SetDock(responseButtons, Dock.Right);
        senderRow.Children.Add(responseButtons);
        var senderDetails = new StackPanel();
        PreviewFrom = new TextBlock();
        senderDetails.Children.Add(PreviewFrom);
        PreviewTo = new TextBlock();
        senderDetails.Children.Add(PreviewTo);
        PreviewDate = new TextBlock();
        senderDetails.Children.Add(PreviewDate);
        senderRow.Children.Add(senderDetails);
        DockPanel.SetDock(senderRow, Dock.Top);
        readingDock.Children.Add(senderRow);

        SenderWarning = new TextBlock();
        DockPanel.SetDock(SenderWarning, Dock.Top);
        readingDock.Children.Add(SenderWarning);

        PicturesBar = NewButton(ShowPictures_Click);
        DockPanel.SetDock(PicturesBar, Dock.Top);
        readingDock.Children.Add(PicturesBar);

        ReceiptBar = new Border();
        var receiptPanel = new DockPanel();
        ReceiptActions = new StackPanel { Orientation = Orientation.Horizontal };
        ReceiptSendButton = NewButton(ReceiptSend_Click);
        ReceiptActions.Children.Add(ReceiptSendButton);
        ReceiptDeclineButton = NewButton(ReceiptDecline_Click);
        ReceiptActions.Children.Add(ReceiptDeclineButton);
        DockPanel.SetDock(ReceiptActions, Dock.Right);
        receiptPanel.Children.Add(ReceiptActions);
        ReceiptText = new TextBlock();
        receiptPanel.Children.Add(ReceiptText);
        ReceiptBar.Child = receiptPanel;
        DockPanel.SetDock(ReceiptBar, Dock.Top);
        readingDock.Children.Add(ReceiptBar);

        JoinMeetingButton = NewButton(JoinMeeting_Click);
        JoinMeetingLabel = new TextBlock();
        JoinMeetingButton.Content = JoinMeetingLabel;
        DockPanel.SetDock(JoinMeetingButton, Dock.Top);
        readingDock.Children.Add(JoinMeetingButton);

        AttachmentPanel = new Border();
        AttachmentList = new ListBox();
        AttachmentList.MouseDoubleClick += AttachmentCard_DoubleClick;
        AttachmentList.PreviewMouseRightButtonUp += AttachmentCard_RightClick;
        AttachmentPanel.Child = AttachmentList;
        DockPanel.SetDock(AttachmentPanel, Dock.Top);
        readingDock.Children.Add(AttachmentPanel);

        PreviewBody = new HtmlPreview();
        readingDock.Children.Add(PreviewBody);
        ReadingContents.Children.Add(readingDock);
        readingGrid.Children.Add(ReadingContents);
        ReadingPane.Child = readingGrid;
        Grid.SetColumn(ReadingPane, 3);
        MailLayout.Children.Add(ReadingPane);

        PstHost = new ContentControl();
        Grid.SetColumn(PstHost, 2);
        Grid.SetColumnSpan(PstHost, 2);
        MailLayout.Children.Add(PstHost);
        OutboxHost = new ContentControl();
        Grid.SetColumn(OutboxHost, 2);
        Grid.SetColumnSpan(OutboxHost, 2);
        MailLayout.Children.Add(OutboxHost);
        InlineComposeHost = new ContentControl();
        Grid.SetColumn(InlineComposeHost, 3);
        MailLayout.Children.Add(InlineComposeHost);

        ModuleTabs.Items.Add(new TabItem { Content = MailLayout });
        CalendarView = new GroupwareView();
        ModuleTabs.Items.Add(new TabItem { Content = CalendarView });
        TasksView = new OrganizerView();
        ModuleTabs.Items.Add(new TabItem { Content = TasksView });
        ServerTasksView = new GroupwareView();
        ModuleTabs.Items.Add(new TabItem { Content = ServerTasksView });
        NotesView = new OrganizerView();
        ModuleTabs.Items.Add(new TabItem { Content = NotesView });
        PeopleView = new GroupwareView();
        ModuleTabs.Items.Add(new TabItem { Content = PeopleView });
        PaymentsModule = new PaymentsView();
        ModuleTabs.Items.Add(new TabItem { Content = PaymentsModule });

        NavigationLabels = new ToggleButton();
        NavigationLabels.Click += NavigationLabels_Click;
        DockPanel.SetDock(NavigationLabels, Dock.Left);
        root.Children.Add(NavigationLabels);

        root.Children.Add(ModuleTabs);
    }
}
