namespace DesktopMail.Core;

using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

/// <summary>Notes from an account's own Exchange mailbox over EWS.
/// Creation is <c>MessageDisposition="SaveOnly"</c>, so an <c>IPM.StickyNote</c> is
/// never sent as a message. The item's native <c>ChangeKey</c> is the version,
/// so no version header is needed.</summary>
/// <remarks>The search runs with <c>Traversal="Shallow"</c> and
/// <c>ParentFolderIds="notes"</c>, so only the Notes folder is read. The first line of
/// the note text is the subject; Exchange holds the note's full text.</remarks>
public sealed class EwsNoteSource : IServerTaskSource
{
    /// <summary>Server-file marker.</summary>
    public const string Prefix = "ews-note:";

    private static readonly XNamespace M = EwsSession.M;
    private static readonly XNamespace T = EwsSession.T;

    /// <summary>Accounts whose server rejects structured note creation, keyed by storage
    /// identity. (Presence of the key means only the MIME form is used.)</summary>
    private static readonly ConcurrentDictionary<string, bool> MimeOnly = new();

    private readonly AccountSettings account;
    private readonly MessageStorage storage;
    private readonly Func<AccountSettings, EwsSession>? factory;

    public EwsNoteSource(AccountSettings account, MessageStorage storage,
        Func<AccountSettings, EwsSession>? factory = null)
    {
        this.account = account;
        this.storage = storage;
        this.factory = factory;
    }

    /// <summary>Local mirror of the mailbox's notes.</summary>
    private string CachePath => Path.Combine(storage.Root, "EwsNotes", "notes.json");

    /// <summary>A seam for tests.</summary>
    private EwsSession Session() => factory?.Invoke(account) ?? new EwsSession(account, null, null);

    /// <inheritdoc/>
    public bool CanCreate => true;

    /// <inheritdoc/>
    public bool ReadOnly => false;

    /// <inheritdoc/>
    public string Label => account.EmailAddress;

    /// <summary>A cached note.</summary>
    /// <param name="Id">EWS item id.</param><param name="ChangeKey">Version marker.</param>
    /// <param name="Subject">Subject.</param><param name="Body">Plain-text body.</param>
    /// <param name="Modified">Server modification time.</param>
    public sealed record CachedNote(
        string Id,
        string ChangeKey,
        string Subject,
        string Body,
        DateTimeOffset? Modified);

    /// <summary>Notes from the local cache, without a sync round.</summary>
    public IReadOnlyList<CachedNote> Cached()
    {
        try
        {
            // A missing file gives an empty list, and a JSON literal null deserialises to null,
            // which also becomes empty.
            return File.Exists(CachePath)
                ? JsonSerializer.Deserialize<List<CachedNote>>(File.ReadAllText(CachePath)) ?? []
                : [];
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            // A damaged or locked cache reads as empty, so the next sync fetches every note again
            // instead of failing.
            return [];
        }
    }

    /// <summary>Replace the cache.</summary>
    private void SaveCache(IEnumerable<CachedNote> notes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
        // Writing to a sibling temp file and then moving it over the cache means a reader never
        // sees a half-written notes.json; a crash leaves at worst a stray .tmp file.
        File.WriteAllText(CachePath + ".tmp", JsonSerializer.Serialize(notes));
        File.Move(CachePath + ".tmp", CachePath, overwrite: true);
    }

    /// <summary>First body line is the subject.</summary>
    /// <param name="note">A cached note.</param>
    /// <returns>The organiser item (<see cref="OrganizerItem.ServerFile"/> marks it server-backed).</returns>
    public static OrganizerItem ToItem(CachedNote note)
    {
        var subject = note.Subject.Trim();
        var bodyText = note.Body.Replace("\r\n", "\n").TrimEnd();
        var lines = bodyText.Split('\n').ToList();
        // Exchange keeps the subject as the body's first line too, so a first line equal to the
        // trimmed subject is dropped to avoid showing the title twice.
        if (lines.Count > 0 && lines[0].Trim() == subject) lines.RemoveAt(0);
        // With no subject, the title is taken from the body text instead, and a body with no text
        // either gets a placeholder title.
        if (subject.Length == 0)
        {
            (subject, var rest) = OrganizerItem.SplitNote(bodyText);
            subject = subject.Length > 0 ? subject : "(Untitled note)";
            lines = rest.Replace("\r\n", "\n").Split('\n').ToList();
        }
        // The ID derives from the Exchange item id.
        return new OrganizerItem(
            new Guid(MD5.HashData(Encoding.UTF8.GetBytes(note.Id))),
            "Note", subject, string.Join(Environment.NewLine, lines).Trim(),
            null, null, "Normal", false, 0, 0, false, note.Modified, null, "", 0)
        { ServerFile = Prefix + note.Id };
    }

    /// <inheritdoc/>
    public IReadOnlyList<OrganizerItem> List() => [.. Cached().Select(ToItem)];

    /// <inheritdoc/>
    public async Task SyncAsync(IProgress<string>? progress, CancellationToken ct)
    {
        using var ews = Session();

        // 1. Ids and change keys, paged.
        var ids = new List<(string Id, string Key)>();
        // Paging stops at an offset of 5000, so at most 25 pages of 200 ids are read; notes beyond
        // that are never listed or cached.
        for (var offset = 0; offset < 5000; offset += 200)
        {
            var found = await ews.CallAsync(new XElement(M + "FindItem",
                    new XAttribute("Traversal", "Shallow"),
                    new XElement(M + "ItemShape", new XElement(T + "BaseShape", "IdOnly")),
                    new XElement(M + "IndexedPageItemView",
                        new XAttribute("MaxEntriesReturned", 200),
                        new XAttribute("Offset", offset), new XAttribute("BasePoint", "Beginning")),
                    new XElement(M + "ParentFolderIds", EwsSession.Distinguished("notes"))),
                ct);
            var page = found.Descendants(T + "ItemId").Select(e =>
                ((string)e.Attribute("Id")!, (string?)e.Attribute("ChangeKey") ?? "")).ToArray();
            ids.AddRange(page);
            // A short page means the folder is exhausted; IncludesLastItemInRange covers a last
            // page of exactly 200.
            if (page.Length < 200) break;
            if ((string?)found.Descendants(M + "RootFolder").FirstOrDefault()
                ?.Attribute("IncludesLastItemInRange") == "true") break;
        }

        var cache = Cached().ToDictionary(n => n.Id);
        var result = new List<CachedNote>();
        // An item is fetched again when it is not cached, when its change key differs, or when the
        // server sent no change key, because an empty key cannot prove the cached copy is current.
        var needed = ids.Where(i => !cache.TryGetValue(i.Id, out var c) || c.ChangeKey != i.Key
            || i.Key.Length == 0).ToArray();
        // Unchanged notes are copied from the cache. Notes missing from the server listing are
        // left out, so notes deleted elsewhere drop out of the saved cache.
        foreach (var keep in ids.Where(i => !needed.Contains(i))) result.Add(cache[keep.Id]);

        // 2. Fetch the rest, 25 per GetItem.
        foreach (var page in needed.Chunk(25))
        {
            // The server's order decides the order of notes that are fetched again. They are added
            // after the kept notes, so the cache order can differ from the server order.
            var items = await ews.CallAsync(new XElement(M + "GetItem",
                new XElement(M + "ItemShape",
                    new XElement(T + "BaseShape", "IdOnly"),
                    new XElement(T + "BodyType", "Text"),
                    // Request the three fields explicitly.
                    new XElement(T + "AdditionalProperties",
                    new XElement(T + "FieldURI", new XAttribute("FieldURI", "item:Subject")),
                    new XElement(T + "FieldURI", new XAttribute("FieldURI", "item:Body")),
                    new XElement(T + "FieldURI", new XAttribute("FieldURI", "item:LastModifiedTime")))),
                new XElement(M + "ItemIds",
                    page.Select(b => EwsSession.ItemId(b.Id)))),
                ct, allowMissingItems: true);
            // Each item is a direct child of `m:Items` carrying its own `ItemId`.
            foreach (var i in items.Descendants()
                .Where(e => e.Element(T + "ItemId") != null
                    && e.Parent?.Name == M + "Items"))
            {
                // Items that fail inside GetItem have no ItemId under m:Items, so the filter above
                // skips them and they vanish from the cache until the next sync.
                var id = i.Element(T + "ItemId")!;
                result.Add(new CachedNote((string)id.Attribute("Id")!,
                    (string?)id.Attribute("ChangeKey") ?? "",
                    (string?)i.Element(T + "Subject") ?? "",
                    (string?)i.Element(T + "Body") ?? "",
                    DateTimeOffset.TryParse((string?)i.Element(T + "LastModifiedTime"), out var m)
                        ? m
                        : null));
            }
        }

        // The whole cache is replaced only after every page has been fetched. A failure or
        // cancellation partway through leaves the previous cache in place.
        SaveCache(result);
    }

    /// <summary>The note’s text, first line being the subject.</summary>
    /// <param name="item">The note.</param>
    private static string FullText(OrganizerItem item)
        => item.Body.Length == 0 ? item.Title : item.Title + "\r\n" + item.Body;

    /// <summary>The CreateItem request, with MessageDisposition SaveOnly so the
    /// IPM.StickyNote is never sent.</summary>
    /// <param name="item">The note.</param>
    /// <returns>An EWS request element.</returns>
    public static XElement CreateRequest(OrganizerItem item) => new(M + "CreateItem",
        new XAttribute("MessageDisposition", "SaveOnly"),
        new XElement(M + "SavedItemFolderId", EwsSession.Distinguished("notes")),
        new XElement(M + "Items", new XElement(T + "Message",
            new XElement(T + "ItemClass", "IPM.StickyNote"),
            new XElement(T + "Subject", item.Title.Trim()),
            new XElement(T + "Body", new XAttribute("BodyType", "Text"), FullText(item)))));

    /// <summary>Update Subject and Body together.</summary>
    /// <param name="id">EWS item id.</param><param name="item">The note.</param>
    /// <returns>An EWS request element.</returns>
    public static XElement UpdateRequest(string id, OrganizerItem item) => new(M + "UpdateItem",
        new XAttribute("MessageDisposition", "SaveOnly"),
        new XAttribute("ConflictResolution", "AlwaysOverwrite"),
        new XElement(M + "ItemChanges", new XElement(T + "ItemChange",
            EwsSession.ItemId(id),
            new XElement(T + "Updates",
                new XElement(T + "SetItemField",
                    new XElement(T + "FieldURI", new XAttribute("FieldURI", "item:Subject")),
                    new XElement(T + "Message",
                        new XElement(T + "Subject", item.Title.Trim()))),
                new XElement(T + "SetItemField",
                    new XElement(T + "FieldURI", new XAttribute("FieldURI", "item:Body")),
                    new XElement(T + "Message",
                        new XElement(T + "Body", new XAttribute("BodyType", "Text"), FullText(item))))))));

    /// <summary>The base64-MIME fallback for servers that reject structured creation.</summary>
    public static XElement CreateMimeRequest(OrganizerItem item)
    {
        // Line breaks are flattened because a raw CR or LF in the Subject header would end the
        // header early.
        var subject = item.Title.Trim().Replace("\r", " ").Replace("\n", " ");
        var body = FullText(item);
        var headers = "Subject: =?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(subject)) + "?="
            + "\r\nMIME-Version: 1.0\r\nContent-Type: text/plain; charset=utf-8\r\n"
            + "Content-Transfer-Encoding: base64\r\n\r\n"
            + Convert.ToBase64String(Encoding.UTF8.GetBytes(body), Base64FormattingOptions.InsertLineBreaks) + "\r\n";
        return new XElement(M + "CreateItem",
            new XAttribute("MessageDisposition", "SaveOnly"),
            new XElement(M + "SavedItemFolderId", EwsSession.Distinguished("notes")),
            new XElement(M + "Items", new XElement(T + "Message",
                new XElement(T + "MimeContent", new XAttribute("CharacterSet", "UTF-8"),
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(headers))),
                new XElement(T + "ItemClass", "IPM.StickyNote"))));
    }

    /// <summary>Writes one note. Update keeps its Exchange identity; creation falls back
    /// to MIME and remembers it in <see cref="MimeOnly"/> when the server rejects it.</summary>
    /// <param name="item">The note.</param><param name="ct">Cancellation.</param>
    public async Task SaveAsync(OrganizerItem item, CancellationToken ct)
    {
        using var ews = Session();
        // An item without the prefix, including one with no ServerFile, is treated as new and
        // created rather than updated.
        var existing = item.ServerFile?.StartsWith(Prefix, StringComparison.Ordinal) == true
            ? item.ServerFile[Prefix.Length..] : null;
        if (existing is null)
        {
            // Once an account has rejected structured creation, it goes straight to MIME for the
            // life of the process. The flag is static and never cleared.
            if (MimeOnly.ContainsKey(account.StorageIdentity))
                await ews.CallAsync(CreateMimeRequest(item), ct);
            else
                try { await ews.CallAsync(CreateRequest(item), ct); }
                catch (EwsException e) when (e.Code == "ErrorMimeContentInvalid")
                {
                    // The fallback is remembered before the MIME call, so it sticks even if that
                    // call also fails.
                    MimeOnly[account.StorageIdentity] = true;
                    await ews.CallAsync(CreateMimeRequest(item), ct);
                }
        }
        else
        {
            // AlwaysOverwrite with a bare item id means edits made elsewhere since the last sync
            // are overwritten without a conflict error.
            try { await ews.CallAsync(UpdateRequest(existing, item), ct); }
            catch (EwsException e) when (e.Code is "ErrorMimeContentInvalid"
                or "ErrorInvalidPropertySet")
            {
                // When an update is refused, a new item is created first and the old one is
                // deleted only after that succeeds. If the delete fails, both copies remain; the
                // note is never lost. The new item gets a new Exchange id, so its OrganizerItem
                // Guid changes.
                await ews.CallAsync(CreateMimeRequest(item), ct);
                await ews.CallAsync(new XElement(M + "DeleteItem",
                    new XAttribute("DeleteType", "MoveToDeletedItems"),
                    new XElement(M + "ItemIds", EwsSession.ItemId(existing))), ct, allowMissingItems: true);
            }
        }
        // Resyncing picks up the new id and change key, since neither create nor update reads them
        // from the response.
        await SyncAsync(null, ct);                // Exchange is the truth
    }

    /// <summary>Moves the note to Deleted Items.</summary>
    /// <param name="item">The note.</param><param name="ct">Cancellation.</param>
    public async Task DeleteAsync(OrganizerItem item, CancellationToken ct)
    {
        // Only server-backed notes can be deleted here, so the prefix check stops an unrelated
        // ServerFile from being sent as an item id.
        if (item.ServerFile?.StartsWith(Prefix, StringComparison.Ordinal) != true)
            throw new InvalidOperationException("This note is not on the server.");
        using var ews = Session();
        await ews.CallAsync(new XElement(M + "DeleteItem",
            new XAttribute("DeleteType", "MoveToDeletedItems"),
            new XElement(M + "ItemIds", EwsSession.ItemId(item.ServerFile[Prefix.Length..]))), ct, allowMissingItems: true);
        // The cache drops the note only after the server call succeeds; a failed delete throws
        // first and the cache is left unchanged.
        SaveCache(Cached().Where(n => Prefix + n.Id != item.ServerFile));
    }
}
