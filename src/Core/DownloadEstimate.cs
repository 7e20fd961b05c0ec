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
    public TimeSpan? TimeLeftFor(long remaining)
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
        _ => TimeLeftFor(remaining) is { } e ? "About " + FormatDuration(e)
            : PerMinute is null ? "Measuring download speed…"
            : "Unknown: downloads are paused or very slow",
    };

    public string SpeedText() => PerMinute is { } m ? $"{m:N0} messages per minute" : "Measuring…";

    /// <summary>What the account's index holds: messages saved whole and their bytes, messages
    /// saved as headers only, and the server's last reported total (-1 when none). With a folder
    /// name the counts are that folder's.</summary>
    public sealed record StoredCounts(long KnownMessages, long KnownBytes, long HeaderOnlyMessages, long ServerTotal);

    private long headerOnly;
    private StoredCounts? source;
    private long remaining = -1;

    public static StoredCounts FromLocalMetadata(AccountSettings? account, string? folderName) =>
        account is null ? new(0, 0, 0, -1) : Count(account, folderName);

    public static StoredCounts FromStoredSource(AccountSettings account, string? folderName) => Count(account, folderName);

    private static StoredCounts Count(AccountSettings account, string? folder)
    {
        var path = Path.Combine(StorageLayout.Resolve(account), "mail-index.db");
        if (!File.Exists(path)) return new(0, 0, 0, -1);
        using var db = new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = path, Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        db.Open();
        using var c = db.CreateCommand();
        c.CommandText = "SELECT COALESCE(SUM(file_path NOT LIKE '%.header-only'),0), COALESCE(SUM(CASE WHEN file_path NOT LIKE '%.header-only' AND size_bytes>0 THEN size_bytes ELSE 0 END),0), COALESCE(SUM(file_path LIKE '%.header-only'),0) FROM messages WHERE active=1 AND ($f IS NULL OR folder=$f)";
        c.Parameters.AddWithValue("$f", (object?)folder ?? DBNull.Value);
        long known, bytes, headers;
        using (var r = c.ExecuteReader()) { r.Read(); known = r.GetInt64(0); bytes = r.GetInt64(1); headers = r.GetInt64(2); }
        long total = -1;
        c.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='folder_server_counts'";
        if (folder is not null && (long)c.ExecuteScalar()! > 0)
        {
            c.CommandText = "SELECT total FROM folder_server_counts WHERE name=$f AND total>=0";
            if (c.ExecuteScalar() is long stored) total = stored;
        }
        return new(known, bytes, headers, total);
    }

    /// <summary>A count of saved messages; successive counts give the download speed.</summary>
    public void AddKnown(long messages, long bytes) => Add(DateTime.Now, messages);

    public void AddHeaderOnly(long messages) => headerOnly = messages;

    /// <summary>The stored counts of the folder being downloaded; used while the server has not
    /// reported the folder's total in this pass.</summary>
    public void ReplaceSource(StoredCounts counts) => source = counts;

    /// <summary>What is left on the server in the folder being downloaded. A reported folder
    /// count is also the sample that the speed is measured from.</summary>
    public string ForSource(int folderTotal, int folderMessages)
    {
        if (folderTotal > 0) Add(DateTime.Now, folderMessages);
        remaining = folderTotal > 0 ? Math.Max(0, folderTotal - folderMessages)
            : source is { ServerTotal: >= 0 } s ? Math.Max(0, s.ServerTotal - s.KnownMessages) : -1;
        return remaining < 0 ? "Unknown until the server reports folder totals"
            : $"{remaining:N0} messages" + (headerOnly > 0 ? $" ({headerOnly:N0} saved as headers only)" : "");
    }

    public string Speed => SpeedText();

    /// <summary>Time left for what ForSource last found on the server.</summary>
    public string TimeLeft => TimeLeftText(remaining);
}
