/*
 * Maps a follow-up menu choice to a due date at midnight, or null for No Date.
 */
namespace DesktopMail.Core;

public static class FollowUpDates
{
    public static DateTime? Resolve(string choice, DateTime today)
    {
        today = today.Date;
        // Monday is 0 and Sunday 6: a Wednesday gives 2, so This Week adds 2 days (Friday) and
        // Next Week adds 9 (next Friday).
        var daysSinceMonday = ((int)today.DayOfWeek + 6) % 7;
        return choice switch
        {
            "Today" => today,
            "Tomorrow" => today.AddDays(1),
            "This Week" => today.AddDays(Math.Max(0, 4 - daysSinceMonday)),
            "Next Week" => today.AddDays(11 - daysSinceMonday),
            "No Date" => null,
            _ => throw new ArgumentException("Unknown follow-up date", nameof(choice))
        };
    }
}
