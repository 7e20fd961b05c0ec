using MimeKit;
using MimeKit.Utils;

namespace DesktopMail.Core;

/// <summary>A message's "Received" date-time from its headers — when it actually
/// arrived, the one reliably in the past (the Date header is written by the sender).</summary>
public static class ReceivedTime
{
    /// <summary>The newest Received header's date, or null when none is usable.
    /// The header nearest the recipient — topmost — is what the recipient's
    /// server recorded.</summary>
    public static DateTimeOffset? FromHeaders(HeaderList headers)
    {
        // The first Received header in the list is the topmost one.
        var header = headers.FirstOrDefault(h => h.Id == HeaderId.Received);
        if (header is null) return null;
        var value = header.Value;
        // The date follows the last ';', since earlier clauses may contain semicolons.
        var semi = value.LastIndexOf(';');
        if (semi < 0 || !DateUtils.TryParse(value[(semi + 1)..].Trim(), out var at))
            return null;
        // A server writing a date two days ahead is broken; don't echo it either.
        return at.UtcDateTime <= DateTime.UtcNow.AddDays(2) && at.Year >= 1990 ? at : null;
    }

    /// <summary>The best received instant for a message: the Received header when
    /// there is one, else the Date header, as UTC ISO 8601.</summary>
    public static string Utc(HeaderList headers, DateTimeOffset date) =>
        (FromHeaders(headers) ?? date).ToUniversalTime().ToString("o");
}
