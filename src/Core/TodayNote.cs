using Microsoft.Data.Sqlite;

namespace DesktopMail.Core;

/// <summary>A note, on this computer or on the account's server.</summary>
public sealed record TodayNote(AccountSettings Account, MessageStorage Storage, OrganizerItem Item)
{
    /// <summary>
    /// A note counts as on the server exactly when its item carries a server file.
    /// </summary>
    public bool OnServer => Item.ServerFile is not null;
}
