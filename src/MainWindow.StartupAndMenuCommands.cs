/*
 * Handles mail-window commands and startup: filter changes, a local category and follow-up dialog,
 * keyboard shortcuts, printing, EML export and import, help dialogs, and opening the saved
 * account. At startup, PrepareOfflineAsync may run InitializeSavedAccountAsync in offline-only
 * mode and set _offlinePrepared. Window_Loaded then either just starts the timer, outbox and
 * folder discovery, or reads settings (showing setup if needed) and does the full initialization
 * itself. InitializeSavedAccountAsync opens a read-only MailIndex on a pool thread and hands it to
 * SetAccount, which clears the old account's views and state and configures every module. It then
 * waits for the folder and message loads before going online. Shared fields such as _index,
 * _storage, _account, _workingCts and _restoringFolders link these steps.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using DesktopMail.Core;

namespace DesktopMail;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs when the favorite filter changes. Switching to Unread also selects the inbox, so the
    /// unread list always comes from INBOX.
    /// </summary>
    private void MailFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Placed before the _resettingView check, so the unread-session set is cleared even during
        // a view reset.
        if (FavoriteFilter != "Unread") _unreadReadSession.Clear();
        if (_resettingView) return;
        HideLocalPst();
        if (FavoriteFilter == "Unread")
        {
            FolderRow? inbox = InboxRow();
            if (inbox is not null && !Equals(FolderList.SelectedItem, inbox))
            {
                // Saves the previous _restoringFolders value and puts it back afterwards, rather
                // than forcing false, so a restore already in progress keeps its flag.
                bool restoring = _restoringFolders;
                _restoringFolders = true;
                try { FolderList.SelectedItem = inbox; }
                finally { _restoringFolders = restoring; }
            }
        }
        // The grid may be null while the window is still being built; the reload is skipped until
        // both the grid and the index exist.
        if (MessageGrid is not null && _index is not null) ReloadMessages(true, false);
    }

    /// <summary>
    /// Returns the first folder whose FullName is INBOX, ignoring case, or null when the list is
    /// missing or has no such folder.
    /// </summary>
    internal FolderRow? InboxRow() => FolderList?.Items.OfType<FolderRow>().FirstOrDefault(f => f.FullName.Equals("INBOX", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Builds a small modal dialog in code. Save writes through _index and sets DialogResult, which
    /// closes the window. A failed save shows the error and leaves the dialog open.
    /// </summary>
    private void Annotate_Click(object sender, RoutedEventArgs e)
    {
        if (_archiveOperation || _index is null || MessageGrid.SelectedItem is not MailRow row) return;
        Window window = new() { Title = "Local follow-up and category", Width = 440, Height = 260, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        StackPanel panel = new() { Margin = new Thickness(20) };
        window.Content = panel;
        panel.Children.Add(new TextBlock { Text = "Category (stored on this computer)" });
        TextBox category = new() { Text = row.Category };
        panel.Children.Add(category);
        CheckBox flag = new() { Content = "Flag for follow-up", IsChecked = row.Flagged, Margin = new Thickness(0, 12, 0, 12) };
        panel.Children.Add(flag);
        Button reminder = new() { Content = "Add Reminder…" };
        panel.Children.Add(reminder);
        // Reminder closes the dialog without a DialogResult, so ShowDialog returns false and no
        // reload happens here; the follow-up editor takes over.
        reminder.Click += (_, _) =>
        {
            window.Close();
            EditMailFollowUp(row, true);
        };
        Button save = new() { Content = "Save", Margin = new Thickness(0, 10, 0, 0) };
        panel.Children.Add(save);
        save.Click += (_, _) =>
        {
            try { _index.SetAnnotation(row, category.Text, flag.IsChecked == true); window.DialogResult = true; }
            catch (Exception ex) { MessageBox.Show(window, ex.Message, "Cannot save category"); }
        };
        // The list reloads only after a successful save.
        if (window.ShowDialog() == true) ReloadMessages(false, true);
    }

    /// <summary>
    /// Maps window-level shortcuts. Checks run in order, so Ctrl+Shift+R and Ctrl+Shift+E are
    /// matched before the plain Ctrl switch could take R or E.
    /// </summary>
    private void MainShortcut(object sender, KeyEventArgs e)
    {
        // Do not override keys while the user is typing a message.
        if (InlineComposeHost.IsKeyboardFocusWithin) return;
        if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.F1)
        {
            KeyboardHelp_Click(this, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.F3)
        {
            if (ModuleTabs.SelectedIndex != 0)
                ModuleTabs.SelectedIndex = 0;
            SearchBox.Focus(); SearchBox.SelectAll();
            e.Handled = true;
        }
        else if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.M)
        {
            Compose_Click(this, new RoutedEventArgs());
            e.Handled = true;
        }
        else
        {
            // Reply and forward keys apply only on the mail tab with the list visible, a mail row
            // selected, and focus outside any text box, so Ctrl+R or Ctrl+F typed in a field is
            // left alone.
            bool replySelectionReady = ModuleTabs.SelectedIndex == 0 && MailListPane.Visibility == Visibility.Visible && MessageGrid.SelectedItem is MailRow && Keyboard.FocusedElement is not TextBoxBase;

            if (replySelectionReady && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.R)
            {
                // Response_Click receives a temporary Button whose Tag names the response to
                // start.
                Response_Click(new Button { Tag = "ReplyAll" }, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (replySelectionReady && Keyboard.Modifiers == ModifierKeys.Control && e.Key is Key.R or Key.F)
            {
                Response_Click(new Button { Tag = e.Key == Key.R ? "Reply" : "Forward" }, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.E)
            {
                NewFolder_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (Keyboard.Modifiers == ModifierKeys.Control)
                switch (e.Key)
                {
                    // The digits follow the help text, not tab order: Ctrl+3 selects index 4,
                    // Ctrl+4 index 2 and Ctrl+5 index 3.
                    case Key.D1: ModuleTabs.SelectedIndex = 0; break;
                    case Key.D2: ModuleTabs.SelectedIndex = 1; break;
                    case Key.D3: ModuleTabs.SelectedIndex = 4; break;
                    case Key.D4: ModuleTabs.SelectedIndex = 2; break;
                    case Key.D5: ModuleTabs.SelectedIndex = 3; break;
                    case Key.N: Compose_Click(this, new RoutedEventArgs()); break;
                    case Key.E: SearchBox.Focus(); SearchBox.SelectAll(); break;
                    case Key.P: Print_Click(this, new RoutedEventArgs()); break;
                    // Unmapped Ctrl keys return before e.Handled is set, so the key still reaches
                    // other handlers.
                    default: return;
                }
            else
                return;
            // Reached only by the branches above that ran a command.
            e.Handled = true;
        }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_archiveOperation || MessageGrid.SelectedItem is null) return;
        try { PreviewBody.Print(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Print failed"); }
    }

    /// <summary>
    /// Loads the full message first so the file at FilePath is complete before it is copied.
    /// </summary>
    private async void ExportEml_Click(object sender, RoutedEventArgs e)
    {
        if (MessageGrid.SelectedItem is not MailRow row) return;
        SaveFileDialog picker = new() { FileName = "message.eml", Filter = "Original email|*.eml", OverwritePrompt = true };
        if (picker.ShowDialog(this) != true) return;
        try
        {
            await EnsureMessageBodyAsync(row);
            // Skips the copy when the chosen path is the stored file itself, compared as full
            // paths ignoring case, because copying a file onto itself fails.
            if (!Path.GetFullPath(picker.FileName).Equals(Path.GetFullPath(row.FilePath), StringComparison.OrdinalIgnoreCase))
                File.Copy(row.FilePath, picker.FileName, overwrite: true);
            StatusText.Text = "Message exported with its attachments.";
        }
        catch(Exception ex) { StatusText.Text = "Export failed: " + ex.Message; }
    }

    /// <summary>
    /// A non-null _workingCts marks another long operation in progress, so the import refuses to
    /// start.
    /// </summary>
    private async void ImportEml_Click(object sender, RoutedEventArgs e)
    {
        if (_storage is null || _index is null || _workingCts is not null) return;
        OpenFileDialog picker = new() { Filter = "Email files|*.eml", Multiselect = true };
        if (picker.ShowDialog(this) != true) return;

        // Created after the picker closes, so cancelling the picker never leaves a token behind.
        _workingCts = new CancellationTokenSource();
        ToggleWorking(true, true);
        // count counts attempted files, including failures. For example, 5 files with 2 format
        // errors report "Imported 3 message(s), 2 failed".
        int count = 0, errors = 0;
        try
        {
            CancellationToken ct = _workingCts.Token;
            foreach (string file in picker.FileNames)
            {
                ct.ThrowIfCancellationRequested();
                StatusText.Text = $"Importing {++count} / {picker.FileNames.Length}…";
                // IO and format errors count against one file and the loop goes on; cancellation
                // ends the whole loop through the outer handler.
                try { await Task.Run(() => EmlImport.ImportAsync(file, _storage, _index, ct), ct); }
                catch (Exception ex) when (ex is IOException or FormatException) { errors++; }
            }
            StatusText.Text = $"Imported {count - errors} message(s){(errors > 0 ? $", {errors} failed" : "")}. They are in Local Imported mail on this computer; nothing was uploaded.";
        }
        catch (OperationCanceledException) { StatusText.Text = "Import stopped. Messages already imported are kept."; }
        catch (Exception ex) { StatusText.Text = "Import failed: " + ex.Message; }
        finally { _workingCts.Dispose(); _workingCts = null; ToggleWorking(false, true); RefreshFolders(); }
    }

    private void FullSearch_Click(object sender, RoutedEventArgs e)
    {
        if (_index is not null)
            new MailSearchWindow(_index, row => EnsureMessageBodyAsync(row)) { Owner = this }.ShowDialog();
    }

    private void About_Click(object sender, RoutedEventArgs e)
        => MessageBox.Show(this,
            "Triosync · Qualania\nVersion " + ProductVersion + "\n\nMail, Calendar and People with permanent original .eml storage.\n\nUse Send / Receive to check for new mail. Select a message to use mail commands. Delete moves it to Deleted Items; a copy of every message stays on this computer.\n\nPress F1 for keyboard shortcuts. Drafts are saved in Drafts (Local).",
            "About Triosync", MessageBoxButton.OK, MessageBoxImage.Information);
    /// <summary>
    /// Takes the informational version up to the first '+'; for example, "1.4.0+abc" gives "1.4.0".
    /// Returns "Unknown" when the attribute is absent.
    /// </summary>
    private static string ProductVersion => typeof(MainWindow).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "Unknown";

    private void Registration_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Errors from loading the registration store or from the dialog are both shown in the
            // message box.
            RegistrationStore store = new();
            RegistrationWindow window = new(store, store.Load()) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            window.ShowDialog();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Triosync registration"); }
    }

    private void WelcomeTour_Click(object sender, RoutedEventArgs e)
    {
        WelcomeWindow window = new(null) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        window.ShowDialog();
    }

    private void KeyboardHelp_Click(object sender, RoutedEventArgs e)
        => MessageBox.Show(this,
            "Ctrl+N or Ctrl+Shift+M   New message\nCtrl+R   Reply\nCtrl+Shift+R   Reply all\nCtrl+F   Forward\nCtrl+E or F3   Search\nCtrl+P   Print selected mail\nCtrl+Shift+E   New folder\n\nCtrl+1   Mail\nCtrl+2   Calendar\nCtrl+3   People\nCtrl+4   Tasks\nCtrl+5   Notes\n\nIn compose: Ctrl+S saves a local draft and keeps the window open.\nIn Drafts: Enter opens the selected draft.\n\nReply shortcuts apply to selected mail outside text-entry fields.",
            "Keyboard shortcuts", MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// Reads the default account on a pool thread. If none exists, _offlinePrepared stays false and
    /// Window_Loaded runs the full setup path instead.
    /// </summary>
    internal async Task PrepareOfflineAsync()
    {
        AccountSettings? settings = await Task.Run(_settings.DefaultAccount);
        if (settings is null) return;
        await InitializeSavedAccountAsync(settings, true); // local values only: no network I/O
        _offlinePrepared = true;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Runs on both startup paths.
        InitializeLocalPsts();

        // Startup already prepared the account and opened the local index. Do
        // not repeat settings or database work on the first frame.
        if (_offlinePrepared)
        {
            // The offline preparation returned before the timer and discovery, so they are started
            // here instead.
            _autoTimer.Start();
            StartOutbox();
            await DiscoverFoldersAsync();
            return;
        }

        try
        {
            StatusText.Text = "Opening saved account…";
            // Let the window paint before reading credentials or opening SQLite.
            await Dispatcher.Yield(DispatcherPriority.ContextIdle);
            // The window may have begun closing during the yield.
            if (_closing) return;

            AccountSettings? settings = _settings.DefaultAccount();
            if (settings is null)
            {
                // No saved account exists, so setup is shown. If it is cancelled or saves nothing,
                // loading stops here.
                SettingsWindow setup = new(settings, activateOnSave: true) { Owner = this };
                if (setup.ShowDialog() == true && setup.SavedAccount is not null)
                    settings = setup.SavedAccount;
                else if (settings is null)
                    return; // The main window remains available for another setup attempt.
            }

            // The saved local index is opened inside this coordinator so
            // SQLite construction stays off the GUI thread.
            await InitializeSavedAccountAsync(settings);
            // On this path, the outbox starts only after InitializeSavedAccountAsync has finished
            // folder discovery.
            StartOutbox();
        }
        catch (Exception ex)
        {
            // Errors raised while the window closes are not reported.
            if (_closing) return;
            StatusText.Text = "Unable to initialize account: " + ex.Message;
            MessageBox.Show(this, ex.Message, "Setup error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Stops the auto timer first so no sync runs during the switch. After each await, _account is
    /// compared with the argument, so a later account switch takes over and this call stops.
    /// </summary>
    internal async Task InitializeSavedAccountAsync(AccountSettings account, bool offlineOnly = false)
    {
        _autoTimer.Stop();
        StatusText.Text = "Opening saved mail index…";
        Stopwatch timer = Stopwatch.StartNew();
        MailIndex index = await Task.Run(() => new MailIndex(new MessageStorage(account), readOnly: true));
        RecordStartupTiming("OpenIndex", timer.ElapsedMilliseconds);
        if (_closing) return;

        timer.Restart();
        // deferNetwork is true, so SetAccount does not start the timer; this method starts it
        // after the local views load.
        SetAccount(account, index, true);
        // _folderRefreshTask was just replaced by RefreshFolders inside SetAccount, so this waits
        // for the new account's folders.
        await _folderRefreshTask;
        await _localMessageLoad;
        if (_closing || _account != account) return;
        StatusText.Text = "Saved mail ready. Connecting in the background…";
        await Dispatcher.Yield(DispatcherPriority.ContextIdle);
        if (_closing || _account != account) return;
        // This timing includes the idle yield, so it covers the first paint of the local views.
        RecordStartupTiming("LoadLocalViews", timer.ElapsedMilliseconds);

        // Offline mode returns before any timer or server discovery.
        if (offlineOnly) return;
        _autoTimer.Start();
        await DiscoverFoldersAsync();
    }

    /// <summary>
    /// Clears everything tied to the previous account before switching. _restoringFolders is forced
    /// back to false afterwards, unlike the save-and-restore in the filter handler.
    /// </summary>
    private void SetAccount(AccountSettings settings, MailIndex? preparedIndex = null, bool deferNetwork = false)
    {
        HideLocalPst();
        FinishCleanupRead(false);
        HideOutboxFolder();
        StopNativePush();
        _pushPaused = false;
        _pushStatus = "Connecting";
        _messageLoadRevision++; // invalidate older load calls from a previous folder
        _previewVersion++;
        _listPreviewCts?.Cancel();
        _restoringFolders = true;
        try
        {
            FolderList.SelectedItem = null;
            Folders.Clear();
            Messages.Clear();
        }
        finally { _restoringFolders = false; }
        _account=settings;
        // Auto sync is on only when it is enabled and the account is not set to manual receive
        // only.
        _autoSync.Configure(settings.AutoSyncEnabled && !settings.ManualReceiveOnly, settings.AutoSyncMinutes, DateTimeOffset.Now);
        UpdateAutoSyncStatus();
        AccountLabel.Text = settings.EmailAddress;
        KerioMenu.Visibility = settings.IsMicrosoft365 ? Visibility.Collapsed : Visibility.Visible;
        // The first match wins, in this order: Microsoft 365, EWS, native EAS, EAS with IMAP, POP,
        // then IMAP.
        ConnectionLabel.Text = settings.IsMicrosoft365
            ? "Microsoft 365 · mirrored EML mailbox"
            : settings.IsEws ? "EWS mail · preview" : settings.IsNativeEas ? "Native EAS mail · preview" : settings.UsesEas ? "EAS + IMAP · experimental" : settings.IsPop ? "POP3 · local folders" : "IMAP · connected mail";
        AccountLabel.ToolTip=settings.EmailAddress;
        _storage = new MessageStorage(settings);
        ServerMailHeading.Text = settings.IsPop ? "Downloaded email (POP)" : "Email on Server";
        _initialSyncPending=AccountLocalInfo.NeedsInitialSync(_storage);
        _initialSyncPaused = _pausedInitialAccounts.Contains(_account.StorageIdentity);
        _initialRetryAt = DateTimeOffset.UtcNow;
        // Without a prepared index, the index is built here on the calling thread.
        _index = preparedIndex ?? new MailIndex(_storage, readOnly: true);
        MailIndex repair = _index; // If the user switches accounts, the stale task must not touch the new index.
        CancellationToken lifetime = _bodyLifetime.Token;
        // A background repair runs a fixed sequence: people, message sizes, received times, then
        // focus. Each step can stop on the body lifetime token. Only cancellation, IO and SQLite
        // errors are swallowed.
        _ = Task.Run(async () =>
        {
            try
            {
                await repair.RefreshMissingPeopleAsync(lifetime);
                repair.FillMessageSizes(lifetime, 500);
                repair.FillReceivedTimes(lifetime, 300);
                repair.FillFocus(lifetime, out int focused, 400);
                if (focused > 0)
                    _ = Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The focus tabs are updated only if this index is still current and the
                        // window is not closing.
                        if (ReferenceEquals(repair, _index) && !_closing) { UpdateFocusTabs(); if (FocusTabs.Visibility == Visibility.Visible) ReloadMessages(false, true); }
                    }));
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or Microsoft.Data.Sqlite.SqliteException) { }
        });
        RefreshSnoozedCount();
        CalendarView.Configure(settings, _storage, false, false);
        PeopleView.Configure(settings, _storage, true);
        ServerTasksView.Configure(settings, _storage, false, true);
        TasksView.Configure(_storage, false);
        TasksView.ServerLabel = settings.EmailAddress;
        // Server tasks are used for EWS, for Microsoft 365, or when a calendar URL is set;
        // otherwise the tasks view gets null.
        TasksView.UseServerTasks(settings.IsEws || !string.IsNullOrWhiteSpace(settings.CalendarUrl) || settings.IsMicrosoft365 ? new DavTaskSource(settings, _storage) : null);
        NotesView.Configure(_storage, true); NotesView.UseServerTasks(settings.IsEws ? new EwsNoteSource(settings, _storage) : null);
        UpdateReminders();
        Title = $"Triosync {AppIdentity.VersionLabel}";
        RefreshFolders();
        RefreshOtherAccounts();
        RefreshAccountInfo();
        StatusText.Text = "Mail on this computer is ready. Send / Receive checks the server for new mail.";
        // The timer starts here only for direct calls; deferred callers start it themselves.
        if (IsLoaded && !deferNetwork) _autoTimer.Start();
    }

    /// <summary>
    /// The task is stored so InitializeSavedAccountAsync can await the latest refresh.
    /// </summary>
    private void RefreshFolders() { _folderRefreshTask = RefreshFoldersAsync(); }
}
