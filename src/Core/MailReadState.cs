namespace DesktopMail.Core;

/// <summary>
/// Centralises the "user actually opened and read this message" side effects.
/// Marks the message read in the local index (MailIndex) and, for messages
/// outside the [Local] folders, queues the read state for the provider:
/// native EAS via EasReadQueue.Add and EWS via MailIndex.QueueEwsRead.
/// </summary>
public static class MailReadState
{
    // Messages in a folder starting with "[Local]" keep their read state local
    // and are not pushed back to the provider.
    public static void MarkOpened(AccountSettings account, MessageStorage storage, MailIndex index, MailRow row)
    {
        // This is true when the folder does not start with "[Local]", and only then is the read
        // state queued for the provider.
        var isLocal = !row.Folder.StartsWith("[Local]", StringComparison.Ordinal);
        if (account.IsNativeEas && isLocal) EasReadQueue.Add(storage, row);
        if (account.IsEws && isLocal) index.QueueEwsRead(row.Folder, row.Uid);
        // The local index is always marked read, whatever the account type or folder.
        index.MarkRead(row.Folder, row.UidValidity, row.Uid);
    }
}
