/*
 * Mirrors a Microsoft 365 mailbox's calendars and To Do tasks, or its contacts, into a folder
 * under the message store, depending on the contacts flag given to SyncAsync. SyncAsync walks
 * Microsoft Graph collections through Pages, and for each item Add stores the raw JSON and a
 * generated iCalendar or vCard text as files named by their SHA-256 hash, then records a
 * DavResource pointing at the generated file. The new list, plus surviving non-Graph entries from
 * the previous manifest, replaces active.json in a single move, so a sync that throws first leaves
 * the earlier manifest untouched. A static per-folder semaphore keeps syncs of the same folder in
 * this process from overlapping.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DesktopMail.Core;

/// <summary>Mirrors Microsoft 365 events, tasks, and contacts into the local calendar and contacts store as immutable files listed in a manifest.</summary>
public sealed class GraphOrganizerService
{
    /// <summary>
    /// Calendar views cover 180 days before the sync time through 730 days after it.
    /// </summary>
    public static readonly TimeSpan PastWindow = TimeSpan.FromDays(180);
    public static readonly TimeSpan FutureWindow = TimeSpan.FromDays(730);
    /// <summary>
    /// Caps the combined number of items one sync may list; Add throws once the count reaches this
    /// value.
    /// </summary>
    public const int ResourceLimit = 10000;
    private const int PageLimit = 1000;
    public const string EventPrefix = "graph:event:";
    public const string TaskPrefix = "graph:todo:";
    public const string ContactPrefix = "graph:contact:";
    /// <summary>
    /// One single-slot semaphore per Calendar or Contacts folder path, shared by all instances
    /// because it is static, so two syncs of the same folder run one after the other.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new();

    /// <summary>
    /// The session fetches its bearer token through this callback, asking Microsoft365Auth for the
    /// organizer scopes each time it needs one.
    /// </summary>
    public static GraphSession Session(AccountSettings account) => new(account, null, async ct => (await Microsoft365Auth.AcquireAsync(account, false, ct, Microsoft365Auth.OrganizerScopes).ConfigureAwait(false)).AccessToken);
    /// <summary>
    /// All three item prefixes begin with "graph:", so this test separates mirrored entries from
    /// manifest entries made by other sources.
    /// </summary>
    public static bool IsGraphResource(string url) => url.StartsWith("graph:", StringComparison.Ordinal);

    public async Task<GraphOrganizerResult> SyncAsync(AccountSettings account, MessageStorage storage, bool contacts, IProgress<string>? progress, CancellationToken ct, GraphSession? session = null, DateTimeOffset? now = null)
    {
        // Only Microsoft 365 accounts may be synced here.
        if (!account.IsMicrosoft365) throw new InvalidOperationException("Microsoft 365 organizer sync applies to Microsoft 365 accounts only.");
        var root = Path.Combine(storage.Root, contacts ? "Contacts" : "Calendar");
        SemaphoreSlim gate = Gates.GetOrAdd(root, _ => new(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        // A caller-supplied session stays owned by the caller; only a session created here is
        // disposed in the finally block.
        bool own = session is null;
        session ??= Session(account);
        try
        {
            Directory.CreateDirectory(root);
            // The previous manifest is read before anything is fetched, so its task and non-Graph
            // entries can be carried over.
            List<DavResource> previous = LoadManifest(root), next = [];
            List<string> warnings = [];
            DateTimeOffset stamp = now ?? DateTimeOffset.UtcNow;
            if (contacts)
            {
                // The default contacts collection is read first, then each contact folder;
                // AddContactsAsync skips ids already listed, so a contact seen twice is kept under
                // the first folder name.
                await AddContactsAsync(session, root, "me/contacts?$top=200", "Contacts", next, progress, ct).ConfigureAwait(false);
                await foreach (JsonElement folder in Pages(session, "me/contactFolders?$top=100", ct).ConfigureAwait(false))
                {
                    string id = Text(folder, "id"); if (id.Length == 0) continue;
                    await AddContactsAsync(session, root, "me/contactFolders/" + GraphSession.Id(id) + "/contacts?$top=200", Text(folder, "displayName", "Contacts"), next, progress, ct).ConfigureAwait(false);
                }
            }
            else
            {
                // Both bounds are built from the same stamp, so a test can pin the window by
                // passing now; they are formatted as UTC with a trailing Z.
                string from = (stamp - PastWindow).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), to = (stamp + FutureWindow).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
                await foreach (JsonElement calendar in Pages(session, "me/calendars?$top=50&$select=id,name", ct).ConfigureAwait(false))
                {
                    string id = Text(calendar, "id"); if (id.Length == 0) continue;
                    string name = Text(calendar, "name", "Calendar"); progress?.Report("Microsoft 365 calendar: " + name);
                    string path = "me/calendars/" + GraphSession.Id(id) + "/calendarView?startDateTime=" + Uri.EscapeDataString(from) + "&endDateTime=" + Uri.EscapeDataString(to) + "&$top=200";
                    await foreach (JsonElement e in Pages(session, path, ct).ConfigureAwait(false))
                    {
                        string graphId = Text(e, "id"); if (graphId.Length == 0) continue;
                        // The builder is a lambda because it needs the hash name of the stored
                        // source JSON, which Add only knows after writing that file.
                        Add(next, root, EventPrefix + graphId, Text(e, "changeKey"), name, source => EventIcs(e, stamp, source), e, ".ics");
                        progress?.Report($"Microsoft 365 calendar: {next.Count:N0} items");
                    }
                }
                // Tasks collect in their own list so that a 403 or 404 part-way through discards
                // them all and leaves the events in next untouched.
                var tasks = new List<DavResource>();
                try
                {
                    await foreach (JsonElement list in Pages(session, "me/todo/lists?$top=50", ct).ConfigureAwait(false))
                    {
                        string id = Text(list, "id"); if (id.Length == 0) continue;
                        string name = Text(list, "displayName", "Tasks"); progress?.Report("Microsoft 365 tasks: " + name);
                        await foreach (JsonElement item in Pages(session, "me/todo/lists/" + GraphSession.Id(id) + "/tasks?$top=100", ct).ConfigureAwait(false))
                        {
                            // Passing next.Count makes the limit apply to events plus tasks
                            // together; with 9,995 events, the sixth task throws.
                            string taskId = Text(item, "id"); if (taskId.Length != 0) Add(tasks, root, TaskPrefix + taskId, Text(item, "@odata.etag"), name, source => TaskIcs(item, name, stamp, source), item, ".ics", next.Count);
                        }
                    }
                    next.AddRange(tasks);
                }
                catch (GraphException ex) when (ex.Status is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
                {
                    // When To Do is unavailable, earlier task entries are reused if their files
                    // still exist, so tasks do not vanish from the manifest.
                    next.AddRange(previous.Where(r => r.Url.StartsWith(TaskPrefix, StringComparison.Ordinal) && File.Exists(r.File)));
                    warnings.Add("Microsoft To Do tasks are not available for this mailbox (HTTP " + (int)ex.Status + "). Previously saved tasks are kept.");
                }
            }
            // Graph entries from the old manifest are dropped unless listed again, so deleted
            // server items disappear; other entries are kept when their file exists and their URL
            // is not already present.
            next.AddRange(previous.Where(r => !IsGraphResource(r.Url) && File.Exists(r.File) && !next.Any(n => n.Url == r.Url)));
            // The pending name carries a random suffix so that concurrent writers never share a
            // temporary file.
            string manifest = Path.Combine(root, "active.json"), pending = manifest + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // Cancellation is checked after the write but before the move, so a cancelled sync
            // never replaces the manifest.
            try { await File.WriteAllTextAsync(pending, JsonSerializer.Serialize(next), ct).ConfigureAwait(false); ct.ThrowIfCancellationRequested(); File.Move(pending, manifest, true); }
            finally { if (File.Exists(pending)) File.Delete(pending); }
            // Only mirrored Graph items are counted; carried-over non-Graph entries are not.
            return new(next.Count(r => IsGraphResource(r.Url)), warnings);
        }
        finally { if (own) session.Dispose(); gate.Release(); }
    }

    /// <summary>
    /// The path is followed through every nextLink page; folder is stored as each resource's
    /// collection name.
    /// </summary>
    private async Task AddContactsAsync(GraphSession session, string root, string path, string folder, List<DavResource> next, IProgress<string>? progress, CancellationToken ct)
    {
        await foreach (JsonElement c in Pages(session, path, ct).ConfigureAwait(false))
        {
            string id = Text(c, "id");
            // The linear scan over next is what removes duplicates between the default collection
            // and the contact folders.
            if (id.Length == 0 || next.Any(r => r.Url == ContactPrefix + id)) continue;
            Add(next, root, ContactPrefix + id, Text(c, "changeKey"), folder, source => ContactVcf(c, source), c, ".vcf");
            progress?.Report($"Microsoft 365 contacts: {next.Count:N0}");
        }
    }

    /// <summary>
    /// The limit check comes before any file is written, so an overflowing sync throws without
    /// creating files for the item that is one too many.
    /// </summary>
    private static void Add(List<DavResource> next, string root, string url, string etag, string collection, Func<string, string> build, JsonElement source, string extension, int alreadyCounted = 0)
    {
        if (next.Count + alreadyCounted >= ResourceLimit) throw new InvalidDataException("More than 10,000 Microsoft 365 items; only the first 10,000 can be synced. The items already on this computer are kept.");
        // The raw JSON is stored under graph-source and its hash name is embedded in the generated
        // text, so any change in the source also changes the generated file's hash and name.
        string sourceName = WriteImmutable(Path.Combine(root, "graph-source"), Encoding.UTF8.GetBytes(source.GetRawText()), ".json");
        string vcf = build(sourceName);
        string name = WriteImmutable(root, Encoding.UTF8.GetBytes(vcf), extension);
        next.Add(new(url, etag, Path.Combine(root, name + extension), collection));
    }

    private static string WriteImmutable(string directory, byte[] bytes, string extension)
    {
        Directory.CreateDirectory(directory);
        // The file name is the lowercase hex SHA-256 of the bytes, so identical content always
        // maps to the same file and an existing file needs no rewrite.
        string name = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), path = Path.Combine(directory, name + extension);
        if (!File.Exists(path))
        {
            string pending = path + "." + Guid.NewGuid().ToString("N") + ".partial";
            // The move refuses to overwrite; if another writer created the same file first, the
            // IOException is swallowed because that file holds identical bytes.
            try { File.WriteAllBytes(pending, bytes); File.Move(pending, path, false); } // no-clobber: racing syncs are fine
            catch (IOException) when (File.Exists(path)) { }
            finally { if (File.Exists(pending)) File.Delete(pending); }
        }
        // Callers get the bare hash and add the extension themselves.
        return name;
    }

    private static List<DavResource> LoadManifest(string root)
    {
        string file = Path.Combine(root, "active.json");
        // A missing or malformed manifest counts as empty, so the next sync starts from nothing
        // rather than failing; a JSON null also yields an empty list.
        try { return File.Exists(file) ? JsonSerializer.Deserialize<List<DavResource>>(File.ReadAllText(file)) ?? [] : []; } catch (JsonException) { return []; }
    }

    internal static async IAsyncEnumerable<JsonElement> Pages(GraphSession session, string path, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // Starts from the relative path and then follows whatever @odata.nextLink each reply
        // returns, stopping when a reply has none.
        string? next = path;
        for (int page = 0; next is not null; page++)
        {
            // Stops after 1,000 pages so a server that keeps returning nextLinks cannot loop
            // forever.
            if (page >= PageLimit) throw new InvalidDataException("Microsoft 365 returned too many pages. The items already on this computer are kept.");
            JsonElement root = await session.JsonAsync(HttpMethod.Get, next, ct).ConfigureAwait(false);
            // Every page must be an object with a value array; anything else aborts the whole sync
            // before the manifest is written.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("value", out var values) || values.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("Unexpected reply from Microsoft 365. The items already on this computer are kept.");
            foreach (JsonElement item in values.EnumerateArray()) yield return item;
            next = root.TryGetProperty("@odata.nextLink", out var link) && link.ValueKind == JsonValueKind.String ? link.GetString() : null;
            // The next link is passed to GraphSession.Endpoint before it is requested; the return
            // value is not used here.
            if (next is not null) GraphSession.Endpoint(next);
        }
    }

    internal static string EventIcs(JsonElement e, DateTimeOffset stamp, string sourceHash = "")
    {
        // The UID prefers iCalUId and falls back to the Graph id.
        var b = Begin("VEVENT", Text(e, "iCalUId", Text(e, "id")), stamp);
        // Only a JSON true counts; a missing or non-boolean isAllDay means a timed event.
        bool allDay = e.TryGetProperty("isAllDay", out var a) && a.ValueKind == JsonValueKind.True;
        // All-day dates are taken from the wall-clock date as written, without conversion to UTC.
        if ((allDay ? WallDate(e, "start") : Time(e, "start")) is { } start) b.Add(allDay ? "DTSTART;VALUE=DATE:" + start.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : "DTSTART:" + Utc(start));
        // Timed starts and ends go through Time, which converts from the event's timeZone to UTC;
        // all-day values keep the date exactly as written.
        if ((allDay ? WallDate(e, "end") : Time(e, "end")) is { } end) b.Add(allDay ? "DTEND;VALUE=DATE:" + end.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : "DTEND:" + Utc(end));
        Prop(b, "SUMMARY", Text(e, "subject"));
        if (e.TryGetProperty("location", out var loc) && loc.ValueKind == JsonValueKind.Object) Prop(b, "LOCATION", Text(loc, "displayName"));
        Prop(b, "DESCRIPTION", Text(e, "bodyPreview"));
        string? join = GraphCalendarWriter.TeamsJoinUrl(e);
        if (join is not null) Prop(b, "X-MICROSOFT-SKYPETEAMSMEETINGURL", join);
        // Organizer and attendees are written only when Address accepts the mail address; the
        // display name, if any, becomes a quoted CN parameter.
        if (e.TryGetProperty("organizer", out var org) && Address(org) is var (orgName, orgMail)) b.Add("ORGANIZER" + Cn(orgName) + ":mailto:" + orgMail);
        if (e.TryGetProperty("attendees", out var atts) && atts.ValueKind == JsonValueKind.Array)
            foreach (JsonElement att in atts.EnumerateArray())
                if (Address(att) is var (attName, attMail))
                {
                    string status = att.TryGetProperty("status", out var s) ? Text(s, "response") : "";
                    // Any response other than the four listed, including a missing status, becomes
                    // NEEDS-ACTION.
                    string partstat = status switch { "accepted" or "organizer" => "ACCEPTED", "declined" => "DECLINED", "tentativelyAccepted" => "TENTATIVE", _ => "NEEDS-ACTION" };
                    b.Add("ATTENDEE" + Cn(attName) + ";PARTSTAT=" + partstat + ":mailto:" + attMail);
                }
        if (e.TryGetProperty("isCancelled", out var c) && c.ValueKind == JsonValueKind.True) b.Add("STATUS:CANCELLED");
        // Only showAs "free" marks the event as not blocking time.
        if (Text(e, "showAs") == "free") b.Add("TRANSP:TRANSPARENT");
        // Both private and confidential map to the single CLASS:PRIVATE value.
        string sens = Text(e, "sensitivity"); if (sens is "private" or "confidential") b.Add("CLASS:PRIVATE");
        Categories(b, e);
        b.Add("X-TRIOSYNC-SOURCE:microsoft-graph");
        Prop(b, "X-TRIOSYNC-GRAPH-SOURCE", sourceHash);
        return End(b, "VEVENT");
    }

    internal static string TaskIcs(JsonElement t, string list, DateTimeOffset stamp, string sourceHash = "")
    {
        // Tasks use the Graph id as UID and are wrapped in the same VCALENDAR envelope as events.
        var b = Begin("VTODO", Text(t, "id"), stamp);
        Prop(b, "SUMMARY", Text(t, "title"));
        // The due value goes through Time, so it is converted to UTC before only its date part is
        // kept.
        if (Time(t, "dueDateTime") is { } due) b.Add("DUE;VALUE=DATE:" + due.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        string status = Text(t, "status");
        // "completed" and "inProgress" map to their iCalendar forms; every other status becomes
        // NEEDS-ACTION.
        b.Add("STATUS:" + (status == "completed" ? "COMPLETED" : status == "inProgress" ? "IN-PROCESS" : "NEEDS-ACTION"));
        // high maps to 1, low to 9, anything else to the middle value 5.
        b.Add("PRIORITY:" + (Text(t, "importance") switch { "high" => "1", "low" => "9", _ => "5" }));
        if (Time(t, "completedDateTime") is { } done) b.Add("COMPLETED:" + Utc(done));
        if (t.TryGetProperty("body", out var body) && body.ValueKind == JsonValueKind.Object)
        {
            string content = Text(body, "content");
            // For HTML bodies each tag becomes a space before entities are decoded, so "a<br>b"
            // reads "a b".
            if (Text(body, "contentType").Equals("html", StringComparison.OrdinalIgnoreCase)) content = WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(content, "<[^>]+>", " "));
            // Runs of spaces and tabs collapse to one space, while line breaks survive and Escape
            // turns them into \n.
            Prop(b, "DESCRIPTION", System.Text.RegularExpressions.Regex.Replace(content, @"[ \t]+", " ").Trim());
        }
        Categories(b, t);
        Prop(b, "X-TRIOSYNC-LIST", list);
        b.Add("X-TRIOSYNC-SOURCE:microsoft-graph");
        Prop(b, "X-TRIOSYNC-GRAPH-SOURCE", sourceHash);
        return End(b, "VTODO");
    }

    internal static string ContactVcf(JsonElement c, string sourceHash = "")
    {
        // vCard 3.0 is built with the same escaping and folding helpers as the calendar output.
        var b = new List<string> { "BEGIN:VCARD", "VERSION:3.0", "UID:" + Escape(Text(c, "id")) };
        string given = Text(c, "givenName"), surname = Text(c, "surname");
        string[] mails = c.TryGetProperty("emailAddresses", out var ems) && ems.ValueKind == JsonValueKind.Array ? ems.EnumerateArray().Select(a => Text(a, "address")).Where(a => a.Length > 0).ToArray() : [];
        // FN must not be empty: it falls back to "given surname", then the first email, then "(no
        // name)".
        string fn = Text(c, "displayName"); if (fn.Length == 0) fn = (given + " " + surname).Trim(); if (fn.Length == 0) fn = mails.FirstOrDefault() ?? "(no name)";
        Prop(b, "FN", fn);
        // The five N components are family, given, additional, prefix and suffix, so title lands
        // in the prefix slot and the suffix stays empty.
        b.Add("N:" + string.Join(";", new[] { surname, given, Text(c, "middleName"), Text(c, "title"), "" }.Select(Escape)));
        foreach (string m in mails) b.Add("EMAIL;TYPE=INTERNET:" + Escape(m));
        string cell = Text(c, "mobilePhone"); if (cell.Length > 0) b.Add("TEL;TYPE=CELL:" + Escape(cell));
        // Business and home numbers come from string arrays; empty entries are skipped.
        foreach ((string key, string type) in new[] { ("businessPhones", "WORK"), ("homePhones", "HOME") })
            if (c.TryGetProperty(key, out var phones) && phones.ValueKind == JsonValueKind.Array)
                foreach (string p in phones.EnumerateArray().Select(p => p.GetString() ?? "").Where(p => p.Length > 0)) b.Add("TEL;TYPE=" + type + ":" + Escape(p));
        string org = Text(c, "companyName"), dept = Text(c, "department");
        // ORG is written if either part is present; the department follows a semicolon only when
        // it is non-empty.
        if (org.Length + dept.Length > 0) b.Add("ORG:" + Escape(org) + (dept.Length > 0 ? ";" + Escape(dept) : ""));
        Prop(b, "TITLE", Text(c, "jobTitle"));
        // An address is written only if street, city or country is present; the two leading empty
        // components are the post-office box and extended address.
        foreach ((string key, string type) in new[] { ("businessAddress", "WORK"), ("homeAddress", "HOME") })
            if (c.TryGetProperty(key, out var adr) && adr.ValueKind == JsonValueKind.Object && (Text(adr, "street") + Text(adr, "city") + Text(adr, "countryOrRegion")).Length > 0)
                b.Add("ADR;TYPE=" + type + ":;;" + string.Join(";", new[] { Text(adr, "street"), Text(adr, "city"), Text(adr, "state"), Text(adr, "postalCode"), Text(adr, "countryOrRegion") }.Select(Escape)));
        // The birthday goes through Time and is written as a plain date.
        if (Time(c, "birthday") is { } bday) b.Add("BDAY:" + bday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        Prop(b, "NOTE", Text(c, "personalNotes"));
        Categories(b, c);
        b.Add("X-TRIOSYNC-SOURCE:microsoft-graph");
        Prop(b, "X-TRIOSYNC-GRAPH-SOURCE", sourceHash);
        b.Add("END:VCARD");
        // Lines end in CRLF and are folded like the calendar output.
        return string.Join("\r\n", b.SelectMany(Fold)) + "\r\n";
    }

    /// <summary>
    /// Every calendar file opens with the same envelope; DTSTAMP is the sync time, not a value from
    /// Graph.
    /// </summary>
    private static List<string> Begin(string component, string uid, DateTimeOffset stamp) => ["BEGIN:VCALENDAR", "VERSION:2.0", "PRODID:-//Qualania//Triosync Microsoft 365 mirror//EN", "BEGIN:" + component, "UID:" + Escape(uid), "DTSTAMP:" + Utc(stamp.UtcDateTime)];
    private static string End(List<string> b, string component) { b.Add("END:" + component); b.Add("END:VCALENDAR"); return string.Join("\r\n", b.SelectMany(Fold)) + "\r\n"; }
    /// <summary>
    /// Empty values are left out entirely instead of written as empty properties.
    /// </summary>
    private static void Prop(List<string> b, string name, string value) { if (value.Length > 0) b.Add(name + ":" + Escape(value)); }
    private static void Categories(List<string> b, JsonElement item)
    {
        if (item.TryGetProperty("categories", out var c) && c.ValueKind == JsonValueKind.Array)
        {
            // Each name is escaped first, so a comma inside a category cannot be read as a
            // separator.
            string[] names = c.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).Select(Escape).ToArray();
            if (names.Length > 0) b.Add("CATEGORIES:" + string.Join(",", names));
        }
    }
    private static (string Name, string Address)? Address(JsonElement holder)
    {
        if (holder.ValueKind != JsonValueKind.Object || !holder.TryGetProperty("emailAddress", out var a) || a.ValueKind != JsonValueKind.Object) return null;
        // Addresses containing a colon, semicolon, comma or line break are rejected because they
        // would break the property line they are written into.
        string address = Text(a, "address"); if (address.Length == 0 || address.IndexOfAny([':', '\r', '\n', ';', ',']) >= 0) return null;
        return (Text(a, "name"), address);
    }
    /// <summary>
    /// Double quotes become apostrophes and line breaks become spaces, since the name sits inside a
    /// quoted parameter value.
    /// </summary>
    private static string Cn(string name) => name.Length == 0 ? "" : ";CN=\"" + name.Replace("\"", "'").Replace("\r", " ").Replace("\n", " ") + "\"";

    /// <summary>
    /// The fallback is returned for a non-object, a missing property, a non-string value or an
    /// empty string.
    /// </summary>
    internal static string Text(JsonElement e, string name, string fallback = "") => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(v.GetString()) ? v.GetString()! : fallback;
    internal static DateTime? Time(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return null;
        // A bare string, or an object without a timeZone, is treated as UTC.
        string raw; string zone = "UTC";
        if (v.ValueKind == JsonValueKind.Object) { raw = Text(v, "dateTime"); zone = Text(v, "timeZone", "UTC"); }
        else if (v.ValueKind == JsonValueKind.String) raw = v.GetString() ?? "";
        else return null;
        if (raw.Length == 0) return null;
        // The parsed value is taken as UTC only when the text ends in Z, contains a plus sign, or
        // the zone is UTC; for example "2020-01-01T09:00:00" with zone "Pacific Standard Time"
        // falls through to the local conversion below.
        if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var offset) && (raw.EndsWith('Z') || raw.Contains('+') || zone == "UTC")) return DateTime.SpecifyKind(offset.UtcDateTime, DateTimeKind.Utc);
        if (!DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime local)) return null;
        // An unknown or invalid zone id keeps the wall-clock value and labels it UTC instead of
        // failing the sync.
        try { return DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), TimeZoneInfo.FindSystemTimeZoneById(zone)), DateTimeKind.Utc); }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException) { return DateTime.SpecifyKind(local, DateTimeKind.Utc); }
    }
    private static DateTime? WallDate(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return null;
        string raw = v.ValueKind == JsonValueKind.Object ? Text(v, "dateTime") : v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        // DateTimeOffset.DateTime gives the clock time as written, so no zone shift can move an
        // all-day date.
        return raw.Length > 0 && DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d.DateTime : null;
    }
    /// <summary>
    /// Unspecified or local kinds are converted by ToUniversalTime, which treats them as
    /// machine-local time.
    /// </summary>
    private static string Utc(DateTime value) => value.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
    /// <summary>
    /// Backslashes are escaped first so the backslashes added afterwards are not doubled, and CRLF
    /// is replaced before lone CR or LF so it yields a single \n.
    /// </summary>
    private static string Escape(string value) => value.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");
    private static IEnumerable<string> Fold(string line)
    {
        // Lines of at most 75 UTF-8 bytes are returned unchanged.
        if (Encoding.UTF8.GetBytes(line).Length <= 75) { yield return line; yield break; }
        int start = 0, limit = 75;
        while (start < line.Length)
        {
            int bytes = 0, end = start;
            while (end < line.Length)
            {
                // A surrogate pair is measured and kept as one unit, so a character is never split
                // across folded lines.
                int n = char.IsHighSurrogate(line[end]) && end + 1 < line.Length ? 2 : 1;
                int count = Encoding.UTF8.GetByteCount(line.AsSpan(end, n));
                if (bytes + count > limit) break;
                bytes += count; end += n;
            }
            yield return (start == 0 ? "" : " ") + line[start..end];
            // Continuation lines start with a space, so they take at most 74 bytes of text; a
            // 200-byte ASCII line becomes chunks of 75, 74 and 51.
            start = end; limit = 74;
        }
    }
}
