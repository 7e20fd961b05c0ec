/*
 * Downloads the body of a header-only message through the EWS or native EAS backend; rows that
 * already have a body return at once, and other accounts throw.
 */
namespace DesktopMail.Core;

public static class HeaderDownloads
{
    public static async Task EnsureAsync(AccountSettings account, MailRow row, CancellationToken ct)
    {
        if (!row.IsHeaderOnly) return;
        if (account.IsEws) await new EwsMailBackend(null).DownloadBodyAsync(account, row, ct).ConfigureAwait(false);
        else if (account.IsNativeEas) await EasMailBackend.DownloadBodyAsync(account, row, ct).ConfigureAwait(false);
        else throw new InvalidOperationException("This message body is not available locally.");
    }
}
