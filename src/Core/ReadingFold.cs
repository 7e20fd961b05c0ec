namespace DesktopMail.Core;

/// <summary>How much message content the reading pane shows before it folds the rest away.</summary>
public static class ReadingFold
{
    public const int DefaultLimit = 100_000;
}
