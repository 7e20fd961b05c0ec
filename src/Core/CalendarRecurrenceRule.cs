/*
 * Models a calendar repeat pattern as an immutable record and converts it between three forms: an
 * EWS Recurrence XML element, an iCalendar RRULE string and an English sentence. Matches tests one
 * day against the pattern's shape, and FirstOccurrence walks forward from StartDate using it.
 * ToEws and ToRRule call Validate first, so a bad record throws ArgumentException instead of
 * producing output, while FromEws and FromRRule return null for shapes they cannot map. A week
 * position is stored as 1 to 4 for first to fourth and 5 for last, and WeekIndexOf, Matches,
 * IndexNames, the RRULE ordinal and Ordinal all share that encoding.
 */
using System.Globalization;
using System.Xml.Linq;

namespace DesktopMail.Core;

/// <summary>
/// Days, DayOfMonth, WeekIndex and Month are filled for every Kind, even the ones that ignore them.
/// Count only matters when End is Count, and Until only when End is Until.
/// </summary>
public sealed record CalendarRecurrenceRule(RecurrenceKind Kind, int Interval, DayOfWeek[] Days, int DayOfMonth, int WeekIndex, int Month, DateTime StartDate, RecurrenceEnd End = RecurrenceEnd.None, int Count = 10, DateTime Until = default)
{
    /// <summary>
    /// Slots 0 to 4 match WeekIndex 1 to 5, so ToEws reads IndexNames[WeekIndex - 1] and FromEws
    /// adds 1 to IndexOf, which turns unknown text into 0.
    /// </summary>
    private static readonly string[] IndexNames = ["First", "Second", "Third", "Fourth", "Last"];
    /// <summary>
    /// Kept in ascending DayOfWeek order so that a sorted day list can be compared with
    /// SequenceEqual to detect the Weekdays kind.
    /// </summary>
    private static readonly DayOfWeek[] WorkDays = [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday];
    /// <summary>
    /// Two-letter iCalendar day codes, written by ToRRule and matched by suffix in FromRRule.
    /// </summary>
    private static readonly Dictionary<DayOfWeek, string> Ical = new()
    {
        [DayOfWeek.Sunday] = "SU", [DayOfWeek.Monday] = "MO", [DayOfWeek.Tuesday] = "TU", [DayOfWeek.Wednesday] = "WE",
        [DayOfWeek.Thursday] = "TH", [DayOfWeek.Friday] = "FR", [DayOfWeek.Saturday] = "SA",
    };

    /// <summary>
    /// Weekly every week on the start's weekday, with the unused fields derived from the start and
    /// the time of day dropped from StartDate.
    /// </summary>
    public static CalendarRecurrenceRule Default(DateTime start) => new(RecurrenceKind.Weekly, 1, [start.DayOfWeek], start.Day, WeekIndexOf(start), start.Month, start.Date);
    /// <summary>
    /// Returns 5 when a week later falls in another month, so the day is among its month's last
    /// seven. Otherwise it returns the week number: the 15th gives 14 / 7 + 1 = 3. Day 25 of a
    /// 31-day month gives 5, not 4.
    /// </summary>
    public static int WeekIndexOf(DateTime day) => day.AddDays(7).Month != day.Month ? 5 : (day.Day - 1) / 7 + 1;

    /// <summary>
    /// Interval is checked for every kind, although the yearly kinds always write an interval of 1.
    /// Each other check only fires for the kinds that use that field.
    /// </summary>
    public void Validate()
    {
        if (Interval is < 1 or > 999) throw new ArgumentException("Choose an interval between 1 and 999.");
        if (Kind is RecurrenceKind.Weekly && Days.Length == 0) throw new ArgumentException("Select at least one day of the week.");
        if ((Kind == RecurrenceKind.MonthlyRelative || Kind == RecurrenceKind.YearlyRelative) && Days.Length != 1) throw new ArgumentException("Select one day of the week.");
        if ((Kind == RecurrenceKind.MonthlyDay || Kind == RecurrenceKind.YearlyDay) && DayOfMonth is < 1 or > 31) throw new ArgumentException("Choose a day of the month between 1 and 31.");
        if ((Kind == RecurrenceKind.YearlyDay || Kind == RecurrenceKind.YearlyRelative) && Month is < 1 or > 12) throw new ArgumentException("Choose a month.");
        if ((Kind == RecurrenceKind.MonthlyRelative || Kind == RecurrenceKind.YearlyRelative) && WeekIndex is < 1 or > 5) throw new ArgumentException("Choose first, second, third, fourth or last.");
        if (End == RecurrenceEnd.Count && Count is < 1 or > 999) throw new ArgumentException("Choose between 1 and 999 occurrences.");
        // Compares dates only, so an end date equal to the start day passes.
        if (End == RecurrenceEnd.Until && Until.Date < StartDate.Date) throw new ArgumentException("The end date must be on or after the start date.");
    }

    /// <summary>
    /// Tests only the shape of a day and ignores Interval, StartDate and End. MonthlyDay and
    /// YearlyDay clamp to the month's length, so DayOfMonth 31 matches the 30th of a 30-day month.
    /// For the relative kinds, WeekIndex 5 means the last such weekday, using the same rule as
    /// WeekIndexOf.
    /// </summary>
    public bool Matches(DateTime day) => Kind switch
    {
        RecurrenceKind.Daily => true,
        RecurrenceKind.Weekdays => WorkDays.Contains(day.DayOfWeek),
        RecurrenceKind.Weekly => Days.Contains(day.DayOfWeek),
        RecurrenceKind.MonthlyDay => day.Day == Math.Min(DayOfMonth, DateTime.DaysInMonth(day.Year, day.Month)),
        RecurrenceKind.MonthlyRelative => day.DayOfWeek == Days[0] && (WeekIndex == 5 ? day.AddDays(7).Month != day.Month : (day.Day - 1) / 7 + 1 == WeekIndex),
        RecurrenceKind.YearlyDay => day.Month == Month && day.Day == Math.Min(DayOfMonth, DateTime.DaysInMonth(day.Year, day.Month)),
        RecurrenceKind.YearlyRelative => day.Month == Month && day.DayOfWeek == Days[0] && (WeekIndex == 5 ? day.AddDays(7).Month != day.Month : (day.Day - 1) / 7 + 1 == WeekIndex),
        _ => false,
    };

    /// <summary>
    /// Returns StartDate itself when it matches, and otherwise the first later match within five
    /// years, checking one day at a time. Validate is not called here, so a Weekly rule with empty
    /// Days reaches the throw.
    /// </summary>
    public DateTime FirstOccurrence()
    {
        for (var day = StartDate.Date; day < StartDate.Date.AddYears(5); day = day.AddDays(1))
            if (Matches(day)) return day;
        throw new ArgumentException("This pattern has no occurrence in the next five years.");
    }

    /// <summary>
    /// Gives the full enum name, such as Monday, which ParseDays reads back through Enum.TryParse.
    /// </summary>
    private static string DayName(DayOfWeek day) => day.ToString();

    public XElement ToEws()
    {
        // Running Validate first keeps the Days[0] and IndexNames[WeekIndex - 1] lookups below in
        // range.
        Validate();
        // The yearly elements carry no Interval. Weekdays always writes interval 1 with all five
        // work days, whatever Days holds. Month names come from the invariant culture, so 3
        // becomes March, which MonthNo in FromEws parses back.
        var pattern = Kind switch
        {
            RecurrenceKind.Daily => new XElement(EwsSession.T + "DailyRecurrence", new XElement(EwsSession.T + "Interval", Interval)),
            RecurrenceKind.Weekdays => new XElement(EwsSession.T + "WeeklyRecurrence", new XElement(EwsSession.T + "Interval", 1), new XElement(EwsSession.T + "DaysOfWeek", string.Join(" ", WorkDays.Select(DayName)))),
            RecurrenceKind.Weekly => new XElement(EwsSession.T + "WeeklyRecurrence", new XElement(EwsSession.T + "Interval", Interval), new XElement(EwsSession.T + "DaysOfWeek", string.Join(" ", Days.OrderBy(d => d).Select(DayName)))),
            RecurrenceKind.MonthlyDay => new XElement(EwsSession.T + "AbsoluteMonthlyRecurrence", new XElement(EwsSession.T + "Interval", Interval), new XElement(EwsSession.T + "DayOfMonth", DayOfMonth)),
            RecurrenceKind.MonthlyRelative => new XElement(EwsSession.T + "RelativeMonthlyRecurrence", new XElement(EwsSession.T + "Interval", Interval), new XElement(EwsSession.T + "DaysOfWeek", DayName(Days[0])), new XElement(EwsSession.T + "DayOfWeekIndex", IndexNames[WeekIndex - 1])),
            RecurrenceKind.YearlyDay => new XElement(EwsSession.T + "AbsoluteYearlyRecurrence", new XElement(EwsSession.T + "DayOfMonth", DayOfMonth), new XElement(EwsSession.T + "Month", CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(Month))),
            _ => new XElement(EwsSession.T + "RelativeYearlyRecurrence", new XElement(EwsSession.T + "DaysOfWeek", DayName(Days[0])), new XElement(EwsSession.T + "DayOfWeekIndex", IndexNames[WeekIndex - 1]), new XElement(EwsSession.T + "Month", CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(Month))),
        };
        // Only the date part of StartDate is written.
        var start = StartDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The range element is added after the pattern, and FromEws relies on that order by
        // reading the first and last children.
        var range = End switch
        {
            RecurrenceEnd.Count => new XElement(EwsSession.T + "NumberedRecurrence", new XElement(EwsSession.T + "StartDate", start), new XElement(EwsSession.T + "NumberOfOccurrences", Count)),
            RecurrenceEnd.Until => new XElement(EwsSession.T + "EndDateRecurrence", new XElement(EwsSession.T + "StartDate", start), new XElement(EwsSession.T + "EndDate", Until.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))),
            _ => new XElement(EwsSession.T + "NoEndRecurrence", new XElement(EwsSession.T + "StartDate", start)),
        };
        return new XElement(EwsSession.T + "Recurrence", pattern, range);
    }

    /// <summary>
    /// Expands the EWS group names: Weekday becomes Monday to Friday, WeekendDay becomes Saturday
    /// and Sunday, and Day becomes all seven. Unknown tokens are dropped, and Distinct removes
    /// repeats such as Monday plus Weekday. Null text yields an empty array.
    /// </summary>
    private static DayOfWeek[] ParseDays(string text) => (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .SelectMany(name => name switch
        {
            "Weekday" => WorkDays,
            "WeekendDay" => [DayOfWeek.Saturday, DayOfWeek.Sunday],
            "Day" => Enum.GetValues<DayOfWeek>(),
            _ => Enum.TryParse<DayOfWeek>(name, out var day) ? [day] : [],
        }).Distinct().ToArray();

    /// <summary>
    /// Keeps at most the first ten characters, so text carrying a time or offset after a yyyy-MM-dd
    /// date parses as that date alone. Null or empty text throws FormatException.
    /// </summary>
    private static DateTime ParseDate(string text) => DateTime.Parse((text ?? "").Substring(0, Math.Min(10, (text ?? "").Length)), CultureInfo.InvariantCulture);

    public static CalendarRecurrenceRule? FromEws(XElement? recurrence)
    {
        // Needs at least a pattern child and a range child. The first child is read as the pattern
        // and the last as the range.
        if (recurrence == null || recurrence.Elements().Count() < 2) return null;
        var pattern = recurrence.Elements().First();
        // Falls back when the element is missing or is not an integer.
        int Int(string name, int fallback) => int.TryParse(pattern.Element(EwsSession.T + name)?.Value, out var value) ? value : fallback;
        // Returns 0 when the index text is missing or unknown, because IndexOf returns -1. That 0
        // is rejected further down.
        int Index() => Array.IndexOf(IndexNames, pattern.Element(EwsSession.T + "DayOfWeekIndex")?.Value ?? "") + 1;
        // Parses an English full month name and falls back to January.
        int MonthNo() => DateTime.TryParseExact(pattern.Element(EwsSession.T + "Month")?.Value, "MMMM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var month) ? month.Month : 1;

        var range = recurrence.Elements().Last();
        DateTime start;
        try { start = ParseDate(range.Element(EwsSession.T + "StartDate")?.Value); } catch (FormatException) { return null; }
        var days = ParseDays(pattern.Element(EwsSession.T + "DaysOfWeek")?.Value);
        // Fields the XML does not carry are filled from the start date. A weekly pattern with
        // interval 1 and exactly Monday to Friday becomes Weekdays, so ToEws output for that kind
        // reads back the same. Relative patterns need exactly one day, so a Weekday group, which
        // expands to five, gives null. Yearly kinds are forced to interval 1.
        var basic = pattern.Name.LocalName switch
        {
            "DailyRecurrence" => new CalendarRecurrenceRule(RecurrenceKind.Daily, Int("Interval", 1), [start.DayOfWeek], start.Day, WeekIndexOf(start), start.Month, start),
            "WeeklyRecurrence" when Int("Interval", 1) == 1 && days.OrderBy(d => d).SequenceEqual(WorkDays) => new CalendarRecurrenceRule(RecurrenceKind.Weekdays, 1, WorkDays, start.Day, WeekIndexOf(start), start.Month, start),
            "WeeklyRecurrence" => new CalendarRecurrenceRule(RecurrenceKind.Weekly, Int("Interval", 1), days, start.Day, WeekIndexOf(start), start.Month, start),
            "AbsoluteMonthlyRecurrence" => new CalendarRecurrenceRule(RecurrenceKind.MonthlyDay, Int("Interval", 1), [start.DayOfWeek], Int("DayOfMonth", start.Day), WeekIndexOf(start), start.Month, start),
            "RelativeMonthlyRecurrence" when days.Length == 1 => new CalendarRecurrenceRule(RecurrenceKind.MonthlyRelative, Int("Interval", 1), days, start.Day, Index(), start.Month, start),
            "AbsoluteYearlyRecurrence" => new CalendarRecurrenceRule(RecurrenceKind.YearlyDay, 1, [start.DayOfWeek], Int("DayOfMonth", start.Day), WeekIndexOf(start), MonthNo(), start),
            "RelativeYearlyRecurrence" when days.Length == 1 => new CalendarRecurrenceRule(RecurrenceKind.YearlyRelative, 1, days, start.Day, Index(), MonthNo(), start),
            _ => null,
        };
        // Only the relative kinds can have WeekIndex below 1, through Index(). The other kinds use
        // WeekIndexOf, which is always at least 1.
        if (basic is null || basic.WeekIndex < 1) return null;
        // NumberOfOccurrences falls back to 10 when it is unparsable. NoEndRecurrence, or any
        // other range name, keeps End as None.
        return range.Name.LocalName switch
        {
            "NumberedRecurrence" => basic with { End = RecurrenceEnd.Count, Count = int.TryParse(range.Element(EwsSession.T + "NumberOfOccurrences")?.Value, out var count) ? count : 10 },
            "EndDateRecurrence" => basic with { End = RecurrenceEnd.Until, Until = ParseDate(range.Element(EwsSession.T + "EndDate")?.Value) },
            _ => basic,
        };
    }

    public string ToRRule(bool allDay)
    {
        Validate();
        // 5 becomes -1, so the last Friday is written -1FR and the second Tuesday is written 2TU.
        var ordinal = WeekIndex == 5 ? "-1" : WeekIndex.ToString(CultureInfo.InvariantCulture);
        // Yearly rules always write INTERVAL=1. The fallback arm covers YearlyRelative and any
        // other Kind value.
        var frequency = Kind switch
        {
            RecurrenceKind.Daily => $"FREQ=DAILY;INTERVAL={Interval}",
            RecurrenceKind.Weekdays => "FREQ=WEEKLY;INTERVAL=1;BYDAY=MO,TU,WE,TH,FR",
            RecurrenceKind.Weekly => $"FREQ=WEEKLY;INTERVAL={Interval};BYDAY={string.Join(",", Days.OrderBy(d => d).Select(d => Ical[d]))}",
            RecurrenceKind.MonthlyDay => $"FREQ=MONTHLY;INTERVAL={Interval};BYMONTHDAY={DayOfMonth}",
            RecurrenceKind.MonthlyRelative => $"FREQ=MONTHLY;INTERVAL={Interval};BYDAY={ordinal}{Ical[Days[0]]}",
            RecurrenceKind.YearlyDay => $"FREQ=YEARLY;INTERVAL=1;BYMONTH={Month};BYMONTHDAY={DayOfMonth}",
            _ => $"FREQ=YEARLY;INTERVAL=1;BYMONTH={Month};BYDAY={ordinal}{Ical[Days[0]]}",
        };
        // COUNT and UNTIL are exclusive here because End holds only one of them.
        if (End == RecurrenceEnd.Count) frequency += ";COUNT=" + Count;
        if (End == RecurrenceEnd.Until)
        {
            // All-day events get a plain date. Timed events get the last second of Until's day,
            // converted to UTC, so an occurrence at any time on that day still counts. In UTC+2,
            // 23:59:59 local is written as 21:59:59Z.
            var date = allDay
                ? Until.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
                : Until.Date.AddDays(1).AddSeconds(-1).ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
            frequency += ";UNTIL=" + date;
        }
        return frequency;
    }

    /// <summary>
    /// Removes the RRULE: prefix and splits the text into KEY=VALUE parts, upper-casing both sides.
    /// A repeated key makes ToDictionary throw ArgumentException.
    /// </summary>
    public static CalendarRecurrenceRule? FromRRule(string rrule, DateTime start)
    {
        var values = rrule.Replace("RRULE:", "", StringComparison.OrdinalIgnoreCase).Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Split('=', 2))
            .Where(part => part.Length == 2)
            .ToDictionary(part => part[0].ToUpperInvariant(), part => part[1].ToUpperInvariant());
        // Any other key, such as BYSETPOS, returns null rather than dropping a part the record
        // cannot hold. WKST is accepted but not used.
        if (values.Keys.Any(key => key is not ("FREQ" or "WKST" or "INTERVAL" or "BYDAY" or "COUNT" or "UNTIL" or "BYMONTHDAY" or "BYMONTH")))
            return null;
        // Matches by suffix, so -1FR and 2TU give Friday and Tuesday. When nothing matches,
        // FirstOrDefault returns the default pair, whose Value is null.
        DayOfWeek? Day(string code) => Ical.FirstOrDefault(p => code.EndsWith(p.Value, StringComparison.Ordinal)).Value is not null
            ? Ical.First(p => code.EndsWith(p.Value, StringComparison.Ordinal)).Key
            : null;
        // Reads the prefix before the two-letter day: -1 gives 5, 1 to 4 give themselves, and
        // anything else gives 0, including no prefix or 5.
        int Pos(string code) => code[..^2] switch
        {
            "-1" => 5,
            var number when int.TryParse(number, out var n) && n is >= 1 and <= 4 => n,
            _ => 0,
        };

        // INTERVAL, BYMONTHDAY and BYMONTH fall back to 1, the start day and the start month when
        // they are missing or not numeric. No range checks happen here.
        var interval = values.TryGetValue("INTERVAL", out var intervalText) && int.TryParse(intervalText, out var i) ? i : 1;
        // days holds the raw tokens with their prefixes, while parsedDays below holds only the
        // tokens that resolve to a weekday.
        var days = values.GetValueOrDefault("BYDAY")?.Split(',') ?? [];
        var dayOfMonth = values.TryGetValue("BYMONTHDAY", out var domText) && int.TryParse(domText, out var dom) ? dom : start.Day;
        var month = values.TryGetValue("BYMONTH", out var monthText) && int.TryParse(monthText, out var m) ? m : start.Month;
        var parsedDays = days.Select(Day).Where(x => x.HasValue).Select(x => x!.Value).ToArray();
        var kind = values.GetValueOrDefault("FREQ");
        // DAILY must have no BYDAY. MONTHLY takes either one prefixed day or no BYDAY at all.
        // YEARLY only maps with interval 1. A WEEKLY rule without BYDAY uses the start's weekday.
        // Every other combination returns null.
        var basic = kind switch
        {
            "DAILY" when days.Length == 0 => new CalendarRecurrenceRule(RecurrenceKind.Daily, interval, [start.DayOfWeek], start.Day, WeekIndexOf(start), start.Month, start.Date),
            "WEEKLY" when interval == 1 && parsedDays.OrderBy(x => x).SequenceEqual(WorkDays) => new CalendarRecurrenceRule(RecurrenceKind.Weekdays, 1, WorkDays, start.Day, WeekIndexOf(start), start.Month, start.Date),
            "WEEKLY" => new CalendarRecurrenceRule(RecurrenceKind.Weekly, interval, parsedDays.Length == 0 ? [start.DayOfWeek] : parsedDays, start.Day, WeekIndexOf(start), start.Month, start.Date),
            "MONTHLY" when days.Length == 1 && Pos(days[0]) > 0 && parsedDays.Length == 1 => new CalendarRecurrenceRule(RecurrenceKind.MonthlyRelative, interval, parsedDays, start.Day, Pos(days[0]), start.Month, start.Date),
            "MONTHLY" when days.Length == 0 => new CalendarRecurrenceRule(RecurrenceKind.MonthlyDay, interval, [start.DayOfWeek], dayOfMonth, WeekIndexOf(start), start.Month, start.Date),
            "YEARLY" when interval == 1 && days.Length == 1 && Pos(days[0]) > 0 && parsedDays.Length == 1 => new CalendarRecurrenceRule(RecurrenceKind.YearlyRelative, 1, parsedDays, start.Day, Pos(days[0]), month, start.Date),
            "YEARLY" when interval == 1 && days.Length == 0 => new CalendarRecurrenceRule(RecurrenceKind.YearlyDay, 1, [start.DayOfWeek], dayOfMonth, WeekIndexOf(start), month, start.Date),
            _ => null,
        };
        if (basic is null) return null;
        // When both COUNT and UNTIL are present, COUNT is used.
        if (values.TryGetValue("COUNT", out var countText) && int.TryParse(countText, out var count))
            return basic with { End = RecurrenceEnd.Count, Count = count };
        if (values.TryGetValue("UNTIL", out var untilText) && untilText.Length >= 8 && DateTime.TryParseExact(untilText[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var plain))
        {
            // A UTC form is converted to the local date, which undoes ToRRule's conversion:
            // 21:59:59Z read in UTC+2 gives the same local day.
            if (untilText.EndsWith('Z') && DateTime.TryParseExact(untilText, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var until))
                plain = until.ToLocalTime().Date;
            return basic with { End = RecurrenceEnd.Until, Until = plain };
        }
        return basic;
    }

    /// <summary>
    /// Maps 1 to 5 onto lowercase words. Any other index is outside the array and throws.
    /// </summary>
    private static string Ordinal(int index) => new[] { "first", "second", "third", "fourth", "last" }[index - 1];

    /// <summary>
    /// start and end only supply the times of day, and StartDate supplies the effective date. Month
    /// names and the date format follow the current culture, unlike the invariant forms used for
    /// EWS and RRULE output. Validate is not called here.
    /// </summary>
    public string Describe(DateTime start, DateTime end, bool allDay)
    {
        var pattern = Kind switch
        {
            RecurrenceKind.Daily => Interval == 1 ? "every day" : $"every {Interval} days",
            RecurrenceKind.Weekdays => "every weekday",
            RecurrenceKind.Weekly => (Interval == 1 ? "every " : $"every {Interval} weeks on ") + JoinDays(Days),
            RecurrenceKind.MonthlyDay => $"day {DayOfMonth} of every " + (Interval == 1 ? "month" : $"{Interval} months"),
            RecurrenceKind.MonthlyRelative => $"the {Ordinal(WeekIndex)} {Days[0]} of every " + (Interval == 1 ? "month" : $"{Interval} months"),
            RecurrenceKind.YearlyDay => $"every {CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(Month)} {DayOfMonth}",
            _ => $"the {Ordinal(WeekIndex)} {Days[0]} of {CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(Month)}",
        };
        var range = End switch
        {
            RecurrenceEnd.Count => $" for {Count} occurrence{(Count == 1 ? "" : "s")}",
            RecurrenceEnd.Until => " until " + Until.ToString("d"),
            _ => "",
        };
        // Times use the 24-hour HH:mm form and are left out for all-day events.
        var time = allDay ? "" : $" from {start:HH:mm} to {end:HH:mm}";
        // Gives sentences such as: Occurs every weekday effective, then the short date, then for 5
        // occurrences from 09:00 to 09:30.
        return $"Occurs {pattern} effective {StartDate:d}{range}{time}.";
    }

    private static string JoinDays(DayOfWeek[] days)
    {
        // Sorted in enum order, which starts at Sunday. Monday, Wednesday and Friday join as
        // "Monday, Wednesday and Friday", a single day stays as it is, and an empty array gives an
        // empty string.
        var names = days.OrderBy(d => d).Select(d => d.ToString()).ToArray();
        return names.Length > 1 ? $"{string.Join(", ", names[..^1])} and {names[^1]}" : string.Concat(names);
    }
}
