using System.Net;
using MimeKit;
using MimeKit.Utils;

namespace DesktopMail.Core;

/// <summary>
/// Message-IDs, built on the sender's own domain so that they never name this computer.
/// </summary>
public static class MessageIds
{
    /// <summary>
    /// Used only when the sender's domain cannot be read or is the machine's own name.
    /// </summary>
    public const string FallbackDomain = "quatevik.invalid";

    public static string New(string? senderAddress = null)
        => MimeUtils.GenerateMessageId(Domain(senderAddress));

    /// <summary>The sender's own domain, or a reserved one if it cannot be read or is this machine's name.</summary>
    public static string Domain(string? address)
    {
        var value = address ?? "";
        int at = value.LastIndexOf('@');
        string domain = at < 0 ? "" : value[(at + 1)..].Trim().TrimEnd('>', '.').ToLowerInvariant();
        // The domain needs a dot, at most 253 characters, only lowercase letters, digits, hyphens
        // and dots, and no leading or doubled dot. Anything else, or this machine's own name,
        // falls back.
        return domain.Contains('.') && domain.Length <= 253
            && domain.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '.')
            && !domain.StartsWith('.') && !domain.Contains("..")
            && !IsThisComputer(domain)
                ? domain : FallbackDomain;
    }

    /// <summary>Whether an identifier names this machine: a host by the computer's own name, or the loopback.</summary>
    public static bool NamesThisComputer(string? id)
    {
        string value = (id ?? "").Trim().Trim('<', '>');
        int at = value.LastIndexOf('@');
        return at >= 0 && IsThisComputer(value[(at + 1)..]);
    }

    // Names this computer answers to, read once per process rather than per message or per UI row.
    private static readonly Lazy<string[]> LocalNames = new(() =>
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // If either name cannot be obtained, it is simply left out.
        try { names.Add(Environment.MachineName.ToLowerInvariant()); }
        catch (InvalidOperationException) { }
        try { names.Add(Dns.GetHostName().ToLowerInvariant()); }
        catch (System.Net.Sockets.SocketException) { }
        // An empty name is removed because it would match an empty domain.
        names.RemoveWhere(n => n.Length == 0);
        return names.ToArray();
    });

    private static bool IsThisComputer(string domain)
    {
        string d = domain.Trim().ToLowerInvariant();
        // This matches the bare host name, or that name followed by a local suffix such as
        // ".local". A host name under a public domain does not count as this computer.
        foreach (string name in LocalNames.Value)
            if (d == name || d.StartsWith(name + ".", StringComparison.Ordinal)
                && (d.EndsWith(".local") || d.EndsWith(".lan") || d.EndsWith(".localdomain") || d.EndsWith(".home")))
                return true;
        return d is "localhost" or "localhost.localdomain";
    }

    /// <summary>Signs the message with a proper identifier if it has none or one naming this computer.</summary>
    public static void Ensure(MimeMessage message)
    {
        // An existing identifier is kept unless it names this computer.
        if (!string.IsNullOrWhiteSpace(message.MessageId) && !NamesThisComputer(message.MessageId)) return;
        message.MessageId = New(message.From.Mailboxes.FirstOrDefault()?.Address);
    }
}
