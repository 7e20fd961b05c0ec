/*
 * Turns off the saved flag that pauses extra inbox checks, either for one mailbox found by storage
 * identity or for every flagged mailbox at startup, saving each changed profile.
 */
namespace DesktopMail.Core;

using System.Linq;

/// <summary>Clears the saved extra-inbox-check pause flag for a mailbox, and for every mailbox at startup.</summary>
internal static class DownloadPriorityLifetime
{
    internal static bool Clear(
        SettingsStore store,
        string identity)
    {
        AccountSettings? account = store.Accounts().FirstOrDefault(candidate =>
            candidate.StorageIdentity == identity);
        // An unknown identity or an already-cleared flag returns false and saves nothing.
        if (account is null || !account.PauseExtraInboxChecks) return false;
        account.PauseExtraInboxChecks = false;
        store.SaveProfile(account);
        return true;
    }

    internal static void ResetOnStartup(SettingsStore store)
    {
        foreach (AccountSettings account in store.Accounts().Where(account => account.PauseExtraInboxChecks))
            Clear(store, account.StorageIdentity);
    }
}
