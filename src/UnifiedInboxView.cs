/*
 * Builds a three-column view that merges mail from several accounts into one date-grouped list,
 * with a reading pane and an overlay that can hold a compose editor. ReloadAsync asks the host
 * window for its account sources, runs the combined query on a background thread, and Fill
 * replaces the observable rows that the grouped list shows. A selection change runs
 * ShowSelectedAsync, which fills the header, fetches a header-only message first, renders the
 * preview and attachment cards, and asks the host to mark an unread message read. Two counters,
 * one for reloads and one for previews, let a late background result be dropped once a newer
 * request has started. Toolbar and More-menu actions find the selected row's account source by
 * storage identity, or hand replies and deletes to the host.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using DesktopMail.Core;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using MimeKit;
using Path = System.Windows.Shapes.Path;

namespace DesktopMail;

/// <summary>
/// The combined Inbox: every account's newest mail in one list. Read state, Snooze and Delete
/// act on the account each message came to, and every reply goes out from that account.
/// </summary>
internal sealed class UnifiedInboxView : Grid
{
    /// <summary>
    /// Owning window: supplies the account sources, the status bar text, replies, deletes and the
    /// closing of the compose overlay.
    /// </summary>
    private readonly MainWindow host;
    /// <summary>
    /// Backing store for the grouped list built in the constructor; Fill, Select, Snooze and Delete
    /// change it in place and the list follows through change notification.
    /// </summary>
    private readonly ObservableCollection<AccountMail> rows = [];
    private readonly ListBox list = new()
    { BorderThickness = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch, Name = "AllInboxesList" };
    private readonly TextBlock title = new() { Text = "All Inboxes", FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(0x24, 0x24, 0x24)) };
    private readonly TextBlock count = new() { Foreground = new SolidColorBrush(Color.FromRgb(0x60, 0x5E, 0x5C)), Margin = new Thickness(0, 2, 0, 6) };
    /// <summary>
    /// All and Unread sit in the same parent panel, so they form one radio group; checking either
    /// one triggers a reload with that filter.
    /// </summary>
    private readonly RadioButton all = new() { Content = "All", IsChecked = true, Margin = new Thickness(0, 0, 14, 0) };
    private readonly RadioButton unread = new() { Content = "Unread" };
    private readonly TextBlock subject = new()
    { FontSize = 20, FontFamily = new FontFamily("Segoe UI"), Foreground = new SolidColorBrush(Color.FromRgb(0x24, 0x24, 0x24)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 0, 12), Name = "AllInboxesSubject" };
    private readonly Border avatar = new()
    { Width = 46, Height = 46, CornerRadius = new CornerRadius(23), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 12, 0) };
    private readonly TextBlock initials = new() { Foreground = Brushes.White, FontSize = 17, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock from = new()
    { FontSize = 15, Foreground = new SolidColorBrush(Color.FromRgb(0x24, 0x24, 0x24)), TextWrapping = TextWrapping.Wrap, Name = "AllInboxesFrom" };
    private readonly TextBlock to = new()
    { FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(0x42, 0x42, 0x42)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) };
    private readonly TextBlock when = new()
    { FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(0x61, 0x61, 0x61)), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock received = new()
    { TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0x5A, 0x9E)), Margin = new Thickness(0, 0, 0, 8) };
    private readonly WrapPanel attachments = new() { Margin = new Thickness(0, 0, 0, 0) };
    private readonly StackPanel actions = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
    /// <summary>
    /// Opens the context menu built by ShowMoreMenu; it stays enabled with no selection, and the
    /// menu then simply does not open.
    /// </summary>
    private readonly Button more = new()
    {
        Width = 36, Height = 34, Margin = new Thickness(8, 0, 0, 0), Content = "•••", FontWeight = FontWeights.Bold,
        FontSize = 12, Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(0xC8, 0xC8, 0xC8)),
        ToolTip = "More actions"
    };
    /// <summary>
    /// Header, sender row, received line, attachment cards and HTML preview, laid out in the rows
    /// added in the constructor.
    /// </summary>
    private readonly Grid reading = new() { Margin = new Thickness(20, 14, 20, 6) };
    /// <summary>
    /// Placeholder that shares the reading cell with the reading grid and the compose host; the
    /// visibility settings decide which one shows.
    /// </summary>
    private readonly TextBlock empty = new() { Text = "Select an item to read", FontSize = 18, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush(Color.FromRgb(0x70, 0x70, 0x70)) };
    private readonly HtmlPreview preview = new() { Margin = new Thickness(0, 14, 0, 0) };
    /// <summary>
    /// Its Content doubles as the compose flag: non-null while a draft is shown, null after
    /// HideCompose.
    /// </summary>
    private readonly ContentControl composeHost = new() { Visibility = Visibility.Collapsed, Name = "AllInboxesCompose" };
    /// <summary>
    /// Assigned in the constructor, so it is set before any caller can read ReadingWidth.
    /// </summary>
    private Grid readingColumn = null!;
    /// <summary>
    /// File path of the message the open draft answers, or null when no draft is open; the
    /// selection handler compares it to the new selection and closes the draft when they differ.
    /// </summary>
    private string composeSource;
    /// <summary>
    /// Per-account message limit passed to the combined query; starts at 100 and only grows, by 100
    /// per Show older mail click, so the second click asks for 300.
    /// </summary>
    private int perAccount = 100;
    /// <summary>
    /// Bumped by each ShowSelectedAsync call; a preview load finishes its work only if this still
    /// holds the value it took.
    /// </summary>
    private int revision;
    /// <summary>
    /// Bumped by each ReloadAsync call; a finished query fills the list only if no later reload has
    /// bumped it since.
    /// </summary>
    private int reloadRevision;

    /// <summary>
    /// ActualWidth stays 0 until the reading column has been laid out.
    /// </summary>
    internal double ReadingWidth => readingColumn?.ActualWidth ?? 0;

    internal bool Composing => composeHost.Content != null;

    /// <summary>
    /// The draft takes the reading area's place. The selection is left alone, so HideCompose can
    /// show the same message again.
    /// </summary>
    internal void ShowCompose(FrameworkElement content, string source)
    {
        composeSource = source;
        composeHost.Content = content;
        composeHost.Visibility = Visibility.Visible;
        reading.Visibility = Visibility.Hidden;
        empty.Visibility = Visibility.Hidden;
    }

    internal void HideCompose()
    {
        composeSource = null;
        composeHost.Content = null;
        composeHost.Visibility = Visibility.Collapsed;
        // Closing the draft shows the current selection again. This also bumps the revision, so
        // any pending preview load is dropped.
        _ = ShowSelectedAsync();
    }

    /// <summary>
    /// Read-only view of the same collection the list displays, so it reflects the latest Fill,
    /// Select or removal.
    /// </summary>
    internal IReadOnlyList<AccountMail> Rows => rows;

    /// <summary>
    /// Null when nothing is selected, and also when the selected item is not an AccountMail.
    /// </summary>
    internal AccountMail Selected => list.SelectedItem as AccountMail;

    /// <summary>
    /// Column 0 holds the list (500 px wide, at least 300), column 1 a 5 px splitter, and column 2
    /// the reading area, which takes the remaining width but never less than 260.
    /// </summary>
    public UnifiedInboxView(MainWindow host)
    {
        this.host = host;
        Background = Brushes.White;
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(500), MinWidth = 300 });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
        ColumnDefinitions.Add(new ColumnDefinition { MinWidth = 260 });

        // This local DockPanel named list hides the ListBox field, which is why the ListBox is
        // reached as this.list for the rest of the constructor.
        var list = new DockPanel { Margin = new Thickness(12, 6, 0, 0) };
        var topics = new StackPanel();
        DockPanel.SetDock(topics, Dock.Top);
        list.Children.Add(topics);
        topics.Children.Add(title);
        topics.Children.Add(count);
        // Refresh is docked right and added before the radio buttons, so it keeps the right edge
        // and the buttons flow from the left.
        var controls = new DockPanel { Margin = new Thickness(0, 0, 8, 6) };
        topics.Children.Add(controls);
        var refresh = new Button
        {
            Content = "Refresh",
            Padding = new Thickness(8, 2, 8, 2),
            ToolTip = "Show the newest mail saved on this computer (F5)"
        };
        DockPanel.SetDock(refresh, Dock.Right);
        controls.Children.Add(refresh);
        controls.Children.Add(all);
        controls.Children.Add(unread);
        // Checked fires only on the button that becomes checked, so switching filters runs one
        // reload, and that reload drops the current selection.
        all.Checked += async (_, _) => await ReloadAsync();
        unread.Checked += async (_, _) => await ReloadAsync();
        // The keepSelection flag makes the reload reselect the same message by file path once the
        // new rows are in.
        refresh.Click += async (_, _) => await ReloadAsync(true);
        // A bigger limit asked from the database, not a shorter list shipped to the screen.
        var older = new Button
        {
            Content = "Show older mail",
            Margin = new Thickness(0, 6, 8, 8),
            Padding = new Thickness(8, 3, 8, 3),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The limit is raised before the reload reads it; the reload keeps the selection, so
        // reading is not interrupted.
        older.Click += async (_, _) => { perAccount += 100; await ReloadAsync(true); };
        // Docked bottom and added before the ListBox, so the ListBox, as the last child, fills the
        // space between the header and this button.
        DockPanel.SetDock(older, Dock.Bottom);
        list.Children.Add(older);

        // Groups rows by Mail.DateGroup. No sort is added, so items keep the order they have in
        // rows and each group header shows its group name and item count.
        var order = new ListCollectionView(rows);
        order.GroupDescriptions.Add(new PropertyGroupDescription("Mail.DateGroup"));
        this.list.ItemsSource = order;
        this.list.ItemTemplate = RowTemplate();
        // The shared MailItem container style is used only when the host can find it; otherwise
        // the default ListBoxItem look stays.
        if (host.TryFindResource("MailItem") is Style itemStyle)
        {
            this.list.ItemContainerStyle = itemStyle;
        }
        this.list.GroupStyle.Add(new GroupStyle
        {
            ContainerStyle = (Style)XamlReader.Parse(
                "<Style TargetType=\"GroupItem\" xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
                "<Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"GroupItem\">\n  <Expander IsExpanded=\"True\" Background=\"#F0F0F0\" Margin=\"0,2\"><Expander.Header><StackPanel Orientation=\"Horizontal\"><TextBlock Text=\"{Binding Name}\" FontFamily=\"Segoe UI\" FontSize=\"13\" FontWeight=\"Bold\"/><TextBlock Text=\"{Binding ItemCount, StringFormat='  ({0})'}\" FontSize=\"13\" FontWeight=\"Bold\" Foreground=\"#0059A6\"/></StackPanel></Expander.Header><ItemsPresenter/></Expander>\n</ControlTemplate></Setter.Value></Setter></Style>")
        });
        // With horizontal scrolling off, rows are held to the list's width, so the
        // CharacterEllipsis trimming in the row template takes effect.
        ScrollViewer.SetHorizontalScrollBarVisibility(this.list, ScrollBarVisibility.Disabled);
        list.Children.Add(this.list);
        Children.Add(list);

        // Sits in column 1 and resizes the list and reading columns, within their minimum widths.
        var splitter = new GridSplitter { HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent };
        Grid.SetColumn(splitter, 1);
        Children.Add(splitter);

        // Placeholder, reading grid and compose host share this one cell; later children draw on
        // top, and the visibility settings decide what the user sees.
        var readingHost = new Grid();
        Grid.SetColumn(readingHost, 2);
        Children.Add(readingHost);
        readingHost.Children.Add(empty);
        readingHost.Children.Add(reading);
        readingHost.Children.Add(composeHost);
        readingColumn = readingHost;
        // Rows 0 to 3 size to their content; row 4, which holds the preview, takes all the
        // remaining height.
        for (var i = 0; i < 6; i++)
        {
            reading.RowDefinitions.Add(new RowDefinition { Height = i == 4 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        }
        Grid.SetRow(subject, 0);
        reading.Children.Add(subject);
        // Three columns: avatar, then sender and recipients stretching, then the buttons and time
        // on the right.
        var fromRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        Grid.SetRow(fromRow, 1);
        reading.Children.Add(fromRow);
        fromRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fromRow.ColumnDefinitions.Add(new ColumnDefinition());
        fromRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        avatar.Child = initials;
        fromRow.Children.Add(avatar);
        var who = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(who, 1);
        who.Children.Add(from);
        who.Children.Add(to);
        fromRow.Children.Add(who);
        var stamp = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(stamp, 2);
        fromRow.Children.Add(stamp);
        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        stamp.Children.Add(buttonRow);
        stamp.Children.Add(when);
        var toolbar = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xC8, 0xC8, 0xC8)), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4), Background = Brushes.White,
            Child = actions
        };
        buttonRow.Children.Add(toolbar);
        buttonRow.Children.Add(more);
        // The first button gets no divider; Reply all and Forward each get a thin divider before
        // them. Each click answers the message selected at that moment.
        ResponseButton("Reply", "Reply from the account the message came to", "M 8,3 L 3,8 L 8,13 M 3,8 L 12,8 C 20,8 20,19 12,19", "#B044C6", ResponseKind.Reply);
        ResponseButton("Reply all", "Reply all from the account the message came to", "M 7,3 L 2,8 L 7,13 M 12,3 L 7,8 L 12,13 M 7,8 L 15,8 C 22,8 22,19 15,19", "#B044C6", ResponseKind.ReplyAll, true);
        ResponseButton("Forward", "Forward from the account the message came to", "M 2,11 L 21,11 M 14,4 L 21,11 L 14,18", "#168DCC", ResponseKind.Forward, true);
        AutomationProperties.SetName(more, "More actions");
        more.Click += (_, _) => ShowMoreMenu();
        var stamps = new StackPanel();
        Grid.SetRow(stamps, 2);
        stamps.Children.Add(received);
        reading.Children.Add(stamps);
        Grid.SetRow(attachments, 3);
        reading.Children.Add(attachments);
        Grid.SetRow(preview, 4);
        reading.Children.Add(preview);
        // Starts collapsed, so the placeholder shows until a message is selected.
        reading.Visibility = Visibility.Collapsed;
        // An open draft belongs to one message. Moving the selection to any other message, or to
        // none, first asks the host to close the draft; paths are compared case-insensitively.
        this.list.SelectionChanged += async (_, _) =>
        {
            if (composeSource != null && !string.Equals(Selected?.Mail.FilePath, composeSource, StringComparison.OrdinalIgnoreCase))
            {
                host.CloseAllInboxesCompose();
            }
            await ShowSelectedAsync();
        };
        // PreviewKeyDown tunnels, so the view sees keys before its children. Delete inside a
        // TextBox is left alone so it still edits text; elsewhere it deletes the selected message.
        PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.Delete && Selected != null && e.OriginalSource is not TextBox)
            {
                e.Handled = true;
                await DeleteSelectedAsync();
            }
            else if (e.Key == Key.F5)
            {
                e.Handled = true;
                // F5 reloads and keeps the current selection, the same as the Refresh button.
                await ReloadAsync(true)!;
            }
        };
    }

    /// Row styling mirrors the single-account list: account strip, unread accent, flag tint.
    private static DataTemplate RowTemplate()
    {
        // The template is parsed from XAML on each call. Every styling converter receives the
        // mail, the host window's FormattingEngine found by ancestor lookup, and IsRead and
        // Flagged, so a change to either of those re-evaluates the row's colours and weights.
        return (DataTemplate)XamlReader.Parse(
@"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" xmlns:local=""clr-namespace:DesktopMail;assembly=DesktopMail"">
  <Grid ToolTip=""{Binding Mail.CorrespondentAddress}""><Grid.Background><MultiBinding Converter=""{x:Static local:MailFormatConverter.Instance}"" ConverterParameter=""Background""><Binding Path=""Mail""/><Binding Path=""FormattingEngine"" RelativeSource=""{RelativeSource AncestorType={x:Type local:MainWindow}}""/><Binding Path=""IsSelected"" RelativeSource=""{RelativeSource AncestorType=ListBoxItem}""/><Binding Path=""Mail.IsRead""/><Binding Path=""Mail.Flagged""/></MultiBinding></Grid.Background>
    <Grid.ColumnDefinitions><ColumnDefinition Width=""3""/><ColumnDefinition Width=""*""/><ColumnDefinition Width=""Auto""/></Grid.ColumnDefinitions>
    <Grid.RowDefinitions><RowDefinition Height=""Auto""/><RowDefinition Height=""Auto""/><RowDefinition Height=""Auto""/><RowDefinition Height=""Auto""/></Grid.RowDefinitions>
    <Border Grid.RowSpan=""4"" Background=""{Binding Account.EmailAddress, Converter={x:Static local:AccountColour.Brush}}"" CornerRadius=""1"" Margin=""0,1""/>
    <TextBlock Grid.Column=""1"" Margin=""8,0,8,0"" Text=""{Binding Mail.CorrespondentName}"" FontSize=""14"" TextTrimming=""CharacterEllipsis""><TextBlock.Foreground><MultiBinding Converter=""{x:Static local:MailFormatConverter.Instance}"" ConverterParameter=""Sender""><Binding Path=""Mail""/><Binding Path=""FormattingEngine"" RelativeSource=""{RelativeSource AncestorType={x:Type local:MainWindow}}""/><Binding Path=""Mail.IsRead""/><Binding Path=""Mail.Flagged""/></MultiBinding></TextBlock.Foreground><TextBlock.FontWeight><MultiBinding Converter=""{x:Static local:MailFormatConverter.Instance}"" ConverterParameter=""SenderWeight""><Binding Path=""Mail""/><Binding Path=""FormattingEngine"" RelativeSource=""{RelativeSource AncestorType={x:Type local:MainWindow}}""/><Binding Path=""Mail.IsRead""/><Binding Path=""Mail.Flagged""/></MultiBinding></TextBlock.FontWeight><TextBlock.FontStyle><MultiBinding Converter=""{x:Static local:MailFormatConverter.Instance}"" ConverterParameter=""Style""><Binding Path=""Mail""/><Binding Path=""FormattingEngine"" RelativeSource=""{RelativeSource AncestorType={x:Type local:MainWindow}}""/><Binding Path=""Mail.IsRead""/><Binding Path=""Mail.Flagged""/></MultiBinding></TextBlock.FontStyle></TextBlock>
    <StackPanel Grid.Column=""2"" Orientation=""Horizontal"">
      <TextBlock Text=""&#xE723;"" FontFamily=""Segoe MDL2 Assets"" Margin=""0,0,6,0"" VerticalAlignment=""Center"" ToolTip=""Has attachments""><TextBlock.Style><Style TargetType=""TextBlock""><Setter Property=""Visibility"" Value=""Collapsed""/><Style.Triggers><DataTrigger Binding=""{Binding Mail.HasAttachments}"" Value=""True""><Setter Property=""Visibility"" Value=""Visible""/></DataTrigger></Style.Triggers></Style></TextBlock.Style></TextBlock>
      <TextBlock Text=""{Binding Mail.SizeLabel}"" FontSize=""11"" Foreground=""#605E5C"" Margin=""0,0,8,0"" VerticalAlignment=""Center"" ToolTip=""Message size, including attachments""/>
      <TextBlock Text=""{Binding Mail.CompactDate}"" FontSize=""11"" Foreground=""#465C75"" VerticalAlignment=""Center"" ToolTip=""{Binding Mail.DateDisplay}""/>
    </StackPanel>
    <TextBlock Grid.Row=""1"" Grid.Column=""1"" Grid.ColumnSpan=""2"" Margin=""8,2,0,0"" Text=""{Binding Mail.Subject}"" FontFamily=""Segoe UI"" FontSize=""13"" TextTrimming=""CharacterEllipsis""><TextBlock.Foreground><MultiBinding Converter=""{x:Static local:MailFormatConverter.Instance}"" ConverterParameter=""Subject""><Binding Path=""Mail""/><Binding Path=""FormattingEngine"" RelativeSource=""{RelativeSource AncestorType={x:Type local:MainWindow}}""/><Binding Path=""Mail.IsRead""/><Binding Path=""Mail.Flagged""/></MultiBinding></TextBlock.Foreground><TextBlock.FontWeight><MultiBinding Converter=""{x:Static local:MailFormatConverter.Instance}"" ConverterParameter=""Weight""><Binding Path=""Mail""/><Binding Path=""FormattingEngine"" RelativeSource=""{RelativeSource AncestorType={x:Type local:MainWindow}}""/><Binding Path=""Mail.IsRead""/><Binding Path=""Mail.Flagged""/></MultiBinding></TextBlock.FontWeight><TextBlock.FontStyle><MultiBinding Converter=""{x:Static local:MailFormatConverter.Instance}"" ConverterParameter=""Style""><Binding Path=""Mail""/><Binding Path=""FormattingEngine"" RelativeSource=""{RelativeSource AncestorType={x:Type local:MainWindow}}""/><Binding Path=""Mail.IsRead""/><Binding Path=""Mail.Flagged""/></MultiBinding></TextBlock.FontStyle>
      <TextBlock.Style><Style TargetType=""TextBlock""><Setter Property=""FontWeight"" Value=""Normal""/><Setter Property=""Foreground"" Value=""#000000""/><Style.Triggers><DataTrigger Binding=""{Binding Mail.IsRead}"" Value=""False""><Setter Property=""FontWeight"" Value=""Bold""/><Setter Property=""Foreground"" Value=""#0059A6""/></DataTrigger></Style.Triggers></Style></TextBlock.Style>
    </TextBlock>
    <TextBlock Grid.Row=""2"" Grid.Column=""1"" Grid.ColumnSpan=""2"" Margin=""8,2,0,0"" Text=""{Binding Mail.PreviewLine}"" Foreground=""#596B80"" FontSize=""12"" TextTrimming=""CharacterEllipsis""/>
    <TextBlock Grid.Row=""3"" Grid.Column=""1"" Grid.ColumnSpan=""2"" Margin=""8,2,0,0"" Text=""{Binding AccountLabel}"" FontSize=""11"" Foreground=""#605E5C"" TextTrimming=""CharacterEllipsis"" ToolTip=""The account this message came to; replies are sent from it""/>
  </Grid>
</DataTemplate>");
    }

    /// <summary>
    /// Adds one toolbar button that answers the selected message from the account it came to,
    /// drawn as a rounded arrow; a thin divider goes before it when asked.
    /// Delete, Snooze and Mark read live in the More menu, which names the account they act on.
    /// </summary>
    private void ResponseButton(string name, string tip, string path, string stroke, ResponseKind kind, bool divider = false)
    {
        // The divider is a 1 px border with no height set, so it takes the height of the toolbar
        // row.
        if (divider)
        {
            actions.Children.Add(new Border { Width = 1, Background = new SolidColorBrush(Color.FromRgb(0xC8, 0xC8, 0xC8)) });
        }
        // The automation name comes from the enum value, for example "AllInboxesReplyAll" for
        // ResponseKind.ReplyAll.
        var button = new Button
        {
            Width = 36, Height = 32, Padding = new Thickness(4),
            BorderThickness = new Thickness(0), Background = Brushes.White, ToolTip = tip,
            Name = "AllInboxes" + kind,
            Content = new Viewbox
            {
                Width = 20, Height = 20,
                Child = new Canvas { Width = 24, Height = 24, Children = { new Path
                {
                    // The 24-by-24 canvas is scaled by the 20 px Viewbox; the stroke colour is
                    // given as a string and turned into a brush here.
                    Data = Geometry.Parse(path), Stroke = (Brush)new BrushConverter().ConvertFromString(stroke),
                    StrokeThickness = 1.8, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round
                } } }
            }
        };
        AutomationProperties.SetName(button, name);
        // With no selection a click does nothing; otherwise the message selected at click time
        // goes to the host.
        button.Click += async (_, _) =>
        {
            if (Selected is { } item)
            {
                await host.RespondFromAccountAsync(item, kind);
            }
        };
        actions.Children.Add(button);
    }

    /// <summary>
    /// The menu is built anew on each open, so the read toggle label and the snooze labels match
    /// the current message and the current time.
    /// </summary>
    private void ShowMoreMenu()
    {
        if (Selected is not { } item)
        {
            return;
        }
        // Every entry acts on the account the selected message lives in.
        var menu = new ContextMenu { PlacementTarget = more, Placement = PlacementMode.Bottom };
        // Local helper: adds one entry that runs the given action when clicked, with an optional
        // tooltip.
        void Item(string header, Action action, string tip = null)
        {
            var entry = new MenuItem { Header = header, ToolTip = tip };
            entry.Click += (_, _) => action();
            menu.Items.Add(entry);
        }
        Item("Reply", () => host.RespondFromAccountAsync(item, ResponseKind.Reply));
        Item("Reply all", () => host.RespondFromAccountAsync(item, ResponseKind.ReplyAll));
        Item("Forward", () => host.RespondFromAccountAsync(item, ResponseKind.Forward));
        menu.Items.Add(new Separator());
        // The label is chosen when the menu is built, from the read state at that moment.
        Item(item.Mail.IsRead ? "Mark as unread" : "Mark as read", () => _ = ToggleReadAsync());
        var snooze = new MenuItem
        {
            Header = "Snooze",
            ToolTip = "Snooze puts a message aside until later: it leaves the folder and comes back to the top, unread, at the time you choose."
        };
        // Each label is worked out from the time the menu opens, but the snooze target is worked
        // out again from the time of the click.
        foreach (var choice in SnoozeTimes.Choices)
        {
            var time = new MenuItem { Header = SnoozeTimes.Label(choice, DateTime.Now) };
            time.Click += (_, _) => SnoozeSelected(item, SnoozeTimes.For(choice, DateTime.Now));
            snooze.Items.Add(time);
        }
        var custom = new MenuItem { Header = "Choose a date and time…" };
        custom.Click += (_, _) =>
        {
            // A cancelled dialog yields null, and then nothing is snoozed.
            if (MainWindow.ChooseSnoozeTime(host, "Snooze until", "Show the message again on:", "Snooze") is { } chosen)
            {
                SnoozeSelected(item, chosen);
            }
        };
        snooze.Items.Add(custom);
        menu.Items.Add(snooze);
        // The tooltip names the account whose Deleted Items the message will go to.
        Item("Delete", () => _ = DeleteSelectedAsync(), "Move to Deleted Items of " + item.Account.EmailAddress);
        menu.Items.Add(new Separator());
        Item("Summarise with AI…", () => _ = SummariseAsync(item), "A short summary by the AI assistant (Options > AI assistant)");
        menu.IsOpen = true;
    }

    /// <summary>
    /// Loads the saved message, hands subject, sender and body to a modal AI window, and copies its
    /// result to the clipboard only when the user picks Copy. Any failure, loading included, ends
    /// up as a status bar message.
    /// </summary>
    private async Task SummariseAsync(AccountMail item)
    {
        try
        {
            var info = await MainWindow.LoadDailyPreviewAsync(item.Mail.FilePath);
            var chat = new AiWindow("Summarise with AI", _ => AiPrompts.Summary(
                    item.Mail.Subject, item.Mail.From, info.Body),
                null, new AiAction<string>("Copy"), null)
            {
                Owner = Window.GetWindow(this)
            };
            if (chat.ShowDialog() == true && chat.Chosen == "Copy")
            {
                Clipboard.SetText(chat.ResultText);
            }
        }
        catch (Exception ex)
        {
            host.StatusText.Text = "Could not summarise: " + ex.Message;
        }
    }

    /// <summary>
    /// Builds one card: a file icon tagged with the kind worked out from the name, the name, the
    /// size when known, and a chevron for Open or Save as. Index is the attachment's position in
    /// the saved message, which SaveAttachment uses to find it again.
    /// </summary>
    private UIElement AttachmentCard(string file, int index, string name, long size)
    {
        var kind = ReadingHeader.AttachmentKind(name);
        var colour = ReadingHeader.AttachmentBrush(kind);
        var icon = new Grid { Width = 34, Height = 38, Margin = new Thickness(0, 0, 10, 0) };
        icon.Children.Add(new Path
        {
            Data = Geometry.Parse("M 0,0 L 22,0 L 30,8 L 30,38 L 0,38 Z"),
            Fill = Brushes.White, Stroke = colour, StrokeThickness = 1.5
        });
        icon.Children.Add(new Border
        {
            Background = colour, CornerRadius = new CornerRadius(1),
            VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(-3, 0, 0, 6), Padding = new Thickness(3, 0, 3, 0),
            Child = new TextBlock { Text = kind, Foreground = Brushes.White, FontSize = 9, FontWeight = FontWeights.Bold }
        });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = name, FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(0x24, 0x24, 0x24)),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // A negative size means the size is not known, and the size line is left out.
        if (size >= 0)
        {
            text.Children.Add(new TextBlock
            {
                Text = ReadingHeader.SizeText(size), FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(0x61, 0x61, 0x61)), Margin = new Thickness(0, 2, 0, 0)
            });
        }
        var chevron = new Button
        {
            Width = 28, Height = 36, Padding = new Thickness(0), Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), ToolTip = "Open or save",
            Content = new TextBlock { Text = "\uE70D", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 12 }
        };
        var panel = new DockPanel();
        DockPanel.SetDock(chevron, Dock.Right);
        panel.Children.Add(chevron);
        panel.Children.Add(icon);
        panel.Children.Add(text);
        var card = new Border
        {
            Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(0xC8, 0xC8, 0xC8)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 6, 4, 6), Width = 300, Margin = new Thickness(0, 0, 8, 6),
            Child = panel, ToolTip = name, Cursor = Cursors.Hand
        };
        // One menu both ways: the chevron pops it under the button, a right-click pops it at
        // the pointer.
        ContextMenu OpenAttachmentCardMenu(bool atMouse)
        {
            // A fresh menu on every call; the menu placement depends on whether the pointer or the
            // chevron opened it.
            var menu = new ContextMenu
            {
                PlacementTarget = atMouse ? card : chevron,
                Placement = atMouse ? PlacementMode.MousePoint : PlacementMode.Bottom
            };
            var openItem = new MenuItem { Header = "Open" };
            openItem.Click += (_, _) => _ = OpenAttachmentAsync(file, index, name);
            menu.Items.Add(openItem);
            var saveItem = new MenuItem { Header = "Save as…" };
            saveItem.Click += (_, _) => SaveAttachment(file, index, name);
            menu.Items.Add(saveItem);
            return menu;
        }

        chevron.Click += (_, _) => { OpenAttachmentCardMenu(false).IsOpen = true; };
        // Marking the right-click handled stops it from reaching parent elements.
        card.MouseRightButtonUp += (_, e) => { e.Handled = true; OpenAttachmentCardMenu(true).IsOpen = true; };
        // The card's Tag keeps the menu factory, so code that reaches the cards through
        // AttachmentCards can open the same menu.
        card.Tag = new Func<bool, ContextMenu>(OpenAttachmentCardMenu);
        // Only a double click opens the attachment; a single click does nothing.
        card.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2)
            {
                _ = OpenAttachmentAsync(file, index, name);
            }
        };
        return card;
    }

    /// <summary>
    /// The attachment is prepared on a background thread, and the shell then opens the returned
    /// path with the default application for its type.
    /// </summary>
    private async Task OpenAttachmentAsync(string file, int index, string name)
    {
        try
        {
            var path = await Task.Run(() => AttachmentFiles.PrepareOpenAsync(file, index, name));
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "open" });
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode is 31 or 1155)
        {
            // For the two listed native error codes the user is pointed to Save as; any other
            // failure shows its own message.
            MessageBox.Show(Window.GetWindow(this), "No default application is available for this file type. Use Save as.", "Open attachment");
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), ex.Message, "Open attachment");
        }
    }

    /// <summary>The merged list, read from what every account has saved on this computer.</summary>
    internal async Task ReloadAsync(bool keepSelection = false)
    {
        // Each reload takes a new revision number. Once the background read finishes, the result
        // is only applied if no later reload has moved the number on.
        // Otherwise a slow query could overwrite a newer list.
        var current = Interlocked.Increment(ref reloadRevision);
        // The selected file path is saved before the rows are replaced, because the old row
        // objects will not be in the new list.
        var keep = keepSelection ? Selected?.Mail.FilePath : null;
        var filter = unread.IsChecked == true ? "Unread" : "All";
        // The filter and limit are copied on the UI thread, so a click while the query runs does
        // not change this query.
        var limit = perAccount;
        var sources = host.DailySources();
        count.Text = "Loading…";
        IReadOnlyList<AccountMail> loaded;
        try
        {
            // Runs the combined query for every source, at most limit messages per account, with
            // the chosen filter.
            loaded = await Task.Run(() => DailyWork.CombinedInbox(sources, limit, filter, ""));
        }
        catch (Exception ex) when (ex is IOException or SqliteException or InvalidOperationException)
        {
            // Only file, database and invalid-operation errors are caught. The message replaces
            // the count, and the old rows stay in the list.
            count.Text = "Could not read the Inboxes: " + ex.Message;
            return;
        }
        // Example: reload A takes 1 and reload B takes 2. If A finishes last, it sees 2, not 1,
        // and returns without touching the list.
        if (current != reloadRevision)
        {
            return;
        }
        Fill(loaded, sources.Count);
        if (keep != null)
        {
            // Reselects by file path. If the message is gone, the selection becomes null, and the
            // selection handler shows the placeholder.
            list.SelectedItem = rows.FirstOrDefault(r => r.Mail.FilePath == keep);
        }
    }

    /// <summary>
    /// Replaces every row. With 3 accounts, 1250 rows and 12 unread, the count reads "3 account(s)
    /// · 1,250 messages shown · 12 unread"; with no accounts, only the no-mail sentence shows.
    /// </summary>
    internal void Fill(IReadOnlyList<AccountMail> loaded, int accounts)
    {
        rows.Clear();
        foreach (var item in loaded)
        {
            rows.Add(item);
        }
        var unreads = loaded.Count(r => !r.Mail.IsRead);
        count.Text = accounts == 0
            ? "No account has mail on this computer yet."
            : $"{accounts} account(s) · {loaded.Count:N0} messages shown · {unreads:N0} unread";
    }

    internal ListBox List => list;

    internal Grid ReadingArea => reading;

    internal WrapPanel AttachmentCards => attachments;

    /// <summary>
    /// Snapshot of the header as shown on screen; the To line is built from inline runs, so it is
    /// read through a TextRange instead of Text.
    /// </summary>
    internal (string Subject, string From, string To, string Initials, string When) Header
    {
        get
        {
            var to = new TextRange(this.to.ContentStart, this.to.ContentEnd).Text;
            return (subject.Text, from.Text, to, initials.Text, this.when.Text);
        }
    }

    /// <summary>
    /// Matches by file path, not by object. A message missing from the list is inserted first, then
    /// selected and scrolled into view, which also runs the selection handler.
    /// </summary>
    internal void Select(AccountMail item)
    {
        var existing = rows.FirstOrDefault(r => r.Mail.FilePath == item.Mail.FilePath);
        if (existing == null)
        {
            // An item not loaded here yet goes in at the top.
            rows.Insert(0, item);
            existing = item;
        }
        list.SelectedItem = existing;
        list.ScrollIntoView(existing);
    }

    /// Shows the message the way the single-account reader does: safe HTML or the plain text.
    private async Task ShowSelectedAsync()
    {
        // Reloads keep their own counter, so choosing a message does not cancel a running reload.
        // A reload that changes the selection still drops a preview still being loaded.
        var current = Interlocked.Increment(ref revision);
        // Cards are cleared before the null check, so cards from the last message never stay on
        // screen.
        attachments.Children.Clear();
        if (Selected is not { } item)
        {
            reading.Visibility = Visibility.Collapsed;
            empty.Visibility = Visibility.Visible;
            preview.Clear();
            return;
        }
        reading.Visibility = Visibility.Visible;
        empty.Visibility = Visibility.Collapsed;
        var row = item.Mail;
        // Header fields are first filled from the list row, so they show at once; the parsed
        // message may replace them below.
        subject.Text = row.Subject.Length == 0 ? "(no subject)" : row.Subject;
        ShowSender(row.CorrespondentName, row.CorrespondentAddress, row.From.Length == 0 ? "Not provided" : row.From);
        ShowTo(row.RecipientRole, row.To);
        when.Text = row.DateDisplay;
        when.ToolTip = null;
        received.Text = "Received by " + item.AccountLabel + " · replies are sent from this account";
        preview.Clear();
        try
        {
            // A message with only its headers saved is downloaded first.
            if (row.IsHeaderOnly)
            {
                // A header-only message is fetched in full on a background thread before its
                // preview can be read; this step cannot be cancelled.
                await Task.Run(() => HeaderDownloads.EnsureAsync(item.Account, row, CancellationToken.None));
            }
            var info = await MainWindow.LoadDailyPreviewAsync(row.FilePath);
            // A newer selection has started while this one loaded, so nothing here may touch the
            // shared header or preview.
            if (current != revision)
            {
                return;
            }
            // The parsed sender is used when it has a name or an address; otherwise only the raw
            // From text is shown, and the avatar keeps what the row data gave it.
            if (info.SenderName.Length + info.SenderAddress.Length > 0)
            {
                ShowSender(info.SenderName, info.SenderAddress,
                    ReadingHeader.SenderLine(info.SenderName, info.SenderAddress));
            }
            else
            {
                this.from.Text = info.From;
            }
            if (info.ToText.Length > 0)
            {
                ShowTo(row.RecipientRole, info.ToText);
            }
            // A parsed date replaces the row's date text and adds the full local date and time as
            // a tooltip.
            if (info.Rest.Item1 is { } parsed)
            {
                when.Text = ReadingHeader.TimeText(parsed);
                when.ToolTip = parsed.LocalDateTime.ToString("F");
            }
            foreach (var a in info.Attach)
            {
                attachments.Children.Add(AttachmentCard(row.FilePath, a.index, a.name, a.size));
            }
            await preview.ShowAsync(info.Html, info.Body, false, true);

            // Mark as read is useful the same way in either inbox.
            if (!row.IsRead)
            {
                // The row's account is looked up among the host's current sources by storage
                // identity; without a match the message stays unread, and after marking, the list
                // is refreshed so the row styling is redrawn.
                var source = host.DailySources().FirstOrDefault(s => s.Account.StorageIdentity == item.Account.StorageIdentity);
                if (source != null)
                {
                    host.MarkOpenedRead(source.Account, source.Storage, source.Index, row);
                    list.Items.Refresh();
                }
            }
        }
        catch (Exception ex)
        {
            // Errors from a load that is no longer current are dropped, so they cannot overwrite a
            // newer message's preview.
            if (current == revision)
            {
                preview.Text = (row.IsHeaderOnly
                    ? "Headers are saved. Connect to the server to download this message: "
                    : "Cannot open saved .eml: ") + ex.Message;
            }
        }
    }

    /// <summary>
    /// Sets the sender line and the avatar; the avatar colour is keyed by address, or by name when
    /// the address is empty.
    /// </summary>
    private void ShowSender(string name, string address, string line)
    {
        from.Text = line;
        initials.Text = ReadingHeader.Initials(name, address);
        avatar.Background = new SolidColorBrush(ReadingHeader.AvatarColor(address.Length > 0 ? address : name));
    }

    /// <summary>
    /// The role label (shown as "To" when none is given) is grey, and three spaces come before the
    /// recipients; blank recipients show "Not provided".
    /// </summary>
    private void ShowTo(string role, string recipients)
    {
        to.Inlines.Clear();
        to.Inlines.Add(new Run(string.IsNullOrEmpty(role) ? "To" : role)
        { Foreground = new SolidColorBrush(Color.FromRgb(0x61, 0x61, 0x61)) });
        to.Inlines.Add(new Run("   " + (string.IsNullOrWhiteSpace(recipients) ? "Not provided" : recipients)));
    }

    /// Writes the attachment straight from the saved message.
    private void SaveAttachment(string file, int index, string name)
    {
        // The dialog comes first; cancelling it returns before the message file is read.
        var dialog = new SaveFileDialog { FileName = System.IO.Path.GetFileName(name), OverwritePrompt = true };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }
        try
        {
            using var message = MimeMessage.Load(file);
            // The index counts positions in the message's attachment list, the same order the
            // cards were built in; an index out of range throws and ends in the message box.
            var entity = message.Attachments.ElementAt(index);
            using var output = File.Create(dialog.FileName);
            // An ordinary part is written decoded; an attached message is written whole as a
            // message.
            if (entity is MimePart part && part.Content is { } content)
            {
                content.DecodeTo(output);
            }
            else if (entity is MessagePart nested && nested.Message is { } inner)
            {
                inner.WriteTo(output);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), ex.Message, "Cannot save attachment");
        }
    }

    /// Read state is account-local, so both this inbox and the owning account see the change.
    private async Task ToggleReadAsync()
    {
        // Works out the new state, writes it to the owning account's storage on a background
        // thread, and updates the row only after that succeeds.
        if (Selected is not { } item)
        {
            return;
        }
        var source = host.DailySources().FirstOrDefault(s => s.Account.StorageIdentity == item.Account.StorageIdentity);
        if (source == null)
        {
            return;
        }
        // The new state: true means mark read, false means mark unread.
        var read = !item.Mail.IsRead;
        try
        {
            await Task.Run(() =>
            {
                if (read)
                {
                    MailReadState.MarkOpened(source.Account, source.Storage, source.Index, item.Mail);
                }
                else
                {
                    // Marking unread changes only the local index, as the status message below
                    // tells the user.
                    source.Index.SetRead(item.Mail.Folder, item.Mail.UidValidity, item.Mail.Uid, false, true);
                }
            });
            // Set only after the write succeeds, so a failed write leaves the row as it was.
            item.Mail.IsRead = read;
            list.Items.Refresh();
            host.StatusText.Text = read ? "Marked read." : "Marked unread on this computer. Use Send / Receive to update the server.";
        }
        catch (Exception ex) when (ex is IOException or SqliteException)
        {
            host.StatusText.Text = "Read status could not be changed: " + ex.Message;
        }
    }

    /// Off for this account until the date passes, like the single-account Snooze.
    private void SnoozeSelected(AccountMail item, DateTime until)
    {
        // Acts on the item captured when the menu was built. The owning account's index records
        // the snooze, and the row leaves this list at once.
        var source = host.DailySources().FirstOrDefault(s => s.Account.StorageIdentity == item.Account.StorageIdentity);
        if (source == null)
        {
            return;
        }
        try
        {
            source.Index.Snooze(item.Mail, until);
            // The position is read before removal. Example: index 4 of 5 rows; after removal 4
            // rows remain, and Math.Min(4, 3) selects index 3.
            var position = list.SelectedIndex;
            rows.Remove(item);
            if (rows.Count > 0)
            {
                list.SelectedIndex = Math.Min(position, rows.Count - 1);
            }
            host.StatusText.Text = $"Snoozed until {until:ddd d MMM, h:mm tt}. It comes back to the top of the Inbox then.";
        }
        catch (Exception ex) when (ex is IOException or SqliteException)
        {
            host.StatusText.Text = "Could not snooze: " + ex.Message;
        }
    }

    /// <summary>
    /// The host performs the delete and reports whether it succeeded; only then is the row removed,
    /// and the next row moves into the same position, or the last row if the deleted one was last.
    /// </summary>
    private async Task DeleteSelectedAsync()
    {
        if (Selected is not { } item)
        {
            return;
        }
        var position = list.SelectedIndex;
        if (await host.DeleteFromAccountAsync(item))
        {
            rows.Remove(item);
            if (rows.Count > 0)
            {
                list.SelectedIndex = Math.Min(position, rows.Count - 1);
            }
        }
    }
}
