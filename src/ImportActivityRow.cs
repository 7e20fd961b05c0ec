namespace DesktopMail;

/// <summary>One line of the import activity list: when, which file or archive, its state and what happened.</summary>
internal sealed record ImportActivityRow(DateTime Time, string Source, string State, string Detail);
