/*
 * Resolves iCalendar TZID values to system time zones and rewrites a document's TZIDs to IANA IDs.
 * Find tries a cached lookup against system zones by ID or name, then, when a document is
 * supplied, a fixed-offset match taken from that document's VTIMEZONE block. Normalize collects
 * every TZID, resolves each through Find, and replaces only the names whose IANA ID differs.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace DesktopMail.Core;

public static class CalendarTimeZones
{
    /// <summary>
    /// Null results are cached too, so an unknown name is not searched again; the document fallback
    /// is never cached because it depends on the document.
    /// </summary>
    private static readonly ConcurrentDictionary<string, TimeZoneInfo?> Cache = new(StringComparer.OrdinalIgnoreCase);
    public static TimeZoneInfo? Find(string tzid, string? document = null)
    {
        tzid = tzid.Trim().Trim('"').Trim();
        if (tzid.Length == 0) return null;
        var zone = Cache.GetOrAdd(tzid, Resolve);
        return zone ?? (document is not null ? FromDefinition(tzid, document) : null);
    }
    private static TimeZoneInfo? Resolve(string tzid)
    {
        if (TimeZoneInfo.TryFindSystemTimeZoneById(tzid, out var exact)) return exact;
        // GMT becomes UTC and any leading "(UTC...)" label is stripped, so a name like
        // "(GMT+01:00) Some City" is compared with display names whose UTC labels are stripped the
        // same way.
        var target = Regex.Replace(tzid.Replace("GMT", "UTC"), @"^\(UTC[^)]*\)\s*", "").Trim();
        foreach (var zone in TimeZoneInfo.GetSystemTimeZones())
        {
            var display = Regex.Replace(zone.DisplayName, @"^\(UTC[^)]*\)\s*", "").Trim();
            if (display.Equals(target, StringComparison.OrdinalIgnoreCase)
                || zone.DisplayName.Equals(tzid, StringComparison.OrdinalIgnoreCase)
                || zone.StandardName.Equals(tzid, StringComparison.OrdinalIgnoreCase)
                || zone.DaylightName.Equals(tzid, StringComparison.OrdinalIgnoreCase)) return zone;
        }
        return null;
    }
    private static TimeZoneInfo? FromDefinition(string tzid, string document)
    {
        var lines = GroupwareEditor.Lines(document);
        for (var i = 0; i < lines.Length; i++)
        {
            if (!lines[i].Equals("BEGIN:VTIMEZONE", StringComparison.OrdinalIgnoreCase)) continue;
            var end = Array.FindIndex(lines, i, l => l.Equals("END:VTIMEZONE", StringComparison.OrdinalIgnoreCase));
            if (end < 0) return null;
            // The slice stops before the END line; when the TZID does not match, i jumps to end
            // and scanning resumes after this block.
            var block = lines[i..end];
            if (!block.Any(l => l.StartsWith("TZID:", StringComparison.OrdinalIgnoreCase)
                && l[5..].Trim('"').Equals(tzid, StringComparison.OrdinalIgnoreCase))) { i = end; continue; }
            // A daylight transition is a historical RRULE; never substitute today's equal current offset.
            if (block.Any(l => l.Equals("BEGIN:DAYLIGHT", StringComparison.OrdinalIgnoreCase))) return null;
            var offsets = block.Where(l => l.StartsWith("TZOFFSETTO:", StringComparison.OrdinalIgnoreCase))
                .Select(l => l[11..].Trim()).Distinct().ToArray();
            // A zone without daylight rules is only used when all its TZOFFSETTO values agree; two
            // different offsets give null.
            if (offsets.Length != 1) return null;
            var match = Regex.Match(offsets[0], @"^([+-])(\d{2})(\d{2})");
            if (!match.Success) return null;
            // Only sign, hours and minutes are read, so "+0530" becomes 5:30 and "-0800" becomes
            // -8:00.
            var offset = new TimeSpan(int.Parse(match.Groups[2].Value), int.Parse(match.Groups[3].Value), 0);
            if (match.Groups[1].Value == "-") offset = -offset;
            // Takes the first system zone with that base offset and no daylight saving, so the
            // match carries only the offset.
            return TimeZoneInfo.GetSystemTimeZones().FirstOrDefault(z => z.BaseUtcOffset == offset && !z.SupportsDaylightSavingTime);
        }
        return null;
    }
    private static string? IanaId(TimeZoneInfo zone)
        => zone.HasIanaId ? zone.Id
            : TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana) ? iana : null;

    /// <summary>Maps Windows zone names to portable IANA IDs.</summary>
    public static string Normalize(string raw)
    {
        if (raw.IndexOf("TZID", StringComparison.OrdinalIgnoreCase) < 0) return raw;
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match match in Regex.Matches(raw, @"TZID[=:](""[^""]*""|[^;:\r\n]*)", RegexOptions.IgnoreCase))
            names.Add(match.Groups[1].Value.Trim('"').Trim());
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var name in names)
        {
            if (name.Length == 0) continue;
            // A name containing a slash that already resolves as a system ID is left unchanged.
            if (name.Contains('/') && TimeZoneInfo.TryFindSystemTimeZoneById(name, out _)) continue;
            var zone = Find(name, raw);
            if (zone is null) continue;
            var iana = IanaId(zone);
            if (iana is not null && iana != name) map[name] = iana;
        }
        if (map.Count == 0) return raw;
        // The rewrite runs only when at least one name maps, on lines rejoined with CRLF; the
        // matched separator is kept and quotes are dropped, so TZID="name" becomes TZID=iana-id.
        return Regex.Replace(string.Join("\r\n", GroupwareEditor.Lines(raw)), @"TZID([=:])(""[^""]*""|[^;:\r\n]*)", m =>
        {
            var tzid = m.Groups[2].Value.Trim('"').Trim();
            return map.TryGetValue(tzid, out var target) ? "TZID" + m.Groups[1].Value + target : m.Value;
        }, RegexOptions.IgnoreCase);
    }
}
