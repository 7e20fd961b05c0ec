/*
 * Shows the user's recurring payments in three panes: a column of clickable totals, a grouped grid
 * of payments for the chosen view, and a reading pane with one payment's details, login data and
 * due-date history. Reload is the central path: it reads every payment from the PaymentStore given
 * to Configure, builds PaymentRow objects for the current view, rebuilds the grid columns,
 * restores the selection by id and refreshes the summary, details and ribbon state. Changes go
 * through Update, or DeleteSelected for deletions: each calls the store, reloads, then sets the
 * status line and raises Changed. A decrypted password appears only after Show or Copy is clicked,
 * and is masked again by a timer, by a selection change or when the view is hidden.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using DesktopMail.Core;
using Microsoft.Win32;

namespace DesktopMail;

/// <summary>Recurring bills, subscriptions and due dates.</summary>
public sealed class PaymentsView : UserControl
{
    /// <summary>
    /// Brushes are shared with OrganizerView so both views use one palette; Red marks overdue rows,
    /// past unpaid dates and the overdue summary line.
    /// </summary>
    static readonly SolidColorBrush Accent = OrganizerView.Accent, Ink = OrganizerView.Ink,
        Muted = OrganizerView.Muted, Line = OrganizerView.LineBrush, Pane = OrganizerView.Pane,
        Red = OrganizerView.Overdue;

    /// <summary>
    /// Null until Configure runs; Reload, New, Edit and DeleteSelected do nothing while it is null.
    /// </summary>
    PaymentStore? store;
    /// <summary>
    /// Reload compares this by exact string: "Paid history" switches to one row per paid record,
    /// "Overdue" filters, and "All" drops grouping and sorts by title.
    /// </summary>
    string view = "Upcoming";         // Upcoming | Overdue | All | Paid history

    readonly WrapPanel ribbon = new() { Margin = new Thickness(6, 4, 6, 4) };
    readonly StackPanel summary = new();
    readonly TextBlock listTitle = new()
    {
        FontSize = 16,
        FontWeight = FontWeights.SemiBold,
        Foreground = Ink,
    };
    readonly TextBlock listCount = new()
    {
        Foreground = Muted,
        Margin = new Thickness(10, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };
    readonly DataGrid grid = new()
    {
        Name = "PaymentItems",
        AutoGenerateColumns = false,
        IsReadOnly = true,
        CanUserAddRows = false,
        SelectionMode = DataGridSelectionMode.Single,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        GridLinesVisibility = DataGridGridLinesVisibility.None,
        BorderThickness = new Thickness(0),
        Background = Brushes.White,
        RowBackground = Brushes.White,
        RowHeight = 30,
    };
    readonly ScrollViewer reading = new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Background = Brushes.White,
    };
    readonly TextBlock status = new() { Foreground = Muted, Margin = new Thickness(12, 4, 12, 4), TextTrimming = TextTrimming.CharacterEllipsis };
    /// <summary>
    /// Ribbon buttons keyed "New", "Open", "Delete" and "Login"; UpdateButtons indexes these keys
    /// directly, so they must be registered before it runs.
    /// </summary>
    readonly Dictionary<string, Button> buttons = [];
    /// <summary>
    /// View buttons keyed by view name; SetView bolds the one matching the current view.
    /// </summary>
    readonly Dictionary<string, Button> viewButtons = [];
    /// <summary>
    /// The password TextBlock of the reading pane now shown, or null when the selected payment has
    /// no password; HidePassword masks it through this reference.
    /// </summary>
    TextBlock? passwordText;
    /// <summary>
    /// Masks a revealed password 30 seconds after the last Show click.
    /// </summary>
    readonly DispatcherTimer hidePassword = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Last list read from the store; the summary and reading pane work from it instead of reading
    /// the store again.
    /// </summary>
    IReadOnlyList<Payment> payments = [];

    /// <summary>
    /// Raised after each successful save, payment, attachment change or delete, so the host can
    /// refresh anything built from payments.
    /// </summary>
    public event Action? Changed;

    internal PaymentStore? Store => store;
    /// <summary>
    /// Rows in the grid's current sorted and grouped order, copied into an array; empty before the
    /// first Reload sets an ItemsSource.
    /// </summary>
    internal IReadOnlyList<PaymentRow> Rows => grid.ItemsSource is ListCollectionView l
        ? l.Cast<PaymentRow>().ToArray() : [];
    /// <summary>
    /// Maps the grid selection back to its Payment; null when no row is selected.
    /// </summary>
    internal Payment? Selected => (grid.SelectedItem as PaymentRow)?.Payment;
    internal string CurrentView => view;
    internal Button? RibbonButton(string name) => buttons.GetValueOrDefault(name);

    /// <summary>
    /// Builds the layout: ribbon on top, status line at the bottom and a five-column body filling
    /// the rest.
    /// </summary>
    public PaymentsView()
    {
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13.0;
        Background = Pane;

        var layout = new DockPanel();
        Content = layout;

        var top = new Border { Background = Brushes.White, Margin = new Thickness(8, 6, 8, 6), CornerRadius = new CornerRadius(6), Child = ribbon };
        DockPanel.SetDock(top, Dock.Top);
        layout.Children.Add(top);
        // The status line is docked before the body is added because a DockPanel gives its last
        // child the remaining space, so the body must come last.
        DockPanel.SetDock(status, Dock.Bottom);
        layout.Children.Add(status);

        var body = new Grid();
        layout.Children.Add(body);
        // Columns are summary 230, splitter, list taking the remaining width, splitter, reading
        // pane 420; the MinWidth values stop a splitter from squeezing any pane away.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230), MinWidth = 160 });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 360 });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(420), MinWidth = 300 });

        var nav = new StackPanel { Margin = new Thickness(10, 8, 6, 8) };
        nav.Children.Add(new TextBlock { Text = "My Payments", FontSize = 15, Foreground = Ink, Margin = new Thickness(4, 0, 0, 8) });
        nav.Children.Add(summary);
        body.Children.Add(new ScrollViewer { Content = nav, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var leftSplitter = new GridSplitter { HorizontalAlignment = HorizontalAlignment.Stretch, Background = Pane };
        Grid.SetColumn(leftSplitter, 1);
        body.Children.Add(leftSplitter);

        var list = new DockPanel { Background = Brushes.White };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 10, 12, 8) };
        header.Children.Add(listTitle);
        header.Children.Add(listCount);
        DockPanel.SetDock(header, Dock.Top);
        list.Children.Add(header);
        list.Children.Add(grid);
        Grid.SetColumn(list, 2);
        body.Children.Add(list);

        var rightSplitter = new GridSplitter { HorizontalAlignment = HorizontalAlignment.Stretch, Background = Pane };
        Grid.SetColumn(rightSplitter, 3);
        body.Children.Add(rightSplitter);

        var readingBorder = new Border { Child = reading, BorderBrush = Line, BorderThickness = new Thickness(1, 0, 0, 0) };
        Grid.SetColumn(readingBorder, 4);
        body.Children.Add(readingBorder);

        BuildRibbon();
        // Group headers bind Name, which for a collection view group is the value of the grouped
        // property, here PaymentRow.Group.
        grid.GroupStyle.Add(new GroupStyle
        {
            HeaderTemplate = (DataTemplate)XamlReader.Parse(
                "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
                "<TextBlock Text='{Binding Name}' FontWeight='SemiBold' Foreground='#0F6CBD' Margin='8,10,0,4'/></DataTemplate>"),
        });
        grid.RowStyle = RowStyle();
        // A selection change rebuilds the reading pane and re-enables ribbon buttons for the new
        // selection.
        grid.SelectionChanged += (_, _) => { ShowDetails(); UpdateButtons(); };
        grid.MouseDoubleClick += (_, e) =>
        {
            // Only double-clicks inside a data row open the editor; clicks on column headers,
            // group headers or empty space are ignored.
            if (ItemsControl.ContainerFromElement(grid, e.OriginalSource as DependencyObject) is DataGridRow)
                Edit();
        };
        grid.PreviewKeyDown += (_, e) =>
        {
            // Marking the key handled stops the DataGrid's own handling, such as Enter moving the
            // selection to the next row.
            if (e.Key == Key.Delete) { e.Handled = true; DeleteSelected(); }
            else if (e.Key == Key.Enter) { e.Handled = true; Edit(); }
        };
        hidePassword.Tick += (_, _) => HidePassword();
        // Hiding the view masks a revealed password at once instead of waiting for the timer.
        IsVisibleChanged += (_, _) => { if (!IsVisible) HidePassword(); };
        // Draws the empty reading-pane prompt before Configure loads any data.
        ShowDetails();
    }

    /// <summary>
    /// Rows whose PaymentRow.Overdue is true get a red foreground; Seal makes the style immutable
    /// before the grid uses it.
    /// </summary>
    static Style RowStyle()
    {
        var style = new Style(typeof(DataGridRow));
        var trigger = new DataTrigger
        {
            Binding = new Binding("Overdue"),
            Value = true,
        };
        trigger.Setters.Add(new Setter(Control.ForegroundProperty, Red));
        style.Triggers.Add(trigger);
        style.Seal();
        return style;
    }

    void BuildRibbon()
    {
        // Creates a ribbon button, wires its click to run, registers it under key so UpdateButtons
        // and RibbonButton can find it, and adds it to the ribbon in call order.
        Button Group(string key, string glyph, string text, string tip, Action run)
        {
            var b = GroupwareEditWindow.RibbonButton(glyph, text, tip);
            b.Click += (_, _) => run();
            buttons[key] = b;
            ribbon.Children.Add(b);
            return b;
        }
        Group("New", "\uE710", "New Payment", "Add a bill, subscription or other payment (Ctrl+N)", () => New());
        ribbon.Children.Add(GroupwareEditWindow.Separator());
        Group("Open", "\uE8A5", "Open", "Open the selected payment", Edit);
        Group("Delete", "\uE74D", "Delete", "Delete the selected payment (its history and receipts are kept)", DeleteSelected);
        ribbon.Children.Add(GroupwareEditWindow.Separator());
        // The handler reads the selection at click time and does nothing when no row is selected.
        Group("Login", "\uE774", "Open Login Page", "Open the payment's login page in your browser", () => { if (Selected is { } p) OpenLogin(p); });
        ribbon.Children.Add(GroupwareEditWindow.Separator());
        ribbon.Children.Add(GroupwareEditWindow.Label("Current View"));
        foreach (var (name, tip) in new[]
        {
            ("Upcoming", "Payments by next due date"),
            ("Overdue", "Only payments with an unpaid past due date"),
            ("All", "Every payment, by title"),
            ("Paid history", "Every payment marked paid, newest first"),
        })
        {
            // View buttons have no glyph; each click handler captures its own view name for
            // SetView.
            var b = GroupwareEditWindow.RibbonButton("", name, tip);
            b.Click += (_, _) => SetView(name);
            viewButtons[name] = b;
            ribbon.Children.Add(b);
        }
        // No row is selected yet, so this first call disables Open, Delete and Login.
        UpdateButtons();
    }

    /// <summary>
    /// Nothing is listed until this runs: it sets the store and performs the first load.
    /// </summary>
    public void Configure(PaymentStore paymentStore)
    {
        store = paymentStore;
        Reload();
    }

    /// <summary>
    /// Bolds the matching view button and reloads; the selected payment stays selected if it still
    /// appears in the new view.
    /// </summary>
    public void SetView(string name)
    {
        view = name;
        foreach (var (key, button) in viewButtons) button.FontWeight = key == name ? FontWeights.SemiBold : FontWeights.Normal;
        Reload();
    }

    /// <summary>
    /// A select id overrides the current selection, so a change can reselect the saved payment
    /// after all rows are recreated.
    /// </summary>
    internal void Reload(Guid? select = null)
    {
        if (store is null) return;
        // Captured as an id before the rows are replaced, since the new PaymentRow objects are
        // different instances from the old selection.
        var selectedId = select ?? Selected?.Id;
        // On a read error the previous payments and rows stay on screen and only the status line
        // changes.
        try { payments = store.List(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            status.Text = "Payments could not be read: " + ex.Message;
            return;
        }

        var today = DateTime.Today;
        // Columns are rebuilt on every load because paid history and the other views show
        // different fields.
        grid.Columns.Clear();
        List<PaymentRow> rows;
        if (view == "Paid history")
        {
            // One row per paid record, not per payment, so a monthly bill paid 12 times gives 12
            // rows; the group label is the month and year of PaidOn, and rows sort newest first,
            // both falling back to the due date when PaidOn is missing.
            rows = payments
                .SelectMany(p => p.Records.Where(r => r.Paid).Select(r => new PaymentRow(
                    p, r.Due, (r.PaidOn ?? r.Due).ToString("MMMM yyyy"), "Paid", false, r)))
                .OrderByDescending(r => r.Record!.PaidOn ?? r.Due)
                .ToList();
            Column("Payment", "Title", 2);
            Column("Due", "DueText", 1.2);
            Column("Paid on", "PaidOnText", 1);
            Column("Amount paid", "AmountText", 1);
            Column("Expected", "ExpectedText", 1);
            Column("Receipts", "ReceiptsText", 0.8);
        }
        else
        {
            // The Overdue view keeps only rows flagged overdue; Upcoming and All keep every
            // payment.
            rows = payments.Select(p => Row(p, today))
                .Where(r => view != "Overdue" || r.Overdue).ToList();
            // All sorts by title ignoring case; the other views sort by the row group's position
            // in PaymentSchedule.Groups, then by due date with finished payments (no due date)
            // last, then by title. A group missing from that array gets index -1 and sorts first.
            rows = view == "All"
                ? rows.OrderBy(r => r.Title, StringComparer.CurrentCultureIgnoreCase).ToList()
                : rows.OrderBy(r => Array.IndexOf(PaymentSchedule.Groups, r.Group))
                    .ThenBy(r => r.Due ?? DateTime.MaxValue)
                    .ThenBy(r => r.Title).ToList();
            Column("Payment", "Title", 2);
            Column("Next due", "DueText", 1.3);
            Column("Expected", "AmountText", 1);
            Column("Repeats", "RepeatText", 1.3);
            Column("Status", "Status", 1.4);
        }
        var rowView = new ListCollectionView(rows);
        // Every view except All is grouped, so paid history shows one group per paid month in the
        // order the rows arrive.
        if (view != "All") rowView.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
        grid.ItemsSource = rowView;
        listTitle.Text = view == "Upcoming" ? "Payments" : view;
        listCount.Text = view == "Paid history" ? $"{rows.Count:N0} payment(s) made" : $"{rows.Count:N0} payment(s)";
        // Reselects the first row for the same payment id, which in paid history is its newest
        // paid record; with no match the grid is left with no selection.
        if (selectedId is { } id)
            grid.SelectedItem = rows.FirstOrDefault(r => r.Payment.Id == id);
        ShowSummary(today);
        // This overwrites the status line, so callers that report a result set their own status
        // after Reload returns.
        status.Text = payments.Count == 0
            ? "No payments yet. Use New Payment to add a bill, subscription, rent or insurance."
            : "Payments are kept on this computer. Passwords are encrypted for your Windows user.";
        // Called directly so the reading pane and buttons match the new rows even when no
        // selection event fires.
        ShowDetails();
        UpdateButtons();
    }

    /// <summary>
    /// Star widths share the list width in proportion; in the Upcoming columns 2, 1.3, 1, 1.3 and
    /// 1.4 add to 7, so the title gets 2/7 of the width.
    /// </summary>
    void Column(string header, string path, double stars) => grid.Columns.Add(new DataGridTextColumn
    {
        Header = header,
        Binding = new Binding(path),
        Width = new DataGridLength(stars, DataGridLengthUnitType.Star),
    });

    /// <summary>
    /// Status text: no next due date gives "Finished"; one overdue date gives days since it, e.g.
    /// overdue on the 3rd with today the 10th gives "Overdue 7 day(s)"; several give their count;
    /// otherwise today, tomorrow or "Due in N days", e.g. due on the 15th gives "Due in 5 days".
    /// </summary>
    internal static PaymentRow Row(Payment p, DateTime today)
    {
        var overdue = PaymentSchedule.Overdue(p, today);
        var due = PaymentSchedule.Due(p, today);
        var status = due is null ? "Finished" : overdue.Count > 0
            ? overdue.Count == 1 ? $"Overdue {(today - overdue[0]).Days} day(s)" : $"{overdue.Count} payments overdue"
            : due == today ? "Due today" : due == today.AddDays(1) ? "Due tomorrow" : $"Due in {(due.Value - today).Days} days";
        return new PaymentRow(p, due, PaymentSchedule.Group(p, today), status, overdue.Count > 0);
    }

    /// <summary>
    /// Rebuilds the summary column from the loaded payments, with date ranges counted from today.
    /// </summary>
    void ShowSummary(DateTime today)
    {
        summary.Children.Clear();
        var overdue = payments.Count(p => PaymentSchedule.Overdue(p, today).Count > 0);
        // Anchors the month ranges: with today the 10th of a 31-day month, "still to pay" runs
        // from the 10th to the 31st and "next month" from monthStart plus one month to monthStart
        // plus two months minus one day.
        var monthStart = new DateTime(today.Year, today.Month, 1);
        // Each summary line is a flat button showing a label and value; clicking it switches to
        // its goTo view.
        void Line(string label, string value, Brush? brush = null, string? goTo = null)
        {
            var button = new Button
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(6, 6, 6, 6),
                Cursor = Cursors.Hand,
            };
            var content = new StackPanel();
            content.Children.Add(new TextBlock { Text = label, Foreground = Muted, FontSize = 12 });
            content.Children.Add(new TextBlock { Text = value, Foreground = brush ?? Ink, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            button.Content = content;
            if (goTo != null) button.Click += (_, _) => SetView(goTo);
            summary.Children.Add(button);
        }
        // The overdue total covers overdue payments from the earliest FirstDue of any payment
        // through yesterday; Min only runs when overdue is above zero, so the list is never empty
        // there.
        Line("Overdue", overdue == 0 ? "Nothing overdue" : $"{overdue} payment(s) · {PaymentSchedule.Total(payments.Where(p => PaymentSchedule.Overdue(p, today).Count > 0), payments.Min(p => p.FirstDue), today.AddDays(-1))}", overdue > 0 ? Red : null, "Overdue");
        Line("Next 7 days (expected)", PaymentSchedule.Total(payments, today, today.AddDays(7)), goTo: "Upcoming");
        Line("Still to pay this month (expected)", PaymentSchedule.Total(payments, today, monthStart.AddMonths(1).AddDays(-1)), goTo: "Upcoming");
        Line("Next month (expected)", PaymentSchedule.Total(payments, monthStart.AddMonths(1), monthStart.AddMonths(2).AddDays(-1)), goTo: "Upcoming");
        // Sums AmountPaid, counting a missing amount as 0, over records paid on or after the first
        // of this month, in the first payment's currency or the default currency when there are no
        // payments.
        Line("Actually paid this month",
            PaymentSchedule.Money(payments.SelectMany(p => p.Records).Where(r => r.Paid && r.PaidOn >= monthStart)
                .Sum(r => r.AmountPaid ?? 0), payments.FirstOrDefault()?.Currency ?? PaymentSchedule.DefaultCurrency), goTo: "Paid history");
    }

    /// <summary>
    /// Open and Delete need a selection; Login also needs a non-empty LoginUrl.
    /// </summary>
    void UpdateButtons()
    {
        var hasSelection = Selected is not null;
        foreach (var key in new[] { "Open", "Delete" })
            buttons[key].IsEnabled = hasSelection;
        buttons["Login"].IsEnabled = Selected is { LoginUrl.Length: > 0 };
    }

    /// <summary>
    /// Rebuilds the reading pane from scratch for the current selection on every call.
    /// </summary>
    void ShowDetails()
    {
        // Masks any revealed password and forgets the old TextBlock before the pane is replaced,
        // so HidePassword only ever touches the pane on screen.
        HidePassword();
        passwordText = null;
        var panel = new StackPanel { Margin = new Thickness(18, 14, 18, 18) };
        reading.Content = panel;
        if (Selected is not { } p)
        {
            panel.Children.Add(new TextBlock
            {
                Text = payments.Count == 0 ? "Add your first payment with New Payment." : "Select a payment to see its details and history.",
                Foreground = Muted,
                TextWrapping = TextWrapping.Wrap,
            });
            return;
        }

        var today = DateTime.Today;
        panel.Children.Add(new TextBlock
        {
            Text = p.Title,
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ink,
            TextWrapping = TextWrapping.Wrap,
        });
        // Reuses Row so the heading status matches the grid's Status column for the same day.
        var row = Row(p, today);
        panel.Children.Add(new TextBlock
        {
            Text = row.Status + (row.Due is { } overall ? " · " + overall.ToString("dddd d MMMM yyyy") : ""),
            Foreground = row.Overdue ? Red : Accent,
            Margin = new Thickness(0, 2, 0, 10),
        });
        Field(panel, "Expected", p.AmountText() + " (estimate; record the actual amount when paid)");
        // Repeating payments also show their first and last due dates; "Once" shows the repeat
        // text alone.
        Field(panel, "Repeats", p.RepeatText + (p.Repeat == "Once" ? "" :
            $" · first {p.FirstDue:d MMM yyyy} · last {p.LastDue:d MMM yyyy}"));
        if (p.Category.Length > 0) Field(panel, "Category", p.Category);
        // Negative RemindDays means no reminder, zero means on the due date, and N above zero
        // means N days before.
        Field(panel, "Reminder", p.RemindDays < 0 ? "None" : p.RemindDays == 0 ? "On the due date"
            : $"{p.RemindDays} day(s) before");
        if (p.LoginUrl.Length > 0)
        {
            var link = new Button
            {
                Content = p.LoginUrl,
                Foreground = Accent,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Left,
                ToolTip = "Open in your browser",
            };
            // The link goes through OpenLogin, which only passes http and https addresses to the
            // browser.
            link.Click += (_, _) => OpenLogin(p);
            FieldElement(panel, "Login page", link);
        }
        if (p.LoginId.Length > 0)
        {
            var text = new TextBlock { Text = p.LoginId, VerticalAlignment = VerticalAlignment.Center };
            // The value is passed as a function, so the login ID is read when Copy is clicked.
            FieldElement(panel, "Login ID", WithCopy(text, () => p.LoginId, "Login ID copied."));
        }
        if (p.HasPassword)
        {
            // The password is not decrypted while the pane is built; the block shows a mask until
            // Show or Copy is clicked.
            passwordText = new TextBlock { Text = "••••••••", VerticalAlignment = VerticalAlignment.Center, FontFamily = new FontFamily("Consolas") };
            // Copy decrypts on each click and asks WithCopy to clear the clipboard after 30
            // seconds.
            var dock = WithCopy(passwordText, () => PaymentStore.Unprotect(p.ProtectedPassword),
                "Password copied. It is removed from the clipboard in 30 seconds.", clear: true);
            var show = new Button { Content = "Show", Padding = new Thickness(8,0,8,0), Margin = new Thickness(6,0,0,0) };
            show.Click += (_,_) =>
            {
                try
                {
                    // Show decrypts into the current password block and restarts the 30-second
                    // timer, so each click gives a full 30 seconds; a CryptographicException
                    // leaves the mask and explains why in the status line.
                    passwordText.Text = PaymentStore.Unprotect(p.ProtectedPassword);
                    hidePassword.Stop();
                    hidePassword.Start();
                }
                catch (CryptographicException)
                {
                    status.Text = "The password can only be read by the Windows user who saved it.";
                }
            };
            dock.Children.Add(show);
            FieldElement(panel, "Password", dock);
        }
        if (p.Remarks.Length > 0) Field(panel, "Remarks", p.Remarks);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 4) };
        panel.Children.Add(actions);
        var edit = new Button { Content = "Edit", Padding = new Thickness(10, 3, 10, 3) };
        edit.Click += (_, _) => Edit();
        actions.Children.Add(edit);

        panel.Children.Add(new TextBlock { Text = "Payments", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Accent, Margin = new Thickness(0, 16, 0, 6) });
        // All due dates from first to last; the list keeps every past date plus the next three
        // upcoming ones.
        var all = PaymentSchedule.Dates(p, p.FirstDue, p.LastDue).ToList();
        // Sorted newest first, so future dates lead: a monthly bill with 20 past dates gives 20 +
        // 3 = 23 lines, the latest upcoming date at the top.
        var dates = all.Where(d => d < today).Concat(all.Where(d => d >= today).Take(3)).OrderByDescending(d => d).ToList();
        if (dates.Count == 0)
            panel.Children.Add(new TextBlock { Text = "No due dates.", Foreground = Muted });
        // Only the first 60 of the newest-first list are drawn, so the oldest past dates are the
        // ones cut off, as the note below says.
        foreach (var due in dates.Take(60)) panel.Children.Add(OccurrenceLine(p, due, today));
        if (dates.Count > 60)
            panel.Children.Add(new TextBlock { Text = $"{dates.Count - 60} older due date(s) are not shown.",
                Foreground = Muted, Margin = new Thickness(0, 6, 0, 0) });
    }

    static void Field(Panel panel, string label, string value) =>
        FieldElement(panel, label, new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap, Foreground = Ink });

    /// <summary>
    /// Lays out one detail row: a 100-pixel muted label column and the value in the remaining
    /// width.
    /// </summary>
    static void FieldElement(Panel panel, string label, UIElement value)
    {
        var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(new TextBlock { Text = label, Foreground = Muted });
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);
        panel.Children.Add(grid);
    }

    /// <summary>
    /// Builds a line of the given text plus a Copy button; value is only called when the button is
    /// clicked.
    /// </summary>
    StackPanel WithCopy(TextBlock text, Func<string> value, string done, bool clear = false)
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal };
        line.Children.Add(text);
        var b = new Button { Content = "Copy", Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(8,0,0,0) };
        b.Click += (_, _) =>
        {
            try
            {
                var secret = value();
                // The clipboard can be held by another process and fail with COMException; that
                // and a decryption failure are reported in the status line.
                Clipboard.SetText(secret);
                status.Text = done;
                if (clear)
                {
                    // Each copy gets its own one-shot timer; after 30 seconds it clears the
                    // clipboard only if it still holds exactly this text, so anything copied since
                    // is left alone.
                    var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
                    timer.Tick += (_, _) =>
                    {
                        timer.Stop();
                        // Errors while reading or clearing the clipboard at that moment are
                        // ignored.
                        try { if (Clipboard.ContainsText() && Clipboard.GetText() == secret) Clipboard.Clear(); }
                        catch (System.Runtime.InteropServices.COMException) { }
                    };
                    timer.Start();
                }
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or CryptographicException)
            {
                status.Text = "Could not copy: " + ex.Message;
            }
        };
        line.Children.Add(b);
        return line;
    }

    /// <summary>
    /// Stops the reveal timer and restores the mask; when no password block is shown only the timer
    /// is stopped.
    /// </summary>
    void HidePassword()
    {
        hidePassword.Stop();
        if (passwordText is not null) passwordText.Text = "••••••••";
    }

    /// <summary>
    /// Builds one due-date line: the date, its paid or unpaid state with note and attachments, and
    /// Pay/Edit, Undo and Attach buttons.
    /// </summary>
    FrameworkElement OccurrenceLine(Payment p, DateTime due, DateTime today)
    {
        // The record for this due date; its Paid flag drives the colours, texts and which buttons
        // appear.
        var record = PaymentSchedule.Occurrence(p, due);
        var row = new Border
        {
            BorderBrush = Line,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 6, 0, 6),
        };
        var grid = new Grid();
        row.Child = grid;
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The date is red only when it is unpaid and already past.
        grid.Children.Add(new TextBlock { Text = due.ToString("ddd d MMM yyyy"), FontWeight = FontWeights.SemiBold,
            Foreground = record.Paid || due >= today ? Ink : Red });
        var column = new StackPanel();
        Grid.SetColumn(column, 1);
        grid.Children.Add(column);
        // Paid lines show the actual amount and date, and add the expected amount when they
        // differ, e.g. expected 50 and paid 55 adds "(expected 50)" in AmountText's format.
        column.Children.Add(new TextBlock
        {
            Text = record.Paid ? $"Paid {p.AmountText(record.AmountPaid)} on {record.PaidOn:d MMM yyyy}" +
                (record.AmountPaid is { } paid && paid != p.Amount ? $" (expected {p.AmountText()})" : "")
                : due < today ? "Not paid · overdue" : due == today ? "Due today" : "Upcoming",
            Foreground = record.Paid ? new SolidColorBrush(Color.FromRgb(16, 124, 16)) : due < today && !record.Paid ? Red : Muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0,0,6,0),
        });
        if (record.Note.Length > 0)
            column.Children.Add(new TextBlock { Text = record.Note, Foreground = Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap });
        var attachments = new WrapPanel();
        column.Children.Add(attachments);
        // Each attachment is a button that opens the stored file; its right-click menu removes it
        // after confirmation.
        foreach (var name in record.Attachments)
        {
            var file = new Button
            {
                Content = "📎 " + name,
                Margin = new Thickness(0, 3, 4, 0),
                Padding = new Thickness(6, 0, 6, 0),
                FontSize = 12,
                ToolTip = "Open (right-click to remove)",
            };
            file.Click += (_, _) => OpenFile(p, due, name);
            var menu = new ContextMenu();
            var remove = new MenuItem { Header = "Remove attachment" };
            remove.Click += (_, _) => Detach(p, due, name);
            menu.Items.Add(remove);
            file.ContextMenu = menu;
            attachments.Children.Add(file);
        }
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);
        // The same dialog either records a payment for this date or edits the existing paid
        // record.
        var pay = new Button
        {
            Content = record.Paid ? "Edit" : "Pay",
            Padding = new Thickness(8, 1, 8, 1),
            FontSize = 12,
            ToolTip = record.Paid ? "Change the amount or date actually paid" : "Record the amount and date actually paid",
        };
        pay.Click += (_, _) => MarkPaid(p, due);
        actions.Children.Add(pay);
        if (record.Paid)
        {
            var undo = new Button
            {
                Content = "Undo",
                Padding = new Thickness(8, 1, 8, 1),
                Margin = new Thickness(4, 0, 0, 0),
                FontSize = 12,
                ToolTip = "Mark as not paid",
            }; 
            // Undo goes through Update, so the list reloads with this payment still selected.
            undo.Click += (_, _) => Update(() => store!.MarkUnpaid(p, due), "Marked as not paid.");
            actions.Children.Add(undo);
        }
        var attach = new Button
        {
            Content = "Attach…",
            Padding = new Thickness(8, 1, 8, 1),
            Margin = new Thickness(4, 0, 0, 0),
            FontSize = 12,
            ToolTip = "Attach a receipt or bill",
        };
        attach.Click += (_, _) => Attach(p, due);
        actions.Children.Add(attach);
        return row;
    }

    /// <summary>
    /// Runs one store change, reloads with the returned payment selected, then sets the status
    /// after Reload (which overwrites it) and raises Changed. IO, argument and access errors are
    /// shown in a message box, with no reload and no event.
    /// </summary>
    void Update(Func<Payment> change, string done)
    {
        try
        {
            var saved = change();
            Reload(saved.Id);
            status.Text = done;
            Changed?.Invoke();
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            MessageBox.Show(Window.GetWindow(this), ex.Message, "Payments");
        }
    }

    internal void New()
    {
        if (store is null) return;
        // A null payment opens an empty form for a new entry.
        var dialog = new PaymentForm(null) { Owner = Window.GetWindow(this) };
        // A cancelled dialog or a missing Result leaves everything unchanged.
        if (dialog.ShowDialog() != true || dialog.Result is not { } p) return;
        Update(() => store.Save(p), "Payment added.");
    }

    void Edit()
    {
        if (store is null || Selected is not { } selected) return;
        var dialog = new PaymentForm(selected) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;
        // A delete request from the form goes through DeleteSelected, which still asks for
        // confirmation.
        if (dialog.DeleteRequested) { DeleteSelected(); return; }
        if (dialog.Result is not { } changed) return;
        Update(() => store.Save(changed), "Payment saved.");
    }

    void DeleteSelected()
    {
        if (store is null || Selected is not { } p) return;
        if (MessageBox.Show(Window.GetWindow(this),
                "Delete \"" + p.Title + "\"?\n\nIts history and receipts are kept on this computer but no longer shown.",
                "Delete payment", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Status is set after Reload for the same reason as in Update; the deleted id matches no
        // row, so nothing stays selected.
        try { store.Delete(p.Id); Reload(); status.Text = "Payment deleted."; Changed?.Invoke(); }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            MessageBox.Show(Window.GetWindow(this), ex.Message, "Payments");
        }
    }

    void MarkPaid(Payment p, DateTime due)
    {
        var existing = PaymentSchedule.Occurrence(p, due);
        // The existing record is passed only when it is already paid, so the dialog can show its
        // values; unpaid dates open blank.
        var dialog = new MarkPaidWindow(p, due, existing.Paid ? existing : null) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;
        Update(() => Apply(store!, p, due, dialog.PaidOn, dialog.Amount,
                dialog.Note, dialog.Receipt, dialog.UpdateExpected),
            $"{p.Title}: {p.AmountText(dialog.Amount)} paid on {dialog.PaidOn:d MMM yyyy} recorded" +
            (dialog.UpdateExpected ? "; future payments now expect this amount." : "."));
    }

    /// <summary>
    /// Chains up to three store calls, each on the Payment returned by the previous one, so later
    /// steps see earlier changes; the receipt is optional and the expected amount is only saved
    /// when requested and different.
    /// </summary>
    internal static Payment Apply(PaymentStore store, Payment p, DateTime due, DateTime paidOn, decimal amount,
        string? note, string? receipt, bool updateExpected)
    {
        var saved = store.MarkPaid(p, due, paidOn, amount, note);
        if (receipt != null) saved = store.Attach(saved, due, receipt);
        // The with-expression copies the saved payment with only Amount changed.
        if (updateExpected && saved.Amount != amount) saved = store.Save(saved with { Amount = amount });
        return saved;
    }

    void Attach(Payment p, DateTime due)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Attach receipt or bill for " + due.ToString("d MMM yyyy"),
            Multiselect = true,
            Filter = "Receipts and bills|*.pdf;*.jpg;*.jpeg;*.png;*.heic;*.tif;*.tiff;*.doc;*.docx;*.xls;*.xlsx;*.eml;*.txt|All files|*.*",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // Files are attached one at a time, each call getting the Payment returned by the last; it
        // starts from the store's current copy, falling back to p when Get returns null. The
        // status count is the number of files chosen.
        Update(() => dialog.FileNames.Aggregate(store!.Get(p.Id) ?? p,
                (current, file) => store!.Attach(current, due, file)),
            $"{dialog.FileNames.Length} file(s) attached to {due:d MMM yyyy}.");
    }

    void Detach(Payment p, DateTime due, string name)
    {
        // Asks for confirmation; anything but Yes leaves the attachment in place.
        if (MessageBox.Show(Window.GetWindow(this), "Remove \"" + name + "\" from this payment?", "Remove attachment",
                MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        Update(() => store!.Detach(p, due, name), "Attachment removed.");
    }

    void OpenFile(Payment p, DateTime due, string name)
    {
        // Opens the stored file through the shell with the default application for its type; any
        // failure is shown in a message box.
        try { Process.Start(new ProcessStartInfo(store!.AttachmentPath(p, due, name)) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), ex.Message, "Cannot open the file"); }
    }

    void OpenLogin(Payment p)
    {
        // Only absolute http or https addresses reach the shell; anything else, such as a bare
        // domain without a scheme, only gets a status message.
        if (!Uri.TryCreate(p.LoginUrl, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http"))
        {
            status.Text = "The login address is not a web address.";
            return;
        }
        // AbsoluteUri passes the parsed and normalized form of the address to the browser.
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); status.Text = "Login page opened in your browser."; }
        catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), ex.Message, "Cannot open the page"); }
    }
}
