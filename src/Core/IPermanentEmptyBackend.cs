namespace DesktopMail.Core;

/// <summary>
/// Backend for permanently emptying a folder on the server. Callers run the returned
/// session on a background worker so the shell is not blocked.
/// </summary>
public interface IPermanentEmptyBackend
{
    /// <summary>
    /// Authenticate and open a session for permanent-empty use for
    /// <paramref name="account"/>. The returned session must be disposed by the caller.
    /// </summary>
    System.Threading.Tasks.Task<IPermanentEmptySession> OpenEmptySessionAsync(
        AccountSettings account,
        System.Threading.CancellationToken ct);
}
