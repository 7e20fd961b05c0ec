namespace DesktopMail;

/// <summary>
/// One item of a desktop alert: the account it came to (empty for reminders), its folder or the
/// kind of reminder, who it is from, its subject and when it arrived.
/// </summary>
internal sealed record NewMailArrival(string Account, string Folder, string From, string Subject,
    DateTimeOffset Received = default);
