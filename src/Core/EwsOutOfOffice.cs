using HtmlAgilityPack;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace DesktopMail.Core;

/// <summary>
/// The Exchange out-of-office settings of the own mailbox (GetUserOofSettings/SetUserOofSettings):
/// a switched-on, possibly time-limited automatic reply, the message text sent inside the
/// organization and outside it. Start and stop times are shown in local time and sent in UTC.
/// </summary>
public static class EwsOutOfOffice
{
    private static readonly XNamespace M = EwsSession.M, T = EwsSession.T;

    /// <summary>The SOAP request <c>&lt;GetUserOofSettingsRequest&gt;</c> for the own mailbox.</summary>
    public static XElement GetRequest(string mailbox) => new(M + "GetUserOofSettingsRequest",
        new XElement(T + "Mailbox", new XElement(T + "Address", mailbox)));

    /// <summary>The SOAP request <c>&lt;SetUserOofSettingsRequest&gt;</c> with the reply state, the
    /// message and the start and stop times. Both replies
    /// (internal and external) carry the same message — one consistent reply either way.</summary>
    public static XElement SetRequest(string mailbox, OutOfOfficeSettings settings)
    {
        // Equal start and end times are rejected too. The range must be non-empty.
        if (settings.Scheduled && settings.EndLocal <= settings.StartLocal)
            throw new ArgumentException("The end time must be after the start time.");

        var text = settings.Message.Trim();
        // An empty message is sent as an empty Message, not as an empty HTML document, so reading
        // it back gives "".
        var html = text.Length == 0 ? "" : ToHtml(text);
        var user = new XElement(T + "UserOofSettings",
            new XElement(T + "OofState", settings.Enabled ? settings.Scheduled ? "Scheduled" : "Enabled" : "Disabled"),
            new XElement(T + "ExternalAudience", "All"));
        var start = settings.Scheduled ? settings.StartLocal : DateTime.Now;
        // Duration is sent in every state. Outside Scheduled, the times are only a one-day window
        // starting now, and the stored state alone decides whether the reply is on.
        var end = settings.Scheduled ? settings.EndLocal : DateTime.Now.AddDays(1);
        user.Add(new XElement(T + "Duration",
            new XElement(T + "StartTime", Utc(start)),
            new XElement(T + "EndTime", Utc(end))));
        user.Add(new XElement(T + "InternalReply", new XElement(T + "Message", html)),
                 new XElement(T + "ExternalReply", new XElement(T + "Message", html)));
        return new XElement(M + "SetUserOofSettingsRequest",
            new XElement(T + "Mailbox", new XElement(T + "Address", mailbox)), user);
    }

    private static XElement? El(XElement? parent, string name) => parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name);

    /// <summary>A local time as the server expects it on the wire. EWS parses time zoneless times
    /// against its own process time zone (always UTC), so the time is sent in UTC.</summary>
    private static string Utc(DateTime local) => DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    /// <summary>The automatic reply settings the reply body answers to a GetUserOofSettings request,
    /// or null for the answer to a SetUserOofSettings request.</summary>
    public static OutOfOfficeSettings? Parse(XElement body, string operation)
    {
        var response = El(body, operation + "Response")
            ?? throw new InvalidDataException("The server did not answer the automatic reply request.");
        var message = El(response, "ResponseMessage")
            ?? throw new InvalidDataException("The server did not confirm the automatic reply request.");
        // A response with no code is treated as a failure, so it never passes as success.
        string code = (string?)El(message, "ResponseCode") ?? "MissingResponseCode";
        if ((string?)message.Attribute("ResponseClass") != "Success" || code != "NoError")
            throw new EwsException(code);
        if (operation != "GetUserOofSettings")
            return null;
        var oof = El(response, "OofSettings") ?? throw new InvalidDataException("The server sent no automatic reply settings.");
        // An unreadable or missing time becomes local midnight today. Readable times are taken as
        // UTC and shown in local time.
        DateTime Time(string name) => DateTime.TryParse((string?)El(El(oof, "Duration"), name), null,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
            ? DateTime.SpecifyKind(t, DateTimeKind.Utc).ToLocalTime() : DateTime.Today;

        string state = (string?)El(oof, "OofState") ?? "Disabled";
        var internalMessage = (string?)El(El(oof, "InternalReply"), "Message") ?? "";
        // A blank internal message falls back to the external one, so a reply set with only the
        // external text still shows up for editing.
        string encoded = internalMessage.Trim().Length != 0 ? internalMessage
            : ((string?)El(El(oof, "ExternalReply"), "Message") ?? "");
        var start = Time("StartTime");
        var end = Time("EndTime");
        // A missing or inverted range becomes one day from the start. Settings read here therefore
        // always pass the end-after-start check in SetRequest when they are saved back as
        // Scheduled.
        if (end <= start) end = start.AddDays(1);
        return new OutOfOfficeSettings(!state.Equals("Disabled", StringComparison.OrdinalIgnoreCase),
            state.Equals("Scheduled", StringComparison.OrdinalIgnoreCase), start, end, ToText(encoded));
    }

    /// <summary>Fetches the automatic reply settings.</summary>
    public static async Task<OutOfOfficeSettings> GetAsync(AccountSettings account, CancellationToken ct, EwsSession? session = null)
    {
        // A session created here is disposed when the call ends. A session passed in by the caller
        // stays open.
        using var owned = session == null ? new EwsSession(account, null) : null;   // caller without an EWS session: one-shot request
        var active = session ?? owned!;
        var body = await active.CallBodyAsync(GetRequest(account.EmailAddress), ct).ConfigureAwait(false);
        // For GetUserOofSettings, Parse returns settings or throws, so the value is never null
        // here.
        return Parse(body, "GetUserOofSettings")!;
    }

    /// <summary>Saves the automatic reply settings.</summary>
    public static async Task SetAsync(AccountSettings account, OutOfOfficeSettings settings, CancellationToken ct, EwsSession? session = null)
    {
        using var owned = session == null ? new EwsSession(account, null) : null;   // caller without an EWS session: one-shot request
        var active = session ?? owned!;
        var body = await active.CallBodyAsync(SetRequest(account.EmailAddress, settings), ct).ConfigureAwait(false);
        Parse(body, "SetUserOofSettings");
    }

    /// <summary>
    /// The plain message text an Exchange automatic reply is displayed and edited in. Exchange
    /// stores HTML and returns it either as the HTML itself or, as Outlook does, as the encoded
    /// text of it. A text without any markup is taken over as it is.
    /// </summary>
    public static string ToText(string message)
    {
        // Markup-free text is treated as the encoded form. It is only entity-decoded and never
        // parsed as HTML.
        if (!message.Contains('<'))
            return WebUtility.HtmlDecode(message).Trim();
        var document = new HtmlDocument();
        document.LoadHtml(message);
        // Script, style and head content would otherwise appear as message text.
        foreach (var node in document.DocumentNode.SelectNodes("//script|//style|//head") ?? Enumerable.Empty<HtmlNode>())
            node.Remove();
        var text = new StringBuilder();
        void Walk(HtmlNode node)
        {
            foreach (var child in node.ChildNodes)
            {
                if (child.NodeType == HtmlNodeType.Text)
                    text.Append(WebUtility.HtmlDecode(child.InnerText).Replace("\r", "").Replace("\n", " "));
                else if (child.Name == "br")
                    text.Append('\n');
                else
                {
                    bool block = child.Name is "p" or "div" or "li" or "tr" or "h1" or "h2" or "h3";
                    // A line break is added before a block only if the text does not already end
                    // in one, so blocks that follow each other do not leave blank lines. For
                    // example, "<div>a</div><div>b</div>" gives "a\nb\n", which ends up as "a" and
                    // "b" on two lines.
                    if (block && text.Length > 0 && text[^1] != '\n')
                        text.Append('\n');
                    Walk(child);
                    if (block)
                        text.Append('\n');
                }
            }
        }
        Walk(document.DocumentNode);
        // Non-breaking spaces become plain spaces, and each line loses its trailing spaces before
        // the lines are joined with the platform line separator.
        return string.Join(Environment.NewLine, text.ToString().Replace('\u00A0', ' ').Split('\n').Select(l => l.TrimEnd())).Trim();
    }

    /// <summary>
    /// The HTML reply Exchange displays and Outlook accepts for a plain message text: the lines
    /// separated by line breaks, the text encoded, nothing else.
    /// </summary>
    public static string ToHtml(string text) =>
        "<html><body><div>" + string.Join("<br>", text.Replace("\r\n", "\n").Split('\n').Select(WebUtility.HtmlEncode)) + "</div></body></html>";
}
