/*
 * Runs a long-lived push loop for an EAS account. It opens a session, picks the enabled mail
 * folders, synchronizes them once, then keeps sending Ping for those folder ids and turns each
 * reply into a heartbeat, changed folders or a folder-reload request through Interpret. Changed
 * folders go to the caller's synchronize callback. A folder-reload reply or an error makes the
 * outer loop open a new session, after a doubling delay when an error occurred. The heartbeat
 * value carries across reconnects.
 */
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;

using MimeKit;

namespace DesktopMail.Core;

public sealed record EasPushResult(string[] ChangedFolders, int Heartbeat,
    bool RefreshFolders = false);

public static class EasPush {
    private const int Ping = 13;
    private const int PingPing = 5;
    private const int PingStatus = 7;
    private const int PingHeartbeatInterval = 8;
    private const int PingFolders = 9;
    private const int PingFolder = 10;

    private const int HeartbeatMinimum = 30;
    private const int HeartbeatMaximum = 3540;
    private const int DefaultHeartbeat = 60;
    private const int MinimumPingIntervalMilliseconds = 1000;

    /// <summary>
    /// Example: folders Inbox, Sent and Drafts give "Checking mail: Inbox, Sent…". The unread-count
    /// wording appears only when InboxFirstDownloads is on and no folder has type "2" or is named
    /// OpenMailFolder.
    /// </summary>
    public static string ActivityDescription(AccountSettings account, IReadOnlyList<EasFolder> folders) {
        if (folders.Count == 0) {
            return "Waiting for new mail";
        }
        var partialReceiptSync = account.InboxFirstDownloads &&
            folders.All(f => f.Type != "2" && f.Name != account.OpenMailFolder);
        var names = string.Join(", ", folders.Take(2).Select(f => f.Name)) + (folders.Count > 2 ? "…" : "");
        return (partialReceiptSync ? "Checking unread counts: " : "Checking mail: ") + names;
    }

    /// <summary>
    /// Maps a decoded Ping reply by status. "1" keeps the heartbeat with no changes, and "2"
    /// returns the changed folders. "5" adopts the server's heartbeat if it is in range and
    /// differs, and "7" asks for a folder reload. "6" throws NotSupportedException, which stops
    /// WatchAsync; any other status throws IOException, which WatchAsync retries.
    /// </summary>
    public static EasPushResult Interpret(XElement response, IReadOnlyCollection<string> watched, int heartbeat) {
        if (response.Name != EasWire.Name(Ping, PingPing)) {
            throw new InvalidDataException("Unexpected EAS push response.");
        }
        var status = (string?)response.Element(EasWire.Name(Ping, PingStatus));
        if (status == "1") {
            return new EasPushResult([], heartbeat);
        }
        if (status == "2") {
            // Duplicate ids are merged, and a "2" reply with no folders or with an id not in
            // watched is rejected.
            var changed = response.Element(EasWire.Name(Ping, PingFolders))?
                .Elements(EasWire.Name(Ping, PingFolder)).Select(f => f.Value).Distinct(StringComparer.Ordinal)
                .ToArray() ?? [];
            if (changed.Length == 0 || changed.Any(id => !watched.Contains(id))) {
                throw new InvalidDataException("EAS push returned an unrequested folder.");
            }
            return new EasPushResult(changed, heartbeat);
        }
        // Example: with heartbeat 60, a reply of 120 returns 120, while a reply of 60, 20 or 4000
        // falls through to the IOException below.
        if (status == "5" && int.TryParse((string?)response.Element(EasWire.Name(Ping, PingHeartbeatInterval)), out var accepted)
                && accepted is >= HeartbeatMinimum and <= HeartbeatMaximum && accepted != heartbeat) {
            return new EasPushResult([], accepted);
        }
        if (status == "7") {
            return new EasPushResult([], heartbeat, RefreshFolders: true);
        }
        if (status == "6") {
            throw new NotSupportedException("EAS server push folder limit reached. Choose fewer sync folders.");
        }
        throw new IOException("EAS push status " + status + ".");
    }

    public static async Task WatchAsync(AccountSettings account,
            Func<EasNativeSession, IReadOnlyList<EasFolder>, CancellationToken, Task> synchronize,
            IProgress<string>? progress, CancellationToken ct) {
        // Delay before retrying after an error: it doubles 5, 10, 20 … up to 300 seconds and
        // resets to 5 after each ping that Interpret accepts.
        var retrySeconds = 5;
        var heartbeat = DefaultHeartbeat;
        while (!ct.IsCancellationRequested) {
            try {
                progress?.Report("Connecting");
                using var session = await EasNativeSession.OpenAsync(account, ct);
                progress?.Report("Connected");
                var available = EasNativeMail.MailFolders(session.Folders);
                var folders = available.Where(f => FolderSyncPolicy.IsEasEnabled(account, f, available)).ToArray();
                // Having no enabled folders ends the watch entirely instead of retrying.
                if (folders.Length == 0) {
                    progress?.Report("New-mail alerts paused: no folders selected.");
                    break;
                }
                progress?.Report(ActivityDescription(account, folders));
                await synchronize(session, folders, ct);
                var watched = folders.Select(f => f.Id).ToArray();
                while (!ct.IsCancellationRequested) {
                    progress?.Report("Waiting for new mail");
                    var interval = Stopwatch.StartNew();
                    var result = Interpret(await session.PingAsync(watched, heartbeat, ct),
                        watched, heartbeat);
                    // Makes each ping round last at least one second, so replies that come back at
                    // once cannot spin a tight loop.
                    if (interval.ElapsedMilliseconds < MinimumPingIntervalMilliseconds) {
                        await Task.Delay(MinimumPingIntervalMilliseconds -
                            (int)interval.ElapsedMilliseconds, ct);
                    }
                    retrySeconds = 5;
                    heartbeat = result.Heartbeat;
                    // Leaving the inner loop disposes the session, and the outer loop opens a new
                    // one, which reads the folder list again.
                    if (result.RefreshFolders) {
                        break;
                    }
                    if (result.ChangedFolders.Length == 0) {
                        // An empty list still calls synchronize, so the caller gets a turn after
                        // every quiet heartbeat.
                        await synchronize(session, [], ct);
                        continue;
                    }
                    var changed = folders.Where(f => result.ChangedFolders.Contains(f.Id)).ToArray();
                    progress?.Report(ActivityDescription(account, changed));
                    await synchronize(session, changed, ct);
                }
            } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                break;
            } catch (NotSupportedException exception) {
                progress?.Report("Push stopped: " + exception.Message);
                break;
            } catch (Exception exception) {
                progress?.Report($"Push disconnected: {exception.Message} Retrying in {retrySeconds}s.");
                await Task.Delay(TimeSpan.FromSeconds(retrySeconds), ct);
                retrySeconds = Math.Min(retrySeconds * 2, 300);
            }
        }
    }
}
