/*
 * Shows the account's outbox queue as a list with a reading pane, and offers the actions that
 * apply to each message's state. A two-second timer calls RefreshAsync, which reads the queue on a
 * worker thread. It keeps only items in the Queued, Sending or Check delivery states, turns each
 * into an OutboxRow through Read, and rebinds the list only when the sequence of row keys changes.
 * Selecting a row runs ShowSelectedAsync, which calls ShowBar for the banner and buttons and then
 * loads and renders the MIME file off the UI thread. Each bar button runs its action, then
 * refreshes and redraws the selection. The refreshing flag and previewRevision stop overlapping
 * refreshes and keep superseded renders from being treated as current.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using DesktopMail.Core;
using MimeKit;

namespace DesktopMail;

/// <summary>
/// The virtual "Outbox" mail list. Queued messages sit in storage for a little
/// while: Undo Send and scheduled sending are time windows, so such messages
/// stay visible here until they leave.
/// </summary>
internal sealed class OutboxView : Grid
{
    private readonly AccountSettings account;
    private readonly MessageStorage storage;
    private readonly OutboxStore store;
    private readonly Action startOutbox;
    private readonly Func<Guid, Task> editInDrafts;
    /// <summary>
    /// Each brush is frozen once in Frozen, which makes these shared static brushes immutable and
    /// usable from any thread.
    /// </summary>
    internal static readonly Brush Accent = Frozen(15, 108, 189), Muted = Frozen(96, 94, 92), Ink = Frozen(36, 36, 36);
    private readonly ListBox list = new() { BorderThickness = new Thickness(0), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch, Name = "OutboxList" };
    private readonly TextBlock count = new() { Foreground = Muted, FontSize = 12, Margin = new Thickness(0, 2, 0, 8) };
    private readonly TextBlock empty = new()
    {
        Text = "Nothing in the Outbox.\nMessages wait here only until they are sent.",
        FontSize = 15,
        Foreground = Muted,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        TextAlignment = TextAlignment.Center
    };
    // Per-message bar above the reading pane: Send now / Edit / Cancel
    // sending for a waiting message, Send again / Remove from Outbox for
    // one whose delivery must be checked.
    private readonly Border bar = new() { CornerRadius = new CornerRadius(4), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 12), Name = "OutboxInfoBar" };
    private readonly TextBlock barText = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Foreground = Ink, FontSize = 13 };
    private readonly StackPanel barButtons = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    private readonly TextBlock subject = new() { FontSize = 20, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10), Foreground = Ink, Name = "OutboxSubject" };
    private readonly TextBlock from = new() { FontSize = 14, Foreground = Ink };
    private readonly TextBlock to = new() { FontSize = 13, Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) };
    private readonly TextBlock when = new() { FontSize = 12, Foreground = Muted, Margin = new Thickness(0, 3, 0, 0) };
    private readonly HtmlPreview body = new() { Margin = new Thickness(0, 12, 0, 0) };
    private readonly Grid reading = new() { Visibility = Visibility.Collapsed, Margin = new Thickness(20, 14, 20, 8) };
    private readonly TextBlock status = new() { Foreground = Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    /// <summary>
    /// Started in the Loaded handler and stopped on Unloaded or by Stop; each tick starts a
    /// RefreshAsync.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Replaced as a whole, never edited in place, so assigning it to ItemsSource is what makes the
    /// list redraw.
    /// </summary>
    private List<OutboxRow> rows = [];
    /// <summary>
    /// Re-entrancy guard for RefreshAsync; it is only read and set on the UI thread, so a plain
    /// bool is enough.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// Bumped before each body render; a render compares it with the value it captured, so a render
    /// for an earlier selection can tell it is out of date.
    /// </summary>
    private int previewRevision;
    /// <summary>
    /// Starts at -1 so that the first refresh always raises CountChanged, even when the queue is
    /// empty (0 differs from -1).
    /// </summary>
    private int lastCount = -1;
    private static Brush Frozen(byte r, byte g, byte b) { var brush = new SolidColorBrush(Color.FromRgb(r, g, b)); brush.Freeze(); return brush; }

    /// <summary>Told on the UI thread whenever the Outbox's count changes:
    /// the host keeps the folder pane's Outbox row up to date.</summary>
    internal event Action<int>? CountChanged;

    /// <summary>The rows as the list shows them.</summary>
    internal IReadOnlyList<OutboxRow> Rows => rows;
    internal ListBox List => list;
    internal Border InfoBar => bar;
    internal string InfoText => barText.Text;
    internal IEnumerable<Button> Actions => barButtons.Children.OfType<Button>();
    /// <summary>Test hook for the prompt shown before cancelling or sending
    /// again. Unset in the app: MessageBox.Show.</summary>
    internal Func<string, bool>? ConfirmOverride { get; set; }

    /// <summary>
    /// Builds three columns (list pane, a 5-pixel splitter, reading pane) and wires the events. The
    /// host is used here only for the list width and the item style.
    /// </summary>
    public OutboxView(MainWindow host, AccountSettings account, MessageStorage storage, Action startOutbox, Func<Guid, Task> editInDrafts)
    {
        this.account = account;
        this.storage = storage;
        store = new OutboxStore(storage);
        this.startOutbox = startOutbox;
        this.editInDrafts = editInDrafts;
        Background = Brushes.White;

        // Uses the host's mail list width once it has been laid out, otherwise 420, and never less
        // than 320: a width of 0 gives 420, and 250 gives 320.
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(320, host.MailListPane.ActualWidth > 0 ? host.MailListPane.ActualWidth : 420)), MinWidth = 280 });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
        ColumnDefinitions.Add(new ColumnDefinition { MinWidth = 300 });

        var listPane = new DockPanel { Margin = new Thickness(12, 5, 0, 0) };
        var heading = new StackPanel();
        DockPanel.SetDock(heading, Dock.Top);
        listPane.Children.Add(heading);
        heading.Children.Add(new TextBlock { Text = "Outbox", FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Ink, ToolTip = account.EmailAddress });
        heading.Children.Add(count);
        DockPanel.SetDock(status, Dock.Bottom);
        listPane.Children.Add(status);
        // The style is optional; when the host has no MailItem resource, the list keeps its
        // default container style.
        Style? itemStyle = host.TryFindResource("MailItem") as Style;
        if (itemStyle != null) list.ItemContainerStyle = itemStyle;
        // Without horizontal scrolling, items are held to the list's width, so the template's
        // CharacterEllipsis trimming can take effect.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        // The template is parsed at run time and binds by property name to OutboxRow. A renamed
        // property shows up only as a runtime binding failure, not as a compile error.
        list.ItemTemplate = (DataTemplate)XamlReader.Parse(
            """
            <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
              <Grid Margin="0,1,0,1"><Grid.ColumnDefinitions><ColumnDefinition Width="*"/><ColumnDefinition Width="Auto"/></Grid.ColumnDefinitions>
                <StackPanel>
                  <TextBlock Text="{Binding RecipientLabel}" FontSize="14" FontStyle="Italic" Foreground="#242424" TextTrimming="CharacterEllipsis" Margin="0,0,8,0"/>
                  <TextBlock Text="{Binding Subject}" FontSize="13" FontStyle="Italic" Foreground="#0F6CBD" TextTrimming="CharacterEllipsis" Margin="0,2,0,0"/>
                  <TextBlock Text="{Binding Preview}" FontSize="12" Foreground="#596B80" TextTrimming="CharacterEllipsis" Margin="0,2,0,0"/>
                  <TextBlock Text="{Binding StatusText}" Foreground="{Binding StatusBrush}" FontSize="11" FontWeight="SemiBold" Margin="0,3,0,0"/>
                </StackPanel>
                <TextBlock Grid.Column="1" Text="{Binding TimeText}" FontSize="11" Foreground="#465C75" VerticalAlignment="Top"/>
              </Grid>
            </DataTemplate>
            """);
        listPane.Children.Add(list);
        Children.Add(listPane);

        var splitter = new GridSplitter { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, Background = Brushes.Transparent };
        SetColumn(splitter, 1);
        Children.Add(splitter);

        var right = new Grid();
        SetColumn(right, 2);
        Children.Add(right);
        // The placeholder and the reading grid share one cell, and the code switches their
        // Visibility so that only one of them shows.
        right.Children.Add(empty);
        right.Children.Add(reading);
        // Rows are bar, subject, people and body; only the body row (index 3) is star-sized, so it
        // takes the remaining height.
        for (int r = 0; r < 4; r++) reading.RowDefinitions.Add(new RowDefinition { Height = r == 3 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        var proof = new DockPanel();
        // The buttons are docked right and added first, so barText, as the last child, fills the
        // remaining width.
        DockPanel.SetDock(barButtons, Dock.Right);
        proof.Children.Add(barButtons);
        proof.Children.Add(barText);
        bar.Child = proof;
        SetRow(bar, 0);
        reading.Children.Add(bar);
        SetRow(subject, 1);
        reading.Children.Add(subject);
        var people = new StackPanel();
        people.Children.Add(from);
        people.Children.Add(to);
        people.Children.Add(when);
        SetRow(people, 2);
        reading.Children.Add(people);
        SetRow(body, 3);
        reading.Children.Add(body);

        list.SelectionChanged += async (_, _) => await ShowSelectedAsync();
        timer.Tick += async (_, _) => await RefreshAsync();
        // Refreshes once before starting the timer, so the list fills as soon as the view loads
        // instead of after the first two-second tick.
        Loaded += async (_, _) => { await RefreshAsync(); timer.Start(); };
        Unloaded += (_, _) => timer.Stop();
    }

    internal void Stop() => timer.Stop();

    /// <summary>Reads the queue off disk and repaints. Safe to call as often as
    /// the timer ticks: a call made while one is running returns at once, and
    /// the list is only replaced when its rows changed.</summary>
    internal async Task RefreshAsync()
    {
        // A tick that arrives while a refresh is still awaiting the disk returns here, so two
        // refreshes never replace rows at once.
        if (refreshing) return;
        refreshing = true;
        try
        {
            // Both the listing and Read, with its MIME parsing for each item, run on the worker
            // thread. Rows come out in the reverse of the order store.List returns.
            var fresh = await Task.Run(() => store.List()
                .Where(i => i.State is "Queued" or "Sending" or "Check delivery").Reverse().Select(Read).ToList());
            // The selected Id is taken before any rebinding, so the selection can follow the same
            // message into the new rows.
            Guid? selected = (list.SelectedItem as OutboxRow)?.Id;
            // When the keys match in order, the old rows and the list's selection and scroll stay
            // untouched; any change in order, membership or Key rebinds the list.
            if (!fresh.Select(r => r.Key).SequenceEqual(rows.Select(r => r.Key)))
            {
                rows = fresh;
                list.ItemsSource = rows;
                // Keeps the same message selected if it is still queued, otherwise selects the
                // first row, or nothing when the list is empty. Setting SelectedItem raises
                // SelectionChanged, which redraws the reading pane.
                list.SelectedItem = rows.FirstOrDefault(r => r.Id == selected) ?? rows.FirstOrDefault();
            }
            // Listeners hear only real changes, and the first refresh is always a change because
            // lastCount starts at -1.
            if (rows.Count != lastCount) { lastCount = rows.Count; CountChanged?.Invoke(rows.Count); }
            // The count uses N0 grouping and singular or plural: 1 gives "1 message", and 1200
            // gives "1,200 messages" with the current culture's separator.
            count.Text = rows.Count == 0 ? "Empty" : $"{rows.Count:N0} message{(rows.Count == 1 ? "" : "s")} waiting · sent in the background while Triosync is open";
            // An already empty list raises no SelectionChanged, so the placeholder is forced here
            // as well.
            if (rows.Count == 0) { reading.Visibility = Visibility.Collapsed; empty.Visibility = Visibility.Visible; }
        }
        catch (Exception e) when (e is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        {
            // Failing to read the queue once must not end the refresh loop.
            // The next tick tries again.
            status.Text = "The Outbox could not be read: " + e.Message;
        }
        finally { refreshing = false; }
    }

    /// <summary>
    /// Starts from the queue record's recipient text and an empty Cc and preview, and replaces them
    /// from the MIME file when that file exists and parses. An unreadable file leaves those
    /// fallbacks, so the message still gets a row.
    /// </summary>
    private OutboxRow Read(OutboxItem item)
    {
        // A mailbox with a blank display name is shown by its address: one named Ann and one
        // without a name give "Ann; " followed by the bare address.
        string Names(InternetAddressList list) => string.Join("; ", list.Mailboxes.Select(g => string.IsNullOrWhiteSpace(g.Name) ? g.Address : g.Name));
        string recipients = item.Recipients, cc = "", preview = "";
        try
        {
            string mime = store.MimePath(item.Id);
            if (File.Exists(mime))
            {
                using var stream = File.OpenRead(mime);
                var message = MimeMessage.Load(stream);
                recipients = Names(message.To); cc = Names(message.Cc);
                // Prefers the text body; when there is none, it converts the HTML body to plain
                // text, and with neither it takes the first line of an empty string.
                preview = MailListPreview.FirstLine(message.TextBody ?? HtmlMail.ToPlainText(message.HtmlBody ?? ""));
            }
        }
        catch (Exception e) when (e is IOException or FormatException or UnauthorizedAccessException) { }
        return new OutboxRow(item, recipients, cc, preview);
    }

    private async Task ShowSelectedAsync()
    {
        // With no row selected, the placeholder replaces the reading pane.
        if (list.SelectedItem is not OutboxRow row) { reading.Visibility = Visibility.Collapsed; empty.Visibility = Visibility.Visible; return; }
        empty.Visibility = Visibility.Collapsed; reading.Visibility = Visibility.Visible;
        ShowBar(row);
        var item = row.Item;
        subject.Text = string.IsNullOrWhiteSpace(item.Subject) ? "(no subject)" : item.Subject;
        string mime = storage.OutboxMimePath(account.EmailAddress, item.Id);
        try
        {
            // A missing file leaves the bar and subject already shown and reports the problem on
            // the status line.
            if (!File.Exists(mime)) { status.Text = "The message file is not on this computer."; return; }
            // The tuple holds From, To, Cc, body HTML, attachments, sender address, sender name
            // and SendAfter, in that order as Item1 to Item8.
            var loaded = await Task.Run(() =>
            {
                using var stream = File.OpenRead(mime);
                var message = MimeMessage.Load(stream);
                var attachments = new List<(int index, string name, long size)>();
                // Each attachment's name comes from the Content-Disposition file name, then the
                // Content-Type name, then "attachment". Its size comes from the disposition's size
                // parameter, or 0 when that is absent.
                for (int i = 0; i < message.Attachments.Count(); i++)
                {
                    var attachment = message.Attachments.ElementAt(i);
                    string name = attachment.ContentDisposition?.FileName ?? attachment.ContentType?.Name ?? "attachment";
                    attachments.Add((i, name, attachment.ContentDisposition?.Size ?? 0));
                }
                // An HTML body is used as it is; otherwise the text body, or an empty string, is
                // converted to HTML so the preview always gets HTML.
                string html = message.HtmlBody ?? DesktopMail.Core.HtmlMail.PlainTextToHtml(message.TextBody ?? "");
                var sender = message.From.Mailboxes.FirstOrDefault();
                return (message.From.ToString(), message.To.ToString(), message.Cc.ToString(), html, (IReadOnlyList<(int index, string name, long size)>)attachments, sender?.Address ?? "", sender?.Name ?? "", item.SendAfter);
            });
            // The selection may have moved during the load; the results are then dropped so that
            // another message's pane is not overwritten.
            if (list.SelectedItem != row) return;
            // Shows the sender's name, or a name derived from the account address when the name is
            // blank, followed by the address in angle brackets when there is one.
            from.Text = (string.IsNullOrWhiteSpace(loaded.Item7) ? DesktopMail.Core.AccountEmail.NameFor(account.EmailAddress) : loaded.Item7) + (string.IsNullOrWhiteSpace(loaded.Item6) ? "" : "  <" + loaded.Item6 + ">");
            to.Text = "To: " + (string.IsNullOrWhiteSpace(loaded.Item2) ? "(undisclosed recipients)" : loaded.Item2) + (string.IsNullOrWhiteSpace(loaded.Item3) ? "" : "\nCc: " + loaded.Item3);
            var scheduledFor = loaded.Item8;
            when.Text = scheduledFor == null ? "Waiting to be sent" : "Scheduled: sending " + scheduledFor.Value.LocalDateTime.ToString("dddd d MMMM 'at' h:mm tt");
            // Removes the four-character ".eml" ending. The remaining base is the root under which
            // SafeMimePath.Combine resolves the body's relative resource paths.
            string mimeBase = mime[..^".eml".Length];
            // The lambda below compares this captured value with the field, so selecting another
            // message makes the older render report itself as out of date.
            int revision = ++previewRevision;
            await body.RenderAsync(loaded.Item4, mimeBase, path => DesktopMail.Core.SafeMimePath.Combine(mimeBase, path), openLink: null, zoom: null, save: null,
                foldContentLimit: DesktopMail.Core.ReadingFold.DefaultLimit, isRevisionCurrent: () => revision == previewRevision);
            status.Text = loaded.Item5.Count == 0 ? "" : "Attachments: " + string.Join(", ", loaded.Item5.Select(a => $"{a.name} ({Formatting.Bytes(a.size)})"));
        }
        catch (Exception e) when (e is IOException or FormatException or UnauthorizedAccessException) { status.Text = "This message could not be opened: " + e.Message; }
    }

    /// <summary>The banner above the reading pane: what the selected message
    /// is waiting for (sending right now, an unconfirmed delivery, its
    /// scheduled time, or the background sender), with the actions that
    /// apply to its state.</summary>
    private void ShowBar(OutboxRow row)
    {
        // The buttons are rebuilt on every call, so a message's state change also changes its
        // actions.
        barButtons.Children.Clear();
        var item = row.Item;
        // Sending and Check delivery are matched first. The Waiting case reads SendAfter.Value, so
        // a Waiting item must carry a SendAfter.
        var (text, r, g, b) = item.State switch
        {
            "Sending" => ("This message is being sent now.", (byte)239, (byte)246, (byte)252),
            "Check delivery" => ("Sending was not confirmed. It may already have arrived: check Sent Items on the server before sending it again.", (byte)253, (byte)231, (byte)233),
            _ when item.Waiting => ("This message will be sent " + item.SendAfter!.Value.LocalDateTime.ToString("dddd d MMMM 'at' h:mm tt") + ", while Triosync is open (or as soon as it opens).", (byte)239, (byte)246, (byte)252),
            _  => ("This message is waiting to be sent. It goes out in the background in a moment.", (byte)239, (byte)246, (byte)252)
        };
        barText.Text = text;
        bar.Background = new SolidColorBrush(Color.FromRgb(r, g, b));
        // The border is reddish only for Check delivery and blue for every other state, matching
        // the background chosen above.
        bar.BorderBrush = new SolidColorBrush(item.State == "Check delivery" ? Color.FromRgb(241, 187, 188) : Color.FromRgb(199, 220, 242));
        bar.BorderThickness = new Thickness(1);
        // Only Queued and Check delivery items get buttons; a message in the Sending state shows
        // the banner alone.
        if (item.State == "Queued")
        {
            // Send now is offered only to a waiting, scheduled item. After store.SendNow,
            // startOutbox is called so the sender starts on it.
            if (item.Waiting) Action("Send now", "Send this scheduled message now", () => { store.SendNow(item.Id); startOutbox(); status.Text = "Sending now."; return Task.CompletedTask; }, true);
            Action("Edit", "Take it out of the Outbox and open it again (it goes back to Drafts)", () => editInDrafts(item.Id));
            Action("Cancel sending", "Keep the message on this computer and do not send it", () =>
            {
                if (!Confirm("Cancel sending this message? It is kept on this computer and not sent.")) return Task.CompletedTask;
                // Nothing is changed unless the prompt is accepted; otherwise the item is passed
                // to store.Change with false.
                store.Change(item.Id, false); status.Text = "Sending cancelled."; return Task.CompletedTask;
            });
        }
        else if (item.State == "Check delivery")
        {
            Action("Send again", "Send it again (only if it is not in Sent Items on the server)", () =>
            {
                if (!Confirm("Send this message again? If it is already in Sent Items on the server, the recipients get it twice.")) return Task.CompletedTask;
                // After store.Change with true, startOutbox is called so the resend starts.
                store.Change(item.Id, true); startOutbox(); status.Text = "Sending again."; return Task.CompletedTask;
            }, true);
            Action("Remove from Outbox", "Do not send it again; it is kept on this computer", () =>
            {
                store.Change(item.Id, false); status.Text = "Removed from the Outbox."; return Task.CompletedTask;
            });
        }

        // Adds one bar button; primary buttons are drawn semi-bold.
        void Action(string label, string tip, Func<Task> run, bool primary = false)
        {
            var button = new Button { Content = label, ToolTip = tip, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(6, 0, 0, 0), FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal };
            // The handler clears the status line and runs the action. It shows a busy message for
            // an IOException and the exception's own text for an InvalidOperationException; any
            // other exception is not caught here.
            button.Click += async (_, _) =>
            {
                status.Text = "";
                try { await run(); }
                catch (IOException) { status.Text = "The Outbox is sending right now. Try again in a moment."; }
                catch (InvalidOperationException e) { status.Text = e.Message; }
                // The note is saved first because RefreshAsync and ShowSelectedAsync both can
                // overwrite the status line.
                string note = status.Text;
                await RefreshAsync();
                await ShowSelectedAsync();
                // The redraw rewrites the status line, so the action's own message is put back.
                if (note.Length > 0) status.Text = note;
            };
            barButtons.Children.Add(button);
        }
    }

    /// <summary>
    /// The test hook answers when it is set; otherwise a Yes/No box is shown over this view's
    /// window, and only Yes counts as consent.
    /// </summary>
    private bool Confirm(string question) => ConfirmOverride?.Invoke(question) ?? MessageBox.Show(Window.GetWindow(this)!, question, "Outbox", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
}
