using System.IO;

namespace DesktopMail.Core;

/// <summary>
/// Pauses downloading before the data volume runs out of room, keeping a margin of free space
/// on the volume. Downloading continues on its own once there's room again. GB = 1024^3.
/// </summary>
public static class DiskSpaceGuard
{
    /// <summary>
    /// 1L keeps the shift in 64-bit arithmetic; 1 &lt;&lt; 30 on an int would leave no room for the
    /// 20 GB cap.
    /// </summary>
    private const long GB = 1L << 30;

    /// <summary>Pause threshold: the larger of a 2 GB floor and 10% of the volume's total size (capped at 20 GB).</summary>
    public static long MinimumFree(long total) => Math.Max(2L * GB, Math.Min(20L * GB, total / 10));

    /// <summary>(available bytes, total volume bytes) for the volume holding <paramref name="path"/>.</summary>
    public static Func<string, (long Free, long Total)> Probe = path =>
    {
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!);
        return (drive.AvailableFreeSpace, drive.TotalSize);
    };

    /// <summary>The user-facing reason downloads are paused, or null when there's room.</summary>
    public static string? LowSpaceMessage(string path)
    {
        (long free, long total) probed;
        try { probed = Probe(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
        {
            // A failed probe reports "room", so an unreadable or missing drive never stops
            // downloads.
            return null; // can't tell; never pause on a guess
        }
        long threshold = MinimumFree(probed.total);
        if (probed.free >= threshold) return null;
        // Drops the trailing backslash so the message shows "C:" rather than "C:\".
        string root = Path.GetPathRoot(Path.GetFullPath(path))?.TrimEnd('\\') ?? path;
        return $"Downloads paused: only {probed.free / (double)GB:0.#} GB free on {root} (Quatevik keeps at least {threshold / (double)GB:0} GB free). " +
               "Free up space or move this account's mail to a larger drive. Downloaded mail and saved progress are kept; downloads continue by themselves when there is room.";
    }
}

/// <summary>Thrown when the data volume has fallen below <see cref="DiskSpaceGuard.MinimumFree"/>.</summary>
public sealed class DiskSpaceLowException(string message) : IOException(message);
