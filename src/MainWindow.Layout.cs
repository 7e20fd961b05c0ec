/*
 * Builds the main window entirely in code. InitializeComponent creates each control, keeps the
 * ones other methods use in the internal fields, and attaches handler methods to their events.
 * Small helpers attach a click handler or set a caption, Tag and tooltip, then return the same
 * control, so each control can be made, labelled and added in one expression. Several controls
 * share one handler and differ only in their Tag strings, so a Tag changed here must still match
 * what that handler expects. The root DockPanel docks bars at the top and bottom around a
 * TabControl of modules.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DesktopMail.Core;

namespace DesktopMail;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each field is assigned once, in InitializeComponent, and stays null before that runs.
    /// </summary>
    internal Grid MainTitleBar;
    internal Grid BrandHeader;
    /// <summary>
    /// Both columns keep the default star width, so the left and right header menus split the
    /// header width evenly.
    /// </summary>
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
    /// <summary>
    /// Left at the default star width; the GridSplitter in the Auto column beside it is what lets
    /// the user resize it.
    /// </summary>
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
    /// <summary>
    /// Docked left and added to the root just before ModuleTabs; ModuleTabs, as the DockPanel's
    /// last child, fills whatever space is left.
    /// </summary>
    internal ToggleButton NavigationLabels;

    /// <summary>
    /// Creates a blank button with the handler attached; callers give it a caption through Caption.
    /// </summary>
    private static Button NewButton(RoutedEventHandler click)
    {
        var button = new Button();
        button.Click += click;
        return button;
    }

    private static MenuItem NewItem(RoutedEventHandler click)
    {
        var item = new MenuItem();
        item.Click += click;
        return item;
    }

    /// <summary>
    /// Attaches the handler to an item the caller has already built, for items that need
    /// initializer settings such as IsCheckable. It returns the same instance so that item can be
    /// stored in a field.
    /// </summary>
    private static MenuItem NewItem(MenuItem item, RoutedEventHandler click)
    {
        item.Click += click;
        return item;
    }

    /// <summary>
    /// Gives a menu item its caption, and the Tag that a handler shared by several items reads.
    /// </summary>
    private static MenuItem Header(MenuItem item, string header, object? tag = null)
    {
        item.Header = header;
        // A call without a tag writes null here, so Header(item, "Refresh") clears any Tag the
        // item already had.
        item.Tag = tag;
        return item;
    }

    /// <summary>
    /// Gives a button, radio or list item its caption, the Tag that its handler reads, and a
    /// tooltip where the caption is a symbol.
    /// </summary>
    private static T Caption<T>(T control, object content, object? tag = null, string? toolTip = null) where T : ContentControl
    {
        control.Content = content;
        control.Tag = tag;
        // A null tooltip clears any existing tooltip, so symbol-free captions end up with none.
        control.ToolTip = toolTip;
        return control;
    }

    /// <summary>A menu whose items its Opened handler fills; one placeholder makes it open.</summary>
    private static MenuItem Submenu(MenuItem menu, string header)
    {
        menu.Header = header;
        // Disabled so clicking it does nothing. On SendReceiveMenu, InitializeComponent later adds
        // the sync items below it, so there it is not the only item.
        menu.Items.Add(new MenuItem { Header = "…", IsEnabled = false });
        return menu;
    }

    /// <summary>A caption with the count that the code writes beside it.</summary>
    private static DockPanel Counted(string caption, TextBlock count)
    {
        var row = new DockPanel();
        // The count is added before the caption because a DockPanel lays out its children in
        // order. The caption, as the last child, fills the rest of the row, which keeps the count
        // at the right edge with an 8-unit gap.
        count.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(count, Dock.Right);
        row.Children.Add(count);
        row.Children.Add(new TextBlock { Text = caption });
        return row;
    }

    /// <summary>
    /// Radios without a GroupName form one group per parent panel. The five folder shortcuts are
    /// therefore one group, and FocusedTab and OtherTab are another.
    /// </summary>
    private static RadioButton NewRadio(RoutedEventHandler click)
    {
        var radio = new RadioButton();
        radio.Click += click;
        return radio;
    }

    /// <summary>
    /// SelectedIndex is set before SelectionChanged is attached, as with PageSizePicker's default
    /// of 50, so these defaults raise no handler. In MailLayout, column 0 is navigation, column 1
    /// is the splitter, column 2 is the list and column 3 is the reading pane. PstHost and
    /// OutboxHost span columns 2–3, while InlineComposeHost covers only column 3. Calling this
    /// method twice would build a new tree, overwrite every field and attach Loaded again.
    /// </summary>
    public void InitializeComponent()
    {
        Loaded += Window_Loaded;
        // A window loaded from XAML gets its name scope from the loader; this one is built in
        // code, so ConfigureOutlook's RegisterName needs one set here.
        System.Windows.NameScope.SetNameScope(this, new System.Windows.NameScope());
        Title = AppIdentity.DisplayName;
        Width = 1280;
        Height = 820;
        MinWidth = 980;
        MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var root = new DockPanel();
        Content = root;

        // Title bar with caption buttons
        MainTitleBar = new Grid();
        // Title, an empty column, the search box that ConfigureOutlook moves into column 2, and
        // the caption buttons.
        MainTitleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        MainTitleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        MainTitleBar.ColumnDefinitions.Add(new ColumnDefinition());
        MainTitleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        title.SetBinding(TextBlock.TextProperty, new Binding(nameof(Title)) { Source = this });
        MainTitleBar.Children.Add(title);
        var captionButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        captionButtons.Children.Add(Caption(NewButton(CaptionMinimize_Click), "—", toolTip: "Minimize"));
        captionButtons.Children.Add(Caption(NewButton(CaptionMaximize_Click), "☐", toolTip: "Maximize"));
        captionButtons.Children.Add(Caption(NewButton(CaptionClose_Click), "✕", toolTip: "Close"));
        Grid.SetColumn(captionButtons, 3);
        MainTitleBar.Children.Add(captionButtons);
        DockPanel.SetDock(MainTitleBar, Dock.Top);
        root.Children.Add(MainTitleBar);

        // Header with folder shortcuts and menus
        BrandHeader = new Grid();
        ToolbarNavigationColumn = new ColumnDefinition();
        ToolbarSearchColumn = new ColumnDefinition();
        BrandHeader.ColumnDefinitions.Add(ToolbarNavigationColumn);
        BrandHeader.ColumnDefinitions.Add(ToolbarSearchColumn);
        // The menus take the first row; the folder shortcuts and the connection label the second.
        BrandHeader.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        BrandHeader.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        FolderShortcuts = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (tag, caption) in new[] { ("Inbox", "Inbox"), ("Drafts", "Drafts"), ("Sent", "Sent"), ("Trash", "Deleted"), ("Archive", "Archive") })
            FolderShortcuts.Children.Add(Caption(NewRadio(FolderShortcut_Click), caption, tag));
        Grid.SetRow(FolderShortcuts, 1);
        BrandHeader.Children.Add(FolderShortcuts);

        HeaderLeftMenu = new Menu();
        // The items stand under the menus that the program's texts name: Send / Receive, View,
        // Options (with Maintenance) on the left; File and Help on the right.
        var view = new MenuItem { Header = "View" };
        RefreshViewButton = Header(NewItem(new MenuItem(), RefreshView_Click), "Refresh");
        view.Items.Add(RefreshViewButton);
        SendReceiveMenu = Submenu(new MenuItem(), "Send / Receive");
        SendReceiveMenu.SubmenuOpened += SendReceiveMenu_Opened;
        HeaderLeftMenu.Items.Add(SendReceiveMenu);
        view.Items.Add(Header(NewItem(ConditionalFormatting_Click), "Conditional Formatting…"));
        ConversationToggle = Header(NewItem(new MenuItem { IsCheckable = true }, ConversationToggle_Click), "Show as Conversations");
        view.Items.Add(ConversationToggle);
        FocusedInboxToggle = Header(NewItem(new MenuItem { IsCheckable = true }, FocusedInboxToggle_Click), "Focused Inbox");
        view.Items.Add(FocusedInboxToggle);
        FromAddressToggle = Header(NewItem(new MenuItem { IsCheckable = true }, AddressGrouping_Click), "Group by Sender");
        view.Items.Add(FromAddressToggle);
        ToAddressToggle = Header(NewItem(new MenuItem { IsCheckable = true }, AddressGrouping_Click), "Group by Recipient");
        view.Items.Add(ToAddressToggle);
        FromDomainToggle = Header(NewItem(new MenuItem { IsCheckable = true }, AddressGrouping_Click), "Group by Sender Domain");
        view.Items.Add(FromDomainToggle);
        ToDomainToggle = Header(NewItem(new MenuItem { IsCheckable = true }, AddressGrouping_Click), "Group by Recipient Domain");
        view.Items.Add(ToDomainToggle);
        GroupAscending = Header(NewItem(new MenuItem(), GroupOrder_Click), "Groups Ascending", "Ascending");
        view.Items.Add(GroupAscending);
        GroupDescending = Header(NewItem(new MenuItem(), GroupOrder_Click), "Groups Descending", "Descending");
        view.Items.Add(GroupDescending);
        view.Items.Add(Header(NewItem(CollapseConversations_Click), "Collapse All Groups"));
        view.Items.Add(Header(NewItem(ExpandConversations_Click), "Expand All Groups"));
        view.Items.Add(Header(NewItem(ReadingPane_Click), "Reading Pane"));
        HeaderLeftMenu.Items.Add(view);
        var options = new MenuItem { Header = "Options" };
        options.Items.Add(Header(NewItem(FullSearch_Click), "Search All Mail…"));
        options.Items.Add(Header(NewItem(Rules_Click), "Rules & filters…"));
        options.Items.Add(Header(NewItem(BlockSender_Click), "Block Sender…", "Sender"));
        options.Items.Add(Header(NewItem(SenderCleanup_Click), "Clean up Mail…"));
        options.Items.Add(Header(NewItem(SuggestedContacts_Click), "Suggested Contacts…"));
        UndoSendMenu = Submenu(new MenuItem(), "Undo send");
        UndoSendMenu.SubmenuOpened += UndoSendMenu_Opened;
        options.Items.Add(UndoSendMenu);
        ReadReceiptMenu = Submenu(new MenuItem(), "Read Receipts");
        ReadReceiptMenu.SubmenuOpened += ReadReceiptMenu_Opened;
        options.Items.Add(ReadReceiptMenu);
        options.Items.Add(Header(NewItem(AiSettings_Click), "AI assistant…"));
        AutomaticRepliesMenu = Header(NewItem(new MenuItem(), AutomaticReplies_Click), "Automatic Replies…");
        options.Items.Add(AutomaticRepliesMenu);
        TextSizeMenu = new MenuItem { Header = "Text size" };
        TextSizeMenu.SubmenuOpened += TextSize_SubmenuOpened;
        foreach (var choice in DisplayScale.Choices)
            TextSizeMenu.Items.Add(Header(NewItem(TextSize_Click), choice.Label, choice.Scale.ToString(CultureInfo.InvariantCulture)));
        options.Items.Add(TextSizeMenu);
        NewMailAlertsMenu = new MenuItem { Header = "When new mail arrives" };
        NewMailAlertsMenu.SubmenuOpened += NewMailAlerts_SubmenuOpened;
        foreach (var (tag, caption) in new[] { ("sound", "Alert with Sound"), ("silent", "Alert without Sound"), ("off", "No Alert"), ("flash", "Flash the Taskbar Button") })
            NewMailAlertsMenu.Items.Add(Header(NewItem(NewMailAlertOption_Click), caption, tag));
        NewMailAlertsMenu.Items.Add(Header(NewItem(TestNewMailAlert_Click), "Test Alert"));
        options.Items.Add(NewMailAlertsMenu);
        UpdateRemindersMenu = Header(NewItem(new MenuItem { IsCheckable = true }, UpdateReminders_Click), "Remind me about updates");
        options.Items.Add(UpdateRemindersMenu);
        options.Items.Add(Header(NewItem(ShowPstActivity_Click), "PST import activity"));
        options.Items.Add(Header(NewItem(ImportEml_Click), "Import .eml Files…"));
        AttachPstAction = Header(NewItem(new MenuItem(), OpenPst_Click), "Attach PST file…");
        options.Items.Add(AttachPstAction);
        AttachPstAsEmlAction = Header(NewItem(new MenuItem(), ImportPstLocal_Click), "Attach PST file as EML…");
        options.Items.Add(AttachPstAsEmlAction);
        options.Items.Add(Header(NewItem(ExportEml_Click), "Save Original Email (.eml)…"));
        options.Items.Add(Header(NewItem(Backup_Click), "Back Up Data…"));
        options.Items.Add(Header(NewItem(Restore_Click), "Restore Backup…"));
        options.Items.Add(Header(NewItem(OpenArchive_Click), "Open Mail Archive Folder"));
        var maintenance = new MenuItem { Header = "Maintenance" };
        RepairButton = Header(NewItem(new MenuItem(), Repair_Click), "Repair Index");
        maintenance.Items.Add(RepairButton);
        maintenance.Items.Add(Header(NewItem(ReindexLocalMail_Click), "Rebuild a Local Mail search index"));
        options.Items.Add(maintenance);
        HeaderLeftMenu.Items.Add(options);
        BrandHeader.Children.Add(HeaderLeftMenu);

        HeaderRightMenu = new Menu { HorizontalAlignment = HorizontalAlignment.Right };
        HeaderRightMenu.Items.Add(Header(NewItem(Accounts_Click), "Accounts"));
        KerioMenu = Header(NewItem(new MenuItem(), KerioConnect_Click), "Kerio Connect");
        HeaderRightMenu.Items.Add(KerioMenu);
        var help = new MenuItem { Header = "Help" };
        help.Items.Add(Header(NewItem(UserGuide_Click), "User Guide"));
        help.Items.Add(Header(NewItem(Microsoft365SetupGuide_Click), "Microsoft 365 setup guide"));
        help.Items.Add(Header(NewItem(WelcomeTour_Click), "Welcome Tour"));
        help.Items.Add(Header(NewItem(Registration_Click), "Registration…"));
        help.Items.Add(Header(NewItem(VersionUpdates_Click), "Version and updates…"));
        help.Items.Add(Header(NewItem(KeyboardHelp_Click), "Keyboard Shortcuts"));
        help.Items.Add(Header(NewItem(ReportBug_Click), "Report a Problem…"));
        help.Items.Add(Header(NewItem(VerifyCloudSync_Click), "Verify Gmail/Proton Sync…"));
        help.Items.Add(Header(NewItem(CloudDirections_Click), "Gmail and Proton Mail Directions"));
        help.Items.Add(Header(NewItem(About_Click), "About"));
        help.Items.Add(Header(NewItem(AccountInformation_Click), "Account Information"));
        HeaderRightMenu.Items.Add(help);
        // Signatures are edited in the account manager.
        HeaderRightMenu.Items.Add(Header(NewItem(Accounts_Click), "Signatures"));
        // ConfigureOutlook puts Accounts and Signatures at the top of this File menu.
        var file = new MenuItem { Header = "File" };
        file.Items.Add(Header(NewItem(AddSharedMailbox_Click), "Work for Other People…"));
        SettingsButton = Header(NewItem(new MenuItem(), Settings_Click), "Account Settings…");
        file.Items.Add(SettingsButton);
        file.Items.Add(Header(NewItem(OpenSyncLog_Click), "Settings and synchronization logs"));
        HeaderRightMenu.Items.Add(file);
        // The sync items stay below the account items that SendReceiveMenu_Opened lists.
        SyncSelectedButton = Header(NewItem(new MenuItem(), SyncSelected_Click), "Sync selected folder");
        SendReceiveMenu.Items.Add(SyncSelectedButton);
        SendReceiveMenu.Items.Add(Header(NewItem(SyncModules_Click), "Sync Mail, Calendar and People"));
        SendReceiveMenu.Items.Add(Header(NewItem(ChooseSyncFolders_Click), "Choose sync folders…"));
        AutoSyncToggle = Header(NewItem(new MenuItem(), AutoSyncToggle_Click), "Automatic Sync");
        SendReceiveMenu.Items.Add(AutoSyncToggle);
        StopButton = Header(NewItem(new MenuItem(), Stop_Click), "Stop sync");
        SendReceiveMenu.Items.Add(StopButton);
        SendReceiveMenu.Items.Add(Header(NewItem(ShowSyncActivity_Click), "Sync Activity"));
        FolderRefreshButton = Header(NewItem(new MenuItem(), RefreshFolderList_Click), "Refresh folders");
        SendReceiveMenu.Items.Add(FolderRefreshButton);
        Grid.SetColumn(HeaderRightMenu, 1);
        BrandHeader.Children.Add(HeaderRightMenu);

        ConnectionLabel = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 10, 0) };
        Grid.SetColumn(ConnectionLabel, 1);
        Grid.SetRow(ConnectionLabel, 1);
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
        NewMailButton = Caption(NewButton(Compose_Click), "New Email");
        ComposeToolbar.Items.Add(NewMailButton);
        ComposeToolbar.Items.Add(Caption(NewButton(NewMeeting_Click), "New Meeting"));
        MailCommandRow.Children.Add(ComposeToolbar);

        HeaderSearch = new Border();
        var searchPanel = new DockPanel();
        SearchField = new ComboBox { ToolTip = "Search in" };
        foreach (var (tag, caption) in new[] { ("All", "All fields"), ("Subject", "Subject"), ("From", "From"), ("To", "To"), ("Body", "Body") })
            SearchField.Items.Add(Caption(new ComboBoxItem(), caption, tag));
        SearchField.SelectedIndex = 0;
        DockPanel.SetDock(SearchField, Dock.Left);
        searchPanel.Children.Add(SearchField);
        var searchButton = Caption(NewButton(Search_Click), "Search");
        DockPanel.SetDock(searchButton, Dock.Right);
        searchPanel.Children.Add(searchButton);
        var clearSearchButton = Caption(NewButton(ClearSearch_Click), "✕", toolTip: "Clear search");
        DockPanel.SetDock(clearSearchButton, Dock.Right);
        searchPanel.Children.Add(clearSearchButton);
        SearchScope = new ComboBox { Items = { "This folder", "All folders" }, SelectedIndex = 0 };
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
        SyncButton = Caption(NewButton(Sync_Click), "Send / Receive");
        AccountToolbar.Items.Add(SyncButton);
        AccountToolbar.Items.Add(Caption(NewButton(MailAction_Click), "Delete", "Delete"));
        ToolbarReply = Caption(NewButton(Response_Click), "Reply", "Reply");
        AccountToolbar.Items.Add(ToolbarReply);
        ToolbarReplyAll = Caption(NewButton(Response_Click), "Reply All", "ReplyAll");
        AccountToolbar.Items.Add(ToolbarReplyAll);
        ToolbarForward = Caption(NewButton(Response_Click), "Forward", "Forward");
        AccountToolbar.Items.Add(ToolbarForward);
        AccountToolbar.Items.Add(Caption(NewButton(Transfer_Click), "Move…", "Move"));
        AccountToolbar.Items.Add(Caption(NewButton(ShowSyncActivity_Click), "Sync Activity"));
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
        BusyBar = new ProgressBar { IsIndeterminate = true, Width = 120, Visibility = Visibility.Collapsed };
        statusBar.Children.Add(BusyBar);
        FolderStatusText = new TextBlock();
        statusBar.Children.Add(FolderStatusText);
        StatusText = new TextBlock();
        statusBar.Children.Add(StatusText);
        DockPanel.SetDock(statusBar, Dock.Bottom);
        root.Children.Add(statusBar);

        // Import and sync activity panels
        ImportActivityContainer = new DockPanel();
        var closeImportActivity = Caption(NewButton(ClosePstActivity_Click), "✕", toolTip: "Close import activity");
        DockPanel.SetDock(closeImportActivity, Dock.Right);
        ImportActivityContainer.Children.Add(closeImportActivity);
        ImportActivityPanel = new Expander { Header = "Import activity" };
        ImportActivityPanel.Expanded += ImportActivity_Expanded;
        ImportActivityContainer.Children.Add(ImportActivityPanel);
        DockPanel.SetDock(ImportActivityContainer, Dock.Bottom);
        root.Children.Add(ImportActivityContainer);

        SyncPanel = new Expander { Header = "Sync activity" };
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
        NavigationCollapseGlyph = new TextBlock { Text = "\uE76C", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets") };
        NavigationCollapse.Content = NavigationCollapseGlyph;
        NavigationCollapse.ToolTip = "Collapse or expand the folder pane";
        DockPanel.SetDock(NavigationCollapse, Dock.Top);
        navigationDock.Children.Add(NavigationCollapse);

        NavigationContents = new DockPanel();
        FavoritesExpander = new Expander { Header = "Favorites", IsExpanded = true };
        var favoritesPanel = new StackPanel();
        DailyViews = new ListBox();
        DailyViews.SelectionChanged += DailyViews_Changed;
        DailyViews.PreviewMouseLeftButtonUp += DailyViews_Click;
        TodayCount = new TextBlock();
        DailyViews.Items.Add(new ListBoxItem { Content = Counted("Today", TodayCount), Tag = "Today" });
        AllInboxesCount = new TextBlock();
        DailyViews.Items.Add(new ListBoxItem { Content = Counted("All Inboxes", AllInboxesCount), Tag = "AllInboxes" });
        favoritesPanel.Children.Add(DailyViews);
        MailFilter = new ListBox();
        MailFilter.SelectionChanged += MailFilter_Changed;
        FavoriteAllCount = new TextBlock();
        MailFilter.Items.Add(new ListBoxItem { Content = Counted("All mail", FavoriteAllCount), Tag = "All" });
        FavoriteUnreadCount = new TextBlock();
        MailFilter.Items.Add(new ListBoxItem { Content = Counted("Unread", FavoriteUnreadCount), Tag = "Unread" });
        FavoriteFollowUpCount = new TextBlock();
        MailFilter.Items.Add(new ListBoxItem { Content = Counted("Follow up", FavoriteFollowUpCount), Tag = "FollowUp" });
        FavoriteLargeCount = new TextBlock();
        MailFilter.Items.Add(new ListBoxItem { Content = Counted("Large mail", FavoriteLargeCount), Tag = "Large" });
        FavoriteSnoozedCount = new TextBlock();
        MailFilter.Items.Add(new ListBoxItem { Content = Counted("Snoozed", FavoriteSnoozedCount), Tag = "Snoozed" });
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

        OofBanner = new Border { Visibility = Visibility.Collapsed };
        var oofPanel = new DockPanel();
        OofTurnOff = Caption(NewButton(OofTurnOff_Click), "Turn off");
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
        PrevPage = Caption(NewButton(Prev_Click), "‹", toolTip: "Previous page");
        folderHeaderPanel.Children.Add(PrevPage);
        PageText = new TextBlock();
        folderHeaderPanel.Children.Add(PageText);
        NextPage = Caption(NewButton(Next_Click), "›", toolTip: "Next page");
        folderHeaderPanel.Children.Add(NextPage);
        PageSizePicker = new ComboBox { ToolTip = "Messages per page" };
        foreach (var size in new[] { "25", "50", "100", "250" })
            PageSizePicker.Items.Add(Caption(new ComboBoxItem(), size, size));
        PageSizePicker.SelectedIndex = 1;
        PageSizePicker.SelectionChanged += PageSize_Changed;
        folderHeaderPanel.Children.Add(PageSizePicker);
        FolderHeader.Children.Add(folderHeaderPanel);
        DockPanel.SetDock(FolderHeader, Dock.Top);
        mailListDock.Children.Add(FolderHeader);

        ScheduledBar = new Border { Visibility = Visibility.Collapsed };
        var scheduledPanel = new DockPanel();
        var scheduledOpenOutbox = Caption(NewButton(ScheduledOpenOutbox_Click), "Open Outbox");
        DockPanel.SetDock(scheduledOpenOutbox, Dock.Right);
        scheduledPanel.Children.Add(scheduledOpenOutbox);
        ScheduledBarText = new TextBlock();
        scheduledPanel.Children.Add(ScheduledBarText);
        ScheduledBar.Child = scheduledPanel;
        DockPanel.SetDock(ScheduledBar, Dock.Top);
        mailListDock.Children.Add(ScheduledBar);

        var listHeader = new StackPanel { Orientation = Orientation.Horizontal };
        FocusTabs = new StackPanel { Orientation = Orientation.Horizontal };
        FocusedTab = Caption(NewRadio(FocusTab_Click), "Focused", "Focused");
        FocusTabs.Children.Add(FocusedTab);
        OtherTab = Caption(NewRadio(FocusTab_Click), "Other", "Other");
        FocusTabs.Children.Add(OtherTab);
        listHeader.Children.Add(FocusTabs);
        listHeader.Children.Add(Caption(NewButton(HeaderFilter_Click), "All", "0"));
        listHeader.Children.Add(Caption(NewButton(HeaderFilter_Click), "Unread", "1"));
        MailSort = new ComboBox { ToolTip = "Sort by" };
        foreach (var (tag, caption) in new[] { ("Date", "Date"), ("Received", "Received"), ("From", "From"), ("To", "To"), ("Subject", "Subject"), ("Size", "Size") })
            MailSort.Items.Add(Caption(new ComboBoxItem(), caption, tag));
        MailSort.SelectedIndex = 0;
        MailSort.SelectionChanged += MailSort_Changed;
        listHeader.Children.Add(MailSort);
        MailSortDirection = Caption(NewButton(SortDirection_Click), "↓", toolTip: "Descending (newest / largest first, Z–A). Click for ascending.");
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
        ReadingEmptyState = new TextBlock { Text = "Select a message to read it." };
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
        responseButtons.Children.Add(Caption(NewButton(Response_Click), "Reply", "Reply"));
        responseButtons.Children.Add(Caption(NewButton(Response_Click), "Reply All", "ReplyAll"));
        responseButtons.Children.Add(Caption(NewButton(Response_Click), "Forward", "Forward"));
        ReadingMore = Caption(NewButton(ReadingMore_Click), "•••", toolTip: "More actions");
        ReadingMoreMenu = new ContextMenu();
        ReadingMoreMenu.Items.Add(Header(NewItem(Response_Click), "Reply", "Reply"));
        ReadingMoreMenu.Items.Add(Header(NewItem(Response_Click), "Reply All", "ReplyAll"));
        ReadingMoreMenu.Items.Add(Header(NewItem(Response_Click), "Forward", "Forward"));
        AllowImages = Header(NewItem(new MenuItem { IsCheckable = true }, PreviewOptions_Click), "Show Pictures");
        ReadingMoreMenu.Items.Add(AllowImages);
        AllowLinks = Header(NewItem(new MenuItem { IsCheckable = true }, PreviewOptions_Click), "Allow Links");
        ReadingMoreMenu.Items.Add(AllowLinks);
        ReadingMoreMenu.Items.Add(Header(NewItem(Print_Click), "Print / PDF…"));
        ReadingMoreMenu.Items.Add(Header(NewItem(SaveMessageAs_Click), "Save As…"));
        ReadingMoreMenu.Items.Add(Header(NewItem(OpenInWindow_Click), "Open in New Window"));
        ReadingMoreMenu.Items.Add(Header(NewItem(SummariseAi_Click), "Summarise with AI…"));
        ReadingMoreMenu.Items.Add(Header(NewItem(ViewHeaders_Click), "View Message Headers…"));
        SaveAllAttachmentsItem = Header(NewItem(new MenuItem(), SaveAllAttachments_Click), "Save All Attachments…");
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

        // The bars stay hidden until a message that needs them is shown.
        PicturesBar = Caption(NewButton(ShowPictures_Click), "Pictures in this message are blocked. Show pictures.");
        PicturesBar.Visibility = Visibility.Collapsed;
        DockPanel.SetDock(PicturesBar, Dock.Top);
        readingDock.Children.Add(PicturesBar);

        ReceiptBar = new Border { Visibility = Visibility.Collapsed };
        var receiptPanel = new DockPanel();
        ReceiptActions = new StackPanel { Orientation = Orientation.Horizontal };
        ReceiptSendButton = Caption(NewButton(ReceiptSend_Click), "Send Receipt");
        ReceiptActions.Children.Add(ReceiptSendButton);
        ReceiptDeclineButton = Caption(NewButton(ReceiptDecline_Click), "Don't Send");
        ReceiptActions.Children.Add(ReceiptDeclineButton);
        DockPanel.SetDock(ReceiptActions, Dock.Right);
        receiptPanel.Children.Add(ReceiptActions);
        ReceiptText = new TextBlock();
        receiptPanel.Children.Add(ReceiptText);
        ReceiptBar.Child = receiptPanel;
        DockPanel.SetDock(ReceiptBar, Dock.Top);
        readingDock.Children.Add(ReceiptBar);

        JoinMeetingButton = NewButton(JoinMeeting_Click);
        JoinMeetingButton.Visibility = Visibility.Collapsed;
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

        PstHost = new ContentControl { Visibility = Visibility.Collapsed };
        Grid.SetColumn(PstHost, 2);
        Grid.SetColumnSpan(PstHost, 2);
        MailLayout.Children.Add(PstHost);
        OutboxHost = new ContentControl { Visibility = Visibility.Collapsed };
        Grid.SetColumn(OutboxHost, 2);
        Grid.SetColumnSpan(OutboxHost, 2);
        MailLayout.Children.Add(OutboxHost);
        InlineComposeHost = new ContentControl { Visibility = Visibility.Collapsed };
        Grid.SetColumn(InlineComposeHost, 3);
        MailLayout.Children.Add(InlineComposeHost);

        // The module tabs stand in the order of the Ctrl+digit keys, the navigation labels and
        // PaymentsTab/TodayTab: Mail, Calendar, Tasks, Notes, People, Payments, Today. The server
        // tasks view has no tab of its own: the Tasks module hosts it. Today has no content of its
        // own: selecting it shows the Today view over the mail list.
        ModuleTabs.Items.Add(new TabItem { Content = MailLayout });
        CalendarView = new GroupwareView();
        ModuleTabs.Items.Add(new TabItem { Content = CalendarView });
        TasksView = new OrganizerView();
        ModuleTabs.Items.Add(new TabItem { Content = TasksView });
        ServerTasksView = new GroupwareView();
        TasksView.HostServerTasks(ServerTasksView);
        NotesView = new OrganizerView();
        ModuleTabs.Items.Add(new TabItem { Content = NotesView });
        PeopleView = new GroupwareView();
        ModuleTabs.Items.Add(new TabItem { Content = PeopleView });
        PaymentsModule = new PaymentsView();
        ModuleTabs.Items.Add(new TabItem { Content = PaymentsModule });
        ModuleTabs.Items.Add(new TabItem());

        NavigationLabels = new ToggleButton();
        NavigationLabels.Click += NavigationLabels_Click;
        DockPanel.SetDock(NavigationLabels, Dock.Left);
        root.Children.Add(NavigationLabels);

        root.Children.Add(ModuleTabs);
    }
}
