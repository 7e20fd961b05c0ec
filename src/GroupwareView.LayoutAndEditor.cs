/*
 * Builds a calendar and contacts panel in code: ribbons, a toolbar with calendar and contact
 * controls, a shared content grid, a detail pane and a status line. It also edits calendar
 * entries, tasks and contacts. EditItem uses the account kind and the row's file to choose one of
 * four stores: this computer, Microsoft Graph, a native Exchange item, or a DAV collection. It
 * then opens the edit window, saves through that path and resyncs. A save creates the cancellation
 * source that Cancel_Click cancels, and disposes it when done; ExecuteCommand routes text commands
 * to the same handlers the toolbar buttons use.
 */
using HtmlAgilityPack;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using DesktopMail.Core;
using Microsoft.Win32;
using MimeKit;

namespace DesktopMail;

/// <summary>A calendar and a contact list over the account's CalDAV/CardDAV,
/// Exchange or Microsoft 365 data in the item store.</summary>
public partial class GroupwareView : UserControl
{
    /// <summary>Preset reminder durations.</summary>
    internal static readonly (string Label, int? Minutes)[] ReminderChoices =
    [
        ("None", null),
        ("0 minutes", 0),
        ("5 minutes", 5),
        ("10 minutes", 10),
        ("15 minutes", 15),
        ("30 minutes", 30),
        ("1 hour", 60),
        ("2 hours", 120),
        ("4 hours", 240),
        ("8 hours", 480),
        ("0.5 days", 720),
        ("1 day", 1440),
        ("2 days", 2880),
        ("1 week", 10080),
    ];


    // Pale fills and matching bar colors for calendar events.
    private static readonly (SolidColorBrush Fill, SolidColorBrush Bar)[] Palette =
    [
        (Frozen("#C7E0F4"), Frozen("#0F6CBD")),
        (Frozen("#CFE8C0"), Frozen("#4E9A2A")),
        (Frozen("#FBE2C8"), Frozen("#C25E00")),
        (Frozen("#E3D7F2"), Frozen("#7B57B5")),
        (Frozen("#C6ECEA"), Frozen("#038387")),
        (Frozen("#F6D2D2"), Frozen("#B83B3B")),
    ];
    /// <summary>
    /// Thin separator brush for the bottom edge of the ribbons, the right edge of the navigation
    /// panes and the top edge of the detail pane.
    /// </summary>
    private static readonly SolidColorBrush Line = Frozen("#E1E1E1");

    private static readonly SolidColorBrush HalfLine = Frozen("#F0F0F0");
    private static readonly SolidColorBrush OutOfMonth = Frozen("#F7F7F7");
    private static readonly SolidColorBrush OffHours = Frozen("#F5F8FC");
    private static readonly SolidColorBrush SelectedFill = Frozen("#CDE6F7");
    private static readonly SolidColorBrush Accent = Frozen("#0F6CBD");
    private static readonly SolidColorBrush Ink = Frozen("#1B1B1B");
    private static readonly SolidColorBrush Muted = Frozen("#616161");
    private static readonly SolidColorBrush NowLine = Frozen("#C4314B");
    private static readonly SolidColorBrush White = Frozen("#FFFFFF");
    /// <summary>
    /// Parsed once when the type is first used, so malformed XAML here surfaces as a type
    /// initialization failure. A Tag of "on" marks a toggled button with a grey fill and border; a
    /// disabled button fades to 40% opacity.
    /// </summary>
    internal static readonly Style RibbonStyle = (Style)System.Windows.Markup.XamlReader.Parse(
        """
        <Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>
         <Setter Property='Foreground' Value='#1B1B1B'/><Setter Property='Padding' Value='6,4'/><Setter Property='Margin' Value='0'/><Setter Property='FontSize' Value='13'/>
         <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>
          <Border x:Name='Chrome' Background='Transparent' BorderBrush='Transparent' BorderThickness='1' CornerRadius='4' Padding='{TemplateBinding Padding}'>
           <ContentPresenter VerticalAlignment='Center'/></Border>
          <ControlTemplate.Triggers>
           <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Chrome' Property='Background' Value='#F0F0F0'/></Trigger>
           <Trigger Property='IsPressed' Value='True'><Setter TargetName='Chrome' Property='Background' Value='#E0E0E0'/></Trigger>
           <Trigger Property='Tag' Value='on'><Setter TargetName='Chrome' Property='Background' Value='#E6E6E6'/><Setter TargetName='Chrome' Property='BorderBrush' Value='#C8C8C8'/></Trigger>
           <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.4'/></Trigger>
          </ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter>
        </Style>
        """);

    /// <summary>
    /// Static and writable, so one value holds for every instance of the view.
    /// </summary>
    internal static TimeSpan ContactsRefreshAge = TimeSpan.FromHours(1);

    /// <summary>
    /// These fields are assigned only in InitializeComponent; the null-forgiving initializers mean
    /// nothing may touch them before it has run.
    /// </summary>
    internal RowDefinition DetailRow = null!;
    internal Border CalendarRibbon = null!;
    internal WrapPanel CalendarRibbonPanel = null!;
    internal Border ContactsRibbon = null!;
    internal WrapPanel ContactsRibbonPanel = null!;
    internal StackPanel GenericToolbar = null!;
    internal TextBlock Heading = null!;
    internal Button NewAction = null!;
    internal Button EditAction = null!;
    internal Button ReminderAction = null!;
    internal Button RemoveAction = null!;
    internal Button ImportAction = null!;
    internal Button EmailAction = null!;
    internal Button SyncAction = null!;
    internal Button CancelAction = null!;
    internal ComboBox ContactMode = null!;
    internal ComboBox CalendarMode = null!;
    internal StackPanel CalendarControls = null!;
    internal TextBlock PeriodLabel = null!;
    internal TextBlock ContactsSummary = null!;
    internal TextBox SearchBox = null!;
    internal Grid ContentHost = null!;
    internal Border CalendarNav = null!;
    internal Border ContactsNav = null!;
    internal Button AddContactRow = null!;
    internal DataGrid ItemsGrid = null!;
    internal ListBox ContactCards = null!;
    internal Border CalendarSurface = null!;
    internal Grid CalendarHost = null!;
    internal TextBox Details = null!;
    internal Border ContactCard = null!;
    internal TextBlock Status = null!;
    internal TextBlock WorkHours = null!;

    // The account shown, and which of its lists: contacts, server tasks, or else the calendar.
    private AccountSettings? account;
    private MessageStorage? storage;
    private bool contacts, tasks;
    // Set while a sync, save or delete runs (IsBusy); the calendar's own source belongs to the
    // render in progress, and each render bumps the revision.
    private CancellationTokenSource? cancellation, calendarCancellation;
    private int calendarRevision;
    private string? calendarNotice;
    private bool offlineLoaded, syncingNav;
    private CalendarEntry? selectedEntry;
    private DateTime? selectedSlot;
    private (Border, Brush)? selectedSlotVisual;
    private IReadOnlyList<GroupwareRow>? listedRows;
    private System.Collections.IList? peopleSource;

    // Built with the calendar and contacts chrome, and the people view.
    private Button newButton = null!, newRecurringButton = null!, openButton = null!, reminderButton = null!, recurrenceButton = null!,
        deleteButton = null!, syncButton = null!, stopButton = null!, importButton = null!, exportButton = null!;
    private Button contactNew = null!, contactOpen = null!, contactDelete = null!, contactEmail = null!, contactSync = null!,
        contactStop = null!, contactImport = null!, contactExport = null!;
    private StackPanel contactFolders = null!, calendarList = null!;
    private System.Windows.Controls.Calendar navMonth1 = null!, navMonth2 = null!;
    private Grid peopleHost = null!;
    private ListBox peopleList = null!;
    private Border personCard = null!;

    // The contact views, named as on their ribbon buttons.
    internal const string PeopleView = "People", CardView = "Business Cards", PhoneView = "Phone";
    /// <summary>A month chip is 19 high; with its margins it takes the 21 that FitChips counts.</summary>
    private const double ChipHeight = 19;
    /// <summary>The height of a half-hour slot: an hour is 44 high.</summary>
    private const double SlotHeight = 22;

    /// <summary>Builds the ribbons, the toolbar, the lists, the calendar
    /// surface, the detail pane and the status line.</summary>
    public void InitializeComponent()
    {
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        DetailRow = new RowDefinition { Height = GridLength.Auto };
        root.RowDefinitions.Add(DetailRow);
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        Button Action(string label, RoutedEventHandler click)
        {
            var button = new Button { Content = label, Margin = new Thickness(0, 0, 4, 0), Padding = new Thickness(8, 3, 8, 3) };
            button.Click += click;
            return button;
        }

        void Place(UIElement element, int row, int column, Grid parent)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            parent.Children.Add(element);
        }

        CalendarRibbonPanel = new WrapPanel { Margin = new Thickness(4) };
        CalendarRibbon = new Border { Child = CalendarRibbonPanel, BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 1) };
        Place(CalendarRibbon, 0, 0, root);
        ContactsRibbonPanel = new WrapPanel { Margin = new Thickness(4) };
        ContactsRibbon = new Border { Child = ContactsRibbonPanel, BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 1) };
        Place(ContactsRibbon, 0, 0, root);

        GenericToolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 6, 8, 6) };
        Heading = new TextBlock { FontSize = 18, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        GenericToolbar.Children.Add(Heading);
        NewAction = Action("New", New_Click);
        GenericToolbar.Children.Add(NewAction);
        EditAction = Action("Edit", Edit_Click);
        GenericToolbar.Children.Add(EditAction);
        ReminderAction = Action("Reminder", Reminder_Click);
        GenericToolbar.Children.Add(ReminderAction);
        RemoveAction = Action("Remove", Remove_Click);
        GenericToolbar.Children.Add(RemoveAction);
        ImportAction = Action("Import", Import_Click);
        GenericToolbar.Children.Add(ImportAction);
        EmailAction = Action("Email", Email_Click);
        GenericToolbar.Children.Add(EmailAction);
        SyncAction = Action("Sync", Sync_Click);
        GenericToolbar.Children.Add(SyncAction);
        CancelAction = Action("Cancel", Cancel_Click);
        GenericToolbar.Children.Add(CancelAction);
        GenericToolbar.Children.Add(Action("Export", Export_Click));

        ContactMode = new ComboBox { Width = 90, Margin = new Thickness(8, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
        ContactMode.Items.Add("List");
        ContactMode.Items.Add("Cards");
        ContactMode.SelectionChanged += ContactMode_Changed;
        GenericToolbar.Children.Add(ContactMode);

        CalendarMode = new ComboBox { Width = 100, Margin = new Thickness(8, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
        CalendarMode.Items.Add("Agenda");
        CalendarMode.Items.Add("Day");
        CalendarMode.Items.Add("Work week");
        CalendarMode.Items.Add("Week");
        CalendarMode.Items.Add("Month");
        CalendarMode.Items.Add("Next 7 days");
        CalendarMode.SelectionChanged += CalendarMode_Changed;
        GenericToolbar.Children.Add(CalendarMode);

        CalendarControls = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 0) };
        CalendarControls.Children.Add(Action("Today", Today_Click));
        CalendarControls.Children.Add(Action("‹", PreviousPeriod_Click));
        CalendarControls.Children.Add(Action("›", NextPeriod_Click));
        PeriodLabel = new TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        CalendarControls.Children.Add(PeriodLabel);
        GenericToolbar.Children.Add(CalendarControls);

        ContactsSummary = new TextBlock { Foreground = Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        GenericToolbar.Children.Add(ContactsSummary);
        SearchBox = new TextBox { Width = 200, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        SearchBox.TextChanged += Search_Changed;
        GenericToolbar.Children.Add(SearchBox);
        Place(GenericToolbar, 1, 0, root);

        ContentHost = new Grid();
        ContentHost.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ContentHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        CalendarNav = new Border { BorderBrush = Line, BorderThickness = new Thickness(0, 0, 1, 0) };
        Place(CalendarNav, 0, 0, ContentHost);
        AddContactRow = Action("Add contact", New_Click);
        ContactsNav = new Border { Child = AddContactRow, BorderBrush = Line, BorderThickness = new Thickness(0, 0, 1, 0), Padding = new Thickness(6) };
        Place(ContactsNav, 0, 0, ContentHost);
        ItemsGrid = new DataGrid { IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, AutoGenerateColumns = false };
        // Columns 0-5 are the calendar and task list; from 6 on, the phone list of contacts.
        foreach (var (header, path) in new[] { ("Type", "Kind"), ("Name / Subject", "Title"), ("When", "When"), ("Email", "Email"), ("Phone", "Phone"), ("Location / Company", "Location"),
                     ("Full Name", "Title"), ("Job Title", "Card.JobTitle"), ("Company", "Location"), ("Business Phone", "Card.BusinessPhone"), ("Mobile Phone", "Card.MobilePhone"), ("Home Phone", "Card.HomePhone"), ("E-mail", "Email") })
            ItemsGrid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) });
        ItemsGrid.PreviewMouseDoubleClick += Item_DoubleClick;
        ItemsGrid.SelectionChanged += Selection_Changed;
        Place(ItemsGrid, 0, 1, ContentHost);
        ContactCards = new ListBox { BorderThickness = new Thickness(0) };
        // The business cards show the rows of the grid, and share its selection.
        ContactCards.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ItemsGrid.ItemsSource)) { Source = ItemsGrid });
        ContactCards.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedItemProperty, new Binding(nameof(ItemsGrid.SelectedItem)) { Source = ItemsGrid, Mode = BindingMode.TwoWay });
        ScrollViewer.SetHorizontalScrollBarVisibility(ContactCards, ScrollBarVisibility.Disabled);
        ContactCards.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
        ContactCards.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse("""
            <DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>
             <Border Width='240' Margin='6' Padding='10,8' BorderBrush='#E1E1E1' BorderThickness='1' Background='White'>
              <StackPanel><TextBlock Text='{Binding Title}' FontWeight='SemiBold' Foreground='#0F6CBD' TextTrimming='CharacterEllipsis'/>
               <TextBlock Text='{Binding Subtitle}' Foreground='#616161' TextTrimming='CharacterEllipsis'/>
               <TextBlock Text='{Binding Email}' TextTrimming='CharacterEllipsis'/><TextBlock Text='{Binding Phone}'/></StackPanel></Border></DataTemplate>
            """);
        ContactCards.PreviewMouseDoubleClick += Item_DoubleClick;
        Place(ContactCards, 0, 1, ContentHost);
        CalendarHost = new Grid();
        CalendarSurface = new Border { Child = CalendarHost, Background = White };
        Place(CalendarSurface, 0, 1, ContentHost);
        Place(ContentHost, 2, 0, root);

        Details = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(8) };
        Place(Details, 3, 0, root);
        ContactCard = new Border { BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(8) };
        Place(ContactCard, 3, 0, root);

        Status = new TextBlock { Foreground = Muted, Margin = new Thickness(8, 4, 8, 4), TextTrimming = TextTrimming.CharacterEllipsis };
        Place(Status, 4, 0, root);
        // The time at the foot of the scrolled day or week grid.
        WorkHours = new TextBlock { Foreground = Muted, Margin = new Thickness(8, 4, 8, 4), HorizontalAlignment = HorizontalAlignment.Right };
        Place(WorkHours, 4, 0, root);

        Content = root;
    }

    /// <summary>Converts a string to its first letter for grouping.</summary>
    private sealed class LetterConverter : IValueConverter
    {
        /// <summary>
        /// A null or non-string value is treated as an empty string before LetterOf picks the
        /// grouping letter.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c) =>
            LetterOf(value as string ?? "");
        /// <summary>
        /// Returning Binding.DoNothing leaves the source untouched if the binding ever writes back.
        /// </summary>
        public object ConvertBack(object value, Type t, object p, CultureInfo c) => Binding.DoNothing;
    }

    /// <summary>
    /// A null row means a new item, and imported supplies its text instead of a file. Being async
    /// void, it catches every failure itself and reports it in the status line and a message box.
    /// The optional values only preset the editor.
    /// </summary>
    private async void EditItem(GroupwareRow? row = null, string? imported = null, bool focusReminder = false, DateTime? initialDay = null, DateTime? initialStart = null, DateTime? initialEnd = null, bool initialAllDay = false, bool openRecurrence = false)
    {
        // Returns without a word while a save runs, so a second editor cannot start a competing
        // write.
        if (account is null || storage is null || IsBusy) return;
        try
        {
            // Tasks are never local. A new contact is local only when the store has no contact
            // collections. A new calendar item is local only when it is not imported, the account
            // is neither Exchange nor Microsoft 365, and no collection takes events; a collection
            // with no component list counts as taking events. An existing row is local when the
            // local store holds its file.
            bool local = contacts
                ? row is null ? service.Collections(storage, true).Count == 0 : LocalContacts.Contains(storage, row.File)
                : !tasks && (row is null
                    ? imported is null && !account.IsEws && !account.IsMicrosoft365 && !service.Collections(storage, false).Any(c => c.Components is null || c.Components.Length == 0 || c.Components.Contains("VEVENT"))
                    : LocalCalendar.Contains(storage, row.File));
            // Microsoft edits a real event in place by its Graph identity.
            // Contacts remain read-only there.
            bool graph = account.IsMicrosoft365 && !contacts && !tasks && !local && imported is null;
            // On Microsoft 365, contacts, tasks and imported text that are not local have no
            // writable path, so they are refused here.
            if (account.IsMicrosoft365 && !local && !graph)
                throw new InvalidOperationException(MicrosoftReadOnlyMessage);
            // For a new item with nothing imported, text is null and is handed to the editor as
            // such.
            string text = row is not null ? File.ReadAllText(row.File) : imported!;
            // An existing Graph event needs its Graph identity; a row that has none yet is refused
            // below until a sync supplies it.
            string? graphId = graph && row is not null ? GraphEventId(row) : null;
            if (graph && row is not null && graphId is null)
                throw new InvalidOperationException("Sync the calendar before editing this item.");
            // The text is not null check skips new items, which have no text to inspect.
            if (graph && text is not null && IsMicrosoftInvitation(text))
                throw new InvalidOperationException("This is an invitation from another organizer. Only its organizer may change the details. You can still change your reminder or delete it from your calendar (right-click).");
            // Null for new items and for rows with no native Exchange record.
            var nativeItem = row is null ? null : EwsCalendarService.Item(storage, row.File);
            // Exchange-native when the account is Exchange, the view is the calendar, and either
            // the item is new and not imported or the row has a native record. An imported file
            // therefore falls to the DAV path.
            bool native = account.IsEws && !contacts && !tasks &&
                (row is null ? imported is null : nativeItem is not null);
            // Only the organizer's copy of an Exchange meeting may be edited; an attendee's copy
            // is refused before any editor opens.
            if (nativeItem?.Meeting == true && !nativeItem.Organizer)
                throw new InvalidOperationException("This is an invitation from another organizer. Its meeting details sync from the server; only its organizer may change them.");
            // A DAV resource is needed only to update an existing item on the DAV path; if the
            // store has none, the row was never synced and editing stops.
            DavResource? resource = local || native || graph || row is null ? null :
                service.Resource(storage, contacts, row.File) ??
                throw new InvalidOperationException("Sync this item before editing.");
            // Native and Graph edits offer one synthetic event collection, so the destination list
            // always contains exactly one entry for them.
            var collections = native
                ? new[] { new DavCollection("ews:calendar", "Calendar", ["VEVENT"]) }
                : graph
                    ? new[] { new DavCollection("graph:calendar", "Calendar", ["VEVENT"]) }
                    : service.Collections(storage, contacts);
            // Contacts keep every collection, tasks keep those listing VTODO, and events keep
            // those listing VEVENT or no components at all. The organizer flag is set for a native
            // organizer item and for any Graph edit. Delete is offered only for an existing row
            // that did not come from an import.
            var editor = new GroupwareEditWindow(contacts, text,
                [.. collections.Where(c => contacts || (tasks
                    ? c.Components?.Contains("VTODO") == true
                    : c.Components is null || c.Components.Length == 0 || c.Components.Contains("VEVENT")))],
                row is null, tasks, focusReminder, local, initialDay,
                nativeItem?.Organizer == true || graph, nativeItem?.File, initialStart, initialEnd, initialAllDay, account.EmailAddress)
            { Owner = Window.GetWindow(this), AllowDelete = row is not null && imported is null };
            // ShowDialog blocks until the window closes, so opening the recurrence editor is
            // deferred to the window's Loaded event.
            if (openRecurrence)
                editor.Loaded += (_, _) => editor.OpenRecurrence();
            bool? accepted = editor.ShowDialog();
            // A delete from the editor skips saving: calendar entries go through DeleteEntry,
            // contacts and tasks through RemoveRow.
            if (editor.DeleteRequested && row is not null)
            {
                if (!contacts && !tasks) DeleteEntry(EntryFromRow(row));
                else RemoveRow(row);
                return;
            }
            // Cancel, or an editor that produced no payload, ends here with nothing written.
            if (accepted != true || editor.Payload is null) return;
            if (local)
            {
                // For a saved event, displayDay moves the view to the start date read back from
                // the payload before Reload redraws it.
                if (contacts) { LocalContacts.Save(storage, editor.Payload, row?.File); Status.Text = "Contact saved on this computer."; }
                else { LocalCalendar.Save(storage, editor.Payload, row?.File); displayDay = GroupwareEditor.Read(editor.Payload, false, false, false).Start.Date;
                    Status.Text = "Saved on this computer (this account has no calendar server)."; }
                Reload();
                // Save and New reopens a blank editor; the busy flag was never set on this path,
                // so the recursive call is not refused.
                if (editor.SaveAndNewRequested) EditItem(null, null);
                return;
            }
            // The source is created before SetBusy so Cancel_Click can stop this save; the finally
            // block disposes it and clears the field.
            cancellation = new CancellationTokenSource();
            SetBusy(true);
            // Separates a write the server never took from a refresh that failed after it, which
            // the catch reports differently.
            bool serverAccepted = false;
            try
            {
                var ct = cancellation.Token;
                Status.Text = "Saving to the server…";
                var destination = editor.Collection;
                string? payload = editor.Payload;
                if (graph)
                {
                    // New recurring Microsoft 365 appointments are refused before any request;
                    // edits to existing ones still go through.
                    if (row is null && editor.Recurrence is not null)
                        throw new InvalidOperationException(
                            "Recurring appointments for Microsoft 365 are created in Outlook or Outlook on the web for now. Single appointments and meetings can be created here.");
                    // Copied to locals so the background work keeps the values from the moment of
                    // the save even if the fields change meanwhile.
                    var acc = account;
                    var edit = editor.Edit;
                    // Read back from the writer after the create or update so the status can
                    // mention the meeting link.
                    string? joinUrl = null;
                    await Task.Run(() => GraphWriteAsync(acc, async (w, t) =>
                    {
                        if (graphId is not null) await w.UpdateAsync(graphId, edit, t);
                        else await w.CreateAsync(edit, t);
                        joinUrl = w.JoinUrl;
                    }, ct), ct);
                    serverAccepted = true;
                    displayDay = edit.Start.Date;
                    Status.Text = "Saved to Microsoft 365. Refreshing…";
                    // A Progress created on the UI thread posts each report back to it, so
                    // background sync text can update the status line.
                    var progress = new Progress<string>(s => Status.Text = s);
                    var st = storage;
                    await Task.Run(() => RefreshMicrosoftCalendarAsync(acc, st, progress, ct), ct);
                    Reload();
                    Status.Text = TeamsSaveStatus(edit, joinUrl, row is null);
                }
                else
                {
                    if (native)
                    {
                        if (nativeItem is not null)
                        {
                            // A changed recurrence is sent first, as the ribbon's Recurrence command
                            // sends it; the item it returns carries the change key the save needs.
                            if (editor.RecurrenceChanged)
                                nativeItem = await Task.Run(() => new EwsCalendarService().SetRecurrenceAsync(account, storage, nativeItem, editor.Recurrence, editor.Edit.Start, editor.Edit.End, editor.Edit.AllDay, ct, EwsHandler), ct);
                            try { await Task.Run(() => new EwsCalendarService().SaveAsync(account, storage, nativeItem, editor.Edit, ct), ct); }
                            // With only the recurrence changed, the other fields have nothing left to send.
                            catch (InvalidOperationException ex) when (editor.RecurrenceChanged && ex.Message == "No changes to save.") { }
                        }
                        else
                            await Task.Run(() => new EwsCalendarService().CreateAsync(account, storage, editor.Edit, ct, editor.Recurrence), ct);
                    }
                    else
                    {
                        // For a new item, resource is null and destination is the collection
                        // chosen in the editor.
                        await Task.Run(() => service.SaveAsync(account, storage, contacts, resource, destination, payload, ct, tasks), ct);
                    }
                    serverAccepted = true;
                    SearchBox.Text = "";
                    if (!contacts && !tasks)
                        displayDay = GroupwareEditor.Read(editor.Payload, false, false, native).Start.Date;
                    Reload();
                    serverAccepted = true; Status.Text = "Saved to the server. Refreshing…";
                    var progress = new Progress<string>(s => Status.Text = s);
                    // The sync result is discarded; the view reloads from the store and then asks
                    // it whether changes still await confirmation.
                    _ = await Task.Run(() => native
                        ? new EwsCalendarService().SyncAsync(account, storage, progress, ct)
                        : service.SyncAsync(account, storage, contacts, progress, ct), ct);
                    Reload();
                    // A count above zero means the server took the write but a later listing has
                    // not shown it yet.
                    Status.Text = service.PendingAccepted(storage, contacts) > 0 ? "Saved. The server has not confirmed it yet; Sync checks again." : "Saved to the server.";
                    // Only a new Exchange meeting with attendees gets the invitation note prefixed
                    // to the status.
                    if (native && nativeItem is null && EwsCalendarService.HasAttendees(editor.Edit))
                        Status.Text = "Meeting saved and invitations sent by the server. " + Status.Text;
                }
            }
            catch (Exception ex)
            {
                // Three cases: the write succeeded but the refresh failed, Microsoft 365 rejected
                // the write, or a DAV or Exchange write went unconfirmed, which points to the
                // recovery copy.
                Status.Text = serverAccepted ? "Saved to the server, but the list could not be refreshed; use Sync. " + ex.Message :
                    graph ? "Microsoft 365 did not confirm the change: " + ex.Message :
                    "Save was not confirmed. Check the server before retrying. Check the account Calendar/Contacts EditedCopies folder for a recovery copy. " + ex.Message;
                // Graph failures also raise a message box, because Microsoft 365 refusals often
                // need explaining.
                if (graph && !serverAccepted)
                    MessageBox.Show(Window.GetWindow(this), Status.Text, "Microsoft 365 calendar", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally { cancellation.Dispose(); cancellation = null; SetBusy(false); }
            // Save and New opens another editor only after the server accepted the first item.
            if (editor.SaveAndNewRequested && serverAccepted)
                EditItem(null, null);
        }
        catch (Exception ex)
        {
            // Catches the refusals thrown before saving, such as read-only, unsynced or invitation
            // items, as well as any failure while opening the editor.
            Status.Text = ex.Message;
            MessageBox.Show(Window.GetWindow(this), ex.Message, "Cannot edit item", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void Email_Click(object sender, RoutedEventArgs e)
    {
        if (account is null || storage is null || ItemsGrid.SelectedItem is not GroupwareRow row)
            return;
        // MimeKit parses the row's primary address; an empty or malformed one stops here with a
        // status message.
        if (!MailboxAddress.TryParse(row.Email, out var address))
        {
            Status.Text = "This contact has no valid primary email.";
            return;
        }
        // Opens a compose window for the current account with the To box prefilled with the parsed
        // address.
        new ComposeWindow(account, storage, null, null, null, new SettingsStore().VisibleAccounts())
            { Owner = Window.GetWindow(this), ToBox = { Text = address.ToString() } }.ShowDialog();
    }

    /// <summary>
    /// Only a save started by EditItem holds this source; when nothing runs it is null and the
    /// click does nothing.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => cancellation?.Cancel();

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (ItemsGrid.SelectedItem is not GroupwareRow row) return;
        // Contacts default to a vCard name and filter, and everything else to iCalendar.
        var save = new SaveFileDialog { FileName = contacts ? "contact.vcf" : "calendar.ics", Filter = contacts ? "vCard|*.vcf" : "iCalendar|*.ics", OverwritePrompt = true };
        if (save.ShowDialog() != true) return;
        // The stored file is copied as it is, overwriting the target because the dialog already
        // asked.
        try { File.Copy(row.File, save.FileName, true); Status.Text = "Exported. A recurring series is exported with all its occurrences."; }
        catch (Exception ex) { Status.Text = "Export failed: " + ex.Message; }
    }

    /// <summary>Toolbar commands for whichever list is showing.</summary>
    public void ExecuteCommand(string command)
    {
        // "list" maps to the phone view, "cards" to business cards and "people" to the people
        // view.
        if (command is "list" or "cards" or "people")
        {
            SetContactView(command == "cards" ? CardView : command == "people" ? PeopleView : PhoneView);
            return;
        }
        // The index matches the CalendarMode items: "agenda" is 0 and "month" is 4. Next 7 days,
        // at index 5, has no command word.
        int mode = Array.IndexOf(["agenda", "day", "workweek", "week", "month"], command);
        if (mode >= 0)
        {
            CalendarMode.SelectedIndex = mode;
            return;
        }
        var click = new RoutedEventArgs();
        // Any other word, "reminder" included, matches no case and is ignored.
        switch (command)
        {
            case "new": New_Click(this, click); break;
            case "edit": Edit_Click(this, click); break;
            case "remove": Remove_Click(this, click); break;
            case "sync": Sync_Click(this, click); break;
            case "import": Import_Click(this, click); break;
            case "export": Export_Click(this, click); break;
        }
    }

    private void ContactMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes before the grid and cards are built, and while the calendar or
        // tasks are shown.
        if (ItemsGrid is null || ContactCards is null || !contacts) return;
        // Index 1 is "Cards"; any other choice, including no selection, gives the phone list. The
        // people view cannot be chosen from this box.
        SetContactView(ContactMode.SelectedIndex == 1 ? CardView : PhoneView);
    }
}
