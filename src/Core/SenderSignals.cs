using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using MimeKit;

namespace DesktopMail.Core;

/// <summary>
/// The signals that CAN be read from one email: from its file on disk
/// (no decryption, nothing rendered) or from the message instead.
/// Returned as a single immutable value so the caller reads these off where
/// they happen rather than setting them on an accumulating record.
/// </summary>
public sealed record SenderSignals(bool UnsubscribeLink, string MarketingAddress,
    string BulkService, string KeepWord, bool ListHeader, bool AutomatedHeader)
{
    /// <summary>
    /// A keep word does not clear this; IsOther weighs Important against it.
    /// </summary>
    public bool Promotional
        => UnsubscribeLink || MarketingAddress.Length > 0 || BulkService.Length > 0 || ListHeader;

    public bool Important
        => KeepWord.Length > 0;

    /// <summary>
    /// The plain-English reasons behind the verdict, joined into one line for display.
    /// </summary>
    public string Text
    {
        get
        {
            List<string> reasons = [];
            if (KeepWord.Length > 0)
                reasons.Add($"\"{KeepWord}\" in subject");
            if (UnsubscribeLink)
                reasons.Add("unsubscribe link");
            if (MarketingAddress.Length > 0)
                reasons.Add($"marketing address ({MarketingAddress})");
            if (BulkService.Length > 0)
                reasons.Add($"sent by {BulkService}");
            // A list header is named only when no unsubscribe link is already listed, so one cause
            // is not shown twice.
            if (ListHeader && !UnsubscribeLink)
                reasons.Add("mailing list");
            if (AutomatedHeader)
                reasons.Add("automated");
            // No reasons gives an empty string.
            return string.Join(" · ", reasons);
        }
    }
};

/// <summary>
/// The whole list of signals a sender can volunteer, and how to read them without
/// decrypting or rendering a single message. The test a signal passes is: it can be seen
/// from the file on disk (no decryption) or from the message headers (nothing rendered).
/// </summary>
public static partial class SenderSignalReader
{
    /// <summary>
    /// What one email's file says: Unsubscribe is the body naming one ("you are receiving
    /// this because you signed up on our website"), List an RFC 2369 mailing-list header,
    /// Automated an explicit automatic-submission header, Bulk the bulk-mail service the
    /// file is marked by.
    /// </summary>
    public readonly record struct FileSignals(bool Unsubscribe, bool List, bool Automated,
        string Bulk, string UnsubscribeLink);

    /// <summary>
    /// Keyed case-insensitively, so two spellings of the same file path share one entry.
    /// </summary>
    static readonly ConcurrentDictionary<string, FileSignals> fileCache
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The labels a marketing address wears in its local part or a subdomain. Some of them
    /// ("info", "mail", "hello", "sales" and the like) are too common to prove it alone and
    /// are skipped where the address is judged.
    /// </summary>
    static readonly HashSet<string> MarketingLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        "marketing", "mkt", "mktg", "promo", "promos", "promotions", "promotion", "offers",
        "offer", "deals", "deal", "sale", "sales", "news", "newsletter", "newsletters",
        "campaign", "campaigns", "email", "emails", "em", "e", "mail", "mailer", "mailing",
        "mailings", "info", "updates", "update", "digest", "crm", "engage", "engagement",
        "communications", "comms", "hello", "shop", "store", "rewards", "loyalty", "events"
    };

    /// <summary>
    /// The headers a bulk-mail service stamps on its mail, checked case-insensitively like
    /// every header: the names are protocol surface this code does not own.
    /// </summary>
    static readonly (string Header, string Name)[] BulkHeaders =
    [
        ("X-Mailchimp-ID", "Mailchimp"),
        ("X-MC-User", "Mailchimp"),
        ("X-Campaign", "a campaign service"),
        ("X-CampaignID", "a campaign service"),
        ("X-SG-EID", "SendGrid"),
        ("X-Mailgun-Sid", "Mailgun"),
        ("X-SES-Outgoing", "Amazon SES"),
        ("X-Sendinblue-EID", "Brevo"),
        ("X-Mailin-EID", "Brevo"),
        ("X-HubSpot", "HubSpot"),
        ("X-MarketoID", "Marketo"),
        ("X-Mailjet-Campaign", "Mailjet"),
        ("X-CSA-Complaints", "a bulk-mail service"),
        ("X-Feedback-ID", "a bulk-mail service")
    ];

    /// <summary>
    /// Subject words that mark mail worth keeping: a bank statement, a payment, a booking,
    /// an order. Matched as whole words.
    /// </summary>
    static readonly Regex KeepWords = new(
        @"\b(statement|e-?statement|invoice|receipt|bill|billing|payment|paid|transaction|order\s+(confirmation|#|no)|booking|reservation|itinerary|ticket|tax|gst|vat|policy|premium|renewal|contract|agreement|salary|payslip|refund|credit card|account summary)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));

    /// <summary>
    /// The wording, in English, with which a bulk email's body offers a way off its list.
    /// </summary>
    static readonly Regex UnsubscribeText = new(
        @"unsubscribe|opt[\s-]?out|manage (your )?(email )?preferences|email preferences|stop receiving",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));

    /// <summary>
    /// Whether an address is a marketing sender's: the whole address when its local part
    /// names a marketing label, the domain when one of its subdomains does or is a
    /// mail-sending relay, otherwise empty. Bounce and abuse addresses and the user's own
    /// domain never count.
    /// </summary>
    public static string MarketingAddress(string address, string ownDomain = "")
    {
        var at = address.IndexOf('@');
        // No "@", or nothing before it, gives no local part to judge, so the address is not
        // marketing.
        if (at <= 0)
            return "";

        var local = address[..at];
        var domain = address[(at + 1)..];
        // The prefix match means "bounces-123" and "abuse-desk" are excluded too, not only exact
        // names.
        if (Regex.IsMatch(local, "^(mailer-daemon|postmaster|bounce|bounces|dmarc|abuse)", RegexOptions.IgnoreCase))
            return "";
        // Mail from our own domain, or any of its subdomains, is never marketing.
        if (ownDomain.Length > 0 && (domain.Equals(ownDomain, StringComparison.OrdinalIgnoreCase)
                                     || domain.EndsWith("." + ownDomain, StringComparison.OrdinalIgnoreCase)))
            return "";

        // Only pieces longer than one character count, so a lone "e" or "m" in a local part proves
        // nothing; common labels are skipped here because a person may use them.
        foreach (var word in Regex.Split(local, @"[._+\-]"))
        if (word.Length > 1 && MarketingLabels.Contains(word)
                            && word is not ("info" or "mail" or "hello" or "email" or "sales"
                                            or "update" or "updates"))
            return address;

        // The sender's own registered domain is left out of the scan, so only labels to its left
        // can mark it as marketing.
        var labels = domain.Split('.');
        // Two-level public suffixes (.com.au, .co.uk): the sender domain is 3 from the end.
        var take = labels.Length >= 3 && labels[^2].Length <= 3 && labels[^1].Length == 2 ? 3 : 2;
        // Example: "em694.news.example.com.au" keeps 2 labels ("em694", "news") after taking 3
        // from the end, and "em694" matches the relay pattern, so the domain is returned.
        foreach (var label in labels.Take(Math.Max(0, labels.Length - take)))
        if (MarketingLabels.Contains(label) && label is not ("mail" or "info" or "hello" or "sales" or "shop" or "store")
            // Mail-sending relay subdomains: "em694", "e6665", "news", "mkt".
            || Regex.IsMatch(label, @"^(e|em|news|mkt)\d*$", RegexOptions.IgnoreCase))
            return domain;
        return "";
    }

    /// <summary>
    /// The first keep word found in any of the subjects, lowercased; empty when there is
    /// none. The subject is readable before any decryption.
    /// </summary>
    public static string KeepWord(IEnumerable<string> subjects)
    {
        foreach (var subject in subjects)
        {
            // A subject that times out is skipped and the next one is tried, so one pathological
            // subject cannot block the rest.
            try
            {
                // A null subject is scanned as empty text.
                var match = KeepWords.Match(subject ?? "");
                if (match.Success)
                    return match.Value.ToLowerInvariant();
            }
            catch (RegexMatchTimeoutException) { }
        }

        return "";
    }

    /// <summary>
    /// The same answers, read off an opened message instead of its file — for mail not
    /// yet on disk. Nothing is rendered: the body is only scanned as text.
    /// </summary>
    public static SenderSignals FromMessage(MimeMessage message, string ownDomain = "")
    {
        var address = message.From.Mailboxes.FirstOrDefault()?.Address?.ToLowerInvariant() ?? "";
        var headers = message.Headers;
        // An empty List-Unsubscribe value counts as absent, so only a present, non-empty header
        // proves a link.
        var listUnsubscribe = headers[HeaderId.ListUnsubscribe];
        var unsubscribe = listUnsubscribe != null && listUnsubscribe.Length > 0;
        // A List-Unsubscribe header alone is enough to make it list mail, even without List-Id.
        var list = unsubscribe || headers[HeaderId.ListId] != null;
        var autoSubmitted = (headers["Auto-Submitted"] ?? "").Trim().ToLowerInvariant();
        var precedence = (headers[HeaderId.Precedence] ?? "").Trim().ToLowerInvariant();
        // "Auto-Submitted: no" is the explicit statement that a person sent it, so only other
        // values mark it automated.
        var automated = precedence is "bulk" or "list" or "junk"
                        || autoSubmitted.Length > 0 && autoSubmitted != "no";
        // The first matching header in table order names the service; an empty name means none
        // matched.
        var bulk = BulkHeaders.FirstOrDefault(h => headers[h.Header] != null).Name ?? "";

        // The body is scanned only when the headers gave no unsubscribe link, which saves the
        // regex work.
        if (!unsubscribe)
        {
            // The HTML body is preferred; the plain-text part is scanned only when there is no
            // HTML.
            var body = message.HtmlBody ?? message.TextBody ?? "";
            // Capped at 256 KiB so one very large body cannot stretch the regex scan; wording past
            // the cap is not seen.
            if (body.Length > 262144)
                body = body[..262144];
            // A timeout leaves the link unproven rather than failing the whole read.
            try
            {
                unsubscribe = UnsubscribeText.IsMatch(body);
            }
            catch (RegexMatchTimeoutException) { }
        }

        return new(unsubscribe, MarketingAddress(address, ownDomain), bulk,
            KeepWord([message.Subject ?? ""]), list, automated);
    }

    /// <summary>
    /// The one test that says whether a sender's mail belongs in Other: a list header, an
    /// unsubscribe link or a marketing address, unless a keep word makes it important.
    /// </summary>
    public static bool IsOther(SenderSignals s)
        => !s.Important && (s.ListHeader || s.UnsubscribeLink || s.MarketingAddress.Length > 0);

    /// <summary>
    /// The signals of one message file, read once per path: its headers and body text are
    /// scanned as FromMessage does; the link is the first address of List-Unsubscribe.
    /// </summary>
    internal static FileSignals ReadFile(string file) => fileCache.GetOrAdd(file, path =>
    {
        using var message = MimeMessage.Load(path);
        var signals = FromMessage(message);
        var link = Regex.Match(message.Headers[HeaderId.ListUnsubscribe] ?? "", "<([^>]*)>").Groups[1].Value;
        return new(signals.UnsubscribeLink, signals.ListHeader, signals.AutomatedHeader, signals.BulkService, link);
    });

    public static SenderSignals Read(string file, string address, IEnumerable<string> subjects, string ownDomain = "")
    {
        // The unsubscribe link text in the file is read but not carried into the result.
        var (unsubscribe, list, automated, bulk, unsubscribeLink) = ReadFile(file);
        return new(unsubscribe, MarketingAddress(address, ownDomain), bulk, KeepWord(subjects), list,
            automated);
    }
}
