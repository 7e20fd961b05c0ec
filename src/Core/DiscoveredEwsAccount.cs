/*
 * Immutable record holding an account's email, display name, EWS URL, mail folder count and a
 * flag.
 */
using System.Net.Http;
using System.Text.Json;

namespace DesktopMail.Core;

public sealed record DiscoveredEwsAccount(string Email, string DisplayName,
    string EwsUrl, int MailFolders, bool AddressFromLogin);
