/*
 * Carries server and display data: an exception for items changed on the server, records for
 * server resources and collections, and a groupware display row whose computed properties derive
 * initials, an email placeholder and a subtitle from its optional contact card.
 */
using System.IO;

namespace DesktopMail.Core;

public sealed class DavConflictException : IOException
{
    public DavConflictException() : base("This item changed on the server. Your edited copy is saved locally. Sync and reopen the current item before applying your changes.") { }
}

public sealed record DavResource(string Url, string? ETag, string? File, string Collection);
public sealed record DavCollection(string Url, string Name, string[]? Components = null);

public sealed record GroupwareRow(string Kind, string Title, string? When, string? Email, string? Phone, string? Location, string? Details, string? File)
{
    /// <summary>
    /// Takes the first letter of at most two space-separated words, so "ada lovelace king" gives
    /// "AL"; a blank title gives an empty string.
    /// </summary>
    public string Initials => string.Concat(Title.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => p.Substring(0, 1))).ToUpperInvariant();

    public string EmailDisplay => !string.IsNullOrWhiteSpace(Email) ? Email : "No email address";

    public ContactCard? Card { get; init; }

    public string Subtitle
    {
        get
        {
            string work = string.Join(", ", new[] { Card?.JobTitle, Card?.Company }.Where(s => !string.IsNullOrWhiteSpace(s)));
            if (work.Length > 0) return work;
            return !string.IsNullOrWhiteSpace(Email) ? Email : Phone ?? "";
        }
    }
}
