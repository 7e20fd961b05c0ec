using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace DesktopMail.Core;

/// <summary>
/// Exchange ActiveSync (MS-ASCMD) session set-up, the inbox Sync request and the reading of its
/// replies. Decoded replies name the AirSync (page 0) and FolderHierarchy (page 7) elements by
/// their protocol names; elements of every other code page are named "Page{page}Tag{token}".
/// </summary>
public static class EasDiscovery
{
    static readonly string[] AirSyncNames =
    [
        "Sync", "Responses", "Add", "Change", "Delete", "Fetch", "SyncKey", "ClientId", "ServerId", "Status",
        "Collection", "Class", "Version", "CollectionId", "GetChanges", "MoreAvailable", "WindowSize", "Commands",
        "Options", "FilterType", "Truncation", "RtfTruncation", "Conflict", "Collections", "ApplicationData",
        "DeletesAsMoves", "NotifyGUID", "Supported", "SoftDelete", "MIMESupport", "MIMETruncation", "Wait",
        "Limit", "Partial", "ConversationMode", "MaxItems", "HeartbeatInterval",
    ];

    static readonly string[] HierarchyNames =
    [
        "Folders", "Folder", "DisplayName", "ServerId", "ParentId", "Type", "Response", "Status", "ContentClass",
        "Changes", "Add", "Delete", "Update", "SyncKey", "FolderCreate", "FolderDelete", "FolderUpdate",
        "FolderSync", "Count", "Version",
    ];

    /// <summary>The ActiveSync address: the saved EAS URL, else the mail host's standard path.</summary>
    public static Uri Endpoint(AccountSettings account)
    {
        string text = account.EasUrl.Trim();
        if (text.Length == 0) text = "https://" + account.ImapHost.Trim() + "/Microsoft-Server-ActiveSync";
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0 ||
            uri.Query.Length > 0 || uri.Fragment.Length > 0 || string.IsNullOrWhiteSpace(uri.Host))
            throw new ArgumentException("Enter a valid HTTPS ActiveSync endpoint without credentials, query or fragment.");
        return uri;
    }

    /// <summary>The account identity that the device id is derived from.</summary>
    public static string SyncIdentity(AccountSettings account) => account.StorageIdentity;

    /// <summary>FolderSync from sync key "0": the whole folder tree, and proof of access.</summary>
    public static byte[] Request => EasWire.Encode(EasWire.E(7, 22, EasWire.E(7, 18, "0")));

    /// <summary>
    /// A Sync request for one collection. Key "0" only obtains the first key; later requests ask
    /// for changes, windowSize at a time, within the FilterType date window (0 is all items), with
    /// plain-text bodies cut at bodySize bytes.
    /// </summary>
    public static byte[] InboxSyncRequest(string collectionId, string syncKey, int windowSize, int bodySize, int filter)
    {
        var collection = EasWire.E(0, 15, EasWire.E(0, 11, syncKey), EasWire.E(0, 18, collectionId));
        if (syncKey != "0")
            collection.Add(EasWire.E(0, 19, "1"), EasWire.E(0, 21, windowSize),
                EasWire.E(0, 23, EasWire.E(0, 24, filter),
                    EasWire.E(17, 5, EasWire.E(17, 6, "1"), EasWire.E(17, 7, bodySize))));
        return EasWire.Encode(EasWire.E(0, 5, EasWire.E(0, 28, collection)));
    }

    /// <summary>Decodes WBXML and names the elements of the chosen code pages.</summary>
    public static XElement Decode(byte[] body, bool hierarchy = true, bool airSync = false)
    {
        var root = EasWire.Decode(body);
        foreach (var element in root.DescendantsAndSelf())
        {
            var split = element.Name.LocalName[1..].Split('T');
            int page = int.Parse(split[0]), tag = int.Parse(split[1]);
            var names = page == 0 && airSync ? AirSyncNames : page == 7 && hierarchy ? HierarchyNames : [];
            element.Name = tag - 5 < names.Length ? names[tag - 5] : $"Page{page}Tag{tag}";
        }
        return root;
    }

    /// <summary>
    /// An empty Sync reply means nothing changed since the request's key: it is read as the
    /// request's own collection with status 1 and the same key.
    /// </summary>
    public static XElement DecodeSyncResponse(byte[] response, byte[] request)
    {
        if (response.Length > 0) return Decode(response, false, true);
        var sent = Decode(request, false, true);
        foreach (var collection in sent.Descendants("Collection"))
        {
            collection.Elements().Where(e => e.Name != "SyncKey" && e.Name != "CollectionId").Remove();
            collection.Add(new XElement("Status", "1"));
        }
        return sent;
    }

    /// <summary>
    /// Applies one Sync reply collection to a copy of the stored inbox state: the new SyncKey,
    /// Add/Change/Delete/SoftDelete commands on the items (keyed by ServerId in their Id
    /// attribute, holding the ApplicationData elements), and Complete when no more is available.
    /// </summary>
    public static XElement ApplyInboxBatch(XElement state, XElement collection)
    {
        var status = (string?)collection.Element("Status");
        if (status is not (null or "1")) throw new InvalidDataException($"EAS sync failed (status {status}).");
        var next = new XElement(state);
        if (next.Element("Items") is null) next.Add(new XElement("Items"));
        var items = next.Element("Items")!;
        if ((string?)collection.Element("SyncKey") is { Length: > 0 } key) next.SetAttributeValue("SyncKey", key);
        var byId = new Dictionary<string, XElement>(StringComparer.Ordinal);
        foreach (var item in items.Elements("Item")) byId[(string?)item.Attribute("Id") ?? ""] = item;
        foreach (var command in collection.Element("Commands")?.Elements() ?? [])
        {
            var id = (string?)command.Element("ServerId") ?? throw new InvalidDataException("EAS command without ServerId.");
            byId.TryGetValue(id, out var existing);
            var data = command.Element("ApplicationData")?.Elements().Select(e => new XElement(e)).ToArray() ?? [];
            switch (command.Name.LocalName)
            {
                case "Add":
                    existing?.Remove();
                    items.Add(byId[id] = new XElement("Item", new XAttribute("Id", id), data));
                    break;
                case "Change":
                    if (existing is null) items.Add(existing = byId[id] = new XElement("Item", new XAttribute("Id", id)));
                    foreach (var value in data) { existing.Elements(value.Name).Remove(); existing.Add(value); }
                    break;
                case "Delete" or "SoftDelete":
                    existing?.Remove();
                    byId.Remove(id);
                    break;
            }
        }
        next.SetAttributeValue("Complete", collection.Element("MoreAvailable") is null);
        return next;
    }

    /// <summary>
    /// Provisions the device (MS-ASPROV: a temporary policy key, then the acknowledged one) and
    /// reads the folder tree with that key.
    /// </summary>
    public static async Task<(XElement Folders, string Key)> OpenSessionAsync(AccountSettings account, CancellationToken ct)
    {
        var password = new SettingsStore(null).GetPassword(account);
        using var http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            Credentials = new NetworkCredential(account.UserName, password)
        }) { Timeout = TimeSpan.FromSeconds(90) };
        string key = "0";
        for (int round = 0; round < 2; round++)
        {
            var policy = EasWire.E(14, 7, EasWire.E(14, 8, "MS-EAS-Provisioning-WBXML"));
            if (round == 1) policy.Add(EasWire.E(14, 9, key), EasWire.E(14, 11, "1"));
            var reply = EasWire.Decode(await PostAsync(http, account, "Provision", key,
                EasWire.Encode(EasWire.E(14, 5, EasWire.E(14, 6, policy))), ct));
            var answer = reply.Element(EasWire.Name(14, 6))?.Element(EasWire.Name(14, 7));
            if ((string?)reply.Element(EasWire.Name(14, 11)) != "1" || answer is null)
                throw new IOException("EAS server refused device provisioning.");
            // Policy status 2: the server has no policy for this device, so no key is needed.
            if ((string?)answer.Element(EasWire.Name(14, 11)) == "2") { key = "0"; break; }
            key = (string?)answer.Element(EasWire.Name(14, 9)) ?? throw new IOException("EAS server sent no policy key.");
        }
        var folders = Decode(await PostAsync(http, account, "FolderSync", key, Request, ct));
        if ((string?)folders.Element("Status") != "1")
            throw new IOException($"EAS folder list refused (status {(string?)folders.Element("Status")}).");
        return (folders, key);
    }

    static async Task<byte[]> PostAsync(HttpClient http, AccountSettings account, string command, string key, byte[] body, CancellationToken ct)
    {
        // The same device id as EasNativeSession.CommandAsync, so the policy key belongs to it.
        var device = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            Environment.MachineName + "\n" + SyncIdentity(account)))).Substring(0, 32);
        var uri = new UriBuilder(Endpoint(account))
        {
            Query = "Cmd=" + command + "&User=" + Uri.EscapeDataString(account.UserName) + $"&DeviceId={device}&DeviceType=DesktopMail"
        }.Uri;
        using var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new ByteArrayContent(body) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.ms-sync.wbxml");
        request.Headers.Add("MS-ASProtocolVersion", "14.0");
        request.Headers.Add("X-MS-PolicyKey", key);
        using var response = await http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode) throw new IOException($"EAS {command}: HTTP {(int)response.StatusCode}.");
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// Brings the inbox metadata state under directory up to date, batch by batch; each batch is
    /// saved, so an interrupted download resumes from the last saved key.
    /// </summary>
    public static async Task<XElement> DownloadInboxMetadataAsync(AccountSettings account, string directory,
        IProgress<string>? progress, CancellationToken ct)
    {
        using var session = await EasNativeSession.OpenAsync(account, ct);
        var inbox = session.Folders.Descendants("Add").SingleOrDefault(f => (string?)f.Element("Type") == "2")
            ?.Element("ServerId")?.Value ?? throw new InvalidDataException("EAS folder list has no Inbox.");
        var path = Path.Combine(directory, "inbox.xml");
        XElement Empty() => new("Inbox", new XAttribute("CollectionId", inbox), new XElement("Items"));
        var state = EasNativeMail.LoadState(path);
        if ((string?)state?.Attribute("CollectionId") != inbox) state = Empty();
        var reset = false;
        while (true)
        {
            var key = (string?)state!.Attribute("SyncKey") ?? "0";
            var body = InboxSyncRequest(inbox, key, 100, 0, 0);
            var collection = DecodeSyncResponse(await session.CommandAsync("Sync", body, ct, 90), body)
                .Element("Collections")?.Elements("Collection").SingleOrDefault()
                    ?? throw new InvalidDataException("Missing EAS sync collection.");
            // Status 3 (unknown key) starts over from key "0", once.
            if ((string?)collection.Element("Status") == "3" && !reset) { reset = true; state = Empty(); continue; }
            state = ApplyInboxBatch(state, collection);
            EasNativeMail.SaveState(path, state);
            progress?.Report($"{state.Element("Items")!.Elements().Count():N0} Inbox records saved…");
            if (key != "0" && (bool?)state.Attribute("Complete") == true) return state;
        }
    }
}
