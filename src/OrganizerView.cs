/*
 * A WPF control that shows either tasks or notes, merging items from a local OrganizerStore with
 * items from an optional IServerTaskSource, and offers a ribbon, a navigation folder, search,
 * quick-add, a grouped grid or a card list, and a reading pane for tasks. Configure chooses the
 * store and the kind. ApplyViewLayout and Reload then rebuild the list, and Reload in turn
 * refreshes the folder badge, the reading pane and the command states. Edits pass through Edit,
 * Change and Save, which write to the local store or hand the item to SaveOnServerAsync. That
 * method keeps the newest version in pendingSaves and starts at most one queued WorkAsync per item
 * id. WorkAsync and DeleteWorkAsync take turns through serverGate and drop their pending entries
 * once the server answers, so the list shows unconfirmed changes meanwhile. UseServerTasks
 * attaches or detaches the server source and starts a background sync.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DesktopMail.Core;

namespace DesktopMail;

/// <summary>
/// Tasks and notes as their own views, like Mail, Calendar and People:
/// a ribbon with New, Open, Delete, Mark Complete, follow-up dates and a
/// Change View list like Outlook's, with a navigation folder pane on the
/// left and the list beside it. Items on this computer are listed together
/// with the connected server's tasks or notes.
/// </summary>
public sealed class OrganizerView : UserControl
{
    /// <summary>
    /// The shared brushes are built through B, which freezes them so one static instance can be
    /// used by every element and from any thread.
    /// </summary>
    internal static readonly SolidColorBrush Accent = B("#0F6CBD");
    internal static readonly SolidColorBrush Ink = B("#1B1B1B");
    internal static readonly SolidColorBrush Muted = B("#616161");
    internal static readonly SolidColorBrush LineBrush = B("#E1E1E1");
    internal static readonly SolidColorBrush Overdue = B("#C4314B");
    internal static readonly SolidColorBrush Pane = B("#F3F3F3");
    internal static readonly SolidColorBrush Selected = B("#CDE6F7");
    internal static readonly SolidColorBrush NoteFill = B("#FFF4B3");
    internal static readonly SolidColorBrush NoteEdge = B("#D9C15B");
    static readonly FontFamily Icons = new("Segoe MDL2 Assets");
    /// <summary>
    /// These names must match the strings in Reload's view switch. "Active" has no case of its own
    /// and falls to the default branch, which lists tasks that are not completed.
    /// </summary>
    internal static readonly string[] TaskViews = ["Active", "Simple List", "Today", "Next 7 Days", "Overdue", "Completed"];
    /// <summary>
    /// Parses a hex color string with BrushConverter. The cast throws if the string is not a color.
    /// Freezing makes the brush immutable and shareable.
    /// </summary>
    private static SolidColorBrush B(string hex) { var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!; b.Freeze(); return b; }
    /// <summary>
    /// Builds templates and styles from markup at run time. Each markup root must carry Xmlns so
    /// that XamlReader can resolve the element names and the x: prefix.
    /// </summary>
    private static T Xaml<T>(string xaml) => (T)System.Windows.Markup.XamlReader.Parse(xaml);
    /// <summary>
    /// The default presentation namespace plus the x: prefix, which the templates need for x:Name
    /// and x:Null.
    /// </summary>
    const string Xmlns = "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'";

    /// <summary>
    /// Holds localCommands plus at most one TextBlock message. ShowServer and ShowLocal remove
    /// every TextBlock child, so any text placed here is treated as a temporary message.
    /// </summary>
    readonly WrapPanel ribbon;
    /// <summary>
    /// Command adds its buttons here unless it is given another target. The whole panel is hidden
    /// while the server view is shown.
    /// </summary>
    readonly StackPanel localCommands;
    readonly StackPanel folders;
    readonly TextBlock navHeading;
    readonly TextBlock listTitle;
    readonly TextBlock listCount;
    readonly TextBox search;
    readonly TextBox quickAdd;
    readonly Border quickAddRow;
    readonly DataGrid grid;
    /// <summary>
    /// The card list, visible only for notes in the "Icon" view. In every other view the grid is
    /// shown in the same cell.
    /// </summary>
    readonly ListBox icons;
    /// <summary>
    /// The task reading pane, filled by ShowReading. ApplyViewLayout collapses it for notes.
    /// </summary>
    readonly Border reading;
    /// <summary>
    /// Spans all three content columns and holds the element given to HostServerTasks. It is
    /// collapsed until ShowServer runs.
    /// </summary>
    readonly Border serverHost;
    readonly Grid content;
    readonly ColumnDefinition listColumn;
    readonly ColumnDefinition readingColumn;
    readonly GridSplitter readingSplitter;
    readonly Border listPane;
    readonly TextBlock status;
    /// <summary>
    /// Maps command keys such as "new", "follow:Today" or "view:Icon" to their ribbon buttons.
    /// BuildRibbon rebuilds it, and lookups use TryGetValue, so keys the current kind lacks are
    /// skipped.
    /// </summary>
    readonly Dictionary<string, Button> buttons = [];
    /// <summary>
    /// Notes view names mapped to their buttons, used only to highlight the active view. It stays
    /// empty for tasks.
    /// </summary>
    readonly Dictionary<string, Button> viewButtons = [];
    /// <summary>
    /// Null before Configure and after ClearAccount. Most actions return early while it is null.
    /// </summary>
    private OrganizerStore? store;
    /// <summary>
    /// True lists notes (Kind "Note"); false lists tasks (Kind "Task").
    /// </summary>
    private bool notes;
    private string view = "";
    private IServerTaskSource? server;
    /// <summary>
    /// Cancelled whenever a new sync starts or the source changes, so at most one sync token is
    /// current. Each sync also times out after two minutes.
    /// </summary>
    private CancellationTokenSource? serverWork;
    /// <summary>
    /// Ensures the resync-on-visible handler is attached only once, however often UseServerTasks is
    /// called.
    /// </summary>
    private bool visibilityHooked;
    /// <summary>
    /// Compared with the current time when the control becomes visible. A gap of more than two
    /// minutes starts a resync.
    /// </summary>
    private DateTime lastServerCheck;
    // Changes made while a save is in flight. The list shows the newest
    // version immediately; a single worker per item owns the server file
    // and the id→file map, so no two uploads ever race each other.
    private readonly Dictionary<Guid, OrganizerItem> pendingSaves = [];
    /// <summary>
    /// Server file names whose delete is still running. ServerItems hides rows with these files
    /// until DeleteWorkAsync finishes.
    /// </summary>
    private readonly HashSet<string> pendingDeletes = [];
    /// <summary>
    /// Ids whose WorkAsync has started but not yet passed serverGate. A save for such an id only
    /// replaces its pendingSaves entry, and that waiting worker sends the newest version.
    /// </summary>
    private readonly HashSet<Guid> queuedSaves = [];
    /// <summary>
    /// Item id mapped to the server file learned after the item's first upload. Later saves are
    /// given this file so they edit it instead of creating another.
    /// </summary>
    private readonly Dictionary<Guid, string> createdFiles = [];
    /// <summary>
    /// A single permit. Every WorkAsync and DeleteWorkAsync holds it for its whole server call, so
    /// server saves and deletes run one at a time across all items.
    /// </summary>
    private readonly SemaphoreSlim serverGate = new(1, 1);
    private bool serverShown;
    private FrameworkElement? serverView;
    private string serverLabel = "";
    /// <summary>
    /// A null value is stored as "". Setting the label redraws the folder pane.
    /// </summary>
    public string ServerLabel { get => serverLabel; set { serverLabel = value ?? ""; RenderFolders(); } }

    /// <summary>
    /// The card list supplies the selection only for notes outside the two list views, which in
    /// practice means "Icon". Tasks and the notes list views read the grid. For example, notes in
    /// "Notes List" use grid.SelectedItem.
    /// </summary>
    internal OrganizerItem? SelectedItem =>
        notes && view != "Notes List" && view != "Last 7 Days"
            ? icons.SelectedItem as OrganizerItem
            : grid.SelectedItem as OrganizerItem;
    internal string CurrentView => view;
    /// <summary>
    /// Returns null for a key with no button in the current ribbon.
    /// </summary>
    internal Button RibbonButton(string name) => buttons.GetValueOrDefault(name);
    internal bool ServerShown => serverShown;

    /// <summary>
    /// Raised after local saves, queued server saves and deletes, closed editors and moves to the
    /// server.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Layout: row 0 of master holds the ribbon, and row 1 holds a dock with the status line at the
    /// bottom. The body grid has a 136-pixel navigation column and a content grid split into list,
    /// splitter and reading columns.
    /// </summary>
    public OrganizerView()
    {
        Background = Brushes.White;
        var master = new Grid();
        master.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        master.RowDefinitions.Add(new RowDefinition());
        var outer = new DockPanel { LastChildFill = true };

        ribbon = new WrapPanel { Background = GroupwareEditWindow.RibbonFill };
        localCommands = new StackPanel { Orientation = Orientation.Horizontal };
        master.Children.Add(ribbon);
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(136) });
        body.ColumnDefinitions.Add(new ColumnDefinition());

        // My Tasks / My Notes with the folders beneath, like Outlook's navigation pane.
        var navPanel = new DockPanel { Background = Pane };
        var navBar = new DockPanel { Margin = new Thickness(12, 9, 8, 9) };
        navBar.Cursor = Cursors.Hand;
        navBar.ToolTip = "Show or hide the folder list";
        // Toggles the folder list and redraws it so that the chevron in the heading matches the
        // new state.
        navBar.MouseLeftButtonDown += (_, _) => { folders.Visibility = folders.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible; RenderFolders(); };
        navHeading = new TextBlock { FontWeight = FontWeights.SemiBold, Foreground = Ink, TextTrimming = TextTrimming.CharacterEllipsis };
        navBar.Children.Add(navHeading);
        DockPanel.SetDock(navBar, Dock.Top);
        navPanel.Children.Add(navBar);
        folders = new StackPanel { Margin = new Thickness(6, 2, 6, 8) };
        navPanel.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = folders });
        body.Children.Add(new Border { Background = Pane, Child = navPanel });
        // A one-pixel line on the right edge of the navigation column separates it from the list.
        body.Children.Add(new Border { Width = 1, Background = LineBrush, HorizontalAlignment = HorizontalAlignment.Right });

        // Reading pane, Outlook's list-with-preview layout: task subject
        // first with a dated info strip and the fields grid; notes keep the
        // wide list.
        content = new Grid();
        listColumn = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
        readingColumn = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
        content.ColumnDefinitions.Clear();
        content.ColumnDefinitions.Add(listColumn);
        var splitColumn = new ColumnDefinition { Width = GridLength.Auto };
        content.ColumnDefinitions.Add(splitColumn);
        content.ColumnDefinitions.Add(readingColumn);

        listTitle = new TextBlock { FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = Ink };
        listCount = new TextBlock { Foreground = Muted, VerticalAlignment = VerticalAlignment.Center };
        search = new TextBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent, VerticalContentAlignment = VerticalAlignment.Center };
        quickAdd = new TextBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent, VerticalContentAlignment = VerticalAlignment.Center };
        quickAddRow = new Border();
        grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.None,
            BorderThickness = new Thickness(0),
            Background = Brushes.White
        };
        icons = new ListBox { BorderThickness = new Thickness(0) };

        // A grid selection updates both the reading pane and the buttons. A card selection updates
        // only the buttons, because notes have no reading pane.
        grid.SelectionChanged += (_, _) => { ShowReading(); UpdateCommands(); };
        icons.SelectionChanged += (_, _) => UpdateCommands();
        // ContainerFromElement maps the clicked visual to its row. A double-click on a header or
        // on empty space finds no row and falls through to the default handling.
        grid.MouseDoubleClick += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject source
                && ItemsControl.ContainerFromElement(grid, source) is DataGridRow { Item: OrganizerItem item })
            {
                e.Handled = true;
                Edit(item);
            }
        };
        icons.MouseDoubleClick += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject source
                && ItemsControl.ContainerFromElement(icons, source) is ListBoxItem { Content: OrganizerItem item })
            {
                e.Handled = true;
                Edit(item);
            }
        };
        // Attached as a preview handler and marked handled, so Delete and Enter act on the
        // selection before the list's own key handling sees them.
        KeyEventHandler listKeys = (_, e) =>
        {
            if (e.Key == Key.Delete && SelectedItem is not null)
            {
                e.Handled = true;
                DeleteSelected();
                return;
            }
            if (e.Key == Key.Enter && SelectedItem is { } item)
            {
                e.Handled = true;
                Edit(item);
            }
        };
        grid.PreviewKeyDown += listKeys;
        icons.PreviewKeyDown += listKeys;
        // A check box click bubbles up as ButtonBase.ClickEvent. Its binding is OneWay, so the
        // click never writes to the item; the new state comes from saving the toggled copy through
        // ToggleComplete.
        grid.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) =>
        {
            if (e.OriginalSource is CheckBox { DataContext: OrganizerItem item })
            {
                e.Handled = true;
                ToggleComplete(item);
            }
        }));
        // A placeholder menu makes ContextMenuOpening fire. The handler cancels the menu when
        // nothing is selected and otherwise swaps in a menu built for the current selection.
        foreach (Control list in new Control[] { grid, icons })
        {
            list.ContextMenu = new ContextMenu();
            list.ContextMenuOpening += (_, e) =>
            {
                if (SelectedItem is null)
                {
                    e.Handled = true;
                    return;
                }
                list.ContextMenu = ItemMenu();
            };
        }
        // Every keystroke in the search box reloads and refilters the whole list.
        search.TextChanged += (_, _) => Reload();
        quickAdd.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                QuickAdd();
            }
        };
        IsVisibleChanged += (_, _) => { if (IsVisible) Reload(); };

        listPane = new Border { Child = BuildList() };
        content.Children.Add(listPane);
        // PreviousAndNext resizes the list and reading columns on either side of column 1.
        readingSplitter = new GridSplitter { Width = 4, HorizontalAlignment = HorizontalAlignment.Stretch, Background = LineBrush,
            ResizeDirection = GridResizeDirection.Columns, ResizeBehavior = GridResizeBehavior.PreviousAndNext };
        Grid.SetColumn(readingSplitter, 1);
        content.Children.Add(readingSplitter);
        reading = new Border { Background = Brushes.White };
        Grid.SetColumn(reading, 2);
        content.Children.Add(reading);
        BuildColumns();

        body.Children.Add(content);
        Grid.SetColumn(content, 1);

        status = new TextBlock { Foreground = Muted, Margin = new Thickness(12, 4, 12, 4), TextTrimming = TextTrimming.CharacterEllipsis };
        DockPanel.SetDock(status, Dock.Bottom);
        outer.Children.Add(status);
        outer.Children.Add(body);

        // Added last and spanning all three columns, so when shown it covers the list, the
        // splitter and the reading pane.
        Grid.SetColumnSpan(serverHost = new Border { Visibility = Visibility.Collapsed }, 3);
        content.Children.Add(serverHost);
        Grid.SetRow(outer, 1);
        master.Children.Add(outer);
        Content = master;

        // At this point notes is false, so the task ribbon is built. Configure rebuilds it when
        // the kind changes.
        BuildRibbon();
    }

    // Tasks/Notes lives in the server account's Tasks/Notes folders and
    // falls back to this computer's JSON store only when no server is
    // connected.
    public void Configure(MessageStorage storage, bool isNotes)
    {
        // kindChanged is true when switching between tasks and notes or when no buttons exist yet.
        // It resets the view: notes start in "Icon" and tasks in "Active". A task view such as
        // "Today" is also reset to "Active" when tasks are configured again, while notes keep
        // their view.
        IsEnabled = true;
        bool kindChanged = notes != isNotes || buttons.Count == 0;
        // Every call makes a new store over the given storage, so switching accounts reads a
        // different root.
        store = new OrganizerStore(storage);
        notes = isNotes;
        if (kindChanged)
        {
            view = notes ? "Icon" : "Active";
            BuildRibbon();
            BuildColumns();
        }
        else if (!notes && view != "Active")
        {
            view = "Active";
        }
        listTitle.Text = notes ? "Notes" : "Tasks";
        // If the server view was shown, ShowLocal hides it and does the layout and reload itself.
        if (serverShown) ShowLocal();
        else { ApplyViewLayout(); Reload(); }
    }

    /// <summary>
    /// Drops the store and empties the lists, then disables the whole control until Configure sets
    /// IsEnabled again.
    /// </summary>
    public void ClearAccount()
    {
        store = null;
        grid.ItemsSource = null;
        icons.ItemsSource = null;
        folders.Children.Clear();
        // With the grid emptied, ShowReading shows the empty "Select an item" prompt for tasks.
        ShowReading();
        status.Text = "Add an account to use this view.";
        IsEnabled = false;
    }

    /// <summary>
    /// The list Reload last displayed, in display order, with filters and search applied.
    /// </summary>
    internal IReadOnlyList<OrganizerItem> Rows { get; private set; } = Array.Empty<OrganizerItem>();

    /// <summary>
    /// OrganizerStore.Complete returns the toggled copy, and Save decides whether it goes to the
    /// server or to the local store. Errors go to the status line.
    /// </summary>
    internal void ToggleComplete(OrganizerItem item)
    {
        try { Save(OrganizerStore.Complete(item)); }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    #region list

    // Title, search box, quick-add row and the list itself (grid for tasks
    // and the notes list, cards for notes).
    private FrameworkElement BuildList()
    {
        // DockPanel order matters here: the title header, the search box and the quick-add row
        // dock to the top, and the grid and cards fill what is left.
        var panel = new DockPanel();
        var header = new DockPanel { Margin = new Thickness(14, 8, 12, 6) };
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        DockPanel.SetDock(listCount, Dock.Right);
        header.Children.Add(listCount);
        header.Children.Add(listTitle);

        var searchBox = new Border
        {
            BorderBrush = B("#C8C8C8"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Height = 32,
            Margin = new Thickness(12, 0, 12, 6),
            Background = Brushes.White
        };
        var searchRow = new DockPanel();
        var searchIcon = new TextBlock { Text = "\uE721", FontFamily = Icons, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 0, 2, 0) };
        DockPanel.SetDock(searchIcon, Dock.Left);
        searchRow.Children.Add(searchIcon);
        // The hint text is a delegate read on each update, so it follows the current notes flag.
        searchRow.Children.Add(Placeholder(search, () => notes ? "Search Notes" : "Search Tasks"));
        searchBox.Child = searchRow;
        DockPanel.SetDock(searchBox, Dock.Top);
        panel.Children.Add(searchBox);

        var addRow = new DockPanel();
        var plus = new TextBlock
        {
            Text = "\uE710",
            FontFamily = Icons,
            FontSize = 12,
            Foreground = Accent,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 4, 0),
            Cursor = Cursors.Hand,
            ToolTip = "New Task",
            Name = "QuickAddPlus",
            Padding = new Thickness(4, 6, 4, 6)
        };
        // The plus sign opens a blank editor rather than adding the typed text. Marking the event
        // handled keeps the click from reaching the row underneath.
        plus.MouseLeftButtonUp += (_, e) => { e.Handled = true; Edit(null); };
        DockPanel.SetDock(plus, Dock.Left);
        addRow.Children.Add(plus);
        addRow.Children.Add(Placeholder(quickAdd, () => "Click here to add a new Task"));
        quickAddRow.Child = addRow;
        quickAddRow.Height = 34;
        quickAddRow.BorderBrush = LineBrush;
        quickAddRow.BorderThickness = new Thickness(0, 1, 0, 1);
        quickAddRow.Margin = new Thickness(0, 2, 0, 0);
        DockPanel.SetDock(quickAddRow, Dock.Top);
        panel.Children.Add(quickAddRow);

        // The grid and the cards share one cell. ApplyViewLayout collapses whichever one is not in
        // use.
        var lists = new Grid();
        lists.Children.Add(grid);
        lists.Children.Add(icons);
        panel.Children.Add(lists);

        // A WrapPanel with horizontal scrolling disabled makes the cards wrap to the pane width
        // instead of forming one long row.
        icons.ItemsPanel = Xaml<ItemsPanelTemplate>("<ItemsPanelTemplate " + Xmlns + "><WrapPanel/></ItemsPanelTemplate>");
        ScrollViewer.SetHorizontalScrollBarVisibility(icons, ScrollBarVisibility.Disabled);
        icons.ItemTemplate = Xaml<DataTemplate>("<DataTemplate " + Xmlns + ">" +
            "<StackPanel Width='104' Margin='4,6,4,6'>" +
            "<Grid Width='44' Height='46' HorizontalAlignment='Center'>" +
            "<Path Data='M 1,1 L 43,1 43,33 31,45 1,45 Z' Fill='#FFF4B3' Stroke='#C9AE3A' StrokeThickness='1'/>" +
            "<Path Data='M 31,45 L 31,33 43,33' Fill='#F2DD7A' Stroke='#C9AE3A' StrokeThickness='1'/>" +
            "<Path Data='M 8,12 L 34,12 M 8,19 L 34,19 M 8,26 L 26,26' Stroke='#C9AE3A' StrokeThickness='1'/>" +
            "</Grid>" +
            "<TextBlock Text='{Binding Title}' TextWrapping='Wrap' TextAlignment='Center' MaxHeight='36' TextTrimming='CharacterEllipsis' Margin='0,6,0,0' FontSize='12' Foreground='#1B1B1B' ToolTip='{Binding Preview}'/>" +
            "</StackPanel></DataTemplate>");
        // Replaces the default item chrome so that hover and selection only tint a rounded border
        // behind each card.
        icons.ItemContainerStyle = Xaml<Style>("<Style " + Xmlns + " TargetType='ListBoxItem'><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ListBoxItem'>" +
            "<Border x:Name='Chrome' Background='Transparent' BorderBrush='Transparent' BorderThickness='1' CornerRadius='4' Margin='2'><ContentPresenter/></Border>" +
            "<ControlTemplate.Triggers>" +
            "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Chrome' Property='Background' Value='#F0F0F0'/></Trigger>" +
            "<Trigger Property='IsSelected' Value='True'><Setter TargetName='Chrome' Property='Background' Value='#CDE6F7'/><Setter TargetName='Chrome' Property='BorderBrush' Value='#9CC7EA'/></Trigger>" +
            "</ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");

        grid.ColumnHeaderStyle = Xaml<Style>("<Style " + Xmlns + " TargetType='DataGridColumnHeader'>" +
            "<Setter Property='Background' Value='White'/><Setter Property='Foreground' Value='#616161'/><Setter Property='FontSize' Value='11'/><Setter Property='Padding' Value='8,7,8,7'/>" +
            "<Setter Property='BorderBrush' Value='#E1E1E1'/><Setter Property='BorderThickness' Value='0,0,1,1'/></Style>");
        grid.CellStyle = Xaml<Style>("<Style " + Xmlns + " TargetType='DataGridCell'>" +
            "<Setter Property='BorderThickness' Value='0'/><Setter Property='FocusVisualStyle' Value='{x:Null}'/><Setter Property='VerticalContentAlignment' Value='Center'/>" +
            "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='DataGridCell'><Border Background='{TemplateBinding Background}' Padding='8,0,8,0'><ContentPresenter VerticalAlignment='Center'/></Border></ControlTemplate></Setter.Value></Setter>" +
            "<Style.Triggers><Trigger Property='IsSelected' Value='True'><Setter Property='Background' Value='#CDE6F7'/><Setter Property='Foreground' Value='#1B1B1B'/></Trigger></Style.Triggers></Style>");
        grid.RowStyle = Xaml<Style>("<Style " + Xmlns + " TargetType='DataGridRow'><Setter Property='BorderBrush' Value='#EDEDED'/><Setter Property='BorderThickness' Value='0,0,0,1'/>" +
            "<Style.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter Property='Background' Value='#F5F5F5'/></Trigger></Style.Triggers></Style>");
        grid.RowHeight = 34;
        // Keeps row virtualization on even though the rows are grouped; otherwise grouping turns
        // it off.
        VirtualizingPanel.SetIsVirtualizingWhenGrouping(grid, true);
        // The group header shows the group name, which is the DueGroup value set in Reload,
        // followed by the item count in brackets.
        grid.GroupStyle.Add(new GroupStyle
        {
            HeaderTemplate = Xaml<DataTemplate>("<DataTemplate " + Xmlns + ">" +
                "<StackPanel Orientation='Horizontal' Margin='8,10,0,4'>" +
                "<TextBlock Text='{Binding Name}' FontWeight='SemiBold' Foreground='#1B1B1B'/>" +
                "<TextBlock Text='(' Foreground='#0F6CBD' Margin='6,0,0,0'/><TextBlock Text='{Binding ItemCount}' Foreground='#0F6CBD'/><TextBlock Text=')' Foreground='#0F6CBD'/>" +
                "</StackPanel></DataTemplate>")
        });
        return panel;
    }

    // A grey hint behind an empty text box.
    private static Grid Placeholder(TextBox box, Func<string> text)
    {
        // The hint sits behind the text box, which has a transparent background. IsHitTestVisible
        // is false so clicks reach the box, and the hint collapses once the box has any text.
        var host = new Grid();
        var hint = new TextBlock { Foreground = B("#8A8A8A"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0), IsHitTestVisible = false };
        void Update()
        {
            hint.Text = text();
            hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        box.TextChanged += (_, _) => Update();
        box.Loaded += (_, _) => Update();
        Update();
        host.Children.Add(hint);
        host.Children.Add(box);
        return host;
    }

    /// <summary>
    /// Notes get three columns with 46-pixel rows; tasks get six columns with 34-pixel rows. The
    /// grid is cleared first, so this can run again on every kind change.
    /// </summary>
    private void BuildColumns()
    {
        // A date-aware text cell: red when IsOverdue, grey with strikethrough when Completed. The
        // Completed trigger comes later, so it wins when both are true.
        string Dated(string path) =>
            "<DataTemplate " + Xmlns + "><TextBlock x:Name='T' Text='{Binding " + path + "}' TextTrimming='CharacterEllipsis' VerticalAlignment='Center'/>" +
            "<DataTemplate.Triggers><DataTrigger Binding='{Binding IsOverdue}' Value='True'><Setter TargetName='T' Property='Foreground' Value='#C4314B'/></DataTrigger>" +
            "<DataTrigger Binding='{Binding Completed}' Value='True'><Setter TargetName='T' Property='Foreground' Value='#8A8A8A'/><Setter TargetName='T' Property='TextDecorations' Value='Strikethrough'/></DataTrigger></DataTemplate.Triggers></DataTemplate>";

        grid.Columns.Clear();
        if (notes)
        {
            grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "",
                Width = 34,
                CellTemplate = Xaml<DataTemplate>("<DataTemplate " + Xmlns + "><Path Data='M 1,1 L 15,1 15,11 11,15 1,15 Z' Fill='#FFF4B3' Stroke='#C9AE3A' StrokeThickness='1'/></DataTemplate>")
            });
            grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "SUBJECT",
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                CellTemplate = Xaml<DataTemplate>("<DataTemplate " + Xmlns + ">" +
                    "<StackPanel><TextBlock Text='{Binding Title}' TextTrimming='CharacterEllipsis'/><TextBlock Text='{Binding Preview}' Foreground='#616161' FontSize='12' TextTrimming='CharacterEllipsis'/></StackPanel></DataTemplate>")
            });
            grid.Columns.Add(new DataGridTextColumn { Header = "MODIFIED", Binding = new Binding("ModifiedText"), Width = 170 });
            grid.RowHeight = 46;
            return;
        }

        // Reset here because the notes layout leaves the rows at 46 pixels.
        grid.RowHeight = 34;
        var complete = new DataGridTemplateColumn
        {
            Header = "\uE73E",
            Width = 34,
            CellTemplate = Xaml<DataTemplate>("<DataTemplate " + Xmlns + "><CheckBox IsChecked='{Binding Completed, Mode=OneWay}' VerticalAlignment='Center' ToolTip='Mark complete'/></DataTemplate>")
        };
        // BasedOn x:Null keeps this header from inheriting the grid's ColumnHeaderStyle, so the
        // shared setters are repeated. The icon font lets the glyph in the header render.
        complete.HeaderStyle = Xaml<Style>("<Style " + Xmlns + " TargetType='DataGridColumnHeader' BasedOn='{x:Null}'><Setter Property='FontFamily' Value='Segoe MDL2 Assets'/><Setter Property='Background' Value='White'/><Setter Property='Foreground' Value='#616161'/><Setter Property='Padding' Value='10,7,4,7'/><Setter Property='BorderBrush' Value='#E1E1E1'/><Setter Property='BorderThickness' Value='0,0,1,1'/></Style>");
        grid.Columns.Add(complete);
        // Shows a mark only when Priority is "High" or "Low"; every other value leaves the cell
        // blank.
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "!",
            Width = 26,
            CellTemplate = Xaml<DataTemplate>("<DataTemplate " + Xmlns + "><TextBlock x:Name='P' FontWeight='Bold' HorizontalAlignment='Center'/>" +
                "<DataTemplate.Triggers><DataTrigger Binding='{Binding Priority}' Value='High'><Setter TargetName='P' Property='Text' Value='!'/><Setter TargetName='P' Property='Foreground' Value='#C4314B'/></DataTrigger>" +
                "<DataTrigger Binding='{Binding Priority}' Value='Low'><Setter TargetName='P' Property='Text' Value='↓'/><Setter TargetName='P' Property='Foreground' Value='#0F6CBD'/></DataTrigger></DataTemplate.Triggers></DataTemplate>")
        });
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "TASK SUBJECT",
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            CellTemplate = Xaml<DataTemplate>(Dated("Title")),
            SortMemberPath = "Title"
        });
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "DUE DATE",
            Width = 130,
            CellTemplate = Xaml<DataTemplate>(Dated("DueText")),
            SortMemberPath = "Due"
        });
        // The follow-up column: the glyph changes for completed tasks and turns grey when DueGroup
        // is "No Date". Its header reuses the icon-font header style.
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "\uE7C1",
            Width = 34,
            CellTemplate = Xaml<DataTemplate>("<DataTemplate " + Xmlns + "><TextBlock x:Name='F' Text='&#xE7C1;' FontFamily='Segoe MDL2 Assets' Foreground='#C4314B' HorizontalAlignment='Center' ToolTip='Follow up'/>" +
                "<DataTemplate.Triggers><DataTrigger Binding='{Binding Completed}' Value='True'><Setter TargetName='F' Property='Text' Value='&#xE73E;'/><Setter TargetName='F' Property='Foreground' Value='#107C10'/></DataTrigger>" +
                "<DataTrigger Binding='{Binding DueGroup}' Value='No Date'><Setter TargetName='F' Property='Foreground' Value='#B0B0B0'/></DataTrigger></DataTemplate.Triggers></DataTemplate>"),
            HeaderStyle = complete.HeaderStyle
        });
    }

    // Navigation pane folder, like Outlook's: My Tasks/My Notes.
    private void RenderFolders()
    {
        // Rebuilds the heading and the single folder button. The badge counts local items of this
        // kind, tasks only while open. A failed store read leaves the count at 0.
        folders.Children.Clear();
        navHeading.Inlines.Clear();
        navHeading.Inlines.Add(new Run(folders.Visibility == Visibility.Visible ? "\uE70D" : "\uE76C")
            { FontFamily = Icons, FontSize = 10 });
        navHeading.Inlines.Add(new Run(notes ? "   My Notes" : "   My Tasks"));
        int count = 0;
        try { count = store?.List().Count(i => i.Kind == (notes ? "Note" : "Task") && (notes || !i.Completed)) ?? 0; }
        catch (Exception) { }
        if (server is not null)
        {
            // Server tasks appear together with local ones; counting the open
            // ones too (Completed tasks show only in the Completed view).
            try { count += server.List().Count(i => notes || !i.Completed); } catch (Exception) { }
        }
        // There is one folder, always drawn as selected, and clicking it returns to the local
        // list.
        AddFolder(notes ? "Notes" : "Tasks", count, true, ShowLocal);
    }

    /// <summary>
    /// The badge appears only for a positive count and is formatted N0, so 1234 shows as "1,234".
    /// </summary>
    private void AddFolder(string label, int count, bool selected, Action open)
    {
        var row = new DockPanel();
        if (count > 0)
        {
            var badge = new TextBlock { Text = count.ToString("N0"), Margin = new Thickness(6, 0, 4, 0), Foreground = Accent };
            DockPanel.SetDock(badge, Dock.Right);
            row.Children.Add(badge);
        }
        // The label is split at " - ": the first part is bold when selected and the rest is muted
        // and smaller. "Tasks - Work" gives "Tasks" and " - Work"; a label without the separator
        // puts everything in the first run.
        int split = label.IndexOf(" - ", StringComparison.Ordinal);
        if (split < 0) split = label.Length;
        var text = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        text.Inlines.Add(new Run(label[..split]) { FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal });
        text.Inlines.Add(new Run(label[split..]) { Foreground = Muted, FontSize = 12 });
        row.Children.Add(text);
        var button = new Button
        {
            Content = row,
            Background = selected ? B("#E1E1E1") : Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(14, 7, 6, 7),
            Cursor = Cursors.Hand,
            ToolTip = label,
            Template = Xaml<ControlTemplate>("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'><Border Background='{TemplateBinding Background}' CornerRadius='4' Padding='{TemplateBinding Padding}'><ContentPresenter/></Border></ControlTemplate>")
        };
        // The automation name is the label, so UI automation can find the button by its text.
        System.Windows.Automation.AutomationProperties.SetName(button, label);
        button.Click += (_, _) => open();
        folders.Children.Add(button);
    }
    #endregion

    internal void HostServerTasks(FrameworkElement server)
    {
        // A WPF element can have only one parent, so the element is detached first from a panel or
        // decorator parent.
        if (server.Parent is Panel parent) parent.Children.Remove(server);
        else if (server.Parent is Decorator decorator) decorator.Child = null;
        serverView = server;
        serverHost.Child = server;
        server.Visibility = Visibility.Visible;
        // The host stays collapsed until ShowServer; only the folder badge is refreshed here.
        RenderFolders();
    }

    internal void ShowServer()
    {
        // Does nothing unless HostServerTasks supplied an element.
        if (serverView is null) return;
        serverShown = true;
        serverHost.Visibility = Visibility.Visible;
        listPane.Visibility = reading.Visibility = readingSplitter.Visibility = Visibility.Collapsed;
        localCommands.Visibility = Visibility.Collapsed;
        // Earlier messages are removed before the new one is added, so repeated calls leave a
        // single message.
        ribbon.Children.OfType<TextBlock>().ToList().ForEach(t => ribbon.Children.Remove(t));
        ribbon.Children.Add(new TextBlock
        {
            Text = "Tasks on the server: use the commands above the list.",
            Foreground = Muted,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 9, 8, 9)
        });
        status.Text = "Tasks from the server for this account. Tasks on this computer are listed separately under My Tasks.";
        RenderFolders();
    }

    private void ShowLocal()
    {
        // The reading pane and splitter are not shown again here; ApplyViewLayout restores them
        // for tasks.
        serverShown = false;
        serverHost.Visibility = Visibility.Collapsed;
        listPane.Visibility = Visibility.Visible;
        localCommands.Visibility = Visibility.Visible;
        ribbon.Children.OfType<TextBlock>().ToList().ForEach(t => ribbon.Children.Remove(t));
        ApplyViewLayout();
        Reload();
    }

    // Outlook's views: cards for notes, a grid with a reading pane for tasks.
    private void ApplyViewLayout()
    {
        // Tasks get a 560-pixel list next to a reading pane that takes the remaining width. Notes
        // get a full-width list with the reading column at zero width and collapsed.
        bool cards = notes && view == "Icon";
        icons.Visibility = cards ? Visibility.Visible : Visibility.Collapsed;
        grid.Visibility = cards ? Visibility.Collapsed : Visibility.Visible;
        quickAddRow.Visibility = notes ? Visibility.Collapsed : Visibility.Visible;
        listColumn.Width = notes ? new GridLength(1, GridUnitType.Star) : new GridLength(560);
        listColumn.MinWidth = 300;
        readingColumn.Width = notes ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        reading.Visibility = readingSplitter.Visibility = notes ? Visibility.Collapsed : Visibility.Visible;

        // Marks the active view button with semibold text and a 2-pixel accent bottom border, and
        // clears the others.
        foreach (var (name, button) in viewButtons)
        {
            button.FontWeight = name == view ? FontWeights.SemiBold : FontWeights.Normal;
            button.BorderBrush = name == view ? Accent : Brushes.Transparent;
            button.BorderThickness = new Thickness(0, 0, 0, name == view ? 2 : 0);
        }

        // The second child of the button's StackPanel content holds its text, and it becomes the
        // view name, for example "Today ▾". The casts assume that content layout.
        if (buttons.TryGetValue("view", out var viewButton))
            ((TextBlock)((StackPanel)viewButton.Content!).Children[1]).Text = view + " ▾";
    }

    /// <summary>
    /// Builds an unsaved task from the mail's subject, sender and file path, with dates based on
    /// tomorrow, and hands it to Edit. It is stored only if the user saves in the editor. Because
    /// it is not yet in the store, CreateEditor may route it to the server.
    /// </summary>
    public void AddFollowUp(MailRow mail)
    {
        var task = new OrganizerItem(Guid.NewGuid(), "Task", mail.Subject,
            $"Follow up with {mail.From}\nOriginal EML: {mail.FilePath}",
            DateTime.Today.AddDays(1), DateTime.Today.AddDays(1).AddHours(9), "Normal", false, 0, 0, false, null,
            DateTime.Today.AddDays(1), "", 0);
        Edit(task);
    }

    // ---------- Reminders ----------
    TaskReminderState? Reminders => store is not null && !notes ? new TaskReminderState(store.Root) : null;

    /// <summary>
    /// Local and server items are checked together. Notes or a missing store give no reminder state
    /// and so an empty list.
    /// </summary>
    public IReadOnlyList<OrganizerItem> DueReminders(DateTime now) =>
        Reminders?.Due((store?.List() ?? Array.Empty<OrganizerItem>()).Concat(ServerItems()), now)
        ?? Array.Empty<OrganizerItem>();

    public int ReminderCount() => DueReminders(DateTime.Now).Count;

    /// <summary>
    /// A snooze moves the reminder to now plus the delay. For notes or without a store, Reminders
    /// is null and the call does nothing.
    /// </summary>
    public void SnoozeReminder(OrganizerItem item, TimeSpan delay) => Reminders?.Snooze(item, DateTime.Now.Add(delay));

    public void DismissReminder(OrganizerItem item) => Reminders?.Dismiss(item);

    /// <summary>
    /// Finds the current copy by id or by the same server file, because a server item may have
    /// changed since the reminder captured it. If no match is found, the given item is opened.
    /// </summary>
    public void OpenTask(OrganizerItem item)
    {
        if (store is null) return;
        // Open the current copy of the item, on this computer or on the server.
        var current = store.List().Concat(ServerItems())
            .FirstOrDefault(i => i.Id == item.Id || item.ServerFile is not null && i.ServerFile == item.ServerFile) ?? item;
        Edit(current);
    }

    #region menus

    /// <summary>
    /// Registers the button under its key, replacing any earlier button with that key, and adds it
    /// to localCommands unless another panel is given.
    /// </summary>
    private Button Command(string key, string glyph, string text, string tip, Action click, Panel? target = null)
    {
        var button = GroupwareEditWindow.RibbonButton(glyph, text, tip, null);
        button.Click += (_, _) => click();
        buttons[key] = button;
        (target ?? localCommands).Children.Add(button);
        return button;
    }

    /// <summary>
    /// Everything is cleared first so a kind change leaves no stale buttons. localCommands goes
    /// back in as the ribbon's first child, and Refresh comes last for both kinds.
    /// </summary>
    private void BuildRibbon()
    {
        ribbon.Children.Clear();
        localCommands.Children.Clear();
        buttons.Clear();
        viewButtons.Clear();
        ribbon.Children.Add(localCommands);
        if (notes)
        {
            Command("new", "\uE70B", "New Note", "Create a new note (yellow sticky note)", () => Edit(null));
            localCommands.Children.Add(GroupwareEditWindow.Separator());
            Command("open", "\uE8E5", "Open", "Open the selected note", () => { if (SelectedItem is { } item) Edit(item); });
            Command("delete", "\uE74D", "Delete", "Delete the selected note", DeleteSelected);
            localCommands.Children.Add(GroupwareEditWindow.Separator());
            foreach (var (name, glyph, tip) in new[]
            {
                ("Icon", "\uE80A", "Show notes as icons"),
                ("Notes List", "\uE8FD", "Show notes as a list with a preview"),
                ("Last 7 Days", "\uE787", "Notes changed in the last 7 days"),
            })
                viewButtons[name] = Command("view:" + name, glyph, name, tip, () => SetView(name));
        }
        else
        {
            Command("new", "\uE710", "New Task", "Create a new task (Ctrl+Shift+K in Outlook)", () => Edit(null));
            localCommands.Children.Add(GroupwareEditWindow.Separator());
            Command("open", "\uE8E5", "Open", "Open the selected task", () => { if (SelectedItem is { } item) Edit(item); });
            Command("delete", "\uE74D", "Delete", "Delete the selected task", DeleteSelected);
            localCommands.Children.Add(GroupwareEditWindow.Separator());
            Command("complete", "\uE73E", "Mark Complete", "Mark the selected task complete (or not complete)", () => Change(OrganizerStore.Complete));
            localCommands.Children.Add(GroupwareEditWindow.Separator());
            // There is one follow-up button per choice, keyed "follow:" plus the choice. "No
            // Date", the week choices and the day choices each get their own glyph.
            foreach (var choice in new[] { "Today", "Tomorrow", "This Week", "Next Week", "No Date" })
                Command("follow:" + choice, choice == "No Date" ? "\uE894" : choice.Contains("Week") ? "\uE8C0" : "\uE8BF",
                    choice, "Follow up: due " + choice.ToLowerInvariant(), () => FollowUp(choice));
            localCommands.Children.Add(GroupwareEditWindow.Separator());
            // The menus are looked up in buttons at click time and anchored under their own
            // buttons.
            Command("reminder", "\uEA8F", "Reminder ▾", "Snooze or dismiss the reminder of the selected task", () => ReminderMenu(buttons["reminder"]));
            localCommands.Children.Add(GroupwareEditWindow.Separator());
            Command("view", "\uE8FD", "Change View ▾", "Choose which tasks are listed", () => ViewMenu(buttons["view"]));
        }
        localCommands.Children.Add(GroupwareEditWindow.Separator());
        Command("refresh", "\uE72C", "Refresh", "Reload the list", Reload);
    }

    private void ReminderMenu(FrameworkElement target)
    {
        var menu = new ContextMenu { PlacementTarget = target, Placement = PlacementMode.Bottom };
        AddReminderItems(menu.Items);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Enabled states come from the selection when the menu is built; the actions apply Change to
    /// whatever is selected at click time. Snoozing needs a reminder on an open task, and
    /// dismissing needs only a reminder.
    /// </summary>
    private void AddReminderItems(ItemCollection items)
    {
        var selected = SelectedItem;
        void Add(string header, Action action, bool enabled)
        {
            var menuItem = new MenuItem { Header = header, IsEnabled = enabled };
            menuItem.Click += (_, _) => action();
            items.Add(menuItem);
        }
        Add("Snooze 15 minutes", () => Change(i => i with { Reminder = DateTime.Now.AddMinutes(15) }),
            selected is not null && selected.Reminder.HasValue && !selected.Completed);
        Add("Snooze 1 hour", () => Change(i => i with { Reminder = DateTime.Now.AddHours(1) }),
            selected is not null && selected.Reminder.HasValue && !selected.Completed);
        Add("Dismiss reminder", () => Change(i => i with { Reminder = null }), selected?.Reminder.HasValue ?? false);
    }

    /// <summary>
    /// Lists only the task views and checks the current one.
    /// </summary>
    private void ViewMenu(FrameworkElement target)
    {
        var menu = new ContextMenu { PlacementTarget = target, Placement = PlacementMode.Bottom };
        foreach (var name in TaskViews)
        {
            var item = new MenuItem { Header = name, IsCheckable = true, IsChecked = view == name };
            item.Click += (_, _) => SetView(name);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Choosing a view from the server view switches back to the local list, and ShowLocal applies
    /// the layout itself.
    /// </summary>
    internal void SetView(string name)
    {
        view = name;
        if (serverShown)
        {
            ShowLocal();
            return;
        }
        ApplyViewLayout();
        Reload();
    }

    /// <summary>
    /// Rebuilt on every opening so that the labels match the current selection. Open and Delete are
    /// always present, and task-only entries are added when something is selected.
    /// </summary>
    private ContextMenu ItemMenu()
    {
        var menu = new ContextMenu();
        var selected = SelectedItem;
        void Add(string header, Action action)
        {
            var menuItem = new MenuItem { Header = header };
            menuItem.Click += (_, _) => action();
            menu.Items.Add(menuItem);
        }
        Add("Open", () => { if (SelectedItem is { } item) Edit(item); });
        if (!notes && selected is not null)
        {
            Add(selected.Completed ? "Mark as Not Complete" : "Mark Complete", () => Change(OrganizerStore.Complete));
            var followUp = new MenuItem { Header = "Follow Up" };
            foreach (var choice in new[] { "Today", "Tomorrow", "This Week", "Next Week", "No Date" })
            {
                var choiceItem = new MenuItem { Header = choice };
                choiceItem.Click += (_, _) => FollowUp(choice);
                followUp.Items.Add(choiceItem);
            }
            menu.Items.Add(followUp);
            var reminder = new MenuItem { Header = "Reminder" };
            AddReminderItems(reminder.Items);
            menu.Items.Add(reminder);
        }
        menu.Items.Add(new Separator());
        Add("Delete", DeleteSelected);
        return menu;
    }

    private void Reload()
    {
        // Does nothing without a store or while the server view covers the list.
        if (store is null || serverShown) return;
        try
        {
            // The rows are new objects after each reload, so the selection is remembered by id and
            // restored from the new list.
            Guid? selected = SelectedItem?.Id;
            var today = DateTime.Today;
            string q = search.Text.Trim();
            // The search matches title and body together, ignoring case. Local and server items
            // are merged, and ServerItems already substitutes pending saves and hides pending
            // deletes.
            IEnumerable<OrganizerItem> items = store.List().Concat(ServerItems())
                .Where(i => i.Kind == (notes ? "Note" : "Task")
                    && (q.Length == 0 || (i.Title + " " + i.Body).Contains(q, StringComparison.OrdinalIgnoreCase)));
            List<OrganizerItem> list;
            if (notes)
            {
                // Notes without UpdatedAt are dropped from "Last 7 Days". Both lists get the same
                // newest-first list, so switching note views keeps the same content.
                if (view == "Last 7 Days")
                    items = items.Where(i => i.UpdatedAt is { } changed && changed >= DateTimeOffset.Now.AddDays(-7));
                list = items.OrderByDescending(i => i.UpdatedAt).ToList();
                icons.ItemsSource = list;
                grid.ItemsSource = list;
                icons.SelectedItem = list.FirstOrDefault(i => i.Id == selected);
                listCount.Text = view;
                status.Text = $"{list.Count:N0} note{(list.Count == 1 ? "" : "s")} · saved on this computer for this account";
            }
            else
            {
                // "Today" also includes past dates, because due.Date <= today. "Next 7 Days"
                // covers today through today plus six: with today on the 10th, due dates from the
                // 10th to the 16th qualify.
                items = view switch
                {
                    "Simple List" => items,
                    "Completed" => items.Where(i => i.Completed),
                    "Overdue" => items.Where(i => i.IsOverdue),
                    "Today" => items.Where(i => !i.Completed && i.Due is { } due && due.Date <= today),
                    "Next 7 Days" => items.Where(i => !i.Completed && i.Due is { } due && due.Date >= today && due.Date < today.AddDays(7)),
                    _ => items.Where(i => !i.Completed),
                };
                // Sorting by group order first keeps each DueGroup contiguous for the grouped
                // view. Within a group, tasks without a due date sort last through
                // DateTime.MaxValue, then by title.
                list = items.OrderBy(i => TaskSchedule.GroupOrder(i.DueGroup))
                    .ThenBy(i => i.Due ?? DateTime.MaxValue)
                    .ThenBy(i => i.Title, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                var grouped = new ListCollectionView(list);
                grouped.GroupDescriptions.Add(new PropertyGroupDescription("DueGroup"));
                grid.ItemsSource = grouped;
                grid.SelectedItem = list.FirstOrDefault(i => i.Id == selected);
                listCount.Text = "By Due Date · " + view;
                // Counts every open task, local and server, ignoring search and view. A narrower
                // view showing fewer rows then reads, for example, "Showing 2 of 9 open tasks
                // (Today view) · choose Active to see all".
                int open = store.List().Concat(ServerItems()).Count(i => i.Kind == "Task" && !i.Completed);
                bool showsAll = view is "Active" or "Simple List" or "Completed";
                status.Text = (showsAll || list.Count >= open
                        ? $"{list.Count:N0} task{(list.Count == 1 ? "" : "s")}"
                        : $"Showing {list.Count:N0} of {open:N0} open tasks ({view} view) · choose Active to see all")
                    + (server is null ? ""
                        : server.CanCreate ? " · kept in sync with " + server.Label
                        : server.ReadOnly ? " · server tasks are read-only in this version" : "");
            }
            // Rows is replaced only after a successful load. On an exception, the catch below
            // reports it and the previous list stays.
            Rows = list;
            RenderFolders();
            ShowReading();
            UpdateCommands();
        }
        catch (Exception ex)
        {
            status.Text = "Cannot read " + (notes ? "notes" : "tasks") + ": " + ex.Message;
        }
    }

    private void UpdateCommands()
    {
        // Item commands need both a store and a selection. Reminder also needs a reminder on the
        // item, and New needs only a store.
        bool ready = store is not null;
        bool hasItem = ready && SelectedItem is not null;
        foreach (var key in new[] { "open", "delete", "complete", "follow:Today", "follow:Tomorrow", "follow:This Week", "follow:Next Week", "follow:No Date" })
            if (buttons.TryGetValue(key, out var button)) button.IsEnabled = hasItem;
        if (buttons.TryGetValue("reminder", out var reminder))
            reminder.IsEnabled = hasItem && SelectedItem!.Reminder.HasValue;
        if (buttons.TryGetValue("new", out var create))
            create.IsEnabled = ready;
        // The Complete button's label flips to match the selected task's state, using the same
        // content layout that ApplyViewLayout relies on.
        if (buttons.TryGetValue("complete", out var complete) && SelectedItem is { } item)
            ((TextBlock)((StackPanel)complete.Content!).Children[1]).Text = item.Completed ? "Mark Not Complete" : "Mark Complete";
    }

    private void ShowReading()
    {
        // Notes have no reading pane. Tasks always use the grid, so its selection is read
        // directly.
        if (notes) return;
        if (grid.SelectedItem is not OrganizerItem item)
        {
            var empty = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            empty.Children.Add(new TextBlock
            {
                Text = "\uE73A",
                FontFamily = Icons,
                FontSize = 40,
                Foreground = Muted,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14)
            });
            empty.Children.Add(new TextBlock { Text = "Select an item to read", FontSize = 18, Foreground = Muted });
            reading.Child = empty;
            return;
        }

        var page = new StackPanel { Margin = new Thickness(22, 16, 22, 16) };
        page.Children.Add(new TextBlock
        {
            Name = "TaskReadingSubject",
            Text = item.Title,
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ink,
            TextWrapping = TextWrapping.Wrap,
            TextDecorations = item.Completed ? TextDecorations.Strikethrough : null
        });
        // The info strip appears only when TaskSchedule returns text, tinted for overdue tasks.
        string info = TaskSchedule.Info(item, DateTime.Today);
        if (info.Length > 0)
        {
            page.Children.Add(new Border
            {
                Background = item.IsOverdue ? B("#FDE7E9") : B("#F0F0F0"),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 12, 0, 4),
                CornerRadius = new CornerRadius(3),
                Child = new TextBlock { Name = "TaskReadingInfo", Text = info, Foreground = item.IsOverdue ? Overdue : Ink }
            });
        }

        var fields = new Grid { Margin = new Thickness(0, 10, 0, 10) };
        // Adds one two-column row per field and skips empty values. Labels sit in a 110-pixel
        // column.
        void Field(string label, string value)
        {
            if (value.Length == 0) return;
            fields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            int row = fields.RowDefinitions.Count - 1;
            var name = new TextBlock { Text = label, Foreground = Muted, Margin = new Thickness(0, 3, 0, 3) };
            Grid.SetRow(name, row);
            fields.Children.Add(name);
            var text = new TextBlock { Text = value, Foreground = Ink, Margin = new Thickness(0, 3, 0, 3), TextWrapping = TextWrapping.Wrap };
            Grid.SetRow(text, row);
            Grid.SetColumn(text, 1);
            fields.Children.Add(text);
        }
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        fields.ColumnDefinitions.Add(new ColumnDefinition());
        Field("Due date", item.DueText);
        Field("Start date", item.Start is { } start ? $"{start:ddd} {start:d}" : "None");
        Field("Status", item.StatusText);
        Field("Priority", item.Priority);
        // A completed task shows 100% whatever its stored percentage.
        Field("% Complete", (item.Completed ? 100 : item.PercentComplete) + "%");
        Field("Reminder", item.Reminder is { } remind ? $"{remind:ddd} {remind:d} {remind:t}" : "None");
        if (item.RepeatDays > 0) Field("Recurrence", TaskForm.RepeatLabel(item.RepeatDays));
        page.Children.Add(fields);
        page.Children.Add(new Border { Height = 1, Background = LineBrush, Margin = new Thickness(0, 4, 0, 12) });
        // A read-only TextBox rather than a TextBlock lets the body text be selected and copied.
        page.Children.Add(new TextBox
        {
            Text = item.Body,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            TextWrapping = TextWrapping.Wrap,
            Background = Brushes.Transparent,
            Foreground = Ink
        });
        reading.Child = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    internal IServerTaskSource? Server => server;

    /// <summary>
    /// Cancels a sync still running for the previous source. Passing null detaches the server and
    /// leaves pendingSaves and pendingDeletes as they are.
    /// </summary>
    internal void UseServerTasks(IServerTaskSource? source)
    {
        serverWork?.Cancel();
        server = source;
        if (!visibilityHooked)
        {
            visibilityHooked = true;
            // The handler reads the server field when it fires, so it always uses the current
            // source. ApplicationIdle lets the view finish showing before syncing or prompting.
            IsVisibleChanged += (_, e) =>
            {
                if (e.NewValue is true && server is not null)
                    Dispatcher.BeginInvoke(() =>
                    {
                        // The view can go unvisited for a long time; resync
                        // in the background instead of showing a stale copy.
                        if (DateTime.Now - lastServerCheck > TimeSpan.FromMinutes(2)) _ = SyncServerAsync();
                        else OfferMoveToServer();
                    }, DispatcherPriority.ApplicationIdle);
            };
        }
        // Marking the check time now keeps the first visibility change right after this call from
        // starting a second sync.
        lastServerCheck = DateTime.Now;
        RenderFolders();
        Reload();
        if (server is not null) _ = SyncServerAsync();
    }

    internal int PendingCount => pendingSaves.Count + pendingDeletes.Count;

    /// <summary>
    /// Waits until serverGate can be taken, which happens only when no worker holds it, then
    /// releases it at once.
    /// </summary>
    internal Task ServerIdle =>
        serverGate.WaitAsync().ContinueWith(_ => serverGate.Release(), TaskScheduler.Default);

    private IReadOnlyList<OrganizerItem> ServerItems()
    {
        IReadOnlyList<OrganizerItem> list;
        // A failing server list is treated as empty, so the local items still show.
        try { list = server?.List() ?? Array.Empty<OrganizerItem>(); }
        catch (Exception) { list = Array.Empty<OrganizerItem>(); }
        // Without pending work, the server list is returned unchanged.
        if (pendingSaves.Count == 0 && pendingDeletes.Count == 0) return list;
        // A change still sending stays visible instead of flashing back to
        // the copy it replaces until the server confirms.
        var pendingFiles = pendingSaves.Values.Where(p => p.ServerFile is not null)
            .Select(p => p.ServerFile!).ToHashSet(StringComparer.Ordinal);
        // Drops server rows whose file is being deleted or has a newer pending version, then
        // appends every pending version. For example, server rows A (file a) and B (file b), with
        // b being deleted and A' plus a new C pending, give A' and C.
        return list.Where(i => i.ServerFile is null || (!pendingDeletes.Contains(i.ServerFile) && !pendingFiles.Contains(i.ServerFile)))
            .Concat(pendingSaves.Values).ToArray();
    }

    // Tasks materialize on the active account like notes: the first save
    // uploads a new file, and later saves edit it. Signed-out accounts keep
    // the local store.
    private bool GoesToServer(OrganizerItem item) =>
        server is not null && !item.Archived
        && (item.ServerFile is not null
            || (server.CanCreate && store is not null && store.List().All(i => i.Id != item.Id)));

    /// <summary>
    /// The source is captured first. If UseServerTasks replaces it during the sync, the server ==
    /// source checks skip the reload and the error message for the old one.
    /// </summary>
    internal async Task SyncServerAsync()
    {
        var source = server;
        if (source is null) return;
        serverWork?.Cancel();
        var cts = serverWork = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        lastServerCheck = DateTime.Now;
        try
        {
            status.Text = $"Checking {Things} on the server…";
            // The sync runs on the thread pool. The await resumes on the UI thread, so Reload and
            // the status updates below run on it.
            await Task.Run(() => source.SyncAsync(null, cts.Token));
            // Refresh after the sync, then let a connected device know that
            // local tasks can move to the server.
            if (server == source)
            {
                Reload();
                Dispatcher.BeginInvoke(new Action(OfferMoveToServer), DispatcherPriority.ApplicationIdle);
            }
        }
        catch (Exception ex)
        {
            if (server == source)
                status.Text = $"{char.ToUpper(Things[0])}{Things[1..]} on the server could not be checked; showing the saved copy. {ex.Message}";
        }
    }

    // Sends a new or edited task/note to the connected account. Until the
    // server confirms, the item is shown from pendingSaves; a new item that
    // the server refuses is kept on this computer.
    //
    // One worker per item owns its upload: if a save is already in flight,
    // the newest version waits in pendingSaves and that worker sends it when
    // the current one lands. The item's server file is remembered the moment
    // the first upload lands, so every later version edits it.
    internal Task<bool> SaveOnServerAsync(OrganizerItem item)
    {
        // Always reports success straight away. The returned task does not wait for the upload,
        // and the outcome shows later in the status line.
        var source = server;
        if (source is null) return Task.FromResult(false);
        // The first save of a brand-new item already materialized on the
        // server; its follow-up edits must edit that file, not upload again.
        if (item.ServerFile is null && createdFiles.TryGetValue(item.Id, out var made))
            item = item with { ServerFile = made };
        // Read before pendingSaves is overwritten. If a worker for this id is still waiting at the
        // gate, the new version just replaces the older one there and no second worker starts. A
        // save that arrives after the worker has passed the gate starts a new worker, which waits
        // for the gate.
        bool queued = queuedSaves.Contains(item.Id);
        pendingSaves[item.Id] = item;
        Reload();
        Changed?.Invoke();
        // Thing is lower case, so its first letter is raised for the start of the sentence: "Task
        // saved · …".
        status.Text = $"{char.ToUpper(Thing[0])}{Thing[1..]} saved · updating the server…";
        if (!queued)
        {
            queuedSaves.Add(item.Id);
            _ = WorkAsync(source, item.Id);
        }
        return Task.FromResult(true);
    }

    // Removes a server task or note; its row stays hidden until the server
    // answers.
    internal Task<bool> DeleteOnServerAsync(OrganizerItem item)
    {
        // Returns false when there is no server or the item is not a server item.
        var source = server;
        if (source is null || item.ServerFile is null) return Task.FromResult(false);
        // The row disappears immediately because ServerItems skips this file until DeleteWorkAsync
        // removes it from the set.
        pendingDeletes.Add(item.ServerFile);
        Reload();
        Changed?.Invoke();
        status.Text = $"{char.ToUpper(Thing[0])}{Thing[1..]} deleted · updating the server…";
        _ = DeleteWorkAsync(source, item);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Lower-case nouns for status messages; callers capitalize the first letter where a sentence
    /// starts.
    /// </summary>
    private string Thing => notes ? "note" : "task";
    private string Things => notes ? "notes" : "tasks";
    #endregion

    #region persistence

    /// <summary>
    /// Without a store nothing is saved.
    /// </summary>
    private void Save(OrganizerItem item)
    {
        if (store is null) return;
        // GoesToServer is false for archived items. It is true for items that already have a
        // server file, and for items absent from the local store when the server can create. Other
        // items are written to the local store, followed by a reload and Changed.
        if (GoesToServer(item))
        {
            _ = SaveOnServerAsync(item);
            return;
        }
        try
        {
            store.Save(item);
            Reload();
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            status.Text = ex.Message;
        }
    }

    private async Task WorkAsync(IServerTaskSource src, Guid id)
    {
        // Removing the id from queuedSaves only after the gate is taken means a save made during
        // this upload starts a new worker rather than being lost.
        await serverGate.WaitAsync();
        queuedSaves.Remove(id);
        // No pending entry means there is nothing to send; the gate must still be released on this
        // path.
        if (!pendingSaves.TryGetValue(id, out var snapshot)) { serverGate.Release(); return; }
        // sent keeps the exact pending instance, because snapshot may become a with-copy. The
        // ReferenceEquals checks later compare against sent to detect whether a newer version
        // arrived meanwhile.
        var sent = snapshot;
        if (snapshot.ServerFile is null && createdFiles.TryGetValue(id, out var made))
            snapshot = snapshot with { ServerFile = made };
        try
        {
            // For a creation, the server's file names are listed before the upload so the new file
            // can be found by difference afterwards.
            HashSet<string?>? before = snapshot.ServerFile is null
                ? src.List().Select(i => i.ServerFile).ToHashSet(StringComparer.Ordinal) : null;
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            await Task.Run(() => src.SaveAsync(snapshot, cts.Token));
            // Creation records which file the server gave this item, so later
            // changes (and retries) edit it instead of adding duplicates.
            if (before is not null)
            {
                var created = src.List().Select(i => i.ServerFile)
                    .Where(f => f is not null && !before.Contains(f)).ToArray();
                // A file is recorded only when exactly one new file appeared. With zero or several
                // new files, nothing is recorded for this id.
                if (created is { Length: 1 })
                {
                    var path = created[0]!;
                    createdFiles[id] = path;
                }
            }
            // Cleanup: the newest save may have landed while this one was in
            // flight.
            if (pendingSaves.TryGetValue(id, out var current) && ReferenceEquals(current, sent))
                pendingSaves.Remove(id);
            if (server == src)
            {
                Reload();
                status.Text = $"{char.ToUpper(Thing[0])}{Thing[1..]} saved and synced with {src.Label}.";
            }
        }
        catch (Exception ex)
        {
            // A newer version queued during this upload stays pending for its own worker to send.
            if (pendingSaves.TryGetValue(id, out var c) && ReferenceEquals(c, sent)) pendingSaves.Remove(id);
            // A new item the server refused is saved locally without a server file so it is not
            // lost. An error in that local save is ignored.
            if (snapshot.ServerFile is null && store is not null)
                try { store.Save(snapshot with { ServerFile = null }); } catch (Exception) { }
            if (server == src)
            {
                Reload();
                status.Text = $"The server did not take the {Thing}" +
                    (snapshot.ServerFile is null ? "; it is kept on this computer." : "; your change was not synced. ") + " " + ex.Message;
            }
        }
        finally { serverGate.Release(); }
    }

    // Deletes on the server; if that fails, the item is shown again.
    private async Task DeleteWorkAsync(IServerTaskSource src, OrganizerItem it)
    {
        // Holds the same gate as the saves, so a delete never overlaps an upload.
        await serverGate.WaitAsync();
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            await Task.Run(() => src.DeleteAsync(it, cts.Token));
            if (server == src) status.Text = $"{char.ToUpper(Thing[0])}{Thing[1..]} deleted on {src.Label}.";
        }
        catch (Exception ex)
        {
            if (server == src) status.Text = $"The {Thing} could not be deleted on the server and is shown again. {ex.Message}";
        }
        finally
        {
            // The pending delete is cleared whether the delete succeeded or failed. After the
            // reload, the row shows again if the server still lists it.
            pendingDeletes.Remove(it.ServerFile!);
            serverGate.Release();
            if (server == src) Reload();
        }
    }
    #endregion

    #region editing

    // Offered once when this computer has tasks or notes of this kind.
    // "Move" saves a server copy first; this computer's copy stays as its
    // backup, marked Archived.
    void OfferMoveToServer()
    {
        // The offer needs a server that can create and is not read-only, plus a store. Only open
        // tasks count, while notes count whether or not they are completed.
        var source = server;
        if (source is null || !source.CanCreate || source.ReadOnly || store is null) return;
        var local = store.List().Where(i => i.Kind == (notes ? "Note" : "Task") && (notes || !i.Completed)).ToArray();
        // A marker file per kind in the store root. It is written before the question is asked, so
        // the offer appears once even when the answer is No; if the marker cannot be written, the
        // offer is skipped.
        string marker = Path.Combine(store.Root, (notes ? "notes" : "tasks") + "-move-offered.txt");
        if (local.Length == 0 || File.Exists(marker) || !IsVisible) return;
        try { File.WriteAllText(marker, DateTime.Now.ToString("o")); }
        catch (IOException) { return; }
        if (MessageBox.Show(Window.GetWindow(this),
            $"{local.Length} {Things} are saved only on this computer. Move them to {source.Label} so they sync with webmail and your phone?\n\nThey are copied to the server first; the copies here are removed only after the server confirms each one.",
            $"Move {Things} to the server", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _ = MoveToServerAsync(local);
    }

    /// <summary>
    /// Uploads the items one at a time, directly through the source and outside serverGate and
    /// pendingSaves. A failure is counted and the loop continues with the next item. The return
    /// value is the number moved.
    /// </summary>
    internal async Task<int> MoveToServerAsync(IReadOnlyList<OrganizerItem> local)
    {
        var source = server;
        if (source is null || store is null) return 0;
        int moved = 0, failed = 0;
        foreach (var item in local)
        {
            status.Text = $"Moving {Things} to the server… {moved + failed + 1} of {local.Count}";
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                // The server copy is a new file with a fresh id; only after it
                // is confirmed does this computer's copy become the archived
                // backup (no create-then-delete window to lose it in).
                await Task.Run(() => source.SaveAsync(item with { ServerFile = null, Id = Guid.NewGuid() }, cts.Token));
                // Runs only after SaveAsync returned without throwing, so the local copy is
                // archived only once the server copy exists.
                store.Save(item with { Archived = true });
                moved++;
            }
            catch (Exception) { failed++; }
        }
        Reload();
        Changed?.Invoke();
        status.Text = $"{moved} {Things} moved to the server." + (failed > 0 ? $" {failed} could not be moved and stay here." : "");
        return moved;
    }

    /// <summary>
    /// Applies the change to the current selection; with no selection it does nothing. Errors from
    /// the change or from Save go to the status line.
    /// </summary>
    private void Change(Func<OrganizerItem, OrganizerItem> change)
    {
        if (SelectedItem is not { } item) return;
        try { Save(change(item)); }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    internal void FollowUp(string choice)
    {
        var (start, due) = TaskSchedule.FollowUp(choice, DateTime.Today);
        // Reopens the task with the new start and due dates. When the due date comes back null,
        // RepeatDays is cleared too; otherwise it is kept.
        Change(i => i with { Start = start, Due = due, Completed = false, RepeatDays = due is null ? 0 : i.RepeatDays });
    }

    internal void QuickAdd()
    {
        string text = quickAdd.Text.Trim();
        // Ignores blank text and does nothing without a store. The task is saved at once, without
        // an editor, with status "Not Started".
        if (text.Length == 0 || store is null) return;
        Save(new OrganizerItem(Guid.NewGuid(), "Task", text, "", null, null, "Normal", false, 0, 0, false, null, null, "Not Started", 0));
        quickAdd.Text = "";
    }
    #endregion

    /// <summary>
    /// Server items are deleted on the server after confirmation. Local items are not removed but
    /// saved as Archived, which keeps the recovery copy the prompt mentions.
    /// </summary>
    private void DeleteSelected()
    {
        if (SelectedItem is not { } item) return;
        if (item.ServerFile is not null)
        {
            if (MessageBox.Show(Window.GetWindow(this), $"Delete \"{item.Title}\" from the server?", "Delete task", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                _ = DeleteOnServerAsync(item);
            return;
        }
        if (MessageBox.Show(Window.GetWindow(this), $"Delete \"{item.Title}\"? A recovery copy is kept on this computer.",
            notes ? "Delete note" : "Delete task", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            Save(item with { Archived = true });
    }

    /// <summary>
    /// A null item becomes a blank one of the current kind. The editor is modal, and after it
    /// closes the list reloads and Changed fires whatever the user did.
    /// </summary>
    private void Edit(OrganizerItem? item)
    {
        if (store is null) return;
        item ??= new OrganizerItem(Guid.NewGuid(), notes ? "Note" : "Task", "", "", null, null,
            "Normal", false, 0, 0, false, null, null, notes ? "" : "Not Started", 0);
        CreateEditor(item).ShowDialog();
        Reload();
        Changed?.Invoke();
    }

    // The editor for an item; items on the server, or new ones when the
    // server can create them, save and delete through the server.
    internal Window CreateEditor(OrganizerItem item)
    {
        // Both editors need a store, so Configure must have run. Items on the server, or new ones
        // the server can create, get Persist and Remove delegates that route through
        // SaveOnServerAsync and DeleteOnServerAsync; other items use the store given to the
        // editor.
        if (notes)
        {
            var noteEditor = new NoteForm(store!, item) { Owner = Window.GetWindow(this) };
            if (item.ServerFile is not null || (server?.CanCreate == true && store!.List().All(i => i.Id != item.Id)))
            {
                noteEditor.Persist = SaveOnServerAsync;
                noteEditor.Remove = DeleteOnServerAsync;
            }
            return noteEditor;
        }
        var editor = new TaskForm(store!, item) { Owner = Window.GetWindow(this) };
        if (item.ServerFile is not null || (server?.CanCreate == true && store!.List().All(i => i.Id != item.Id)))
        {
            editor.Persist = SaveOnServerAsync;
            editor.Remove = DeleteOnServerAsync;
            if (server is not null) editor.ShowWhere(server.Label);
        }
        return editor;
    }
}
