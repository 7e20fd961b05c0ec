/*
 * Sends Exchange ActiveSync commands over HTTP and builds and checks the WBXML element trees for
 * two of them: fetching one message as full MIME through ItemOperations, and a Ping that waits for
 * changes in a list of folders. OpenAsync gets the folder tree and policy key from EasDiscovery
 * and creates a client that uses the account's stored password. CommandAsync then posts each
 * encoded request using that client and key. FetchMimeAsync and PingAsync chain four steps: build
 * the request, encode it with EasWire, send it through CommandAsync and decode the reply with
 * EasWire. FetchMimeAsync then runs the ReadMime checks on the decoded reply.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

using MimeKit;

namespace DesktopMail.Core;

public sealed class EasNativeSession : IDisposable {
    /// <summary>
    /// Code page numbers passed as the first argument to EasWire.E and EasWire.Name; each group
    /// below holds tag numbers within the page it is used with.
    /// </summary>
    private const int AirSync = 0;
    private const int Ping = 13;
    private const int AirSyncBase = 17;
    private const int ItemOperations = 20;

    private const int SyncServerId = 13;
    private const int SyncCollectionId = 18;
    private const int SyncMimeSupport = 34;

    private const int PingPing = 5;
    private const int PingHeartbeatInterval = 8;
    private const int PingFolders = 9;
    private const int PingFolder = 10;
    private const int PingId = 11;
    private const int PingClass = 12;

    private const int BaseBodyPreference = 5;
    private const int BaseType = 6;
    private const int BaseTruncationSize = 7;
    private const int BaseAllOrNone = 8;
    private const int BaseBody = 10;
    private const int BaseData = 11;
    private const int BaseTruncated = 13;

    private const int IoItemOperations = 5;
    private const int IoFetch = 6;
    private const int IoStore = 7;
    private const int IoOptions = 8;
    private const int IoProperties = 11;
    private const int IoStatus = 13;
    private const int IoResponse = 14;

    /// <summary>
    /// Largest MIME message ReadMime accepts, 64 × 1024 × 1024 = 67,108,864 bytes; MimeRequest
    /// sends the same number as the truncation size.
    /// </summary>
    private const int MaximumMimeBytes = 64 * 1024 * 1024;

    private readonly HttpClient _http;
    private readonly AccountSettings _account;
    private readonly string _key;
    public XElement Folders { get; }

    /// <summary>
    /// Uses the given HttpClient as it is, so the caller controls its handler, credentials and
    /// timeout; Dispose still disposes it, and the policy key sent is "0".
    /// </summary>
    internal EasNativeSession(AccountSettings account, HttpClient transport, XElement folders) {
        _account = account;
        _http = transport;
        _key = "0";
        Folders = folders;
    }

    private EasNativeSession(AccountSettings account, string key, XElement folders) {
        _account = account;
        _key = key;
        Folders = folders;
        // The password is read once here. Redirects are not followed, so a redirect reaches
        // CommandAsync as a non-success status and throws there.
        var password = new SettingsStore(null).GetPassword(account);
        _http = new HttpClient(new HttpClientHandler {
            AllowAutoRedirect = false,
            Credentials = new NetworkCredential(account.UserName, password)
        }) { Timeout = Timeout.InfiniteTimeSpan };
    }

    public static async Task<EasNativeSession> OpenAsync(AccountSettings account, CancellationToken ct) {
        var (folders, key) = await EasDiscovery.OpenSessionAsync(account, ct);
        return new EasNativeSession(account, key, folders);
    }

    public void Dispose() => _http.Dispose();

    public async Task<byte[]> CommandAsync(string command, byte[] payload, CancellationToken ct,
        int timeoutSeconds = 90) {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        // The device id is the SHA-256 of the machine name, a newline and the account's sync
        // identity, as uppercase hex cut to 32 characters. It stays the same across runs for one
        // machine and account.
        var device = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(Environment.MachineName + "\n" +
                EasDiscovery.SyncIdentity(_account)))).Substring(0, 32);
        var uri = new UriBuilder(EasDiscovery.Endpoint(_account)) {
            Query = "Cmd=" + Uri.EscapeDataString(command) +
                "&User=" + Uri.EscapeDataString(_account.UserName) +
                $"&DeviceId={device}&DeviceType=DesktopMail"
        }.Uri;
        using var request = new HttpRequestMessage(HttpMethod.Post, uri) {
            Content = new ByteArrayContent(payload)
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.ms-sync.wbxml");
        request.Headers.Add("MS-ASProtocolVersion", "14.0");
        request.Headers.Add("X-MS-PolicyKey", _key);
        request.Headers.UserAgent.ParseAdd("DesktopMail/0.2");
        // ResponseHeadersRead returns once the headers arrive, so the status is checked before any
        // body is read, and the body is then streamed under the size cap below. One linked
        // deadline covers sending and reading.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        if (!response.IsSuccessStatusCode) {
            throw new IOException($"EAS {command}: HTTP {(int)response.StatusCode}.");
        }
        await using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var output = new MemoryStream();
        var buffer = new byte[65536];
        int read;
        while ((read = await input.ReadAsync(buffer, deadline.Token)) > 0) {
            // The check runs before each write, so the buffer never grows past 70 MB; it throws on
            // the first 64 KB chunk that would cross that limit.
            if (output.Length + read > 70 * 1024 * 1024) {
                throw new InvalidDataException("EAS response exceeds 70 MB.");
            }
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Asks for MIME support, body type "4", a truncation size equal to MaximumMimeBytes and
    /// AllOrNone set. ReadMime later insists on that same type and on an untruncated body.
    /// </summary>
    public static XElement MimeRequest(string folder, string item) =>
        EasWire.E(ItemOperations, IoItemOperations, [
            EasWire.E(ItemOperations, IoFetch, [
                EasWire.E(ItemOperations, IoStore, ["Mailbox"]),
                EasWire.E(AirSync, SyncCollectionId, [folder]),
                EasWire.E(AirSync, SyncServerId, [item]),
                EasWire.E(ItemOperations, IoOptions, [
                    EasWire.E(AirSync, SyncMimeSupport, ["2"]),
                    EasWire.E(AirSyncBase, BaseBodyPreference, [
                        EasWire.E(AirSyncBase, BaseType, ["4"]),
                        EasWire.E(AirSyncBase, BaseTruncationSize, ["67108864"]),
                        EasWire.E(AirSyncBase, BaseAllOrNone, ["1"])
                    ])
                ])
            ])
        ]);

    /// <summary>
    /// Throws InvalidDataException unless every check passes. Both statuses must be "1", there must
    /// be exactly one Fetch, and it must echo the requested folder and item. The body must be type
    /// "4" and untruncated, with 1 byte to MaximumMimeBytes of data, and MimeKit must find headers
    /// and a body in it.
    /// </summary>
    public static byte[] ReadMime(XElement response, string folder, string item) {
        if (response.Name != EasWire.Name(ItemOperations, IoItemOperations) ||
                (string?)response.Element(EasWire.Name(ItemOperations, IoStatus)) != "1") {
            throw new InvalidDataException("EAS MIME request failed.");
        }
        var properties = response.Element(EasWire.Name(ItemOperations, IoResponse))
            ?.Elements(EasWire.Name(ItemOperations, IoFetch)).SingleOrDefault() ??
            throw new InvalidDataException("Missing MIME fetch response.");
        if ((string?)properties.Element(EasWire.Name(ItemOperations, IoStatus)) != "1" ||
                (string?)properties.Element(EasWire.Name(AirSync, SyncCollectionId)) != folder ||
                (string?)properties.Element(EasWire.Name(AirSync, SyncServerId)) != item) {
            throw new InvalidDataException("EAS MIME response identity/status mismatch.");
        }
        var body = properties.Element(EasWire.Name(ItemOperations, IoProperties))
            ?.Element(EasWire.Name(AirSyncBase, BaseBody)) ??
            throw new InvalidDataException("Server did not provide MIME body.");
        if ((string?)body.Element(EasWire.Name(AirSyncBase, BaseType)) != "4" ||
                ((string?)body.Element(EasWire.Name(AirSyncBase, BaseTruncated))) is not (null or "0")) {
            throw new InvalidDataException("Server returned a truncated or non-MIME body; not archived.");
        }
        var data = body.Element(EasWire.Name(AirSyncBase, BaseData)) ?? throw new InvalidDataException("Missing MIME data.");
        // Uses a byte[] attached to the Data element when one is present; otherwise it takes the
        // element's text as UTF-8.
        var bytes = data.Annotation<byte[]>() ?? Encoding.UTF8.GetBytes(data.Value);
        if (bytes.Length == 0 || bytes.Length > MaximumMimeBytes) {
            throw new InvalidDataException("Invalid MIME size.");
        }
        // The parse is only a check and is disposed at once; the method returns the raw bytes, not
        // a re-serialized copy.
        using (var parsed = MimeMessage.Load(new MemoryStream(bytes))) {
            if (parsed.Headers.Count == 0 || parsed.Body is null) {
                throw new InvalidDataException("Incomplete MIME message.");
            }
        }
        return bytes;
    }

    public async Task<byte[]> FetchMimeAsync(string folder, string item, CancellationToken ct) =>
        ReadMime(EasWire.Decode(await CommandAsync("ItemOperations", EasWire.Encode(MimeRequest(folder, item)), ct, 90)), folder, item);

    public static XElement PingRequest(IEnumerable<string> folders, int heartbeat) =>
        EasWire.E(Ping, PingPing, [
            EasWire.E(Ping, PingHeartbeatInterval, [heartbeat.ToString(System.Globalization.CultureInfo.InvariantCulture)]),
            EasWire.E(Ping, PingFolders, [folders.Select(id =>
                EasWire.E(Ping, PingFolder, [
                    EasWire.E(Ping, PingId, [id]),
                    EasWire.E(Ping, PingClass, ["Email"])
                ]))])
        ]);

    /// <summary>
    /// The HTTP deadline is the heartbeat plus 30 seconds, so a server that holds the request for
    /// the full heartbeat can still answer in time; a heartbeat of 60 gives 90 seconds.
    /// </summary>
    public async Task<XElement> PingAsync(IEnumerable<string> folders, int heartbeat, CancellationToken ct) =>
        EasWire.Decode(await CommandAsync("Ping", EasWire.Encode(PingRequest(folders, heartbeat)), ct, heartbeat + 30));
}
