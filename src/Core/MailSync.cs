using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;
using DesktopMail;

namespace DesktopMail.Core;

/// <summary>
/// One downloaded original mail: where it came from and, once known, its hash and size.
/// </summary>
public sealed record MessageManifest(
    string Folder,
    string UidValidity,
    uint Uid,
    string? Sha256 = null,
    long? Bytes = null,
    string MimeOrigin = "original-imap");

/// <summary>
/// What the synchroniser reports as it runs: the folder, how many messages
/// have been downloaded out of how many, the text to show, whether the
/// folder list changed, a state and how many messages have been checked.
/// </summary>
/// <param name="Checked">How many messages have been checked so far.</param>
public sealed record SyncProgress(
    string Folder,
    int Downloaded,
    int Total,
    string Text,
    bool FolderListChanged = false,
    string State = "",
    int Checked = 0)
{
    /// <summary>
    /// The count as "checked / total", or an em dash while the total is not known.
    /// </summary>
    public string CountDisplay => Total >= 0 ? $"{Checked:N0} / {Total:N0}" : "—";
}

/// <summary>
/// Whether a message reached the mail server, whether it was saved in Sent,
/// and the words to show.
/// </summary>
public sealed record SendResult(bool SmtpSucceeded, bool SentFolderSaved, string Message);

/// <summary>
/// One kind of mail account the window offers: the code behind it, the name
/// the screen shows and a description.
/// </summary>
public sealed record AccountTypeChoice(string Tag, string Name, string Description);

/// <summary>The types of mail account the window offers, and what each one is called and means.</summary>
public static class AccountTypes
{
    public const string Prompt = "Select your email type…";
    public const string Label = "Email type";
    public const string NotChosenHint =
        "Choose the kind of email account you have. Not sure? Microsoft 365 and Gmail sign in with their own page; "
        + "for a company mail server (Kerio Connect or Exchange), ask your IT team for the server name.";

    /// <summary>
    /// An existing Exchange ActiveSync account, which new accounts no longer offer.
    /// </summary>
    public static AccountTypeChoice Legacy(string tag) => new(tag, "Exchange (EAS)",
        "Existing Exchange ActiveSync account. New accounts use Microsoft 365 or Kerio Connect / Exchange server instead.");

    /// <summary>
    /// The order here is the order the window lists the types and the order ScreenTip describes
    /// them.
    /// </summary>
    public static readonly IReadOnlyList<AccountTypeChoice> ForNewAccount = new[]
    {
        new AccountTypeChoice("O365", "Microsoft 365",
            "Work or school mail from Microsoft 365. You sign in on Microsoft's page; no server settings needed."),
        new AccountTypeChoice("EWS", "Kerio Connect / Exchange server",
            "Your company's mail server (Kerio Connect or Exchange on your own server). "
            + "Enter the server name, login and password; Quatevik finds the rest."),
        new AccountTypeChoice("GMAIL", "Gmail",
            "Google mail. Sign in with Google, or use an app password."),
        new AccountTypeChoice("IMAP", "Other email (IMAP)",
            "Any other provider that offers IMAP. Your folders stay in step with the server. "
            + "You need the incoming and outgoing server names from your provider."),
        new AccountTypeChoice("POP3", "POP (Inbox download only)",
            "Downloads the Inbox only; other folders stay on this computer. Choose this only if your provider offers nothing else."),
    };

    /// <summary>One line per type: the name alone is not enough to choose between them.</summary>
    public static string ScreenTip => "Which email type?\n"
        + string.Join("\n", ForNewAccount.Select(t => "• " + t.Name + ": " + t.Description));

    /// <summary>
    /// Only the types offered for new accounts are searched, so a legacy tag gives null here. The
    /// match is exact and case-sensitive.
    /// </summary>
    public static AccountTypeChoice? Find(string tag) => ForNewAccount.FirstOrDefault(t => t.Tag == tag);
}

/// <summary>
/// One address the address book knows: a name, the address to put in Recipients,
/// and where the address was found.
/// </summary>
public sealed record AddressBookEntry(string Name, string Address, string Source)
{
    /// <summary>The name if there is one, otherwise the address itself. What the directory list shows first.</summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Name) ? Address : Name;

    /// <summary>The address and where it was found.</summary>
    public string Detail => Address + "  ·  " + Source;

    /// <summary>
    /// What the suggestion list shows: the name with the address and source,
    /// or just the address and source when there is no name.
    /// </summary>
    public string SuggestionLabel =>
        string.IsNullOrWhiteSpace(Name) ? Detail : Name + " <" + Address + ">  ·  " + Source;

    /// <summary>The form Recipients wants: a name with the address.</summary>
    public MimeKit.MailboxAddress Mailbox => new(Name, Address);
}

/// <summary>Turning what has been learned about people into one list of them.</summary>
public static class AddressBookData
{
    /// <summary>
    /// The address book: the account's own contacts first, then the addresses found in mail headers.
    /// Each address appears once, under the first entry to offer it, and the list is sorted by display name.
    /// </summary>
    public static AddressBookEntry[] Combine(IEnumerable<GroupwareRow> contacts, IEnumerable<string> mailHeaders)
    {
        var byAddress = new Dictionary<string, AddressBookEntry>(StringComparer.OrdinalIgnoreCase);

        foreach (var contact in contacts)
        {
            // A contact is kept only when its email parses as a mailbox and the parsed address
            // contains "@". The parsed address is stored, not the raw text.
            if (MailboxAddress.TryParse(contact.Email, out var parsed) && parsed.Address.Contains('@'))
            {
                // TryAdd keeps the first entry for an address, so a second contact with the same
                // address is dropped rather than replacing the first.
                byAddress.TryAdd(parsed.Address, new AddressBookEntry(contact.Title, parsed.Address, "Contacts"));
            }
        }

        // Headers come after contacts on purpose: an address already in Contacts keeps its contact
        // name and the "Contacts" source, and a header entry never overwrites it.
        foreach (var header in mailHeaders)
        {
            // A header that does not parse is skipped whole. One bad header does not stop the rest
            // of the list being built.
            if (InternetAddressList.TryParse(header, out var mailboxes))
            {
                foreach (var mailbox in mailboxes.Mailboxes)
                {
                    // Mailboxes without an "@" are left out, so a bare local name never becomes a
                    // suggestion.
                    if (mailbox.Address.Contains('@'))
                    {
                        // A header mailbox with no display name gets an empty name, so DisplayName
                        // falls back to the address itself.
                        byAddress.TryAdd(mailbox.Address, new AddressBookEntry(mailbox.Name ?? "", mailbox.Address, "Recent mail"));
                    }
                }
            }
        }

        // Sorting uses the current culture and ignores case, so names that differ only in case sit
        // together in the list. Entries with no name sort by their address.
        return byAddress.Values
            .OrderBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }
}
