/*
 * Keeps a local copy of CalDAV calendars and CardDAV address books in step with one server, and
 * writes single edits and deletions back to it. Discovery and sync send Depth 1 PROPFIND requests
 * and follow an advertised home set when the first URL holds no collection. Each downloaded item
 * is stored under its SHA-256 name and listed in active.json inside a "Calendar" or "Contacts"
 * folder. Saves and removals send PUT or DELETE requests guarded by strong ETags, then rewrite
 * that manifest; a saved item stays in pending-writes.json with an empty ETag until a later sync
 * reads it back. Sync, save and remove on the same folder take turns on a shared semaphore, and
 * every server href is resolved against the account endpoint and rejected if it leaves that
 * origin.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace DesktopMail.Core;

public sealed class DavService
{
    /// <summary>
    /// XML namespaces for the WebDAV, CalDAV and CardDAV elements used when building requests and
    /// parsing multistatus replies.
    /// </summary>
    static readonly XNamespace D="DAV:",C="urn:ietf:params:xml:ns:caldav",A="urn:ietf:params:xml:ns:carddav";
    /// <summary>
    /// One semaphore per storage folder path, shared by all instances, so two DavService objects
    /// working on the same Calendar or Contacts folder still take turns.
    /// </summary>
    static readonly ConcurrentDictionary<string,SemaphoreSlim> Gates=new();
    /// <summary>
    /// One multistatus row: Href is as the server sent it and may be relative, ETag is empty when
    /// absent, Home is the advertised home-set href if any, and Components holds the names from
    /// supported-calendar-component-set.
    /// </summary>
    sealed record DavEntry(string Href,string ETag,string Name,XElement Type,string? Home,string[] Components);
    public static async Task<DiscoveredDavEndpoints> DiscoverEndpointsAsync(AccountSettings account,string password,CancellationToken ct,HttpMessageHandler? handler=null)
    {
        // Redirects are off in the default handler so credentials are not carried along a
        // redirect, and the 8-second timeout keeps setup from hanging on an unreachable guessed
        // host.
        using var client=new HttpClient(handler??new HttpClientHandler{AllowAutoRedirect=false,Credentials=new NetworkCredential(account.UserName,password)});client.Timeout=TimeSpan.FromSeconds(8);
        // Returns the verified URL for one module, or an empty string on any of the expected
        // failures, so one module failing does not stop the other.
        async Task<string> find(bool contacts)
        {
            try
            {
                // Endpoint can throw InvalidOperationException (POP with no URL, malformed email);
                // the catch filters below do not list it, so it propagates out of
                // DiscoverEndpointsAsync.
                var origin=Endpoint(account,contacts);
                var rows=await Propfind(client,origin,contacts,ct).ConfigureAwait(false);
                // When the probed URL lists no calendar or address-book collection, the first
                // non-blank home-set href is tried once; a home on another origin throws
                // InvalidDataException and yields "".
                if(!rows.Any(r=>r.Type.Element(contacts?A+"addressbook":C+"calendar")!=null))
                {
                    // One provider-advertised home is accepted; everything is still same-origin verified.
                    var home=rows.Select(r=>r.Home).FirstOrDefault(h=>!string.IsNullOrWhiteSpace(h));
                    if(home==null)return "";origin=SameOrigin(origin,home);
                    rows=await Propfind(client,origin,contacts,ct).ConfigureAwait(false);
                }
                if(!rows.Any(r=>r.Type.Element(contacts?A+"addressbook":C+"calendar")!=null))return "";
                // The eventual save enforces this before every write.
                foreach(var r in rows)SameOrigin(origin,r.Href);return origin.AbsoluteUri;
            }
            catch(OperationCanceledException)when(!ct.IsCancellationRequested){return "";}
            catch(Exception ex)when(ex is InvalidDataException or IOException or HttpRequestException or ArgumentException or XmlException){return "";}
        }
        // Both lookups share the one client and run at the same time; find never returns null, so
        // Result[0] is the calendar URL and Result[1] the contacts URL, each empty when not found.
        var task=Task.WhenAll(find(false),find(true));
        await task.ConfigureAwait(false);
        return new(task.Result[0],task.Result[1],$"Calendar DAV: {(task.Result[0].Length>0?"verified":"not discovered")}; Contacts DAV: {(task.Result[1].Length>0?"verified":"not discovered")}. Manual URLs remain available in Advanced account details.");
    }

    /// <summary>
    /// Returns the collection list last written by SyncAsync, or an empty list before the first
    /// sync.
    /// </summary>
    public IReadOnlyList<DavCollection> Collections(MessageStorage storage,bool contacts)
    {
        var p=Path.Combine(Root(storage,contacts),"collections.json");
        return File.Exists(p)?JsonSerializer.Deserialize<List<DavCollection>>(File.ReadAllText(p))??[]:[];
    }

    /// <summary>
    /// Items are stored under a content hash, so byte-identical items in two collections share one
    /// file; such a file matches several rows and is refused, because the write target would be
    /// ambiguous.
    /// </summary>
    public DavResource? Resource(MessageStorage storage,bool contacts,string file)
    {
        var matches=Load(Root(storage,contacts)).Where(r=>r.File==file).ToList();
        if(matches.Count>1)throw new InvalidOperationException("This identical resource belongs to multiple collections. Edit it in the server to choose the correct copy.");
        return matches.SingleOrDefault();
    }
    /// <summary>
    /// Wraps a bare token in quotes so it parses as a strong entity tag: abc becomes "abc". It is
    /// left unchanged when empty, "*", weak (W/ prefix), or when any character is a space, control,
    /// non-ASCII, quote or backslash, so an already quoted tag passes through as is.
    /// </summary>
    internal static string NormalizeEntityTag(string etag) => etag is[_,..]&&etag!="*"&&!etag.StartsWith("W/",StringComparison.OrdinalIgnoreCase)&&etag.All(c=>c>' '&&c<127&&c!='"'&&c!='\\') ? '"'+etag+'"' : etag;

    /// <summary>
    /// With no ETag the item is new and If-None-Match: * makes the server refuse to overwrite an
    /// existing resource; otherwise If-Match requires the server copy to still carry that strong
    /// tag. The URL must resolve onto origin's scheme, host and port.
    /// </summary>
    public static HttpRequestMessage CreateWriteRequest(Uri origin,string url,string? etag,string payload,bool contacts)
    {
        SecureUri(origin.AbsoluteUri);var target=SameOrigin(origin,url);
        var http=new HttpRequestMessage(HttpMethod.Put,target){Content=new StringContent(payload,Encoding.UTF8,contacts?"text/vcard":"text/calendar")};
        if(etag==null) http.Headers.IfNoneMatch.Add(EntityTagHeaderValue.Any);
        else
        {
            // The request is disposed before throwing because the caller never receives it; a weak
            // or wildcard tag cannot prove the server copy is the one that was edited.
            if(!EntityTagHeaderValue.TryParse(NormalizeEntityTag(etag),out var strong)||strong.IsWeak||strong.Tag=="*"){http.Dispose();throw new InvalidOperationException("A strong server ETag is required. Sync this item before editing.");}
            http.Headers.IfMatch.Add(strong);
        }
        return http;
    }

    /// <summary>
    /// 409 and 412 surface as DavConflictException; only 200, 201 and 204 count as success, so an
    /// unfollowed redirect is reported as an unconfirmed save.
    /// </summary>
    public static async Task SendWriteAsync(HttpClient client,HttpRequestMessage request,CancellationToken ct)
    {
        using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);
        if(response.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.PreconditionFailed)
            throw new DavConflictException();
        if(response.StatusCode is not(HttpStatusCode.OK or HttpStatusCode.Created or HttpStatusCode.NoContent))
            throw new HttpRequestException($"the server did not confirm the save (HTTP {(int)response.StatusCode}). The edited copy is retained locally. Check the server before retrying.");
    }

    /// <summary>Writes one edited item using HTTPS plus a strong ETag precondition.</summary>
    public async Task<string> SaveAsync(AccountSettings account,MessageStorage storage,bool contacts,DavResource? existing,DavCollection? collection,string payload,CancellationToken ct,bool task=false,HttpMessageHandler? handler=null)
    {
        // Because the gate is keyed by the module folder, a save waits for any sync or removal
        // running on the same folder.
        var gate=Gate(storage,contacts);await gate.WaitAsync(ct);
        try{return await SaveCoreAsync(account,storage,contacts,existing,collection,payload,ct,task,handler);}
        finally{gate.Release();}
    }

    /// <summary>
    /// The order matters: validate, pick the target, persist the edited copy and the pending
    /// marker, then send, and only after success rewrite active.json. Returns the path of the
    /// edited copy, which becomes the item's local file.
    /// </summary>
    async Task<string> SaveCoreAsync(AccountSettings account,MessageStorage storage,bool contacts,DavResource? existing,DavCollection? collection,string payload,CancellationToken ct,bool task,HttpMessageHandler? handler)
    {
        // Nothing is uploaded unless the same offline validator accepted it first.
        GroupwareEditor.ValidateEditable(payload,contacts,task);
        // New tasks need a destination whose component set lists VTODO; editing an existing task
        // skips this check.
        if(task&&existing==null&&collection?.Components?.Contains("VTODO")!=true)throw new InvalidOperationException("Choose a server collection that advertises task support.");
        var origin=Endpoint(account,contacts);
        if(existing==null&&collection==null)throw new ArgumentException("Select a destination calendar or address book.");
        var target=existing?.Url;
        if(target==null)
        {
            var collectionUrl=SameOrigin(origin,collection!.Url);
            // The new item name is resolved relative to the collection URL, so the URL must end in
            // a slash: with .../cal/home/ the item lands at .../cal/home/<guid>.ics, but
            // .../cal/home would resolve to .../cal/<guid>.ics, and any query would be dropped.
            if(!collectionUrl.AbsolutePath.EndsWith('/')||collectionUrl.Query.Length>0)
                throw new InvalidOperationException("Sync again to discover a valid collection URL.");
            // A fresh 32-hex-digit GUID name pairs with If-None-Match: * so this creates an item
            // rather than overwriting one.
            target=new Uri(collectionUrl,$"{Guid.NewGuid():N}{(contacts?".vcf":".ics")}").AbsoluteUri;
        }
        // Keep the proposed write before any network I/O so a crash cannot lose it.
        var editDir=Path.Combine(Root(storage,contacts),"EditedCopies");Directory.CreateDirectory(editDir);
        // A UTC timestamp plus a GUID keeps names unique and sorted by time; the payload and its
        // JSON status sidecar share this base name.
        var editBase=Path.Combine(editDir,$"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}");
        await File.WriteAllTextAsync(editBase+(contacts?".vcf":".ics"),payload,Encoding.UTF8,ct).ConfigureAwait(false);
        await File.WriteAllTextAsync(editBase+".json",JsonSerializer.Serialize(new{target,etag=existing?.ETag,status="Delivery not yet confirmed"}),ct).ConfigureAwait(false);
        // Keep the target in a durable local manifest until the exact success ETag is read back.
        // A network success followed by a power loss can therefore still be accepted on the next full sync,
        // but disappearance from an otherwise valid response remains a conflict.
        var pending=Path.Combine(Root(storage,contacts),"pending-writes.json");
        // pending-writes.json holds a set of target URLs, so saving the same URL twice keeps one
        // entry; writing to .tmp and moving it over means an interrupted write leaves the previous
        // list in place.
        var urls=File.Exists(pending)?JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(pending))??[]:[];urls.Add(target);
        await File.WriteAllTextAsync(pending+".tmp",JsonSerializer.Serialize(urls),ct).ConfigureAwait(false);File.Move(pending+".tmp",pending,true);
        using var request=CreateWriteRequest(origin,target,existing?.ETag,payload,contacts);
        // The password is read from SettingsStore at call time, and redirects are off as in
        // discovery.
        using var http=new HttpClient(handler??new HttpClientHandler{AllowAutoRedirect=false,Credentials=new NetworkCredential(account.UserName,new SettingsStore().GetPassword(account))});http.Timeout=TimeSpan.FromSeconds(45);
        // A conflict or unconfirmed status throws here, after the edited copy and pending marker
        // exist, and active.json stays unchanged.
        await SendWriteAsync(http,request,ct).ConfigureAwait(false);
        // Errors are swallowed and no token is passed because the server has already accepted the
        // write; failing now would misreport the save.
        try{await File.WriteAllTextAsync(editBase+".json",JsonSerializer.Serialize(new{target,status="Server accepted"}),CancellationToken.None).ConfigureAwait(false);}catch(IOException){}
        var file=editBase+(contacts?".vcf":".ics");
        try
        {
            // The row for this URL is replaced by one that points at the edited copy and has an
            // empty ETag; PendingAccepted and SyncCoreAsync read empty ETag plus pending URL as
            // accepted but not yet read back.
            var rows=Load(Root(storage,contacts));rows.RemoveAll(r=>r.Url==target);
            rows.Add(new(target,"",file,existing?.Collection??collection!.Name));
            var manifest=Path.Combine(Root(storage,contacts),"active.json");var manifestTemp=manifest+".saved.tmp";
            File.WriteAllText(manifestTemp,JsonSerializer.Serialize(rows));File.Move(manifestTemp,manifest,true);
        }
        catch(Exception ex)when(ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // The item and pending write are already persisted. Do not roll back a confirmed server write.
        }
        return file;
    }

    static SemaphoreSlim Gate(MessageStorage storage,bool contacts) => Gates.GetOrAdd(Root(storage,contacts),_=>new SemaphoreSlim(1,1));
    /// <summary>Counts locally accepted exact writes awaiting a later confirming download.</summary>
    public int PendingAccepted(MessageStorage storage,bool contacts)
    {
        var p=Path.Combine(Root(storage,contacts),"pending-writes.json");
        var urls=File.Exists(p)?JsonSerializer.Deserialize<string[]>(File.ReadAllText(p))??[]:[];
        return Load(Root(storage,contacts)).Count(r=>r.ETag.Length==0&&urls.Contains(r.Url));
    }
    /// <summary>
    /// Deletes one server item under a strong If-Match, then drops its row from active.json; the
    /// stored file stays on disk.
    /// </summary>
    public async Task RemoveAsync(AccountSettings account,MessageStorage storage,bool contacts,DavResource resource,CancellationToken ct,bool task=false,HttpMessageHandler? handler=null)
    {
        var gate=Gate(storage,contacts);await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // For calendars, the local copy must contain a BEGIN:VTODO line when task is true and
            // a BEGIN:VEVENT line otherwise, so the tasks view cannot delete an event and vice
            // versa; contacts skip this check.
            if(!contacts&&!GroupwareEditor.Lines(File.ReadAllText(resource.File)).Any(l=>l.Equals(task?"BEGIN:VTODO":"BEGIN:VEVENT",StringComparison.OrdinalIgnoreCase)))throw new InvalidOperationException("This resource is not the selected calendar/task type.");
            // A row saved but not yet synced has an empty ETag, which fails to parse, so it must
            // be synced before it can be deleted.
            if(!EntityTagHeaderValue.TryParse(NormalizeEntityTag(resource.ETag),out var tag)||tag.IsWeak||tag.Tag=="*")throw new InvalidOperationException("Use Sync first, then try Delete again.");
            using var request=new HttpRequestMessage(HttpMethod.Delete,SameOrigin(Endpoint(account,contacts),resource.Url));
            request.Headers.IfMatch.Add(tag);
            using var http=new HttpClient(handler??new HttpClientHandler{AllowAutoRedirect=false,Credentials=new NetworkCredential(account.UserName,new SettingsStore().GetPassword(account))});http.Timeout=TimeSpan.FromSeconds(45);
            using var response=await http.SendAsync(request,ct).ConfigureAwait(false);
            if(response.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.PreconditionFailed)throw new InvalidOperationException("This entry changed on the server. Sync and review it before removing.");
            // 404 counts as success because the item is already gone from the server; any other
            // unconfirmed status leaves active.json untouched.
            if(response.StatusCode is not(HttpStatusCode.OK or HttpStatusCode.NoContent or HttpStatusCode.NotFound))throw new HttpRequestException($"Server did not confirm removal (HTTP {(int)response.StatusCode}).");
            // The rewrite goes through a .removed.tmp file moved over active.json, so an
            // interruption leaves either the old manifest or the new one.
            var rows=Load(Root(storage,contacts));rows.RemoveAll(r=>r.Url==resource.Url);var manifest=Path.Combine(Root(storage,contacts),"active.json");
            File.WriteAllText(manifest+".removed.tmp",JsonSerializer.Serialize(rows));File.Move(manifest+".removed.tmp",manifest,true);
        }
        finally{gate.Release();}
    }

    /// <summary>
    /// A configured URL wins. Otherwise a default path is built on the EWS endpoint's authority or
    /// the IMAP host as caldav or carddav/users/&lt;domain&gt;/&lt;local&gt;/, with the escaped
    /// domain placed before the escaped local part.
    /// </summary>
    public static Uri Endpoint(AccountSettings account,bool contacts)
    {
        var configured=contacts?account.ContactsUrl:account.CalendarUrl;
        // POP accounts have no groupware host to guess from, so they need an explicit URL.
        if(account.IsPop&&string.IsNullOrWhiteSpace(configured))
            throw new InvalidOperationException("POP provides email only. Set a separate "+(contacts?"CardDAV":"CalDAV")+" URL in Account settings to synchronize this module.");
        if(configured.Length>0)return SecureUri(configured);
        var parts=account.EmailAddress.Split('@');
        // An address with no @ or with more than one does not split into exactly two parts and is
        // rejected.
        if(parts.Length!=2)throw new InvalidOperationException("A valid account email is required for DAV discovery.");
        var host=account.IsEws?EwsSession.Endpoint(account).Authority:account.ImapHost;
        return SecureUri($"https://{host}/{(contacts?"carddav":"caldav")}/users/{Uri.EscapeDataString(parts[1])}/{Uri.EscapeDataString(parts[0])}/");
    }

    /// <summary>
    /// Accepts only absolute https URLs with no user-info part and no fragment, and returns the
    /// parsed Uri.
    /// </summary>
    public static Uri SecureUri(string url)
    {
        if(!Uri.TryCreate(url,UriKind.Absolute,out var uri)||uri.Scheme!="https"||uri.UserInfo.Length>0||uri.Fragment.Length>0)
            throw new ArgumentException("DAV URLs must use HTTPS and contain no embedded credentials or fragment.");
        return uri;
    }

    /// <summary>
    /// Resolves a server href, often a bare path, against origin, so /dav/a.ics becomes an absolute
    /// URL on origin's host. An absolute href must match scheme, host and port exactly, otherwise
    /// the request that would carry credentials is refused.
    /// </summary>
    static Uri SameOrigin(Uri origin,string href)
    {
        var uri=new Uri(origin,href);
        if(uri.Scheme!=origin.Scheme||uri.Host!=origin.Host||uri.Port!=origin.Port||uri.UserInfo.Length!=0)
            throw new InvalidDataException("Server returned a DAV resource on another origin; credentials were not forwarded.");
        return uri;
    }

    /// <summary>
    /// Calendar and contacts state live in separate subfolders of the storage root, each with its
    /// own manifests, item files and semaphore.
    /// </summary>
    static string Root(MessageStorage storage,bool contacts) => Path.Combine(storage.Root,contacts?"Contacts":"Calendar");

    /// <summary>
    /// Returns an empty list when active.json is absent or holds JSON null; malformed JSON throws
    /// JsonException.
    /// </summary>
    static List<DavResource> Load(string root)
    {
        var p=Path.Combine(root,"active.json");
        return File.Exists(p)?JsonSerializer.Deserialize<List<DavResource>>(File.ReadAllText(p))??[]:[];
    }

    /// <param name="tasksOnly">Show only collections that advertise VTODO support.</param>
    public async Task<int> SyncAsync(AccountSettings account,MessageStorage storage,bool contacts,IProgress<string>? progress,CancellationToken ct,HttpMessageHandler? handler=null,bool tasksOnly=false)
    {
        var gate=Gate(storage,contacts);await gate.WaitAsync(ct);
        try{return await SyncCoreAsync(account,storage,contacts,progress,ct,handler,tasksOnly);}
        finally{gate.Release();}
    }

    /// <summary>
    /// Returns the row count of the new manifest, including accepted writes still waiting to be
    /// read back. The manifest is replaced only at the end, so any exception before that keeps the
    /// previous active.json.
    /// </summary>
    async Task<int> SyncCoreAsync(AccountSettings account,MessageStorage storage,bool contacts,IProgress<string>? progress,CancellationToken ct,HttpMessageHandler? handler,bool tasksOnly=false)
    {
        var origin=Endpoint(account,contacts);var root=Root(storage,contacts);Directory.CreateDirectory(root);
        var old=Load(root).GroupBy(r=>r.Url).ToDictionary(g=>g.Key,g=>g.First());
        var journal=Path.Combine(root,"resources.jsonl");
        // Every downloaded item is appended to resources.jsonl before the manifest is swapped, so
        // an interrupted sync can reuse those items instead of downloading them again; a journal
        // row overrides the manifest only while its file still exists.
        if(File.Exists(journal))foreach(var line in File.ReadLines(journal))
        {
            try{var r=JsonSerializer.Deserialize<DavResource>(line);if(r!=null&&File.Exists(r.File))old[r.Url]=r;}
            catch(JsonException)
            {
                // A crash mid-append leaves an incomplete final line. Ignore it rather than
                // making every future sync permanently conflict; complete items are preserved.
            }
        }
        var pendingWrites=Path.Combine(root,"pending-writes.json");
        var pendingUrls=File.Exists(pendingWrites)?JsonSerializer.Deserialize<string[]>(File.ReadAllText(pendingWrites))??[]:[];
        // These are the rows SaveCoreAsync leaves: empty ETag, URL still pending, edited copy
        // present.
        var acceptedPending=Load(root).Where(r=>r.ETag.Length==0&&pendingUrls.Contains(r.Url)&&File.Exists(r.File)).ToArray();
        // Pending URLs are removed from the reuse cache, so any the server lists are downloaded
        // again and replace the edited copy with the server's own version and ETag.
        foreach(var url in pendingUrls)old.Remove(url);
        using var client=new HttpClient(handler??EwsSession.DefaultHandler(account,new SettingsStore().GetPassword(account)))
            {Timeout=TimeSpan.FromSeconds(45)};
        // Reads are retried only for transient failures; this PROPFIND lists the configured URL
        // and its direct children.
        var discovered=await ReadRetryAsync(()=>Propfind(client,origin,contacts,ct),progress,ct);
        var collections=discovered.Where(r=>r.Type.Element(contacts?A+"addressbook":C+"calendar")!=null).ToList();
        // Same home-set fallback as discovery: when the configured URL holds no collection itself,
        // the first advertised home is listed once.
        if(collections.Count==0)
        {
            var home=discovered.Select(r=>r.Home).FirstOrDefault(h=>!string.IsNullOrEmpty(h));
            if(home!=null)
            {
                var homeRows=await ReadRetryAsync(()=>Propfind(client,SameOrigin(origin,home),contacts,ct),progress,ct);
                collections=homeRows.Where(r=>r.Type.Element(contacts?A+"addressbook":C+"calendar")!=null).ToList();
            }
        }
        if(collections.Count==0)
        {
            // The raw discovery rows are saved so what the server reported can be inspected after
            // the failure.
            var diagnostic=Path.Combine(root,"discovery.json");
            await File.WriteAllTextAsync(diagnostic,JsonSerializer.Serialize(discovered.Select(r=>new{r.Href,r.Name,Type=r.Type.ToString(),r.Home})),ct);
            throw new InvalidOperationException("No DAV collections found. Set the calendar/address-book URL in Account settings using your provider's documentation.");
        }
        // A listing of 101 or more collections stops the sync before any item is downloaded.
        if(collections.Count>100)throw new InvalidDataException("More than 100 DAV collections; narrow the configured URL.");
        if(tasksOnly&&!contacts)
        {
            // With tasksOnly, only calendars listing VTODO remain, so the stored collection list
            // and the manifest cover task lists only.
            collections=collections.Where(c=>c.Components?.Contains("VTODO")==true).ToList();
            if(collections.Count==0)throw new InvalidOperationException("The server has no task list.");
        }
        var collectionDtos=collections.Select(c=>new DavCollection(SameOrigin(origin,c.Href).AbsoluteUri,c.Name,c.Components)).ToArray();
        // collections.json is replaced before any item is downloaded, so Collections shows this
        // listing even if the item sync later fails.
        await File.WriteAllTextAsync(Path.Combine(root,"collections.json"),JsonSerializer.Serialize(collectionDtos),ct);
        // seen skips URLs listed more than once, within a collection or across collections.
        var next=new List<DavResource>();var seen=new HashSet<string>();
        foreach(var collection in collections)
        {
            var url=SameOrigin(origin,collection.Href);
            progress?.Report("Checking "+collection.Name);
            // A Depth 1 listing includes the collection itself; its collection resourcetype makes
            // the filter below skip it, along with any sub-collections.
            var rows=await ReadRetryAsync(()=>Propfind(client,url,contacts,ct),progress,ct);
            // A multiget request is generally cheaper for many small items than one download per href.
            foreach(var batch in rows.Where(r=>r.Type.Element(D+"collection")==null).Chunk(50))
            {
                // An item is downloaded when it is new, has no server ETag, has a changed ETag, or
                // its stored file is missing; for example, a listed ETag "b" against a stored "a"
                // is fetched again.
                var needed=batch.Where(r=>!old.TryGetValue(SameOrigin(origin,r.Href).AbsoluteUri,out var o)||r.ETag.Length==0||o.ETag!=r.ETag||!File.Exists(o.File)).Select(r=>SameOrigin(origin,r.Href)).Distinct().ToArray();
                Dictionary<Uri,(byte[] Data,string ETag)> cards;
                // Contacts in a batch of up to 50 come from one multiget REPORT; calendar items
                // are fetched with one GET each inside the loop.
                if(contacts&&needed.Length!=0)cards=await ReadRetryAsync(()=>ReadCards(client,url,needed,ct),progress,ct);else cards=[];
                foreach(var resource in batch)
                {
                    ct.ThrowIfCancellationRequested();var resourceUrl=SameOrigin(origin,resource.Href);
                    if(!seen.Add(resourceUrl.AbsoluteUri))continue;
                    // Reaching 10,000 throws before the manifest is replaced.
                    if(next.Count>=10000)throw new InvalidDataException("More than 10,000 items; only the first 10,000 can be synced. The items already on this computer are kept.");
                    // The same test as needed above, inverted: unchanged items keep their earlier
                    // row and file.
                    if(old.TryGetValue(resourceUrl.AbsoluteUri,out var prior)&&resource.ETag.Length>0&&prior.ETag==resource.ETag&&File.Exists(prior.File))
                    {
                        next.Add(prior);continue;
                    }
                    byte[] data;string etag=resource.ETag;
                    // Every contact reaching this point was in needed, so its key is in the
                    // multiget result.
                    if(contacts)
                    {
                        (data,etag)=cards[resourceUrl];
                    }
                    else
                    {
                        (data,etag)=await ReadRetryAsync(async()=>
                        {
                            using var request=new HttpRequestMessage(HttpMethod.Get,resourceUrl);using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);
                            if(!response.IsSuccessStatusCode)throw new HttpRequestException($"DAV GET {resourceUrl.AbsolutePath}: HTTP {(int)response.StatusCode}",null,response.StatusCode);
                            // Each calendar item is capped at 4 MiB; the response ETag header is
                            // preferred, with the listed ETag as fallback.
                            var bytes=await ReadBounded(response.Content,4_194_304,ct);return (bytes,response.Headers.ETag?.ToString()??resource.ETag);
                        },progress,ct);
                    }
                    var text=Encoding.UTF8.GetString(data);
                    // A plain marker check: the payload must contain BEGIN:VCARD or
                    // BEGIN:VCALENDAR somewhere, in any case.
                    if(!text.Contains(contacts?"BEGIN:VCARD":"BEGIN:VCALENDAR",StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("The server sent an item that is not a valid calendar entry or contact. The items already on this computer are kept.");
                    // The file name is the lowercase hex SHA-256 of the bytes, so unchanged
                    // content reuses its existing file and identical items share one.
                    var sha=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant();
                    var file=Path.Combine(root,sha+(contacts?".vcf":".ics"));
                    if(!File.Exists(file))
                    {
                        // Bytes go to a uniquely named .partial file that is moved into place
                        // without overwrite, so readers do not see a half-written item; the
                        // finally removes the temp if the write or move failed.
                        var temp=file+"."+Guid.NewGuid().ToString("N")+".partial";
                        try{await File.WriteAllBytesAsync(temp,data,ct);File.Move(temp,file,overwrite:false);}
                        finally{if(File.Exists(temp))File.Delete(temp);}
                    }
                    var row=new DavResource(resourceUrl.AbsoluteUri,etag,file,collection.Name);
                    // Journaling each row right after its file exists is what lets an interrupted
                    // sync resume.
                    await File.AppendAllTextAsync(journal,JsonSerializer.Serialize(row)+"\n",ct);
                    next.Add(row);
                    progress?.Report($"{(contacts?"Contacts":"Calendar")}: {next.Count:N0} checked");
                }
            }
        }
        // Writes the server accepted but did not list yet are kept for one more round.
        var awaitingReadback=acceptedPending.Where(r=>!next.Any(n=>n.Url==r.Url)).ToArray();
        // Accepted writes the server did not list are kept unchanged, with their empty ETag, for
        // one more round.
        next.AddRange(awaitingReadback);
        var manifest=Path.Combine(root,"active.json");var tempManifest=manifest+"."+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            await File.WriteAllTextAsync(tempManifest,JsonSerializer.Serialize(next),ct);
            // A cancellation detected here, after the write but before the move, leaves the old
            // manifest in place; the finally removes the leftover temp.
            ct.ThrowIfCancellationRequested();
            File.Move(tempManifest,manifest,overwrite:true);
        }
        finally{if(File.Exists(tempManifest))File.Delete(tempManifest);}
        // The pending list shrinks to the writes still unseen, or is deleted once all were read
        // back. For example, with two pending saves of which the server lists one, only the other
        // URL remains.
        if(awaitingReadback.Length!=0){await File.WriteAllTextAsync(pendingWrites+".tmp",JsonSerializer.Serialize(awaitingReadback.Select(r=>r.Url)),ct);File.Move(pendingWrites+".tmp",pendingWrites,true);}
        else if(File.Exists(pendingWrites))File.Delete(pendingWrites);
        return next.Count;
    }

    /// <summary>
    /// Sends one CardDAV addressbook-multiget and returns vCard bytes and ETags keyed by absolute
    /// URL; hrefs are sent as path and query, matching the same-origin URLs the caller resolved.
    /// </summary>
    static async Task<Dictionary<Uri,(byte[] Data,string ETag)>> ReadCards(HttpClient client,Uri collection,Uri[] resources,CancellationToken ct)
    {
        var body=new XElement(A+"addressbook-multiget",new XAttribute(XNamespace.Xmlns+"d",D),new XAttribute(XNamespace.Xmlns+"a",A),
            new XElement(D+"prop",new XElement(D+"getetag"),new XElement(A+"address-data")),
            resources.Select(r=>new XElement(D+"href",r.PathAndQuery)));
        using var request=new HttpRequestMessage(new HttpMethod("REPORT"),collection){Content=new StringContent(body.ToString(),Encoding.UTF8,"application/xml")};
        using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);
        // Anything but 207 Multi-Status fails; ReadRetryAsync retries a 5xx but not a 4xx.
        if(response.StatusCode!=HttpStatusCode.MultiStatus)throw new HttpRequestException($"CardDAV REPORT {collection.AbsolutePath}: HTTP {(int)response.StatusCode}",null,response.StatusCode);
        var bytes=await ReadBounded(response.Content,16_777_216,ct);using var rawXml=new MemoryStream(bytes);
        // DTDs are prohibited and no resolver is set, so the reply cannot pull in external
        // entities.
        using var reader=XmlReader.Create(rawXml,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null});
        var xml=XDocument.Load(reader);
        var result=new Dictionary<Uri,(byte[],string)>();
        var wanted=resources.ToHashSet();
        foreach(var entry in xml.Root?.Elements(D+"response")??[])
        {
            var href=entry.Element(D+"href");
            // Every returned href must be one that was requested, after resolving it against the
            // collection URL.
            if(href==null||!wanted.Contains(SameOrigin(collection,href.Value)))throw new InvalidDataException("CardDAV multiget returned an unexpected resource.");
            var prop=entry.Elements(D+"propstat").Where(p=>p.Element(D+"status")?.Value.Contains(" 200 ")==true)
                .Select(p=>p.Element(D+"prop")).FirstOrDefault(p=>p?.Element(A+"address-data")!=null);
            var data=prop?.Element(A+"address-data");
            if(data==null)throw new InvalidDataException("A contact could not be downloaded. The contacts already on this computer are kept; try Sync again.");
            // The vCard text comes from the parsed XML and is re-encoded as UTF-8, so the later
            // hash covers that text; an href returned twice makes Dictionary.Add throw
            // ArgumentException.
            result.Add(SameOrigin(collection,href.Value),(Encoding.UTF8.GetBytes(data.Value),prop!.Element(D+"getetag")?.Value??""));
        }
        // All requested items must come back; one missing item fails the whole batch rather than
        // storing part of it.
        if(result.Count!=wanted.Count)throw new InvalidDataException("The server left out some contacts. The contacts already on this computer are kept; try Sync again.");
        return result;
    }

    /// <summary>Only obviously transient transport failures are worth repeating; protocol
    /// violations and HTTP authorization/format errors must fail immediately.</summary>
    internal static async Task<T> ReadRetryAsync<T>(Func<Task<T>> read,IProgress<string>? progress,CancellationToken ct)
    {
        // With N delays in EwsSession.RetryDelays, read runs at most N+1 times: attempts 0 to N-1
        // retry after RetryDelays[attempt], and a failure on attempt N propagates. A caller
        // cancellation ends retrying.
        for(var attempt=0;;attempt++)
        {
            try{return await read();}
            catch(Exception ex)when(attempt<EwsSession.RetryDelays.Length&&!ct.IsCancellationRequested&&TransientRead(ex))
            {
                progress?.Report($"Network problem; retrying ({attempt+1} of {EwsSession.RetryDelays.Length})…");
                await Task.Delay(EwsSession.RetryDelays[attempt],ct);
            }
        }
    }
    /// <summary>
    /// Transport errors without a status, 5xx replies, timeouts and other I/O errors are retried;
    /// 4xx replies, oversized or malformed responses and anything else are not.
    /// </summary>
    static bool TransientRead(Exception ex) => ex switch
    {
        HttpRequestException { StatusCode: null or >=HttpStatusCode.InternalServerError } => true,
        TaskCanceledException => true,
        InvalidDataException or XmlException => false,
        IOException => true,
        _ => false
    };

    /// <summary>
    /// Lists url and its direct children, asking for resource type, display name, ETag, both home
    /// sets and the calendar component set.
    /// </summary>
    static async Task<List<DavEntry>> Propfind(HttpClient client,Uri url,bool contacts,CancellationToken ct)
    {
        using var request=new HttpRequestMessage(new HttpMethod("PROPFIND"),url);request.Headers.Add("Depth","1");
        request.Content=new StringContent("""<d:propfind xmlns:d="DAV:" xmlns:c="urn:ietf:params:xml:ns:caldav" xmlns:a="urn:ietf:params:xml:ns:carddav"><d:prop><d:resourcetype/><d:displayname/><d:getetag/><c:calendar-home-set/><c:supported-calendar-component-set/><a:addressbook-home-set/></d:prop></d:propfind>""",Encoding.UTF8,"application/xml");
        using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);
        // Non-2xx replies carry their status on the exception so TransientRead can tell 5xx from
        // 4xx; a 2xx other than 207 is a protocol error and is not retried.
        if(!response.IsSuccessStatusCode)throw new HttpRequestException($"DAV PROPFIND {url.AbsolutePath}: HTTP {(int)response.StatusCode}",null,response.StatusCode);
        if(response.StatusCode!=HttpStatusCode.MultiStatus)throw new InvalidDataException("DAV server did not return a Multi-Status response.");
        var bytes=await ReadBounded(response.Content,16_777_216,ct);await using var rawXml=new MemoryStream(bytes);
        using var reader=XmlReader.Create(rawXml,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null});
        var doc=XDocument.Load(reader);var rows=new List<DavEntry>();
        foreach(var entry in doc.Root?.Elements(D+"response")??[])
        {
            var href=entry.Element(D+"href")?.Value??throw new InvalidDataException("DAV response omitted a resource URL.");
            // Only propstat blocks whose status line contains " 200 " are used, so properties the
            // server reports as 404 are ignored.
            var props=entry.Elements(D+"propstat").Where(p=>p.Element(D+"status")?.Value.Contains(" 200 ")==true)
                .Select(p=>p.Element(D+"prop")).Where(p=>p!=null).ToList();
            // One item with no successful properties fails the whole listing, so a partial listing
            // cannot silently drop items.
            if(props.Count==0)throw new InvalidDataException("The server could not list one of the items. The items already on this computer are kept; try Sync again.");
            XElement? prop(XName name) => props.Select(p=>p!.Element(name)).FirstOrDefault(p=>p!=null);
            // Missing values get defaults: empty ETag, the name "Collection", an empty
            // resourcetype (so the row counts as an item), no home and no components.
            rows.Add(new(href,prop(D+"getetag")?.Value??"",prop(D+"displayname")?.Value??"Collection",
                prop(D+"resourcetype")??new XElement(D+"resourcetype"),
                prop(contacts?A+"addressbook-home-set":C+"calendar-home-set")?.Element(D+"href")?.Value,
                prop(C+"supported-calendar-component-set")?.Elements(C+"comp").Select(c=>(string?)c.Attribute("name")??"").ToArray()??[]));
        }
        return rows;
    }

    /// <summary>
    /// Rejects a declared Content-Length above limit before reading, then reads in 64 KiB chunks
    /// and stops once the total would pass limit, which also covers replies with no length. The
    /// InvalidDataException it throws is not retried.
    /// </summary>
    static async Task<byte[]> ReadBounded(HttpContent content,int limit,CancellationToken ct)
    {
        if(content.Headers.ContentLength>limit)throw new InvalidDataException("DAV response exceeds safety limit.");
        using var memory=new MemoryStream();await using var stream=await content.ReadAsStreamAsync(ct);
        var buffer=new byte[65536];int n;
        while((n=await stream.ReadAsync(buffer,ct))>0)
        {
            if(memory.Length+n>limit)throw new InvalidDataException("DAV response exceeds safety limit.");
            memory.Write(buffer,0,n);
        }
        return memory.ToArray();
    }

    /// <summary>
    /// Builds the display rows for one module: stored server items, plus the Exchange snapshot for
    /// calendars when one exists, plus local-only entries, sorted by Title for contacts and by When
    /// for calendars.
    /// </summary>
    public IReadOnlyList<GroupwareRow> Read(MessageStorage storage,bool contacts=false)
    {
        // A migrated native-Exchange item keeps its Outlook/Exchange ItemId as the UID.
        // Prefer that authoritative native copy rather than showing a duplicate CalDAV one.
        var nativeUids=contacts?new HashSet<string>():EwsCalendarService.Load(storage).MigratedUids;
        var nativeFiles=new HashSet<string>();
        // A stored calendar file is marked native when any UID in it is among the migrated
        // Exchange UIDs.
        if(!contacts)foreach(var r in Load(Root(storage,false)).Where(r=>File.Exists(r.File)))
        {
            if(EwsCalendarService.Uids(r.File).Any(nativeUids.Contains))nativeFiles.Add(r.File);
        }
        // Only Event rows are dropped from native files; other kinds from the same file stay
        // visible.
        var rows=Load(Root(storage,contacts)).Where(r=>File.Exists(r.File))
            .SelectMany(r=>GroupwareParser.Parse(File.ReadAllText(r.File),r.File)).Where(r=>contacts||!nativeFiles.Contains(r.File)||r.Kind!="Event")
            .Concat(contacts||!EwsCalendarService.HasSnapshot(storage)?[]:EwsCalendarService.Read(storage)).Concat(contacts?LocalContacts.Read(storage):LocalCalendar.Read(storage)).OrderBy(r=>contacts?r.Title:r.When);
        return rows.ToList();
    }
}
