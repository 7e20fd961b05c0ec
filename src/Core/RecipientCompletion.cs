using MimeKit;

namespace DesktopMail.Core;

/// <summary>Completes the recipient the caret is typing: the rest of the header is
/// untouched, and an already-finished address between commas never interferes with
/// a new one.</summary>
public static class RecipientCompletion
{
    /// <summary>The half-open range of the recipient segment containing the caret —
    /// commas and semicolons inside quotes or angle brackets don't break one, so a
    /// half-written <c>"Doe, Jane"</c> is still a single recipient.</summary>
    public static (int Start, int End) Segment(string text, int caret)
    {
        // An out-of-range caret is clamped, so -1 acts as 0 and a caret past the end acts as the
        // end.
        caret = Math.Clamp(caret, 0, text.Length);
        var start = 0;
        var inQuotes = false;
        var escape = false;
        var depth = 0;
        for (var i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (escape) { escape = false; continue; }
            // Backslash escapes count only inside quotes, so "\"" does not end a quoted name.
            if (c == '\\' && inQuotes) { escape = true; continue; }
            if (c == '"') { inQuotes = !inQuotes; continue; }
            if (inQuotes) continue;
            if (c == '<') depth++;
            // Depth never drops below zero, so a stray '>' cannot hide later separators.
            if (c == '>') depth = Math.Max(0, depth - 1);
            if (depth == 0 && (c == ',' || c == ';'))
            {
                // A separator exactly at the caret ends the segment, so a caret just before a
                // comma belongs to the recipient on its left.
                if (i < caret) start = i + 1;
                else return (start, i);
            }
        }
        return (start, text.Length);
    }

    /// <summary>What the caret is typing, trimmed — the word to match against.</summary>
    public static string Query(string text, int caret)
    {
        var (start, end) = Segment(text, caret);
        // Only text before the caret counts, so characters after it in the segment don't narrow
        // the match.
        return text[start..Math.Clamp(caret, start, end)].Trim();
    }

    /// <summary>Every address already spelled out elsewhere in the recipient boxes,
    /// so a suggestion never repeats one.</summary>
    private static HashSet<string> Used(string text, int caret)
    {
        var (start, end) = Segment(text, caret);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The text on each side of the current segment is parsed as its own list with ';' turned
        // into ','; a side that fails to parse adds nothing.
        foreach (var piece in new[] { text[..start].Trim().TrimEnd(',', ';'),
                                       text[end..].Trim().TrimStart(',', ';') })
            if (InternetAddressList.TryParse(piece.Replace(';', ','), out var list))
                foreach (var m in list.Mailboxes) used.Add(m.Address);
        return used;
    }

    /// <summary>Local contacts first, then the directory's without repeats — local
    /// is left in the order it came in.</summary>
    public static AddressBookEntry[] Merge(AddressBookEntry[] local,
        IEnumerable<AddressBookEntry> directory, string text, int caret, int limit = 10)
    {
        var used = Used(text, caret);
        var shown = new HashSet<string>(local.Select(e => e.Address),
            StringComparer.OrdinalIgnoreCase);
        // Local entries are never filtered by used; only directory entries are checked against
        // used and against addresses already listed.
        return local.Concat(directory.Where(e => !used.Contains(e.Address) && shown.Add(e.Address)))
            .Take(limit).ToArray();
    }

    /// <summary>The entries offered while the caret types a name or address — matches
    /// at the start of a name or address rank above mid-string ones, then by display name.</summary>
    public static AddressBookEntry[] Match(IEnumerable<AddressBookEntry> entries,
        string text, int caret)
    {
        var query = Query(text, caret);
        if (query.Length == 0) return [];
        var used = Used(text, caret);
        return entries
            .Where(e => !used.Contains(e.Address)
                && (e.Address.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || e.Name.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(e => e.Address.StartsWith(query, StringComparison.OrdinalIgnoreCase)
                || e.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase))
            .ThenBy(e => e.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Take(8)
            .ToArray();
    }

    /// <summary>The text with the chosen address in the segment the caret was in —
    /// addresses already present elsewhere are left untouched.</summary>
    public static (string Text, int Caret) Insert(string text, int caret, AddressBookEntry entry)
    {
        var (start, end) = Segment(text, caret);
        var lead = start > 0 ? " " : "";
        var inserted = lead + entry.Mailbox;
        // At the end of the text a "; " is appended and the caret moves past it, ready for the
        // next address; elsewhere the existing separator stays.
        var tail = end == text.Length ? "; " : text[end..];
        return (text[..start] + inserted + tail, start + inserted.Length + (end == text.Length ? 2 : 0));
    }
}

/// <summary>Where the recipient box's suggestions come from: the Groupware export,
/// this mailbox's recent senders and recipients, and the recently queued outgoing mail.</summary>
public sealed class RecipientSuggestionSource(MessageStorage storage, EwsDirectory? directory = null)
{
    private Task<AddressBookEntry[]>? cached;
    private readonly MessageStorage storage = storage;

    /// <summary>The live directory source, or null when there is none.</summary>
    public EwsDirectory? Directory => directory;

    /// <summary>
    /// The first call starts the load and later calls share the same task, so a failed or stale
    /// result is never reloaded.
    /// </summary>
    public Task<AddressBookEntry[]> LoadAsync() => cached ??= Task.Run(() =>
    {
        // Parsed once, off the UI thread.
        IReadOnlyList<GroupwareRow> groupware = [];
        var headers = new List<string>();
        // Each source fails on its own; a missing one just leaves its part empty.
        try { groupware = new DavService().Read(storage, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            System.Text.Json.JsonException) { }
        try { headers.AddRange(new MailIndex(storage, null, true).RecentAddressHeaders()); }
        catch (Microsoft.Data.Sqlite.SqliteException) { }
        try { headers.AddRange(new OutboxStore(storage).List().OrderByDescending(i => i.Queued).Take(200)
            .Select(i => i.Recipients)); } catch (Exception ex) when (ex is IOException or
            UnauthorizedAccessException or System.Text.Json.JsonException) { }
        return AddressBookData.Combine(groupware, headers);
    });
}
