namespace DesktopMail.Core;

/// <summary>
/// Estimate when a sync will finish from observed download progress.
///
/// The estimator looks at the last five minutes of samples and reports a rate near zero as
/// "downloads paused" rather than dividing by an invented rate. A count that goes down starts
/// a new set of samples.
/// </summary>
public sealed class DownloadEstimate
{
    private readonly List<(DateTime when, long downloaded)> samples = [];
    public TimeSpan Window { get; init; } = TimeSpan.FromMinutes(5);
    public DateTime? Started { get; private set; }

    /// <summary>Feed the server's current Downloaded count for the active folder.</summary>
    public void Add(DateTime at, long downloaded)
    {
        // Negative counts are ignored entirely and do not set Started.
        if (downloaded < 0) return;
        Started ??= at;
        // Mixing samples from before and after a reset would give a negative rate, so the old ones
        // are discarded.
        if (samples.Count > 0 && downloaded < samples[^1].downloaded) samples.Clear(); // counter moved backwards: new epoch
        samples.Add((at, downloaded));
        while (samples.Count > 2 && at - samples[0].when > Window) samples.RemoveAt(0);
    }

    public void Reset()
    {
        samples.Clear();
        Started = null;
    }

    /// <summary>Messages fetched per minute; null until there are two samples far enough apart to mean something.</summary>
    public double? PerMinute
    {
        get
        {
            if (samples.Count < 2) return null;
            TimeSpan span = samples[^1].when - samples[0].when;
            // Samples under 20 seconds apart are too close for a steady rate, so the value stays
            // unknown.
            if (span < TimeSpan.FromSeconds(20)) return null;
            // Example: 300 messages over 2.5 minutes gives 120 per minute.
            return (samples[^1].downloaded - samples[0].downloaded) / span.TotalMinutes;
        }
    }

    /// <summary>Time left for <paramref name="remaining"/> messages at the recent rate; null while unknown (no rate yet, or downloads paused).</summary>
    public TimeSpan? TimeLeft(long remaining)
    {
        if (remaining <= 0) return TimeSpan.Zero;
        // Below 0.05 messages per minute (one message in 20 minutes) downloads count as paused,
        // and no estimate is given.
        if (PerMinute is not { } m || m < 0.05) return null;
        double minutes = remaining / m;
        // An estimate beyond 30 days is reported as unknown rather than as a huge span.
        return minutes > TimeSpan.FromDays(30).TotalMinutes ? null : TimeSpan.FromMinutes(minutes);
    }

    public static string FormatDuration(TimeSpan span)
    {
        if (span < TimeSpan.FromMinutes(1)) return "less than a minute";
        // Rounds up, so 1 minute 10 seconds shows as "2 min".
        if (span < TimeSpan.FromHours(1)) return $"{(int)Math.Ceiling(span.TotalMinutes)} min";
        if (span < TimeSpan.FromDays(1)) return $"{(int)span.TotalHours} h {span.Minutes} min";
        return $"{(int)span.TotalDays} d {span.Hours} h";
    }

    public string TimeLeftText(long remaining) => remaining switch
    {
        0 => "Done",
        < 0 => "Unknown until the server reports folder totals",
        _ => TimeLeft(remaining) is { } e ? "About " + FormatDuration(e)
            : PerMinute is null ? "Measuring download speed…"
            : "Unknown: downloads are paused or very slow",
    };

    public string SpeedText() => PerMinute is { } m ? $"{m:N0} messages per minute" : "Measuring…";
}
