using DesktopMail.Core;

namespace DesktopMail;

/// <summary>
/// When the accounts other than the open one check for new mail on their own: each account with
/// automatic sync on, at its own interval, the one waiting longest first.
/// </summary>
internal static class RegularMailSchedule
{
    /// <summary>
    /// The account whose check is most overdue, or null when none is due. An account not checked yet
    /// in this session is due at once; accounts that receive only on request are never due.
    /// </summary>
    internal static AccountSettings? Next(IEnumerable<AccountSettings> accounts,
        IReadOnlyDictionary<string, DateTimeOffset> due, DateTimeOffset now) =>
        accounts.Where(a => a.AutoSyncEnabled && !a.ManualReceiveOnly)
            .Select(a => (Account: a, At: due.TryGetValue(a.StorageIdentity, out var at) ? at : DateTimeOffset.MinValue))
            .Where(x => x.At <= now)
            .OrderBy(x => x.At)
            .Select(x => x.Account)
            .FirstOrDefault();

    /// <summary>When the account is next due after a check: its interval, kept to 1–60 minutes as for the open account.</summary>
    internal static DateTimeOffset After(AccountSettings account, DateTimeOffset now) =>
        now.AddMinutes(Math.Clamp(account.AutoSyncMinutes, 1, 60));
}
