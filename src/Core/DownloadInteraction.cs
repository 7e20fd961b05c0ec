namespace DesktopMail.Core;

using System.Collections.Concurrent;

/// <summary>
/// Keeps ordinary reading from competing with a full first-time download.
///
/// The foreground reader touches its mailbox before it needs the same IMAP session or the
/// SQLite writer. Big-sync work in that mailbox yields between small batches for a short grace
/// period, once per interval at most. Large folders therefore still finish; small pauses do not.
/// </summary>
internal static class DownloadInteraction
{
    private static readonly ConcurrentDictionary<string, DateTimeOffset> Until = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, DateTimeOffset> LastYield = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The reader's claim lasts 2 seconds and must be renewed by touching again; keys ignore case.
    /// </summary>
    internal static void Touch(string root) =>
        Until[root] = DateTimeOffset.UtcNow.AddSeconds(2);

    internal static void Clear(string root) => Until.TryRemove(root, out _);

    internal static Task YieldThrottledAsync(string root, CancellationToken ct)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Within 5 seconds of the last yield the call returns at once and only honours
        // cancellation, so a long sync is not slowed on every batch.
        if (LastYield.TryGetValue(root, out DateTimeOffset last) && now - last < TimeSpan.FromSeconds(5))
        {
            ct.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }
        LastYield[root] = now;
        return YieldAsync(root, ct);
    }

    internal static async Task YieldAsync(string root, CancellationToken ct)
    {
        // Caps one wait at 2 seconds even if the reader keeps touching, so bulk download always
        // makes progress.
        DateTimeOffset limit = DateTimeOffset.UtcNow.AddSeconds(2);
        while (Until.TryGetValue(root, out DateTimeOffset end)
            && DateTimeOffset.UtcNow < end
            && DateTimeOffset.UtcNow < limit)
        {
            // Polls every 100 ms; cancellation surfaces here as TaskCanceledException.
            await Task.Delay(100, ct).ConfigureAwait(false);
        }
        ct.ThrowIfCancellationRequested();
    }
}
