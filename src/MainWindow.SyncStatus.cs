using DesktopMail.Core;

namespace DesktopMail;

// What the sync footer shows: the account it concerns (if any) and the activity line.
internal sealed record CurrentSyncDisplay(string? Account, string Activity);

// The download in progress: which account and folder, how far through the folder, and when it began.
internal sealed record CurrentDownloadDisplay(AccountSettings Account, string? Folder, int Processed, int FolderTotal, DateTime StartedAt)
{
    // The folder's total as the server reported it in this pass (0 or less while unknown), and the
    // messages of the folder done so far.
    public int Total => FolderTotal;
    public int FolderMessages => Processed;
}
