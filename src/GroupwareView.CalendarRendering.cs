/*
 * Drives the calendar side of the groupware view: navigation moves displayDay, and RenderCalendar
 * turns the selected mode into a visible date range, expands the event files for that range on a
 * worker task and rebuilds the month or time-grid surface. RefreshCalendarList maps each event
 * file to a calendar name and builds the checkboxes that fill hiddenCalendars, which
 * RenderCalendar uses to filter entries. Chips register in chipVisuals, and SelectEntry and
 * SelectSlot recolour them and dayCells in place. A revision counter plus a cancellation token
 * ensure that only the newest render writes its results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DesktopMail.Core;

namespace DesktopMail;

// Calendar navigation, rendering and selection for the groupware view.
public partial class GroupwareView
{
    private void Today_Click(object sender, RoutedEventArgs e) { displayDay = DateTime.Today; calendarNotice = null; RenderCalendar(); }

    private void MovePeriod(int direction)
    {
        var mode = CalendarMode.SelectedIndex;
        // Mode 4 steps by whole months, mode 1 by single days, and every other mode by seven days,
        // so a five-day range also jumps a full week.
        if (mode == 4) displayDay = displayDay.AddMonths(direction);
        else displayDay = displayDay.AddDays(direction * (mode == 1 ? 1 : 7));
        calendarNotice = null;
        RenderCalendar();
    }

    private (DateTime First, int Days) VisibleRange(int mode)
    {
        // Modes 1 and 5 start on displayDay itself rather than on a week start; mode 5 is seven
        // days running from that day.
        if (mode == 1) return (displayDay.Date, 1);
        if (mode == 5) return (displayDay.Date, 7);
        if (mode == 2)
        {
            // Starting from WeekStart, the loop walks forward to the first Monday on or after it
            // and shows five days from there.
            var first = CalendarDisplay.WeekStart(displayDay);
            while (first.DayOfWeek != DayOfWeek.Monday) first = first.AddDays(1);
            return (first, 5);
        }
        if (mode == 4)
        {
            // The month grid starts at the week containing the 1st and is padded to whole weeks.
            // For example, if the 1st lies 3 days after the grid start and the month has 31 days,
            // gridDays is 34, ceil(34/7) is 5, and 35 days are shown.
            var first = CalendarDisplay.WeekStart(new DateTime(displayDay.Year, displayDay.Month, 1));
            var gridDays = (new DateTime(displayDay.Year, displayDay.Month, 1) - first).Days + DateTime.DaysInMonth(displayDay.Year, displayDay.Month);
            return (first, (int)Math.Ceiling(gridDays / 7.0) * 7);
        }
        return (CalendarDisplay.WeekStart(displayDay), 7);
    }

    /// <summary>
    /// The month and year are written once when they are shared. A range that crosses into another
    /// month shows both day-month pairs, a range that crosses a year shows both years, and a range
    /// inside one month shows only "first–last month year".
    /// </summary>
    private static string PeriodText(int mode, DateTime first, int days, DateTime display)
        => mode == 4 ? display.ToString("MMMM yyyy")
           : days == 1 ? first.ToString("dddd, d MMMM yyyy")
           : first.Month != first.AddDays(days - 1).Month
               ? (first.Year != first.AddDays(days - 1).Year ? $"{first:d MMMM yyyy} – {first.AddDays(days - 1):d MMMM yyyy}" : $"{first:d MMMM} – {first.AddDays(days - 1):d MMMM yyyy}")
               : $"{first.Day}–{first.AddDays(days - 1):d MMMM yyyy}";

    /// <summary>
    /// If the culture's short time pattern has an AM/PM designator ('t'), times come out in 12-hour
    /// form in lower case, such as "9:30am"; otherwise they use 24-hour "HH:mm".
    /// </summary>
    internal static string TimeText(DateTime time) => CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains('t') ? time.ToString("h:mmtt", CultureInfo.InvariantCulture).ToLowerInvariant() : time.ToString("HH:mm");

    private void RefreshCalendarList()
    {
        if (storage is null || calendarList is null) return;
        var map = new Dictionary<string, string>();
        // Linked EWS items supply folder names first. An unreadable or malformed store is skipped
        // and leaves the map empty, so the fallback below handles every event.
        try { foreach (var linked in EwsCalendarService.Load(storage).Items) map[linked.File] = linked.FolderName; } catch (Exception error) when (error is IOException or JsonException) { }
        Dictionary<string, string> remoteNames;
        // Remote collection names are keyed by URL, keeping the first name when a URL repeats. A
        // load failure gives an empty lookup, so every event then falls back to "Calendar".
        try { remoteNames = service.Collections(storage, false).GroupBy(collection => collection.Url).ToDictionary(group => group.Key, group => group.First().Name); } catch (Exception error) when (error is IOException or JsonException) { remoteNames = []; }
        foreach (var row in rows.Where(row => row.Kind == "Event" && !map.ContainsKey(row.File)))
        {
            var name = "Calendar";
            // The calendar name is looked up through the resource's collection URL. A missing
            // resource, an unknown collection or a blank name all end as "Calendar".
            try { var resource = service.Resource(storage, false, row.File); if (resource is not null) name = remoteNames.GetValueOrDefault(resource.Collection, GraphOrganizerService.IsGraphResource(resource.Url) ? "Calendar" : "Calendar"); }
            catch (Exception error) when (error is IOException or InvalidOperationException or JsonException) { }
            map[row.File] = string.IsNullOrWhiteSpace(name) ? "Calendar" : name;
        }
        calendarOfFile = map;
        // The default "Calendar" comes first and the rest alphabetically; it is
        // dropped when other calendars exist but no item belongs to it.
        var names = map.Values.Append("Calendar").Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n.Equals("Calendar", StringComparison.OrdinalIgnoreCase) ? 0 : 1).ThenBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
        if (!map.Values.Any(v => v.Equals("Calendar", StringComparison.OrdinalIgnoreCase)) && map.Count > 0) names.Remove("Calendar");
        calendarNames = names;
        calendarList.Children.Clear();
        foreach (var name in calendarNames)
        {
            // Colours are chosen by each name's position in the sorted list and wrap around once
            // the palette runs out.
            var (dot, border) = Palette[calendarNames.IndexOf(name) % Palette.Length];
            var label = new StackPanel { Orientation = Orientation.Horizontal };
            label.Children.Add(new Border { Width = 12, Height = 12, Background = dot, BorderBrush = border, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
            label.Children.Add(new TextBlock { Text = name + (account is null ? string.Empty : " - " + account.EmailAddress), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 170 });
            // The name itself is the key in hiddenCalendars, so two accounts' calendars with the
            // same name toggle together.
            var box = new CheckBox { Content = label, IsChecked = !hiddenCalendars.Contains(name), Margin = new Thickness(0, 3, 0, 3), ToolTip = name };
            box.Checked += (_, _) => { hiddenCalendars.Remove(name); RenderCalendar(); };
            box.Unchecked += (_, _) => { hiddenCalendars.Add(name); RenderCalendar(); };
            calendarList.Children.Add(box);
        }
    }

    private async void RenderCalendar()
    {
        if (CalendarSurface is null) return;
        // Cancelling the previous token stops a pending expansion before a new one starts. The
        // catch below returns silently for that render.
        calendarCancellation?.Cancel();
        calendarCancellation?.Dispose();
        calendarCancellation = new CancellationTokenSource();
        var renderToken = calendarCancellation.Token;
        // Navigation and typing can complete overlapping expansions; never let
        // an older week overwrite a newer period/filter.
        var revision = ++calendarRevision;
        var mode = CalendarMode.SelectedIndex;
        // Mode 0, and the contacts and tasks views, show the item grid instead of a drawn
        // calendar.
        var drawing = !contacts && !tasks && mode > 0;
        CalendarSurface.Visibility = drawing ? Visibility.Visible : Visibility.Collapsed;
        if (contacts) ApplyContactView();
        else { ItemsGrid.Visibility = drawing ? Visibility.Collapsed : Visibility.Visible; ContactCards.Visibility = Visibility.Collapsed; }
        if (DetailRow is not null && drawing) DetailRow.Height = new GridLength(0);
        UpdateCalendarCommands();
        var (first, days) = VisibleRange(mode);
        PeriodLabel.Text = drawing ? PeriodText(mode, first, days, displayDay) : string.Empty;
        // The file-to-calendar map is rebuilt only when the rows collection has been replaced, not
        // on every navigation.
        if (!contacts && !tasks && storage is not null && !ReferenceEquals(listedRows, rows)) { listedRows = rows; RefreshCalendarList(); }
        SyncNavigator();
        if (!drawing) return;
        // Outside the dispatcher's context the render restarts on the UI thread.
        if (SynchronizationContext.Current is not DispatcherSynchronizationContext) { Dispatcher.BeginInvoke(RenderCalendar); return; }
        if (calendarNotice is null) Status.Text = "Loading calendar…";
        var files = rows.Where(r => r.Kind == "Event").Select(r => r.File).Distinct().ToArray();
        CalendarRange expanded;
        try
        {
            // The range end is exclusive: first plus days, which is the day after the last visible
            // day.
            expanded = await Task.Run(() => CalendarDisplay.Expand(files, first, first.AddDays(days), renderToken), renderToken);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception error)
        {
            if (revision == calendarRevision) Status.Text = error.Message;
            return;
        }
        // A newer render began while this one was awaiting, so its results are dropped.
        if (revision != calendarRevision) return;

        var query = SearchBox.Text.Trim();
        // An entry stays only if its calendar is not hidden and the search text occurs in its
        // title, location or details. An empty query matches every entry.
        calendarEntries = expanded.Entries.Where(e => !hiddenCalendars.Contains(calendarOfFile.GetValueOrDefault(e.Row.File, "Calendar")) && (e.Row.Title + " " + e.Row.Location + " " + e.Row.Details).Contains(query, StringComparison.OrdinalIgnoreCase)).ToArray();
        ItemsGrid.ItemsSource = calendarEntries.Select(e => e.Row).ToArray();
        // Occurrences of a recurring item share a file, so the selection is re-found by file and
        // start time. It becomes null if that occurrence is no longer visible.
        if (selectedEntry is not null) selectedEntry = calendarEntries.FirstOrDefault(e => e.Row.File == selectedEntry.Row.File && e.Start == selectedEntry.Start);
        chipVisuals.Clear(); dayCells.Clear(); selectedSlotVisual = null;
        CalendarHost.Children.Clear();
        // The month builder receives the number of week rows, which is always whole because
        // VisibleRange pads the day count to multiples of seven.
        CalendarHost.Children.Add(mode == 4 ? BuildMonth(first, days / 7) : BuildTimeGrid(first, days));
        if (selectedEntry is not null) SelectEntry(selectedEntry);
        UpdateCalendarCommands();
        var suffix = $"Items: {calendarEntries.Count:N0}" + (expanded.Unsupported > 0 ? $" · {expanded.Unsupported} item(s) could not be drawn and remain in List view" : "") + (hiddenCalendars.Count > 0 ? " · some calendars hidden" : "");
        Status.Text = calendarNotice is null ? suffix + " · Double-click to open or add · Right-click for options" : calendarNotice + "   ·   " + suffix;
    }

    private void SyncNavigator()
    {
        if (navMonth1 is null || navMonth2 is null) return;
        syncingNav = true;
        try
        {
            var monthStart = new DateTime(displayDay.Year, displayDay.Month, 1);
            // Months are compared as Year*12+Month, so the navigator is moved only when neither
            // calendar already shows displayDay's month. The target month then goes in the first
            // calendar.
            if (navMonth1.DisplayDate.Year * 12 + navMonth1.DisplayDate.Month != monthStart.Year * 12 + monthStart.Month
                && navMonth2.DisplayDate.Year * 12 + navMonth2.DisplayDate.Month != monthStart.Year * 12 + monthStart.Month)
            { navMonth1.DisplayDate = monthStart; navMonth2.DisplayDate = monthStart.AddMonths(1); }
            // The calendar that shows displayDay's month gets the selection, and the other is
            // cleared so only one date stays highlighted.
            var primary = navMonth2.DisplayDate.Month == monthStart.Month && navMonth2.DisplayDate.Year == monthStart.Year ? navMonth2 : navMonth1;
            var secondary = ReferenceEquals(primary, navMonth1) ? navMonth2 : navMonth1;
            secondary.SelectedDate = null; primary.SelectedDate = displayDay.Date;
        }
        finally { syncingNav = false; }
    }

    private string Tip(CalendarEntry e)
    {
        // All-day ends are exclusive, so a multi-day span shows End minus one day. An item from
        // Monday to Wednesday reads Monday – Tuesday.
        var when = e.AllDay ? (e.End - e.Start).TotalDays > 1 ? $"{e.Start:ddd d MMM} – {e.End.AddDays(-1):ddd d MMM} (all day)" : $"{e.Start:ddd d MMM} (all day)" : $"{e.Start:ddd d MMM}  {TimeText(e.Start)} – {TimeText(e.End)}";
        return e.Row.Title + "\n" + when + (e.Row.Location.Length > 0 ? "\n" + e.Row.Location : "") + (e.Recurring ? "\nRecurring" : "") + "\nCalendar: " + calendarOfFile.GetValueOrDefault(e.Row.File, "Calendar");
    }

    private Border Chip(CalendarEntry entry, bool month = true)
    {
        var (fill, edge) = ColorsFor(entry.Row.File);
        // Month chips stay on one line with a time prefix and a fixed height. Time-grid chips wrap
        // and add a bold title plus a location line.
        var text = new TextBlock { Foreground = Ink, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = month ? TextWrapping.NoWrap : TextWrapping.Wrap };
        if (month && !entry.AllDay) text.Inlines.Add(new Run(TimeText(entry.Start) + " "));
        text.Inlines.Add(new Run(entry.Row.Title) { FontWeight = month ? FontWeights.Normal : FontWeights.SemiBold });
        if (entry.Recurring) text.Inlines.Add(new Run(" \uE8EE") { FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 10 });
        if (!month && !entry.AllDay && entry.Row.Location.Length > 0) { text.Inlines.Add(new LineBreak()); text.Inlines.Add(new Run(entry.Row.Location)); }
        var chip = new Border { Background = fill, BorderBrush = edge, BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(4, 1, 4, 1), Child = text, ToolTip = Tip(entry), Cursor = Cursors.Hand, Tag = entry, SnapsToDevicePixels = true };
        if (month) { chip.Height = ChipHeight; chip.Margin = new Thickness(0, 1, 0, 1); }
        // Marking the click handled keeps it from reaching the day or slot underneath. A second
        // click within the same gesture opens the entry.
        chip.MouseLeftButtonDown += (_, e) => { e.Handled = true; CalendarSurface.Focus(); SelectEntry(entry); if (e.ClickCount == 2) OpenEntry(entry); };
        chip.MouseRightButtonUp += (_, e) => { e.Handled = true; SelectEntry(entry); var menu = EntryMenu(entry); menu.PlacementTarget = chip; menu.IsOpen = true; };
        // Registering the chip lets SelectEntry recolour it later without rebuilding the surface.
        chipVisuals.Add((entry, chip, text)); return chip;
    }

    internal void SelectEntry(CalendarEntry? entry)
    {
        selectedEntry = entry;
        // Any highlighted slot gets its saved brush back, because selecting an entry and selecting
        // a slot are mutually exclusive.
        if (selectedSlotVisual is { } slot) { slot.Item1.Background = slot.Item2; selectedSlotVisual = null; }
        foreach (var (chipEntry, chip, text) in chipVisuals)
        {
            var selected = entry is not null && chipEntry.Row.File == entry.Row.File && chipEntry.Start == entry.Start;
            var (fill, edge) = ColorsFor(chipEntry.Row.File);
            // A selected chip takes its edge colour as the fill with white text. This compares
            // file and start, so only that one occurrence of a recurring item lights up.
            chip.Background = selected ? edge : fill;
            text.Foreground = selected ? White : Ink;
        }
        if (entry is not null && ItemsGrid.Items.Contains(entry.Row)) ItemsGrid.SelectedItem = entry.Row;
        UpdateCalendarCommands();
    }

    private void SelectSlot(Border slot, Brush normal, DateTime at)
    {
        // SelectEntry(null) restores the previously selected slot before the new one is recorded
        // and painted.
        SelectEntry(null); selectedSlot = at;
        selectedSlotVisual = (slot, normal);
        slot.Background = SelectedFill;
        foreach (var (_, cell, brush) in dayCells) if (!ReferenceEquals(cell, slot)) cell.Background = brush;
    }

    // A month-view day or another day than today starts new items at 09:00;
    // a selected time slot is used as it is, and today falls back to the next
    // half hour.
    private DateTime SelectedStart()
    {
        if (selectedSlot is { } slot) return slot.TimeOfDay == TimeSpan.Zero && CalendarMode.SelectedIndex == 4 ? slot.Date.AddHours(9) : slot;
        if (displayDay != DateTime.Today) return displayDay.Date.AddHours(9);
        // Today rounds the current time up to the next half hour. For example, 10:07 is 607
        // minutes, 607/30 rounds up to 21, and 21*30 gives 10:30, while exactly 10:00 stays 10:00.
        var now = DateTime.Now; return now.Date.AddMinutes(Math.Ceiling(now.TimeOfDay.TotalMinutes / 30) * 30);
    }
}
