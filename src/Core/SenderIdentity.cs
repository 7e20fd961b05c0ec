using MimeKit;

namespace DesktopMail.Core;

public static class SenderIdentity
{
    // Sender identity is checked only on mail that ARRIVED. Your own
    // outgoing folders (sent, drafts, outbox) would compare a message with
    // itself — From and Sender are both you, so the display name can still
    // differ, producing alerts that are always false.
    public static bool IsIncomingFolder(string folder) =>
        folder.Replace('\\', '/').Split('/')[^1].ToUpperInvariant() switch
        {
            "SENT" or "SENT ITEMS" or "SENT MESSAGES" or "SENT MAIL" or "OUTBOX" or "DRAFTS" or "[LOCAL] DRAFTS" or "[LOCAL] OUTBOX" => false,
            _ => true
        };

    /// <summary>
    /// Returns a one-line sender display and a warning, empty when nothing looks off.
    /// </summary>
    public static (string Display, string Warning) Read(MimeMessage mail, bool incoming = true)
    {
        var from = mail.From.Mailboxes.ToArray();
        var addresses = from.Select(m => m.Address).ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<string> warnings = [];
        foreach (var sender in from.Where(_ => incoming))
            if (MailboxAddress.TryParse(sender.Name, out var claimed)
                && claimed.Address.Contains('@')
                && !addresses.Contains(claimed.Address))
                warnings.Add("Display name claims " + claimed.Address + "; From address is " + sender.Address + ".");
        // A Sender unlike every From address is flagged but noted as possibly delegated sending.
        if (incoming && mail.Sender is { } senderMailbox && !addresses.Contains(senderMailbox.Address))
            warnings.Add("Sender header is " + senderMailbox.Address + "; it differs from From. This can be legitimate delegated sending.");
        // With no parsable From mailbox, the raw header text is shown instead.
        var raw = from.Length == 0 ? MessagePeople.RawFrom(mail) : "";
        return ("From: " + (from.Length == 0 ? raw.Length > 0 ? raw : "Not provided" : string.Join("; ", from.Select(m =>
            m.Address + (string.IsNullOrWhiteSpace(m.Name) || m.Name.Equals(m.Address, StringComparison.OrdinalIgnoreCase) ? "" : " (" + m.Name + ")")))),
            warnings.Count == 0 ? "" : "Check sender · " + string.Join(" ", warnings));
    }
}
