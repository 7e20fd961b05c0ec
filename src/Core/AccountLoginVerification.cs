/*
 * Checks an account's sign-in without fetching or changing mail, and turns failures into
 * user-facing warnings. VerifyAsync picks the incoming protocol from the account flags and probes
 * it. It adds an IMAP probe for UsesEas accounts and probes SMTP unless the account is EWS or
 * native EAS. The default ProbeAsync sends a GetFolder call for EWS, a FolderSync POST for EAS, or
 * a MailKit connect, authenticate and disconnect for POP, IMAP and SMTP. FailureWarning uses
 * IsCredentialFailure to tell rejected credentials apart from timeouts and other errors.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml.Linq;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;

namespace DesktopMail.Core;

internal static class AccountLoginVerification
{
    /// <summary>
    /// A supplied probe replaces ProbeAsync and receives the protocol name for each step.
    /// </summary>
    internal static async Task<string> VerifyAsync(AccountSettings account, string password, CancellationToken ct, Func<string, AccountSettings, string, CancellationToken, Task>? probe = null)
    {
        // The user name is always required, and the password is required unless GoogleOAuthEnabled
        // is set.
        if (string.IsNullOrWhiteSpace(account.UserName) || (!account.GoogleOAuthEnabled && string.IsNullOrEmpty(password)))
        { throw new ArgumentException("Enter your login ID and password before verifying."); }
        probe ??= ProbeAsync;
        // Flags are checked in order: IsEws gives EWS, then IsNativeEas or UsesEas gives EAS, then
        // IsPop gives POP, and anything else is IMAP.
        var incoming = account.IsEws ? "EWS" : (account.IsNativeEas || account.UsesEas ? "EAS" : (account.IsPop ? "POP" : "IMAP"));
        await probe(incoming, account, password, ct).ConfigureAwait(false);
        // UsesEas accounts are probed twice, once as EAS and once as IMAP.
        if (account.UsesEas) { await probe("IMAP", account, password, ct).ConfigureAwait(false); }
        // EWS/native EAS verifies the mailbox-provider password. Outgoing SMTP may legitimately use a
        // separate passwordless relay, so its result is reported independently without losing the positive signal.
        if (!account.IsEws && !account.IsNativeEas) { try { await probe("SMTP", account, password, ct).ConfigureAwait(false); } catch (OperationCanceledException) { throw; } catch (Exception x) { throw new IOException(incoming + " login verified, but outgoing SMTP verification failed: " + x.Message, x); } }
        ct.ThrowIfCancellationRequested();
        // For an IMAP account the message begins "IMAP and SMTP login verified". EWS and native
        // EAS accounts omit SMTP because it was never probed.
        return incoming + (account.IsEws || account.IsNativeEas ? "" : " and SMTP") + " login verified. No mail was sent or changed. Save the account when ready.";
    }

    internal static bool IsCredentialFailure(Exception error)
    {
        // The whole InnerException chain is searched, so an authentication error wrapped in
        // VerifyAsync's SMTP IOException is still recognised.
        for (var current = error; current != null; current = current.InnerException)
        {
            if (current is AuthenticationException) { return true; }
            if (current is HttpRequestException http && http.StatusCode == HttpStatusCode.Unauthorized) { return true; }
            // EWS keeps the HTTP status in its message. Treat it as an authentication failure.
            if (current is IOException &&
                current.Message.Contains("HTTP 401", StringComparison.Ordinal))
            { return true; }
        }
        return false;
    }

    internal static (string Heading, string Body) FailureWarning(AccountSettings account, Exception error)
    {
        var accountName = string.IsNullOrWhiteSpace(account.UserName) ? "this account" : account.UserName;
        // Server text is cut to 300 characters plus an ellipsis.
        var detail = error.Message.Length <= 300 ? error.Message : error.Message[..300] + "…";
        if (IsCredentialFailure(error))
        { return ("Incorrect user name or password",
                  "The server rejected the sign-in for " + accountName + ".\n\nThe user name or password is incorrect, or this account is not allowed to sign in with a password.\n\nServer response: " + detail); }
        // Checked only after credential failures, so cancellation is reported as not reaching the
        // server within the time limit.
        if (error is OperationCanceledException)
        { return ("Sign-in not verified",
                  "Quatevik could not reach the server to check the sign-in for " + accountName + " before the time limit.\n\nCheck the server name, port and your network connection."); }
        return ("Sign-in not verified",
                "Quatevik could not confirm the sign-in for " + accountName + ".\n\n" + detail + "\n\nCheck the server name, port and security settings.");
    }

    private static async Task ProbeAsync(string protocol, AccountSettings account, string password, CancellationToken ct)
    {
        if (protocol == "EWS")
        {
            using var session = new EwsSession(account, password: password);
            // No items are listed or changed; GetFolder verifies the configured login and EWS endpoint.
            _ = await session.CallAsync(new XElement(EwsSession.M + "GetFolder",
                new XElement(EwsSession.M + "FolderShape", new XElement(EwsSession.T + "BaseShape", "IdOnly")),
                new XElement(EwsSession.M + "FolderIds", EwsSession.Distinguished("inbox"))), ct).ConfigureAwait(false);
            return;
        }
        if (protocol == "EAS")
        {
            // No item data is synchronised. FolderSync is the minimal EAS authentication/reachability check.
            var builder = new UriBuilder(EasDiscovery.Endpoint(account));
            builder.Query = "Cmd=FolderSync&User=" + Uri.EscapeDataString(account.UserName) + "&DeviceId=QuatevikVerifyLogin&DeviceType=Quatevik";
            // Redirects are not followed, so a 3xx response fails the success-status check below.
            // The client gives up after 30 seconds.
            var handler = new HttpClientHandler { AllowAutoRedirect = false, Credentials = new NetworkCredential(account.UserName, password) };
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
            using var request = new HttpRequestMessage(HttpMethod.Post, builder.Uri) { Content = new ByteArrayContent(EasDiscovery.Request) };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.ms-sync.wbxml");
            request.Headers.Add("MS-ASProtocolVersion", "14.0");
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) { throw new IOException("EAS login/access check failed (HTTP " + (int)response.StatusCode + ")."); }
            var body = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            // Only a decoded XML status is an authoritative EAS accept.
            if ((string?)EasDiscovery.Decode(body).Element("Status") is not "1") { throw new IOException("EAS server did not confirm folder access. Check credentials and device policy."); }
            return;
        }
        var smtp = protocol == "SMTP";
        var host = smtp ? account.SmtpHost : account.ImapHost;
        var port = smtp ? account.SmtpPort : account.ImapPort;
        // Blank hosts and ports outside 1–65535 are rejected before any connection is made.
        if (string.IsNullOrWhiteSpace(host) || port is < 1 or > 65535) { throw new ArgumentException("Enter a valid " + protocol + " host and port."); }
        var securityText = smtp ? account.SmtpSecurity : account.IncomingSecurity;
        // Only the two encrypted modes are accepted, and any other setting text stops the probe.
        if (securityText is not ("StartTls" or "SslOnConnect")) { throw new ArgumentException("Select SSL/TLS or STARTTLS for " + protocol + "."); }
        var security = securityText == "StartTls" ? SecureSocketOptions.StartTls : SecureSocketOptions.SslOnConnect;
        // POP is probed with the same incoming host, port and security fields as IMAP.
        MailService client = smtp ? new SmtpClient() : (protocol == "POP" ? new Pop3Client() : new ImapClient());
        try
        {
            client.Timeout = 30000;
            await client.ConnectAsync(host, port, security, ct).ConfigureAwait(false);
            await GoogleMailAuth.AuthenticateAsync(client, account, password, ct).ConfigureAwait(false);
            // The finally block disposes the client even when connecting or authenticating throws.
            await client.DisconnectAsync(true, ct).ConfigureAwait(false);
        }
        finally { (client as IDisposable)?.Dispose(); }
    }
}
