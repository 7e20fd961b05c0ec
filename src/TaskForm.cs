/*
 * A WPF window that edits one organizer task and reports through Saved whether it stored or
 * deleted anything. The constructor builds the ribbon, the info strip, the form grid and the notes
 * box, fills the controls from the item and wires their events. Refresh recomputes the recurrence
 * label and the info strip from a preview copy of the task. SaveAndClose turns the controls into a
 * new item through Collect and passes it to Persist when set, otherwise to the local store. Delete
 * removes the task through Remove or archives it locally. The repeatDays field is shared state:
 * the recurrence menu writes it, and Refresh and Collect read it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DesktopMail.Core;

namespace DesktopMail;

/// <summary>Edits a task: subject, notes, dates, status, priority, % complete, reminder.</summary>
internal sealed class TaskForm : Window
{
    private readonly OrganizerStore store;
    private readonly OrganizerItem original;
    private readonly TextBox subject = new() { Name = "TaskSubject" };
    private readonly TextBox body = new()
    {
        Name = "TaskNotes",
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        BorderThickness = new Thickness(1),
        BorderBrush = new SolidColorBrush(Color.FromRgb(199, 199, 199)),
        Padding = new Thickness(10, 8, 10, 8),
    };
    private readonly DateTimePicker start = new() { TimeVisible = false };
    private readonly DateTimePicker due = new() { TimeVisible = false };
    private readonly DateTimePicker reminder = new();
    private readonly CheckBox reminderOn = new() { Content = "Reminder", VerticalAlignment = VerticalAlignment.Center };
    private readonly ComboBox status = new() { ItemsSource = OrganizerItem.Statuses, MinWidth = 170 };
    private readonly ComboBox priority = new() { ItemsSource = new[] { "Low", "Normal", "High" }, MinWidth = 110 };
    private readonly ComboBox percent = new()
    {
        IsEditable = true,
        Width = 80,
        ItemsSource = new[] { "0%", "25%", "50%", "75%", "100%" },
    };
    private readonly TextBlock info = new() { Name = "TaskInfo", VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock recurrence = new() { Foreground = OrganizerView.Muted, VerticalAlignment = VerticalAlignment.Center };
    private readonly Border infoBar = new() { Padding = new Thickness(14, 6, 14, 6) };
    /// <summary>
    /// Repeat interval in days, where 0 means no recurrence; it starts from the item and changes
    /// only through the recurrence menu.
    /// </summary>
    private int repeatDays;
    /// <summary>
    /// Set to true only after a save or delete succeeds, so the caller can tell that the task
    /// changed.
    /// </summary>
    internal bool Saved { get; private set; }
    /// <summary>Server mode: saves the task instead of the local store.</summary>
    internal Func<OrganizerItem, Task<bool>>? Persist { get; set; }

    private readonly TextBlock ownerText = new() { VerticalAlignment = VerticalAlignment.Center };

    /// <summary>Server mode: deletes the task.</summary>
    internal Func<OrganizerItem, Task<bool>>? Remove { get; set; }

    internal void ShowWhere(string? where) => ownerText.Text = "Me";

    /// <summary>
    /// The suffix is added only for positive values, for example 7 gives "Every week (the next
    /// task…)", 3 gives "Every 3 days (…)" and 0 gives just "None".
    /// </summary>
    internal static string RepeatLabel(int days) =>
        (days switch
        {
            0 => "None",
            1 => "Every day",
            7 => "Every week",
            14 => "Every 2 weeks",
            28 => "Every 4 weeks",
            _ => $"Every {days} days",
        })
        + (days > 0 ? " (the next task is created when you mark this one complete)" : "");

    public TaskForm(OrganizerStore store, OrganizerItem item)
    {
        this.store = store;
        original = item;
        repeatDays = item.RepeatDays;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;
        Width = 900;
        Height = 640;
        MinWidth = 560;
        MinHeight = 350;
        // The style resource may not be reachable before the window has an owner, so the Loaded
        // handler below tries again when status is still unstyled.
        if (TryFindResource("ModuleSelector") is Style selectStyle)
            status.Style = priority.Style = selectStyle;
        status.Height = priority.Height = percent.Height = 32;
        Background = OrganizerView.Pane;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Title = (item.Title.Length > 0 ? item.Title : "Untitled") + "  -  Task";
        // Escape closes the window without saving, and Ctrl+S runs the same path as the Save &
        // Close button.
        InputBindings.Add(new KeyBinding(new GroupwareEditWindow.RelayCommand(Close), Key.Escape, ModifierKeys.None));
        InputBindings.Add(new KeyBinding(new GroupwareEditWindow.RelayCommand(() => SaveAndClose()), Key.S, ModifierKeys.Control));

        var root = new DockPanel();
        Content = root;

        // ――― ribbon bar ―――
        var ribbon = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 6, 8, 6) };
        var bar = new Border { Child = ribbon, Background = Brushes.White,
            BorderBrush = OrganizerView.LineBrush, BorderThickness = new Thickness(0, 0, 0, 1) };
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        var saveButton = GroupwareEditWindow.RibbonButton("\uE74E", "Save & Close", "Save on this computer and close (Ctrl+S)");
        saveButton.Name = "OrganizerSave";
        ribbon.Children.Add(saveButton);
        saveButton.Click += (_, _) => SaveAndClose();
        // Delete is offered only for a task that has already been stored, meaning it has a
        // revision or a server file.
        if (item.Revision > 0 || item.ServerFile != null)
        {
            var del = GroupwareEditWindow.RibbonButton("\uE74D", "Delete", "Delete this task");
            ribbon.Children.Add(del);
            del.Click += (_, _) => Delete();
        }
        ribbon.Children.Add(GroupwareEditWindow.Separator());
        // The caption reflects the current state, but a click always runs the mark-complete save
        // path.
        var complete = GroupwareEditWindow.RibbonButton("\uE73E", item.Completed ? "Mark Not Complete" : "Mark Complete",
            "Mark this task complete and close");
        ribbon.Children.Add(complete);
        complete.Click += (_, _) => SaveAndClose(markComplete: true);
        ribbon.Children.Add(GroupwareEditWindow.Separator());
        var repeat = GroupwareEditWindow.RibbonButton("\uE8EE", "Recurrence ▾", "Repeat this task after it is completed");
        ribbon.Children.Add(repeat);
        repeat.Click += (_, _) =>
        {
            var menu = new ContextMenu { PlacementTarget = repeat, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            // Preset intervals come first; a custom current value is appended so it still shows up
            // checked, for example repeatDays 3 gives 0, 1, 7, 14, 28, 3.
            var options = new List<int> { 0, 1, 7, 14, 28 };
            if (!options.Contains(repeatDays)) options.Add(repeatDays);
            foreach (var days in options)
            {
                var choice = new MenuItem
                {
                    Header = days == 0 ? "No recurrence" : RepeatLabel(days).Split(" (")[0],
                    IsCheckable = true, IsChecked = days == repeatDays,
                };
                // Each handler captures its own loop value, then Refresh updates the recurrence
                // label right away.
                choice.Click += (_, _) => { repeatDays = days; Refresh(); };
                menu.Items.Add(choice);
            }
            menu.IsOpen = true;
        };

        // ――― the info strip (tinted blue; red when overdue) ―――
        infoBar.Child = info;
        DockPanel.SetDock(infoBar, Dock.Top);
        root.Children.Add(infoBar);

        // ――― form ―――
        var form = new Grid { Margin = new Thickness(16, 12, 16, 10) };
        // The values encode column kinds: 1 is a star column, 0 is Auto and anything else is fixed
        // pixels, which gives label, field, label, field, label, auto.
        foreach (double width in new[] { 100, 1, 90, 1, 90, 0 })
            form.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = width == 1 ? new GridLength(1, GridUnitType.Star)
                      : width == 0 ? GridLength.Auto : new GridLength(width),
            });
        form.ColumnDefinitions[1].MinWidth = 290;
        for (int i = 0; i < 5; i++) form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        void Cell(UIElement element, int row, int col, int span = 1)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, col);
            Grid.SetColumnSpan(element, span);
            // Odd columns hold the star-sized inputs, so they get an 18-pixel right gap before the
            // next label.
            if (element is FrameworkElement f) f.Margin = new Thickness(0, 5, col % 2 == 1 ? 18 : 0, 5);
            form.Children.Add(element);
        }
        GroupwareEditWindow.Boxed(subject);
        GroupwareEditWindow.Boxed(body);
        Cell(GroupwareEditWindow.Label("Subject"), 0, 0); Cell(subject, 0, 1, 5);
        Cell(GroupwareEditWindow.Label("Start date"), 1, 0); Cell(start, 1, 1);
        Cell(GroupwareEditWindow.Label("Status"), 1, 2); Cell(status, 1, 3, 3);
        Cell(GroupwareEditWindow.Label("Due date"), 2, 0); Cell(due, 2, 1);
        Cell(GroupwareEditWindow.Label("Priority"), 2, 2); Cell(priority, 2, 3);
        Cell(GroupwareEditWindow.Label("% Complete"), 2, 4); Cell(percent, 2, 5);
        Cell(reminderOn, 3, 0); Cell(reminder, 3, 1);
        Cell(GroupwareEditWindow.Label("Owner"), 3, 2);
        Cell(ownerText, 3, 3, 3);
        Cell(GroupwareEditWindow.Label("Recurrence"), 4, 0); Cell(recurrence, 4, 1, 5);
        var formBorder = new Border { Child = form, Background = Brushes.White,
            BorderBrush = OrganizerView.LineBrush, BorderThickness = new Thickness(0, 0, 0, 1) };
        DockPanel.SetDock(formBorder, Dock.Top);
        root.Children.Add(formBorder);

        // These run after Boxed, so this border, padding and top alignment take precedence over
        // whatever Boxed sets on the notes box.
        body.BorderThickness = new Thickness(1);
        body.BorderBrush = new SolidColorBrush(Color.FromRgb(199, 199, 199));
        body.VerticalContentAlignment = VerticalAlignment.Top;
        body.Padding = new Thickness(10, 8, 10, 8);
        body.GotKeyboardFocus += (_, _) => body.BorderBrush = OrganizerView.Accent;
        body.LostKeyboardFocus += (_, _) => body.BorderBrush = new SolidColorBrush(Color.FromRgb(199, 199, 199));
        Loaded += (_, _) =>
        {
            if (status.Style is null && TryFindResource("ModuleSelector") is Style late)
                status.Style = priority.Style = late;
        };
        // Added last and without a dock, the notes box fills whatever space the DockPanel has
        // left.
        root.Children.Add(new Border
        {
            Child = body, Background = Brushes.White, Margin = new Thickness(0, 6, 0, 0),
            Padding = new Thickness(16, 10, 16, 12),
        });

        subject.Text = item.Title;
        body.Text = item.Body;
        ownerText.Text = "Me";
        start.Value = item.Start;
        due.Value = item.Due;
        reminder.Value = item.Reminder;
        reminderOn.IsChecked = item.Reminder != null;
        status.SelectedItem = item.StatusText;
        // Any stored priority other than Low or High is shown as Normal.
        priority.SelectedItem = item.Priority is "Low" or "High" ? item.Priority : "Normal";
        // A completed task always shows 100%, whatever percentage is stored.
        percent.Text = (item.Completed ? 100 : item.PercentComplete) + "%";
        reminder.IsEnabled = item.Reminder != null;
        reminderOn.Click += (_, _) =>
        {
            reminder.IsEnabled = reminderOn.IsChecked == true;
            // Turning the reminder on with no time set proposes 8:00 on the due date, or on today
            // when there is no due date.
            if (reminderOn.IsChecked == true && reminder.Value is null)
                reminder.Value = (due.Value?.Date ?? DateTime.Today).AddHours(8);
        };
        due.Changed += Refresh;
        status.SelectionChanged += (_, _) =>
        {
            // Choosing Completed forces 100%, and leaving Completed while at 100% drops back to
            // 0%, so the two fields stay consistent.
            if ((status.SelectedItem as string) == "Completed") percent.Text = "100%";
            else if (percent.Text == "100%") percent.Text = "0%";
            Refresh();
        };
        subject.TextChanged += (_, _) => Title = (subject.Text.Trim().Length > 0 ? subject.Text.Trim() : "Untitled") + "  -  Task";
        Loaded += (_, _) => { subject.Focus(); subject.CaretIndex = subject.Text.Length; };
        Refresh();
    }

    private void Refresh()
    {
        recurrence.Text = RepeatLabel(repeatDays);
        DateTime? dueDate = null;
        // If the picker throws ArgumentException, the preview treats the task as having no due
        // date instead of failing.
        try { dueDate = due.Value?.Date; } catch (ArgumentException) { }
        // The preview is never saved; it combines the original item with the current due date and
        // status so the strip reflects unsaved edits.
        var preview = original with
        {
            Due = dueDate,
            Completed = (status.SelectedItem as string) == "Completed",
        };
        string text = TaskSchedule.Info(preview, DateTime.Today);
        info.Text = text.Length > 0 ? text : "No due date.";
        // Red tint and overdue text for an overdue preview, blue tint otherwise.
        infoBar.Background = new SolidColorBrush(preview.IsOverdue
            ? Color.FromRgb(253, 231, 233)
            : Color.FromRgb(232, 241, 250));
        info.Foreground = preview.IsOverdue ? OrganizerView.Overdue : OrganizerView.Ink;
    }

    internal OrganizerItem Collect()
    {
        // Trimming before and after removing '%' accepts input like " 75 % " as 75; text that is
        // not a number, or a value outside 0–100, raises ArgumentException, which SaveAndClose
        // shows to the user.
        if (!int.TryParse(percent.Text.Trim().TrimEnd('%').Trim(), out int percentValue)
            || percentValue is < 0 or > 100)
            throw new ArgumentException("% Complete must be a number from 0 to 100.");
        string statusText = status.SelectedItem as string ?? "Not Started";
        // Either signal counts as completion, for example status In Progress with 100% still
        // yields a completed task.
        bool completed = statusText == "Completed" || percentValue == 100;
        // A checked Reminder with no time raises an error, but a completed task later drops the
        // reminder anyway.
        DateTime? reminderAt = (reminderOn.IsChecked == true)
            ? (reminder.Value ?? throw new ArgumentException("Choose the reminder date and time, or clear Reminder."))
            : null;
        // The with-copy keeps every property the form does not edit, such as revision, server file
        // and archive state, from the original.
        return original with
        {
            Title = subject.Text.Trim(),
            Body = body.Text,
            Start = start.Value?.Date,
            Due = due.Value?.Date,
            Reminder = completed ? null : reminderAt,
            Priority = priority.SelectedItem as string ?? "Normal",
            RepeatDays = repeatDays,
            Completed = completed,
            Status = completed ? "Completed" : statusText,
            PercentComplete = completed ? 100 : percentValue,
        };
    }

    private async void SaveAndClose(bool markComplete = false)
    {
        try
        {
            var value = Collect();
            // Both branches pass Complete an item whose Completed flag is the pre-edit value (the
            // second branch passes false); the second branch covers a recurring task that became
            // complete through status or percentage.
            if (markComplete) value = OrganizerStore.Complete(value with { Completed = original.Completed });
            else if (value.Completed && !original.Completed && value.RepeatDays > 0)
                value = OrganizerStore.Complete(value with { Completed = false });
            if (Persist != null)
            {
                // The window is disabled while the server call runs, so a second click cannot
                // start another save; finally re-enables it even if the call throws.
                IsEnabled = false;
                // A false result leaves the window open with Saved unchanged.
                try { if (!await Persist(value)) return; }
                finally { IsEnabled = true; }
            }
            else store.Save(value);
            Saved = true;
            // Setting DialogResult is what closes the dialog for the caller.
            DialogResult = true;
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or IOException)
        {
            MessageBox.Show(this, error.Message, "Cannot save the task", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void Delete()
    {
        // Deletion goes to the server only when the task has a server file and a Remove delegate
        // is set; otherwise it takes the local path.
        bool serverItem = original.ServerFile != null && Remove != null;
        if (MessageBox.Show(this,
                serverItem
                    ? $"Delete \"{original.Title}\" from the server?"
                    : $"Delete \"{original.Title}\"? A recovery copy is kept on this computer.",
                "Delete task", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        if (serverItem)
        {
            IsEnabled = false;
            try
            {
                // When Remove returns false, the window stays open and Saved remains false.
                if (await Remove!(original)) { Saved = true; DialogResult = true; }
            }
            finally { IsEnabled = true; }
        }
        else
        {
            // A local delete is really a save with Archived set, which is what the confirmation
            // means by keeping a recovery copy.
            try { store.Save(original with { Archived = true }); Saved = true; DialogResult = true; }
            catch (Exception ex) when (ex is InvalidOperationException or IOException)
            { MessageBox.Show(this, ex.Message, "Cannot delete the task"); }
        }
    }
}
