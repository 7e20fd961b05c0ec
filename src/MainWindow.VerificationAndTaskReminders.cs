/*
 * Adds to the main window a synchronization check, in-app task reminders, custom caption buttons,
 * layout helpers and a startup timing log. VerifyFromActivityAsync refuses to start while other
 * account work is active and marks account management as open. It then stops native push and runs
 * SyncVerification on a worker thread, streaming results into a non-modal grid through Progress
 * callbacks; its finally block clears the flags and restarts push. CheckTaskReminders lets at most
 * one reminder popup exist at a time, tracked in _taskReminderWindow, which ShowTaskReminder sets
 * and the popup's Closed handler clears.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using DesktopMail.Core;

namespace DesktopMail;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs the check in its own owned window and reports progress through the status callback; a
    /// caller may pass a verifier, otherwise a new SyncVerification is created.
    /// </summary>
    private async Task VerifyFromActivityAsync(AccountSettings selected, Window owner, Action<string> status, SyncVerification? verifier = null)
    {
        // A non-null _verificationCts means a run is active, so it serves as the single-run guard;
        // finally resets it.
        if (_verificationCts != null) { status("Verification is already running."); return; }
        // Any download, row deletion, body fetch or busy calendar, people or server-tasks view
        // blocks the check, so it never runs alongside other account work.
        if (_workingCts != null || _accountManagementOpen || _rowDeletePending || _bodyFetchCount > 0 || CalendarView.IsBusy || PeopleView.IsBusy || ServerTasksView.IsBusy)
        { status("Pause the download and wait for it to stop, then verify. Nothing is lost."); return; }

        // Both flags are set before the first await, so a second call made during the run returns
        // at the guards above.
        _accountManagementOpen = true;
        _verificationCts = new CancellationTokenSource();
        // Handlers and finally use this local rather than the field, because finally sets the
        // field to null.
        var cancel = _verificationCts;
        var rows = new ObservableCollection<VerificationResult>();
        var window = new Window
        {
            Title = "Triosync — Verify synchronization",
            Owner = owner,
            Width = 980,
            Height = 550,
            MinWidth = 680,
            MinHeight = 420,
            FontFamily = FontFamily,
            FontSize = 13,
            Background = Brushes.White,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var root = new DockPanel { Margin = new Thickness(16), Background = Brushes.White };
        window.Content = root;
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock { Text = selected.EmailAddress, FontSize = 17, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock { Text = "Read-only verification. Compares server metadata and local file presence; does not download, delete, repair or reset sync progress. Mailbox changes during this check can produce temporary differences. Message bodies and attachments are not integrity-tested.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) });
        var detail = new TextBlock { Text = "Preparing verification…", TextWrapping = TextWrapping.Wrap };
        header.Children.Add(detail);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        var stop = new Button { Content = "Cancel verification", Margin = new Thickness(3), Padding = new Thickness(10, 5, 10, 5) };
        stop.Click += (_, _) => cancel.Cancel();
        buttons.Children.Add(stop);
        var close = new Button { Content = "Close", Margin = new Thickness(3), Padding = new Thickness(10, 5, 10, 5) };
        close.Click += (_, _) => window.Close();
        buttons.Children.Add(close);

        var grid = new DataGrid { ItemsSource = rows, AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, EnableRowVirtualization = true, HeadersVisibility = DataGridHeadersVisibility.Column };
        root.Children.Add(grid);
        // Each tuple gives the header, the VerificationResult property to bind and a fixed width;
        // the Result column binds Detail, and the tooltip repeats the full text of wrapped cells.
        foreach (var (columnHeader, binding, width) in new[] { ("Folder", "Folder", 180), ("Server", "Server", 70), ("Local", "Local", 70), ("Result", "Detail", 560) })
        {
            var cell = new Style(typeof(TextBlock));
            cell.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            cell.Setters.Add(new Setter(ToolTipProperty, new Binding(binding)));
            cell.Setters.Add(new Setter(MarginProperty, new Thickness(4)));
            grid.Columns.Add(new DataGridTextColumn { Header = columnHeader, Binding = new Binding(binding), Width = width, ElementStyle = cell });
        }

        var priorState = WindowState;
        bool closed = false, finished = false;
        // Closing the window mid-run cancels the check; after the run finishes, closed only stops
        // later code from writing to the detail text.
        window.Closed += (_, _) => { closed = true; if (!finished) cancel.Cancel(); };
        // These Progress objects are created on the UI thread, so Report calls from the worker
        // thread post rows.Add and detail updates back to that thread.
        var updates = new Progress<VerificationResult>(result => rows.Add(result));
        var text = new Progress<string>(value => detail.Text = value);
        window.Show();
        status("Verification started. Close its window to cancel.");
        // The finally block runs after success, cancellation or error: it disables Stop, clears
        // both flags, restarts push unless the app is closing or sync or push is paused, then
        // disposes the token source.
        try
        {
            StopNativePush();
            // Polls every 50 ms for up to 30 seconds for push to stop; passing the token lets
            // Cancel end the wait with OperationCanceledException.
            var wait = Stopwatch.StartNew();
            while (_pushTask is { IsCompleted: false } && wait.Elapsed < TimeSpan.FromSeconds(30)) await Task.Delay(50, cancel.Token);
            // This IOException reaches the general catch, so the window shows the run as
            // incomplete.
            if (_pushTask is { IsCompleted: false }) throw new IOException("Push connection is still stopping; try verification again shortly.");
            // Looks the account up again in settings by mailbox identity instead of trusting
            // selected, so an account removed meanwhile fails here.
            var saved = _settings.Accounts().FirstOrDefault(a => AccountIdentity.SameMailbox(a, selected)) ?? throw new InvalidOperationException("Account was removed.");
            // The casts are needed because Progress<T> implements Report explicitly through
            // IProgress<T>.
            await Task.Run(() => (verifier ?? new SyncVerification()).RunAsync(saved, new MessageStorage(saved),
                ((IProgress<VerificationResult>)updates).Report, ((IProgress<string>)text).Report, cancel.Token), cancel.Token);
            // Yielding at Background priority lets queued progress posts run first, so rows.Count
            // below includes the last results.
            await Dispatcher.Yield(DispatcherPriority.Background);
            // With 12 results where one Status does not start with "No differences", the text
            // reads "Verification finished: 12 results." followed by the review hint; with zero
            // rows the folder-selection hint is shown instead.
            if (!closed) detail.Text = rows.Count == 0 ? "No folders verified. Check this account's folder selections."
                : $"Verification finished: {rows.Count} results. " + (rows.Any(r => !r.Status.StartsWith("No differences", StringComparison.Ordinal)) ? "Review the differences or unverified items below. Use Send / Receive to synchronize." : "No differences found in checked metadata and local file presence.");
            status("Verification finished. See the results window; nothing was changed.");
        }
        catch (OperationCanceledException) { if (!closed) detail.Text = "Verification cancelled. Results below are partial; unchecked folders are not verified."; status("Verification cancelled; nothing was changed."); }
        catch (Exception ex) { if (!closed) detail.Text = "Verification incomplete: " + ex.Message; status("Verification incomplete: " + ex.Message); }
        finally { finished = true; stop.IsEnabled = false; _verificationCts = null; _accountManagementOpen = false; if (!_closing && !_initialSyncPaused && !_pushPaused) EnsureNativePush(); cancel.Dispose(); }
    }

    // In-app reminder. Never stack a second reminder behind one already showing,
    // and never pop over a task form the user has open.
    private void CheckTaskReminders(IReadOnlyList<OrganizerItem> due)
    {
        // Shows nothing when no item is due, the app is closing, the main window is hidden or
        // disabled, a reminder is already open, or a TaskForm owned by this window is visible.
        if (due.Count == 0 || _closing || !IsVisible || !IsEnabled || _taskReminderWindow != null
            || OwnedWindows.OfType<Window>().Any(w => w.IsVisible && w is TaskForm)) return;
        // Only the first due item gets a popup; the total count feeds the "more reminders" line.
        ShowTaskReminder(due[0], due.Count);
    }

    // The first due task gets its own popup. Additional due tasks are summarised
    // in the popup rather than stacked as extra windows the user has to dismiss
    // one at a time.
    internal Window ShowTaskReminder(OrganizerItem item, int count)
    {
        var view = TasksView;
        var window = new Window
        {
            Title = "Task reminder",
            Owner = this,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FontSize = 13,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false
        };
        var panel = new StackPanel { Margin = new Thickness(20), MinWidth = 400, MaxWidth = 520 };
        window.Content = panel;
        panel.Children.Add(new TextBlock
        {
            Name = "TaskReminderTitle",
            Text = item.Title,
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            TextWrapping = TextWrapping.Wrap
        });
        // Precondition: item.Reminder must have a value, since Value is read without a check.
        var when = $"Reminder {item.Reminder!.Value.ToString("ddd dd MMM, HH:mm")}"
            + (item.Due == null ? "" : " · due " + item.Due.Value.ToString("ddd dd MMM"));
        panel.Children.Add(new TextBlock { Name = "TaskReminderWhen", Text = when, Margin = new Thickness(0, 8, 0, 0), Foreground = Brushes.DimGray });
        // Items with a ServerFile are labelled with the server view's label, falling back to
        // generic text.
        panel.Children.Add(new TextBlock { Text = item.ServerFile != null ? "Task on " + (view.Server?.Label ?? "the server") : "Task on this computer", Margin = new Thickness(0, 4, 0, 0), Foreground = Brushes.DimGray });
        // A count of 2 gives "1 more reminder after this one"; a count of 4 gives "3 more
        // reminders after this one".
        if (count > 1) panel.Children.Add(new TextBlock { Text = $"{count - 1} more reminder{(count == 2 ? "" : "s")} after this one", Margin = new Thickness(0, 4, 0, 0), Foreground = Brushes.DimGray });

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
        panel.Children.Add(actions);
        // Tells the Closing handler whether a button closed the popup.
        bool answered = false;
        void Choose(string label, Action act)
        {
            var button = new Button { Content = label, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(14, 6, 14, 6), MinWidth = 110 };
            // answered is set before Close so the Closing handler does not add a second snooze,
            // and the popup is gone before the chosen action runs.
            button.Click += (_, _) => { answered = true; window.Close(); act(); };
            actions.Children.Add(button);
        }
        Choose("Open task", () => view.OpenTask(item));
        Choose("Snooze 15 min", () => view.SnoozeReminder(item, TimeSpan.FromMinutes(15)));
        Choose("Snooze 1 hour", () => view.SnoozeReminder(item, TimeSpan.FromHours(1)));
        Choose("Dismiss", () => view.DismissReminder(item));

        // Closing without choosing snoozes rather than acknowledging, so a task is
        // never silently lost. _closing covers app shutdown (Alt+F4 off the owning
        // window closes this popup too and would otherwise snooze on the way out).
        window.Closing += (_, _) =>
        {
            if (answered || _closing) return;
            // The snooze is recorded and the close goes ahead.
            view.SnoozeReminder(item, TimeSpan.FromMinutes(15));
        };
        // Clearing the field is what lets CheckTaskReminders show the next reminder.
        window.Closed += (_, _) => _taskReminderWindow = null;
        _taskReminderWindow = window;
        window.Show();
        // Flashes the taskbar only when the main window is not the active one.
        if (!IsActive) FlashTaskbar();
        return window;
    }

    private void CaptionMinimize_Click(object sender, RoutedEventArgs e) => SystemCommands.MinimizeWindow(this);

    private void CaptionMaximize_Click(object sender, RoutedEventArgs e)
    {
        // Acts as a toggle: a maximized window is restored, any other state is maximized.
        if (WindowState == WindowState.Maximized)
        {
            SystemCommands.RestoreWindow(this);
            return;
        }
        SystemCommands.MaximizeWindow(this);
    }

    private void CaptionClose_Click(object sender, RoutedEventArgs e) => SystemCommands.CloseWindow(this);

    internal void ApplyMaximizedInset()
    {
        if (Content is not FrameworkElement root) return;

        // The resize-border thickness includes automatic shadow room, not only the visible frame.
        var resizeBorder = SystemParameters.WindowResizeBorderThickness;
        // Adds the inset only while maximized and resets it to zero in any other state, so calling
        // this after every state change keeps the margin correct.
        root.Margin = WindowState == WindowState.Maximized
            ? new Thickness(resizeBorder.Left, resizeBorder.Top, resizeBorder.Right, resizeBorder.Bottom)
            : new Thickness(0);
    }

    // Fires on any layout pass, but writes only when the value actually changes,
    // so it settles after a couple of passes instead of every frame.
    private void ModuleNavigation_LayoutUpdated(object? sender, EventArgs e)
    {
        // Returns while either named element is null.
        if (NavigationLabels == null || ModuleTabs == null) return;
        var tabsWidth = ModuleTabs.Items.OfType<TabItem>().Sum(t => t.ActualWidth);
        // Places the labels 8 pixels past the combined tab width; with tabs 312 wide the margin
        // becomes 320, and a current margin of 320.3 stays untouched because of the 0.5 tolerance.
        if (tabsWidth > 0 && Math.Abs(NavigationLabels.Margin.Left - tabsWidth - 8) > 0.5)
            NavigationLabels.Margin = new Thickness(tabsWidth + 8, 0, 0, 0);
    }

    private static void RecordStartupTiming(string phase, long milliseconds)
    {
        // Best-effort logging: any exception is swallowed, so timing records never interrupt
        // startup.
        try
        {
            var directory = Paths.DiagnosticsDirectory;
            Directory.CreateDirectory(directory);
            var log = Path.Combine(directory, "startup-timing.log");
            // Past 64 KiB the log is moved to ".previous", overwriting any older copy, so at most
            // two files remain.
            if (File.Exists(log) && new FileInfo(log).Length > 64 * 1024) File.Move(log, log + ".previous", true);
            // Each line holds a round-trip UTC timestamp, the phase name and the elapsed
            // milliseconds.
            File.AppendAllText(log, $"{DateTimeOffset.UtcNow:O} {phase} {milliseconds}ms{Environment.NewLine}");
        }
        catch { }
    }

    private void Microsoft365SetupGuide_Click(object sender, RoutedEventArgs e) => Microsoft365SetupGuide.Show(this);
}
