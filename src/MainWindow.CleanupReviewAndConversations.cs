/*
 * Builds a modal review dialog that lists locally derived cleanup suggestions, loads each row's
 * message in the background and saves the user's Keep choice. It also loads, edits and saves the
 * conditional-formatting rules behind FormattingEngine, and shows conversations inline by
 * inserting a parent's child rows into Messages directly after it. It manages the Focused and
 * Other inbox tabs and counts unread Other mail on a pool thread, and it builds the text that
 * describes the synchronization now running. Conversation code shares _expandedThreads, which
 * remembers opened threads so ReopenThreadsAsync can restore them, and it raises
 * _restoringMessages around every edit of Messages.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DesktopMail.Core;
using Application = System.Windows.Application;
using MailKit.Security;
using Microsoft.Data.Sqlite;
using MimeKit;
using Path = System.IO.Path;

namespace DesktopMail;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the whole dialog in code and blocks in ShowDialog until it closes. Refresh and the
    /// row loads share two locals: cancel, which is cancelled when the window closes, and version,
    /// a refresh counter that lets results from an older refresh be dropped.
    /// </summary>
    private void ShowCleanupReview()
    {
        FinishCleanupRead(false);
        // The null-forgiving operators require _storage and _index to be set before this is
        // called.
        var store = new CleanupReviewStore(_storage!);
        // The index is captured once, so every refresh and preview in this dialog uses it even if
        // the window's _index changes later.
        var index = _index!;
        var window = new Window
        {
            Title = "Smart cleanup — local suggestions",
            Width = 1050,
            Height = 700,
            MinWidth = 780,
            MinHeight = 500,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var root = new DockPanel { Margin = new Thickness(16) };
        window.Content = root;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock
        {
            Text = "Review messages you may not need",
            FontSize = 21, FontWeight = FontWeights.SemiBold
        });
        header.Children.Add(new TextBlock
        {
            Text = "Local rules, not an AI model. No content is sent to an AI service. A short view does not prove a message is unwanted. Suggestions use only recorded reading time and downloaded conversation history; nothing is deleted automatically.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8)
        });
        var enabled = new CheckBox
        {
            Content = "Record reading time on this computer for future suggestions",
            IsChecked = store.Enabled, Margin = new Thickness(0, 0, 0, 8)
        };
        header.Children.Add(enabled);
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        header.Children.Add(buttons);
        var refresh = new Button { Content = "Refresh suggestions" };
        var keep = new Button { Content = "Keep selected / Don't suggest again" };
        buttons.Children.Add(refresh);
        buttons.Children.Add(keep);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
        header.Children.Add(status);
        var body = new Grid();
        // The list gets a fixed 220-pixel top row, and the preview takes all remaining height.
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(220) });
        body.RowDefinitions.Add(new RowDefinition());
        root.Children.Add(body);
        var list = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single };
        // Each tuple is a header, a binding path and a width. The Mail.* paths read the item's
        // Mail property, which LoadCleanupRowAsync assigns after the row is listed.
        foreach (var (columnHeader, binding, width) in new[]
        {
            ("From", "Mail.From", 190d), ("Subject", "Mail.Subject", 260d),
            ("Folder", "Mail.Folder", 120d), ("Why suggested", "Reason", 390d)
        })
            list.Columns.Add(new DataGridTextColumn { Header = columnHeader, Binding = new Binding(binding), Width = width });
        body.Children.Add(list);
        var preview = new HtmlPreview { Margin = new Thickness(0, 10, 0, 0) };
        Grid.SetRow(preview, 1);
        body.Children.Add(preview);
        var cancel = new CancellationTokenSource();
        var version = 0;
        // Rebuild and ExpirePending run on the calling UI thread; only TopCandidates runs on the
        // thread pool. The button stays disabled until the finally block runs.
        async Task Refresh()
        {
            refresh.IsEnabled = false;
            try
            {
                // If two refreshes overlap, the first takes 1 and the second 2. When the first
                // finishes, version is 2, so it returns at the check below without touching the
                // list.
                var current = Interlocked.Increment(ref version);
                status.Text = "Updating local suggestions…";
                var work = new CleanupReviewWork(store, index, _storage!);
                work.Rebuild();
                work.ExpirePending();
                var items = await Task.Run(() => work.TopCandidates(), cancel.Token);
                // A closed window or a newer refresh discards these results, and the finally block
                // still re-enables the button.
                if (!window.IsVisible || current != version)
                    return;
                // Each row load is started without awaiting and tagged with this generation, so
                // loads from an older refresh cannot fill rows of a newer one.
                list.ItemsSource = null;
                foreach (var item in items)
                    _ = LoadCleanupRowAsync(index, item, current);
                list.ItemsSource = items;
                status.Text = items.Length == 0
                    ? "No local suggestions yet. Messages you read, flagged, categorised or answered will not be suggested."
                    : $"{items.Length} local suggestions. Press Keep to review again later, or Don't suggest again to stop for this sender.";
            }
            catch (Exception ex) when (ex is IOException or SqliteException)
            {
                status.Text = "Could not refresh suggestions: " + ex.Message;
            }
            finally
            {
                refresh.IsEnabled = true;
            }
        }
        // Assigns the loaded message only while the dialog is open, the generation is still
        // current and the index returned a message. Otherwise, or on a caught failure, the row's
        // Mail is left as it was.
        async Task LoadCleanupRowAsync(MailIndex idx, CleanupReviewItem item, int generation)
        {
            try
            {
                var mail = await Task.Run(() => idx.CleanupPreview(item.Message.Folder, item.Message.Uid), cancel.Token);
                if (!cancel.IsCancellationRequested && generation == version && mail is not null)
                    item.Mail = mail;
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested || generation != version)
            {
            }
            catch (Exception ex) when (ex is IOException or SqliteException)
            {
            }
        }
        // The new setting is saved before the suggestions are rebuilt, so the rebuild sees it.
        enabled.Click += async (_, _) =>
        {
            await store.SetEnabledAsync(enabled.IsChecked == true);
            await Refresh();
        };
        // The preview is cleared first, so an empty selection or a failed load leaves it blank
        // rather than showing the previous row.
        list.SelectionChanged += async (_, _) =>
        {
            preview.Html = "";
            if (list.SelectedItem is not CleanupReviewItem item)
                return;
            // A row whose message was already loaded in the background is shown without a second
            // index query.
            if (item.Mail is not null)
            {
                await preview.ShowAsync(_storage!, this, item.Mail, int.MaxValue);
                return;
            }
            try
            {
                var loaded = await Task.Run(() => index.CleanupPreview(item.Message.Folder, item.Message.Uid), cancel.Token);
                // The user may have picked another row while this one loaded; the preview is shown
                // only if this row is still selected. A message no longer listed keeps it empty.
                if (!cancel.IsCancellationRequested && list.SelectedItem == item && loaded is not null)
                    await preview.ShowAsync(_storage!, this, loaded, int.MaxValue);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
            }
            catch (Exception ex) when (ex is IOException or SqliteException)
            {
            }
        };
        // Builds pairs of message and version text, for example CandidateVersion 3 gives "v3".
        // Duplicates that share the same folder and UID are removed.
        keep.Click += async (_, _) =>
        {
            var batch = list.SelectedItems.OfType<CleanupReviewItem>()
                .Select(i => (i.Message, $"v{i.CandidateVersion}"))
                .DistinctBy(x => new CleanupMessageKey(x.Message.Folder, x.Message.Uid)).ToArray();
            if (batch.Length == 0)
                return;
            var selected = batch[0].Message;
            // Yes also mutes the sender, No keeps only the selected messages, and Cancel saves
            // nothing.
            var markSender = MessageBox.Show(window,
                "Stop suggesting future local review ideas from this sender for 90 days as well? Messages remain in the mailbox.",
                "Keep selected", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (markSender == MessageBoxResult.Cancel)
                return;
            try
            {
                var work = new CleanupReviewWork(store, index, _storage!);
                // One message goes through Keep with its loaded version; several go through
                // KeepBatch, which takes the whole batch.
                await Task.Run(() => batch.Length == 1
                    ? work.Keep(selected, loadedVersion: batch[0].Item2, muteSender: markSender == MessageBoxResult.Yes)
                    : work.KeepBatch(batch, markSender == MessageBoxResult.Yes));
                // Setting DialogResult on a window opened with ShowDialog closes it, so the dialog
                // ends only after the choice was saved.
                window.DialogResult = true;
            }
            catch (Exception ex) when (ex is IOException or SqliteException)
            {
                // On failure the dialog stays open with the error, so the user can retry.
                status.Text = "Could not save this choice: " + ex.Message;
            }
        };
        refresh.Click += async (_, _) => await Refresh();
        // The first refresh waits until the window is loaded, so its IsVisible check passes.
        window.Loaded += async (_, _) => await Refresh();
        // Cancelling on close stops pending preview loads from touching a closed dialog.
        window.Closed += (_, _) => cancel.Cancel();
        window.ShowDialog();
    }

    // Conditional formatting: colours for messages matching colour-coding rules
    // ("In red, all messages from my boss").

    public MailFormatEngine FormattingEngine
    {
        // Kept in a dependency property so anything bound to it sees a newly assigned engine.
        get => (MailFormatEngine)GetValue(FormattingEngineProperty);
        set => SetValue(FormattingEngineProperty, value);
    }

    /// <summary>Load the shared formatting document. A damaged or unreadable
    /// file must never stop the mail list from showing, so such a failure
    /// simply means "no formatting".</summary>
    private void LoadConditionalFormatting()
    {
        // Exceptions outside the listed types are not caught and still propagate to the caller.
        try { FormattingEngine = new MailFormatStore(FormatStoreDirectory).Load(); }
        catch (Exception ex) when (ex is InvalidDataException or IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        { FormattingEngine = new MailFormatEngine(Array.Empty<MailFormatRule>()); }
    }

    /// <summary>Offer to colour-code mail from the sender of the selected
    /// message.</summary>
    private void AddHighlightSenderMenu(ContextMenu menu, MailRow[]? rows)
    {
        // Offered only for exactly one selected row whose From text parses to a mailbox with a
        // non-empty address.
        if (rows is not { Length: 1 } ||
            !MailboxAddress.TryParse(rows[0].From, out var sender) || sender.Address.Length == 0)
            return;
        void Add(string text, string tip, Action action)
        {
            var item = new MenuItem { Header = text, ToolTip = tip };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        // The rule label uses the display name when there is one, and otherwise the address.
        Add("Highlight mail from this sender…",
            "Show mail from " + sender.Address + " in a colour of your choice (Conditional Formatting)",
            () => HighlightSender(sender.Name.Length > 0 ? sender.Name : sender.Address, sender.Address));
    }

    /// <summary>
    /// Adds a red sender rule through the formatting window and persists the result. It returns
    /// false when the window declines the rule or saving fails. A name longer than 80 characters is
    /// cut to its first 80, so a 100-character name keeps 80.
    /// </summary>
    internal bool HighlightSender(string name, string address)
    {
        // An empty folder is passed because this rule is not tied to the selected folder.
        var window = new ConditionalFormattingWindow(FormattingEngine, _account?.EmailAddress ?? "", "");
        if (!window.AddRule(this, new MailFormatRule(
            name.Length > 80 ? name[..80] : name, "Sender", address, "Red", true, false, true, "", "", false, "None")))
            return false;
        try
        {
            // Saving happens before FormattingEngine is replaced, so the live colours change only
            // once the file is written.
            new MailFormatStore(FormatStoreDirectory).Save(window.Result);
            FormattingEngine = window.Result;
            StatusText.Text = $"Mail from {address} is now highlighted. Change it in View > Conditional Formatting.";
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not save formatting", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Loading and both save paths use this one directory, so they always read and write the same
    /// rules file.
    /// </summary>
    internal static string FormatStoreDirectory => SettingsStore.TestDirectory;

    private void ConditionalFormatting_Click(object sender, RoutedEventArgs e)
    {
        // With no folder selected, an empty folder name is passed to the window.
        var folder = (FolderList.SelectedItem as FolderRow)?.FullName ?? "";
        var window = new ConditionalFormattingWindow(FormattingEngine,
            _account?.EmailAddress ?? "", folder) { Owner = this };
        // Nothing is saved unless the dialog returns true.
        if (window.ShowDialog() != true) return;
        try
        {
            new MailFormatStore(FormatStoreDirectory).Save(window.Result);
            FormattingEngine = window.Result;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not save formatting", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    public bool ConversationsExpanded
    {
        get => (bool)GetValue(ConversationsExpandedProperty);
        set => SetValue(ConversationsExpandedProperty, value);
    }

    private void CollapseConversations_Click(object sender, RoutedEventArgs e) =>
        SetConversationsExpanded(false);
    private void ExpandConversations_Click(object sender, RoutedEventArgs e) =>
        SetConversationsExpanded(true);

    /// <summary>Sets the flag and also walks the visual tree as it is now, so
    /// the date-group expanders already shown follow it at once.</summary>
    private void SetConversationsExpanded(bool expanded)
    {
        ConversationsExpanded = expanded;
        // Forces pending layout so the expanders currently shown exist in the visual tree before
        // the walk.
        MessageGrid.UpdateLayout();
        void Update(DependencyObject parent)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // Only expanders tagged "DateGroup" change. SetCurrentValue changes the value
                // without removing any binding on IsExpanded.
                if (child is Expander { Tag: "DateGroup" } expander)
                    expander.SetCurrentValue(Expander.IsExpandedProperty, expanded);
                // The walk goes on into every child, matched or not, so expanders nested anywhere
                // below are reached too.
                Update(child);
            }
        }
        Update(MessageGrid);
    }

    internal MailViewPreferences ViewPreferences => _viewPrefs;
    internal string FocusTab => _focusTab;

    /// <summary>True when the list is currently showing whole conversations
    /// rather than individual messages (a folder, no search, All or Unread,
    /// sorted by date).</summary>
    private bool ConversationsApply(string search, string filter, string sort, bool allFolders, FolderRow? folder) =>
        _viewPrefs.Conversations && folder is not null && search.Trim().Length == 0 &&
        (filter is "All" or "Unread") && !allFolders && sort is "Date" or "Received";

    /// <summary>
    /// The comparison ignores case, and a null folder is not the Inbox.
    /// </summary>
    private static bool IsInbox(FolderRow? folder) =>
        folder?.FullName.Equals("INBOX", StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>
    /// Returns the current tab name only when the Focused Inbox filter applies to this view,
    /// otherwise an empty string, which applies no focus filter.
    /// </summary>
    private string FocusFilter(string search, string filter, FolderRow? folder)
    {
        var on = _viewPrefs.FocusedInbox && IsInbox(folder) && search.Trim().Length == 0 &&
                 (filter is "All" or "Unread");
        return on ? _focusTab : "";
    }

    private void ConfigureMailViews()
    {
        ConversationToggle.Header = "Show as conversations";
        ConversationToggle.IsChecked = _viewPrefs.Conversations;
        FocusedInboxToggle.IsChecked = _viewPrefs.FocusedInbox;
        // With no modifier keys, Right opens a collapsed thread and Left closes an open one.
        // Setting Handled keeps the grid from also moving on the key.
        MessageGrid.PreviewKeyDown += async (_, e) =>
        {
            if (MessageGrid.SelectedItem is not MailRow row || row.ThreadCount < 2 ||
                Keyboard.Modifiers != ModifierKeys.None)
                return;
            if (e.Key == Key.Right && !row.ThreadExpanded)
            {
                e.Handled = true; await ToggleThreadAsync(row);
            }
            else if (e.Key == Key.Left && row.ThreadExpanded)
            {
                e.Handled = true; await ToggleThreadAsync(row);
            }
        };
        UpdateFocusTabs();
    }

    private void FocusedInboxToggle_Click(object sender, RoutedEventArgs e)
    {
        // The preferences are replaced by a modified copy. A failed save is ignored, so the choice
        // still applies for this session.
        _viewPrefs = _viewPrefs with { FocusedInbox = FocusedInboxToggle.IsChecked == true };
        try { _viewPrefs.Save(); }
        catch (IOException) { }
        // Turning the feature on or off always returns to the Focused tab.
        _focusTab = "Focused"; UpdateFocusTabs();
        ReloadMessages(true, false);
    }

    private void FocusTab_Click(object sender, RoutedEventArgs e)
    {
        // The tab name comes from the clicked element's Tag and defaults to "Focused". Clicking
        // the tab already shown does not reload.
        var tab = (sender as FrameworkElement)?.Tag as string ?? "Focused";
        if (tab == _focusTab) return;
        _focusTab = tab; UpdateFocusTabs(); ReloadMessages(true, false);
    }

    internal void SelectFocusTab(string tab)
    {
        _focusTab = tab; UpdateFocusTabs(); ReloadMessages(true, false);
    }

    private void UpdateFocusTabs()
    {
        // Returns early when the named tab elements do not exist yet.
        if (FocusTabs is null) return;
        // The tabs show only when the feature is on, the Inbox is selected and the PST view is not
        // visible.
        var on = _viewPrefs.FocusedInbox && IsInbox(FolderList?.SelectedItem as FolderRow) &&
                 (PstHost is null || PstHost.Visibility != Visibility.Visible);
        FocusTabs.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        FocusedTab.IsChecked = _focusTab == "Focused";
        OtherTab.IsChecked = _focusTab == "Other";
        // The unread count is fetched only while the tabs are shown and an index is open.
        if (!on || _index is not { } index) return;
        // Count the unread Other mail off the UI thread.
        _ = Task.Run(() =>
        {
            // A file or database error shows as zero unread, which leaves the label as plain
            // "Other".
            try { return index.OtherUnread(); }
            catch (Exception ex) when (ex is IOException or SqliteException) { return 0; }
        }).ContinueWith(t => Dispatcher.BeginInvoke(() =>
        {
            // A result computed for an index that has since been replaced is dropped.
            if (!ReferenceEquals(index, _index)) return;
            OtherTab.Content = OtherTabLabel(t.Result);
        }));
    }

    /// <summary>
    /// Zero or fewer gives the plain string "Other". Otherwise it returns a TextBlock with the
    /// count in bold and formatted N0, so 1234 shows as "Other  1,234" in an English culture.
    /// </summary>
    internal static object OtherTabLabel(int unread) =>
        unread <= 0 ? "Other" : new TextBlock
        {
            Inlines = { new Run("Other  "), new Run(unread.ToString("N0")) { FontWeight = FontWeights.Bold } }
        };

    /// <summary>
    /// Reads a label back as text by joining its runs, for example "Other  1,234". A string is
    /// returned as is, and any other content gives an empty string.
    /// </summary>
    internal static string TabText(object? content) =>
        content is TextBlock block ? string.Concat(block.Inlines.OfType<Run>().Select(r => r.Text))
            : content is string text ? text : "";

    private async void ThreadToggle_Click(object sender, RoutedEventArgs e)
    {
        // Handled is set first so the click does not continue to bubble up the element tree.
        e.Handled = true;
        if ((sender as FrameworkElement)?.DataContext is MailRow row)
            await ToggleThreadAsync(row);
    }

    /// <summary>
    /// Acts only on parent rows of a thread with at least two messages while an index is open. The
    /// key is added to _expandedThreads before the await, so a reload that runs meanwhile still
    /// reopens this thread.
    /// </summary>
    internal async Task ToggleThreadAsync(MailRow row)
    {
        if (row.IsThreadChild || row.ThreadCount < 2 || _index is not { } index)
            return;
        if (row.ThreadExpanded)
        {
            CollapseThread(row);
            _expandedThreads.Remove(row.ThreadKey);
            return;
        }
        _expandedThreads.Add(row.ThreadKey);
        await ExpandThreadAsync(row, index);
    }

    private void CollapseThread(MailRow row)
    {
        row.ThreadExpanded = false;
        _restoringMessages = true;
        try
        {
            // Walking backwards means RemoveAt never shifts an index that has not been visited
            // yet.
            for (var i = Messages.Count - 1; i >= 0; i--)
            {
                if (Messages[i].IsThreadChild && Messages[i].ThreadKey == row.ThreadKey)
                    Messages.RemoveAt(i);
            }
        }
        finally
        {
            // Clearing the flag in finally means a failed removal cannot leave it set.
            _restoringMessages = false;
        }
    }

    /// <summary>
    /// Loads the thread's messages on the pool and inserts them directly under the parent. It gives
    /// up if the index was replaced or the row left the list during the load.
    /// </summary>
    private async Task ExpandThreadAsync(MailRow row, MailIndex index)
    {
        IReadOnlyList<MailRow> children;
        try
        {
            children = await Task.Run(() => index.ConversationMessages(row));
        }
        catch (Exception ex) when (ex is IOException or SqliteException)
        {
            StatusText.Text = "Could not open the conversation: " + ex.Message;
            return;
        }
        if (!ReferenceEquals(index, _index) || !Messages.Contains(row))
            return;
        // An open thread whose shown children already match the loaded ones row by row is left
        // untouched, so the list does not flicker.
        if (row.ThreadExpanded)
        {
            var shown = Messages.Where(m => m.IsThreadChild && m.ThreadKey == row.ThreadKey).ToArray();
            if (shown.Length == children.Count && shown.Zip(children).All(p => SameRow(p.First, p.Second)))
                return;
        }
        CollapseThread(row);
        var group = row.DateGroup;
        foreach (var child in children)
        {
            child.IsThreadChild = true;
            // Children take the parent's date group, so they stay under the same date header as
            // their parent.
            child.ThreadGroupOverride = group;
        }
        _restoringMessages = true;
        try
        {
            // Inserting at ++at keeps the children in loaded order: a parent at index 5 gets
            // children at 6, 7 and 8.
            var at = Messages.IndexOf(row);
            foreach (var child in children)
                Messages.Insert(++at, child);
        }
        finally
        {
            _restoringMessages = false;
        }
        row.ThreadExpanded = true;
        // Fills the list previews of the newly inserted children.
        FillListPreviews(children.ToArray());
    }

    private async Task ReopenThreadsAsync()
    {
        if (_expandedThreads.Count == 0 || _index is not { } index)
            return;
        // The matching parents are snapshotted into an array first, because each expansion changes
        // Messages.
        var rows = Messages
            .Where(r => !r.IsThreadChild && r.ThreadCount > 1 && _expandedThreads.Contains(r.ThreadKey))
            .ToArray();
        // Threads are expanded one at a time, each awaited before the next.
        foreach (var row in rows)
            await ExpandThreadAsync(row, index);
    }

    private void AddFocusMenu(ContextMenu menu, MailRow[] rows)
    {
        if (!_viewPrefs.FocusedInbox || rows.Length == 0 || _index is null)
            return;
        // Takes the first mailbox of each From line, keeps only text containing '@', and removes
        // duplicates while ignoring case.
        var addresses = rows
            .Select(r => InternetAddressList.TryParse(r.From, out var parsed) &&
                         parsed.Mailboxes.FirstOrDefault() is { } mailbox ? mailbox.Address : "")
            .Where(a => a.Contains('@'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (addresses.Length == 0)
            return;
        // The direction follows the tab: in Focused the item moves senders to Other, and in any
        // other tab it moves them to Focused.
        var toOther = _focusTab == "Focused";
        // One sender is named by address; three give "3 senders".
        var who = addresses.Length == 1 ? addresses[0] : $"{addresses.Length} senders";
        var item = new MenuItem
        {
            Header = toOther ? "Always move to Other (" + who + ")" : "Always move to Focused (" + who + ")",
            ToolTip = "Their mail, now and in future, is shown in " + (toOther ? "Other" : "Focused")
        };
        item.Click += async (_, _) =>
        {
            // The index is checked again when the item is clicked, because it may have closed
            // since the menu opened.
            if (_index is not { } index)
                return;
            // Each address is updated on the pool, and their returned counts are added up for the
            // status text.
            var moved = await Task.Run(() => addresses.Sum(a => index.SetSenderFocus(a, toOther)));
            StatusText.Text = $"Mail from {who} now goes to {(toOther ? "Other" : "Focused")} ({moved:N0} message(s) moved).";
            ReloadMessages(false, true);
            UpdateFocusTabs();
        };
        menu.Items.Add(item);
    }

    /// <summary>
    /// Records when the current synchronization began and when it last reported progress.
    /// </summary>
    private void NoteSyncTiming(AccountSettings account)
    {
        var now = DateTime.Now;
        // While a download runs for another account, progress from this account changes neither
        // time.
        if (_mailDownloadRunning && (_queuedDownloadAccount ?? _account) is { } downloading &&
            downloading.StorageIdentity != account.StorageIdentity)
            return;
        // The start time resets when the account changes or after more than two minutes without
        // progress; a three-minute gap starts a new run.
        if (_syncStartedIdentity != account.StorageIdentity || now - _lastProgressAt > TimeSpan.FromMinutes(2))
        {
            _syncStartedAt = now;
            _syncStartedIdentity = account.StorageIdentity;
        }
        _lastProgressAt = now;
    }

    /// <summary>
    /// Returns the account and activity text for the sync display. Checks run in order and the
    /// first match wins, and "—" stands in when no account applies.
    /// </summary>
    internal CurrentSyncDisplay CurrentSyncDisplay()
    {
        var groupwareBusy = _ewsCalendarRefreshing || CalendarView.IsBusy || PeopleView.IsBusy || ServerTasksView.IsBusy;
        if (!SyncWorkPending && !groupwareBusy && _bodyFetchCount == 0)
            return new CurrentSyncDisplay("—", "No synchronization running");
        if (ActiveSyncAccount() is not { } account)
            return new CurrentSyncDisplay("—", "Preparing synchronization");
        // Stored progress is used only when it belongs to the account being shown.
        var progress = _lastProgressAccount?.StorageIdentity == account.StorageIdentity ? _lastProgress : null;
        string activity;
        if (_bodyFetchCount > 0 && !SyncWorkPending)
            activity = "Downloading selected message";
        else if (_workingCts is null && !_allReceiveRunning && !_mailDownloadRunning && groupwareBusy)
            activity = PeopleView.IsBusy ? "Updating contacts"
                : ServerTasksView.IsBusy ? "Updating server tasks" : "Updating calendar";
        else if (progress?.State == "Emptying")
            activity = "Emptying folder";
        else if (_folderUpdatesAccount is not null)
            activity = "Updating server folders";
        else if (progress?.State is "Downloading" or "Fetching")
            activity = "Downloading mail";
        else if (progress?.State == "Connecting")
            activity = "Connecting";
        else if (progress?.State == "Retrying")
            activity = "Waiting for the server (retrying)";
        else if (progress?.State == "Error")
            activity = "Synchronization needs attention";
        else if (_workingCts is not null || _allReceiveRunning)
            activity = "Checking mail";
        else
            activity = "Waiting to synchronize";
        // A folder is appended only while receive or download work runs and is not a progress
        // label such as "Connection". State "Downloading" with folder "INBOX" shows "Downloading
        // mail · Inbox".
        var folder = _workingCts is not null || _mailDownloadRunning || _allReceiveRunning ? progress?.Folder : null;
        if (folder is { Length: > 0 } &&
            folder is not ("Connection" or "Send / Receive" or "New Inbox mail" or "Pending folder updates"))
            activity += " · " + FolderLabel(folder);
        return new CurrentSyncDisplay(account.EmailAddress, activity);
    }

    /// <summary>
    /// Precedence: the account receiving now, then folder updates, then the queued download while
    /// it runs, then the first manual receive request, and finally the current account.
    /// </summary>
    private AccountSettings? ActiveSyncAccount() =>
        _currentReceiveAccount ?? _folderUpdatesAccount ?? (_mailDownloadRunning ? _queuedDownloadAccount : null) ??
        _manualReceiveQueue.Values.FirstOrDefault() ?? _account;

    /// <summary>
    /// Only the INBOX name is renamed, ignoring case; every other folder name is shown unchanged.
    /// </summary>
    private static string FolderLabel(string folder) =>
        folder.Equals("INBOX", StringComparison.OrdinalIgnoreCase) ? "Inbox" : folder;
}
