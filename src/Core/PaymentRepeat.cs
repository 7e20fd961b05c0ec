/*
 * Turns a repeat label from Choices into a step of days or months. "Once" and any unknown label
 * give (0, 0), so callers treat them as not repeating.
 */
namespace DesktopMail.Core;
public static class PaymentRepeat
{
    public const int MaxYears = 5;

    public static (int Days, int Months) Step(string repeat) => repeat switch
    {
        "Weekly" => (7, 0), "Every 2 weeks" => (14, 0), "Every 3 weeks" => (21, 0),
        "Monthly" => (0, 1), "Every 2 months" => (0, 2), "Quarterly" => (0, 3),
        "Every 6 months" => (0, 6), "Yearly" => (0, 12), "Every 2 years" => (0, 24),
        _ => (0, 0),
    };
    public static readonly string[] Choices =
    {
        "Once", "Weekly", "Every 2 weeks", "Every 3 weeks", "Monthly",
        "Every 2 months", "Quarterly", "Every 6 months", "Yearly", "Every 2 years",
    };
}
