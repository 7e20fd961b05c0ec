using System.Globalization;

namespace DesktopMail.Core;

public static class AccountEmail
{
    /// <summary>A display name taken from an address's local part: "jane.doe@example.com" gives "Jane Doe".</summary>
    public static string NameFor(string address)
    {
        var local = address.Split('@')[0];
        var words = local.Split(['.', '_', '-', '+'], StringSplitOptions.RemoveEmptyEntries);
        return words.Length == 0 ? address : string.Join(" ", words.Select(w => char.ToUpper(w[0], CultureInfo.CurrentCulture) + w[1..]));
    }
}
