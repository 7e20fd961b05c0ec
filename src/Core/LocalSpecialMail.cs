/*
 * Decides when a move or copy needs local handling, either because a "[Local]" folder is involved
 * or because a trash or junk folder is not synced for the account. TransferAsync carries the
 * message out by saving a copy under "[Local] " plus the resolved target, recording a pending job
 * and hiding the source row on a move. An existing pending job for the same row lets a move back
 * to its source cancel the earlier transfer.
 */
using System.IO;
using MailKit;
namespace DesktopMail.Core;
public static class LocalSpecialMail {
    public static bool IsLocal(string folder) => folder.StartsWith("[Local]", StringComparison.Ordinal);
    public static bool Blocks(AccountSettings account, string folder, MailIndex index) {
    if (IsLocal(folder)) return true;
    // When both trash and spam are synced, only "[Local]" folders need special handling.
    if (account.SyncDeletedItems && account.SyncSpam) return false;
    var attributes = FolderSyncPolicy.SpecialAttributes(folder, '/');
    // Attributes inferred from the folder name are combined with those the index discovered for
    // that folder.
    if (index.FolderAttributesForSelection().TryGetValue(folder, out var discovered)) attributes |= discovered;
    return (!IsLocal(folder) && !account.SyncDeletedItems && attributes.HasFlag(FolderAttributes.Trash)) ||
        (!account.SyncSpam && attributes.HasFlag(FolderAttributes.Junk));
}
    public static bool Applies(AccountSettings account, MailRow row, string target) {
    if (IsLocal(row.Folder) || IsLocal(target)) return true;
    if (account.SyncDeletedItems && account.SyncSpam) return false;
    // Opens its own index because the caller supplies none.
    var index = new MailIndex(new MessageStorage(account), null, true);
    return Blocks(account, row.Folder, index) || Blocks(account, target, index);
}
    public static async Task<string> TransferAsync(AccountSettings account, MailRow row, string target, bool copy, CancellationToken ct, (MessageStorage Storage, MailIndex Index)? opened = default) {
    var storage = opened?.Storage ?? new MessageStorage(account);
    PermanentFolderEmpty.CheckMove(storage, row.Folder, target);
    if (row.IsHeaderOnly) await HeaderDownloads.EnsureAsync(account, row, ct).ConfigureAwait(false);
    var index = opened?.Index ?? new MailIndex(storage, null, true);
    // target[8..] drops the eight characters of "[Local] ", so "[Local] Trash" becomes "Trash"
    // before resolution.
    target = index.ResolveSpecialFolder(IsLocal(target) ? target[8..] : target);
    var local = "[Local] " + target;

    var pending = SpecialFolderPending.Find(storage, row);
    // Moving back to the pending job's source restores the original row, hides the local copy and
    // marks the job Cancelled, with no new file.
    if (pending is not null && !copy && target == pending.SourceFolder) {
        index.RestoreLocally(new MailRow { Folder = pending.SourceFolder, UidValidity = pending.SourceValidity, Uid = pending.SourceUid });
        index.SuppressLocally(row);
        SpecialFolderPending.Save(storage, pending with { State = "Cancelled" });
        return target;
    }

    // A row already in the local folder for this target needs no copy; a move only hides it.
    if (row.Folder == local) {
        if (!copy) { index.SuppressLocally(row); if (pending is not null) SpecialFolderPending.Save(storage, pending with { State = "Cancelled" }); }
        return target;
    }

    index.EnsureFolderIfMissing(local, "1");
    index.RegisterLocalAlias(local, target);
    // The key combines source folder, UID validity, UID and local folder.
    var uidSequence = index.PopIdentity("LOCAL-DISPOSITION:" + row.Folder + ":" + row.UidValidity + ":" + row.Uid + ":" + local);
    var uid = uidSequence.Item1;
    await using (FileStream input = File.OpenRead(row.FilePath)) {
        await PopMail.SaveAsync(input, storage, index, local, uid, ct, "original-pop3-or-local-copy", "1").ConfigureAwait(false);
    }

    var job = pending ?? new PendingSpecialMail(Guid.NewGuid().ToString("N"), row.Folder, row.UidValidity, row.Uid, row.FilePath, target, local, uid, copy, "Pending");
    // A copy made while a job is pending gets a new job Id with Copy set.
    if (copy && pending is not null) job = job with { Id = Guid.NewGuid().ToString("N"), Copy = true };
    SpecialFolderPending.Save(storage, job with { Target = target, LocalFolder = local, LocalUid = uid, State = "Pending" });
    index.ShowLocalCopy(local, uid, row.IsRead, "local-only"); if (!copy) index.SuppressLocally(row);
    return target;
}
}
