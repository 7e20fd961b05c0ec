namespace DesktopMail;

// A repeat of MainWindow.SyncFeedbackScope (MainWindow.SyncFeedback.cs), which the build uses; this
// copy stays out of the build (DesktopMail.csproj).
public partial class MainWindow
{
    private sealed class SyncFeedbackScope(Action release) : IDisposable
    {
        /// <summary>
        /// Runs the release action on every Dispose call, so a using block frees the feedback when
        /// it ends.
        /// </summary>
        public void Dispose() => release();
    }
}
