using System.Net.Http;
using System.Text.Json;

namespace DesktopMail.Core;

/// <summary>
/// Result of CalDAV calendar and CardDAV address-book discovery:
/// the calendar and contacts collection URLs found, if any, and a status text.
/// </summary>
public sealed record DiscoveredDavEndpoints(string? CalendarUrl, string? ContactsUrl, string Status);
