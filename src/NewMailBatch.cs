namespace DesktopMail;

/// <summary>
/// What one desktop alert shows: how many items arrived, up to three of them, and its title.
/// </summary>
internal sealed record NewMailBatch(int Count, IReadOnlyList<NewMailArrival> Arrivals, string Title)
{
    /// <summary>One line per listed item ("sender: subject"), then how many more there are.</summary>
    public string Text => string.Join("\n", Arrivals.Select(a => a.From.Length == 0 ? a.Subject : a.From + ": " + a.Subject))
        + (Count > Arrivals.Count ? $"\n+{Count - Arrivals.Count:N0} more" : "");

    /// <summary>The accounts the items came to; a reminder names its kind instead.</summary>
    public string Accounts => string.Join(", ", Arrivals.Select(a => a.Account.Length > 0 ? a.Account : a.Folder)
        .Where(name => name.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));
}
