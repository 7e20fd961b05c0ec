using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DesktopMail.Core;

/// <summary>
/// Writes the organizer's own calendar item to Microsoft 365 through Microsoft
/// Graph, at <c>/me/events</c>.
///
/// <para>
/// The token comes from <see cref="Microsoft365Auth"/>, acquired silently with
/// <see cref="WriteScopes"/>, unless a session is supplied.
/// </para>
/// </summary>
public sealed class GraphCalendarWriter
{
    private readonly AccountSettings _account;
    private readonly GraphSession? _session;

    public GraphCalendarWriter(AccountSettings account, GraphSession? session = null)
    {
        _account = account;
        _session = session;
    }

    /// <summary>
    /// A session that acquires its token silently with the calendar write scopes.
    /// </summary>
    public static GraphSession WriteSession(AccountSettings account) =>
        new(account, null, async ct =>
            (await Microsoft365Auth.AcquireAsync(account, interactive: false, ct, WriteScopes)
                .ConfigureAwait(false)).AccessToken);

    /// <summary>
    /// The Graph id behind a calendar file, or <c>null</c> when it did not come
    /// from Graph. The resource's <see cref="DavResource.Url"/> carries it past
    /// the prefix, so nothing here needs to know what a resource is.
    /// </summary>
    public static string? EventId(DavResource? resource) =>
        resource != null && resource.Url.StartsWith("graph:event:", System.StringComparison.Ordinal)
            ? resource.Url["graph:event:".Length..]
            : null;

    /// <summary>The Teams join address of the last write, when Teams accepted it.</summary>
    public string? JoinUrl { get; private set; }

    /// <summary>Creates the event; returns its Graph id.</summary>
    public async Task<string> CreateAsync(GroupwareEdit edit, CancellationToken ct)
    {
        // Run disposes the session only when it built one itself, so a supplied session stays open
        // for the caller.
        var created = await Run(s => s.JsonAsync(HttpMethod.Post, "me/events", ct, Body(edit)), ct)
            .ConfigureAwait(false);
        JoinUrl = TeamsJoinUrl(created);
        // An empty string comes back when the response carries no id.
        return GraphOrganizerService.Text(created, "id", "");
    }

    /// <summary>
    /// Patches every field the settings sheet sets, so a reminder taken off, a
    /// location cleared or an attendee removed actually lands - a PATCH body with
    /// only the values that happen to be set would leave the rest as they were.
    /// </summary>
    public async Task UpdateAsync(string id, GroupwareEdit edit, CancellationToken ct)
    {
        var updated = await Run(s =>
                s.JsonAsync(HttpMethod.Patch, "me/events/" + GraphSession.Id(id), ct, Body(edit)), ct)
            .ConfigureAwait(false);
        // This is reset on every update, so it becomes null when the patched event has no Teams
        // link.
        JoinUrl = TeamsJoinUrl(updated);
    }

    /// <summary>
    /// The Teams join address on a Graph event, when it has one.
    ///
    /// Read from the event's <c>onlineMeeting</c> join address, falling back to
    /// <c>onlineMeetingUrl</c>; only a Teams link is returned.
    /// </summary>
    public static string? TeamsJoinUrl(JsonElement e)
    {
        // Covers the default element DeleteAsync hands back, whose kind is Undefined, and any
        // non-object reply.
        if (e.ValueKind != JsonValueKind.Object) return null;

        var url = e.TryGetProperty("onlineMeeting", out var om)
                  && om.ValueKind == JsonValueKind.Object
            ? GraphOrganizerService.Text(om, "joinUrl", "")
            : "";
        // The nested join address wins, and the flat field is read only when that is missing or
        // empty.
        if (url.Length == 0) url = GraphOrganizerService.Text(e, "onlineMeetingUrl", "");

        // A link from any other provider yields null, not its address.
        return OnlineMeeting.Find(url) is { Provider: "Teams" } link ? link.Url : null;
    }

    public Task DeleteAsync(string id, CancellationToken ct) =>
        Run(async s =>
        {
            using var r = await s.RequestAsync(HttpMethod.Delete, "me/events/" + GraphSession.Id(id), ct)
                .ConfigureAwait(false);
            // The delete has no body to read, so a default element lets it share Run's signature.
            return default(JsonElement);
        }, ct);

    /// <summary>Sets or clears the event's own reminder.</summary>
    public Task SetReminderAsync(string id, int? minutes, CancellationToken ct) =>
        Run(s => s.JsonAsync(HttpMethod.Patch, "me/events/" + GraphSession.Id(id), ct,
            minutes is int m
                ? new Dictionary<string, object?> { ["isReminderOn"] = true, ["reminderMinutesBeforeStart"] = m }
                : new Dictionary<string, object?> { ["isReminderOn"] = false }), ct);

    private async Task<JsonElement> Run(System.Func<GraphSession, Task<JsonElement>> call, CancellationToken ct)
    {
        // Only a session created here is disposed, even when the call throws.
        var own = _session == null;
        var s = _session ?? WriteSession(_account);
        try { return await call(s).ConfigureAwait(false); }
        finally { if (own) s.Dispose(); }
    }

    /// <summary>
    /// The event as Graph wants it. The time zone rides along because a wall-clock
    /// string on its own is ambiguous to Graph, which would otherwise assume UTC.
    /// </summary>
    public static Dictionary<string, object?> Body(GroupwareEdit e)
    {
        // All-day stamps drop the time of day. The invariant culture keeps the digits and
        // separators fixed whatever the user's locale.
        string Stamp(System.DateTime t) =>
            (e.AllDay ? t.Date : t).ToString("yyyy-MM-dd'T'HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture);

        // Equal start and end are rejected too, and this happens before anything is built.
        if (e.End <= e.Start)
            throw new System.ArgumentException("End must be after start.");

        // Both ends carry the machine's local zone id, so the wall-clock strings are read in that
        // zone.
        var tz = System.TimeZoneInfo.Local.Id;
        var item = new Dictionary<string, object?>
        {
            ["subject"] = e.Title,
            ["body"] = new Dictionary<string, object?> { ["contentType"] = "text", ["content"] = e.Notes ?? "" },
            ["location"] = new Dictionary<string, object?> { ["displayName"] = e.Location ?? "" },
            ["isAllDay"] = e.AllDay,
            ["start"] = new Dictionary<string, object?> { ["dateTime"] = Stamp(e.Start), ["timeZone"] = tz },
            // Graph's all-day end is exclusive, so an all-day end that falls
            // inside a day goes out as midnight of the day after.
            ["end"] = new Dictionary<string, object?>
            {
                ["dateTime"] = Stamp(e.AllDay && e.End.TimeOfDay != System.TimeSpan.Zero
                    ? e.End.Date.AddDays(1) : e.End),
                ["timeZone"] = tz
            },
        };

        // When ShowAs is null the field is left out. Any value other than the three named ones is
        // sent as busy.
        if (e.ShowAs is { } showAs)
            item["showAs"] = showAs switch
            {
                "Free" => "free",
                "Tentative" => "tentative",
                "OOF" => "oof",
                _ => "busy"
            };

        // The reminder is switched off only when UpdateReminder asks for it; otherwise the field
        // is absent and Graph keeps its current reminder.
        if (e.ReminderMinutes is int reminder)
            (item["isReminderOn"], item["reminderMinutesBeforeStart"]) = (true, reminder);
        else if (e.UpdateReminder)
            item["isReminderOn"] = false;

        // Required attendees come before optional ones, addresses that MimeKit cannot parse are
        // dropped, and duplicates are kept.
        var attendees = (e.RequiredAttendees ?? System.Array.Empty<string>())
            .Select(a => (Address: a, Type: "required"))
            .Concat((e.OptionalAttendees ?? System.Array.Empty<string>())
                .Select(a => (Address: a, Type: "optional")))
            .Where(x => MimeKit.MailboxAddress.TryParse(x.Address, out _))
            .Select(x =>
            {
                // The parse is repeated because the filter throws its result away, and the filter
                // guarantees that m is not null here.
                MimeKit.MailboxAddress.TryParse(x.Address, out var m);
                return (Dictionary<string, object?>)new()
                {
                    ["emailAddress"] = new Dictionary<string, object?>
                    {
                        ["address"] = m!.Address, ["name"] = m.Name ?? ""
                    },
                    ["type"] = x.Type
                };
            })
            .ToArray();
        // The key is sent only when at least one address parsed.
        if (attendees.Length > 0) item["attendees"] = attendees;

        // Asks Graph to attach a Teams meeting to the event.
        if (e.TeamsMeeting)
        {
            // Both fields are needed for Graph to create a Teams meeting, and the join link comes
            // back in the response.
            item["isOnlineMeeting"] = true;
            item["onlineMeetingProvider"] = "teamsForBusiness";
        }

        return item;
    }

    /// <summary>The scopes the calendar write asks for.</summary>
    public static readonly string[] WriteScopes = ["User.Read", "Calendars.ReadWrite"];
}
