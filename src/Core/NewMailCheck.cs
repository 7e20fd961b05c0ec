namespace DesktopMail.Core;

/// <summary>Set while a sync is only a quick check for new Inbox mail; the flag flows with the
/// async work that the setter starts, so other syncs running meanwhile are not affected.</summary>
public static class NewMailCheck
{
    private static readonly AsyncLocal<bool> Current = new();
    public static bool Active { get => Current.Value; set => Current.Value = value; }
}
