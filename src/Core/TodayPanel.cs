using System.IO;

namespace DesktopMail.Core;

/// <summary>
/// One row of the Today panel's Action list: a follow-up you flagged
/// for yourself or one of your own tasks, due soon or already
/// overdue.
/// </summary>
public sealed record TodayTask(
    AccountSettings Account,
    string Title,
    DateTime Due,
    string Where,
    string Priority,
    OrganizerItem? Item = null,
    // The owning account's MessageStorage.
    MessageStorage? Storage = null)
{
    /// <summary>
    /// Whether this task is already past its due date, so the row can be
    /// flagged overdue rather than just due today or later.
    /// </summary>
    public bool Overdue => Due.Date < DateTime.Today;

    /// <summary>
    /// The short due-date label shown in the task list: "Due today",
    /// the due date for later work, or the original due date for overdue work.
    /// </summary>
    public string DueText => Overdue ? $"Overdue · due {Due:ddd d MMM}" : Due.Date == DateTime.Today ? "Due today" : $"Due {Due:ddd d MMM}";
}

/// <summary>
/// One row of the Today panel's Upcoming meetings list.
/// </summary>
public sealed record TodayMeeting(AccountSettings Account, string Title,
    DateTime Start, DateTime End, bool AllDay, string Location, string File = "")
{
    /// <summary>
    /// The short time-range label shown on an upcoming meeting row, or
    /// "All day" for all-day events.
    /// </summary>
    public string TimeText => AllDay ? "All day" : $"{Start:t} – {End:t}";
}

/// <summary>
/// Tracks which inbox messages have been manually confirmed as not
/// needing a reply after all, so the Reply-needed signal can
/// stop showing them. One file path per line, in MessageStorage.Root.
/// </summary>
public sealed class ReplyDismissals(MessageStorage storage)
{
    /// <summary>
    /// The dismissal file sits directly in the storage root, so it shares the root's lifetime with
    /// the account's stored messages.
    /// </summary>
    private readonly string path = Path.Combine(storage.Root, "today-no-reply-needed.txt");

    /// <summary>
    /// Loads all dismissed inbox paths, ignoring a missing file and
    /// treating read failures as no dismissals so Today still renders.
    /// </summary>
    public HashSet<string> Load()
    {
        try
        {
            // Blank lines are skipped and paths are compared ignoring case, so a path appended
            // twice or written with different casing still counts as one dismissal.
            return File.Exists(path)
                ? File.ReadAllLines(path).Where(l => l.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        catch (IOException)
        {
            // Only IOException is turned into an empty set. Other exceptions from reading the file
            // reach the caller.
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Persists one dismissed inbox path, creating the storage root when
    /// needed before appending the confirmation.
    /// </summary>
    public void Add(string filePath)
    {
        // Creating the root first lets the first dismissal succeed on a fresh account. If the
        // directory already exists, nothing happens.
        Directory.CreateDirectory(storage.Root);
        // Appending never checks for an existing entry, so the file can hold duplicates. Load
        // collapses them.
        File.AppendAllLines(path, [filePath]);
    }
}
