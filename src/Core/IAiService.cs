namespace DesktopMail.Core;

/// <summary>
/// Abstraction over whatever model API the user has plugged in. The interface is
/// intentionally narrow so another implementation can be dropped in without touching
/// the UI layer.
/// </summary>
public interface IAiService
{
    /// <summary>
    /// Sends <paramref name="request"/> to the backend and waits for a reply. Cancellation
    /// is cooperative — pass a CTS from the caller so long responses can be binned when
    /// the user closes the pane mid-reply.
    /// </summary>
    System.Threading.Tasks.Task<AiResult> AskAsync(
        AiRequest request,
        System.Threading.CancellationToken ct);
}
