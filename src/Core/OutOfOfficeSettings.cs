namespace DesktopMail.Core;

/// <summary>A signed-in account's automatic‑reply settings.</summary>
/// <param name="Enabled">The switch.</param>
/// <param name="Scheduled">Whether the window applies.</param>
/// <param name="StartLocal">Window start, local time.</param>
/// <param name="EndLocal">Window end, local time.</param>
/// <param name="Message">The reply text.</param>
public sealed record OutOfOfficeSettings(
    bool Enabled,
    bool Scheduled,
    DateTime StartLocal,
    DateTime EndLocal,
    string Message)
{
    /// <summary>True while the reply should be sent.</summary>
    /// <param name="local">The instant in question.</param>
    public bool ActiveAt(DateTime local) => Enabled && (!Scheduled || (local >= StartLocal && local < EndLocal));

    /// <summary>A one-line description for the pane.</summary>
    public string Summary(DateTime now)
    {
        if (!Enabled) return "Automatic replies are off.";
        if (!Scheduled) return "Automatic replies are on.";
        // A scheduled reply whose window has not started is reported by its start time, even
        // though Enabled is true.
        if (now < StartLocal) return $"Automatic replies start {StartLocal:ddd d MMM, HH:mm}.";
        return now >= EndLocal ? "The automatic reply period has ended."
            : $"Automatic replies are on until {EndLocal:ddd d MMM, HH:mm}.";
    }
}
