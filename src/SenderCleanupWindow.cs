/*
 * Builds the Inbox clean-up window, which lists senders grouped by the suggestion logic, filters
 * them by kind, and acts on a selection: delete their mail through the host window, add them to
 * the stored keep list, or follow their unsubscribe target. Loading runs on a background task that
 * combines contacts, the keep list and the suggestions into `all`. Every action then edits `all`
 * and calls ApplyFilter to rebuild the grid. The `work` token source doubles as a busy flag, and
 * AI advice lives in an address-keyed dictionary that the last column reads.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DesktopMail.Core;

namespace DesktopMail;

/// <summary>Clean up the Inbox: senders that send a lot of mail they never read, with one click to
/// delete all of it, keep the sender in a kept list, or open the sender's unsubscribe address. The
/// people you write to are never suggested; nothing is deleted without confirmation.</summary>
internal sealed class SenderCleanupWindow : Window
{
    /// <summary>
    /// The main window; deleting mail, composing unsubscribe messages and the final status text
    /// after a delete all go through it.
    /// </summary>
    private readonly MainWindow host;
    private readonly AccountMailSource source;
    private readonly DataGrid grid = new()
    {
        AutoGenerateColumns = false,
        IsReadOnly = true,
        SelectionMode = DataGridSelectionMode.Extended,
        Background = Brushes.White,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
        HorizontalGridLinesBrush = new SolidColorBrush(Color.FromRgb(230, 230, 230)),
        RowHeight = 30,
        Name = "CleanupSenders",
    };
    private readonly TextBlock status = new() { Margin = new Thickness(0, 8, 0, 0), Foreground = new SolidColorBrush(Color.FromRgb(96, 94, 92)), TextWrapping = TextWrapping.Wrap };
    private readonly ComboBox show = new() { Width = 220 };
    private readonly Button delete = new() { Content = "Delete all their mail", Padding = new Thickness(12, 4, 12, 4), IsEnabled = false };
    private readonly Button keep = new() { Content = "Keep (don't suggest again)", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0), IsEnabled = false };
    private readonly Button unsubscribe = new() { Content = "Unsubscribe", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0), IsEnabled = false };
    /// <summary>
    /// The full result of the last load, minus the senders removed by delete, keep or review; the
    /// grid only ever shows a filtered copy of it.
    /// </summary>
    private IReadOnlyList<SenderGroup> all = [];
    /// <summary>
    /// Non-null only while a load or a delete is running; UpdateButtons and ReviewSender treat it
    /// as the busy flag, and Close cancels it.
    /// </summary>
    private CancellationTokenSource? work;

    // AI advice: one model run over the suggested senders suggests which ones are safe to delete;
    // the advice is rendered into each row's AI advice column.
    private readonly Button askAi = new()
    {
        Content = "Ask AI for advice…",
        Padding = new Thickness(12, 2, 12, 2),
        Margin = new Thickness(16, 0, 0, 0),
        ToolTip = "The AI suggests which of these senders' mail is safe to delete. You still choose and confirm.",
    };
    private readonly Button selectAi = new()
    {
        Content = "Select AI's delete suggestions",
        Padding = new Thickness(12, 2, 12, 2),
        Margin = new Thickness(8, 0, 0, 0),
        IsEnabled = false,
    };
    /// <summary>
    /// Keyed case-insensitively, so one sender written in different letter case shares an entry;
    /// entries outlive filter changes and are only overwritten by a later AI run, never cleared.
    /// </summary>
    private readonly Dictionary<string, (bool Delete, string Reason)> advice = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// At most this many senders, in the grid's current order, go into one AI request; the numbers
    /// in the answer index into that truncated array.
    /// </summary>
    internal const int AiLimit = 60;

    internal IReadOnlyList<SenderGroup> Groups => all;

    /// <summary>
    /// Children are docked in order: the header at the top, then the buttons and the status line at
    /// the bottom; the grid is added last so the DockPanel's last-child fill gives it the remaining
    /// space.
    /// </summary>
    public SenderCleanupWindow(MainWindow host, AccountMailSource source)
    {
        this.host = host;
        this.source = source;
        Title = "Clean up Mail";
        Width = 980;
        Height = 640;
        MinWidth = 700;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;

        var root = new DockPanel { Margin = new Thickness(16) };
        Content = root;

        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock { Text = source.Account.EmailAddress + " · Inbox", FontWeight = FontWeights.SemiBold, FontSize = 15 });
        header.Children.Add(new TextBlock
        {
            Text = "Senders you may not need: newsletters, automated notifications, people who wrote once and never got a reply, and senders you never answer. People you have written to and your contacts are not suggested (except their newsletters). Select senders, then delete all their mail or keep them.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(96, 94, 92)),
            Margin = new Thickness(0, 4, 0, 10),
        });
        // The Show filter and the AI advice sit on one line: choose the group, then ask.
        var filterLine = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        header.Children.Add(filterLine);
        filterLine.Children.Add(new TextBlock { Text = "Show:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        // The combo box items follow the order of Filters, and ApplyFilter maps SelectedIndex back
        // into the same array, so the two must stay aligned.
        foreach (var (name, _) in Filters)
        {
            show.Items.Add(name);
        }
        show.SelectedIndex = 0;
        show.SelectionChanged += (_, _) => ApplyFilter();
        filterLine.Children.Add(show);
        // The advice works on the same senders as the list below, so ask here; the answer is
        // shown in the AI advice column and never deletes anything by itself.
        askAi.Click += (_, _) => AskAi();
        filterLine.Children.Add(askAi);
        // Replaces the current selection with each visible row whose advice says Delete; senders
        // hidden by the Show filter are not selected even if they were advised for deletion.
        selectAi.Click += (_, _) =>
        {
            grid.SelectedItems.Clear();
            foreach (var group in grid.Items.OfType<SenderGroup>().Where(g => advice.TryGetValue(g.Address, out var a) && a.Delete))
            {
                grid.SelectedItems.Add(group);
            }
        };
        filterLine.Children.Add(selectAi);

        var buttons = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        var close = new Button { Content = "Close", Padding = new Thickness(16, 4, 16, 4), IsCancel = true };
        DockPanel.SetDock(close, Dock.Right);
        buttons.Children.Add(close);
        // Cancelling before Close stops a running load or delete; the Closed handler cancels too,
        // so closing from the title bar has the same effect.
        close.Click += (_, _) =>
        {
            work?.Cancel();
            Close();
        };
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(delete);
        actions.Children.Add(keep);
        actions.Children.Add(unsubscribe);
        buttons.Children.Add(actions);

        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);

        Column("Sender", nameof(SenderGroup.Display), 200);
        Column("Address", nameof(SenderGroup.Address), 230);
        Column("Messages", nameof(SenderGroup.Count), 80);
        // Sortable by their real values (the displayed text is just the label); largest first on
        // the first click, which is what spotting a noisy sender is for.
        Column("Size", nameof(SenderGroup.SizeText), 80, sortPath: nameof(SenderGroup.Bytes));
        Column("Last received", nameof(SenderGroup.LastText), 110, sortPath: nameof(SenderGroup.Last));
        // The three numeric columns sort descending on their first click, so a sort on Size orders
        // by Bytes rather than by the text label.
        GridSorting.LargestFirst(grid, nameof(SenderGroup.Bytes), nameof(SenderGroup.Last), nameof(SenderGroup.Count));
        Column("Suggested", nameof(SenderGroup.Suggestion), 80);
        Column("Signals found in their mail", nameof(SenderGroup.SignalsText), 300);
        // Double-click opens every piece of mail from the sender, so it can be checked and
        // deleted (or kept) message by message.
        grid.MouseDoubleClick += (_, e) =>
        {
            // ContainerFromElement finds the row around the clicked element; double-clicks on the
            // header or on empty space yield no row and are ignored.
            if (grid.ContainerFromElement(e.OriginalSource as DependencyObject) is DataGridRow
                { Item: SenderGroup group })
            {
                ReviewSender(group);
            }
        };
        grid.ToolTip = "Double-click a sender to open all their mail, check it, untick what you want to keep and delete the rest.";
        // The binding has no path, so the converter receives the whole SenderGroup and looks up
        // its address; the dictionary raises no change events, so AskAi calls Items.Refresh to
        // re-run it.
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "AI advice",
            Binding = new System.Windows.Data.Binding() { Converter = new AdviceText(advice) },
            Width = 260,
        });
        root.Children.Add(grid);
        grid.SelectionChanged += (_, _) => UpdateButtons();
        delete.Click += async (_, _) => await DeleteAsync();
        keep.Click += (_, _) => Keep();
        unsubscribe.Click += (_, _) => Unsubscribe();
        Loaded += async (_, _) => await LoadAsync();
        Closed += (_, _) => work?.Cancel();
    }

    /// <summary>
    /// The sort path defaults to the displayed path, so only the columns whose text is a formatted
    /// label need their own.
    /// </summary>
    private void Column(string header, string path, double width, string? sortPath = null) =>
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = header,
            Binding = new System.Windows.Data.Binding(path),
            Width = width,
            SortMemberPath = sortPath ?? path,
        });

    /// <summary>
    /// A snapshot array, so later changes to the grid selection don't affect an action already in
    /// progress.
    /// </summary>
    private SenderGroup[] Selected => grid.SelectedItems.OfType<SenderGroup>().ToArray();

    private void UpdateButtons()
    {
        var selected = Selected;
        // Delete and Keep need at least one selected sender and no running work; Unsubscribe needs
        // exactly one sender that can unsubscribe. The status text is only replaced while
        // something is selected, so clearing the selection leaves the last message.
        delete.IsEnabled = keep.IsEnabled = selected.Length > 0 && work is null;
        unsubscribe.IsEnabled = selected.Length == 1 && selected[0].CanUnsubscribe && work is null;
        if (selected.Length > 0)
        {
            status.Text = $"{selected.Length} sender(s) selected · {selected.Sum(g => g.Count):N0} message(s) · {MailRow.SizeText(selected.Sum(g => g.Bytes))}";
        }
    }

    internal async Task LoadAsync()
    {
        status.Text = "Reading the Inbox…";
        // The token source is set before the background work starts, so the buttons are disabled
        // for the whole load.
        work = new CancellationTokenSource();
        var ct = work.Token;
        try
        {
            // Progress is created on the UI thread, so the status updates reported from the
            // background task are posted back to it.
            var progress = new Progress<string>(t => status.Text = t);
            all = await Task.Run(() =>
            {
                IReadOnlyList<GroupwareRow> contacts = [];
                try
                {
                    // A missing or unreadable contacts store only narrows the list of people; the
                    // suggestion still runs on reply history.
                    contacts = new DavService().Read(source.Storage, true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
                {
                    // Without the contacts list the cleanup still works on who replied.
                }
                // Contact entries whose email does not parse become an empty string and are
                // dropped by the '@' check, as are parsed values without one.
                var people = contacts.Select(c => MimeKit.MailboxAddress.TryParse(c.Email, out var m) ? m.Address : "")
                    .Where(a => a.Contains('@')).ToArray();
                var keepList = new SenderKeepList(source.Storage).Load();
                // The current time is the reference point for the suggestion logic, and the token
                // lets Close stop it.
                return SenderCleanup.Suggest(source, people, keepList, DateTimeOffset.Now, progress, ct);
            }, ct);
            // Runs after the await, back on the UI thread, so it can set the grid source.
            ApplyFilter();
        }
        catch (OperationCanceledException)
        {
            // Closed or cancelled while reading.
        }
        catch (Exception ex) when (ex is IOException or Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
        {
            status.Text = "The Inbox could not be read: " + ex.Message;
        }
        finally
        {
            // Clearing the flag in finally keeps the window usable after a cancelled or failed
            // load.
            work = null;
            UpdateButtons();
        }
    }

    private void ApplyFilter()
    {
        // Clamp turns a SelectedIndex of -1 (nothing chosen) into the first filter.
        var filter = Filters[Math.Clamp(show.SelectedIndex, 0, Filters.Length - 1)].Keep;
        var rows = all.Where(filter).ToArray();
        // A new ItemsSource drops the grid selection; the AI advice stays, because it is keyed by
        // address, not by row.
        grid.ItemsSource = rows;
        status.Text = rows.Length > 0
            ? $"{rows.Length:N0} sender(s) · {rows.Sum(g => g.Count):N0} message(s) · {MailRow.SizeText(rows.Sum(g => g.Bytes))}. Select one or more (Ctrl or Shift for several)."
            : "Nothing to suggest here.";
    }

    private async Task DeleteAsync()
    {
        var picked = Selected;
        if (picked.Length == 0)
        {
            return;
        }
        var count = picked.Sum(g => g.Count);
        // The total shown in the confirmation is the sum of the selected groups' counts, e.g. 40
        // and 12 messages from two senders give 52.
        if (MessageBox.Show(this,
                $"Move {count:N0} message(s) from {picked.Length} sender(s) to Deleted Items?\n\nYou can still find them in Deleted Items. The server is updated in the background.",
                "Delete all their mail", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        // The token source is set before UpdateButtons, so the action buttons are disabled for the
        // whole delete.
        work = new CancellationTokenSource();
        UpdateButtons();
        try
        {
            await host.DeleteSenderMailAsync(source, picked, new Progress<string>(t => status.Text = t), work.Token);
            // Only after the host finishes are the picked groups removed from `all`; the grid is
            // then rebuilt from what remains.
            all = all.Except(picked).ToArray();
            ApplyFilter();
            status.Text = host.StatusText.Text;
        }
        catch (OperationCanceledException)
        {
            // On cancellation `all` is left as it was, so the picked senders stay listed.
            status.Text = "Stopped. The messages moved so far are in Deleted Items.";
        }
        finally
        {
            work = null;
            UpdateButtons();
        }
    }

    // The per-sender advice from the model, keyed by the sender's address.
    internal IReadOnlyDictionary<string, (bool Delete, string Reason)> Advice => advice;

    /// <summary>Ask the model which of the shown senders are safe to delete; each sender's
    /// recent subjects give it context. The answer lands in the AI advice column; nothing is
    /// deleted by it.</summary>
    internal void AskAi()
    {
        // Takes the first senders in the current grid order, so the filter and the sort decide
        // which senders are sent when more than AiLimit are shown.
        var senders = grid.Items.OfType<SenderGroup>().Take(AiLimit).ToArray();
        if (senders.Length == 0)
        {
            return;
        }
        // A sender with no recent subjects falls back to up to three distinct non-blank subjects
        // read from its stored messages.
        var payload = senders.Select(g => (
            g.Display,
            g.Address,
            g.Count,
            Signals: g.SignalsText,
            Subjects: g.RecentSubjects.Count > 0 ? g.RecentSubjects : Subjects(g.Address))).ToArray();
        var window = new AiWindow(
            "Clean up with AI",
            _ => AiPrompts.Cleanup(payload),
            null,
            new AiAction<string>("Show the advice"))
        { Owner = this };
        // Only a dialog result of true, from the "Show the advice" action, lets the answer be
        // parsed; any other close leaves the advice unchanged.
        if (window.ShowDialog() != true)
        {
            return;
        }
        var parsed = AiPrompts.ParseCleanup(window.ResultText);
        // Answer numbers are 1-based positions in `senders`: number 3 maps to senders[2], while 0
        // or any number past the array length is ignored.
        foreach (var (number, value) in parsed)
        {
            if (number >= 1 && number <= senders.Length)
            {
                advice[senders[number - 1].Address] = value;
            }
        }
        grid.Items.Refresh();
        // Counts only the senders just sent; an older Delete advice kept for one of them still
        // counts.
        var deletable = senders.Count(g => advice.TryGetValue(g.Address, out var a) && a.Delete);
        selectAi.IsEnabled = deletable > 0;
        status.Text = parsed.Count == 0
            ? "The AI answer could not be read. Try again."
            : $"AI advice for {parsed.Count} sender(s): {deletable} probably safe to delete. Nothing was deleted; select senders and use Delete all their mail.";
        // Reports the truncation when the grid holds more rows than were sent.
        if (grid.Items.Count > AiLimit)
        {
            status.Text += $" (Only the first {AiLimit} senders shown were sent.)";
        }
    }

    /// <summary>
    /// A read failure yields no subjects, so the sender is still sent to the AI, just with less
    /// context.
    /// </summary>
    private string[] Subjects(string address)
    {
        try
        {
            return SenderCleanup.Messages(source, address).Select(r => r.Subject).Where(s => s.Trim().Length > 0)
                .Distinct().Take(3).ToArray();
        }
        catch (Exception ex) when (ex is IOException or Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
        {
            return [];
        }
    }

    /// <summary>The sender-mail window this cleanup opens; a hook the interface tests use to
    /// substitute the modal dialog.</summary>
    internal Func<SenderMailWindow, bool?>? ShowReview { get; set; }

    /// <summary>Check one sender's mail from here, then optionally delete it; refresh the row
    /// to what is left afterwards.</summary>
    internal void ReviewSender(SenderGroup group)
    {
        // Refused while a load or delete runs, because the review would read a table that is still
        // changing.
        if (work is not null)
        {
            return; // A delete is in progress; the review would read a moving table.
        }
        var review = new SenderMailWindow(host, source, group);
        // WPF rejects an owner window that has never been shown, so the owner is set only while
        // this window is visible.
        if (IsVisible)
        {
            review.Owner = this;
        }
        (ShowReview ?? (w => w.ShowDialog()))(review);
        if (review.Deleted == 0)
        {
            return;
        }
        // With Count 12 and 5 deleted, `left` is 7 and Bytes drops by the deleted bytes, floored
        // at 0; with all 12 deleted the group maps to null and OfType drops it.
        var left = group.Count - review.Deleted;
        all = all.Select(g => g == group
            ? left <= 0 ? null : g with { Count = left, Bytes = Math.Max(0, g.Bytes - review.DeletedBytes) }
            : g).OfType<SenderGroup>().ToArray();
        ApplyFilter();
        status.Text = $"{review.Deleted:N0} message(s) from {group.Display} moved to Deleted Items" +
            (left > 0 ? $"; {left:N0} kept." : ".");
    }

    private void Keep()
    {
        var picked = Selected;
        if (picked.Length == 0)
        {
            return;
        }
        try
        {
            // Saved before the rows are removed, so a failed save leaves the rows listed and only
            // reports the error.
            new SenderKeepList(source.Storage).Add(picked.Select(g => g.Address));
            // The rows disappear from this list; no server change, so no undo is needed.
            all = all.Except(picked).ToArray();
            ApplyFilter();
            status.Text = $"{picked.Length} sender(s) kept; they will not be suggested again.";
        }
        catch (IOException ex)
        {
            status.Text = "Could not save: " + ex.Message;
        }
    }

    private void Unsubscribe()
    {
        // Proceeds only when exactly one sender is selected and it can unsubscribe; any other
        // selection does nothing.
        if (Selected is not [{ CanUnsubscribe: true } one])
        {
            return;
        }
        var target = one.Unsubscribe;
        // Only https targets are opened in the browser; any other target is tried as a mailto, and
        // a target that matches neither does nothing.
        if (target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            if (MessageBox.Show(this,
                    $"Open the unsubscribe page of {one.Display} in your web browser?\n\n{target}\n\n" +
                        "Use Unsubscribe only for mail you signed up for. For spam, use Block sender instead: unsubscribing from spam tells the sender your address is read.",
                    "Unsubscribe", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            try
            {
                // Shell execution hands the address to the system, which opens it in the default
                // browser; any failure is shown in a message box instead of being thrown.
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
                status.Text = "The unsubscribe page was opened in your browser. You can delete their mail here.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Cannot open the page");
            }
        }
        else if (SenderCleanup.Mailto(target) is (var address, var mailSubject))
        {
            if (MessageBox.Show(this,
                    $"{one.Display} unsubscribes by email. Write the unsubscribe message to {address} now? " +
                        "You send it yourself from the message window.\n\n" +
                        "Use Unsubscribe only for mail you signed up for. For spam, use Block sender instead: unsubscribing from spam tells the sender your address is read.",
                    "Unsubscribe", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            // The host only prepares the message, so nothing is sent until the user sends it from
            // the message window.
            host.ComposeUnsubscribe(source.Account, address, mailSubject);
        }
    }

    /// <summary>What each "Show" choice offers.</summary>
    internal static readonly (string Name, Func<SenderGroup, bool> Keep)[] Filters =
    [
        ("Suggested to delete", g => g.Suggestion == "Delete"),
        ("Promotions and marketing", g => g.Kind == "Marketing"),
        ("Newsletters and mailing lists", g => g.Kind == "Newsletter"),
        ("Automated notifications", g => g.Kind == "Automated"),
        ("Senders you never answer", g => g.Kind == "NeverAnswered"),
        ("One-time senders", g => g.Kind == "OneTime"),
        ("Statements and bills (keep)", g => g.Kind == "Important"),
        ("All senders found", _ => true),
    ];

    /// <summary>Renders the AI advice for each sender into the sender list.</summary>
    private sealed class AdviceText : System.Windows.Data.IValueConverter
    {
        private readonly Dictionary<string, (bool Delete, string Reason)> advice;
        public AdviceText(Dictionary<string, (bool Delete, string Reason)> advice) => this.advice = advice;
        /// <summary>
        /// Returns "Delete · " or "Keep · " followed by the reason, or an empty string for a sender
        /// without advice.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c) =>
            value is SenderGroup g && advice.TryGetValue(g.Address, out var a)
                ? (a.Delete ? "Delete · " : "Keep · ") + a.Reason
                : "";
        /// <summary>
        /// The grid is read-only, so no value is ever written back.
        /// </summary>
        public object ConvertBack(object value, Type t, object p, CultureInfo c) => System.Windows.Data.Binding.DoNothing;
    }
}
