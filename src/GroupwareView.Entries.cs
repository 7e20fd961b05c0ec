using System.Windows;
using System.Windows.Controls;
using DesktopMail.Core;

namespace DesktopMail;

/// <summary>Opening, creating and deleting calendar entries, their menus, and the messages the view shows.</summary>
public partial class GroupwareView
{
    internal const string MicrosoftReadOnlyMessage =
        "Microsoft 365 contacts, tasks and imported items are read-only in this version. Change them in Outlook or Outlook on the web.";

    /// <summary>Asks a yes/no question; tests set it to answer without a dialog.</summary>
    internal Func<string, string, bool>? ConfirmCalendar { get; set; }

    private Func<string, string, bool> DefaultConfirm => (title, text) =>
        MessageBox.Show(Window.GetWindow(this), text, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>The HTTP handler of Exchange calls, for tests; null uses the default.</summary>
    internal HttpMessageHandler? EwsHandler { get; set; }

    private void Inform(string title, string text)
    {
        Status.Text = text;
        MessageBox.Show(Window.GetWindow(this), text, title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>The Exchange item behind an entry, or null when it is not one.</summary>
    private EwsCalendarItem? NativeOf(CalendarEntry entry) =>
        storage is null ? null : EwsCalendarService.Item(storage, entry.Row.File);

    /// <summary>An Exchange meeting that another organizer sent.</summary>
    private static bool ReceivedInvitation(EwsCalendarItem? native) => native is { Meeting: true, Organizer: false };

    internal void NewAppointment(DateTime start, bool allDay = false, bool recurring = false) =>
        EditItem(null, null, initialDay: start.Date, initialStart: allDay ? start.Date : start,
            initialEnd: allDay ? start.Date.AddDays(1) : start.AddMinutes(30), initialAllDay: allDay, openRecurrence: recurring);

    private void OpenEntry(CalendarEntry entry) => EditItem(entry.Row);

    /// <summary>Deletes through the row removal, which asks first and handles each backend.</summary>
    private void DeleteEntry(CalendarEntry entry) => RemoveRow(entry.Row);

    private void EditRow(GroupwareRow row) => EditItem(row);

    private void ComposeTo(GroupwareRow row)
    {
        ItemsGrid.SelectedItem = row;
        Email_Click(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Opens the event of a calendar reminder in its editor. False when the event is not in this
    /// calendar, so the reminder shows its details instead.
    /// </summary>
    internal bool OpenReminderEvent(string file, DateTime start)
    {
        if (storage is null || contacts || tasks) return false;
        var row = rows.FirstOrDefault(r => r.File == file) ?? service.Read(storage, false).FirstOrDefault(r => r.File == file);
        if (row is null) return false;
        displayDay = start.Date;
        EditItem(row);
        return true;
    }

    /// <summary>The reminder choices for an entry, the current one checked.</summary>
    private void AddReminderItems(ItemCollection items, CalendarEntry entry)
    {
        int? current = null;
        try { current = NativeOf(entry)?.Reminder ?? GroupwareEditWindow.ReminderOf(File.ReadAllText(entry.Row.File)); }
        catch (IOException) { }
        foreach (var (label, minutes) in ReminderChoices)
        {
            var item = new MenuItem { Header = label, IsCheckable = true, IsChecked = minutes == current, IsEnabled = !IsBusy };
            item.Click += (_, _) => SetReminder(entry, minutes);
            items.Add(item);
        }
    }

    private ContextMenu EntryMenu(CalendarEntry entry)
    {
        var menu = new ContextMenu();
        void Add(string header, Action click)
        {
            var item = new MenuItem { Header = header, IsEnabled = !IsBusy };
            item.Click += (_, _) => click();
            menu.Items.Add(item);
        }
        Add("Open", () => OpenEntry(entry));
        var reminder = new MenuItem { Header = "Reminder" };
        AddReminderItems(reminder.Items, entry);
        menu.Items.Add(reminder);
        Add("Recurrence…", () => EditRecurrence(entry));
        menu.Items.Add(new Separator());
        Add("Delete", () => DeleteEntry(entry));
        return menu;
    }

    private ContextMenu SlotMenu(DateTime at, bool allDay)
    {
        var menu = new ContextMenu();
        void Add(string header, Action click)
        {
            var item = new MenuItem { Header = header, IsEnabled = !IsBusy && account is not null };
            item.Click += (_, _) => click();
            menu.Items.Add(item);
        }
        Add(allDay ? "New all-day event" : "New appointment", () => NewAppointment(at, allDay));
        Add("New recurring appointment", () => NewAppointment(at, allDay, true));
        return menu;
    }
}
