using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using DesktopMail.Core;
using Microsoft.Data.Sqlite;

namespace DesktopMail;

/// <summary>Today: what needs doing today, gathered from every account.</summary>
sealed class TodayView : ScrollViewer
{
    static readonly Brush Ink = Frozen(System.Windows.Media.Color.FromRgb(36, 36, 36));
    static readonly Brush Muted = Frozen(System.Windows.Media.Color.FromRgb(96, 94, 92));
    static readonly Brush Accent = Frozen(System.Windows.Media.Color.FromRgb(0x00, 0x5A, 0x9E));
    static readonly Brush Late = Frozen(System.Windows.Media.Color.FromRgb(197, 15, 31));
    static readonly Brush PageBack = Frozen(System.Windows.Media.Color.FromRgb(245, 245, 245));
    static readonly Brush CardEdge = Frozen(System.Windows.Media.Color.FromRgb(227, 227, 227));
    // The ribbon's own tones, so Refresh reads as part of it.
    static readonly Brush Hover = Frozen(System.Windows.Media.Color.FromRgb(235, 243, 252));
    static readonly Brush Pressed = Frozen(System.Windows.Media.Color.FromRgb(214, 231, 248));
    static readonly Brush ActionInk = Frozen(System.Windows.Media.Color.FromRgb(66, 66, 66));
    static readonly Brush RowHover = Frozen(System.Windows.Media.Color.FromRgb(247, 249, 252));
    // The ribbon's icon set, so the actions read alongside it.
    static readonly FontFamily Icons = new("Segoe MDL2 Assets");
    static readonly Brush Divider = Frozen(System.Windows.Media.Color.FromRgb(240, 240, 240));

    internal TodayData? Data { get; private set; }
    /// <summary>The day shown; today until the buttons move it.</summary>
    internal DateTime Day { get; private set; } = DateTime.Today;

    readonly MainWindow host;
    readonly StackPanel page = new();
    int revision;
    int lastAccounts;

    /// <summary>The page is centred and keeps to the viewport's width; F5 reloads it.</summary>
    internal TodayView(MainWindow host)
    {
        this.host = host;
        Background = PageBack;
        Focusable = true;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        page.Margin = new Thickness(24, 16, 24, 24);
        page.MaxWidth = 1100;
        page.HorizontalAlignment = HorizontalAlignment.Center;
        Content = page;
        KeyDown += OnKeyDown;
        SizeChanged += OnSizeChanged;
    }

    /// <summary>Text sizes, on the same scale as the ribbon, Refresh and the mail views. Glyphs keep their own point size.</summary>
    internal const double TitleSize = 24;   // the day's name
    internal const double HeadingSize = 16; // card headings
    internal const double BodySize = 14;    // row text
    internal const double DetailSize = 12;  // second lines and status under each row
    internal const double ButtonSize = 12;  // buttons

    static ControlTemplate? flatTemplate;
    readonly HashSet<string> completing = new();
    // The five most recently changed notes only: enough to see which are current, without
    // sending the page to the end of a long list. The tab has all of them.
    internal const int NotesShown = 5;

    internal Task ShowDayAsync(DateTime day)
    {
        Day = day.Date;
        return ReloadAsync();
    }

    internal async Task ReloadAsync()
    {
        // Each reload takes a new revision; a read that finishes after a later one has started is
        // dropped, so the last request wins rather than the slowest.
        int current = ++revision;
        // Day and the sources are read now, on the UI thread, so the background read uses the day
        // that was asked for even if the buttons move Day meanwhile.
        var day = Day;
        var sources = host.DailySources();
        // Leaving and coming back shows the last reading at once; one read now goes after it.
        if (Data is { } showing && showing.Day == day)
            Show(showing, lastAccounts, updating: true);
        else
            Header(day, day.ToString("dddd, d MMMM yyyy") + " · loading…");

        var payments = host.Payments;
        TodayData data;
        try
        {
            data = await Task.Run(() => TodayData.Build(sources, DateTimeOffset.Now, SafePayments(payments), day));
        }
        catch (Exception ex) when (ex is IOException or SqliteException or InvalidOperationException or AggregateException)
        {
            // The error goes to the header's second line, which Header or Show always puts at
            // index 1; a superseded read reports nothing.
            if (current == revision)
                ((TextBlock)page.Children[1]).Text = "Today could not be read: " + (ex is AggregateException aggregate ? aggregate.InnerException?.Message : ex.Message);
            return;
        }
        // A newer reload has begun since this one, so its result, not this one, is the one to
        // show.
        if (current != revision) return;
        Show(data, sources.Count);
    }

    static Brush Frozen(System.Windows.Media.Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }

    /// <summary>A flat, rounded button: the ribbon's look, with no border lines.</summary>
    static ControlTemplate FlatTemplate() => flatTemplate ??= (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
        "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
        "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
        "<Border x:Name='B' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='4'" +
        " Padding='{TemplateBinding Padding}'>" +
        "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>" +
        "<ControlTemplate.Triggers>" +
        "<Trigger Property='IsEnabled' Value='False'><Setter TargetName='B' Property='Opacity' Value='0.4'/></Trigger>" +
        "</ControlTemplate.Triggers>" +
        "</ControlTemplate>")!;

    /// <summary>The shell's own button: no border, rounded, and nothing until the pointer arrives.</summary>
    static Button SmallButton(string text, string? tip = null, string? icon = null,
        Brush? ink = null, bool filled = false)
    {
        var label = new TextBlock { FontSize = ButtonSize, VerticalAlignment = VerticalAlignment.Center };
        if (icon is not null)
            label.Inlines.Add(new Run(icon) { FontFamily = Icons, FontSize = 12, BaselineAlignment = BaselineAlignment.Center });
        if (text.Length > 0)
            label.Inlines.Add(new Run((icon is not null ? "  " : "") + text));
        // A filled button keeps its colour and gets no hover or pressed tones.
        var rest = filled ? Frozen(System.Windows.Media.Color.FromRgb(0x46, 0x47, 0xC4)) : Brushes.Transparent;
        var b = new Button
        {
            Content = label,
            FontSize = ButtonSize,
            Padding = new Thickness(text.Length == 0 ? 6 : 8, 0, text.Length == 0 ? 6 : 9, 0),
            Height = 28, MinHeight = 26,
            // The ribbon's button gap: each button sits two device pixels from its neighbour.
            Margin = new Thickness(2, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = tip,
            Cursor = Cursors.Hand,
            Template = FlatTemplate(),
            Background = rest,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(1),
            Foreground = filled ? Brushes.White : ink ?? ActionInk,
            Focusable = true
        };
        if (!filled)
        {
            b.MouseEnter += (_, _) => b.Background = Hover;
            b.MouseLeave += (_, _) => b.Background = rest;
            b.PreviewMouseLeftButtonDown += (_, _) => b.Background = Pressed;
            // On release, the hover tone comes back only if the pointer is still over the button.
            b.PreviewMouseLeftButtonUp += (_, _) => b.Background = b.IsMouseOver ? Hover : rest;
        }
        // Icon-only buttons use their tooltip as the name screen readers announce.
        AutomationProperties.SetName(b, text.Length > 0 ? text : tip ?? "");
        return b;
    }

    static TextBlock Primary(string text, bool strong = false) => new()
    {
        Text = text,
        FontSize = BodySize,
        FontWeight = strong ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = Ink,
        TextTrimming = TextTrimming.CharacterEllipsis
    };

    static TextBlock Detail(string text, Brush? brush = null) => new()
    {
        Text = text,
        FontSize = DetailSize,
        Foreground = brush ?? Muted,
        TextTrimming = TextTrimming.CharacterEllipsis,
        Margin = new Thickness(0, 2, 0, 0)
    };

    /// <summary>The name the tab gives the day, so the page says what the tab says.</summary>
    static string DayTitle(DateTime day) =>
        day == DateTime.Today ? "Today" :
        day == DateTime.Today.AddDays(1) ? "Tomorrow" :
        day == DateTime.Today.AddDays(-1) ? "Yesterday" :
        day.ToString("dddd");

    void Header(DateTime day, string date)
    {
        Background = PageBack;
        page.Children.Clear();
        // Centred: the day's own bar sits at the heading's height, framed the way the ribbon's groups are.
        var bar = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, 0) };
        bar.Children.Add(new TextBlock
        {
            Text = DayTitle(day),
            FontSize = TitleSize,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ink,
            Name = "TodayTitle",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 20, 0)
        });
        bar.Children.Add(DayBar());
        page.Children.Add(bar);
        page.Children.Add(new TextBlock
        {
            Text = date,
            FontSize = BodySize,
            Foreground = Muted,
            Margin = new Thickness(0, 2, 0, 14)
        });
    }

    FrameworkElement DayBar()
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var group = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // Back and forward directly touch Today; the date sits in a frame of its own.
        var previous = SmallButton("", "The day before", icon: "\uE76B");
        previous.Name = "TodayPrevious";
        previous.Margin = new Thickness(0);
        previous.Click += async (_, _) => await ShowDayAsync(Day.AddDays(-1));
        var today = SmallButton("Today", "Back to today", icon: "\uE8D1");
        today.Name = "TodayToday";
        // Today is switched off when the day shown is already today; the bar is rebuilt on every
        // Header, so this follows Day.
        today.IsEnabled = Day != DateTime.Today;
        today.Margin = new Thickness(0);
        today.Click += async (_, _) => await ShowDayAsync(DateTime.Today);
        var next = SmallButton("", "The next day", icon: "\uE76C");
        next.Name = "TodayNext";
        next.Margin = new Thickness(0);
        next.Click += async (_, _) => await ShowDayAsync(Day.AddDays(1));
        foreach (var button in new FrameworkElement[] { previous, today, next })
            group.Children.Add(button);
        panel.Children.Add(Framed(group));

        var dateButton = SmallButton(Day.ToString("ddd d MMM yyyy"),
            "Choose a day to see its meetings, tasks and payments", icon: "\uE787", Ink);
        dateButton.Name = "TodayDate";
        // The day is kept on the date button itself, where it can be read back later.
        dateButton.Tag = Day;
        dateButton.Margin = new Thickness(0);
        // A chevron: the date opens a calendar.
        ((TextBlock)dateButton.Content).Inlines.Add(new Run("   \uE70D")
        {
            FontFamily = Icons,
            FontSize = 9,
            BaselineAlignment = BaselineAlignment.Center,
            Foreground = Muted
        });
        var calendar = new Calendar
        {
            SelectedDate = Day,
            DisplayDate = Day,
            IsTodayHighlighted = true,
            Name = "TodayCalendar"
        };
        var popup = new Popup
        {
            Child = new Border
            {
                Child = calendar,
                Background = Brushes.White,
                BorderBrush = CardEdge,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(4)
            },
            PlacementTarget = dateButton,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            VerticalOffset = 4
        };
        // StaysOpen is false, so a click outside closes the popup; the button toggles it itself.
        dateButton.Click += (_, _) => popup.IsOpen = !popup.IsOpen;
        calendar.SelectedDatesChanged += async (_, _) =>
        {
            // Clearing the selection also raises this event; with no date there is nothing to
            // show.
            if (calendar.SelectedDate is not { } day)
                return;
            popup.IsOpen = false;
            // The Calendar keeps mouse capture after a click, which would swallow the next click
            // elsewhere; releasing it lets the popup close cleanly.
            Mouse.Capture(null);   // one selection only: the pointer must leave the calendar
            // Choosing the day already shown does not read it again.
            if (day.Date != Day)
                await ShowDayAsync(day);
        };
        var dateFrame = Framed(dateButton);
        dateFrame.Margin = new Thickness(8, 0, 0, 0);
        panel.Children.Add(dateFrame);
        // The popup sits in the panel only so it has a logical parent; it takes no room there.
        panel.Children.Add(popup);

        var refresh = SmallButton("Refresh", "Read the page again (F5)", icon: "\uE72C");
        refresh.Name = "TodayRefresh";
        refresh.Margin = new Thickness(8, 0, 0, 0);
        refresh.Click += async (_, _) => await ReloadAsync();
        panel.Children.Add(refresh);
        return panel;
    }

    /// <summary>A bordered round, so a group of buttons reads as the one it is.</summary>
    static Border Framed(UIElement child) => new()
    {
        Child = child,
        Background = Brushes.White,
        BorderBrush = CardEdge,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(2),
        VerticalAlignment = VerticalAlignment.Center
    };

    Grid Columns(out StackPanel left, out StackPanel right)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        left = new StackPanel();
        right = new StackPanel();
        Grid.SetColumn(right, 2);
        grid.Children.Add(left);
        grid.Children.Add(right);
        // The grid is always added after the header, so the header's lines stay at indexes 0 and
        // 1.
        page.Children.Add(grid);
        return grid;
    }

    /// <summary>The identity a task keeps, whichever Today built its copy of it.</summary>
    static string TaskKey(OrganizerItem item) => item.ServerFile ?? item.Id.ToString("N");

    internal void Show(TodayData data, int accounts, bool updating = false)
    {
        Data = data;
        lastAccounts = accounts;
        var day = data.Day;
        Header(day, day.ToString("dddd, d MMMM yyyy") + $" · {accounts} account(s)" + (updating ? " · updating…" : ""));
        // A completed task that has not come back from the server is not shown again, even if
        // a refresh began before the server had heard of it.
        var tasks = data.Tasks.Where(t => t.Item is null || !completing.Contains(TaskKey(t.Item))).ToArray();

        // Another day reads the same places: its meetings and tasks on the left, its payments and
        // follow-ups on the right.
        if (!data.IsToday)
        {
            ShowOtherDay(data, tasks);
            return;
        }
        var grid = Columns(out var left, out var right);
        left.Children.Add(Card("Meetings today",
            data.Meetings.Count == 0
                ? new FrameworkElement[] { Empty("No meetings today.") }
                : data.Meetings.Select(MeetingLine).ToArray(),
            "Calendar", () => host.ModuleTabs.SelectedIndex = 1));
        left.Children.Add(Card("Tasks due",
            tasks.Length == 0
                ? new FrameworkElement[] { Empty("No tasks due today.") }
                : tasks.Select(t => TaskLine(t, t.DueText, t.Overdue)).ToArray(),
            "Tasks", host.ShowTasksModule));
        left.Children.Add(Card("Payments due",
            data.Payments.Count == 0
                ? new FrameworkElement[] { Empty("No payments due in the next 7 days.") }
                : data.Payments.Select(p => Item(p.Title + " · " + p.AmountText, null, p.Status, p.DueText, p.Overdue)).ToArray(),
            "Payments", host.ShowPaymentsModule));
        left.Children.Add(Card("Notes", data.Notes.Count == 0
                ? new FrameworkElement[] { Empty("No notes. Add one in Notes.") }
                : data.Notes.Take(NotesShown).Select(NoteLine).ToArray(),
            "Notes", () => host.ModuleTabs.SelectedIndex = 3,
            data.Notes.Count > NotesShown ? $"The {NotesShown} most recently changed of {data.Notes.Count} notes." : null, data.Notes.Count));
        right.Children.Add(Card("Flagged for follow up",
            data.Flagged.Count == 0
                ? new FrameworkElement[] { Empty("No flagged mail.") }
                : data.Flagged.Select(f =>
                {
                    // When the mail was flagged for a date, that date is the thing; without
                    // one the day on the mail would be a stand-in, so say flagged instead.
                    var due = f.Mail.FollowUpDue?.Date;
                    // Only the date part of the follow-up counts: one due today is "Due", not
                    // "Overdue".
                    var status = due is null ? "Flagged" :
                        due < DateTime.Today ? $"Overdue · {due:d MMM}" : $"Due {due:d MMM}";
                    // The same rule as the status: due before today is late, and no date is never
                    // late.
                    return MailLine(f, status, f.Mail.FollowUpDue?.Date < DateTime.Today);
                }).ToArray()));
        right.Children.Add(Card("Waiting for your reply",
            data.Waiting.Count == 0
                ? new FrameworkElement[] { Empty("Nothing seems to be waiting for a reply.") }
                : data.Waiting.Select(w => MailLine(w, Age(w.Date), false, true)).ToArray(),
            hint: "Mail of the last 14 days, sent to you directly by people you have written to or have as contacts, with no reply from you yet."));
        right.Children.Add(Card("No reply yet",
            data.NoReply.Count == 0
                ? new FrameworkElement[] { Empty("No reminders due. Use Remind (in the message window) or right-click a sent message.") }
                : data.NoReply.Select(NoReplyLine).ToArray(),
            hint: "Messages you sent with a reply reminder that nobody has answered yet."));
        host.ShowTodayCount(data.AttentionCount);
    }

    void ShowOtherDay(TodayData data, IReadOnlyList<TodayTask> tasks)
    {
        var when = "on " + data.Day.ToString("ddd d MMM");
        var grid = Columns(out var left, out var right);
        left.Children.Add(Card("Meetings",
            data.Meetings.Count == 0
                ? new FrameworkElement[] { Empty("No meetings " + when + ".") }
                : data.Meetings.Select(MeetingLine).ToArray(),
            "Calendar", () => host.ModuleTabs.SelectedIndex = 1));
        left.Children.Add(Card("Tasks due",
            tasks.Count == 0
                ? new FrameworkElement[] { Empty("No tasks due " + when + ".") }
                : tasks.Select(t => TaskLine(t, "Due " + t.Due.ToString("ddd d MMM"), false)).ToArray(),
            "Tasks", host.ShowTasksModule));
        right.Children.Add(Card("Payments due",
            data.Payments.Count == 0
                ? new FrameworkElement[] { Empty("No payments due " + when + ".") }
                : data.Payments.Select(p => Item(p.Title + " · " + p.AmountText, null,
                    "Due", p.DueText, false)).ToArray(),
            "Payments", host.ShowPaymentsModule));
        // Waiting, no reply and notes belong to now, so another day leaves them out.
        right.Children.Add(Card("Follow up",
            data.Flagged.Count == 0
                ? new FrameworkElement[] { Empty("No flagged mail due " + when + ".") }
                : data.Flagged.Select(f => MailLine(f, "Due " + data.Day.ToString("d MMM"), false)).ToArray()));
    }

    /// <summary>Today's payments from the store, found the way Payments finds them.</summary>
    static IReadOnlyList<Payment> SafePayments(PaymentStore store)
    {
        // Payments that cannot be read give an empty list, so the rest of the page still shows.
        try { return store.List(false); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Array.Empty<Payment>(); }
    }

    static string Age(DateTimeOffset date)
    {
        // Whole days, truncated: 1.9 days gives 1 and so reads "Received yesterday"; anything
        // under a day reads the same.
        int days = (int)(DateTimeOffset.Now - date).TotalDays;
        // A message received earlier the same day also reads "Received yesterday".
        return days > 1 ? $"Received {days} days ago" : "Received yesterday";
    }

    static TextBlock Empty(string text) => new()
    {
        Text = text,
        FontSize = BodySize,
        Foreground = Muted,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 2, 0, 2)
    };

    Border Card(string heading, FrameworkElement[] lines, string? linkText = null, Action? link = null,
        string? hint = null, int? count = null)
    {
        var panel = new StackPanel();
        var headingRow = new DockPanel { Margin = new Thickness(0, 0, 0, hint is null ? 6 : 2) };
        if (linkText is not null && link is not null)
        {
            var more = SmallButton(linkText, "Open " + linkText);
            more.Name = "CardLink";
            more.Foreground = Accent;
            ((TextBlock)more.Content).Inlines.Add(new Run("  \uE76C") { FontFamily = Icons, FontSize = 10, BaselineAlignment = BaselineAlignment.Center });
            more.Click += (_, _) => link();
            DockPanel.SetDock(more, Dock.Right);
            headingRow.Children.Add(more);
        }
        // Empty cards hold one muted TextBlock, while real rows are Borders from Item; only real
        // rows get a count and dividers.
        bool numbered = lines.Length > 0 && lines[0] is not TextBlock;
        var title = new TextBlock
        {
            FontSize = HeadingSize,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ink,
            VerticalAlignment = VerticalAlignment.Center,
            Name = "CardHeading"
        };
        title.Inlines.Add(new Run(heading));
        if (numbered)
            title.Inlines.Add(new Run("  " + (count ?? lines.Length)) { FontWeight = FontWeights.Normal, Foreground = Accent });
        headingRow.Children.Add(title);
        panel.Children.Add(headingRow);
        if (hint is not null)
            panel.Children.Add(new TextBlock
            {
                Text = hint,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Muted,
                Margin = new Thickness(0, 0, 0, 6)
            });
        // Rows after the first are set apart by a thin rule.
        for (int i = 0; i < lines.Length; i++)
            panel.Children.Add(i > 0 && numbered
                ? new Border
                {
                    BorderBrush = Divider,
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Child = lines[i]
                }
                : lines[i]);
        return new Border
        {
            Child = panel,
            BorderBrush = CardEdge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(18, BodySize, BodySize, 10),
            Margin = new Thickness(0, 0, 0, 16),
            Background = Brushes.White,
        };
    }

    static FrameworkElement Item(string primary, string? secondary, string status, string details,
        bool late, Brush? statusBrush = null, Button[]? buttons = null,
        Action? open = null, string? openTip = null)
    {
        // The negative margins let the hover highlight reach past the text into the card's
        // padding, while the column's own margin of 6 keeps the text aligned.
        var grid = new Grid { Margin = new Thickness(-6, 0, -4, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var column = new StackPanel { Margin = new Thickness(6, 7, 0, 7) };
        column.Children.Add(Primary(primary, true));
        if (secondary is not null)
            column.Children.Add(Primary(secondary));
        // Detail is built with empty text, and its inlines are cleared so status and details can
        // be added as separate runs with their own colours.
        var second = Detail("");
        second.Inlines.Clear();
        if (status.Length > 0)
            second.Inlines.Add(new Run(status)
            {
                Foreground = late ? Late : statusBrush ?? Muted,
                FontWeight = late || statusBrush is not null ? FontWeights.SemiBold : FontWeights.Normal
            });
        if (details.Length > 0)
            second.Inlines.Add(new Run((status.Length > 0 ? " · " : "") + details));
        column.Children.Add(second);
        var row = new Border { Child = grid, CornerRadius = new CornerRadius(4),
            Background = Brushes.Transparent };
        grid.Children.Add(column);
        if (open is not null)
        {
            column.Cursor = Cursors.Hand;
            column.ToolTip = openTip;
            // A transparent background makes the whole column catch clicks, not just the glyphs of
            // its text.
            column.Background = Brushes.Transparent;
            column.MouseLeftButtonUp += (_, _) => open();
            row.MouseEnter += (_, _) => row.Background = RowHover;
            row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        }
        if (buttons is not null && buttons.Length > 0)
        {
            var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0),
                Name = "RowActions" };
            foreach (var button in buttons)
                actions.Children.Add(button);
            Grid.SetColumn(actions, 1);
            grid.Children.Add(actions);
        }
        return row;
    }

    FrameworkElement MailLine(AccountMail item, string when, bool overdue, bool dismiss = false)
    {
        var reply = SmallButton("Reply", "Reply to this message", icon: "\uE97A");
        reply.Click += async (_, _) => { await host.RespondFromAccountAsync(item, ResponseKind.Reply); await ReloadAsync(); };
        var buttons = new List<Button> { reply };
        if (dismiss)
        {
            // No reply wanted: close it from this list without sending anything.
            var close = SmallButton("Close", "No reply needed: remove it from this list", icon: "\uE711");
            close.Click += async (_, _) =>
            {
                try { new ReplyDismissals(new MessageStorage(item.Account)).Add(item.Mail.FilePath); }
                catch (IOException ex) { host.StatusText.Text = "Could not save: " + ex.Message; return; }
                await ReloadAsync();
            };
            buttons.Add(close);
        }
        return Item(item.Mail.CorrespondentName,
            item.Mail.Subject.Length == 0 ? "(no subject)" : item.Mail.Subject,
            when, item.AccountLabel, overdue, null, buttons.ToArray(),
            () => OpenMessage(item), "Open the message");
    }

    void OpenMessage(AccountMail item)
    {
        // The All inboxes view's own window is where each account's messages come from.
        host.ShowAllInboxesAt(item);
    }

    FrameworkElement MeetingLine(TodayMeeting m) => Item(
        m.Title, null, m.TimeText,
        // Where it was given: a meeting link is left to the Join button; anything else is just the place.
        (m.Location.Length > 0 && OnlineMeeting.Find(m.Location) is null ? m.Location + " · " : "") + m.Account.EmailAddress,
        false, Accent,
        // A meeting with a Join link gets the same button as its reminder and the Calendar,
        // read from the file it was found in.
        buttons: OnlineMeeting.FromFile(m.File) is { } join
            ? new[]
            {
                SmallButton(join.JoinLabel, join.Url, icon: "\uE714", filled: true),
            }.Select(b =>
            {
                b.Name = "JoinMeeting";   // what opens the meeting, not the page behind it
                b.Click += (_, _) =>
                {
                    try { OnlineMeeting.Open(join.Url); }
                    catch (Exception ex) { System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), ex.Message, "Cannot open the meeting"); }
                };
                return b;
            }).ToArray()
            : null);

    /// <summary>One sent message nobody has answered yet: when it went, and two actions.</summary>
    FrameworkElement NoReplyLine(NoReplyItem entry)
    {
        var item = entry.Item;
        // Clamped at zero, so a clock slightly behind the send time still reads "Sent today".
        int sent = Math.Max(0, (int)(DateTimeOffset.UtcNow - item.SentUtc).TotalDays);
        // Remind again tomorrow morning at eight.
        var remind = SmallButton("Tomorrow", "Remind me again tomorrow", icon: "\uE823");
        remind.Click += async (_, _) =>
        {
            // Through the message view's own memory, so the dates agree wherever the message is opened.
            try { new ReplyWatch(entry.Storage).RemindAgain(item.Id, DateTimeOffset.Now.Date.AddDays(1).AddHours(8)); }
            catch (IOException ex) { host.StatusText.Text = "Could not save: " + ex.Message; return; }
            await ReloadAsync();
        };
        var dismiss = SmallButton("Close", "Stop reminding me about this message", icon: "\uE711");
        dismiss.Click += async (_, _) =>
        {
            // Through the message view's own memory, so the two cannot disagree.
            try { new ReplyWatch(entry.Storage).Close(item.Id); }
            catch (IOException ex) { host.StatusText.Text = "Could not save: " + ex.Message; return; }
            await ReloadAsync();
        };
        return Item("To " + item.Recipients,
            item.Subject.Length == 0 ? "(no subject)" : item.Subject,
            sent == 1 ? "Sent yesterday" : sent == 0 ? "Sent today" : $"Sent {sent} days ago",
            entry.Account.EmailAddress, true, null, new[] { remind, dismiss });
    }

    /// <summary>One task: a bare row when it cannot be changed here, otherwise a button to finish it and one to change it.</summary>
    FrameworkElement TaskLine(TodayTask t, string status, bool late)
    {
        var organizer = t.Item;
        var store = t.Storage;
        string account = t.Account.EmailAddress;
        // Without an item or storage there is nothing to change, so the row has no buttons and
        // does not open.
        if (organizer is null || store is null)
            return Item(t.Title, null, status, account, late);
        // A Microsoft 365 task on the server is read-only here, so its Complete button is off.
        bool serverTask = organizer.ServerFile is not null && t.Account.IsMicrosoft365;
        var complete = SmallButton("Complete", serverTask
            ? "Microsoft 365 tasks can be changed in Outlook on the web or To Do"
            : "Mark the task complete", icon: "\uE73E");
        complete.Name = "TaskComplete";
        complete.IsEnabled = !serverTask;
        var edit = SmallButton("Edit", "Open the task to change it", icon: "\uE70F");
        edit.Name = "TaskEdit";
        complete.Click += async (_, _) => await CompleteTaskAsync(t, organizer, store);
        edit.Click += async (_, _) => await EditTaskAsync(t, organizer, store);
        // Clicking the row opens the same editor as Edit.
        return Item(t.Title, null, status, account, late, null, new[] { complete, edit }, () => EditTaskAsync(t, organizer, store), "Open the task");
    }

    /// <summary>The one work behind Complete, whichever day it was put to.</summary>
    internal async Task CompleteTaskAsync(TodayTask t, OrganizerItem item, MessageStorage storage)
    {
        var next = OrganizerStore.Complete(item);
        // The key is added before the redraw just below, so the finished task disappears at once
        // instead of after the save.
        completing.Add(TaskKey(item));
        if (Data is { } shown)
            Show(shown, lastAccounts);
        // A server task is kept hidden until its sync callback runs; only then is the key dropped
        // and the page read again.
        if (!await SaveTaskAsync(t.Account, storage, next, () =>
        {
            completing.Remove(TaskKey(item));
            _ = ReloadAsync();
        }))
        {
            // The save failed, so the task comes back on the page as it is still stored.
            completing.Remove(TaskKey(item));
            await ReloadAsync();
            return;
        }
        // A repeating task moves on rather than finishing; say what happened to it.
        host.StatusText.Text = next.Completed
            ? "\"" + item.Title + "\" is complete." + (next.ServerFile is null ? "" : " Updating the server…")
            : "\"" + item.Title + "\" moves on to its next date.";
        // A local save is already on disk, so the key can go now; a server save drops it in its
        // synced callback.
        if (next.ServerFile is null)
        {
            completing.Remove(TaskKey(item));
            await ReloadAsync();
        }
    }

    async Task EditTaskAsync(TodayTask t, OrganizerItem item, MessageStorage storage)
    {
        // The dialog saves local tasks itself; server tasks go through Persist and Remove so the
        // server is updated too.
        var dialog = new TaskForm(new OrganizerStore(storage), item) { Owner = System.Windows.Window.GetWindow(this) };
        if (item.ServerFile is not null)
        {
            dialog.Persist = next => SaveTaskAsync(t.Account, storage, next, () => _ = ReloadAsync());
            dialog.Remove = gone => DeleteTaskAsync(t.Account, storage, gone);
            dialog.ShowWhere(t.Account.EmailAddress);
        }
        dialog.ShowDialog();
        // The page is read again after the dialog closes, whether or not anything changed.
        await ReloadAsync();
    }

    /// <summary>Save one task: a local one on disk; a server one through the Tasks module when its account is open there, otherwise in the background.</summary>
    async Task<bool> SaveTaskAsync(AccountSettings account, MessageStorage storage, OrganizerItem next,
        Action synced)
    {
        try
        {
            if (next.ServerFile is null)
            {
                new OrganizerStore(storage).Save(next);
                return true;
            }
            if (host.IsCurrentAccount(account) && host.TasksView.Server is not null)
            {
                // This account is open in the Tasks module: save over its connection, and
                // report back once that connection is idle again.
                if (!await host.TasksView.SaveOnServerAsync(next))
                    return false;
                // The callback runs once the Tasks connection is idle, and goes back through the
                // dispatcher because the continuation runs on a pool thread.
                _ = host.TasksView.ServerIdle.ContinueWith(_ =>
                    Dispatcher.BeginInvoke(synced), TaskScheduler.Default);
                return true;
            }
            // Another account among the rest: save here right away and sync in the
            // background, like the other modules' own saves.
            var source = new DavTaskSource(account, storage);
            // A read-only source cannot take the change, so the caller is told the save failed and
            // puts the task back.
            if (source.ReadOnly)
            {
                host.StatusText.Text = "Microsoft 365 contacts and To Do tasks are shown read-only in this version of Triosync. Change them in Outlook or Outlook on the web, then use Sync. New contacts can be saved on this computer. (Calendar appointments can be created and changed here.)";
                return false;
            }
            // Not awaited: the caller sees true at once, and the outcome arrives later as a status
            // message and the synced callback.
            _ = Task.Run(async () =>
            {
                string message;
                try
                {
                    // The background save gives up after two minutes; a timeout is reported like
                    // any other failure.
                    using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(2));
                    await source.SaveAsync(next, cts.Token);
                    message = "Task saved and synced with " + account.EmailAddress + ".";
                }
                catch (Exception ex)
                {
                    message = "The server did not take the task change; it is unchanged there. " + ex.Message;
                }
                // The status text and the callback touch the UI, so they run back on the
                // dispatcher.
                await Dispatcher.InvokeAsync(() =>
                {
                    host.StatusText.Text = message;
                    synced();
                });
            });
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            host.StatusText.Text = "Could not save the task: " + ex.Message;
            return false;
        }
    }

    /// <summary>Delete one kept task on its own server: over the Tasks module's connection while its account is open there, otherwise in the background.</summary>
    async Task<bool> DeleteTaskAsync(AccountSettings account, MessageStorage storage, OrganizerItem item)
    {
        if (host.IsCurrentAccount(account) && host.TasksView.Server is not null)
            return await host.TasksView.DeleteOnServerAsync(item);
        // Every other account: delete there, then refresh Today once the server has let go.
        var source = new DavTaskSource(account, storage);
        _ = Task.Run(async () =>
        {
            string message;
            try
            {
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(2));
                await source.DeleteAsync(item, cts.Token);
                // The delete is followed by a sync under the same two-minute limit, so the reload
                // below reads the server's state without the task.
                await source.SyncAsync(null, cts.Token);
                message = "Task deleted on " + account.EmailAddress + ".";
            }
            catch (Exception ex)
            {
                message = "The task could not be deleted on the server. " + ex.Message;
            }
            // Always reloads, whether the delete worked or failed, so the page shows what the
            // server now holds.
            await Dispatcher.InvokeAsync(async () =>
            {
                host.StatusText.Text = message;
                await ReloadAsync();
            });
        });
        return true;
    }

    /// <summary>One note: its opening line, when it last changed, and the affordance to edit it.</summary>
    FrameworkElement NoteLine(TodayNote n)
    {
        // The preview is the first non-blank line of the body, with CR removed so CRLF and LF
        // bodies read alike.
        string preview = n.Item.Body.Replace("\r", "").Split('\n').Select(l => l.Trim())
            .FirstOrDefault(l => l.Length > 0) ?? "";
        string changed = n.Item.UpdatedAt is { } at ? Changed(at) : "";
        var edit = SmallButton("Edit", "Open the note", icon: "\uE70F");
        edit.Name = "NoteEdit";
        edit.Click += async (_, _) => await EditNoteAsync(n);
        return Item(n.Item.Title, preview.Length > 0 ? preview : null,
            changed, n.Account.EmailAddress, false, null, new[] { edit }, () => _ = EditNoteAsync(n), "Open the note");
    }

    /// <summary>When the note last changed, in words.</summary>
    static string Changed(DateTimeOffset at)
    {
        var local = at.ToLocalTime();
        // Calendar days, not elapsed time: a note changed at 23:50 yesterday is "1" at 00:10
        // today; a future date, zero or less, reads as today.
        int days = (DateTime.Today - local.Date).Days;
        string when = days switch
        {
            <= 0 => "Changed today " + local.ToString("h:mm tt"),
            1 => "Changed yesterday",
            < 7 => "Changed " + local.ToString("dddd"),
            _ => "Changed " + local.ToString("d MMM yyyy")
        };
        return when;
    }

    async Task EditNoteAsync(TodayNote n)
    {
        var dialog = new NoteForm(new OrganizerStore(n.Storage), n.Item) { Owner = System.Windows.Window.GetWindow(this) };
        if (n.OnServer)
        {
            // The window closes at once; the save goes on in the background however long the server takes.
            var current = host.IsCurrentAccount(n.Account) && host.NotesView.Server is not null;
            var source = new EwsNoteSource(n.Account, n.Storage);
            // The choice of connection is made once, when the dialog opens; Background returns
            // true at once, so the window closes without waiting for the server.
            dialog.Persist = next => current
                ? host.NotesView.SaveOnServerAsync(next)
                : Background(ct => source.SaveAsync(next, ct), "Note saved and synced with ");
            dialog.Remove = gone => current
                ? host.NotesView.DeleteOnServerAsync(gone)
                : Background(ct => source.DeleteAsync(gone, ct), "Note deleted on ");
        }
        dialog.ShowDialog();
        await ReloadAsync();

        // Work that goes to the server after the window is gone: at most two minutes, its outcome a message and a screen refresh; true at once, the window closing now.
        Task<bool> Background(Func<CancellationToken, Task> work, string done)
        {
            // Fire and forget: failures become a status message and a reload, never an exception.
            _ = Task.Run(async () =>
            {
                string message;
                try
                {
                    using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(2));
                    await work(cts.Token);
                    message = done + n.Account.EmailAddress + ".";
                }
                catch (Exception ex)
                {
                    message = "The server did not take the note change. " + ex.Message;
                }
                await Dispatcher.InvokeAsync(async () =>
                {
                    host.StatusText.Text = message;
                    await ReloadAsync();
                });
            });
            // The dialog is told the change was taken before the server has answered; the real
            // outcome comes later in the status text.
            return Task.FromResult(true);
        }
    }

    async void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Marked handled so F5 does not also reach an outer handler.
        if (e.Key == Key.F5)
        {
            e.Handled = true;
            await ReloadAsync();
        }
    }

    void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The page keeps to the viewport, so long titles trim instead of scrolling sideways.
        double width = ViewportWidth > 0 ? ViewportWidth : ActualWidth;
        if (width > 0)
            page.Width = Math.Max(320, Math.Min(page.MaxWidth, width - page.Margin.Left - page.Margin.Right));
    }
}
