using System.IO;
using System.Text.Json;

namespace DesktopMail.Core;

/// <summary>One item for a task or a note. Named OrganizerItem; the Microsoft-owned "Task" name stays out.</summary>
public sealed record OrganizerItem(
    Guid Id,
    string Kind,
    string Title,
    string Body,
    DateTime? Due,
    DateTime? Reminder,
    string Priority,
    bool Completed,
    int RepeatDays,
    int Revision = 0,
    bool Archived = false,
    DateTimeOffset? UpdatedAt = null,
    DateTime? Start = null,
    string Status = "",
    int PercentComplete = 0)
{
    /// <summary>Ordered statuses; the first is the initial value.</summary>
    public static readonly string[] Statuses = { "Not Started", "In Progress", "Completed", "Waiting on someone else", "Deferred" };

    /// <summary>Null while the item is only on this computer, otherwise the path of its record on the server. Never serialized.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? ServerFile { get; init; }

    /// <summary>Plain words for where this item lives, so the distinction does not rest on a color alone. <c>ServerFile</c> decides.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string WhereText => ServerFile is null ? "On this computer" : "On the server";

    /// <summary>The date column, shared by both boxes. A task with no date reads "None"; a note has no due date at all.</summary>
    public string DueText => Due is { } d ? $"{d:ddd} {d:d}" : "None";

    /// <summary>Open / Overdue / Completed, where a column needs one word that covers everything Status and IsOverdue can say.</summary>
    public string State => Completed ? "Completed" : IsOverdue ? "Overdue" : "Open";

    /// <summary>The status a person chose; the derived phrase only when none was chosen. One source for the column and the reading pane.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string StatusText => Completed ? "Completed" : string.IsNullOrEmpty(Status) || Status == "Completed" ? (PercentComplete > 0 ? "In Progress" : "Not Started") : Status;
    /// <summary>
    /// Only the dates are compared, so a task due earlier today is not overdue until tomorrow.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsOverdue => !Completed && Due is { } d && d.Date < DateTime.Today;

    /// <summary>The group this task sits in, computed from the date on every redraw rather than stored,
    /// so tasks move themselves when today comes around.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DueGroup => TaskSchedule.Group(this, DateTime.Today);

    [System.Text.Json.Serialization.JsonIgnore]
    public string ModifiedText => UpdatedAt is { } u ? $"{u.LocalDateTime:ddd} {u.LocalDateTime:d} {u.LocalDateTime:t}" : "";
    [System.Text.Json.Serialization.JsonIgnore]
    public string Preview
    {
        get
        {
            var text = string.Join(" ", (Body ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            // Line breaks become spaces and anything past 140 characters is cut, with an ellipsis
            // added.
            return text.Length <= 140 ? text : text[..140] + "…";
        }
    }
    [System.Text.Json.Serialization.JsonIgnore]
    public string NoteText => string.IsNullOrEmpty(Body) ? Title : Title + Environment.NewLine + Body;

    public static (string Title, string Body) SplitNote(string text)
    {
        var lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
        var first = Array.FindIndex(lines, l => l.Trim().Length > 0);
        // Text with no visible line gives an empty title, which Save rejects.
        if (first < 0) return ("", "");
        var title = lines[first].Trim();
        // The capture box holds a whole paragraph; the item's title can only hold so much of it.
        if (title.Length > 255) title = title[..255];
        return (title, string.Join(Environment.NewLine, lines.Skip(first + 1)).TrimEnd());
    }
}

/// <summary>One set of rules for what each section means, so the box that paints a task can never disagree with the one
/// that reminds about it. A task's own date decides its section.</summary>
public static class TaskSchedule
{
    public static readonly string[] Groups = { "Overdue", "Today", "Tomorrow", "This Week", "Next Week", "Later", "No Date", "Completed" };

    /// <summary>
    /// Monday gives (1+6)%7 = 0 days back; Sunday gives (0+6)%7 = 6 days back, to the Monday
    /// before.
    /// </summary>
    static DateTime WeekStart(DateTime day) => day.Date.AddDays(-(((int)day.DayOfWeek + 6) % 7)); // a week runs Monday → Sunday

    public static string Group(OrganizerItem item, DateTime today)
    {
        if (item.Completed) return "Completed";
        if (item.Due is not { } due) return "No Date";
        var day = due.Date;
        today = today.Date;
        if (day < today) return "Overdue";
        if (day == today) return "Today";
        if (day == today.AddDays(1)) return "Tomorrow";
        // On a Wednesday, WeekStart is Monday and the limit is the following Monday, exclusive, so
        // Thursday through Sunday fall here.
        if (day < WeekStart(today).AddDays(7)) return "This Week"; // Sunday still counts as this week
        if (day < WeekStart(today).AddDays(14)) return "Next Week";
        return "Later";
    }

    /// <summary>
    /// A name not in Groups gives -1 and sorts ahead of "Overdue".
    /// </summary>
    public static int GroupOrder(string group) => Array.IndexOf(Groups, group);

    /// <summary>Quick Follow-Up as start and due dates. "This Week" runs from today to Friday, or just today once Friday
    /// has passed; a choice that is not one of these sets neither date.</summary>
    public static (DateTime?, DateTime?) FollowUp(string choice, DateTime today)
    {
        today = today.Date;
        var week = WeekStart(today);
        switch (choice)
        {
            case "Today": return (today, today);
            case "Tomorrow": return (today.AddDays(1), today.AddDays(1));
            // Friday is week+4. On a Saturday or Sunday that Friday has passed, so both dates are
            // today.
            case "This Week": return (today, today > week.AddDays(4) ? today : week.AddDays(4));
            // Next Monday (week+7) through next Friday (week+11).
            case "Next Week": return (week.AddDays(7), week.AddDays(11));
            default: return (null, null);
        }
    }

    /// <summary>The one line that says where a task stands relative to today.</summary>
    public static string Info(OrganizerItem item, DateTime today)
        => item.Completed ? "This task is completed."
            : item.Due is not { } due ? ""
            : ((due.Date - today.Date).Days switch { 0 => "Due today.", 1 => "Due tomorrow.", -1 => "Due yesterday.", var d => d < 0 ? $"Due {-d} days ago." : $"Due in {d} days." });
}

/// <summary>Local tasks and notes, one JSON file each.</summary>
public sealed class OrganizerStore
{
    private readonly string root;
    public string Root => root;
    public OrganizerStore(MessageStorage storage)
    {
        root = Path.Combine(storage.Root, "Organizer");
        Directory.CreateDirectory(root);
    }
    public IReadOnlyList<OrganizerItem> List()
    {
        var items = new List<OrganizerItem>();
        foreach (var file in Directory.EnumerateFiles(root, "*.json"))
        {
            var text = File.ReadAllText(file);
            // One unreadable or mismatched file makes the whole list throw rather than drop that
            // item without notice.
            var item = JsonSerializer.Deserialize<OrganizerItem>(text) ?? throw new InvalidDataException($"Unreadable organizer record: {Path.GetFileName(file)}");
            // A record only counts if its name and ID agree; otherwise editing would save a duplicate.
            if (Path.GetFileNameWithoutExtension(file) != item.Id.ToString("N")) throw new InvalidDataException("Organizer ID does not match its filename.");
            // An item saved without its own modified time takes the file's.
            if (!item.Archived) items.Add(item.UpdatedAt is null
                ? item with { UpdatedAt = File.GetLastWriteTimeUtc(file) }
                : item);
        }
        // Id breaks ties between equal times, so the order stays stable from one redraw to the
        // next.
        return items.OrderByDescending(i => i.UpdatedAt).ThenBy(i => i.Id).ToArray();
    }
    public OrganizerItem Save(OrganizerItem item)
    {
        if (item.Id == Guid.Empty || item.Kind is not "Task" and not "Note" || string.IsNullOrWhiteSpace(item.Title))
            throw new ArgumentException("Enter a title.");
        if (item.RepeatDays is < 0 or > 366)
            throw new ArgumentException("Repeat interval must be 0–366 days.");
        if (item.RepeatDays > 0 && item.Due is null)
            throw new ArgumentException("A repeating task needs a due date.");
        if (item.PercentComplete is < 0 or > 100)
            throw new ArgumentException("% Complete must be 0–100.");
        if (item.Start is { } start && item.Due is { } endDate && start.Date > endDate.Date)
            throw new ArgumentException("The start date is after the due date.");
        var path = Path.Combine(root, item.Id.ToString("N") + ".json");
        // The lock file is held with FileShare.None for the whole read-check-write, so two windows
        // cannot both pass the revision check and overwrite each other; a second opener gets an
        // IOException instead of waiting.
        using var writeLock = new FileStream(Path.Combine(root, "write.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        if (File.Exists(path))
        {
            var existing = JsonSerializer.Deserialize<OrganizerItem>(File.ReadAllText(path)) ?? throw new InvalidDataException("Unreadable existing item.");
            // The caller's Revision must equal the one on disk. A mismatch means someone saved
            // after this copy was loaded.
            if (existing.Revision != item.Revision)
                throw new InvalidOperationException("This item changed in another window. Reload before editing.");
            var history = Path.Combine(root, "History");
            Directory.CreateDirectory(history);
            var archive = Path.Combine(history, item.Id.ToString("N") + "-" + existing.Revision + ".json");
            // Each older revision is copied once into History under its ID and revision number; an
            // archive that already exists is left as it is.
            if (!File.Exists(archive)) File.Copy(path, archive);
        }
        else if (item.Revision != 0)
        {
            // A nonzero revision with no file means the item was deleted or moved after it was
            // loaded, so saving would bring it back.
            throw new InvalidOperationException("The original item is missing. Reload before editing.");
        }
        // checked makes a revision at int.MaxValue throw rather than wrap to a negative number.
        var saved = item with { Revision = checked(item.Revision + 1), UpdatedAt = DateTimeOffset.UtcNow };
        // A unique temp name with CreateNew keeps two saves from sharing one temp file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(fs, saved);
                // Flush(true) pushes the bytes to disk before the move, so the replaced file is
                // never swapped for one that is only half written.
                fs.Flush(true);
            }
            // The overwrite-move swaps in the whole file at once; a reader sees the old record or
            // the new one, never a partial one.
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        return saved;
    }
    /// <summary>
    /// Completing a completed task reopens it; 100% drops back to 0 so it does not still read as
    /// done. A one-off task loses its reminder, and a repeating task stays open with due, start and
    /// reminder all moved by RepeatDays, keeping their gaps.
    /// </summary>
    public static OrganizerItem Complete(OrganizerItem item) => item.Completed ? item with { Completed = false, Status = "Not Started", PercentComplete = item.PercentComplete >= 100 ? 0 : item.PercentComplete }
        : item.RepeatDays == 0 ? item with { Completed = true, Reminder = null, Status = "Completed", PercentComplete = 100 }
        : item.Due is null ? throw new InvalidOperationException("Repeating tasks require a due date.")
        : item with { Due = item.Due!.Value.AddDays(item.RepeatDays), Start = item.Start?.AddDays(item.RepeatDays), Reminder = item.Reminder?.AddDays(item.RepeatDays), Completed = false, Status = "Not Started", PercentComplete = 0 };
    /// <summary>
    /// A null Reminder compares as false, so tasks without one never show up.
    /// </summary>
    public IReadOnlyList<OrganizerItem> Reminders(DateTime now) => List().Where(i => i.Kind == "Task" && !i.Completed && i.Reminder <= now).ToArray();
}
