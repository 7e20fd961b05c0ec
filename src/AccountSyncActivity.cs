namespace DesktopMail;

/// <summary>
/// One row of the sync activity views: either the latest progress of one folder of an account, or
/// (Summary) the account's own line with its saved totals. The display properties are what the
/// activity grid binds.
/// </summary>
internal sealed class AccountSyncActivity(DateTime time, string folder, string state, string detail, long downloaded, long total)
{
    public DateTime Time { get; } = time;
    public string Folder { get; } = folder;
    public string State { get; } = state;
    public string Detail { get; } = detail;
    public long Downloaded { get; } = downloaded;
    /// <summary>Negative while the total is not known.</summary>
    public long Total { get; } = total;
    public string Account { get; set; } = "";
    public string Identity { get; set; } = "";
    /// <summary>Recorded during a receive of all accounts, which checks for recent mail only.</summary>
    public bool RecentOnly { get; set; }
    public bool Summary { get; init; }
    /// <summary>On a summary line: mail still on the server, negative when not known.</summary>
    public long Remaining { get; init; } = -1;
    public bool CanCollapse { get; set; }
    public bool Collapsed { get; set; }

    public string TimeDisplay => Time == DateTime.MinValue ? "—" : Time.ToString("HH:mm:ss");
    public string TotalDisplay => Total >= 0 ? Total.ToString("N0") : Summary ? "Unknown" : "";
    public string SummaryDownloadedDisplay => Summary ? Downloaded.ToString("N0") : "";
    public string RemainingDisplay => Remaining >= 0 ? Remaining.ToString("N0") : Summary ? "Unknown" : "";
    public string ProcessedDisplay => Summary ? "" : Total > 0 ? $"{Math.Max(0, Downloaded):N0} / {Total:N0}"
        : Downloaded > 0 ? Downloaded.ToString("N0") : "";
    public double CompletionPercent => Total > 0 ? Math.Min(100, Math.Max(0, Downloaded) * 100.0 / Total) : Total == 0 ? 100 : 0;
    public bool ProgressIndeterminate => Summary && Total < 0 && State == "Downloading";
    public string CompletionDisplay => Total >= 0 ? $"{CompletionPercent:0}%" : "Unknown";
    public string ExpandGlyph => !CanCollapse ? "" : Collapsed ? "▸" : "▾";
}
