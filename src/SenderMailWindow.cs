/*
 * Lists the messages from one sender group in a grid with a tick box per row, shows the selected
 * message in a preview pane, and moves the ticked ones to Deleted Items through the host window.
 * The constructor builds the whole layout in code and wires the events, but messages arrive only
 * when the Loaded event runs LoadAsync. The items list is the shared state: the grid displays it,
 * Update recounts its ticks for the button and status line, and DeleteTickedAsync replaces it with
 * the unticked rows. Deleted and DeletedBytes add up across every delete and stay readable after
 * the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using DesktopMail.Core;

namespace DesktopMail;

public sealed partial class SenderMailWindow : Window
{
    /// <summary>
    /// Used only to carry out the move to Deleted Items, through DeleteCleanupRowsAsync.
    /// </summary>
    private readonly MainWindow host;
    private readonly AccountMailSource source;
    private readonly SenderGroup group;
    /// <summary>
    /// Columns are added by hand in the constructor, and CanUserAddRows is off, so every row's
    /// DataContext is a ReviewMail.
    /// </summary>
    private readonly DataGrid grid = new()
    {
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        SelectionMode = DataGridSelectionMode.Single,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
        HorizontalGridLinesBrush = new SolidColorBrush(Color.FromRgb(230, 230, 230)),
        Background = Brushes.White,
        RowHeight = 28,
        Name = "SenderMails",
    };
    private readonly HtmlPreview preview = new();
    private readonly TextBlock subject = new()
    {
        FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 4),
    };
    private readonly TextBlock meta = new()
    {
        Foreground = new SolidColorBrush(Color.FromRgb(96, 94, 92)), Margin = new Thickness(0, 0, 0, 8),
    };
    private readonly TextBlock status = new() { Foreground = new SolidColorBrush(Color.FromRgb(96, 94, 92)), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private readonly Button delete = new() { Padding = new Thickness(14, 5, 14, 5), FontWeight = FontWeights.SemiBold, Name = "DeleteTicked" };
    /// <summary>
    /// Replaced rather than edited after a load or a delete, so grid.ItemsSource is set again each
    /// time to show the new list.
    /// </summary>
    private List<ReviewMail> items = new();
    private int previewRevision;

    internal IReadOnlyList<ReviewMail> Items => items;
    public int Deleted { get; private set; }
    public long DeletedBytes { get; private set; }
    /// <summary>
    /// When true, DeleteTickedAsync skips the Yes/No dialog.
    /// </summary>
    internal bool ConfirmOverride { get; set; }

    public SenderMailWindow(MainWindow host, AccountMailSource source, SenderGroup group)
    {
        this.host = host;
        this.source = source;
        this.group = group;
        Title = "Mail from " + group.Display;
        Width = 1180;
        Height = 720;
        MinWidth = 800;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;

        DockPanel content = new() { Margin = new Thickness(16) };
        Content = content;

        // The bar at the top says who this folder is from, naming both the person
        // and the address.
        StackPanel header = new();
        DockPanel.SetDock(header, Dock.Top);
        content.Children.Add(header);
        // The address is added in angle brackets only when it differs from the display name, so
        // "a@b" with address "a@b" shows just "a@b".
        header.Children.Add(new TextBlock
        {
            Text = group.Display + (group.Display != group.Address ? "  <" + group.Address + ">" : ""),
            FontSize = 16, FontWeight = FontWeights.SemiBold,
        });
        header.Children.Add(new TextBlock
        {
            Text = "Every message is ticked for deletion. Click a message to read it; "
                + "untick the ones you want to keep, then delete the ticked ones."
                + (group.SignalsText.Length > 0 ? "  Found: " + group.SignalsText + "." : ""),
            TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(96, 94, 92)),
            Margin = new Thickness(0, 4, 0, 10),
        });

        // The action bar is docked at the bottom before the split grid is added, because a
        // DockPanel's last child fills the leftover middle space.
        DockPanel actions = new() { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(actions, Dock.Bottom);
        content.Children.Add(actions);

        // Esc closes the window, wherever focus is.
        Button close = new() { Content = "Close", Padding = new Thickness(16, 5, 16, 5), IsCancel = true,
            Margin = new Thickness(8, 0, 0, 0) };
        DockPanel.SetDock(close, Dock.Right);
        actions.Children.Add(close);
        // Docked right after Close, so Delete sits just left of it; Tick all, Untick all and the
        // status text then fill in from the left.
        DockPanel.SetDock(delete, Dock.Right);
        actions.Children.Add(delete);
        Button all = new() { Content = "Tick all", Padding = new Thickness(10, 4, 10, 4) };
        Button none = new() { Content = "Untick all", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(6, 0, 12, 0) };
        actions.Children.Add(all);
        actions.Children.Add(none);
        actions.Children.Add(status);

        all.Click += (_, _) =>
        {
            foreach (ReviewMail item in items) item.Marked = true;
            Update();
        };
        none.Click += (_, _) =>
        {
            foreach (ReviewMail item in items) item.Marked = false;
            Update();
        };
        close.Click += (_, _) => Close();
        delete.Click += async (_, _) => await DeleteTickedAsync();

        // Three columns: the list at 520 pixels, a 6-pixel gap for the splitter, and the preview
        // taking the rest.
        Grid split = new();
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(520), MinWidth = 360 });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
        split.ColumnDefinitions.Add(new ColumnDefinition());
        content.Children.Add(split);

        grid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = "Delete",
            Binding = new Binding(nameof(ReviewMail.Marked)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
            Width = 56,
            // One click on the cell is the whole interaction. Without this the first
            // click only selects the cell and nothing appears to happen.
            CellStyle = new Style(typeof(DataGridCell))
            {
                Setters = { new EventSetter(UIElement.PreviewMouseLeftButtonDownEvent,
                    new MouseButtonEventHandler(ToggleOnClick)) },
            },
        });
        // The Received and Size columns show formatted text but sort on the raw Received and Bytes
        // values, so sorting is by date and number rather than by string.
        grid.Columns.Add(new DataGridTextColumn { Header = "Received", Binding = new Binding(nameof(ReviewMail.When)), Width = 130, IsReadOnly = true, SortMemberPath = nameof(ReviewMail.Received) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Subject", Binding = new Binding(nameof(ReviewMail.Subject)), Width = new DataGridLength(1, DataGridLengthUnitType.Star), IsReadOnly = true });
        grid.Columns.Add(new DataGridTextColumn { Header = "Size", Binding = new Binding(nameof(ReviewMail.Size)), Width = 70, IsReadOnly = true, SortMemberPath = nameof(ReviewMail.Bytes) });
        GridSorting.LargestFirst(grid, nameof(ReviewMail.Received), nameof(ReviewMail.Bytes));
        split.Children.Add(grid);

        split.Children.Add(new GridSplitter
        {
            HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent,
        });
        // The splitter was just added, so it is the last child; column 1 puts it in the 6-pixel
        // gap.
        Grid.SetColumn(split.Children[split.Children.Count - 1], 1);
        DockPanel right = new() { Margin = new Thickness(10, 0, 0, 0) };
        Grid.SetColumn(right, 2);
        split.Children.Add(right);
        StackPanel selected = new();
        DockPanel.SetDock(selected, Dock.Top);
        selected.Children.Add(subject);
        selected.Children.Add(meta);
        right.Children.Add(selected);
        right.Children.Add(preview);

        // This also runs when LoadAsync or DeleteTickedAsync sets SelectedIndex to 0, which fills
        // the preview without a click.
        grid.SelectionChanged += async (_, _) => await ShowSelectedAsync();
        // The query waits for Loaded, so the window is on screen before the mail is read.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// One click on the Delete cell marks and unmarks the message.
    ///
    /// Without this a DataGrid behaves like a spreadsheet: the first click on a
    /// cell selects it and the second changes it.
    /// </summary>
    private void ToggleOnClick(object sender, MouseButtonEventArgs e)
    {
        // Acts only on cells whose row holds a ReviewMail; other clicks pass through.
        if (sender is DataGridCell { DataContext: ReviewMail row })
        {
            row.Marked = !row.Marked;
            // Selecting the row as well means the message whose tick changed is the one previewed.
            grid.SelectedItem = row;
            // Stop the grid selecting the cell, so the row under it is the one shown.
            e.Handled = true;
            Update();
        }
    }

    internal async System.Threading.Tasks.Task LoadAsync()
    {
        status.Text = "Opening their mail…";
        try
        {
            // The query runs on the thread pool so the window stays responsive, and the rows are
            // then ordered newest first by DateUtc.
            IReadOnlyList<MailRow> all = await Task.Run(() => SenderCleanup.Messages(source, group.Address));
            items = all.OrderByDescending(r => r.DateUtc).Select(r => new ReviewMail(r)).ToList();
            // Any property change on a row recounts the ticks, which keeps the button and status
            // in step with the checkbox binding.
            foreach (ReviewMail item in items) item.PropertyChanged += (_, _) => Update();
            grid.ItemsSource = items;
            // Selecting the first row starts its preview through SelectionChanged.
            if (items.Count > 0) grid.SelectedIndex = 0;
            Update();
        }
        catch (Exception exception) when (exception is IOException or Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
        {
            // Only these three exception types are reported here; any other leaves the async
            // Loaded handler unhandled.
            status.Text = "Their mail could not be read: " + exception.Message;
        }
    }

    private void Update()
    {
        // Counts from scratch on every call: 12 messages with 9 ticked gives "Delete 9 ticked",
        // enabled, and "12 message(s) · 9 ticked for deletion · 3 kept"; with none ticked the
        // button reads "Delete ticked" and is disabled.
        int marked = items.Count(i => i.Marked);
        delete.Content = marked == 0 ? "Delete ticked" : $"Delete {marked:N0} ticked";
        delete.IsEnabled = marked > 0;
        status.Text = $"{items.Count:N0} message(s) · {marked:N0} ticked for deletion · {items.Count - marked:N0} kept";
    }

    internal async Task DeleteTickedAsync()
    {
        // The ticked set is captured before the dialog, and it is what gets sent for deletion.
        ReviewMail[] ticked = items.Where(i => i.Marked).ToArray();
        if (ticked.Length == 0) return;
        // The dialog appears only when ConfirmOverride is false, and any answer other than Yes
        // returns with nothing changed.
        if (!ConfirmOverride
            && MessageBox.Show(
                this,
                $"Move {ticked.Length:N0} ticked message(s) from {group.Display} to Deleted Items?\n\n"
                + $"{items.Count - ticked.Length:N0} unticked message(s) stay in the Inbox. "
                + "You can still find deleted ones in Deleted Items.",
                "Delete ticked mail",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        delete.IsEnabled = false;
        // Disabling the whole window stops ticks from changing while the move is under way.
        IsEnabled = false;
        // Set only at the end of a successful try, so the finally block knows whether the counts
        // still need refreshing.
        bool done = false;
        try
        {
            (int moved, int remainingErrors) = await host.DeleteCleanupRowsAsync(
                source,
                ticked.Select(t => t.Mail).ToArray(),
                new Progress<int>(n => status.Text = $"Deleting {n:N0} of {ticked.Length:N0}…"),
                CancellationToken.None);
            // Both totals build up over repeated deletes in the same window.
            Deleted += moved;
            // Sums the sizes of the first moved entries of the ticked snapshot, with negative
            // sizes counted as zero: moving 2 of sizes 500, -1 and 300 adds 500 + 0 = 500.
            DeletedBytes += ticked.Take(moved).Sum(t => Math.Max(0, t.Mail.Size));
            // The ones that went are gone from this folder, so they are not shown again.
            items = items.Where(i => !i.Marked).ToList();
            grid.ItemsSource = items;
            if (items.Count > 0) grid.SelectedIndex = 0;
            else { subject.Text = ""; meta.Text = ""; await preview.ShowAsync("", "", false, true); }
            Update();
            // This replaces the text Update just wrote with a summary of the move.
            status.Text = $"{moved:N0} message(s) moved to Deleted Items"
                + (remainingErrors > 0 ? $"; {remainingErrors:N0} could not be moved (not downloaded yet, or kept for review)" : "")
                + $". {items.Count:N0} kept. The server is updated in the background.";
            done = true;
        }
        finally
        {
            // The window is re-enabled on every path; if the move threw, Update resets the Delete
            // button that was disabled above.
            IsEnabled = true;
            if (!done) Update();
        }
    }
}
