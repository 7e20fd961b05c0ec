/*
 * Looks up company-directory addresses over EWS and mirrors the mailbox's mail folder tree into
 * the local index. EwsDirectory creates its session on first search, runs one ResolveNames call at
 * a time behind a semaphore, caches parsed results per query, and stops searching for good once
 * the server answers 403. EwsFolders reads the hierarchy with one GetFolder call, builds
 * slash-separated paths by walking parent ids, and drops non-mail and internal folders.
 * UpdateIndex then writes those folders' kinds and counts, and retires index folders the server no
 * longer reports.
 */
using MailKit;
using System.IO;
using System.Xml.Linq;

namespace DesktopMail.Core;

public sealed record EwsCalendarItem(string Id, string Key, string File, string Folder, string FolderName, bool Organizer, bool Meeting, bool Recurring, int? Reminder);
/// <summary>
/// MigratedUids defaults to null, so callers may leave it out.
/// </summary>
public sealed record EwsCalendarState(Dictionary<string, string> Tokens, List<EwsCalendarItem> Items, HashSet<string>? MigratedUids = null);

public sealed class EwsDirectory : IDisposable
{
    /// <summary>Shortest query the directory search is meant for.</summary>
    public const int MinimumQuery = 3;
    static readonly XNamespace M = EwsSession.M, T = EwsSession.T;
    readonly AccountSettings account; readonly Func<AccountSettings, EwsSession> factory;
    EwsSession? session; bool unavailable;                     // a 403 means closed for this account, not retryable
    /// <summary>
    /// Queries differing only in case share one cache entry; the semaphore admits one caller, which
    /// is what makes the cache check and the call atomic per query.
    /// </summary>
    readonly Dictionary<string, AddressBookEntry[]> cache = new(StringComparer.OrdinalIgnoreCase); readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Without a factory a plain EwsSession with both optional arguments null is built; a factory
    /// lets a caller supply its own session.
    /// </summary>
    public EwsDirectory(AccountSettings account, Func<AccountSettings, EwsSession>? factory = null)
    { this.account = account; this.factory = factory ?? (a => new EwsSession(a, null, null)); }
    public bool Unavailable => unavailable;
    /// <summary>
    /// EWS ResolveNames request body for one typed query, asking for full contact data from the directory.
    /// </summary>
    public static XElement Request(string query) => new(M + "ResolveNames",
        new XAttribute("ReturnFullContactData", "true"), new XAttribute("SearchScope", "ActiveDirectory"),
        new XElement(M + "UnresolvedEntry", query));

    /// <summary>EWS ResolveNames response body → entries. Only SMTP mailboxes with an address are kept. Display name comes from the resolution's Contact first, the Mailbox name second; where it equals the address it is blanked.</summary>
    public static AddressBookEntry[] Parse(XElement response) =>
        response.Descendants(T + "Resolution").Select(r => (resolution: r, mailbox: r.Element(T + "Mailbox"))).Where(r => r.mailbox is not null)
            .Where(r => ((string?)r.mailbox!.Element(T + "RoutingType") ?? "SMTP").Equals("SMTP", StringComparison.OrdinalIgnoreCase)
                && ((string?)r.mailbox.Element(T + "EmailAddress") ?? "").Trim().Contains('@'))
            .Select(r =>
            {
                // The Where filters above ensure the mailbox exists, is SMTP or untyped, and has
                // an address containing '@'; after projection, entries with the same address
                // (ignoring case) collapse to the first.
                var mb = r.mailbox!;
                var addr = ((string?)mb.Element(T + "EmailAddress") ?? "").Trim();
                var name = new[] { (string?)r.resolution.Element(T + "Contact")?.Element(T + "DisplayName"), (string?)mb.Element(T + "Name") }
                    .Select(n => (n ?? "").Trim()).FirstOrDefault(n => n.Length > 0) ?? "";
                if (name.Equals(addr, StringComparison.OrdinalIgnoreCase)) name = "";
                var type = (string?)mb.Element(T + "MailboxType") ?? "";
                return new AddressBookEntry(name, addr, type is "PublicDL" or "PrivateDL" ? "Company group" : "Company directory");
            })
            .DistinctBy(e => e.Address, StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Only a 403 is remembered. Any other EwsException returns an empty array without caching, so
    /// the same query is tried again next time.
    /// </summary>
    public async Task<AddressBookEntry[]> SearchAsync(string query, CancellationToken ct)
    {
        // This check runs before the gate, so after a 403 each search returns at once without a
        // network call.
        if (unavailable) return [];
        session ??= factory(account);
        await gate.WaitAsync(ct).ConfigureAwait(false);        // one directory call at a time
        try
        {
            // Checked inside the gate, so a second caller with the same query waits for the first
            // and reuses its result.
            if (cache.TryGetValue(query, out var cached)) return cached;
            var response = await session.CallAsync(Request(query), ct).ConfigureAwait(false);
            var entries = Parse(response);
            cache[query] = entries;
            return entries;
        }
        catch (EwsException ex) when (ex.Status == System.Net.HttpStatusCode.Forbidden)
        { unavailable = true; cache[query] = []; System.Diagnostics.Debug.WriteLine($"Directory: 403 delineated for {account.EmailAddress} (GAL unavailable, user has no write permissions on store)"); return []; }
        catch (EwsException ex) { System.Diagnostics.Debug.WriteLine($"Directory: gave up {account.EmailAddress}: " + (ex.Message.Length > 320 ? ex.Message[..320] : ex.Message)); return []; }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Disposes the session only if a search ever created it.
    /// </summary>
    public void Dispose() { session?.Dispose(); gate.Dispose(); }
}

public static class EwsFolders
{
    /// <summary>
    /// Requests ids plus display name, total and unread counts, addressed at the message-folder
    /// root.
    /// </summary>
    public static async Task<EwsFolder[]> DiscoverAsync(EwsSession session, CancellationToken ct)
    {
        var response = await session.CallAsync(new XElement(EwsSession.M + "GetFolder",
            new XElement(EwsSession.M + "FolderShape", new XElement(EwsSession.T + "BaseShape", "IdOnly"),
                new XElement(EwsSession.T + "AdditionalProperties", new[] { "folder:DisplayName", "folder:TotalCount", "folder:UnreadCount" }.Select(p => new XElement(EwsSession.T + "FieldURI", new XAttribute("FieldURI", p))))),
            new XElement(EwsSession.M + "FolderIds", new XElement(EwsSession.T + "DistinguishedFolderId", new XAttribute("Id", "msgfolderroot")))), ct).ConfigureAwait(false);
        // Keyed by folder id; a Folder without a FolderId or a repeated id throws here and aborts
        // discovery.
        var folders = response.Descendants(EwsSession.T + "Folder").ToDictionary(e => e.Element(EwsSession.T + "FolderId")!.Attribute("Id")!.Value);
        // Maps each distinguished name to its folder id, only for DistinguishedFolderId elements
        // that have children; a missing FolderId yields "".
        var special = response.Descendants(EwsSession.T + "DistinguishedFolderId").Where(e => e.HasElements).ToDictionary(e => e.Attribute("Id")!.Value, e => (string?)e.Element(EwsSession.T + "FolderId")?.Attribute("Id") ?? "");
        // Keeps only plain Folder elements whose class is missing or IPF.Note, so calendar,
        // contact and task folders drop out; the root itself is no mail folder. The kind is the
        // distinguished name whose id matches, or "" when none does.
        return folders.Where(p => p.Value.Name == EwsSession.T + "Folder" && (string?)p.Value.Element(EwsSession.T + "FolderClass") is null or "IPF.Note" && p.Key != special.GetValueOrDefault("msgfolderroot"))
            .Select(p => new EwsFolder(p.Key, Path(p.Key, new HashSet<string>()), special.FirstOrDefault(s => s.Value == p.Key).Key ?? "",
                (int?)p.Value.Element(EwsSession.T + "TotalCount") ?? 0, (int?)p.Value.Element(EwsSession.T + "UnreadCount") ?? 0))
            .Where(f => !FolderSyncPolicy.IsRssFolder(f.Name, '/') && !FolderSyncPolicy.IsInternalMailFolder(f.Name, '/')).ToArray();
        // Recurses up through parents until the message root. Example: "Reports" under "Projects"
        // under the root becomes "Projects/Reports", and the inbox is always "INBOX" whatever its
        // display name. A cycle, a missing parent, a name holding '/' or starting "[Local]", or a
        // root entry missing from special throws and fails the whole call.
        string Path(string id, HashSet<string> visited) { if (!visited.Add(id)) throw new InvalidDataException("Cyclic EWS folder hierarchy."); var element = folders[id]; var typed = (string?)element.Element(EwsSession.T + "DisplayName") ?? throw new InvalidDataException("Unnamed EWS folder."); if (typed.Contains('/') || typed.StartsWith("[Local]", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unsupported or reserved EWS folder name."); var normalized = special.GetValueOrDefault("inbox") == id ? "INBOX" : typed; var parent = (string?)element.Element(EwsSession.T + "ParentFolderId")?.Attribute("Id") ?? ""; return parent == special["msgfolderroot"] ? normalized : (folders.ContainsKey(parent) ? Path(parent, visited) + "/" + normalized : throw new InvalidDataException("Missing EWS parent folder.")); }
    }
    /// <summary>Stores folder kinds and counts in the index, adds missing folders and retires those no longer on the server, leaving local folders alone.</summary>
    public static void UpdateIndex(MailIndex index, EwsFolder[] folders)
    {
        // Kinds are stored first, before any folder is added or retired.
        index.StoreEwsFolderTypes(folders);
        foreach (var folder in folders) { index.EnsureFolderIfMissing(folder.Name, "1"); index.StoreFolderCount(folder.Name, folder.Total, folder.Unread); }
        var present = folders.Select(f => f.Name).ToHashSet(StringComparer.Ordinal);
        // Names starting "[Local]" are never retired; Path rejects such names from the server, so
        // server folders cannot take over the local namespace.
        index.RetireFolders(index.ListFolderNames().Where(name => !name.StartsWith("[Local]", StringComparison.Ordinal) && !present.Contains(name)));
    }
}
