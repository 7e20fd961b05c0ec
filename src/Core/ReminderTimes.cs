namespace DesktopMail.Core;

using System.Globalization;

/// <summary>Scheduled alerts share one grid: quarter-hours, 00:00 through 23:45.</summary>
public static class ReminderTimes
{
    private const double Quarter = 15;

    /// <summary>Snap to the next quarter.</summary>
    public static DateTime RoundUp(DateTime value)
    {
        var q = TimeSpan.FromMinutes(Quarter).Ticks;
        // Integer division rounds down, so adding one quarter less a tick first rounds up; a value
        // already on a quarter stays put, e.g. 10:00 stays 10:00 and 10:00 plus one tick becomes
        // 10:15.
        return new DateTime((value.Ticks + q - 1) / q * q, value.Kind);
    }

    /// <summary>The 96 display strings a step-15 <see cref="TimeOnly"/> clock can hold,
    /// in order.</summary>
    public static IReadOnlyList<string> Choices { get; } =
        Enumerable.Range(0, 24 * 4)
            .Select(i => TimeOnly.MinValue.AddMinutes(i * Quarter).ToString("HH:mm", CultureInfo.InvariantCulture))
            .ToArray();
}
