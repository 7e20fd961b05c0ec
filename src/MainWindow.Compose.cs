using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using DesktopMail.Core;

namespace DesktopMail;

public partial class MainWindow
{
    /// <summary>
    /// Opens a message in its own window. Once it closes, the folder counts are refreshed and a
    /// message it queued is handed to the Outbox.
    /// </summary>
    private void ShowComposeWindow(ComposeWindow compose)
    {
        compose.Owner = this;
        _composeWindows.Add(compose);
        compose.Closed += (_, _) =>
        {
            _composeWindows.Remove(compose);
            if (_closing) return;
            RefreshFolders();
            if (compose.SentToOutbox)
            {
                StatusText.Text = $"Message queued in Outbox. Sending from {compose.SendingAccount.EmailAddress} in the background.";
                StartOutbox(compose.SendingAccount);
            }
        };
        compose.ShowAsMessageWindow(this);
    }

    /// <summary>
    /// Hosts a message in a document tab beside the mail tab. The tab closes when the message is
    /// sent, discarded or popped out into its own window.
    /// </summary>
    private void OpenComposeTab(ComposeWindow compose, AccountSettings account, MessageStorage storage)
    {
        var content = compose.HostIn(this);
        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MaxWidth = 220, TextTrimming = TextTrimming.CharacterEllipsis };
        var close = new Button { Content = "✕", ToolTip = "Close (the message is kept in Drafts)", Padding = new Thickness(6, 0, 6, 0),
            Margin = new Thickness(6, 0, 0, 0), Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0) };
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(label);
        panel.Children.Add(close);
        var chip = new Border { Child = panel, Padding = new Thickness(14, 5, 6, 5), Cursor = Cursors.Hand };
        var tab = new DocumentTab { Kind = "Compose", Content = content, Compose = compose, Account = account, Storage = storage, Chip = chip, Label = label };
        UpdateComposeTabLabel(tab, compose);
        compose.SubjectBox.TextChanged += (_, _) => UpdateComposeTabLabel(tab, compose);
        compose.HostedFinished += queued => ComposeTabClosed(tab, compose.SendingAccount, queued);
        compose.PopOutRequested += () => PopOutComposeTab(compose, account, storage);
        chip.MouseLeftButtonUp += (_, _) => SelectDocumentTab(tab);
        close.Click += async (_, e) => { e.Handled = true; await compose.CloseHostedAsync(); };
        // Closing the main window keeps the message in Drafts, as the inline one is kept.
        Closed += (_, _) => compose.SaveHostedOnExit();
        _tabs.Add(tab);
        _tabRow!.Children.Add(chip);
        _documentHost!.Children.Add(content);
        SelectDocumentTab(tab);
    }

    private void RemoveTab(DocumentTab tab)
    {
        _tabs.Remove(tab);
        _tabRow?.Children.Remove(tab.Chip);
        _documentHost?.Children.Remove(tab.Content);
        // Closing the tab on screen goes back to the mail.
        SelectDocumentTab(ReferenceEquals(_activeTab, tab) ? null : _activeTab);
    }

    /// <summary>Shows one document tab, or the mail and module tabs when <paramref name="tab"/> is null.</summary>
    private void SelectDocumentTab(DocumentTab? tab)
    {
        _activeTab = tab;
        foreach (var t in _tabs)
        {
            t.Content.Visibility = ReferenceEquals(t, tab) ? Visibility.Visible : Visibility.Collapsed;
            MarkChip(t.Chip, ReferenceEquals(t, tab));
        }
        if (_mailChip != null) MarkChip(_mailChip, tab is null);
        if (_tabStrip != null) _tabStrip.Visibility = _tabs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ModuleTabs.Visibility = tab is null ? Visibility.Visible : Visibility.Collapsed;
    }

    private static void MarkChip(Border chip, bool active)
    {
        chip.Background = active ? ChipActive : ChipIdle;
        chip.BorderBrush = TabAccent;
        chip.BorderThickness = new Thickness(0, 0, 0, active ? 2 : 0);
    }

    /// <summary>
    /// Starts the background Outbox loop for one account, or for every account when none is
    /// given. A request made while the loop runs is remembered and runs once it ends. A timer
    /// wakes the loop again for messages that wait for their send time.
    /// </summary>
    private void StartOutbox(AccountSettings? account = null)
    {
        if (_closing || _account is not { } current || _storage is not { } storage) return;
        if (_outboxViewTimer is null)
        {
            _outboxViewTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            _outboxViewTimer.Tick += (_, _) => StartOutbox();
            _outboxViewTimer.Start();
        }
        if (_outboxTask is { IsCompleted: false }) { _outboxWakeRequested = true; return; }
        _outboxWakeRequested = false;
        _outboxTask = OutboxLoopAsync(account, current, storage);
    }

    /// <summary>Tells, for the messages that were waiting to be sent, how their send ended.</summary>
    private void ReportOutboxResults(AccountSettings account, MessageStorage storage, HashSet<Guid> sendingIds,
        IReadOnlyList<OutboxItem> items)
    {
        foreach (var item in items.Where(i => sendingIds.Contains(i.Id) && i.State is not ("Queued" or "Sending")))
        {
            sendingIds.Remove(item.Id);
            if (_closing) continue;
            ShowHeldStatus(item.State == "Sent"
                ? $"Sent “{item.Subject}” from {account.EmailAddress}. {item.Detail}"
                : $"“{item.Subject}” ({account.EmailAddress}): {item.Detail}", TimeSpan.FromSeconds(10));
        }
    }

    /// <summary>The Outbox of the current account, over the mail list and reading pane.</summary>
    private void ShowOutboxFolder()
    {
        if (_account is not { } account || _storage is not { } storage) return;
        if (OutboxHost.Content is not OutboxView)
        {
            var view = new OutboxView(this, account, storage, () => StartOutbox(account),
                id => UndoSendAsync(account, storage, id));
            view.CountChanged += count =>
            {
                var row = Folders.FirstOrDefault(f => f.FullName == OutboxFolder);
                if (row == null || row.Count == count) return;
                row.UpdateCounts(new FolderRow(OutboxFolder, "local", count));
                RefreshFavoriteFolders();
            };
            OutboxHost.Content = view;
        }
        OutboxHost.Visibility = Visibility.Visible;
        FolderTitle.Text = "Outbox";
    }

    /// <summary>Takes the Outbox or Drafts view off the mail list.</summary>
    private void HideOutboxFolder()
    {
        if (OutboxHost.Content is OutboxView view) view.Stop();
        OutboxHost.Content = null;
        OutboxHost.Visibility = Visibility.Collapsed;
    }

    /// <summary>The bar above the list that tells of messages scheduled to send later.</summary>
    private void ShowScheduledBar(IReadOnlyList<OutboxItem> scheduled)
    {
        if (scheduled.Count == 0) { ScheduledBar.Visibility = Visibility.Collapsed; return; }
        ScheduledBarText.Text = scheduled.Count == 1
            ? $"“{scheduled[0].Subject}” is scheduled to send {scheduled[0].When}."
            : $"{scheduled.Count:N0} messages are scheduled to send later; the next one {scheduled[0].When}.";
        ScheduledBar.Visibility = Visibility.Visible;
    }

    private void ScheduledOpenOutbox_Click(object sender, RoutedEventArgs e)
    {
        if (Folders.FirstOrDefault(f => f.FullName == OutboxFolder) is not { } outbox) return;
        HideLocalPst();
        ModuleTabs.SelectedIndex = 0;
        MailFilter.SelectedIndex = 0;
        if (ReferenceEquals(FolderList.SelectedItem, outbox)) ReloadMessages(true);
        else FolderList.SelectedItem = outbox;
    }

    /// <summary>
    /// The drafts of the selected Drafts folder, over the mail list: the drafts saved on this
    /// computer, with the server's drafts when a server Drafts folder is selected. Double-click or
    /// Enter opens one in a tab.
    /// </summary>
    private void ShowLocalDraftsFolder()
    {
        if (_storage is not { } storage) return;
        HideOutboxFolder();
        var folder = FolderList.SelectedItem as FolderRow;
        IReadOnlyList<DraftListItem> items;
        try
        {
            var server = folder != null && DraftsFolder.IsServerDrafts(folder.FullName) && _index != null
                ? _index.GetMessages(folder.FullName, folder.UidValidity, "", 0, int.MaxValue)
                : Array.Empty<MailRow>();
            items = DraftListItem.Combine(new DraftStore(storage).List(out _), server);
        }
        catch (Exception ex) { StatusText.Text = "Drafts: " + ex.Message; return; }
        var list = new ListBox { BorderThickness = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch, ItemsSource = items };
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        list.ItemTemplate = (DataTemplate)XamlReader.Parse(
            """
            <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
              <StackPanel Margin="0,2,0,2">
                <TextBlock Text="{Binding RecipientLabel}" FontSize="14" Foreground="#242424" TextTrimming="CharacterEllipsis"/>
                <TextBlock Text="{Binding SubjectLabel}" FontSize="13" Foreground="#0F6CBD" TextTrimming="CharacterEllipsis"/>
                <TextBlock Text="{Binding PreviewLine}" FontSize="12" Foreground="#596B80" TextTrimming="CharacterEllipsis"/>
                <TextBlock Text="{Binding State}" FontSize="11" Foreground="#465C75"/>
              </StackPanel>
            </DataTemplate>
            """);
        list.SelectedItem = items.FirstOrDefault(i => i.Local?.Id == _selectedLocalDraftId);
        var scope = new DraftListScope { list = list, owner = this };
        list.MouseDoubleClick += (_, _) => scope.OpenSelectedDraft();
        list.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; scope.OpenSelectedDraft(); } };
        var panel = new DockPanel { Background = System.Windows.Media.Brushes.White, Margin = new Thickness(12, 5, 0, 0) };
        var heading = new TextBlock { Text = $"Drafts · {items.Count:N0}", FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(heading, Dock.Top);
        panel.Children.Add(heading);
        panel.Children.Add(list);
        OutboxHost.Content = panel;
        OutboxHost.Visibility = Visibility.Visible;
        FolderTitle.Text = folder?.FriendlyName ?? "Drafts";
    }
}
