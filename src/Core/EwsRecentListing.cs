/*
 * Lists a folder's items newest first, one page per call to PageAsync. A folder at or under 20,000
 * items is sorted by the server on DateTimeReceived. A larger folder is read unsorted from a fixed
 * base point. The first unsorted call decides that base point by reading both ends. Each unsorted
 * page carries the received time so the page can be reordered locally. AtOldestEdge tells the
 * caller that no older page follows.
 */
using System.Xml.Linq;

namespace DesktopMail.Core;

internal sealed class EwsRecentListing(EwsSession session, EwsFolder folder)
{
    /// <summary>
    /// Strict comparison: a folder of exactly 20000 items is still sorted by the server, and 20001
    /// switches to unsorted paging.
    /// </summary>
    internal const int UnsortedThreshold = 20000;
    private readonly EwsSession _session = session;
    private readonly EwsFolder _folder = folder;
    /// <summary>
    /// Null until the first unsorted page; afterwards "End" or "Beginning" for the rest of this
    /// listing's life.
    /// </summary>
    private string? _newestEnd;

    internal bool Unsorted => _folder.Total > UnsortedThreshold;

    internal string? NewestEnd => _newestEnd;

    internal async Task<(XElement[] Items, bool AtOldestEdge)> PageAsync(int offset, int count, CancellationToken ct)
    {
        if (!Unsorted)
        {
            // Sorted path: the request asks for descending DateTimeReceived, so offset 0 from
            // "Beginning" is already the newest page and needs no local reorder.
            var folders = (await _session.CallAsync(Request(offset, count, "Beginning", true), ct).ConfigureAwait(false))
                .Descendants(EwsSession.M + "RootFolder");
            // Single throws if the response holds zero or several RootFolder elements.
            var root = folders.Single();
            return (root.Descendants(EwsSession.T + "Items").Elements().ToArray(),
                    (string?)root.Attribute("IncludesLastItemInRange") == "true");
        }

        if (_newestEnd is null)
        {
            // One boundary per folder: scan from the end and from the beginning,
            // trust the newer side, and never read it again.
            var end = await Read("End", offset, count, ct).ConfigureAwait(false);
            var beginning = await Read("Beginning", offset, count, ct).ConfigureAwait(false);
            // An empty page counts as DateTime.MinValue, so a tie, including two empty pages,
            // picks "End".
            bool fromEnd = Newest(end.Items) >= Newest(beginning.Items);
            _newestEnd = fromEnd ? "End" : "Beginning";
            // Only the chosen page is returned; the other request's items are dropped.
            return Ordered(fromEnd ? end : beginning);
        }

        return Ordered(await Read(_newestEnd, offset, count, ct).ConfigureAwait(false));
    }

    private async Task<(XElement[] Items, bool AtOldestEdge)> Read(string basePoint, int offset, int count, CancellationToken ct)
    {
        var folders = (await _session.CallAsync(Request(offset, count, basePoint, false), ct).ConfigureAwait(false))
            .Descendants(EwsSession.M + "RootFolder");
        var root = folders.Single();
        return (root.Descendants(EwsSession.T + "Items").Elements().ToArray(),
                (string?)root.Attribute("IncludesLastItemInRange") == "true" || offset + count >= _folder.Total);
    }

    private static (XElement[] Items, bool AtOldestEdge) Ordered((XElement[] Items, bool AtOldestEdge) page) =>
        (page.Items.OrderByDescending(Received).ToArray(), page.AtOldestEdge);

    private static DateTime Received(XElement item) =>
        DateTime.TryParse((string?)item.Element(EwsSession.T + "DateTimeReceived"), null,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var received) ? received : DateTime.MinValue;

    private static DateTime Newest(XElement[] items) =>
        items.Length == 0 ? DateTime.MinValue : items.Max(Received);

    /// <summary>
    /// Null children are ignored by LINQ to XML, so sorted requests get only SortOrder and unsorted
    /// requests get only the extra DateTimeReceived property that Received and Newest read.
    /// </summary>
    internal XElement Request(int offset, int count, string basePoint, bool sorted) => new(EwsSession.M + "FindItem",
        new XAttribute("Traversal", "Shallow"),
        new XElement(EwsSession.M + "ItemShape",
            new XElement(EwsSession.T + "BaseShape", "IdOnly"),
            sorted ? null : new XElement(EwsSession.T + "AdditionalProperties",
                new XElement(EwsSession.T + "FieldURI", new XAttribute("FieldURI", "item:DateTimeReceived")))),
        new XElement(EwsSession.M + "IndexedPageItemView",
            new XAttribute("MaxEntriesReturned", count),
            new XAttribute("Offset", offset),
            new XAttribute("BasePoint", basePoint)),
        sorted ? new XElement(EwsSession.M + "SortOrder",
                new XElement(EwsSession.T + "FieldOrder",
                    new XAttribute("Order", "Descending"),
                    new XElement(EwsSession.T + "FieldURI", new XAttribute("FieldURI", "item:DateTimeReceived")))) : null,
        new XElement(EwsSession.M + "ParentFolderIds", EwsSession.FolderId(_folder.Id)));
}
