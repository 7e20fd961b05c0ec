/*
 * Maps category names to display colours, ignoring case and surrounding spaces. Unrecognised names
 * get a shared fallback colour.
 */
namespace DesktopMail.Core;

public static class MailCategories
{
    public static string Color(string category) => category.Trim().ToLowerInvariant() switch
    {
        "red" => "#C4314B",
        "orange" => "#CA5010",
        "yellow" => "#8A6D00",
        "green" => "#237A3B",
        "blue" => "#0078D4",
        "purple" => "#8764B8",
        _ => "#596B80"
    };

    /// <summary>
    /// Holds the six names that Color recognises, in display order.
    /// </summary>
    public static readonly string[] Names = ["Red", "Orange", "Yellow", "Green", "Blue", "Purple"];
}
