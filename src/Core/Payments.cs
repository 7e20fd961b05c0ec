using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DesktopMail.Core;

/// One dated entry in a payment's running list of actual payments -- settled or not.
public sealed record PaymentOccurrence(
    DateTime Due, bool Paid = false, DateTime? PaidOn = null,
    decimal? AmountPaid = null, string Note = "", string[]? Files = null,
    DateTime? RemindedOn = null)
{
    [JsonIgnore] public string[] Attachments => Files ?? [];
}

/// A recurring payment. A single date (Repeat "Once") counts as a payment too.
/// Records (History) are the entries kept for its occurrences; the persisted
/// `History` field may be null. Any expected date without a paid record is
/// overdue or pending.
public sealed record Payment(
    Guid Id, string Title, decimal Amount, string Currency, DateTime FirstDue,
    string Repeat, DateTime? Ends, int RemindDays, string LoginUrl, string LoginId,
    string ProtectedPassword, string Remarks, string Category = "",
    PaymentOccurrence[]? History = null, bool Archived = false,
    DateTimeOffset? UpdatedAt = null)
{
    [JsonIgnore] public PaymentOccurrence[] Records => History ?? [];
    [JsonIgnore] public bool HasPassword => ProtectedPassword.Length > 0;
    /// The last date this occurs on, at most five years after the first.
    [JsonIgnore] public DateTime LastDue => PaymentSchedule.Last(this);
    [JsonIgnore] public string RepeatText => Repeat == "Once" ? "Once" : $"{Repeat}{(Ends is { } e ? $" until {e:d MMM yyyy}" : "")}";
    public string AmountText(decimal? amount = null) => PaymentSchedule.Money(amount ?? Amount, Currency);
}

/// Which occurrences a repeating payment has, and where each one stands.
public static class PaymentSchedule
{
    /// The payment's nth event: the 0th being the first one.
    public static DateTime Nth(Payment p, int n)
    {
        // A non-positive month step means the repeat is counted in days; otherwise whole months
        // are added and the day count is not used.
        var (days, months) = PaymentRepeat.Step(p.Repeat);
        // Months are multiplied from FirstDue rather than added step by step, so a 31 Jan start
        // gives 28 or 29 Feb and then 31 Mar again, instead of drifting to the 28th.
        return months <= 0 ? p.FirstDue.Date.AddDays(days * n) : p.FirstDue.Date.AddMonths(months * n);
    }

    /// The payment's last event, never more than five years after the first.
    public static DateTime Last(Payment p)
    {
        // The five-year cap applies even when Ends is later or absent, so an endless repeat still
        // yields a finite list.
        var limit = p.FirstDue.Date.AddYears(PaymentRepeat.MaxYears);
        return p.Repeat == "Once" ? p.FirstDue.Date
            : p.Ends is { } ends && ends.Date < limit ? ends.Date : limit;
    }

    /// Events within [from, to] -- the same funnel that computes overdue / next
    /// and reminders, so they agree.
    public static IEnumerable<DateTime> Dates(Payment p, DateTime from, DateTime to)
    {
        var last = Last(p);
        // The 5000 cap bounds the loop independently of the date checks, for example for a very
        // short step over five years.
        for (var n = 0; n < 5000; n++)
        {
            var date = Nth(p, n);
            // Dates come out in ascending order, so the first date past either bound ends the
            // whole sequence.
            if (date > last || date > to.Date)
                yield break;
            if (date >= from.Date)
                yield return date;
            // A one-off payment yields at most its first date, whatever step Repeat maps to.
            if (p.Repeat == "Once")
                yield break;
        }
    }

    /// The record of the occurrence due on this date, defaulting to "not paid".
    public static PaymentOccurrence Occurrence(Payment p, DateTime due)
        => p.Records.FirstOrDefault(r => r.Due.Date == due.Date) ?? new PaymentOccurrence(due.Date);

    /// Occurrences that are due but not yet paid, and that are at least a day old.
    /// (A payment is never overdue on the very day that it falls due.)
    public static IReadOnlyList<DateTime> Overdue(Payment p, DateTime today)
        => Dates(p, p.FirstDue, today.AddDays(-1)).Where(d => !Occurrence(p, d).Paid).ToArray();

    /// The oldest unpaid occurrence from today on -- null once the payment is finished.
    public static DateTime? Next(Payment p, DateTime today)
        => Dates(p, today, Last(p)).FirstOrDefault(d => !Occurrence(p, d).Paid) is var n && n != default ? n : null;

    /// What gets settled: the oldest overdue occurrence, else the next one.
    public static DateTime? Due(Payment p, DateTime today)
        => Overdue(p, today).FirstOrDefault() is var overdue && overdue != default ? overdue : Next(p, today);

    /// Which group a payment is listed under, by the occurrence it has to settle
    /// next: Overdue while earlier unpaid occurrences remain, then Due today,
    /// then by how far away the next one is.
    public static string Group(Payment p, DateTime today)
    {
        if (Due(p, today) is not { } due)
            return "Finished";
        // Because Due prefers the oldest overdue date, any unpaid earlier occurrence keeps the
        // payment listed as Overdue, even if a later one is paid.
        if (due < today.Date)
            return "Overdue";
        if (due == today.Date)
            return "Due today";
        // Adding eight days covers tomorrow through seven days ahead. For a today of 10 Mar, the
        // 11th to the 17th count.
        if (due < today.Date.AddDays(8))
            return "Next 7 days";
        // Dates more than seven days out that still fall in the current calendar month land here.
        if (due.Year == today.Year && due.Month == today.Month)
            return "Later this month";
        // nextMonth is the first of next month, so adding another month gives the exclusive end of
        // next month. For a today of 20 Jan, dates before 1 Mar are "Next month".
        var nextMonth = new DateTime(today.Year, today.Month, 1).AddMonths(1);
        return due < nextMonth.AddMonths(1) ? "Next month" : "Later";
    }

    /// <summary>
    /// This is the display order of the groups, and it matches every string Group can return.
    /// </summary>
    public static readonly string[] Groups = ["Overdue", "Due today", "Next 7 days", "Later this month", "Next month", "Later", "Finished"];

    /// The formatted amount, a payment's own currency symbol and all.
    public static string Money(decimal amount, string currency)
        => (string.IsNullOrWhiteSpace(currency) ? DefaultCurrency : currency.Trim()) + " " + amount.ToString("N2", CultureInfo.CurrentCulture);

    /// The current region's currency sign -- no fixed currency code needed.
    public static string DefaultCurrency
    {
        // RegionInfo.CurrentRegion can throw ArgumentException for some culture setups, and an
        // empty symbol is used then.
        get { try { return RegionInfo.CurrentRegion.CurrencySymbol; } catch (ArgumentException) { return ""; } }
    }

    /// Totals what is still unpaid in the period, one per currency that shows
    /// up (settled occurrences are left out).
    public static string Total(IEnumerable<Payment> payments, DateTime from, DateTime to)
    {
        var totals = payments.SelectMany(p => Dates(p, from, to).Where(d => !Occurrence(p, d).Paid).Select(_ => (p.Currency, p.Amount)))
            .GroupBy(x => x.Currency).Select(g => Money(g.Sum(x => x.Amount), g.Key)).ToArray();
        // With nothing unpaid, a zero total is still shown, in the first payment's currency or the
        // region's.
        return totals.Length == 0 ? Money(0, payments.FirstOrDefault()?.Currency ?? DefaultCurrency)
            : string.Join(" + ", totals);
    }

    /// Expected dates that should fire a reminder: up to each payment's lead
    /// days ahead, and at most once a day per occurrence -- looks a week back
    /// so a missed reminder doesn't just get skipped.
    public static IReadOnlyList<(Payment Payment, DateTime Due)> RemindersDue(IEnumerable<Payment> payments, DateTime now)
    {
        var result = new List<(Payment, DateTime)>();
        // A negative RemindDays turns reminders off for that payment.
        foreach (var p in payments.Where(p => !p.Archived && p.RemindDays >= 0))
            foreach (var due in Dates(p, now.Date.AddDays(-7), now.Date.AddDays(p.RemindDays)))
                if (Occurrence(p, due) is { Paid: false } occurrence && occurrence.RemindedOn?.Date != now.Date)
                    result.Add((p, due));
        return result;
    }
}
