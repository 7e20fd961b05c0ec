/*
 * Builds a small WPF window that reminds about one calendar event and hands every decision back to
 * the caller through callbacks. Build lays out the subject, the start time and a collapsed details
 * area. A join button appears only when the event's file yields a meeting link, followed by Open,
 * Snooze and Dismiss. The save callback receives the next time the reminder should fire, and the
 * Closing handler calls saved to decide whether a snooze still has to be stored. Open first tries
 * the optional edit callback, then toggles an inline panel built by DetailsPanel from the event
 * data.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DesktopMail.Core;

namespace DesktopMail;

    // A reminder on the desktop is a small window of its own. Open brings the
    // event up here, in this same popup, unless an editor for it can be shown.
    static class CalendarReminderPopup
    {
        // Builds, but does not show.
        internal static Window Build(
            CalendarReminder item, Window? owner, Action<DateTime> save,
            Func<bool> saved, Func<bool>? edit = null)
        {
            // A null link means the event has no online meeting, and the join button below is
            // skipped.
            OnlineMeetingLink? link = OnlineMeeting.FromFile(item.File);
            // The height follows the content, and the window is centred on its owner when one is
            // given, otherwise on the screen.
            var window = new Window
            {
                Title = "Calendar reminder",
                Owner = owner,
                Width = 440,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
                FontSize = 13,
            };
            var panel = new StackPanel { Margin = new Thickness(20) };
            window.Content = panel;

            // The subject opens the event the same way Open does.
            var subject = new TextBlock
            {
                Text = item.Subject,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Cursor = Cursors.Hand,
                ToolTip = edit == null ? "Double-click to open" : "Double-click to open and change it",
            };
            panel.Children.Add(subject);
            panel.Children.Add(new TextBlock
            {
                Text = item.Start.ToString("ddd dd MMM, HH:mm"),
                Margin = new Thickness(0, 10, 0, 10),
            });

            // Details of the event, hidden until one is opened.
            var details = new ContentControl
            {
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 0, 0, 10)
            };
            // The details area is added before the buttons so it appears above them; its content
            // is only built when Open shows it.
            panel.Children.Add(details);

            if (link != null)
            {
                var join = new Button
                {
                    Content = link.JoinLabel,
                    FontWeight = FontWeights.SemiBold,
                    Padding = new Thickness(10, 4, 10, 4),
                    Margin = new Thickness(0, 0, 0, 8),
                    Background = new SolidColorBrush(Color.FromRgb(0x46, 0x47, 0xc4)),
                    Foreground = Brushes.White,
                    ToolTip = link.Url,
                };
                join.Click += (_, _) =>
                {
                    // Any failure to launch the link, whatever its cause, is shown as a message
                    // over the popup instead of escaping the click handler.
                    try { OnlineMeeting.Open!(link.Url); }
                    catch (Exception ex) { MessageBox.Show(window, ex.Message, "Cannot open the meeting"); }
                };
                panel.Children.Add(join);
            }

            // The button is created here so Open can relabel it, but it is added to the panel
            // after the join button, giving the order join, Open, Snooze, Dismiss.
            var open = new Button
            {
                Content = "Open",
                Margin = new Thickness(0, 0, 0, 4),
                ToolTip = edit == null ? "Show this event here" : "Open this event to change it",
            };
            AutomationProperties.SetName(open, "Open");
            open.Click += (_, _) => Open();
            subject.MouseLeftButtonDown += (_, mouse) =>
            {
                // A double-click only opens and never hides: while the details are visible the
                // check fails, so only the Open button collapses them again.
                if (mouse.ClickCount == 2 && details.Visibility != Visibility.Visible) Open();
            };

            // This is shared by the Open button and the subject's double-click. Each call either
            // hands off to the editor, hides the visible details or builds and shows them.
            void Open()
            {
                // The event's own form wins when one can be shown.
                if (edit != null && details.Visibility != Visibility.Visible)
                {
                    bool shown;
                    // If edit returns false, the code falls through to the inline details. If it
                    // throws, the message is shown and nothing else happens.
                    try { shown = edit(); }
                    catch (Exception ex) { MessageBox.Show(window, ex.Message, "Cannot open the event"); return; }
                    if (shown) return;
                }

                // A second press hides the details and restores the label. The content is rebuilt
                // from the event on the next open, not reused.
                if (details.Visibility == Visibility.Visible)
                {
                    details.Visibility = Visibility.Collapsed;
                    open.Content = "Open";
                    return;
                }

                // An empty file path skips reading altogether. Both that case and a null result
                // from Details lead to the fallback text.
                var existing = item.File.Length == 0
                    ? null
                    : CalendarReminderData.Details(item.File, item.Start);
                details.Content = existing != null
                    ? DetailsPanel(existing)
                    : new TextBlock
                    {
                        Text = "The event could not be read. Open it in the Calendar.",
                        Foreground = Brushes.DimGray,
                        TextWrapping = TextWrapping.Wrap,
                    };
                details.Visibility = Visibility.Visible;
                open.Content = "Hide details";
            }

            var snooze = new Button { Content = "Snooze 15 minutes", Margin = new Thickness(0, 0, 0, 4) };
            var dismiss = new Button { Content = "Dismiss" };
            panel.Children.Add(open);
            panel.Children.Add(snooze);
            panel.Children.Add(dismiss);

            snooze.Click += (_, _) =>
            {
                try
                {
                    // The window closes only after the save succeeds. On failure the message
                    // appears and the popup stays open, so the reminder is not lost.
                    save.Invoke(DateTime.Now.AddMinutes(15));
                    window.Close();
                }
                catch (Exception ex) { MessageBox.Show(window, ex.Message, "Cannot save reminder"); }
            };
            dismiss.Click += (_, _) =>
            {
                try
                {
                    // Dismiss passes the largest possible DateTime as the next reminder time.
                    save.Invoke(DateTime.MaxValue);
                    window.Close();
                }
                catch (Exception ex) { MessageBox.Show(window, ex.Message, "Cannot save reminder"); }
            };

            // Closing the window without either button snoozes the reminder;
            // if that cannot be saved, the window stays open.
            window.Closing += (_, e) =>
            {
                // Closing from Snooze or Dismiss also raises this event. This check stops the
                // 15-minute snooze from overwriting the time just saved, provided saved() reports
                // that save.
                if (saved()) return;

                // Any exception from save cancels the close, which keeps the window open as the
                // comment above describes.
                try { save.Invoke(DateTime.Now.AddMinutes(15)); }
                catch { e.Cancel = true; }
            };

            return window;
        }

        internal static FrameworkElement DetailsPanel(ReminderDetails d)
        {
            var facts = new Grid();
            facts.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            facts.ColumnDefinitions.Add(new ColumnDefinition());
            var muted = new SolidColorBrush(Color.FromRgb(0x61, 0x61, 0x61));

            // Rows with blank values are skipped entirely. Each new row takes the current row
            // count as its index, so the grid has no gaps.
            void Row(string label, string value)
            {
                if (string.IsNullOrWhiteSpace(value)) return;
                int row = facts.RowDefinitions.Count;
                facts.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var heading = new TextBlock
                {
                    Text = label,
                    Foreground = muted,
                    Margin = new Thickness(0, 0, 12, 6),
                };
                Grid.SetRow(heading, row);
                facts.Children.Add(heading);
                var body = new TextBlock
                {
                    Text = value,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 6),
                };
                Grid.SetRow(body, row);
                Grid.SetColumn(body, 1);
                facts.Children.Add(body);
            }

            Row("When", CalendarReminderData.When(d));
            Row("Where", d.Location);
            Row("Organizer", d.Organizer);
            // Example: with 10 attendees the value is the first 8 joined by "; " followed by ";
            // and 2 more". With no attendees the string is empty and Row drops it.
            Row("Attendees", d.Attendees.Length <= 8
                ? string.Join("; ", d.Attendees)
                : string.Join("; ", d.Attendees.Take(8)) + $"; and {d.Attendees.Length - 8} more");

            var stack = new StackPanel();
            stack.Children.Add(facts);
            // The notes go in a read-only TextBox so the text can be selected and scrolled. Its
            // height is capped at 220 and it is trimmed so leading blank lines do not take space.
            if (!string.IsNullOrWhiteSpace(d.Notes))
            {
                var notes = new TextBox
                {
                    Text = d.Notes.Trim(),
                    IsReadOnly = true,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    MaxHeight = 220,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0)),
                    Padding = new Thickness(4),
                    Margin = new Thickness(0, 4, 0, 0),
                };
                AutomationProperties.SetName(notes, "Notes");
                stack.Children.Add(notes);
            }

            // The rows and notes are wrapped in a light bordered box, which is the element Open
            // places into the details area.
            return new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xF7, 0xF7, 0xF7)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 8, 10, 8),
                Child = stack,
            };
        }
    }
