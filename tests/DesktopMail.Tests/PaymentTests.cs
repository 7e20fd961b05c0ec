using DesktopMail.Core;
using Xunit;

namespace DesktopMail.Tests;

public class PaymentTests
{
    static PaymentStore Store() => new(Path.Combine(Path.GetTempPath(), "dm-pay-" + Guid.NewGuid().ToString("N")));

    static Payment Monthly(DateTime first, int remindDays = 3) =>
        new(Guid.NewGuid(), "Rent", 900m, "EUR", first, "Monthly", null, remindDays, "", "", "", "");

    [Fact]
    public void AReminderIsRaisedOnceAndPayingMovesTheNextDueDate()
    {
        var store = Store();
        var today = DateTime.Today;
        var p = store.Save(Monthly(today.AddDays(2)));
        Assert.Equal(today.AddDays(2), PaymentSchedule.Next(p, today));
        Assert.Contains(new DateTimeOffset(today.AddDays(-1)), PaymentReminders.For(p, store.Policy(p)));
        var reminded = store.MarkReminded(p, today.AddDays(2), today);
        Assert.DoesNotContain(new DateTimeOffset(today.AddDays(-1)), PaymentReminders.For(reminded, store.Policy(reminded)));

        var paid = store.MarkPaid(reminded, today.AddDays(2), today, 880m, "by card");

        Assert.Equal(today.AddDays(2).AddMonths(1), PaymentSchedule.Next(paid, today));
        Assert.Equal(880m, store.Get(p.Id)!.Records.Single().AmountPaid);
        Assert.False(paid.Paid);
    }

    [Fact]
    public void OnceSettledIsPaidAndAReminderLeadBelowZeroGivesNone()
    {
        var store = Store();
        var once = store.Save(Monthly(DateTime.Today.AddDays(-3)) with { Repeat = "Once" });
        Assert.Equal(PaymentSchedule.Due(once, DateTime.Today), DateTime.Today.AddDays(-3));
        Assert.True(store.MarkPaid(once, DateTime.Today.AddDays(-3), DateTime.Today).Paid);
        Assert.Empty(PaymentReminders.For(Monthly(DateTime.Today, -1), -1));
        store.Delete(once.Id);
        Assert.True(store.Get(once.Id)!.Missing);
    }
}
