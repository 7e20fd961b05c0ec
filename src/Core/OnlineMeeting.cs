using System.Net;
using System.Text.RegularExpressions;

namespace DesktopMail.Core;

/// <summary>A join link for an online meeting, with the provider that runs it.</summary>
public sealed record OnlineMeetingLink(string Url, string Provider, string JoinLabel);

/// <summary>Finds the join link of an online meeting in a message or calendar item.</summary>
public static class OnlineMeeting
{
    static readonly (string Provider, Regex Pattern)[] Providers =
    [
        ("Teams", new(@"https://teams\.(microsoft|live)\.com/(l/meetup-join|meet)/[^\s""'<>]+", RegexOptions.IgnoreCase)),
        ("Zoom", new(@"https://([a-z0-9-]+\.)?zoom\.us/(j|my|w)/[^\s""'<>]+", RegexOptions.IgnoreCase)),
        ("Google Meet", new(@"https://meet\.google\.com/[a-z]+-[a-z]+-[a-z]+", RegexOptions.IgnoreCase)),
        ("Webex", new(@"https://[a-z0-9-]+\.webex\.com/[^\s""'<>]+", RegexOptions.IgnoreCase)),
    ];

    /// <summary>Opens a join link; the program sets it (the shell on Windows).</summary>
    public static Action<string>? Open { get; set; }

    /// <summary>The first join link in the text (plain or HTML), or null.</summary>
    public static OnlineMeetingLink? Find(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        foreach (var (provider, pattern) in Providers)
            if (pattern.Match(text) is { Success: true } match)
                return new(WebUtility.HtmlDecode(match.Value), provider, $"Join {provider} meeting");
        return null;
    }

    /// <summary>The join link of a stored calendar item (its folded lines joined and unescaped).</summary>
    public static OnlineMeetingLink? FromFile(string file)
    {
        if (file.Length == 0 || !File.Exists(file)) return null;
        var text = Regex.Replace(File.ReadAllText(file), "\\r?\\n[ \\t]", "").Replace("\\n", "\n").Replace("\\,", ",").Replace("\\;", ";");
        return Find(text);
    }
}
