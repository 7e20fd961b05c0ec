using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using DesktopMail.Core;
using MimeKit;

namespace DesktopMail;

public partial class GroupwareView
{
    // ---- Calendar: month grid, view switch, item click -------------------------

    private UIElement BuildMonth(DateTime first, int weeks)
    {
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int w = 0; w < weeks; w++)
        {
            grid.RowDefinitions.Add(new RowDefinition());
        }

        for (int c = 0; c < 7; c++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var head = new Border
            {
                BorderBrush = Line,
                BorderThickness = new Thickness(0, 0, c != 6 ? 1 : 0, 1),
                Padding = new Thickness(8, 6, 8, 6),
                Child = new TextBlock { Text = first.AddDays(c).ToString("ddd"), Foreground = Muted }
            };
            Grid.SetColumn(head, c);
            grid.Children.Add(head);
        }

        for (int index = 0; index < weeks * 7; index++)
        {
            var day = first.AddDays(index);
            // Leading and trailing days from the neighbouring months are drawn muted. This relies
            // on displayDay being in the month shown.
            bool inMonth = day.Month == displayDay.Month;
            bool today = day == DateTime.Today;
            Brush normal = inMonth ? White : OutOfMonth;

            var dayLabel = new TextBlock
            {
                Text = day.Day == 1 ? day.ToString("MMM d") : day.Day.ToString(CultureInfo.CurrentCulture),
                Margin = new Thickness(6, 3, 6, 2),
                Foreground = today ? White : inMonth ? Ink : Muted,
                FontWeight = day.Day == 1 || today ? FontWeights.SemiBold : FontWeights.Normal
            };

            var number = new Border
            {
                Child = dayLabel,
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = today ? Accent : null,
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(2, 2, 0, 0)
            };

            // Chips fit the cell's height; the overflow becomes "+N more".
            var chips = new StackPanel { Margin = new Thickness(4, 0, 4, 2) };
            // All-day entries sort first, then by start, then by title. This order decides which
            // chips survive when FitChips hides the overflow from the end.
            var entries = calendarEntries
                .Where(e => CalendarDisplay.OnDay(e, day))
                .OrderBy(e => e.AllDay ? 0 : 1).ThenBy(e => e.Start).ThenBy(e => e.Row.Title)
                .ToList();
            foreach (var entry in entries)
            {
                chips.Children.Add(Chip(entry));
            }

            var more = new TextBlock
            {
                Foreground = Accent,
                FontSize = 12,
                Margin = new Thickness(6, 0, 0, 0),
                Cursor = Cursors.Hand,
                Visibility = Visibility.Collapsed,
                ToolTip = "Show this day"
            };
            more.MouseLeftButtonDown += (_, e) =>
            {
                // Without this, the same press would reach the cell, select it and could start a
                // new appointment before the switch to Day view.
                e.Handled = true;                 // Beat the cell's "new appointment"
                displayDay = day;
                SetMode(1);
            };

            var body = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(number, Dock.Top);
            body.Children.Add(number);
            DockPanel.SetDock(more, Dock.Bottom);
            body.Children.Add(more);
            body.Children.Add(chips);

            var cell = new Border
            {
                Background = normal,
                BorderBrush = today ? Accent : Line,
                BorderThickness = today ? new Thickness(1) : new Thickness(0, 0, index % 7 != 6 ? 1 : 0, 1),
                Child = body,
                ClipToBounds = true
            };
            // Row 0 holds the weekday names, so day rows are offset by one.
            Grid.SetRow(cell, index / 7 + 1);
            Grid.SetColumn(cell, index % 7);
            grid.Children.Add(cell);
            // dayCells keeps each cell's normal brush so the selection highlight can be restored
            // to white or to the out-of-month shade.
            dayCells.Add((day, cell, normal));

            // Re-fit the chips on any size change: window resize, toolbar
            // wrapping, even a splitter drag.
            cell.SizeChanged += (_, _) => FitChips(cell, chips, more, entries.Count);

            // A press selects the day; a double-click creates an all-day
            // appointment on it. Right-click opens the slot menu.
            cell.MouseLeftButtonDown += (_, e) =>
            {
                CalendarSurface.Focus();
                SelectSlot(cell, normal, day);
                if (e.ClickCount == 2 && !IsBusy)
                {
                    e.Handled = true;
                    NewAppointment(day, allDay: true);
                }
            };
            cell.MouseRightButtonUp += (_, e) =>
            {
                e.Handled = true;
                SelectSlot(cell, normal, day);
                var sheet = SlotMenu(day.AddHours(9), allDay: true);
                sheet.PlacementTarget = cell;
                sheet.IsOpen = true;
            };
        }

        return grid;
    }

    /// <summary>
    /// Hides chips that do not fit, and shows their "+N more" line.
    /// </summary>
    private static void FitChips(Border cell, StackPanel chips, TextBlock more, int count)
    {
        // This must stay in step with the chip height and margin from Chip, or the count of chips
        // that fit drifts.
        const double chipHeight = 21;      // A chip plus its margin
        // This 26 must match the height of the day-number header. If the header grows while this
        // stays the same, the last visible chip is clipped.
        double available = cell.ActualHeight - 26; // Below the day number
        // With available space under one chip this is 0, and the clamp keeps it from going
        // negative on tiny cells.
        int fits = Math.Max(0, (int)Math.Floor(available / chipHeight));

        bool overflow = count > fits;
        // Example: 5 entries in room for 3 chips gives 2 shown and "+3 more". When fits is 0, no
        // chips show and the line still counts them all.
        int shown = overflow ? Math.Max(0, fits - 1) : count;  // The "+N more" line takes one chip's place
        for (int i = 0; i < chips.Children.Count; i++)
        {
            chips.Children[i].Visibility = i < shown ? Visibility.Visible : Visibility.Collapsed;
        }

        more.Visibility = overflow ? Visibility.Visible : Visibility.Collapsed;
        more.Text = overflow ? $"+{count - shown} more" : "";
    }

    /// <summary>
    /// Events of 24 hours or more go to the all-day band even when timed. They are then excluded
    /// from the timed columns below, so none is drawn twice.
    /// </summary>
    private static bool InAllDayRow(CalendarEntry e) =>
        e.AllDay || e.End - e.Start >= TimeSpan.FromHours(24);

    // ---- Day / Work Week / Week time grid --------------------------------------
    private UIElement BuildTimeGrid(DateTime first, int days)
    {
        // Scroll bar width: the header rows reserve the same space on the
        // right, so day columns line up over the timed ones.
        double scrollbar = SystemParameters.VerticalScrollBarWidth;

        // Column layout shared by the headers, the all-day row and the timed
        // grid: the time-label gutter, one column per day, and optionally the
        // scroll bar's width.
        Grid Headers(bool addScrollbar)
        {
            var columns = new Grid();
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
            for (int c = 0; c < days; c++)
            {
                columns.ColumnDefinitions.Add(new ColumnDefinition());
            }
            if (addScrollbar)
            {
                columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(scrollbar) });
            }
            return columns;
        }

        var outer = new Grid();
        outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // date headers
        outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // all day row
        outer.RowDefinitions.Add(new RowDefinition());                             // scrolling grid

        // Date headers, outside the scroll viewer so they never scroll away.
        // Each opens that day in Day view.
        var head = Headers(addScrollbar: true);
        outer.Children.Add(head);

        // All-day row, outside the scroll viewer so it never scrolls away.
        var allDayRow = Headers(addScrollbar: true);
        Grid.SetRow(allDayRow, 1);
        outer.Children.Add(allDayRow);
        allDayRow.Children.Add(new Border
        {
            BorderBrush = Line,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new TextBlock
            {
                Text = "All day",
                FontSize = 11,
                Foreground = Muted,
                Margin = new Thickness(6, 4, 4, 4)
            }
        });

        for (int d = 0; d < days; d++)
        {
            var day = first.AddDays(d);
            bool today = day == DateTime.Today;
            var date = new TextBlock { Margin = new Thickness(8, 6, 4, 6) };
            date.Inlines.Add(new Run(day.Day.ToString(CultureInfo.CurrentCulture))
            {
                FontSize = 20,
                Foreground = today ? Accent : Ink,
                FontWeight = today ? FontWeights.SemiBold : FontWeights.Normal
            });
            date.Inlines.Add(new Run("  " + day.ToString(days <= 5 ? "dddd" : "ddd"))
            {
                Foreground = today ? Accent : Muted
            });
            // This copy of the loop variable is what the click handlers close over.
            var fieldDay = day;
            var header = new Border
            {
                Child = date,
                BorderBrush = today ? Accent : Line,
                BorderThickness = today ? new Thickness(1, 0, 0, 3) : new Thickness(1, 0, 0, 1),
                Cursor = Cursors.Hand,
                ToolTip = day.ToString("D"),
                Background = White  // A background makes the whole header the hit area
            };
            header.MouseLeftButtonDown += (_, _) =>
            {
                displayDay = fieldDay;
                SetMode(1);
            };
            Grid.SetColumn(header, d + 1);
            head.Children.Add(header);

            // All-day band, above the scrolling grid.
            var band = new StackPanel { Margin = new Thickness(2, 2, 2, 2) };
            foreach (var entry in calendarEntries.Where(e => InAllDayRow(e) && CalendarDisplay.OnDay(e, day))
                         .OrderBy(e => e.Start))
            {
                band.Children.Add(Chip(entry));
            }

            var cellNormal = White;
            var cell = new Border
            {
                Child = band,
                MinHeight = 26,
                BorderBrush = Line,
                BorderThickness = new Thickness(1, 0, 0, 1),
                Background = cellNormal
            };
            cell.MouseLeftButtonDown += (_, e) =>
            {
                CalendarSurface.Focus();
                SelectSlot(cell, cellNormal, fieldDay);
                if (e.ClickCount == 2 && !IsBusy)
                {
                    e.Handled = true;
                    NewAppointment(fieldDay, allDay: true);
                }
            };
            cell.MouseRightButtonUp += (_, e) =>
            {
                e.Handled = true;
                SelectSlot(cell, cellNormal, fieldDay);
                var sheet = SlotMenu(fieldDay.AddHours(9), allDay: true);
                sheet.PlacementTarget = cell;
                sheet.IsOpen = true;
            };
            Grid.SetColumn(cell, d + 1);
            allDayRow.Children.Add(cell);
        }

        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetRow(scroller, 2);
        outer.Children.Add(scroller);

        var inner = Headers(addScrollbar: false);
        // 48 half-hour slots of SlotHeight each, matching the StackPanel of slots below.
        inner.Height = 24 * 2 * SlotHeight;
        scroller.Content = inner;

        var canvas = new Canvas();
        inner.Children.Add(canvas);

        // The check is on the culture's short time pattern. Any pattern with no AM/PM designator
        // gets two-digit hours.
        bool twentyFourHour = !CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains('t');
        for (int hour = 0; hour < 24; hour++)
        {
            var label = new TextBlock
            {
                // 24-hour locales omit the AM/PM designator outright (their
                // short time pattern has no `t`), so HH:mm — not "h tt".
                Text = twentyFourHour
                    ? $"{hour:00}:00"
                    : DateTime.Today.AddHours(hour).ToString("h tt", CultureInfo.InvariantCulture),
                FontSize = 11,
                Foreground = Muted,
                Width = 50,
                TextAlignment = TextAlignment.Right
            };
            Canvas.SetTop(label, hour * 2 * SlotHeight + 1);
            canvas.Children.Add(label);
        }

        for (int d = 0; d < days; d++)
        {
            var day = first.AddDays(d);
            bool businessDay = day.DayOfWeek != DayOfWeek.Saturday && day.DayOfWeek != DayOfWeek.Sunday;

            // One grid per day: slot-index rows + a layer canvas for blocks.
            var cellGrid = new Grid();
            Grid.SetColumn(cellGrid, d + 1);
            inner.Children.Add(cellGrid);

            // 48 half-hour slots: the gridline rhythm of the spreadsheet.
            var slots = new StackPanel();
            for (int i = 0; i < 48; i++)
            {
                var at = day.AddMinutes(30 * i);
                // Business hours run from 8:00 up to the 16:30 slot. Weekends are always
                // off-hours.
                bool work = businessDay && at.Hour >= 8 && at.Hour < 17;
                var normal = work ? White : OffHours;
                var slot = new Border
                {
                    Height = SlotHeight,
                    Background = normal,

                    // Dark line below each full hour; lighter line below
                    // each half hour.
                    BorderBrush = i % 2 == 1 ? Line : HalfLine,
                    BorderThickness = new Thickness(1, 0, 0, 1)
                };
                slot.MouseLeftButtonDown += (_, e) =>
                {
                    CalendarSurface.Focus();
                    SelectSlot(slot, normal, at);
                    if (e.ClickCount == 2 && !IsBusy)
                    {
                        e.Handled = true;
                        NewAppointment(at);
                    }
                };
                slot.MouseRightButtonUp += (_, e) =>
                {
                    e.Handled = true;
                    SelectSlot(slot, normal, at);
                    var sheet = SlotMenu(at, allDay: false);
                    sheet.PlacementTarget = slot;
                    sheet.IsOpen = true;
                };
                slots.Children.Add(slot);
            }
            cellGrid.Children.Add(slots);

            // Layer for the timed chips, over the slots.
            var layer = new Canvas { ClipToBounds = true };
            cellGrid.Children.Add(layer);

            // Overlap columnar layout: overlapping events share the day
            // width instead of stacking on top of each other. Clusters are
            // maximal runs of chips transitively overlapping; within a
            // cluster, chips are packed into the lowest free column, and
            // every chip of the cluster gets the cluster's column count.
            var segments = calendarEntries
                .Where(e => !InAllDayRow(e) && CalendarDisplay.OnDay(e, day))
                .Select(e =>
                {
                    // Segments are clipped to this day. A timed event crossing midnight is placed
                    // from 0:00 or up to the next midnight instead of running off the canvas.
                    var start = e.Start < day ? day : e.Start;
                    var end = e.End > day.AddDays(1) ? day.AddDays(1) : e.End;
                    return (Entry: e, Start: start, End: end);
                })
                .OrderBy(s => s.Start)
                .ThenByDescending(s => s.End)  // Longer chips first in dense runs: less re-packing for the rest
                .ToList();
            var placed = new List<(Border Chip, DateTime Start, DateTime End, int Column)>();
            var cluster = new List<int>();       // Indices of the cluster in progress
            // ends grows only when no column is free, so its final Count is the widest number of
            // columns the cluster ever needed.
            var ends = new List<DateTime>();     // Current end of each column's chip in the cluster
            DateTime runEnd = DateTime.MinValue;
            // Keyed by index into placed. It is filled in only when a cluster flushes, so every
            // key exists before SizeChanged reads it; the last flush after the loop covers the
            // final cluster.
            var columnsOf = new Dictionary<int, int>();  // Column count per placed chip

            void FlushCluster()
            {
                foreach (int at in cluster)
                {
                    columnsOf[at] = ends.Count;
                }
                cluster.Clear();
                ends.Clear();
            }

            foreach (var segment in segments)
            {
                // A new cluster starts only when this segment begins at or after the furthest
                // visible end so far. Flushing gives every chip of the finished cluster the same
                // column count, which is the number of columns it opened.
                if (segment.Start >= runEnd)
                {
                    FlushCluster();
                }
                // A chip under 30 minutes is drawn at least 30 minutes tall,
                // and keeps its column until it has been visually passed.
                var visibleEnd = segment.End - segment.Start < TimeSpan.FromMinutes(30)
                    ? segment.Start.AddMinutes(30)
                    : segment.End;
                // A column is reused once its last chip ended at or before this start, so
                // back-to-back events share a column; touching ends do not count as an overlap.
                int column = ends.FindIndex(end => end <= segment.Start);
                if (column < 0)
                {
                    column = ends.Count;  // Opening a new column
                    ends.Add(visibleEnd);
                }
                else
                {
                    ends[column] = visibleEnd;
                }
                // runEnd tracks the visible end, not the real end. A 10-minute event at 9:00
                // therefore still clusters with one starting at 9:20, because its chip is drawn
                // down to 9:30.
                if (visibleEnd > runEnd) runEnd = visibleEnd;

                var chip = Chip(segment.Entry, false);
                chip.BorderThickness = new Thickness(4, 1, 1, 1);
                chip.BorderBrush = ColorsFor(segment.Entry.Row.File).Edge;
                // One slot stands for 30 minutes. 9:30 is 570 minutes, which is 19 slots down; the
                // 1 offsets the chip below the gridline.
                Canvas.SetTop(chip, (segment.Start - day).TotalMinutes / 30 * SlotHeight + 1);
                // Height is scaled from the visible end, so a 30-minute minimum covers one slot.
                // The 2 is taken off as a gap, with a floor of 20.
                chip.Height = Math.Max(20, (visibleEnd - segment.Start).TotalMinutes / 30 * SlotHeight - 2);
                layer.Children.Add(chip);
                cluster.Add(placed.Count);
                placed.Add((chip, segment.Start, visibleEnd, column));
            }
            FlushCluster();

            Rectangle? now = null;
            if (day == DateTime.Today)
            {
                now = new Rectangle { Height = 2, Fill = NowLine, IsHitTestVisible = false };
                // The offset comes from the time of the build and does not move afterwards. The
                // line clips to the canvas, so any vertical position is safe to set.
                Canvas.SetTop(now, (DateTime.Now - day).TotalMinutes / 30 * SlotHeight);
                layer.Children.Add(now);
            }

            // The layer takes clicks on its chips; with no background, clicks
            // elsewhere fall through to the slots below.
            layer.IsHitTestVisible = true;
            layer.Background = null;
            layer.SizeChanged += (_, _) =>
            {
                for (int i = 0; i < placed.Count; i++)
                {
                    var (chip, _, _, column) = placed[i];
                    // Lanes divide the current width by the chip's cluster column count. With 3
                    // columns in a 300-wide day each lane is 100, so column 2 starts at 201 and is
                    // 98 wide.
                    double lane = layer.ActualWidth / columnsOf[i];
                    Canvas.SetLeft(chip, lane * column + 1);
                    chip.Width = Math.Max(8, lane - 2);
                }
                if (now is not null)
                {
                    // The now line spans all lanes, so it is resized along with the chips.
                    now.Width = layer.ActualWidth;
                }
            };
        }

        // Open scrolled to the business hours.
        scroller.ScrollChanged += (_, e) => WorkHours.Text =
            (e.VerticalOffset + scroller.ViewportHeight) / 44 is var h
            ? $"{(int)h:00}:{(int)(h % 1 * 60):00}"
            : "";
        scroller.Loaded += (_, _) =>
        {
            // Eight hours of two slots each puts 8:00 at the top of the view.
            scroller.ScrollToVerticalOffset(8 * 2 * SlotHeight);
            WorkHours.Text = "17:00";
        };

        return outer;
    }
    /// <summary>
    /// The contacts chrome: the contact commands and the view buttons on the
    /// ribbon, plus the folder navigation pane.
    /// </summary>
    private void BuildContactsChrome()
    {
        var strip = ContactsRibbonPanel;
        contactNew = Ribbon("\uE77B", "New Contact", "Create a new contact", () =>
            New_Click(this, new RoutedEventArgs()), false, strip);
        RibbonSeparator(strip);
        contactOpen = Ribbon("\uE8A7", "Open", "Open the selected contact", () =>
            Edit_Click(this, new RoutedEventArgs()), false, strip);
        contactDelete = Ribbon("\uE74D", "Delete", "Delete the selected contact", () =>
            Remove_Click(this, new RoutedEventArgs()), false, strip);
        contactEmail = Ribbon("\uE715", "Email", "Write an email to the selected contact", () =>
            Email_Click(this, new RoutedEventArgs()), false, strip);
        RibbonSeparator(strip);
        contactSync = Ribbon("\uE895", "Sync", "Sync contacts from the server", () =>
            Sync_Click(this, new RoutedEventArgs()), false, strip);
        contactStop = Ribbon("\uE71A", "Stop", "Stop the current operation", () =>
            Cancel_Click(this, new RoutedEventArgs()), false, strip);
        RibbonSeparator(strip);
        contactImport = Ribbon("\uE8B5", "Import", "Import a vCard (.vcf) file", () =>
            Import_Click(this, new RoutedEventArgs()), false, strip);
        contactExport = Ribbon("\uEDE1", "Export", "Export the selected contact as a vCard (.vcf)", () =>
            Export_Click(this, new RoutedEventArgs()), false, strip);
        Ribbon("\uE8FA", "Suggested", "People you have written to who are not in Contacts yet (Suggested Contacts)",
            () => (Window.GetWindow(this) as MainWindow)?.OpenSuggestedContacts(), false, strip);
        AddContactViewButtons(strip);

        var outer = new StackPanel { Margin = new Thickness(10) };
        var header = new TextBlock { FontSize = 15, Foreground = Ink, Margin = new Thickness(0, 0, 0, 8) };
        header.Inlines.Add(new Run("\uE70D") { FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 11 });
        header.Inlines.Add(new Run("  My Contacts"));
        outer.Children.Add(header);
        contactFolders = new StackPanel();
        outer.Children.Add(contactFolders);
        ContactsNav.Child = new ScrollViewer { Content = outer, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

}
