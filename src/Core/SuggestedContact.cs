using System.Globalization;

namespace DesktopMail.Core;

/// <summary>A person the user has written to: address, newest display name, how often and when last.</summary>
public sealed record SuggestedContact(string Address, string Name, int Count, DateTimeOffset Last)
{
    /// <summary>The name when there is one, else the address.</summary>
    public string Display => string.IsNullOrWhiteSpace(Name) ? Address : Name;
    public string LastText => Last == DateTimeOffset.MinValue ? "" : Last.LocalDateTime.ToString("d", CultureInfo.CurrentCulture);
}
