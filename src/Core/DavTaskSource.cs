using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ical.Net;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using Ical.Net.Serialization;
using Task = System.Threading.Tasks.Task;

namespace DesktopMail.Core;

/// <summary>
/// The calendar's tasks, shown through the same interface as the organizer's own To Do sources.
/// They are the VTODO objects of the account's task list, read from the calendar cache; a change
/// made here is written to the server and then synced.
/// </summary>
public sealed class DavTaskSource : IServerTaskSource
{
    private readonly AccountSettings account;
    private readonly MessageStorage storage;
    private readonly Func<DavService>? service;

    /// <summary>A Microsoft 365 account's tasks are shown read-only; nothing is written back.</summary>
    public const string MicrosoftReadOnlyMessage =
        "Microsoft 365 contacts and To Do tasks are shown read-only in this version of Triosync. " +
        "Change them in Outlook or Outlook on the web, then use Sync. New contacts can be saved on " +
        "this computer. (Calendar appointments can be created and changed here.)";

    public bool ReadOnly => account.IsMicrosoft365;

    /// <summary>New tasks are saved to the task list that is on the server. Without such a list,
    /// no task can be created.</summary>
    public bool CanCreate => !ReadOnly && TaskCollection() != null;

    public string Label => account.EmailAddress;

    public DavTaskSource(AccountSettings account, MessageStorage storage,
        Func<DavService>? service = null)
    {
        this.account = account;
        this.storage = storage;
        this.service = service;
    }

    private DavService Service() => service?.Invoke() ?? new DavService();

    /// <summary>The first known collection that holds tasks (VTODO), or null when there is none
    /// or the collections cannot be read.</summary>
    private DavCollection? TaskCollection()
    {
        try
        {
            return Service().Collections(storage, false)
                .FirstOrDefault(c => c.Components?.Contains("VTODO") == true);
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public IReadOnlyList<OrganizerItem> List()
    {
        IReadOnlyList<GroupwareRow> rows;
        try { rows = Service().Read(storage, false); }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        { return Array.Empty<OrganizerItem>(); }
        var items = new List<OrganizerItem>();
        // A file can yield several rows, so files are deduplicated and each is parsed once.
        foreach (var file in rows.Where(r => r.Kind == "Task").Select(r => r.File).Distinct())
        {
            try
            {
                var item = FromIcs(File.ReadAllText(file), file);
                if (item != null) items.Add(item);
            }
            catch (Exception ex) when (ex is IOException or FormatException or ArgumentException or InvalidOperationException) { }
        }
        return items;
    }

    /// <summary>A stable id from the task's UID, or from its file when it has none.</summary>
    internal static Guid IdFor(string uid, string file)
        => new(System.Security.Cryptography.MD5.HashData(
            System.Text.Encoding.UTF8.GetBytes(uid.Length > 0 ? uid : file)));

    public static OrganizerItem? FromIcs(string ics, string file)
    {
        var calendar = Calendar.Load(CalendarTimeZones.Normalize(ics));
        var todo = calendar?.Todos.FirstOrDefault();
        if (todo == null) return null;
        var status = (todo.Status ?? "").ToUpperInvariant();
        var complete = status == "COMPLETED" || todo.Completed != null;
        var due = When(todo.Due)?.Date;
        var start = When(todo.DtStart)?.Date;
        DateTime? reminder = null;
        var trigger = todo.Alarms.FirstOrDefault()?.Trigger;
        if (trigger != null)
            reminder = trigger.DateTime is { } absolute ? When(absolute)
                : trigger.Duration is { } relative
                    ? When(todo.Due ?? todo.DtStart)?.Add(relative.ToTimeSpanUnspecified())
                    : null;
        var repeat = 0;
        if (todo.RecurrenceRules.FirstOrDefault() is { } rule && rule.Frequency is FrequencyType.Daily or FrequencyType.Weekly)
            repeat = rule.Frequency == FrequencyType.Daily ? Math.Max(1, rule.Interval) : 7 * Math.Max(1, rule.Interval);
        // RFC 5545 priorities 1 to 4 are high and 6 to 9 low; 0 (undefined) and 5 both read as
        // Normal. ToIcs writes 1, 5 or 9, so a value like 3 becomes 1 after a save.
        var priority = todo.Priority switch { >= 1 and <= 4 => "High", >= 6 => "Low", _ => "Normal" };
        // COMPLETED status or a completion stamp wins over everything else; without a status, any
        // percentage above zero still reads as In Progress.
        var taskStatus = complete ? "Completed" : (status == "IN-PROCESS" ? "In Progress"
            : status == "CANCELLED" ? "Deferred" : todo.PercentComplete > 0 ? "In Progress" : "Not Started");
        var modified = When(todo.LastModified) is { } revision
            ? new DateTimeOffset(revision) : (DateTimeOffset?)null;
        return new OrganizerItem(IdFor(todo.Uid ?? "", file), "Task",
            string.IsNullOrWhiteSpace(todo.Summary) ? "(No subject)" : todo.Summary.Trim(),
            todo.Description ?? "", due, reminder, priority, complete, repeat, 0, false,
            modified, start, taskStatus, complete ? 100 : Math.Clamp(todo.PercentComplete, 0, 100))
        { ServerFile = file };
    }

    public static string ToIcs(OrganizerItem item, string? existing)
    {
        // An existing file is loaded and edited in place, so properties this method does not set
        // survive the save.
        var calendar = existing == null ? new Calendar() : (Calendar.Load(CalendarTimeZones.Normalize(existing)) ?? new Calendar());
        var todo = calendar.Todos.FirstOrDefault();
        // A task with no VTODO in its file gets a fresh UID and so a new id from IdFor.
        if (todo == null) { todo = new Todo { Uid = Guid.NewGuid().ToString() }; calendar.Todos.Add(todo); }
        todo.Summary = item.Title.Trim();
        todo.Description = item.Body.Length == 0 ? null : item.Body;
        todo.Due = item.Due is { } d ? new CalDateTime(d.Year, d.Month, d.Day) : null;
        todo.DtStart = item.Start is { } s ? new CalDateTime(s.Year, s.Month, s.Day) : null;
        todo.Priority = item.Priority switch { "High" => 1, "Low" => 9, _ => 5 };
        todo.PercentComplete = item.Completed ? 100 : Math.Clamp(item.PercentComplete, 0, 100);
        todo.Status = item.Completed ? "COMPLETED"
            : item.Status is "In Progress" or "Waiting on someone else" ? "IN-PROCESS"
            : item.Status == "Deferred" ? "CANCELLED" : "NEEDS-ACTION";
        // `COMPLETED` and `LAST-MODIFIED` are UTC clock stamps by RFC 5545, not wall
        // time anywhere.
        todo.Completed = item.Completed ? new CalDateTime(DateTime.UtcNow, true) : null;
        todo.LastModified = new CalDateTime(DateTime.UtcNow, true);
        // Alarms and recurrence rules are rebuilt from the item each time, so only the first of
        // several on the server survives a save.
        todo.Alarms.Clear();
        // A completed task is written without a reminder.
        if (item.Reminder is { } rem && !item.Completed)
        {
            // The reminder is written as an absolute UTC TRIGGER: it is carried in a private
            // property and turned into the TRIGGER line after serialization.
            var alarm = new Alarm { Action = "DISPLAY", Description = item.Title.Trim() };
            // The stamp is built by hand in the basic UTC form (yyyyMMddTHHmmssZ) because the
            // rewrite after serialization only matches that form.
            alarm.AddProperty("X-TRIOSYNC-REMINDER",
                rem.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture));
            todo.Alarms.Add(alarm);
        }
        todo.RecurrenceRules.Clear();
        if (item.RepeatDays > 0 && item.Due != null)
            todo.RecurrenceRules.Add(new RecurrencePattern(item.RepeatDays % 7 == 0 ? FrequencyType.Weekly : FrequencyType.Daily, item.RepeatDays % 7 == 0 ? item.RepeatDays / 7 : item.RepeatDays));
        var serializer = new CalendarSerializer();
        var text = serializer.SerializeToString(calendar) ?? throw new InvalidOperationException("The task could not be written.");
        // Ical.Net writes an empty TRIGGER line for an alarm with no trigger set; it is removed
        // here so the alarm does not carry two TRIGGER properties once the private property is
        // rewritten below.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"(?m)^TRIGGER:\r?\n", "");
        // The private property becomes the absolute trigger line, e.g.
        // X-TRIOSYNC-REMINDER:20250301T083000Z turns into
        // TRIGGER;VALUE=DATE-TIME:20250301T083000Z. A value that does not match this exact UTC
        // pattern is left as the private property.
        return System.Text.RegularExpressions.Regex.Replace(text, @"X-TRIOSYNC-REMINDER:(\d{8}T\d{6}Z)", "TRIGGER;VALUE=DATE-TIME:$1");
    }

    /// <summary>Writes the task to its collection on the server (a new one to the task list), then
    /// syncs so the cached copy follows.</summary>
    public async Task SaveAsync(OrganizerItem item, System.Threading.CancellationToken ct)
    {
        if (ReadOnly) throw new InvalidOperationException(MicrosoftReadOnlyMessage);
        var service = Service();
        DavResource? resource = null; DavCollection? collection = null; string? existing = null;
        if (item.ServerFile != null)
        {
            resource = service.Resource(storage, false, item.ServerFile)
                ?? throw new InvalidOperationException("Sync the tasks before changing this one.");
            // The cached file is read so the save starts from the server's last synced text.
            existing = await File.ReadAllTextAsync(item.ServerFile, ct);
        }
        else
        {
            collection = TaskCollection() ?? throw new InvalidOperationException(
                "The server has no task list. The task is kept on this computer.");
        }
        await service.SaveAsync(account, storage, false, resource, collection, ToIcs(item, existing), ct);
        // The sync brings the cache up to date with what was just written, so the next List shows
        // it.
        await SyncAsync(null, ct);
    }

    public async Task DeleteAsync(OrganizerItem item, System.Threading.CancellationToken ct)
    {
        if (ReadOnly) throw new InvalidOperationException(MicrosoftReadOnlyMessage);
        var service = Service();
        var resource = item.ServerFile == null ? null : service.Resource(storage, false, item.ServerFile);
        if (resource == null) throw new InvalidOperationException("Sync the tasks before deleting this one.");
        await service.RemoveAsync(account, storage, false, resource, ct);
    }

    public async Task SyncAsync(IProgress<string>? progress, System.Threading.CancellationToken ct)
    {
        // A Microsoft 365 account's tasks come through the Graph organizer sync, not CalDAV.
        if (account.IsMicrosoft365)
        {
            await new GraphOrganizerService().SyncAsync(account, storage, false, progress, ct);
            return;
        }
        await Service().SyncAsync(account, storage, false, progress, ct, tasksOnly: TasksOnly);
    }

    /// <summary>An Exchange account with no calendar address syncs its tasks only.</summary>
    private bool TasksOnly => account.IsEws && string.IsNullOrWhiteSpace(account.CalendarUrl);

    /// <summary>The wall-clock date/time of a value: date-only and floating values as they are,
    /// others converted from UTC to local time.</summary>
    internal static DateTime? When(Ical.Net.DataTypes.CalDateTime? t)
        => t == null ? null : (!t.HasTime || t.IsFloating ? t.Value : t.AsUtc.ToLocalTime());
}

/// <summary>The account's own Local calendar (the local store, owned by neither an account nor a
/// server). Its files are events and nothing but them, each one file (UID.ics).</summary>
public static class LocalCalendar
{
    private static string Root(MessageStorage storage) => Path.Combine(storage.Root, "LocalCalendar");

    public static bool Contains(MessageStorage storage, string file)
        => Path.GetDirectoryName(Path.GetFullPath(file)) == Path.GetFullPath(Root(storage));

    public static IEnumerable<GroupwareRow> Read(MessageStorage storage)
        => Directory.Exists(Root(storage))
            ? Directory.EnumerateFiles(Root(storage), "*.ics")
                .SelectMany(f => GroupwareParser.Parse(File.ReadAllText(f), f)).Where(r => r.Kind == "Event")
            : Array.Empty<GroupwareRow>();

    /// <summary>Writes an event to the Local calendar: a new one when <paramref name="file"/> is null
    /// (its own file name), or over an existing one. The previous file is kept in the calendar's
    /// history before being overwritten.</summary>
    public static string Save(MessageStorage storage, string payload, string? file = null)
    {
        GroupwareEditor.ValidateEditable(payload, false, false, false);
        Directory.CreateDirectory(Root(storage));
        // A new file gets a random name rather than one from the event's UID.
        file ??= Path.Combine(Root(storage), Guid.NewGuid().ToString("N") + ".ics");
        if (!Contains(storage, file)) throw new IOException("Invalid local calendar location.");
        if (File.Exists(file))
        {
            Directory.CreateDirectory(Path.Combine(Root(storage), "History"));
            // A copy is made before the overwrite, so every earlier version stays in History under
            // its own random name.
            File.Copy(file, Path.Combine(Root(storage), "History", Guid.NewGuid() + ".ics"));
        }
        // Writing to a .tmp file and then moving it over the target means a failed write never
        // leaves a half-written event.
        File.WriteAllText(file + ".tmp", payload);
        File.Move(file + ".tmp", file, true);
        return file;
    }

    /// <summary>Removes an event from the Local calendar. A deletion is never a file deletion:
    /// the file is moved to the calendar's history, where restoring it is still possible.</summary>
    public static void Remove(MessageStorage storage, string file)
    {
        if (!Contains(storage, file)) throw new IOException("Invalid local calendar location.");
        Directory.CreateDirectory(Path.Combine(Root(storage), "History"));
        // Moving rather than deleting keeps the event recoverable; a missing file makes the move
        // throw.
        File.Move(file, Path.Combine(Root(storage), "History", Guid.NewGuid() + ".ics"));
    }
}
