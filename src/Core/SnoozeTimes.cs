/*
 * Turns a snooze choice and the current local time into its return time; Label formats that time
 * for display, and "Later today" rounds up through Round.
 */
namespace DesktopMail.Core;

/// <summary>
/// When a snoozed conversation comes back. "Later today" is rounded up to the next half hour,
/// the other choices return at 8 in the morning.
/// </summary>
public static class SnoozeTimes
{
    public static readonly string[] Choices = ["Later today", "Tomorrow", "This weekend", "Next week"];

    public static DateTime For(string choice, DateTime now)
    {
        var day = now.Date;
        // "Later today" at 22:10 gives 01:10, which rounds to 01:30 tomorrow, so it falls back to
        // 8:00 the next morning; on a Saturday, "This weekend" means Sunday.
        DateTime at = choice switch
        {
            "Later today" => Round(now.AddHours(3)) is var t && t.Date == day ? t : day.AddDays(1).AddHours(8),
            "Tomorrow" => day.AddDays(1).AddHours(8),
            "This weekend" => day.AddDays(now.DayOfWeek == DayOfWeek.Saturday ? 1 : Ahead(DayOfWeek.Saturday)).AddHours(8),
            "Next week" => day.AddDays(Ahead(DayOfWeek.Monday)).AddHours(8),
            _ => throw new ArgumentException("Unknown snooze time.")
        };
        return at;

        int Ahead(DayOfWeek target)
        {
            // Days until the target weekday, giving 7 rather than 0 when today already is that
            // day.
            int n = ((int)target - (int)now.DayOfWeek + 7) % 7;
            return n == 0 ? 7 : n;
        }
    }

    public static string Label(string choice, DateTime now)
    {
        var at = For(choice, now);
        return $"{choice}  ({(at.Date == now.Date ? at.ToString("t") : at.ToString("ddd d MMM, h:mm tt"))})";
    }

    internal static DateTime Round(DateTime t)
    {
        var hour = new DateTime(t.Year, t.Month, t.Day, t.Hour, 0, 0);
        // 17:10 becomes 17:30 and 17:45 becomes 18:00; even a few seconds past the hour round up.
        return t == hour ? t
            : t <= hour.AddMinutes(30) ? hour.AddMinutes(30)
            : hour.AddHours(1);
    }
}
