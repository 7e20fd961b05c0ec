using MimeKit;

namespace DesktopMail.Core;

/// <summary>
/// Addresses the user has corresponded with but has not added as contacts:
/// recipients of their sent mail and of mail waiting in the outbox.
/// Newest first, crediting each person for their newest display name.
/// </summary>
public static class SuggestedContacts
{
    public static IReadOnlyList<SuggestedContact> List(
        AccountMailSource source,
        IReadOnlyCollection<string> contactAddresses,
        ISet<string> hidden,
        IEnumerable<OutboxItem>? outbox = null)
    {
        // The account address is lowercased once so it compares directly with the lowercased
        // addresses checked in add.
        string me = source.Account.EmailAddress.ToLowerInvariant();
        var contacts = new HashSet<string>(contactAddresses.Select(a => a.ToLowerInvariant()));
        var people = new Dictionary<string, (string Name, int Count, DateTimeOffset Last)>(
            StringComparer.OrdinalIgnoreCase);

        void add(string address, string? name, DateTimeOffset date)
        {
            // Every address is trimmed and lowercased before the filters run, because the contacts
            // and hidden sets hold lowercased strings and compare them case-sensitively.
            address = address.Trim().ToLowerInvariant();
            if (!address.Contains('@')
                || address == me
                || contacts.Contains(address)
                || hidden.Contains(address)
                || DailyWork.LooksAutomated(address)) return;
            people.TryGetValue(address, out var have);
            // A name replaces the stored one only if it is not blank and not just the address
            // again, and either nothing is stored yet or this message is at least as new as the
            // latest seen. For example, "Ann" on an older message and "Ann Lee" on a newer one
            // keep "Ann Lee" in either reading order. Outbox entries pass null, so they never set
            // a name.
            bool newer = !string.IsNullOrWhiteSpace(name)
                && !name.Trim().Equals(address, StringComparison.OrdinalIgnoreCase)
                && (have.Name is null or "" || date >= have.Last);
            people[address] = (newer ? name!.Trim() : have.Name ?? "",
                have.Count + 1, date > have.Last ? date : have.Last);
        }

        foreach (var folder in source.SentFolders())
            foreach (var row in source.Index.GetMessages(folder.FullName, folder.UidValidity, "", 0, 20000, "All", "All", "Date", false, false, null, ""))
            {
                // An unparseable date becomes MinValue. It still adds to Count but never moves
                // Last forward.
                var date = DateTimeOffset.TryParse(row.DateUtc, out var d) ? d : DateTimeOffset.MinValue;
                // Only the To field of each sent message is read.
                foreach (var field in new[] { row.To })
                    if (InternetAddressList.TryParse(field, out var list))
                        foreach (var m in list.Mailboxes) add(m.Address, m.Name, date);
            }
        // Mail you queued recently counts as sent even if the server copy is still en route.
        foreach (var item in outbox ?? [])
            foreach (var address in item.Recipients.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                add(address, null, item.Queued);

        // Ties on the same date are ordered by address, so the list comes out the same on every
        // call.
        return people
            .Select(p => new SuggestedContact(p.Key, p.Value.Name, p.Value.Count, p.Value.Last))
            .OrderByDescending(p => p.Last)
            .ThenBy(p => p.Address)
            .ToArray();
    }

    /// <summary>Adds a suggestion to the local contacts file.</summary>
    public static void AddToContacts(MessageStorage storage, SuggestedContact person)
    {
        var card = GroupwareEditor.Write(null, true, new GroupwareEdit(
            person.Display, person.Address, "", "", "", DateTime.Today, DateTime.Today.AddHours(1),
            false, false, 0, null, false, null, null, null, null, false), false, false);
        LocalContacts.Save(storage, card, null);
    }
}

/// <summary>
/// Suggested contacts the user has dismissed without adding them to Contacts. Kept in its own
/// small file rather than in the contacts file.
/// </summary>
public sealed class SuggestedContactsHidden(MessageStorage storage)
{
    private readonly string path = Path.Combine(storage.Root, "suggested-contacts-hidden.txt");

    public HashSet<string> Load()
    {
        try
        {
            // Lines are trimmed and lowercased to match the form List compares against, and blank
            // lines are dropped.
            return File.Exists(path)
                ? File.ReadAllLines(path).Select(l => l.Trim().ToLowerInvariant())
                    .Where(l => l.Length > 0).ToHashSet()
                : [];
        }
        catch (IOException) { return []; }
    }

    public void Add(IEnumerable<string> addresses)
    {
        Directory.CreateDirectory(storage.Root);
        // Appending can write an address twice, which is harmless because Load collapses repeats
        // into a set.
        File.AppendAllLines(path, addresses.Select(a => a.ToLowerInvariant()));
    }
}
