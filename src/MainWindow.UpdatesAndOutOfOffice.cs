/*
 * Runs update reminders, manual update checks and installs, the out-of-office banner for EWS
 * accounts, bug reports, calendar reminder popups and the timing of reading used by cleanup
 * suggestions. Whether update reminders are on is stored only as the absence of a marker file. The
 * scheduled check and the Help menu check both lead to InstallUpdateAsync, which _updateRunning
 * keeps to one run at a time. The out-of-office banner is tagged with its account, so results that
 * arrive after an account switch are dropped. Cleanup tracking shares one stopwatch with
 * _cleanupReading and _cleanupStorage: BeginCleanupRead fills them and FinishCleanupRead records
 * and clears them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DesktopMail.Core;
using MailKit;
using MailKit.Net.Pop3;
using MailKit.Search;
using MimeKit;
using Microsoft.Win32;
using Ical.Net;
using Ical.Net.DataTypes;

namespace DesktopMail;

public partial class MainWindow : Window
{
    /// <summary>
    /// The marker sits in the update download folder. Its presence alone means reminders are off.
    /// </summary>
    internal static string NoRemindersFile => Path.Combine(AppUpdate.DownloadFolder, "no-update-reminders.txt");
    /// <summary>
    /// Read from the disk on every get. The setter can throw IO or access errors, which its callers
    /// catch and report.
    /// </summary>
    internal static bool UpdateRemindersOn
    {
        get => !File.Exists(NoRemindersFile);
        set
        {
            if (value)
            {
                // The existence check makes turning reminders on when they are already on do
                // nothing.
                if (File.Exists(NoRemindersFile)) File.Delete(NoRemindersFile);
            }
            else
            {
                // The folder must exist before the write. Only the file's existence is ever read
                // back, so its text is just a note.
                Directory.CreateDirectory(AppUpdate.DownloadFolder);
                File.WriteAllText(NoRemindersFile,
                    "Update reminders turned off " + DateTime.Now.ToString("O") +
                    ". Help > Version and updates… still updates.");
            }
        }
    }

    void ScheduleUpdateCheck()
    {
        // The menu check mark is synced to the stored state even when no check follows.
        UpdateRemindersMenu.IsChecked = UpdateRemindersOn;
        if (InstalledForUpdateCheck() is null || !UpdateRemindersOn) return;
        // InvokeAsync queues the delayed check on the UI dispatcher, so the caller returns at once
        // and the code after each await runs on the UI thread, where OfferUpdateAsync touches
        // controls.
        Dispatcher.InvokeAsync(async () =>
        {
            await Task.Delay(UpdateCheckDelay);
            UpdateInfo? info;
            try
            {
                Directory.CreateDirectory(AppUpdate.DownloadFolder);
                // The attempt time is written before the request, so it is recorded even when the
                // check fails.
                File.WriteAllText(LastCheckFile, DateTime.UtcNow.ToString("O"));
                using var http = UpdateHttp();
                info = await AppUpdate.CheckAsync(http, AppIdentity.BuildNumber, _bodyLifetime.Token);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                or IOException or UnauthorizedAccessException or InvalidDataException
                or JsonException or KeyNotFoundException or InvalidOperationException) { return; }
            // A null result means no newer version, as VersionUpdates_Click also treats it. A
            // failure in this background check ends silently.
            if (info != null) await OfferUpdateAsync(info);
        });
    }

    async Task OfferUpdateAsync(UpdateInfo info)
    {
        // Polls every 5 seconds while any other owned window is visible, except compose windows
        // and _activityWindow. Setting UpdatePromptOverride skips the wait.
        while (!_closing && UpdatePromptOverride is null
            && OwnedWindows.Cast<Window>().Any(w => w is not ComposeWindow && w != _activityWindow && w.IsVisible))
            await Task.Delay(5000);
        // Checked again after the wait, because the window may have started closing or reminders
        // may have been turned off meanwhile.
        if (_closing || !UpdateRemindersOn) return;
        // UpdatePromptOverride, when set, picks the choice in place of showing UpdatePrompt.
        var choice = (UpdatePromptOverride ?? ((UpdateInfo u) => new UpdatePrompt(u) { Owner = this }.Ask()))(info);
        // confirm is false because the prompt has already asked.
        if (choice == UpdateChoice.InstallNow)
            await InstallUpdateAsync(info, confirm: false);
        else if (choice == UpdateChoice.DontRemind)
        {
            // If writing the marker fails, the menu and reminders stay as they were.
            try
            {
                UpdateRemindersOn = false;
                UpdateRemindersMenu.IsChecked = false;
                StatusText.Text = "Update reminders are off. Use Help > Version and updates… to update, " +
                    "or Options > Remind me about updates to turn them on again.";
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                StatusText.Text = "Could not save the choice: " + e.Message;
            }
        }
    }

    void UpdateReminders_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Takes the menu's new check state and stores it as the marker file.
            UpdateRemindersOn = UpdateRemindersMenu.IsChecked;
            StatusText.Text = UpdateRemindersOn
                ? "Quatevik tells you when a new version is available."
                : "Update reminders are off. Use Help > Version and updates… to update.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // When saving fails, the check mark is put back to match the file.
            UpdateRemindersMenu.IsChecked = UpdateRemindersOn;
            StatusText.Text = "Could not save the choice: " + ex.Message;
        }
    }

    /// <summary>
    /// Works whatever the reminder setting is. Unlike the scheduled check, it writes no
    /// LastCheckFile and reports failures in a message box.
    /// </summary>
    async void VersionUpdates_Click(object sender, RoutedEventArgs e)
    {
        // Returns silently while an install is already running.
        if (_updateRunning) return;
        string installed = "Installed version: " + AppIdentity.VersionLabel;
        StatusText.Text = "Checking quatevik.com for a newer Quatevik…";
        UpdateInfo? info;
        try
        {
            using var http = UpdateHttp();
            info = await AppUpdate.CheckAsync(http, AppIdentity.BuildNumber, _bodyLifetime.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or InvalidDataException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            StatusText.Text = "";
            MessageBox.Show(this, installed + "\n\nThe update check did not reach quatevik.com: " + ex.Message +
                "\n\nCheck the internet connection and try again.",
                "Quatevik — Version and updates", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        StatusText.Text = "";
        if (info is null)
        {
            MessageBox.Show(this, installed + "\n\nThis is the newest version.",
                "Quatevik — Version and updates", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // confirm defaults to true here, so the user sees the notes and the download size first.
        await InstallUpdateAsync(info);
    }

    async Task InstallUpdateAsync(UpdateInfo info, bool confirm = true)
    {
        if (_updateRunning) return;
        // Each note becomes a bullet line. An empty list adds no section.
        string notes = info.Notes.Count == 0 ? "" : "\n\nWhat's new:\n• " + string.Join("\n• ", info.Notes);
        // Bytes / 1048576 gives megabytes, with at least 1 shown: 300,000 bytes shows "1", and
        // 5,767,168 bytes shows "5.5".
        if (confirm && MessageBox.Show(this,
            $"Quatevik {info.Version} is available. You have {AppIdentity.VersionLabel}.{notes}\n\n" +
            $"Install it now? The download is {Math.Max(1, info.Bytes / 1048576.0):0.#} MB. Quatevik closes, " +
            "updates and opens again in about a minute. Your mail, accounts, settings and download progress are kept.",
            "Quatevik — Update", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // A null result comes with a reason in why, which is then shown while offering the full
        // installer.
        string? folder = AppUpdate.InstalledDirectory(out string? why);
        if (folder is null) { FullInstallerNeeded(why!); return; }
        // Set only after the early returns, so they need no reset. The finally clears it on every
        // later exit, including the mismatch return.
        _updateRunning = true;
        try
        {
            StatusText.Text = "Checking the installed program files…";
            // Reading the installed files runs on the thread pool. Any mismatch stops the update
            // before anything is downloaded.
            var mismatches = await Task.Run(() => AppUpdate.Mismatches(info, folder));
            if (mismatches.Count > 0)
            {
                FullInstallerNeeded($"{mismatches.Count} installed program file(s) differ from what this update " +
                    $"builds on (for example {mismatches[0]}).");
                return;
            }
            // Progress<T> created on the UI thread posts each report back to it. A fraction of
            // 0.42 shows as "42%" under en-US formatting.
            var progress = new Progress<double>(p => StatusText.Text = $"Downloading the Quatevik update… {p:P0}");
            string archive;
            using (var http = UpdateHttp())
                archive = await AppUpdate.DownloadAsync(http, info, AppUpdate.DownloadFolder, progress, CancellationToken.None);
            StatusText.Text = "Installing the update: Quatevik closes and opens again…";
            // A null from Launch is turned into an exception, so the shared catch below shows the
            // failure.
            if (AppUpdate.Launch(archive) is null)
                throw new InvalidOperationException("Windows did not start the update.");
            // Closes the window after the updater starts, as the confirmation text tells the user.
            Close();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException
            or System.ComponentModel.Win32Exception)
        {
            StatusText.Text = "";
            MessageBox.Show(this, "The update was not installed: " + ex.Message +
                "\n\nQuatevik is unchanged. Try again later, or download the full installer from quatevik.com.",
                "Quatevik — Update", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { _updateRunning = false; }
    }

    /// <summary>
    /// On Yes, opens the site through the shell. A Win32Exception, such as when no handler is
    /// registered, is ignored.
    /// </summary>
    void FullInstallerNeeded(string reason)
    {
        if (MessageBox.Show(this, reason + "\n\nDownload the full installer from quatevik.com instead? " +
            "Your mail, accounts and settings are kept.",
            "Quatevik — Update", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
        {
            try { Process.Start(new ProcessStartInfo("https://quatevik.com/") { UseShellExecute = true }); }
            catch (System.ComponentModel.Win32Exception) { }
        }
    }

    void AutomaticReplies_Click(object sender, RoutedEventArgs e) => ShowAutomaticReplies();

    /// <summary>
    /// Only EWS accounts get the dialog. Other accounts get webmail steps when KerioMenu is
    /// visible, or a general note otherwise.
    /// </summary>
    internal void ShowAutomaticReplies()
    {
        if (_account == null) { StatusText.Text = "Add an account first."; return; }
        var account = _account;
        if (!account.IsEws)
        {
            if (KerioMenu.Visibility == Visibility.Visible)
                ShowKerioWebSettings("Automatic Replies (Out of Office)", "In Kerio webmail, click your name → Out of Office. Set the " +
                    "message and optional date range, then Save.");
            else
                MessageBox.Show(this, "For this account, automatic replies are set in your mail provider's " +
                    "webmail. Quatevik can set them for Kerio Connect and Exchange accounts that use EWS.",
                    "Automatic Replies");
            return;
        }
        var dialog = new AutomaticRepliesWindow(account) { Owner = this };
        dialog.ShowDialog();
        // The banner is refreshed only when the dialog's Saved holds a value.
        if (dialog.Saved is { } saved) ShowOofBanner(account, saved);
    }

    void ShowOofBanner(AccountSettings account, OutOfOfficeSettings settings)
    {
        // Results for an account that is no longer selected are dropped, since a fetch can finish
        // after the account changes.
        if (_account?.StorageIdentity != account.StorageIdentity) return;
        // Shown while enabled and either unscheduled or not yet ended. A schedule that starts
        // tomorrow is shown with the "will be sent from" text, and one that ended yesterday is
        // hidden.
        bool current = settings.Enabled && (!settings.Scheduled || DateTime.Now < settings.EndLocal);
        OofBanner.Visibility = current ? Visibility.Visible : Visibility.Collapsed;
        OofBannerDetail.Text = settings.Scheduled && DateTime.Now < settings.StartLocal
            ? $"Automatic replies will be sent from {settings.StartLocal:ddd d MMM, HH:mm} to {settings.EndLocal:ddd d MMM, HH:mm}."
            : settings.Scheduled
                ? $"Automatic replies are being sent for this account until {settings.EndLocal:ddd d MMM, HH:mm}."
                : "Automatic replies are being sent for this account.";
        // The Tag lets CheckOutOfOfficeBannerAsync hide a banner that belongs to a different
        // account.
        OofBanner.Tag = account.StorageIdentity;
    }

    internal async Task CheckOutOfOfficeBannerAsync()
    {
        // Hides another account's banner before any early return below.
        if (OofBanner.Tag is string owner && owner != _account?.StorageIdentity)
            OofBanner.Visibility = Visibility.Collapsed;
        if (_oofCheckRunning || _closing || _account is not { IsEws: true } account) return;
        // The account is added to _oofChecked before the fetch, so it is fetched at most once,
        // whether or not the fetch succeeds.
        if (DateTimeOffset.UtcNow < _oofCheckAfter || !_oofChecked.Add(account.StorageIdentity)) return;
        _oofCheckRunning = true;
        try
        {
            // A 60-second limit. A timeout surfaces as OperationCanceledException and is ignored
            // like the other listed errors.
            using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var settings = await Task.Run(() => EwsOutOfOffice.GetAsync(account, stop.Token));
            // _closing is checked again because the window may have begun closing during the
            // await.
            if (!_closing) ShowOofBanner(account, settings);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or HttpRequestException or
            InvalidDataException or System.Xml.XmlException or ArgumentException) { }
        finally { _oofCheckRunning = false; }
    }

    /// <summary>
    /// Reads the current settings and writes them back with only Enabled changed, so the message
    /// and schedule are kept. Both calls share one 90-second limit.
    /// </summary>
    async void OofTurnOff_Click(object sender, RoutedEventArgs e)
    {
        if (_account is not { IsEws: true } account) return;
        // The button stays disabled for the whole call so it can't be pressed twice, and the
        // finally turns it back on.
        OofTurnOff.IsEnabled = false;
        StatusText.Text = "Turning off automatic replies…";
        try
        {
            using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(90));
            var current = await Task.Run(() => EwsOutOfOffice.GetAsync(account, stop.Token));
            var off = current with { Enabled = false };
            await Task.Run(() => EwsOutOfOffice.SetAsync(account, off, stop.Token));
            ShowOofBanner(account, off);
            StatusText.Text = "Automatic replies are off.";
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or HttpRequestException or
            InvalidDataException or System.Xml.XmlException or ArgumentException)
        {
            StatusText.Text = "Automatic replies could not be turned off: " + AutomaticRepliesWindow.Explain(ex);
        }
        finally { OofTurnOff.IsEnabled = true; }
    }

    /// <summary>
    /// Stands in for ShowDialog when set. Only a result of true goes on to create the report.
    /// </summary>
    internal Func<BugReportWindow, bool?>? ShowBugReportDialog { get; set; }

    void ReportBug_Click(object sender, RoutedEventArgs e) => ReportBug();

    internal ComposeWindow? ReportBug()
    {
        string? picture = null;
        // If the capture fails, picture stays null and the report goes on without it.
        try { picture = CaptureWindowPicture(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { }
        var report = new BugReportWindow(
            BugReport.TechnicalDetails(_settings.Accounts(), Title), picture, _account != null) { Owner = this };
        // Cancelling returns null and creates no report, but an already captured picture file
        // stays in BugReport.Folder.
        if ((ShowBugReportDialog ?? (w => w.ShowDialog()))(report) != true) return null;
        string body = BugReport.Body(report.Problem, report.Steps, report.IncludeDetails ? report.Details : null);
        // Attached only when the user ticked it and a capture exists.
        string[] attachments = report.IncludePicture && picture != null ? [picture] : [];
        // With no account or storage, the report is saved as a text file with address and subject
        // header lines, and no picture is attached.
        if (_account == null || _storage == null)
        {
            Directory.CreateDirectory(BugReport.Folder);
            File.WriteAllText(Path.Combine(BugReport.Folder,
                "quatevik-bug-report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt"),
                "To: support@quatevik.com" + Environment.NewLine + "Subject: " + BugReport.Subject(report.Problem) +
                    Environment.NewLine + Environment.NewLine + body);
            StatusText.Text = "Bug report saved in " + BugReport.Folder +
                ". Email it to support@quatevik.com.";
            return null;
        }
        // The draft gets a new id and the body as Base64 RTF. The returned compose window lets
        // callers reach the opened tab.
        var draft = new SavedDraft(Guid.NewGuid(), "support@quatevik.com", "", BugReport.Subject(report.Problem),
            PlainRtf(body), attachments, null, DateTimeOffset.Now, "Draft", "", false, null, null, null, "Normal", false);
        var compose = new ComposeWindow(_account, _storage, null, draft, null, _settings.VisibleAccounts());
        OpenComposeTab(compose, _account, _storage);
        StatusText.Text = "Your bug report is ready in a tab. Check it, then press Send.";
        return compose;
    }

    /// <summary>
    /// CRLF is turned into LF first so no stray carriage returns stay in the lines. Each line
    /// becomes its own zero-margin paragraph, so no space is added between lines. The RTF bytes are
    /// returned as Base64.
    /// </summary>
    static string PlainRtf(string text)
    {
        var document = new FlowDocument();
        foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
            document.Blocks.Add(new Paragraph(new Run(line)) { Margin = new Thickness() });
        using var stream = new MemoryStream();
        new TextRange(document.ContentStart, document.ContentEnd).Save(stream, DataFormats.Rtf);
        return Convert.ToBase64String(stream.ToArray());
    }

    /// <summary>The window as it looks now, saved where the bug-report email is
    /// written — never a full-screen capture.</summary>
    string? CaptureWindowPicture()
    {
        // Returns null when the content is under 10 units wide or high, for example when nothing
        // is laid out.
        if (Content is not FrameworkElement frame || frame.ActualWidth < 10 || frame.ActualHeight < 10)
            return null;
        var dpi = VisualTreeHelper.GetDpi(frame);
        // Pixel size is the layout size times the DPI scale: 1000×700 at 150% gives a 1500×1050
        // bitmap at 144 DPI.
        var image = new RenderTargetBitmap(
            (int)(frame.ActualWidth * dpi.DpiScaleX), (int)(frame.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        image.Render(frame);
        Directory.CreateDirectory(BugReport.Folder);
        string path = Path.Combine(BugReport.Folder,
            "quatevik-window-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png");
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        // The using block closes the file before the path is returned, so it can be attached.
        using (var stream = File.Create(path)) encoder.Save(stream);
        return path;
    }

    internal Window? CalendarReminderWindow => _calendarReminderWindow;

    /// <summary>
    /// Shows at most one reminder popup at a time. The flags stop overlapping runs, and the catch
    /// reports every error because this method is async void.
    /// </summary>
    async void CheckCalendarReminders()
    {
        var storage = _storage;
        if (storage == null || _closing || !IsVisible || _calendarReminderChecking || _calendarReminderWindow != null)
            return;
        _calendarReminderChecking = true;
        try
        {
            // Finding due reminders runs off the UI thread, with the storage captured first.
            var due = await Task.Run(() => CalendarReminderData.Due(storage, DateTime.Now));
            // If the account's storage changed during the await, the result is dropped.
            if (_closing || !ReferenceEquals(storage, _storage)) return;
            string path = Path.Combine(storage.Root, "Calendar", "reminder-state.json");
            // Maps each reminder key to the time it may show again. A missing file, or one that
            // deserializes to null, gives an empty map.
            var states = File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, DateTime>>(File.ReadAllText(path)) ?? []
                : [];
            // Takes the first due reminder with no entry, or whose time has come. One snoozed
            // until 10:15 is skipped by a check at 10:10.
            var reminder = due.FirstOrDefault(r => !states.TryGetValue(r.Key, out var next) || next <= DateTime.Now);
            if (reminder == null) return;
            bool internallySaved = false;
            // The callback writes a temporary file, then moves it over the old one, so a partial
            // write never replaces the stored state. internallySaved tells the popup whether that
            // save happened.
            var popup = CalendarReminderPopup.Build(reminder, this, next =>
            {
                states[reminder.Key] = next;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(states));
                File.Move(path + ".tmp", path, true);
                internallySaved = true;
            }, () => internallySaved, () => CalendarView.OpenReminderEvent(reminder.File, reminder.Start));
            // Clearing the field lets a later check show the next reminder.
            popup.Closed += (_, _) => _calendarReminderWindow = null;
            _calendarReminderWindow = popup;
            popup.Show();
        }
        catch (Exception ex)
        {
            // Any error is shown in ReminderStatus unless the window is closing.
            if (!_closing) ReminderStatus.Text = "Calendar reminder check: " + ex.Message;
        }
        finally { _calendarReminderChecking = false; }
    }

    // Cleanup ranks from what the owner does in the mail he is actually reading.
    // Everything runs on the UI thread and writes nothing until he finishes
    // reading — so time a message waited unread in the list, the tab being on
    // another account or module, another window, or the pane not being there
    // is never counted as reading it.
    void ConfigureCleanupTracking()
    {
        // A mouse press counts only when it lands on a list item, and a key counts only when it is
        // a navigation key.
        MessageGrid.PreviewMouseDown += (_, e) =>
            NoteCleanupSelection(ItemsControl.ContainerFromElement(MessageGrid, e.OriginalSource as DependencyObject)
                is System.Windows.Controls.ListBoxItem);
        MessageGrid.PreviewKeyDown += (_, e) => NoteCleanupSelection(e.Key is Key.Up or Key.Down or Key.PageUp
            or Key.PageDown or Key.Home or Key.End);
        // The clock pauses while the window is inactive. It resumes only while a message is being
        // read, the pane is visible and the Mail tab is selected.
        Deactivated += (_, _) => _cleanupClock.Stop();
        Activated += (_, _) =>
        {
            if (_cleanupReading != null && ReadingPane.IsVisible && ModuleTabs.SelectedIndex == 0)
                _cleanupClock.Start();
        };
        // Hiding the pane ends the read, recorded as not moving on to the next message.
        ReadingPane.IsVisibleChanged += (_, _) => { if (!ReadingPane.IsVisible) FinishCleanupRead(false); };
        Closed += (_, _) => FinishCleanupRead(false);
    }

    void BeginCleanupRead(MailRow? row)
    {
        // Only the Mail tab's reading pane counts, and only the window the
        // owner is in. Another tab or window restarting the window's clock
        // would attribute every minute they spend there to the message open
        // here.
        if (_storage == null || !IsActive || !ReadingPane.IsVisible || ModuleTabs.SelectedIndex != 0) return;
        // Enabled is read on each call. Errors are swallowed so tracking never gets in the way of
        // reading.
        try
        {
            if (!new CleanupReviewStore(_storage).Enabled) return;
            _cleanupReading = row;
            _cleanupStorage = _storage;
            // Restart sets the clock to zero before timing this message.
            _cleanupClock.Restart();
        }
        catch { }
    }

    /// <summary>
    /// Elapsed counts only the time the clock ran, leaving out pauses while the window was
    /// inactive. The finally clears the row and resets the clock even when recording fails, so a
    /// read is never recorded twice.
    /// </summary>
    void FinishCleanupRead(bool movedToNext)
    {
        _cleanupClock.Stop();
        try
        {
            if (_cleanupReading != null && _cleanupStorage != null)
                new CleanupReviewStore(_cleanupStorage).RecordView(
                    _cleanupReading.FilePath, _cleanupClock.Elapsed.TotalSeconds, movedToNext);
        }
        catch { }
        finally
        {
            _cleanupReading = null; _cleanupStorage = null;
            _cleanupClock.Reset();
        }
    }

    /// <summary>
    /// Needs both storage and an index. Any failure in the review is shown with a note that the
    /// mail was not changed.
    /// </summary>
    void CleanupReview_Click(object sender, RoutedEventArgs e)
    {
        if (_storage == null || _index == null)
        {
            StatusText.Text = "Configure an account before reviewing cleanup suggestions."; return;
        }
        try { ShowCleanupReview(); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Cleanup review is unavailable. Your mail has not been changed.\n\n" + ex.Message,
                "Smart cleanup");
        }
    }
}
