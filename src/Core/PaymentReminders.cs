namespace DesktopMail.Core;

/// <summary>When a payment's reminders fall due.</summary>
public static class PaymentReminders
{
    /// <summary>
    /// One moment per unpaid occurrence that has not been reminded of yet: the start of the day
    /// that lies daysBefore days ahead of its due date. A negative lead gives none.
    /// </summary>
    public static IEnumerable<DateTimeOffset> For(Payment p, int daysBefore)
    {
        if (daysBefore < 0) yield break;
        foreach (var due in PaymentSchedule.Dates(p, p.FirstDue, PaymentSchedule.Last(p)))
            if (PaymentSchedule.Occurrence(p, due) is { Paid: false, RemindedOn: null })
                yield return new DateTimeOffset(due.Date.AddDays(-daysBefore));
    }
}
