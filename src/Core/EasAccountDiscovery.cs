/*
 * Sets up a mail account from a server name, login and password. DiscoverAsync normalises the
 * server with Server and posts the XML built by Request to that server's Autodiscover path. It
 * reads a size-capped body and hands it to Parse, which extracts the address, display name and EAS
 * URL. Unless native is set, ProbeAsync then tries authenticated IMAP and then SMTP connections on
 * standard ports and keeps the first that works for each. One 90-second deadline, linked to the
 * caller's token, covers the whole sequence, including both probes.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace DesktopMail.Core;

/// <summary>Account settings found by EAS Autodiscover and the IMAP/SMTP probes.</summary>
public sealed record DiscoveredEasAccount(
    string Email,
    string DisplayName,
    string EasUrl,
    string Host,
    int ImapPort,
    string ImapSecurity,
    int SmtpPort,
    string SmtpSecurity);

/// <summary>
/// Native EAS account setup: Autodiscover (MS-ASDISC) with the login credentials,
/// then IMAP + SMTP are probed for complete .eml downloads and sending.
/// </summary>
public static class EasAccountDiscovery
{
    private const string RequestNamespace =
        "http://schemas.microsoft.com/exchange/autodiscover/mobilesync/requestschema/2006";
    /// <summary>
    /// Sent as AcceptableResponseSchema in the request, and also the namespace Parse uses to find
    /// every response element.
    /// </summary>
    private const string ResponseNamespace =
        "http://schemas.microsoft.com/exchange/autodiscover/mobilesync/responseschema/2006";

    /// <summary>
    /// Normalises a bare mail server name into an HTTPS base URL.
    /// </summary>
    public static Uri Server(string value)
    {
        value = value.Trim();
        if (!value.Contains("://", StringComparison.Ordinal)) value = "https://" + value;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var server) ||
            server.Scheme != Uri.UriSchemeHttps || server.Host.Length == 0 ||
            server.UserInfo.Length > 0 || server.Query.Length > 0 || server.Fragment.Length > 0 ||
            server.AbsolutePath != "/")
        {
            throw new ArgumentException("Enter a server name such as mail.example.com, or its HTTPS address without a path.");
        }
        return server;
    }

    /// <summary>
    /// Builds the Autodiscover request body and sends the login as EMailAddress even when it is not
    /// an address.
    /// </summary>
    public static string Request(string login)
    {
        XNamespace ns = RequestNamespace;
        return new XDocument(new XElement(ns + "Autodiscover",
            new XElement(ns + "Request",
                new XElement(ns + "EMailAddress", login),
                new XElement(ns + "AcceptableResponseSchema", ResponseNamespace)))).ToString();
    }

    /// <summary>XML-safe parser for untrusted autodiscover responses.</summary>
    public static (string Email, string DisplayName, string EasUrl) Parse(string xml, Uri server)
    {
        // DTDs are refused, no external resolver is used, and documents over 256,000 characters
        // are rejected; each case makes Load throw XmlException.
        using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 256_000,
        });
        var doc = XDocument.Load(reader);
        XNamespace ns = ResponseNamespace;
        var response = doc.Root?.Element(ns + "Response") ??
            throw new InvalidDataException("Server did not return an EAS Autodiscover response.");
        // An Error or Redirect element anywhere under Response rejects the reply, so no
        // alternative server named by the response is ever contacted.
        if (response.Descendants(ns + "Error").Any() || response.Descendants(ns + "Redirect").Any())
            throw new InvalidDataException("Server returned an Autodiscover error or redirection. Check the server name and login ID.");

        var email = response.Element(ns + "User")?.Element(ns + "EMailAddress")?.Value.Trim() ?? "";
        if (!MailboxAddress.TryParse(email, out var mailbox) || mailbox.Address != email || !email.Contains('@'))
            throw new InvalidDataException("Server did not return an email address. Try the full email address as the login ID.");
        // Takes the Url of the first Server whose Type is MobileSync and ignores any others.
        var easUrl = response.Element(ns + "Action")?.Element(ns + "Settings")?
            .Elements(ns + "Server").FirstOrDefault(s => (string?)s.Element(ns + "Type") == "MobileSync")
            ?.Element(ns + "Url")?.Value.Trim() ?? "";
        if (easUrl.Length == 0)
            throw new InvalidDataException("Server did not advertise an EAS endpoint.");
        var endpoint = EasDiscovery.Endpoint(new AccountSettings { EasUrl = easUrl });
        if (!endpoint.Host.Equals(server.Host, StringComparison.OrdinalIgnoreCase) ||
            endpoint.Port != server.Port)
            throw new InvalidDataException($"Server advertises EAS at {endpoint.GetLeftPart(UriPartial.Authority)}. Enter that server explicitly and discover again.");
        // Returns the endpoint's AbsoluteUri rather than the raw text. A missing DisplayName gives
        // an empty string.
        return (email, response.Element(ns + "User")?.Element(ns + "DisplayName")?.Value.Trim() ?? "", endpoint.AbsoluteUri);
    }

    public static async Task<DiscoveredEasAccount> DiscoverAsync(
        string serverName, string login, string password,
        IProgress<string>? progress, CancellationToken ct, bool native = false)
    {
        var server = Server(serverName);
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrEmpty(password))
            throw new ArgumentException("Enter the login ID and password.");
        // Reassigning ct makes every later await, including both probes, share this 90-second
        // budget as well as the caller's cancellation.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(90));
        ct = deadline.Token;
        progress?.Report("Fetching account name, email address and EAS endpoint…");
        // Never redirect: credentials must not follow an untrusted redirect.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false, Credentials = new NetworkCredential(login, password) };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(25) };
        using var request = new HttpRequestMessage(HttpMethod.Post,
            new Uri(server, "/autodiscover/autodiscover.xml"))
        { Content = new StringContent(Request(login), Encoding.UTF8, "text/xml") };
        // Only headers are awaited here, so the loop below can stop reading once the body passes
        // the size cap.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new InvalidOperationException("Server rejected the login or Autodiscover access. Check the login ID and password.");
        // With redirects disabled, a 3xx reply is not a success and ends up here as an HTTP status
        // error.
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Autodiscover returned HTTP {(int)response.StatusCode}. Check that Autodiscover is available on this server.");
        using var content = new MemoryStream();
        var input = await response.Content.ReadAsStreamAsync(ct);
        await using (input)
        {
            var buffer = new byte[8192];
            int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                // Checked before each write: with 250,000 bytes held, an 8,192-byte read gives
                // 258,192, which is over 256,000 and throws.
                if (content.Length + read > 256_000) throw new InvalidDataException("Autodiscover response is too large.");
                content.Write(buffer, 0, read);
            }
        }
        // The strict decoder throws on invalid UTF-8 instead of substituting characters.
        var (email, displayName, easUrl) = Parse(new UTF8Encoding(false, true).GetString(content.ToArray()), server);

        // These strings match SecureSocketOptions names, the same form ProbeAsync returns through
        // ToString.
        if (native)
        {
            // No probing: fill in the conventional IMAP and SMTP endpoints.
            return new DiscoveredEasAccount(email, displayName, easUrl, server.Host,
                993, "SslOnConnect", 587, "StartTls");
        }

        progress?.Report("Account found. Checking secure IMAP for complete .eml downloads…");
        // IMAP is probed before SMTP, and a failure in either ends discovery without a result.
        var imap = await ProbeAsync(true, server.Host, login, password, ct);
        progress?.Report("Checking secure SMTP login (no email will be sent)…");
        var smtp = await ProbeAsync(false, server.Host, login, password, ct);
        return new DiscoveredEasAccount(email, displayName, easUrl, server.Host,
            imap.Port, imap.Security, smtp.Port, smtp.Security);
    }

    /// <summary>
    /// Tries each port and security pair in order and returns the first that connects,
    /// authenticates and logs out. A rejected login ends the search at once, while network, TLS,
    /// capability and per-attempt timeout failures move on to the next pair.
    /// </summary>
    private static async Task<(int Port, string Security)> ProbeAsync(bool imap, string host,
        string login, string password, CancellationToken ct)
    {
        // IMAP: implicit TLS (993) first, then STARTTLS (143).
        // SMTP: STARTTLS (587) first, then implicit TLS (465).
        var attempts = imap
            ? new[] { (Port: 993, Security: SecureSocketOptions.SslOnConnect),
                      (Port: 143, Security: SecureSocketOptions.StartTls) }
            : new[] { (Port: 587, Security: SecureSocketOptions.StartTls),
                      (Port: 465, Security: SecureSocketOptions.SslOnConnect) };
        foreach (var (port, security) in attempts)
        {
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Each attempt gets 12 seconds of its own but is still cancelled when the outer
            // deadline or the caller's token fires.
            attempt.CancelAfter(TimeSpan.FromSeconds(12));
            // A new client per attempt, disposed at the end of the block, so no connection state
            // carries over between ports.
            MailService client = imap ? new ImapClient() : new SmtpClient();
            using (client)
            {
                client.Timeout = 12_000;
                // A cancellation counts as a per-attempt timeout only while ct itself is not
                // cancelled; otherwise it propagates. Exception types not caught below also
                // propagate.
                try
                {
                    await client.ConnectAsync(host, port, security, attempt.Token);
                    await client.AuthenticateAsync(login, password, attempt.Token);
                    // Passing true asks the server to end the session before the pair is returned.
                    await client.DisconnectAsync(true, attempt.Token);
                    return (port, security.ToString());
                }
                catch (AuthenticationException)
                {
                    // Wrong credentials will fail on every port, so the search stops here instead
                    // of trying the next pair.
                    throw new InvalidOperationException((imap ? "IMAP" : "SMTP") +
                        " login was rejected. This hybrid client requires access to both services.");
                }
                catch (SocketException) { /* try the next security option/port */ }
                catch (SslHandshakeException) { /* TLS failed on this port: try the next */ }
                catch (NotSupportedException) { /* no STARTTLS (or no login) offered here: try the next */ }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { /* try next */ }
            }
        }
        // Reached only when every port failed by socket error, TLS failure, a missing extension or
        // attempt timeout.
        throw new InvalidOperationException("Account found, but secure " + (imap ? "IMAP" : "SMTP") +
            " could not be reached on standard ports. Configure its settings under Advanced account details.");
    }
}
