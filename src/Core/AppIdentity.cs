using System.IO;

namespace DesktopMail.Core;

/// <summary>
/// Fixed names for storage, display and the named mutexes; the mutex names carry the Local\ prefix,
/// so they are scoped to the current session.
/// </summary>
public static class AppIdentity
{
    public const string StorageName = "Triosync";
    public const string DisplayName = "Triosync";
    /// <summary>
    /// Storage name from before the current one, kept so older data can still be located.
    /// </summary>
    public const string PreviousStorageName = "TriosyncClaude";
    public const string InstanceMutexName = @"Local\Triosync.Instance";
    public const string StorageLayoutMutexName = @"Local\Triosync.StorageLayout";

    /// <summary>
    /// When set, replaces the LocalApplicationData root for every path built on LocalRoot.
    /// </summary>
    public static string? LocalRootOverride { get; set; }
    public static string LocalRoot => LocalRootOverride ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StorageName);

    /// <summary>
    /// Reads the fourth version component; 0 when the assembly has no version.
    /// </summary>
    public static int BuildNumber => typeof(AppIdentity).Assembly.GetName().Version?.Revision ?? 0;
    public static string VersionLabel => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{v.Build} build {v.Revision}"
        : "";
}

public static class Paths
{
    /// <summary>
    /// Roams with the user profile, unlike the LocalRoot folders below, which stay on this machine.
    /// </summary>
    public static string ConfigDirectory
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppIdentity.StorageName);

    /// <summary>The pre-variant data location.</summary>
    public static string LegacyDataDirectory => Path.Combine(AppIdentity.LocalRoot, "LegacyData");

    /// <summary>The default storage location for newly configured accounts.</summary>
    public static string DefaultDataDirectory => Path.Combine(AppIdentity.LocalRoot, "Data");

    /// <summary>Local application-owned copies of static assets which WebView2 maps from a host.
    /// Keeping them outside the synced mailbox data makes their trust boundary explicit.</summary>
    public static string HtmlViewerDirectory => Path.Combine(AppIdentity.LocalRoot, "HtmlViewer");

    /// <summary>Bounded diagnostic folder beside the rest of the per-machine application data.</summary>
    public static string DiagnosticsDirectory => Path.Combine(AppIdentity.LocalRoot, "Diagnostics");
}
