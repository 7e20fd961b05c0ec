namespace DesktopMail.Core;

/// <summary>
/// Recurrence pattern kinds supported by the recurring-appointment engine:
/// <see cref="Daily"/> is an every-N-days expansion; <see cref="Weekdays"/> is a weekday-only
/// daily expansion (skipping weekends); <see cref="Weekly"/> selects occurrences by
/// day-of-week; <see cref="MonthlyDay"/> anchors to the same day of the month;
/// <see cref="MonthlyRelative"/> is the Nth-weekday-of-month form (e.g. 2nd Tuesday);
/// <see cref="YearlyDay"/> anchors to a month + day; and <see cref="YearlyRelative"/> is
/// the Nth-weekday-of-month form within a given month of the year.
/// </summary>
public enum RecurrenceKind
{
    /// <summary>
    /// Repeats every N days; unlike Weekdays, weekends are not skipped.
    /// </summary>
    Daily,
    Weekdays,
    Weekly,
    /// <summary>
    /// Anchors to the start date's day number, as opposed to the Nth-weekday form of
    /// MonthlyRelative.
    /// </summary>
    MonthlyDay,
    MonthlyRelative,
    YearlyDay,
    YearlyRelative,
}

/// <summary>
/// How a recurrence ends. <see cref="None"/> = repeat forever; <see cref="Count"/> stops
/// after a set number of occurrences; <see cref="Until"/> stops at a cutoff date.
/// </summary>
public enum RecurrenceEnd
{
    /// <summary>
    /// Repeats forever; Count and Until each stop the series at a set limit.
    /// </summary>
    None,
    Count,
    Until,
}
