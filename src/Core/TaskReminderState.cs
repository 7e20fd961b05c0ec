/*
 * Stores reminder snooze and dismiss times for tasks in a JSON file under the given root. Due
 * rereads the file on every call, and a missing or corrupt file counts as empty. Snooze and
 * Dismiss rewrite the whole map through a temporary file.
 */
using System.IO;
using System.Text.Json;

namespace DesktopMail.Core;
public sealed class TaskReminderState(string root)
{
    private string Folder => Path.Combine(root, "ReminderState");
    private string PathName => Path.Combine(Folder, "task-reminders.json");
    /// <summary>
    /// The reminder time is part of the key, so changing a task's reminder gives it a new key and
    /// an older snooze or dismissal stops applying.
    /// </summary>
    public static string Key(OrganizerItem item) => (item.ServerFile ?? item.Id.ToString()) + "|" + item.Reminder?.ToString("yyyyMMddTHHmmss");
    private Dictionary<string, DateTime> Read()
    { try { return !File.Exists(PathName) ? new() : JsonSerializer.Deserialize<Dictionary<string, DateTime>>(File.ReadAllText(PathName)) ?? new(); } catch (Exception ex) when (ex is IOException or JsonException) { return new(); } }
    public IReadOnlyList<OrganizerItem> Due(IEnumerable<OrganizerItem> tasks, DateTime now)
    {
        var states = Read();
        // A task is due when its reminder has passed and it has no stored time or that time has
        // passed. Duplicates by key are kept once.
        return tasks.Where(i => i.Kind == "Task" && !i.Completed && !i.Archived && i.Reminder is { } n && n <= now && (!states.TryGetValue(Key(i), out var next) || next <= now))
            .GroupBy(Key).Select(g => g.First()).OrderBy(i => i.Reminder).ToArray();
    }
    public void Snooze(OrganizerItem item, DateTime until) => Set(item, until);
    /// <summary>
    /// MaxValue is never reached by now, so a dismissed task stays hidden until its key changes.
    /// </summary>
    public void Dismiss(OrganizerItem item) => Set(item, DateTime.MaxValue);
    private void Set(OrganizerItem item, DateTime next)
    { var states = Read(); states[Key(item)] = next; Directory.CreateDirectory(Folder); File.WriteAllText(PathName + ".tmp", JsonSerializer.Serialize(states)); File.Move(PathName + ".tmp", PathName, true); }
}
