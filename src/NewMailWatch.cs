using DesktopMail.Core;

namespace DesktopMail;

/// <summary>
/// Remembers, for each account, the last Inbox row that new-mail alerts have covered, and turns the
/// Inbox rows that arrive after it into one alert.
/// </summary>
internal sealed class NewMailWatch
{
    private readonly Dictionary<string, long> _after = new(StringComparer.Ordinal);

    /// <summary>The Inbox row id after which the account's mail is new; null until the account is first seen.</summary>
    internal long? After(string identity) => _after.TryGetValue(identity, out var id) ? id : null;

    /// <summary>Starts watching an account at its current last Inbox row, so mail already there raises no alert.</summary>
    internal void Start(string identity, long lastId) => _after[identity] = lastId;

    /// <summary>
    /// Moves each account past the arrivals read for it and builds the alert for them. Mail already
    /// read, and mail fetched while the account is still in its first download, raise no alert, and
    /// no alert is built while every kind of alert is off. At most three messages are listed, newest
    /// first; the count and the title cover all of them.
    /// </summary>
    internal NewMailBatch? Take(
        IEnumerable<(string Identity, string Account, bool FirstDownload, IReadOnlyList<MailIndex.InboxArrival> Arrivals)> found,
        NewMailAlertSettings settings)
    {
        var fresh = new List<NewMailArrival>();
        foreach (var (identity, account, firstDownload, arrivals) in found)
        {
            if (arrivals.Count == 0) continue;
            _after[identity] = Math.Max(After(identity) ?? 0, arrivals.Max(a => a.Id));
            if (!firstDownload)
                fresh.AddRange(arrivals.Where(a => !a.Read)
                    .Select(a => new NewMailArrival(account, "Inbox", a.Sender, a.Subject, a.Date)));
        }
        if (fresh.Count == 0 || !settings.DesktopAlert && !settings.PlaySound && !settings.FlashTaskbar) return null;
        var shown = fresh.OrderByDescending(a => a.Received).Take(3).ToArray();
        string title = fresh.Count > 1 ? $"{fresh.Count:N0} new messages"
            : fresh[0].From.Length > 0 ? "New mail from " + fresh[0].From : "New mail";
        return new NewMailBatch(fresh.Count, shown, title);
    }
}
