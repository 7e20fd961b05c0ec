using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DesktopMail.Core;

namespace DesktopMail;

/// <summary>
/// A date box with an optional time box beside it; the time box offers the quarter-hours of
/// ReminderTimes and takes any other time typed in. Value is null while no date is chosen; a time
/// that cannot be read throws ArgumentException when Value is read.
/// </summary>
public sealed class DateTimePicker : UserControl
{
    private readonly DatePicker date = new() { MinWidth = 130, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly ComboBox time = new() { Width = 80, Margin = new Thickness(6, 0, 0, 0), VerticalContentAlignment = VerticalAlignment.Center, IsEditable = true, ItemsSource = ReminderTimes.Choices };

    /// <summary>Raised when the date or the time changes.</summary>
    public event Action? Changed;

    public DateTimePicker()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(date);
        panel.Children.Add(time);
        Content = panel;
        date.SelectedDateChanged += (_, _) => Changed?.Invoke();
        time.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => Changed?.Invoke()));
    }

    /// <summary>False shows the date only.</summary>
    public bool TimeVisible
    {
        get => time.Visibility == Visibility.Visible;
        set => time.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public DateTime? Value
    {
        get
        {
            if (date.SelectedDate is not { } day) return null;
            if (!TimeVisible) return day.Date;
            // An empty time box means midnight.
            if (time.Text.Trim().Length == 0) return day.Date;
            if (!DateTime.TryParse(time.Text.Trim(), CultureInfo.CurrentCulture, DateTimeStyles.NoCurrentDateDefault, out var at))
                throw new ArgumentException("Enter a time such as " + DateTime.Today.AddHours(9.5).ToString("t") + ".");
            return day.Date + at.TimeOfDay;
        }
        set
        {
            date.SelectedDate = value?.Date;
            time.Text = value is { } v ? v.ToString("HH:mm", CultureInfo.InvariantCulture) : "";
        }
    }
}
