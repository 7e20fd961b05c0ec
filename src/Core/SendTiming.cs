using System.Text.Json;

namespace DesktopMail.Core;

/// <summary>
/// Two sending settings, both set in Advanced: the undo window between Send and the mail
/// going out, and how requests for a read receipt are answered. A file of its own: timing
/// has nothing to do with how anything renders.
/// </summary>
public sealed record SendTimingSettings(int UndoSeconds = 10,
    string ReadReceiptReplies = "Ask");

public static class SendTiming
{
    /// <summary>
    /// A per-test override of the settings file's path; reads and writes both follow it.
    /// </summary>
    public static string? FileOverride;

    /// <summary>
    /// The override wins over the test directory, which wins over the real config directory.
    /// </summary>
    static string FilePath
        => FileOverride ?? Path.Combine(SettingsStore.TestDirectory ?? Paths.ConfigDirectory, "sending.json");

    public static SendTimingSettings Load()
    {
        try
        {
            // A missing file, a null deserialisation, or an unreadable or malformed file all give
            // the defaults, so the first run and a corrupt file both behave the same.
            return !File.Exists(FilePath)
                ? new(10, "Ask")
                : JsonSerializer.Deserialize<SendTimingSettings>(File.ReadAllText(FilePath))
                   ?? new(10, "Ask");
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // Other exceptions are not caught and reach the caller.
            return new(10, "Ask");
        }
    }

    public static void Save(SendTimingSettings settings)
    {
        // The directory may not exist on first save; creating an existing one does nothing.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);

        // write-then-rename: a crash mid-write leaves the old file, never half of one
        File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(settings));
        // The rename replaces the old file in a single step, so a reader sees either the old
        // settings or the new ones.
        File.Move(FilePath + ".tmp", FilePath, overwrite: true);
    }

    /// <summary>0 is the honest word for "no undo", not merely tiny.</summary>
    public static string UndoLabel(int seconds)
        => seconds == 0 ? "Off (send at once)" : $"{seconds} seconds";

    /// <summary>The undo delays offered, in seconds.</summary>
    public static readonly int[] UndoChoices = [0, 5, 10, 20, 30];

    /// <summary>The Later ▾ options, stored and compared in English.</summary>
    public static readonly string[] LaterChoices = ["Tomorrow morning", "Monday morning"];

    /// <summary>The option's own text, moment included: what pressing it does.</summary>
    public static string LaterLabel(string choice, DateTime now)
        => $"{choice}  ({LaterFor(choice, now):ddd d MMM, h:mm tt})";

    /// <summary>
    /// When a Later ▾ option sends the mail: 8 in the morning the next day, or on the
    /// coming Monday.
    /// </summary>
    public static DateTime LaterFor(string choice, DateTime now)
    {
        // Uses now.Date, so the time of day never moves the result; it is always 8:00 on the
        // target day.
        var morning = now.Date.AddHours(8);

        // Any choice other than "Monday morning" falls through to the next day. On a Monday the
        // modulo gives 0, which becomes 7 so the mail goes the following Monday; on a Friday it
        // gives 3.
        return choice == "Monday morning"
            ? morning.AddDays((DayOfWeek.Monday - now.DayOfWeek + 7) % 7 == 0
                ? 7 : (DayOfWeek.Monday - now.DayOfWeek + 7) % 7)
            : morning.AddDays(1);
    }
}
