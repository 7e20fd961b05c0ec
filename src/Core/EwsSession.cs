/*
 * Sends EWS operations as SOAP 1.1 posts and returns the parsed response. CallWithRetryAsync
 * serializes the envelope once and, for shared accounts, first adds the mailbox to folder ids. It
 * then retries read-only operations on transient failures. CallAsync goes through SendOnceAsync,
 * which checks every ResponseMessage's class and code. CallItemsAsync and CallBodyAsync go through
 * SendBodyOnceAsync, which checks only transport, envelope and SOAP fault, so per-message codes
 * are left to the caller. RetryCount and the Retried event accumulate across every call on one
 * session.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Xml;
using System.Xml.Linq;

namespace DesktopMail.Core;

/// <summary>
/// Code keeps the server's ResponseCode, so IsTransient can pick the retryable ones; Status is the
/// HTTP status of a request the server refused.
/// </summary>
public sealed class EwsException(string code, HttpStatusCode? status = null, string? message = null) : IOException(message ?? $"EWS error: {code}")
{ public string Code { get; } = code; public HttpStatusCode? Status { get; } = status; }

/// <summary>
/// One instance owns one HttpClient for one account endpoint; Dispose releases it.
/// </summary>
public sealed class EwsSession : IDisposable
{
    public static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
    public static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";
    /// <summary>
    /// S is the SOAP 1.1 envelope namespace; M and T qualify message and type elements in requests
    /// and in response lookups.
    /// </summary>
    public static readonly XNamespace S = "http://schemas.xmlsoap.org/soap/envelope/";

    internal static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Only operations named here are ever resent. Any other operation, DeleteItem for one, gets
    /// exactly one attempt whatever the failure.
    /// </summary>
    private static readonly HashSet<string> ReadOnlyOperations = new(StringComparer.Ordinal)
    {
        "GetItem", "FindItem", "FindFolder", "GetFolder", "SyncFolderItems", "SyncFolderHierarchy", "GetUserOofSettingsRequest", "ResolveNames",
    };

    /// <summary>
    /// Three entries allow up to three retries, so four attempts in all, waiting 2, 8 and then 20
    /// seconds between them.
    /// </summary>
    internal static TimeSpan[] RetryDelays = [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(20)];
    /// <summary>
    /// Arguments are the operation's local name, the 1-based retry number and the failure; it fires
    /// before the wait.
    /// </summary>
    public event Action<string, int, Exception>? Retried;
    /// <summary>
    /// Never reset, so it counts retries over the session's whole lifetime.
    /// </summary>
    public int RetryCount { get; private set; }

    /// <summary>
    /// Marks HTTP 429 and 502–504 so IsTransient can retry them. Other HTTP failures become
    /// EwsException codes that are not in its list.
    /// </summary>
    private sealed class TransientHttpException(string message) : IOException(message);

    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    private readonly string? _sharedMailbox;

    public static Uri Endpoint(AccountSettings account)
    {
        string text = account.EwsUrl.Trim();
        if (text.Length == 0) text = "https://" + account.ImapHost.Trim() + "/EWS/Exchange.asmx";
        // Rejects plain HTTP, embedded user info, any query or fragment, and a URL whose host came
        // out empty.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0 || string.IsNullOrWhiteSpace(uri.Host))
            throw new ArgumentException("Enter a valid HTTPS EWS endpoint without credentials, query or fragment.");
        return uri;
    }

    public EwsSession(AccountSettings account, HttpMessageHandler? handler = null, string? password = null)
    {
        // Runs first, so a bad endpoint throws before any password lookup or HttpClient is
        // created.
        _endpoint = Endpoint(account);
        // Null means the account's own mailbox, and CallWithRetryAsync then skips TargetMailbox.
        _sharedMailbox = account.IsShared ? account.SharedMailbox.Trim() : null;
        // The ?? operators short-circuit: a supplied handler means no default handler is built and
        // the settings store is not asked for a password.
        _http = new HttpClient(handler ?? DefaultHandler(account, password ?? new SettingsStore().GetPassword(account)))
        {
            // Covers one whole attempt including reading the buffered body; expiry surfaces as
            // TaskCanceledException, which IsTransient treats as retryable.
            Timeout = TimeSpan.FromSeconds(120),
            MaxResponseContentBufferSize = 100 * 1024 * 1024, // whole-mailbox sync pages arrive in one SOAP response
        };
    }

    internal static SocketsHttpHandler DefaultHandler(AccountSettings account, string password) =>
        new() { AllowAutoRedirect = false, Credentials = new NetworkCredential(account.UserName, password), PreAuthenticate = true, AutomaticDecompression = DecompressionMethods.All, ConnectTimeout = ConnectTimeout };

    // allowMissingItems: GetItem is idempotent and on a shared mailbox Exchange
    // fails each id INDIVIDUALLY with ErrorItemNotFound; the response still
    // carries every other id, so let the caller match by position instead of
    // losing the mailbox to one stale SearchKey.
    public Task<XElement> CallAsync(XElement operation, CancellationToken ct, bool allowMissingItems = false) =>
        CallWithRetryAsync(operation, ct, payload => SendOnceAsync(operation, payload, ct, allowMissingItems));

    // Items back as head+items so callers never re-carry the response: GetItem
    // MIME bodies are megabytes, and a whole-mailbox Body sync is a larger page.
    internal Task<XElement[]> CallItemsAsync(XElement operation, CancellationToken ct) =>
        CallWithRetryAsync(operation, ct, async payload =>
        {
            // Unlike CallAsync, per-message ResponseCodes are not checked here, so failed items
            // reach the caller as elements. An empty ResponseMessages yields an empty array rather
            // than an error.
            var resp = (await SendBodyOnceAsync(operation, payload, ct).ConfigureAwait(false))
                .Element(M + operation.Name.LocalName + "Response") ?? throw new InvalidDataException("Unexpected EWS response operation.");
            return new XElement("Replies", resp.Element(M + "ResponseMessages")?.Elements()
                ?? throw new InvalidDataException("Missing EWS operation confirmation."));
        }).ContinueWith(t => t.GetAwaiter().GetResult().Elements().ToArray(), ct,
            TaskContinuationOptions.None, TaskScheduler.Default);

    // Envelopes with item Bodies are megabytes: read one without building a
    // second copy of the response as an XElement tree.
    internal Task<XElement> CallBodyAsync(XElement operation, CancellationToken ct) =>
        CallWithRetryAsync(operation, ct, payload => SendBodyOnceAsync(operation, payload, ct));

    // A shared mailbox needs every folder and search id addressed by SMTP address;
    // items inside it stay id-addressed. Idempotent, so retries can run through it.
    internal static void TargetMailbox(XElement operation, string mailbox)
    {
        // ToArray snapshots the matches before the tree is modified. Ids that already carry a
        // Mailbox are skipped, which makes a second pass a no-op; FolderId elements are left
        // untouched.
        foreach (var folder in operation.Descendants(T + "DistinguishedFolderId").Where(f => f.Element(T + "Mailbox") is null).ToArray())
            folder.Add(new XElement(T + "Mailbox", new XElement(T + "EmailAddress", mailbox)));
    }

    private async Task<XElement> CallWithRetryAsync(XElement operation, CancellationToken ct, Func<string, Task<XElement>> send)
    {
        // Mutates the caller's operation element in place before it is serialized.
        if (_sharedMailbox is not null) TargetMailbox(operation, _sharedMailbox);
        var envelope = new XElement(S + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", S.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "m", M.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "t", T.NamespaceName),
            new XElement(S + "Header", new XElement(T + "RequestServerVersion", new XAttribute("Version", "Exchange2010_SP2"))),
            new XElement(S + "Body", operation));
        // Serialized once, so every attempt posts the identical string.
        string payload = envelope.ToString(SaveOptions.DisableFormatting);
        bool readOnly = ReadOnlyOperations.Contains(operation.Name.LocalName);
        for (int attempt = 0; ; attempt++)
        {
            try { return await send(payload).ConfigureAwait(false); }
            catch (Exception ex) when (readOnly && attempt < RetryDelays.Length && !ct.IsCancellationRequested && IsTransient(ex) && (attempt == 0 || ex is not TaskCanceledException))
            {
                Retried?.Invoke(operation.Name.LocalName, attempt + 1, ex);
                RetryCount++;
                // Cancellation during the wait throws from Task.Delay and ends the call.
                await Task.Delay(RetryDelays[attempt], ct).ConfigureAwait(false);
            }
        }
    }

    // A per-attempt connect timeout is TaskCanceledException, and the outer 120 s
    // token looks identical. Let it retry only if that token is still live.
    internal static bool IsTransient(Exception ex) => ex switch
    {
        EwsException { Code: "ErrorServerBusy" or "ErrorTimeoutExpired" or "ErrorInternalServerTransientError" or "ErrorMailboxStoreUnavailable" } => true,
        HttpRequestException => true,
        TaskCanceledException => true,
        TransientHttpException => true,
        _ => false,
    };

    private async Task<XElement> SendOnceAsync(XElement operation, string payload, CancellationToken ct, bool allowMissingItems)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint) { Content = new StringContent(payload, System.Text.Encoding.UTF8, "text/xml") };
        // The SOAPAction value is the quoted messages namespace joined with the operation name.
        request.Headers.TryAddWithoutValidation("SOAPAction", "\"" + M.NamespaceName + "/" + operation.Name.LocalName + "\"");
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        // The `and` pattern binds tighter than `or`, so this matches 429 or any of 502, 503 and
        // 504.
        if ((int)response.StatusCode is 429 or >= 502 and <= 504) throw new TransientHttpException($"EWS HTTP {(int)response.StatusCode}: the server is busy.");
        // For example, 401 becomes Code "HTTP401" with Status Unauthorized; IsTransient does not
        // list it, so it is not retried.
        if (!response.IsSuccessStatusCode) throw new EwsException("HTTP" + (int)response.StatusCode, response.StatusCode, $"EWS HTTP {(int)response.StatusCode}. Check the endpoint, credentials and server access. No automatic retry was sent.");
        using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // Prohibits DTDs, resolves nothing external and caps the document at 100 million
        // characters.
        using var reader = XmlReader.Create(body, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 100L * 1024 * 1024 });
        var envelope = XElement.Load(reader);
        if (envelope.Name != S + "Envelope" || envelope.Element(S + "Body") is not { } soapBody) throw new InvalidDataException("Invalid EWS SOAP envelope.");
        // A plain IOException, not a transient type, so a SOAP fault is never retried.
        if (soapBody.Element(S + "Fault") is not null) throw new IOException("EWS SOAP fault. The operation was not confirmed.");
        var root = soapBody.Element(M + operation.Name.LocalName + "Response") ?? throw new InvalidDataException("Unexpected EWS response operation.");
        var responses = root.Element(M + "ResponseMessages")?.Elements().ToArray();
        if (responses is null || responses.Length == 0) throw new InvalidDataException("Missing EWS operation confirmation.");
        foreach (var result in responses)
        {
            // A missing code becomes "MissingResponseCode", which then fails the NoError check
            // below.
            string code = (string?)result.Element(M + "ResponseCode") ?? "MissingResponseCode";
            // A skipped message is kept in the returned root, so callers still match replies to
            // request ids by position.
            if (allowMissingItems && (operation.Name == M + "GetItem" || operation.Name == M + "DeleteItem") && code == "ErrorItemNotFound" && (string?)result.Attribute("ResponseClass") == "Error") continue;
            // For ResolveNames, no match and an ambiguous match are normal answers that the caller
            // reads from the response.
            if (operation.Name == M + "ResolveNames" && (code == "ErrorNameResolutionMultipleResults" || code == "ErrorNameResolutionNoResults")) continue;
            // The first message that is not Success with NoError fails the whole call; a Warning
            // class throws too.
            if ((string?)result.Attribute("ResponseClass") != "Success" || code != "NoError") throw new EwsException(code);
        }
        return root;
    }

    /// <summary>
    /// Returns the SOAP Body so callers can locate the operation response themselves.
    /// </summary>
    private async Task<XElement> SendBodyOnceAsync(XElement operation, string payload, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint) { Content = new StringContent(payload, System.Text.Encoding.UTF8, "text/xml") };
        request.Headers.TryAddWithoutValidation("SOAPAction", "\"" + M.NamespaceName + "/" + operation.Name.LocalName + "\"");
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        if ((int)response.StatusCode is 429 or >= 502 and <= 504) throw new TransientHttpException($"EWS HTTP {(int)response.StatusCode}: the server is busy.");
        if (!response.IsSuccessStatusCode) throw new EwsException("HTTP" + (int)response.StatusCode, response.StatusCode, $"EWS HTTP {(int)response.StatusCode}. Check the endpoint, credentials and server access. No automatic retry was sent.");
        using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var reader = XmlReader.Create(body, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 100L * 1024 * 1024 });
        var envelope = XElement.Load(reader);
        if (envelope.Name != S + "Envelope" || envelope.Element(S + "Body") is not { } soapBody) throw new InvalidDataException("Invalid EWS SOAP envelope.");
        if (soapBody.Element(S + "Fault") is not null) throw new IOException("EWS SOAP fault. The operation was not confirmed.");
        return soapBody;
    }

    public static XElement FolderId(string id) => new(T + "FolderId", new XAttribute("Id", id));
    public static XElement Distinguished(string id) => new(T + "DistinguishedFolderId", new XAttribute("Id", id));
    /// <summary>
    /// ChangeKey is omitted when the key is null or empty.
    /// </summary>
    public static XElement ItemId(string id, string? key = null) => new(T + "ItemId", new XAttribute("Id", id), string.IsNullOrEmpty(key) ? null : new XAttribute("ChangeKey", key));
    /// <summary>
    /// Reads the Id attribute of the named child; a missing child or attribute throws
    /// InvalidDataException.
    /// </summary>
    public static string Id(XElement element, string kind = "ItemId") => (string?)element.Element(T + kind)?.Attribute("Id") ?? throw new InvalidDataException("EWS response omitted " + kind);
    public void Dispose()
    {
        // A handler passed to the constructor is disposed together with the client.
        _http.Dispose();
    }
}
