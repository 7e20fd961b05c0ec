/*
 * Drives several parts of the main window: a sync activity window, the Today and All Inboxes daily
 * views hosted in PstHost, replies and deletes from a message's own account, a compose pane in the
 * All Inboxes reading pane, a low-disk warning bar, the text size menu, a background EWS calendar
 * refresh and the folder context menu. The activity window polls CurrentDownload every 500 ms and
 * adds background estimates through Dispatcher.Invoke, so its closure state is only touched on the
 * UI thread. The flags _dailySelecting, _resettingView and _restoringMessages are raised around
 * code-driven selection and text changes so their handlers ignore them. _dailyCompose holds the
 * single compose window hosted in All Inboxes.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using DesktopMail.Core;

namespace DesktopMail;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns null unless sync work is pending, the last progress report belongs to the active
    /// sync account, and its state is one of the five listed active states. The start time comes
    /// from _syncStartedAt only when that start was recorded for this account; otherwise it is now,
    /// so the elapsed time shown restarts at zero.
    /// </summary>
    internal CurrentDownloadDisplay? CurrentDownload()
    {
        if (!SyncWorkPending) return null;
        var account = ActiveSyncAccount();
        if (account == null || _lastProgressAccount?.StorageIdentity != account.StorageIdentity || _lastProgress is not { } progress || progress.State is not ("Downloading" or "Fetching" or "Opening" or "New mail" or "Retrying")) return null;
        // The downloaded count is clamped at zero so a negative value never reaches the display.
        return new CurrentDownloadDisplay(account, progress.Folder, Math.Max(0, progress.Downloaded), progress.Total, _syncStartedIdentity == account.StorageIdentity ? _syncStartedAt : DateTime.Now);
    }

    internal static string FolderProgressText(CurrentDownloadDisplay display)
    {
        // An empty folder name or "Connection" is shown as "Mail", "New Inbox mail" is kept as it
        // is, and any other name goes through FolderLabel.
        string folder = display.Folder is "" or "Connection" ? "Mail" : display.Folder == "New Inbox mail" ? "New Inbox mail" : FolderLabel(display.Folder);
        // With a known total the count is capped by it: 1,250 processed of 1,000 reads "message
        // 1,000 of 1,000". With a total of zero or less only the processed count is shown. N0 uses
        // the current culture's group separator.
        return display.FolderTotal > 0
            ? $"{folder}: message {Math.Min(display.Processed, display.FolderTotal):N0} of {display.FolderTotal:N0} in this pass"
            : $"{folder}: {display.Processed:N0} messages processed in this pass";
    }

    /// <summary>
    /// Builds the activity window in code and returns it without showing it, so the caller sets the
    /// owner and shows it. Its timer runs until the window is closed.
    /// </summary>
    internal Window CreateSyncActivityWindow(IEnumerable<AccountSettings> configuredAccounts, string selectedIdentity)
    {
        var window = new Window
        {
            Tag = "LocalMailOperation",
            Title = "Triosync — Sync activity",
            Width = 520,
            MinWidth = 400,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.CanMinimize,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FontFamily = FontFamily,
            FontSize = 13,
            Background = Brushes.White
        };
        var root = new StackPanel { Margin = new Thickness(24) };
        window.Content = root;
        var account = new TextBlock { Name = "CurrentSyncAccount", FontWeight = FontWeights.SemiBold, FontSize = 15, TextWrapping = TextWrapping.Wrap };
        root.Children.Add(account);
        var activity = new TextBlock { Name = "CurrentSyncAction", Margin = new Thickness(0, 10, 0, 14), TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray };
        root.Children.Add(activity);
        var details = new StackPanel { Name = "CurrentSyncDetails", Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 18) };
        root.Children.Add(details);
        // The text helper appends rows to details in call order, so this folder row sits above the
        // progress bar added next, and the rows created after the bar sit below it.
        var folder = text("CurrentSyncFolder", "Downloading");
        var bar = new System.Windows.Controls.ProgressBar
        {
            Name = "CurrentSyncProgress",
            Height = 14,
            Minimum = 0,
            Maximum = 100,
            Margin = new Thickness(0, 8, 0, 6),
            Foreground = new SolidColorBrush(Color.FromRgb(0x0F, 0x6C, 0xBD)),
            Background = new SolidColorBrush(Color.FromRgb(0xE6, 0xEE, 0xF7))
        };
        details.Children.Add(bar);
        var counts = text("CurrentSyncCounts", "Account");
        var left = text("CurrentSyncLeft", "Left to download");
        var speed = text("CurrentSyncSpeed", "Speed");
        var eta = text("CurrentSyncTimeLeft", "Time left");
        var elapsed = text("CurrentSyncElapsed", "Running for");
        var close = new Button { Content = "Close", MinWidth = 85, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Padding = new Thickness(12, 6, 12, 6) };
        close.Click += (_, _) => window.Close();
        root.Children.Add(close);
        // These locals are captured by Refresh and by the continuations it starts. They are read
        // and written only on the UI thread, because each continuation marshals back through
        // Dispatcher.Invoke.
        var estimate = new DownloadEstimate();
        string? countedIdentity = null;
        CurrentDownloadDisplay? lastCounts = null;
        bool counting = false;
        bool closed = false;
        DateTime nextCount = DateTime.MinValue;
        // Runs once at creation and then on each 500 ms tick. It reads the current download, fills
        // the texts and progress bar, and starts the two background estimate loads when their
        // conditions hold.
        void Refresh()
        {
            var current = CurrentDownload();
            // With no active download the window stays open and shows the finishing message, with
            // the details hidden, until the user closes it.
            if (current == null)
            {
                account.Text = "Triosync is finishing your download";
                activity.Text = "The account check has ended. Triosync is saving the final changes.";
                details.Visibility = Visibility.Collapsed;
                return;
            }
            // The wording changes when the account being downloaded is not the one selected in the
            // main window.
            account.Text = _account?.StorageIdentity == current.Account.StorageIdentity
                ? "Triosync is downloading " + current.Account.EmailAddress
                : "Triosync is downloading " + current.Account.EmailAddress + " — the account selected here does not need to change";
            activity.Text = current.Folder == "Connection" ? "Getting ready to check mail: connecting, sign-in, and folder preparation can each take several minutes." : current.Folder == "" ? "Checking mail…" : "Working in " + FolderLabel(current.Folder) + ".";
            details.Visibility = Visibility.Visible;
            folder.Text = FolderProgressText(current);
            // The bar is indeterminate while the folder total is unknown. Otherwise it shows a
            // capped percentage: 250 of 1,000 gives 25.
            bar.IsIndeterminate = current.FolderTotal <= 0;
            bar.Value = current.FolderTotal > 0 ? Math.Min(100, current.Processed * 100.0 / current.FolderTotal) : 0;
            // Remaining is clamped at zero, so processed counts above the total never show a
            // negative number.
            string remaining = current.FolderTotal > 0 ? " · " + Math.Max(0, current.FolderTotal - current.Processed).ToString("N0") + " left here" : "";
            counts.Text = "Account progress: " + current.Processed.ToString("N0") + " messages processed in this account" + remaining + ".";
            // The local-metadata estimate is requested once per account identity. A change of
            // account also clears lastCounts, so the server count runs again for the new account.
            if (countedIdentity != current.Account.StorageIdentity)
            {
                countedIdentity = current.Account.StorageIdentity;
                lastCounts = null;
                // Values are copied into locals and the account list is materialized with ToArray
                // on the UI thread before the background task reads them.
                string identity = current.Account.StorageIdentity;
                string selected = selectedIdentity;
                var settings = configuredAccounts.ToArray();
                Task.Run(() => DownloadEstimate.FromLocalMetadata(settings.FirstOrDefault(a => a.StorageIdentity == identity), identity == selected ? CurrentFolderName() : null)).ContinueWith(t => Dispatcher.Invoke(() =>
                {
                    // The result is dropped if the window has closed, the task faulted, or the
                    // download has moved to another account since the request.
                    if (closed || t.IsFaulted || countedIdentity != identity) return;
                    estimate.AddKnown(t.Result.KnownMessages, t.Result.KnownBytes);
                    estimate.AddHeaderOnly(t.Result.HeaderOnlyMessages);
                }));
            }
            // A stored-source count runs only when the overall total is unknown, none is already
            // running, the folder counts differ from the last applied ones, and at least 3 seconds
            // have passed since the previous request.
            if (!counting && current.Total <= 0 && (lastCounts == null || lastCounts.FolderTotal != current.FolderTotal || lastCounts.FolderMessages != current.FolderMessages) && DateTime.Now >= nextCount)
            {
                counting = true;
                nextCount = DateTime.Now.AddSeconds(3);
                string identity = current.Account.StorageIdentity;
                string? folderName = current.Folder;
                Task.Run(() => DownloadEstimate.FromStoredSource(current.Account, folderName)).ContinueWith(t => Dispatcher.Invoke(() =>
                {
                    counting = false;
                    // counting is cleared first so a failed or discarded count does not block
                    // later ones. The result is applied only if the download is still on the same
                    // account and folder as when it was requested.
                    if (closed || t.IsFaulted || Equals(lastCounts, current) || CurrentDownload()?.Account.StorageIdentity != identity || CurrentDownload()?.Folder != folderName) return;
                    estimate.AddKnown(t.Result.KnownMessages, t.Result.KnownBytes);
                    estimate.AddHeaderOnly(t.Result.HeaderOnlyMessages);
                    // Besides adding the counts, this result replaces the estimate's source
                    // figures, and lastCounts records which display they belong to.
                    estimate.ReplaceSource(t.Result);
                    lastCounts = current;
                }));
            }
            left.Text = "Still on the server: " + estimate.ForSource(current.FolderTotal, current.FolderMessages);
            speed.Text = "Speed: " + estimate.Speed;
            eta.Text = "Time left: " + estimate.TimeLeft;
            elapsed.Text = "Running for: " + FormatElapsed(DateTime.Now - current.StartedAt);
        }
        // The first Refresh runs before the timer starts, so the window opens filled in rather
        // than blank for half a second.
        Refresh();
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        timer.Tick += (_, _) => Refresh();
        timer.Start();
        // Stopping the timer and setting closed makes continuations that finish after closing
        // return without touching the window.
        window.Closed += (_, _) => { timer.Stop(); closed = true; };
        return window;

        // Adds a two-column row to details, a 140-pixel label column and a value column taking the
        // rest, and returns the value TextBlock that Refresh updates.
        TextBlock text(string name, string label)
        {
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var left = new TextBlock { Text = label + ":", Foreground = Brushes.DimGray };
            var right = new TextBlock { Name = name, TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(left, 0);
            Grid.SetColumn(right, 1);
            row.Children.Add(left);
            row.Children.Add(right);
            details.Children.Add(row);
            return right;
        }
    }

    private void OpenAdvancedSyncActivity(string? identity)
    {
        // Only one advanced activity window is kept. If it is already visible it is brought
        // forward instead of opening a second one.
        if (_advancedActivityWindow is { IsVisible: true })
        {
            _advancedActivityWindow.Activate();
            return;
        }
        var window = CreateAdvancedSyncActivityWindow(_settings.Accounts(), identity);
        window.Owner = this;
        _advancedActivityWindow = window;
        // The field is cleared when the window closes, so the next call creates a new window.
        window.Closed += (_, _) => _advancedActivityWindow = null;
        window.Show();
    }

    // One source per visible account, reopened when its address changes.
    internal IReadOnlyList<AccountMailSource> DailySources()
    {
        var list = new List<AccountMailSource>();
        foreach (var a in _settings.VisibleAccounts())
        {
            // The cache is keyed by StorageIdentity. A source is reused unless its e-mail address
            // no longer matches the account settings.
            if (!_dailySources.TryGetValue(a.StorageIdentity, out var s) || s.Account.EmailAddress != a.EmailAddress)
            {
                // Only I/O, access and SQLite errors are caught. Such an account is left out of
                // this list and is not cached, so the next call tries to open it again. Any other
                // exception propagates.
                try { s = AccountMailSource.Open(a); }
                catch (Exception x) when (x is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException) { s = null; }
                if (s == null) continue;
                _dailySources[a.StorageIdentity] = s;
            }
            list.Add(s);
        }
        return list;
    }

    private void DailyViews_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Changes made in code while _dailySelecting is set are ignored. Any tag other than
        // "AllInboxes" opens Today.
        if (_dailySelecting || DailyViews.SelectedItem is not ListBoxItem item || item.Tag is not string tag) return;
        if (tag == "AllInboxes") ShowAllInboxes(); else ShowToday();
    }

    private void DailyViews_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicking the view that is already selected raises no selection change: reopen it when the
        // reading pane has been hidden.
        if (ItemsControl.ContainerFromElement(DailyViews, e.OriginalSource as DependencyObject) is ListBoxItem item
            && item.Tag is string tag && item.IsSelected && PstHost.Visibility != Visibility.Visible)
        {
            if (tag == "AllInboxes") ShowAllInboxes(); else ShowToday();
        }
    }
    private void ShowDailyView(FrameworkElement view, string title, string tag)
    {
        // Hides the local PST view and marks the matching list entry before swapping the host
        // content.
        HideLocalPst();
        SelectDailyEntry(tag);
        // The daily views show messages across folders/accounts, so the folder-scoped search is unusable here;
        // clear it quietly (without running a folder search).
        bool wasReset = _resettingView; _resettingView = true;
        // The earlier value of _resettingView is restored rather than false, so a reset already in
        // progress keeps its flag.
        try { SearchBox.Text = ""; } finally { _resettingView = wasReset; }
        ModuleTabs.SelectedIndex = 0;
        PstHost.Content = view;
        PstHost.Visibility = Visibility.Visible;
        // The flag is raised only while the grid selection is cleared and is lowered in finally
        // even if a handler throws.
        _restoringMessages = true;
        try { MessageGrid.SelectedItem = null; }
        finally { _restoringMessages = false; }
        Title = "Triosync | " + title;
    }

    internal void ShowAllInboxes()
    {
        // Each daily view is created once and reused. Its reload is started here without being
        // awaited.
        _unifiedInbox ??= new UnifiedInboxView(this);
        ShowDailyView(_unifiedInbox, "All Inboxes", "AllInboxes");
        _unifiedInbox.ReloadAsync();
    }

    internal void ShowToday()
    {
        _todayView ??= new TodayView(this);
        ShowDailyView(_todayView, "Today", "Today");
        _todayView.ShowDayAsync(DateTime.Today);
    }

    private void SelectDailyEntry(string? tag)
    {
        _dailySelecting = true;
        // A null tag, or one no entry carries, sets the selection to null and clears the list.
        try { DailyViews.SelectedItem = DailyViews.Items.OfType<ListBoxItem>().FirstOrDefault(i => (string?)i.Tag == tag); }
        finally { _dailySelecting = false; }
    }

    private void ClearDailySelection()
    {
        // Returns early when the list has not been created or nothing is selected, so the flag is
        // only raised when a change is made.
        if (DailyViews == null || DailyViews.SelectedItem == null) return;
        _dailySelecting = true;
        try { DailyViews.SelectedItem = null; } finally { _dailySelecting = false; }
    }

    /// <summary>
    /// True only when the host is visible and holds one of the two daily views, not a PST view.
    /// </summary>
    internal bool DailyViewVisible => PstHost.Visibility == Visibility.Visible && PstHost.Content is UnifiedInboxView or TodayView;

    // Respond from the item's own account, downloading a header-only message first.
    internal async Task RespondFromAccountAsync(AccountMail item, ResponseKind kind)
    {
        var account = item.Account;
        var storage = new MessageStorage(account);
        var row = item.Mail;
        try
        {
            // A header-only message is downloaded to its file on the thread pool first, because
            // the draft is built from that file. No cancellation is possible.
            if (row.IsHeaderOnly)
            {
                StatusText.Text = "Downloading the message before replying…";
                await Task.Run(() => HeaderDownloads.EnsureAsync(account, row, System.Threading.CancellationToken.None));
            }
            // The MIME message is loaded and disposed on the thread pool, and the draft is built
            // from it before it is disposed.
            var draft = await Task.Run(async () =>
            {
                using var original = await MimeKit.MimeMessage.LoadAsync(row.FilePath);
                return ResponseDraft.Create(original, account.EmailAddress, kind, row.FilePath);
            });
            // A failure to protect the source file is ignored so the reply still opens.
            try { new CleanupReviewStore(storage).Protect(row.FilePath, true); } catch { }
            var compose = new ComposeWindow(account, storage, draft, accounts: _settings.VisibleAccounts());
            // Writing in the All Inboxes reading pane is tried first. A tab opens only when that
            // method returns false.
            if (await ComposeInAllInboxesAsync(compose, account, storage, row.FilePath)) return;
            OpenComposeTab(compose, account, storage);
        }
        catch (Exception e)
        {
            // Any failure from the download, the parse or building the compose window ends in this
            // message box, and nothing is opened.
            MessageBox.Show(this, e.Message, "Cannot prepare message", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    internal ComposeWindow? AllInboxesCompose => _dailyCompose;

    internal async Task<bool> ComposeInAllInboxesAsync(ComposeWindow compose, AccountSettings account,
        MessageStorage storage, string sourceFile)
    {
        // Hosting is refused when All Inboxes is not shown or its reading pane is narrower than
        // 420, and the caller then opens the compose elsewhere.
        if (PstHost.Visibility != Visibility.Visible || PstHost.Content is not UnifiedInboxView view
            || view.ReadingWidth < 420)
            return false;
        if (_dailyCompose != null && !await _dailyCompose.CloseHostedAsync())
        {
            compose.Close();
            return true;                       // The user is still writing their first message: keep its draft.
        }
        _dailyCompose = compose;
        // A finish event from a compose that has since been replaced is ignored. The pane is
        // hidden even while closing, but the folder refresh and Outbox start are skipped then.
        compose.HostedFinished += queued =>
        {
            if (!ReferenceEquals(compose, _dailyCompose)) return;
            _dailyCompose = null;
            view.HideCompose();
            if (_closing) return;
            RefreshFolders();
            if (queued)
            {
                StatusText.Text = "Message queued in Outbox. Sending from " + compose.SendingAccount.EmailAddress + " in the background.";
                // The Outbox is started for compose.SendingAccount, which is read from the compose
                // window rather than taken from the account passed in.
                StartOutbox(compose.SendingAccount);
            }
        };
        // Pop Out closes the hosted pane while keeping the draft, reloads the draft by id on the
        // thread pool, and opens it in its own window with State "Draft". If the draft cannot be
        // found, only a status message points to Drafts.
        compose.PopOutRequested += async () =>
        {
            var id = compose.DraftId;
            if (!await compose.CloseHostedAsync(keepDraft: true)) return;
            var draft = await Task.Run(() => new DraftStore(storage).Get(id));
            if (draft == null) { StatusText.Text = "The message was saved in Drafts. Open it from Drafts."; return; }
            ShowComposeWindow(new ComposeWindow(account, storage, null, draft with { State = "Draft" }, accounts: _settings.VisibleAccounts()));
        };
        view.ShowCompose(compose.HostIn(this), sourceFile);
        StatusText.Text = "Writing in the reading pane. Pop Out opens it in its own window.";
        return true;
    }

    /// <summary>
    /// Starts closing the hosted compose without awaiting the result.
    /// </summary>
    internal void CloseAllInboxesCompose() => _ = _dailyCompose?.CloseHostedAsync();

    private void SaveAllInboxesCompose()
    {
        if (_dailyCompose is not { } compose) return;
        // The field is cleared before saving, so any HostedFinished raised afterwards fails the
        // ReferenceEquals check and returns early.
        _dailyCompose = null;
        compose.SaveHostedOnExit();
        _unifiedInbox?.HideCompose();
    }

    // Moves the item to Deleted Items of its own account. A header-only item has no downloaded text to move.
    internal async Task<bool> DeleteFromAccountAsync(AccountMail item)
    {
        // Header-only items are refused with a status message and a false result.
        if (item.Mail.IsHeaderOnly) { StatusText.Text = "Open the message first so it is downloaded, then delete it."; return false; }
        try
        {
            // Stages a move to "Deleted Items" for the item's own account on the thread pool. The
            // status text says the server is updated later.
            await Task.Run(() => SpecialFolderPending.StageAsync(item.Account, item.Mail, "Deleted Items", false,
                System.Threading.CancellationToken.None));
            StatusText.Text = "Deleted from " + item.Account.EmailAddress + ". The server is updated in the background.";
            // The folder list is refreshed only when the item belongs to the account shown in the
            // main window.
            if (item.Account.StorageIdentity == _account?.StorageIdentity) RefreshFolders();
            return true;
        }
        catch (Exception x) { StatusText.Text = "Could not delete; the message is kept: " + x.Message; return false; }
    }

    // Preview data for the daily views, including the sender's name and address.
    internal static async Task<(string Html, string Body, string From, string ToText, IReadOnlyList<(int index, string name, long size)> Attach,
        string SenderName, string SenderAddress, DateTimeOffset? Sent)> LoadDailyPreviewAsync(string path)
    {
        // Loads the preview without images and reshapes its attachments into index, name and size
        // tuples.
        var preview = await LoadPreviewAsync(path, images: false);
        return (preview.Html, preview.Body,
            preview.From, preview.ToText, preview.Attachments.Select(a => (a.Index, a.FileName, a.Size)).ToArray(),
            preview.SenderName, preview.SenderAddress, preview.Sent);
    }

    /// <summary>
    /// Switches the module tabs to index 2.
    /// </summary>
    internal void ShowTasksModule() => ModuleTabs.SelectedIndex = 2;
    internal bool IsCurrentAccount(AccountSettings account) => _account?.StorageIdentity == account.StorageIdentity;

    // Switches to All Inboxes and selects the message once the list has loaded.
    internal async void ShowAllInboxesAt(AccountMail item)
    {
        // The reload is awaited before Select, so the item is looked up in the freshly loaded
        // list.
        _unifiedInbox ??= new UnifiedInboxView(this);
        ShowDailyView(_unifiedInbox, "All Inboxes", "AllInboxes");
        await _unifiedInbox.ReloadAsync();
        _unifiedInbox.Select(item);
    }

    // Soft refresh of All Inboxes while it is shown.
    internal void RefreshAllInboxesIfShown()
    {
        // Reloads only while All Inboxes is the visible content and keeps the current selection.
        if (PstHost.Visibility == Visibility.Visible && PstHost.Content is UnifiedInboxView view) view.ReloadAsync(keepSelection: true);
    }

    // The disk warning checks the storage root of each visible account once a minute and once the application is idle.
    private void StartDiskSpaceWatch()
    {
        // Checks every minute, plus once at ApplicationIdle priority so the first check runs soon
        // after startup rather than a minute later.
        _diskTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _diskTimer.Tick += async (_, _) => await RefreshDiskBarAsync();
        _diskTimer.Start();
        _ = Dispatcher.InvokeAsync(async () => await RefreshDiskBarAsync(), DispatcherPriority.ApplicationIdle);
    }

    internal async Task RefreshDiskBarAsync()
    {
        if (_closing) return;
        // An account with an empty or blank DataDirectory is checked at the default data
        // directory.
        var roots = _settings.VisibleAccounts().Select(a => string.IsNullOrWhiteSpace(a.DataDirectory) ? Paths.DefaultDataDirectory : a.DataDirectory).ToList();
        // Runs on the thread pool. Because Select is lazy, the checks stop at the first root that
        // returns a message, and only that message is shown.
        var message = await Task.Run(() => roots.Select(r => DiskSpaceGuard.LowSpaceMessage(r)).FirstOrDefault(m => m != null));
        // Checked again after the await because the window may have started closing during the
        // disk checks.
        if (_closing) return;
        DiskBar.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
        DiskBarText.Text = message ?? "";
    }
    private void TextSize_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem submenu) return;
        foreach (var item in submenu.Items.OfType<MenuItem>())
        {
            var value = item.Tag as string;
            // An item is checked when its Tag parses as an invariant-culture number within 0.01 of
            // the current scale, so a Tag of "1.25" matches a scale of 1.25 whatever the locale.
            item.IsChecked = value != null && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var scale)
                && Math.Abs(scale - DisplayScale.Current) < 0.01;
        }
    }

    private void TextSize_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: string value } || !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var scale)) return;
        DisplayScale.Set(scale);
        // The label shown is the one in DisplayScale.Choices whose scale matches the current scale
        // within 0.01.
        StatusText.Text = "Text size set to " + DisplayScale.Choices.First(x => Math.Abs(x.Scale - DisplayScale.Current) < 0.01).Label + ". It applies to all Triosync windows.";
    }

    private async void RefreshEwsCalendar()
    {
        // Runs only for an EWS account with automatic sync or push on and manual receive off,
        // while no account change, account management, other refresh or busy calendar is in
        // progress.
        if (_closing || _accountManagementOpen || _navigatingAccount || _ewsCalendarRefreshing || _account?.IsEws != true || _account.ManualReceiveOnly || !(_account.AutoSyncEnabled || _account.PushEnabled) || _storage == null || CalendarView.IsBusy) return;
        var account = _account;
        var storage = _storage;
        // Throttled per storage root. A missing entry gives DateTime.MinValue, so the first call
        // proceeds. The next time is set before the sync starts, so a failed sync also waits two
        // minutes.
        if (_ewsCalendarNext.GetValueOrDefault(storage.Root) > DateTime.UtcNow) return;
        _ewsCalendarNext[storage.Root] = DateTime.UtcNow.AddMinutes(2);
        _ewsCalendarRefreshing = true;
        // The token is linked to _bodyLifetime, so either that lifetime or
        // StopEwsCalendarRefreshAsync cancels the sync.
        _ewsCalendarRefreshStop = CancellationTokenSource.CreateLinkedTokenSource(_bodyLifetime.Token);
        var ct = _ewsCalendarRefreshStop.Token;
        try
        {
            _ewsCalendarRefreshTask = Task.Run(() => new EwsCalendarService().SyncAsync(account, storage, null, ct));
            await _ewsCalendarRefreshTask;
            // The calendar is updated only if the same storage is still current, so a result from
            // a previous account is not shown.
            if (!_closing && ReferenceEquals(storage, _storage))
            {
                CalendarView.RefreshData();
                CheckCalendarReminders();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Errors are shown in the reminder status only while that storage is still current.
            // Cancellation is silent.
            if (!_closing && ReferenceEquals(storage, _storage)) ReminderStatus.Text = "Calendar sync: " + ex.Message;
        }
        finally
        {
            // Clears the token source, task and flag in every outcome so the next refresh can
            // start.
            _ewsCalendarRefreshStop.Dispose();
            _ewsCalendarRefreshStop = null;
            _ewsCalendarRefreshTask = null;
            _ewsCalendarRefreshing = false;
        }
    }

    private async Task StopEwsCalendarRefreshAsync()
    {
        // Cancels the running refresh and waits for it, swallowing every exception so the caller
        // can continue shutting down or switching.
        _ewsCalendarRefreshStop?.Cancel();
        if (_ewsCalendarRefreshTask is { } task)
        {
            try { await task; }
            catch (OperationCanceledException) { }
            catch (Exception) { }
        }
    }
    internal void BuildFolderContextMenu()
    {
        var context = FolderList.ContextMenu;
        // The menu is rebuilt from scratch each time, from the current account and selected
        // folder.
        context.Items.Clear();
        if (_account == null)
        {
            // With no account the menu offers only Add Account. With no folder selected it stays
            // empty.
            AddFolderMenuItem("Add Account…", Settings_Click);
            return;
        }

        var folder = FolderList.SelectedItem as FolderRow;
        if (folder == null) return;

        if (_storage != null)
        {
            bool favorite = AccountLocalInfo.Favorites(_storage).Contains(folder.FullName);
            AddFolderMenuItem(favorite ? "Remove from Favorites" : "Add to Favorites", (_, _) => ToggleFolderFavorite());
        }
        // Folder attributes are read only when storage exists. Otherwise the default value is
        // used.
        var folderAttributes = _storage == null ? default : _index.FolderAttributesForSelection().GetValueOrDefault(folder.FullName);
        bool emptyableFolder = _storage != null && PermanentFolderEmpty.IsSpecial(folder.FullName, folderAttributes);
        if (emptyableFolder)
            AddFolderMenuItem(PermanentFolderEmpty.Pending(_storage, folder.FullName) ? "Resume permanent empty…" : (folderAttributes | FolderSyncPolicy.SpecialAttributes(folder.FullName)).HasFlag(MailKit.FolderAttributes.Junk) ? "Empty Junk permanently…" : "Empty Deleted Items permanently…", (_, _) => EmptySelectedFolder());

        // Server folder actions are left out for POP accounts and for folders whose names start
        // with "[Local]".
        bool serverFolder = !_account.IsPop && !folder.FullName.StartsWith("[Local]", StringComparison.OrdinalIgnoreCase);
        if (serverFolder)
        {
            context.Items.Add(new Separator());
            AddFolderMenuItem("New Folder…", NewFolder_Click, window: true);
            // Move, copy and delete appear only for folders whose sort priority is 10 or more and
            // never for Microsoft 365 accounts. Copy is also left out for native EAS accounts.
            if (FolderRow.SortPriority(folder.FullName) >= 10 && !_account.IsMicrosoft365)
            {
                AddFolderMenuItem("Move Folder…", MoveFolder_Click, true);
                if (!_account.IsNativeEas) AddFolderMenuItem("Copy Folder…", CopyFolder_Click, true);
                AddFolderMenuItem("Delete Folder…", DeleteFolder_Click, true);
            }
            context.Items.Add(new Separator());
            AddFolderMenuItem("Update Folder", SyncSelected_Click, window: true);
            AddFolderMenuItem("Refresh Folder List", RefreshFolderList_Click, window: true);
        }

        // Stop appears only while an operation's cancellation source exists.
        if (_workingCts != null) AddFolderMenuItem("Stop Current Operation", Stop_Click);
        context.Items.Add(new Separator());
        AddFolderMenuItem("Account / Synchronization Settings…", Settings_Click);
        AddFolderMenuItem("Properties…", FolderProperties_Click);

        void AddFolderMenuItem(string header, RoutedEventHandler click, bool window = false)
        {
            var item = new MenuItem { Header = header };
            item.Click += click;
            context.Items.Add(item);
        }
    }
}
