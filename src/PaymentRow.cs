using System;

namespace DesktopMail;

/// <summary>
/// One row in the Money tab: a payment stream set against when it is next expected,
/// and how that moment currently stands.
///
/// <para>A single payment appears once. A recurring one appears once per upcoming
/// occurrence, so a weekly rent shows up under every week it falls in; <see cref="Due"/>
/// is what separates one row from the next, even though the payment id and title are
/// the same on all of them.</para>
///
/// <para>The texts are computed properties rather than constructor arguments just as
/// mail's <c>MailRow.AttachmentsText</c> is: they depend on <see cref="Payment"/>, and
/// repeating them as constructor parameters would only be a second copy of that value
/// to forget to update.</para>
/// </summary>
/// <param name="Payment">The payment stream this row belongs to.</param>
/// <param name="Due">
/// The moment in question, in local time of day. <c>null</c> when nothing is owed —
/// see <see cref="Status"/> for why recurring payments in that state still appear.
/// </param>
/// <param name="Group">The <see cref="MoneyGroup"/> key this row sorts under.</param>
/// <param name="Status">"Overdue", "Due today", "Upcoming" or "Nothing due".</param>
/// <param name="Overdue">True when this row should be highlighted to match the badge.</param>
/// <param name="Record">
/// The occurrence of this payment that has been recorded, or <c>null</c> when nothing
/// has. Passed to <see cref="PaymentDialog"/> when the row is opened, so a recorded
/// occurrence is edited rather than entered again as a fresh one.
/// </param>
public sealed record PaymentRow(
    Core.Payment Payment,
    DateTime? Due,
    string Group,
    string Status,
    bool Overdue,
    Core.PaymentOccurrence? Record = null)
{
    /// <summary>The payment's title — what a column is showing, not what it means.</summary>
    public string Title => Payment.Title;

    public string Category => Payment.Category;

    /// <summary>
    /// Example: a due date of 5 March 2025 shows as "Wed 5 Mar 2025"; a null due date shows as a
    /// dash.
    /// </summary>
    public string DueText => Due is DateTime moment ? $"{moment:ddd d MMM yyyy}" : "—";

    /// <summary>
    /// The amount that belongs on this row: what was actually paid on the occurrence
    /// when there is one, the expected amount otherwise. Which is the point: against
    /// a recurring payment, "Amount" while nothing has been recorded answers "how
    /// much is this bill", and answers the wrong question once something has been.
    /// </summary>
    public string AmountText => Record?.AmountPaid is decimal paid
        ? Payment.AmountText(paid)
        : Payment.AmountText();

    public string RepeatText => Payment.RepeatText;

    /// <summary>The amount that was expected, for a recurring row to set alongside <see cref="AmountText"/>.</summary>
    public string ExpectedText => Payment.AmountText();

    /// <summary>When the occurrence was paid — empty when nothing is recorded.</summary>
    public string PaidOnText => Record?.PaidOn is DateTime on ? $"{on:d MMM yyyy}" : "";

    /// <summary>How many files are filed against the occurrence, when there is one.</summary>
    public string ReceiptsText => Record is null
        ? ""
        : Record.Attachments.Length == 0
            ? "—"
            : $"{Record.Attachments.Length} file(s)";
}
