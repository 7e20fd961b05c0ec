using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using DesktopMail.Core;

namespace DesktopMail;

public partial class MainWindow
{
    /// <summary>Where the update check records when it last asked for a new version.</summary>
    internal static string LastCheckFile => Path.Combine(AppUpdate.DownloadFolder, "last-update-check.txt");

    /// <summary>Opens an account's saved mail index, as SetAccount does; callers run it off the UI thread.</summary>
    private static MailIndex OpenAccount(AccountSettings account) => new(new MessageStorage(account), readOnly: true);

    private AccountSettings? GetAccount() => _account;

    /// <summary>Shows the open account's Gmail/Proton setup state after a verification.</summary>
    private void RenderSetupMessage()
    {
        if (GetAccount() is { } account) StatusText.Text = account.CloudSetupStatus.Detail;
    }

    /// <summary>
    /// Hides an account from the pane. Its mail work stops first, so nothing writes its storage
    /// while it leaves; its settings and mail stay on this computer.
    /// </summary>
    private async Task HideAccountAsync(AccountSettings account)
    {
        var identity = account.StorageIdentity;
        bool working = _account?.StorageIdentity == identity && (_workingCts is not null || _pushTask is { IsCompleted: false })
            || _queuedDownloadAccount?.StorageIdentity == identity || _currentReceiveAccount?.StorageIdentity == identity;
        if (working && !await PauseSyncForActionAsync("Stopping sync of " + account.EmailAddress + "…"))
        {
            StatusText.Text = "Mail work is still finishing. Hide the account again in a moment.";
            return;
        }
        try { _settings.SetHidden(account, true); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "Cannot hide account");
            return;
        }
        ApplyHiddenAccounts();
        StatusText.Text = account.EmailAddress + " is hidden: it is not shown or synced. Its mail stays on this computer. Show it again in Accounts.";
    }

    /// <summary>
    /// Applies which accounts are hidden. A hidden account leaves the pane and the receive queues,
    /// its running download stops and its first download is paused; an account shown again is no
    /// longer paused, so it catches up. When the open account was hidden, the default account opens.
    /// </summary>
    private void ApplyHiddenAccounts()
    {
        var visible = _settings.VisibleAccounts().Select(a => a.StorageIdentity).ToHashSet(StringComparer.Ordinal);
        foreach (var identity in _settings.Accounts().Select(a => a.StorageIdentity))
        {
            if (!visible.Contains(identity))
            {
                // _hiddenPaused remembers the pauses that hiding made, so showing lifts only those.
                if (_pausedInitialAccounts.Add(identity)) _hiddenPaused.Add(identity);
                _manualReceiveQueue.Remove(identity);
                _allReceiveTargets?.Remove(identity);
                _regularMailDue.Remove(identity);
                if (_queuedDownloadAccount?.StorageIdentity == identity || _currentReceiveAccount?.StorageIdentity == identity)
                    _workingCts?.Cancel();
            }
            else if (_hiddenPaused.Remove(identity))
            {
                _pausedInitialAccounts.Remove(identity);
                _initialAccountRetries.Remove(identity);
            }
        }
        if (_account is { } current && !visible.Contains(current.StorageIdentity)
            && _settings.DefaultAccount() is { Hidden: false } next)
        {
            _settings.Activate(next);
            SetAccount(next);
        }
        else RefreshOtherAccounts();
        UpdateAutoSyncStatus();
    }

    /// <summary>Puts an account's folders back in the usual order.</summary>
    private void ResetFolderOrder(string identity)
    {
        if (!PaneOrderSettings.Folders.Remove(identity)) return;
        SavePaneOrder();
        _ = RefreshAccountFoldersAsync(identity);
        StatusText.Text = "Folders are back in the usual order.";
    }

    private void SavePaneOrder()
    {
        try { PaneOrderSettings.Save(SettingsStore.TestDirectory ?? Paths.ConfigDirectory); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = "Could not save the order of the folder pane: " + ex.Message;
        }
    }

    /// <summary>Shows the drop line above or below an element of the folder pane; null removes it.</summary>
    private void ShowInsertion(UIElement? target, bool after)
    {
        if (_insertion is { } shown)
        {
            if (shown.AdornedElement == target && shown.After == after) return;
            AdornerLayer.GetAdornerLayer(shown.AdornedElement)?.Remove(shown);
            _insertion = null;
        }
        if (target is null || AdornerLayer.GetAdornerLayer(target) is not { } layer) return;
        _insertion = new InsertionAdorner(target, after);
        layer.Add(_insertion);
    }

    /// <summary>True once the pointer has moved past the system drag distance.</summary>
    private static bool Dragged(Point start, Point now) =>
        Math.Abs(now.X - start.X) >= SystemParameters.MinimumHorizontalDragDistance
        || Math.Abs(now.Y - start.Y) >= SystemParameters.MinimumVerticalDragDistance;

    /// <summary>
    /// Folders of the open account can be dragged up or down among their sibling folders; the order
    /// is saved on this computer and applied when the folder list is arranged.
    /// </summary>
    private void ConfigureFolderReorder()
    {
        Point start = default;
        FolderRow? pressed = null;
        FolderList.AllowDrop = true;
        FolderList.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler((_, e) =>
        {
            start = e.GetPosition(FolderList);
            pressed = (ItemsControl.ContainerFromElement(FolderList, e.OriginalSource as DependencyObject) as ListBoxItem)?.DataContext as FolderRow;
        }), true);
        FolderList.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler((_, _) => pressed = null), true);
        FolderList.PreviewMouseMove += (_, e) =>
        {
            if (pressed is null || e.LeftButton != MouseButtonState.Pressed || _account is null
                || !Dragged(start, e.GetPosition(FolderList))) return;
            var folder = pressed;
            pressed = null;
            if (_mailDragActive) return;
            try
            {
                DragDrop.DoDragDrop(FolderList, new DataObject(FolderOrderFormat,
                    new FolderOrderDrag(_account.StorageIdentity, folder.FullName)), DragDropEffects.Move);
            }
            finally { ShowInsertion(null, false); }
        };
        FolderList.PreviewDragOver += (_, e) =>
        {
            if (!e.Data.GetDataPresent(FolderOrderFormat)) return;
            e.Handled = true;
            var target = FolderDropTarget(e);
            e.Effects = target is null ? DragDropEffects.None : DragDropEffects.Move;
            ShowInsertion(target?.Item, target?.After ?? false);
        };
        FolderList.PreviewDragLeave += (_, e) =>
        {
            if (e.Data.GetDataPresent(FolderOrderFormat)) ShowInsertion(null, false);
        };
        FolderList.PreviewDrop += (_, e) =>
        {
            if (!e.Data.GetDataPresent(FolderOrderFormat)) return;
            e.Handled = true;
            ShowInsertion(null, false);
            if (FolderDropTarget(e) is not { } target) return;
            PaneOrderSettings.Folders[target.Drag.Account] = PaneOrder.Move(Folders.Select(f => f.FullName).ToList(),
                target.Drag.Folder, target.Folder, target.After);
            SavePaneOrder();
            RefreshFolders();
            StatusText.Text = "Folder order saved on this computer. To undo, right-click the account name and choose Reset folder order.";
        };
    }

    /// <summary>
    /// The folder under the pointer that a dragged folder may be dropped beside: a sibling of it in
    /// the open account, before it in its upper half and after it in its lower half.
    /// </summary>
    private (ListBoxItem Item, FolderOrderDrag Drag, string Folder, bool After)? FolderDropTarget(DragEventArgs e)
    {
        if (e.Data.GetData(FolderOrderFormat) is not FolderOrderDrag drag || drag.Account != _account?.StorageIdentity) return null;
        if (ItemsControl.ContainerFromElement(FolderList, FolderList.InputHitTest(e.GetPosition(FolderList)) as DependencyObject)
            is not ListBoxItem { DataContext: FolderRow target } item || target.FullName == drag.Folder) return null;
        if (Folders.FirstOrDefault(f => f.FullName == drag.Folder) is not { } moving || moving.ParentPath != target.ParentPath) return null;
        return (item, drag, target.FullName, e.GetPosition(item).Y > item.ActualHeight / 2);
    }

    private void ToggleFolderFavorite()
    {
        if (_storage is null || FolderList.SelectedItem is not FolderRow folder) return;
        try
        {
            AccountLocalInfo.ToggleFavorite(_storage, folder.FullName);
            RefreshFavoriteFolders();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = "Favorites: " + ex.Message;
        }
    }

    private void FolderProperties_Click(object sender, RoutedEventArgs e)
    {
        if (_account is not { } account || FolderList.SelectedItem is not FolderRow folder) return;
        var attributes = _index?.FolderAttributesForSelection().GetValueOrDefault(folder.FullName) ?? MailKit.FolderAttributes.None;
        string sync = folder.FullName.StartsWith("[Local]", StringComparison.OrdinalIgnoreCase) ? "Kept on this computer only."
            : account.IsPop && !folder.FullName.Equals("INBOX", StringComparison.OrdinalIgnoreCase) ? "POP downloads Inbox only; this folder is kept on this computer."
            : FolderSyncPolicy.IsEnabled(account, folder.FullName, attributes, '/') ? "Downloaded when mail is synchronized."
            : "Not downloaded when mail is synchronized (Choose folders to sync).";
        MessageBox.Show(this,
            $"Folder: {folder.FullName}\nAccount: {account.EmailAddress}\nMessages on this computer: {folder.Count:N0}"
            + (folder.ServerUnread is { } unread ? $"\nUnread on the server: {unread:N0}" : "")
            + "\nSynchronization: " + sync,
            folder.FriendlyName + " properties", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void EmptySelectedFolder()
    {
        if (FolderList.SelectedItem is FolderRow folder) await EmptySpecialFolderAsync(folder);
    }

    /// <summary>
    /// The strip of document tabs above the modules: the Mail chip returns to the modules, and the
    /// host shows an opened document over them. The strip shows while a document is open.
    /// </summary>
    private void ConfigureTabs()
    {
        // The strip and the host take the place of the module tabs in the window's layout.
        var root = (Panel)ModuleTabs.Parent;
        int at = root.Children.IndexOf(ModuleTabs);
        root.Children.RemoveAt(at);
        _documentHost = new Grid();
        _documentHost.Children.Add(ModuleTabs);
        _tabRow = new StackPanel { Orientation = Orientation.Horizontal };
        _mailChip = new Border
        {
            Background = ChipActive,
            BorderBrush = TabAccent,
            BorderThickness = new Thickness(0, 0, 0, 2),
            Padding = new Thickness(14, 5, 14, 5),
            Cursor = Cursors.Hand,
            Child = new TextBlock { Text = "Mail" }
        };
        _mailChip.MouseLeftButtonUp += (_, _) => SelectDocumentTab(null);
        _tabRow.Children.Add(_mailChip);
        _tabStrip = new Border { Child = _tabRow, Background = ChipIdle, Visibility = Visibility.Collapsed };
        var area = new DockPanel();
        DockPanel.SetDock(_tabStrip, Dock.Top);
        area.Children.Add(_tabStrip);
        area.Children.Add(_documentHost);
        root.Children.Insert(at, area);
    }

    /// <summary>
    /// Refreshes the reminder line and shows what is due now: the first due task, the first due
    /// follow-up of the open account's mail, and calendar reminders; one popup of each kind at a time.
    /// </summary>
    private void UpdateReminders()
    {
        if (_closing) return;
        _remindersChecked = DateTime.Now;
        try
        {
            var tasks = TasksView.DueReminders(DateTime.Now);
            ReminderStatus.Text = tasks.Count switch { 0 => "", 1 => "1 task reminder", _ => $"{tasks.Count} task reminders" };
            CheckTaskReminders(tasks);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        ShowMailReminder();
        CheckCalendarReminders();
    }

    private void ShowMailReminder()
    {
        if (_mailReminderWindow is not null || _index is not { } index || !IsVisible) return;
        var scope = new MailReminderScope { owner = this, index = index };
        (string, string, DateTimeOffset) pending;
        try
        {
            pending = index.DueFollowUpReminders(DateTimeOffset.Now).FirstOrDefault(scope.IsNotShown);
        }
        catch (Exception ex) when (ex is IOException or Microsoft.Data.Sqlite.SqliteException) { return; }
        if (pending.Item1 is null) return;
        _shownMailReminders.Add(pending.Item1 + "|" + pending.Item3.ToString("O"));
        scope.pending = pending;
        scope.actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
        scope.window = new Window
        {
            Title = "Follow-up reminder",
            Owner = this,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            FontSize = 13,
            Content = new StackPanel
            {
                Margin = new Thickness(20), MinWidth = 360, MaxWidth = 520,
                Children =
                {
                    new TextBlock { Text = pending.Item2, FontWeight = FontWeights.SemiBold, FontSize = 15, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = "Follow up · reminder " + pending.Item3.LocalDateTime.ToString("ddd dd MMM, HH:mm"),
                        Margin = new Thickness(0, 8, 0, 0), Foreground = Brushes.DimGray },
                    scope.actions
                }
            }
        };
        scope.AddAction("Snooze 15 min", scope.Snooze);
        scope.AddAction("Dismiss", scope.Dismiss);
        scope.window.Closed += scope.OnClosed;
        _mailReminderWindow = scope.window;
        scope.window.Show();
        if (!IsActive) FlashTaskbar();
    }

    /// <summary>A Kerio menu item that shows the steps for a setting kept in Kerio webmail and opens it.</summary>
    private void AddKerioWebItem(ContextMenu menu, string header, string instructions)
    {
        var item = new MenuItem { Header = header, ToolTip = instructions };
        item.Click += (_, _) => ShowKerioWebSettings(header.Replace("…", ""), instructions);
        menu.Items.Add(item);
    }
}
