/*
 * Edits and displays calendar items. SetReminder and EditRecurrence choose a write path for each
 * item. Microsoft 365 accounts write through Graph, items with a native record go through
 * EwsCalendarService, and all others have their local iCalendar text rewritten and saved with
 * service.SaveAsync. Every write goes through RunCalendarActionAsync, which owns the cancellation
 * source and the busy state, runs the work off the UI thread, can resync, and then reloads. The
 * rest builds the calendar ribbon and two linked month navigators, switches chrome per mode, and
 * enables commands from readiness and the active entry. The month handlers share the syncingNav
 * flag so that one handler's change does not start the other handler again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DesktopMail.Core;
using WpfButton = System.Windows.Controls.Button;
using DateCalendar = System.Windows.Controls.Calendar;
using WpfBorder = System.Windows.Controls.Border;
using WpfOrientation = System.Windows.Controls.Orientation;

namespace DesktopMail;

public partial class GroupwareView
{
    /// <summary>
    /// A null minutes value removes the reminder. The method returns at once, with no message, when
    /// there is no account or storage or when another operation is running.
    /// </summary>
    internal async void SetReminder(CalendarEntry entry, int? minutes)
    {
        if (account == null || storage == null || IsBusy) return;
        // If the matching choice has no Label, the text falls back to the plain count, so 45
        // becomes "45 minutes". For a removal the label is computed but not used in the notice.
        var label = ReminderChoices.FirstOrDefault(c => c.Minutes == minutes).Label ?? $"{minutes} minutes";
        var notice = minutes == null
            ? $"Reminder removed from \"{entry.Row.Title}\"."
            : $"Reminder for \"{entry.Row.Title}\" set to {label} before start.";
        var native = NativeOf(entry);
        // Captures the account and storage now, so the background work uses the values from when
        // the user clicked even if the fields change while it runs.
        var current = account; var local = storage;
        if (account.IsMicrosoft365)
        {
            // Graph writes need the server's event id, which the row only carries after a sync.
            // Without it the user is asked to sync and nothing is sent.
            var eventId = GraphEventId(entry.Row);
            if (eventId == null) { Inform("Reminder", "Sync the calendar before changing this reminder."); return; }
            await RunCalendarActionAsync("Changing the reminder…", notice,
                ct => GraphWriteAsync(current, (writer, t) => writer.SetReminderAsync(eventId, minutes, t), ct), true);
        }
        else if (native != null)
        {
            // This path asks RunCalendarActionAsync for no resync afterwards, unlike the other two
            // paths.
            await RunCalendarActionAsync("Changing the reminder…", notice,
                ct => new EwsCalendarService().SetReminderAsync(current, local, native, minutes, ct, EwsHandler), false);
        }
        else try
        {
            // Throwing here lands in the catch below, which shows the message, so an unsynced file
            // never reaches the save.
            var resource = service.Resource(local, false, entry.Row.File)
                ?? throw new InvalidOperationException("Sync this calendar before changing the reminder.");
            var file = File.ReadAllText(entry.Row.File);
            var parsed = GroupwareEditor.Read(file, false, false, false);
            // Writes the file back from the parsed record, changing only the reminder fields
            // through the with copy and setting UpdateReminder.
            var payload = GroupwareEditor.Write(file, false,
                parsed with { UpdateReminder = true, ReminderMinutes = minutes },
                false, false);
            // Reading and rebuilding the file happen on the UI thread before the call. Only the
            // upload and the resync run in the background.
            await RunCalendarActionAsync("Changing the reminder…", notice,
                ct => service.SaveAsync(current, local, false, resource, null, payload, ct), true);
        }
        catch (Exception exception) { Inform("Cannot change reminder", exception.Message); }
    }

    internal async void EditRecurrence(CalendarEntry entry)
    {
        if (account == null || storage == null || IsBusy) return;
        // Recurrence editing is refused for Microsoft 365 before any file is read.
        if (account.IsMicrosoft365)
        {
            Inform("Recurrence", "Recurring Microsoft 365 appointments are set up and changed in Outlook or Outlook on the web for now. Single appointments, meetings and reminders can be changed here.");
            return;
        }
        var native = NativeOf(entry);
        // An invitation this account received cannot have its recurrence changed, so the dialog is
        // never opened for it.
        if (ReceivedInvitation(native))
        {
            Inform("Recurrence", "Only the organizer can change the recurrence of this meeting.");
            return;
        }
        try
        {
            var fileText = File.ReadAllText(entry.Row.File);
            // The last flag is true only when the entry has a native record.
            var open = GroupwareEditor.Read(fileText, false, false, native != null);
            CalendarRecurrenceRule? current = null;
            // For a series, the current rule must be rebuilt before the dialog can show it. Native
            // items take it from the .xml file stored beside the item. Other items take it from
            // the RRULE line of the file.
            if (entry.Recurring)
            {
                if (native != null)
                {
                    var archived = Path.ChangeExtension(entry.Row.File, ".xml");
                    current = File.Exists(archived)
                        ? CalendarRecurrenceRule.FromEws(System.Xml.Linq.XElement.Load(archived).Element(EwsSession.T + "Recurrence"))
                        : null;
                }
                else
                {
                    var rrule = GroupwareEditor.Lines(CalendarSeries.EditorDocument(fileText, true))
                        .FirstOrDefault(l => l.StartsWith("RRULE:", StringComparison.OrdinalIgnoreCase));
                    current = rrule == null ? null : CalendarRecurrenceRule.FromRRule(rrule, open.Start);
                }
                // A series whose rule cannot be parsed stops here. Editing it would risk replacing
                // a pattern the dialog cannot show.
                if (current == null)
                {
                    Inform("Recurrence", "This series uses a recurrence pattern that Triosync cannot change yet. Change it on the server or in Outlook.");
                    return;
                }
            }
            // For a series, the dialog starts from the master's times in the file, not from the
            // clicked occurrence. For a single item, the entry's own times are used.
            var start = entry.Recurring ? open.Start : entry.Start;
            var end = entry.Recurring ? open.End : entry.End;
            var allDay = entry.Recurring ? open.AllDay : entry.AllDay;
            var dialog = new RecurrenceWindow(start, end, allDay, current) { Owner = Window.GetWindow(this) };
            if (ShowRecurrenceDialog(dialog) != true) return;
            // Asking to remove the recurrence of an item that does not recur does nothing.
            if (dialog.RemoveRequested && current == null) return;
            // The confirmation uses ConfirmCalendar when it is set, otherwise DefaultConfirm.
            // Declining leaves everything unchanged.
            if (dialog.RemoveRequested && !(ConfirmCalendar ?? DefaultConfirm)(
                    "Remove Recurrence",
                    $"Remove the recurrence from \"{entry.Row.Title}\"? All other occurrences and their changes will be removed and a single appointment will remain."))
                return;
            var newRule = dialog.RemoveRequested ? null : dialog.Rule;
            var currentAccount = account; var local = storage;
            // The notice text comes from the new rule applied to the start and end chosen in the
            // dialog.
            var notice = newRule == null
                ? $"\"{entry.Row.Title}\" is no longer recurring."
                : $"\"{entry.Row.Title}\": {newRule.Describe(dialog.Start, dialog.End, allDay)}";
            if (native != null)
            {
                await RunCalendarActionAsync("Saving the recurrence…", notice,
                    ct => new EwsCalendarService().SetRecurrenceAsync(currentAccount, local, native, newRule, dialog.Start, dialog.End, allDay, ct, EwsHandler), false);
            }
            else
            {
                var resource = service.Resource(local, false, entry.Row.File)
                    ?? throw new InvalidOperationException("Sync this calendar before changing the recurrence.");
                // Passing null for the rule and the times removes the recurrence from the text.
                // Otherwise the all-day flag shapes the RRULE and the new times.
                var payload = newRule == null
                    ? CalendarRecurrenceText.SetRule(fileText, null, null, null, false)
                    : CalendarRecurrenceText.SetRule(fileText, newRule.ToRRule(allDay), dialog.Start, dialog.End, allDay);
                await RunCalendarActionAsync("Saving the recurrence…", notice,
                    ct => service.SaveAsync(currentAccount, local, false, resource, null, payload, ct), true);
            }
        }
        catch (Exception exception) { Inform("Cannot change recurrence", exception.Message); }
    }

    /// <summary>
    /// Returns true only when the action, and the refresh if one was asked for, completed. A busy
    /// view or a missing account returns false at once, so calls never overlap.
    /// </summary>
    internal async Task<bool> RunCalendarActionAsync(
        string working, string done, Func<CancellationToken, Task> action, bool resyncDav)
    {
        if (account == null || storage == null || IsBusy) return false;
        var current = account; var local = storage;
        // Each run gets a fresh cancellation source. The finally block disposes it and clears the
        // field, so cancellation can only reach the run that is in progress.
        cancellation = new CancellationTokenSource(); SetBusy(true);
        try
        {
            var ct = cancellation.Token;
            Status.Text = working;
            // The token goes both to Task.Run and to the action, so a stop before the work starts
            // skips it entirely.
            await Task.Run(() => action(ct), ct);
            if (resyncDav)
            {
                Status.Text = "Saved. Refreshing…";
                // The refresh follows the account type: a Microsoft calendar refresh for Microsoft
                // 365, otherwise a full service sync.
                await Task.Run(() => current.IsMicrosoft365 ? RefreshMicrosoftCalendarAsync(current, local, null, ct)
                    : service.SyncAsync(current, local, false, null, ct), ct);
            }
            // The notice is stored before Reload so the re-rendered view can show it.
            calendarNotice = done; Status.Text = done; Reload();
            return true;
        }
        catch (OperationCanceledException) { Status.Text = "Stopped. The server may already have the change; use Sync to check."; }
        catch (DavConflictException) { Inform("Item changed", "This item was changed on the server since the last sync. Use Sync, then try again. Nothing was changed."); }
        catch (Exception exception) { Inform("Calendar", "The change was not confirmed by the server: " + exception.Message); }
        finally { cancellation.Dispose(); cancellation = null; SetBusy(false); }
        // Every failure path ends here after the busy state has been cleared.
        return false;
    }

    // ------------------------------------------------------------------
    // Calendar presentation
    // ------------------------------------------------------------------

    internal bool CalendarVisual =>
        !contacts && !tasks && CalendarMode != null && CalendarMode.SelectedIndex > 0;

    internal CalendarEntry? SelectedCalendarEntry => selectedEntry;

    internal IReadOnlyList<CalendarEntry> VisibleCalendarEntries => calendarEntries;

    internal DateTime DisplayDay
    {
        get => displayDay;
        // The setter drops the time of day and redraws at once.
        set { displayDay = value.Date; RenderCalendar(); }
    }

    internal IReadOnlyList<string> CalendarNames => calendarNames;

    /// <summary>
    /// Returns null for an unknown name or for a button that has not been built yet.
    /// </summary>
    internal WpfButton? RibbonButton(string name) => name switch
    {
        "open" => openButton,
        "delete" => deleteButton,
        "reminder" => reminderButton,
        "recurrence" => recurrenceButton,
        "new" => newButton,
        "newRecurring" => newRecurringButton,
        "sync" => syncButton,
        _ => null
    };

    private static SolidColorBrush Frozen(string hex)
    {
        // A frozen brush cannot be changed, and WPF lets it be shared freely, including across
        // threads.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    private (SolidColorBrush Fill, SolidColorBrush Edge) ColorsFor(string file)
    {
        // A file with no known calendar counts as "Calendar". A name missing from the list has
        // index -1, which is clamped to 0.
        var name = calendarOfFile.GetValueOrDefault(file, "Calendar");
        var index = Math.Max(0, calendarNames.IndexOf(name));
        // Colors wrap around the palette. With five palette entries, the calendar at index 6 gets
        // entry 1.
        return Palette[index % Palette.Length];
    }

    private WpfButton Ribbon(
        string glyph, string text, string tip, Action click,
        bool iconOnly = false, System.Windows.Controls.Panel? target = null)
    {
        var panel = new StackPanel { Orientation = WpfOrientation.Horizontal };
        panel.Children.Add(new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 16, Foreground = Accent,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, iconOnly ? 0 : 6, 0)
        });
        if (!iconOnly) panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        var button = new WpfButton
        {
            Content = panel, Style = RibbonStyle, ToolTip = tip, Height = 34
        };
        // The text becomes the automation name, so icon-only buttons still have an accessible
        // name.
        System.Windows.Automation.AutomationProperties.SetName(button, text);
        button.Click += (_, _) => click();
        (target ?? CalendarRibbonPanel).Children.Add(button);
        return button;
    }

    private void RibbonSeparator(System.Windows.Controls.Panel? target = null)
    {
        (target ?? CalendarRibbonPanel).Children.Add(
            new WpfBorder
            {
                Width = 1, Height = 26, Background = Line,
                Margin = new Thickness(4, 4, 4, 4)
            });
    }

    private void BuildCalendarChrome()
    {
        // Builds the calendar ribbon and the navigation pane. The viewButtons keys match the
        // CalendarMode indices: 0 list, 1 day, 2 work week, 3 week, 4 month, 5 next seven days.
        newButton = Ribbon("\uE710", "New Appointment", "New appointment (at the selected time)",
            () => NewAppointment(SelectedStart(), false, false));
        newRecurringButton = Ribbon("\uE8EE", "New Recurring", "New recurring appointment",
            () => NewAppointment(SelectedStart(), false, true));
        RibbonSeparator();
        Ribbon("\uE8D1", "Today", "Go to today", () =>
        {
            displayDay = DateTime.Today;
            // From the list, Today switches to the day view. In a drawn view it redraws directly.
            if (CalendarMode.SelectedIndex == 0) CalendarMode.SelectedIndex = 1; else RenderCalendar();
        });
        // Next 7 Days always starts from today, not from the day currently shown.
        viewButtons[5] = Ribbon("\uE8C0", "Next 7 Days", "Show the next seven days",
            () => { displayDay = DateTime.Today; SetMode(5); });
        RibbonSeparator();
        viewButtons[1] = Ribbon("\uE8BF", "Day", "Day view", () => SetMode(1));
        viewButtons[2] = Ribbon("\uE8C0", "Work Week", "Work week view (Monday to Friday)", () => SetMode(2));
        viewButtons[3] = Ribbon("\uE8C0", "Week", "Week view", () => SetMode(3));
        viewButtons[4] = Ribbon("\uE787", "Month", "Month view", () => SetMode(4));
        viewButtons[0] = Ribbon("\uE8FD", "List", "List of all calendar items", () => SetMode(0));
        RibbonSeparator();
        openButton = Ribbon("\uE70F", "Open", "Open the selected item", () =>
        {
            if (ActiveEntry is { } entry) OpenEntry(entry);
        });
        reminderButton = Ribbon("\uEA8F", "Reminder ▾", "Change the reminder of the selected item", () =>
        {
            if (ActiveEntry is { } entry)
            {
                var menu = new ContextMenu();
                AddReminderItems(menu.Items, entry);
                menu.PlacementTarget = reminderButton;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                menu.IsOpen = true;
            }
        });
        recurrenceButton = Ribbon("\uE8EE", "Recurrence", "Make the selected item recurring or change its recurrence",
            () => { if (ActiveEntry is { } entry) EditRecurrence(entry); });
        deleteButton = Ribbon("\uE74D", "Delete", "Delete the selected item",
            () => { if (ActiveEntry is { } entry) DeleteEntry(entry); });
        RibbonSeparator();
        syncButton = Ribbon("\uE895", "Sync", "Sync the calendar from the server",
            () => Sync_Click(this, new RoutedEventArgs()));
        stopButton = Ribbon("\uE71A", "Stop", "Stop the current operation",
            () => Cancel_Click(this, new RoutedEventArgs()));
        RibbonSeparator();
        importButton = Ribbon("\uE8B5", "Import", "Import an iCalendar (.ics) file",
            () => Import_Click(this, new RoutedEventArgs()), true);
        exportButton = Ribbon("\uEDE1", "Export", "Export the selected item as iCalendar (.ics)", () =>
        {
            if (ActiveEntry is { } entry)
            {
                // The export handler is called only after the entry's row has been selected in the
                // grid.
                ItemsGrid.SelectedItem = entry.Row;
                Export_Click(this, new RoutedEventArgs());
            }
        }, true);

        // Creates one navigator month. Both months are built here so they share the same behavior.
        DateCalendar Month()
        {
            var month = new DateCalendar
            {
                FirstDayOfWeek = CalendarDisplay.FirstDayOfWeek,
                IsTodayHighlighted = true,
                SelectionMode = CalendarSelectionMode.SingleDate,
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            month.PreviewMouseUp += (_, _) =>
            {
                // Releases the mouse capture the WPF Calendar keeps after a date click. Without
                // this, the next click elsewhere in the window is swallowed.
                if (System.Windows.Input.Mouse.Captured is System.Windows.Controls.Primitives.CalendarItem)
                    System.Windows.Input.Mouse.Capture(null);
            };
            month.SelectedDatesChanged += (_, _) =>
            {
                // Clearing the other month's selection raises this event again with no date. Both
                // syncingNav and the null check make that second call return.
                if (syncingNav || month.SelectedDate is not { } chosen) return;
                syncingNav = true;
                try { (month == navMonth1 ? navMonth2 : navMonth1).SelectedDate = null; }
                finally { syncingNav = false; }
                displayDay = chosen.Date;
                calendarNotice = null;
                // Picking a date while in the list switches to the day view instead of drawing.
                if (CalendarMode.SelectedIndex == 0) { CalendarMode.SelectedIndex = 1; return; }
                RenderCalendar();
            };
            return month;
        }

        var panel = new DockPanel();
        var datesPanel = new StackPanel { Margin = new Thickness(4, 6, 4, 0) };
        DockPanel.SetDock(datesPanel, Dock.Top);
        navMonth1 = Month();
        navMonth2 = Month();
        // The two months move as one: a day in either one selects it, and
        // turning a page in either one turns the other to follow.
        navMonth1.DisplayDateChanged += (_, e) =>
        {
            // With this handler, showing March in the first month turns the second to April, and
            // the flag stops the second month's handler from turning the first back.
            if (syncingNav || e.AddedDate is not { } shown) return;
            syncingNav = true;
            try { navMonth2.DisplayDate = shown.AddMonths(1); }
            finally { syncingNav = false; }
        };
        navMonth2.DisplayDateChanged += (_, e) =>
        {
            if (syncingNav || e.AddedDate is not { } shown) return;
            syncingNav = true;
            try { navMonth1.DisplayDate = shown.AddMonths(-1); }
            finally { syncingNav = false; }
        };
        datesPanel.Children.Add(navMonth1);
        datesPanel.Children.Add(navMonth2);
        panel.Children.Add(datesPanel);
        var calendarsPanel = new StackPanel { Margin = new Thickness(10, 10, 10, 10) };
        calendarsPanel.Children.Add(new WpfBorder { Height = 1, Background = Line, Margin = new Thickness(0, 0, 0, 8) });
        calendarsPanel.Children.Add(new TextBlock
        {
            Text = "My Calendars", FontWeight = FontWeights.SemiBold,
            Foreground = Ink, Margin = new Thickness(0, 0, 0, 6)
        });
        calendarList = new StackPanel();
        calendarsPanel.Children.Add(calendarList);
        panel.Children.Add(new ScrollViewer { Content = calendarsPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        CalendarNav.Child = panel;

        // Delete and Enter act only in drawn views when the view is not busy. Marking the key as
        // handled keeps it from reaching other controls.
        CalendarSurface.PreviewKeyDown += (_, e) =>
        {
            if (!CalendarVisual || IsBusy) return;
            if (e.Key == Key.Delete && selectedEntry != null)
            {
                e.Handled = true;
                DeleteEntry(selectedEntry);
            }
            else if (e.Key == Key.Enter && selectedEntry != null)
            {
                e.Handled = true;
                OpenEntry(selectedEntry);
            }
        };
    }

    private void ApplyCalendarChrome()
    {
        // The calendar chrome shows whenever neither contacts nor tasks is active. The generic
        // toolbar then shows only in the tasks mode.
        var visual = !contacts && !tasks;
        CalendarRibbon.Visibility = CalendarNav.Visibility = visual
            ? Visibility.Visible : Visibility.Collapsed;
        GenericToolbar.Visibility = !visual && !contacts ? Visibility.Visible : Visibility.Collapsed;
        ItemsGrid.Margin = visual ? new Thickness(0, 0, 8, 0) : new Thickness(16, 0, 16, 0);
        ApplyContactsChrome();
        SearchBox.Width = visual ? 300 : double.NaN;
        SearchBox.HorizontalAlignment = visual
            ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Stretch;
        SearchBox.ToolTip = visual ? "Search subject, location and notes in the shown period"
            : "Search name, email, phone or company";
        // Switching modes clears the selection, the notice, the hidden calendars, the listed rows
        // and the stored scroll position, so no state from the previous mode carries over.
        selectedEntry = null; selectedSlot = null; calendarNotice = null;
        hiddenCalendars.Clear();
        listedRows = null;
        timeScroll = -1;
        UpdateCalendarCommands();
    }

    /// <summary>The calendar item currently in play: the selected time block
    /// in a visual mode, or the selected row in the table modes.</summary>
    internal CalendarEntry? ActiveEntry
    {
        get
        {
            if (!CalendarVisual)
            {
                // In the list, only a selected row whose Kind is "Event" becomes an entry.
                if (ItemsGrid?.SelectedItem is not GroupwareRow row || row.Kind != "Event") return null;
                return EntryFromRow(row);
            }
            return selectedEntry;
        }
    }

    /// <summary>Builds a time block for a row selected in a table mode.</summary>
    private static CalendarEntry EntryFromRow(GroupwareRow row)
    {
        // Reads start, end, all-day and series state from the item's file.
        try
        {
            var file = File.ReadAllText(row.File);
            var open = GroupwareEditor.Read(file, false, false, true);
            return new CalendarEntry(row, open.Start, open.End, open.AllDay, CalendarSeries.IsSeries(file));
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or ArgumentException or FormatException)
        {
            // If the file cannot be read or parsed, a one-hour placeholder from midnight today is
            // used instead, so the commands still get an entry.
            var when = DateTime.Today;
            return new CalendarEntry(row, when, when.AddHours(1), false, false);
        }
    }

    private void UpdateCalendarCommands()
    {
        // Before BuildCalendarChrome has run there are no buttons to update.
        if (openButton == null) return;
        var ready = account != null && storage != null && !IsBusy;
        var anySelected = ready && ActiveEntry != null;
        importButton.IsEnabled = syncButton.IsEnabled = ready;
        newButton.IsEnabled = newRecurringButton.IsEnabled = ready;
        // The commands that need an item are enabled only when the view is ready and an entry is
        // active.
        exportButton.IsEnabled = recurrenceButton.IsEnabled = reminderButton.IsEnabled = deleteButton.IsEnabled = anySelected;
        openButton.IsEnabled = anySelected;
        stopButton.IsEnabled = IsBusy;
        stopButton.Visibility = IsBusy ? Visibility.Visible : Visibility.Collapsed;
        // Without a mode selector, the month button is marked as the current view. The "on" tag
        // marks the active view button.
        var mode = CalendarMode?.SelectedIndex ?? 4;
        foreach (var (index, button) in viewButtons)
            button.Tag = index == mode ? "on" : null;
    }

    private void SetMode(int mode)
    {
        calendarNotice = null;
        // Setting the same index raises no change, so the view is redrawn directly in that case.
        if (CalendarMode.SelectedIndex == mode) RenderCalendar(); else CalendarMode.SelectedIndex = mode;
    }

    /// <summary>
    /// The previous and next arrows move the display one period back or forward.
    /// </summary>
    private void PreviousPeriod_Click(object sender, RoutedEventArgs e) => MovePeriod(-1);
    private void NextPeriod_Click(object sender, RoutedEventArgs e) => MovePeriod(1);
}
