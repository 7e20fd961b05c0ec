using DesktopMail.Core;

namespace DesktopMail;

public partial class MainWindow
{
    /// <summary>The left pane's saved order (Core/PaneOrder.cs), read from this computer's
    /// settings folder on first use.</summary>
    private PaneOrder PaneOrderSettings => _paneOrder ??= PaneOrder.Load(SettingsStore.TestDirectory ?? Paths.ConfigDirectory);
}
