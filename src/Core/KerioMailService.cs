/*
 * Routes each mail operation on an account to the matching backend. Microsoft 365, EWS and native
 * ActiveSync accounts go to their own backend classes, POP accounts go to local POP handling, and
 * all other accounts are served here over IMAP with MailKit. Each IMAP call opens its own
 * connection through ConnectImapAsync. Sync works through a queue of folders in turns, saving
 * missing messages as EML files and recording them in the MailIndex. Moves, copies and transfers
 * check UIDVALIDITY and that the UID still exists, then save a local copy under the UID the server
 * returns. Sending saves a pending EML first, submits it by SMTP, archives it, then files a Sent
 * copy where the account type calls for one.
 */
using System.Globalization;
using System.IO;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;
using MailKit.Search;
using MimeKit;

namespace DesktopMail.Core;

/// <summary>
/// Keeps no per-account state apart from the settings store, so every call builds its own
/// connections, storage and index instances.
/// </summary>
public sealed class KerioMailService : IPermanentEmptyBackend, IMailBackend
{
    /// <summary>
    /// Read only for account passwords: in ConnectImapAsync, SendAsync and the POP delete delegate.
    /// </summary>
    private readonly SettingsStore _settingsStore = new SettingsStore(null);

    /// <summary>
    /// Moves, copies or deletes a whole server folder tree, chosen by the action "Move", "Copy" or
    /// "Delete". Move and Delete return every full name the tree had before the change, so callers
    /// can drop those names locally. Copy returns an empty array because the originals remain. Any
    /// other action string raises ArgumentException, but only after the destination checks have
    /// passed.
    /// </summary>
    public async Task<string[]> ChangeFolderAsync(AccountSettings account, string sourceName, string? parentName, string action, CancellationToken ct)
    {
        // Account type is tested in this order. Microsoft 365 is refused outright, and POP
        // accounts have no server folders to change.
        if (account.IsMicrosoft365) throw new NotSupportedException("Microsoft 365 folder move/copy/delete is not yet available in this preview. Mail moves and creating folders are supported.");
        if (account.IsEws) return await new EwsMailBackend().ChangeFolderAsync(account, sourceName, parentName, action, ct);
        if (account.IsNativeEas) return await new EasMailBackend().ChangeFolderAsync(account, sourceName, parentName, action, ct);
        if (account.IsPop) throw new NotSupportedException("These folder operations currently require an IMAP account.");
        using var client = await ConnectImapAsync(account, ct);
        var source = await client.GetFolderAsync(sourceName, ct);
        // Refuses default folders either by a sort priority below 10 or by any special-use
        // attribute. For example, a folder flagged \Sent is refused even when its name would sort
        // as an ordinary folder.
        if (FolderRow.SortPriority(source.FullName) < 10 || (source.Attributes & (FolderAttributes.Archive | FolderAttributes.Drafts | FolderAttributes.Inbox | FolderAttributes.Junk | FolderAttributes.Sent | FolderAttributes.Trash)) != 0)
            throw new InvalidOperationException("Default mail folders cannot be moved, copied or deleted with this command.");
        var oldNames = new List<string>();
        // Collects the source and every descendant depth-first, each parent before its children,
        // before anything changes. The returned list therefore still names folders that a delete
        // removes or a rename relocates.
        async Task Walk(IMailFolder folder) { oldNames.Add(folder.FullName); foreach (var child in await folder.GetSubfoldersAsync(false, ct)) await Walk(child); }
        await Walk(source);
        if (action == "Delete")
        {
            // Children are deleted before their parent, so a parent is deleted only once its whole
            // subtree is gone.
            async Task DeleteTree(IMailFolder folder) { foreach (var child in await folder.GetSubfoldersAsync(false, ct)) await DeleteTree(child); await folder.DeleteAsync(ct); }
            await DeleteTree(source);
            return oldNames.ToArray();
        }

        // With no parent name, the destination is the root of the first personal namespace.
        var parent = parentName == null ? client.GetFolder(client.PersonalNamespaces[0]) : await client.GetFolderAsync(parentName, ct);
        // Blocks moving or copying a folder into itself or its own subtree. The separator is
        // appended so that, for a source "Projects" with separator '/', the destination
        // "Projects/Old" is refused while "ProjectsOld" is allowed.
        if (parent.FullName == source.FullName || parent.FullName.StartsWith(source.FullName + source.DirectorySeparator, StringComparison.Ordinal))
            throw new InvalidOperationException("Choose a destination outside the source folder.");
        // The name clash test is case-insensitive and checks only the destination's direct
        // children.
        if ((await parent.GetSubfoldersAsync(false, ct)).Any(f => f.Name.Equals(source.Name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("A folder with this name already exists at the destination.");
        // A move is a server rename that keeps the folder's own name and changes its parent. Under
        // IMAP RENAME, its inferior folders follow it.
        if (action == "Move") { await source.RenameAsync(parent, source.Name, ct); return oldNames.ToArray(); }
        if (action != "Copy") throw new ArgumentException("Unknown folder action.");

        // Recreates each folder under the target parent, copies its messages, then recurses into
        // its children, so the copy mirrors the tree top-down. NoSelect folders hold no messages
        // and are created only as containers.
        async Task Copy(IMailFolder original, IMailFolder targetParent)
        {
            // A null result from CreateAsync is treated as a failed creation, which stops the
            // copy.
            var target = await targetParent.CreateAsync(original.Name, true, ct) ?? throw new IOException("Folder creation not confirmed.");
            if ((original.Attributes & FolderAttributes.NoSelect) == 0)
            {
                await original.OpenAsync(FolderAccess.ReadOnly, ct);
                var uids = await original.SearchAsync(SearchQuery.All, ct);
                // UIDs are copied in batches of 250. For example, 600 messages become three COPY
                // commands of 250, 250 and 100.
                foreach (var batch in uids.Chunk(250)) await original.CopyToAsync(batch, target, ct);
                // Closed without expunging; the folder was only read.
                await original.CloseAsync(false, ct);
            }
            foreach (var child in await original.GetSubfoldersAsync(false, ct)) await Copy(child, target);
        }
        await Copy(source, parent);
        // The originals still exist, so there are no old names for the caller to forget.
        return Array.Empty<string>();
    }

    /// <summary>
    /// Opens a session for permanently emptying Deleted Items or Junk on the server. For IMAP, the
    /// connection stays open inside the returned session until its dispose callback runs. If setup
    /// throws, the connection is disposed at once.
    /// </summary>
    public async Task<IPermanentEmptySession> OpenEmptySessionAsync(AccountSettings account, CancellationToken ct)
    {
        if (account.IsMicrosoft365) return await new GraphMailBackend().OpenEmptySessionAsync(account, ct).ConfigureAwait(false);
        if (account.IsEws) return await new EwsMailBackend().OpenEmptySessionAsync(account, ct).ConfigureAwait(false);
        if (account.IsNativeEas) throw new NotSupportedException("Permanent server empty is not available over ActiveSync. Empty this folder in webmail, then synchronize Quatevik. No local items were cleared.");
        if (account.IsPop) return PopEmptySession(account);
        var client = await ConnectImapAsync(account, ct).ConfigureAwait(false);
        try
        {
            // Delete expunges by UID list, which needs UIDPLUS. That form removes only the chosen
            // UID, not every message in the folder flagged \Deleted.
            if (!client.Capabilities.HasFlag(ImapCapabilities.UidPlus))
                throw new NotSupportedException("Safe permanent deletion requires server UIDPLUS support. No messages were changed.");
            // Caches the one selected folder shared by the three delegates. Consecutive calls on
            // the same folder skip reopening. A call on another folder replaces the selection and
            // opens it read-write.
            IMailFolder? current = null;
            async Task<IMailFolder> Open(string name, CancellationToken token)
            {
                if (current?.FullName != name) { current = await client.GetFolderAsync(name, token).ConfigureAwait(false); await current.OpenAsync(FolderAccess.ReadWrite, token).ConfigureAwait(false); }
                return current!;
            }
            async Task<PermanentEmptyItem[]> Items(string name, CancellationToken token)
            {
                var folder = await Open(name, token).ConfigureAwait(false);
                // Refuses any folder that is not a special Deleted Items or Junk folder, and
                // refuses Inbox even if it matches.
                if (!PermanentFolderEmpty.IsSpecial(name, folder.Attributes) || folder == client.Inbox) throw new InvalidOperationException("Server folder is not Deleted Items or Junk.");
                var validity = folder.UidValidity.ToString(CultureInfo.InvariantCulture);
                // Each item carries the folder name, UIDVALIDITY and UID as invariant-culture
                // strings, so Delete can confirm the folder identity again before acting.
                return (await folder.SearchAsync(SearchQuery.All, token).ConfigureAwait(false)).Select(uid => new PermanentEmptyItem(name, validity, uid.Id.ToString(CultureInfo.InvariantCulture))).ToArray();
            }
            // Turns a locally indexed row into an item. It refuses when the server UIDVALIDITY no
            // longer matches the one stored on the row, because the stored UID would then point at
            // a different message.
            async Task<PermanentEmptyItem> Identify(MailRow row, CancellationToken token)
            {
                var folder = await Open(row.Folder, token).ConfigureAwait(false);
                if (row.UidValidity != folder.UidValidity.ToString(CultureInfo.InvariantCulture)) throw new InvalidOperationException("Folder UIDVALIDITY changed. Verify synchronization before deleting.");
                return new PermanentEmptyItem(row.Folder, row.UidValidity, row.Uid.ToString(CultureInfo.InvariantCulture));
            }
            async Task Delete(PermanentEmptyItem item, CancellationToken token)
            {
                var folder = await Open(item.Folder, token).ConfigureAwait(false);
                if (item.Validity != folder.UidValidity.ToString(CultureInfo.InvariantCulture)) throw new InvalidOperationException("Folder UIDVALIDITY changed; deletion stopped without targeting new identities.");
                var uid = new UniqueId(uint.Parse(item.Id, CultureInfo.InvariantCulture));
                // A UID that is no longer present counts as already deleted and is skipped without
                // error.
                if (!(await folder.SearchAsync(SearchQuery.Uids(new List<UniqueId> { uid }), token).ConfigureAwait(false)).Contains(uid)) return;
                // Flags the single UID, with silent set so the server does not echo the change,
                // then expunges only that UID.
                await folder.AddFlagsAsync(uid, MessageFlags.Deleted, true, token).ConfigureAwait(false);
                await folder.ExpungeAsync(new[] { uid }, token).ConfigureAwait(false);
            }
            // The dispose callback closes the connection, so the caller must dispose the session
            // to release it.
            return new PermanentEmptySession(Items, Identify, Delete, () => client.Dispose());
        }
        catch { client.Dispose(); throw; }
    }

    /// <summary>
    /// POP has no server folders, so listing returns no items and only rows identified one by one
    /// can be deleted. Identify maps a local row back to the server UIDL it came from. Delete
    /// reconnects to the POP server for each item.
    /// </summary>
    private IPermanentEmptySession PopEmptySession(AccountSettings account)
    {
        var index = new MailIndex(new MessageStorage(account));
        // Resolves a row's receipt identity to a UIDL. A "POP:" identity carries the UIDL after
        // its prefix. A "COPY:" identity records the local copy's source and is followed back
        // through retained originals. Chains deeper than 30 steps are treated as cyclic.
        string? Follow(MailRow row, int depth = 0)
        {
            if (depth > 30) throw new InvalidDataException("Cyclic POP local-copy history.");
            var identity = index.ReceiptIdentity(row.Uid);
            if (identity?.StartsWith("POP:", StringComparison.Ordinal) == true) return identity[4..];
            if (identity?.StartsWith("COPY:", StringComparison.Ordinal) == true)
            {
                var suffix = ":" + row.Folder;
                // The identity must end with ":" plus this row's folder, so a copy identity
                // recorded for another folder is rejected.
                if (!identity.EndsWith(suffix, StringComparison.Ordinal)) throw new InvalidDataException("POP copy identity does not match folder.");
                // Splitting works from the right, so the source folder name may itself contain
                // colons. For example, the identity "COPY:INBOX:1:42:Archive" on a row in Archive
                // gives the body "INBOX:1:42", then UID 42, validity "1" and source folder
                // "INBOX".
                var body = identity[5..^suffix.Length];
                var split = body.LastIndexOf(':');
                var uid = uint.Parse(body[(split + 1)..]);
                body = body[..split];
                split = body.LastIndexOf(':');
                var sourceFolder = body[..split]; var validity = body[(split + 1)..];
                var original = index.RetainedRow(sourceFolder, validity, uid) ?? throw new InvalidOperationException("POP original identity unavailable.");
                // If the original is still listed in its source folder, null is returned and no
                // server message is targeted for this row. Only when the original is no longer
                // listed does resolution follow the retained original row.
                return index.GetMessages(sourceFolder, validity, "", 0, int.MaxValue, "All", "All", "Date", false, false).Any(r => r.Uid == uid) ? null : Follow(original, depth + 1);
            }
            // Any other identity, including none at all, stops the empty before anything on the
            // server is touched.
            throw new InvalidOperationException("POP server UIDL is unavailable for a local message. Verify this message before permanently emptying the folder.");
        }
        // Identified items use folder "INBOX", validity "UIDL" and the UIDL as their id. A null
        // from Follow yields a null item.
        return new PermanentEmptySession((name, _) => Task.FromResult(Array.Empty<PermanentEmptyItem>()),
            (row, _) => Task.FromResult(Follow(row) is { } uid ? new PermanentEmptyItem("INBOX", "UIDL", uid) : null),
            async (item, token) =>
            {
                // Each delete opens its own connection using the incoming host, port and security
                // settings. It ends with QUIT, which is when a POP server commits DELE.
                using var pop = new Pop3Client { Timeout = 120000 };
                await pop.ConnectAsync(account.ImapHost, account.ImapPort, account.IncomingSecurity == "StartTls" ? SecureSocketOptions.StartTls : SecureSocketOptions.SslOnConnect, token).ConfigureAwait(false);
                await pop.AuthenticateAsync(account.UserName, _settingsStore.GetPassword(account), token).ConfigureAwait(false);
                if (!pop.SupportsUids) throw new NotSupportedException("POP UIDL is required for safe deletion.");
                var uids = await pop.GetMessageUidsAsync(token).ConfigureAwait(false);
                // Duplicate UIDLs would make the position lookup ambiguous, so the delete stops.
                if (uids.Distinct(StringComparer.Ordinal).Count() != uids.Count) throw new InvalidDataException("Duplicate POP UIDLs.");
                // The UIDL's position in the list is the message index passed to DELE. A UIDL that
                // is no longer on the server is skipped.
                var index = uids.IndexOf(item.Id);
                if (index >= 0) await pop.DeleteMessageAsync(index, token).ConfigureAwait(false);
                await pop.DisconnectAsync(true, token).ConfigureAwait(false);
            },
            () => { });
    }

    /// <summary>
    /// Uses STARTTLS when IncomingSecurity is "StartTls" and implicit TLS for any other value, then
    /// authenticates. With Google OAuth enabled, an empty password is passed. If connect or
    /// authentication fails, the client is disposed, so callers own it only on success. The 120000
    /// ms timeout applies to each server operation.
    /// </summary>
    private async Task<ImapClient> ConnectImapAsync(AccountSettings account, CancellationToken ct)
    {
        var c=new ImapClient{Timeout=120000};
        try{await c.ConnectAsync(account.ImapHost,account.ImapPort,account.IncomingSecurity=="StartTls"?SecureSocketOptions.StartTls:SecureSocketOptions.SslOnConnect,ct);await GoogleMailAuth.AuthenticateAsync(c,account,account.GoogleOAuthEnabled?"":_settingsStore.GetPassword(account),ct);return c;}
        catch{c.Dispose();throw;}
    }

    /// <summary>
    /// Gathers folders keyed by full name: Inbox first, then every personal namespace, then
    /// special-use folders that may lie outside them. TryAdd keeps the first object seen for each
    /// name. Unselectable, nonexistent, Gmail container, RSS and internal folders are dropped. The
    /// rest are ordered by policy priority, then by case-insensitive name, and each is registered
    /// in the index if it is missing.
    /// </summary>
    private static async Task<IReadOnlyList<IMailFolder>> DiscoverAsync(ImapClient client, MailIndex index, CancellationToken ct)
    {
        var folders = new Dictionary<string, IMailFolder>(StringComparer.Ordinal);
        folders[client.Inbox.FullName] = client.Inbox;
        foreach (var ns in client.PersonalNamespaces) foreach (var folder in await client.GetFoldersAsync(ns, StatusItems.None, false, ct)) folders.TryAdd(folder.FullName, folder);
        foreach (var special in new[] { SpecialFolder.Sent, SpecialFolder.Drafts, SpecialFolder.Trash, SpecialFolder.Junk, SpecialFolder.Archive })
        {
            // These exceptions mean the server lacks special-use support or that folder, so no
            // extra folder is added.
            try { if (client.GetFolder(special) is { } f) folders.TryAdd(f.FullName, f); } catch (NotSupportedException) { } catch (FolderNotFoundException) { }
        }
        var visible = folders.Values.Where(f => (f.Attributes & (FolderAttributes.NoSelect | FolderAttributes.NonExistent)) == 0 && !FolderSyncPolicy.IsGmailContainer(f.FullName) && !FolderSyncPolicy.IsRssFolder(f.FullName, f.DirectorySeparator) && !FolderSyncPolicy.IsInternalMailFolder(f.FullName, f.DirectorySeparator))
            .OrderBy(f => FolderSyncPolicy.Priority(f.FullName, ReferenceEquals(f, client.Inbox) ? f.Attributes | FolderAttributes.Inbox : f.Attributes)).ThenBy(f => f.FullName, StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var folder in visible) index.EnsureFolderIfMissing(folder.FullName);
        return visible;
    }

    public async Task DiscoverFoldersAsync(AccountSettings account, MailIndex index, CancellationToken ct)
    {
        if (account.IsMicrosoft365) { await new GraphMailBackend().DiscoverFoldersAsync(account, index, ct); return; }
        if (account.IsEws) { await new EwsMailBackend().DiscoverFoldersAsync(account, index, ct); return; }
        if (account.IsNativeEas) { await new EasMailBackend().DiscoverFoldersAsync(account, index, ct); return; }
        if (account.IsPop) { PopMail.Folders(index); return; }
        using var client = await ConnectImapAsync(account, ct);
        // Discovery only registers folders in the index; the connection is closed cleanly
        // afterwards.
        await DiscoverAsync(client, index, ct);
        await client.DisconnectAsync(true, ct);
    }

    /// <summary>
    /// Returns the full name of the new folder. POP folders exist only in the local index and are
    /// joined with '/'. IMAP folders are created on the server under the given parent, or under the
    /// root of the first personal namespace.
    /// </summary>
    public async Task<string> CreateFolderAsync(AccountSettings account, string? parentFolder, string name, CancellationToken ct)
    {
        if (account.IsMicrosoft365) return await new GraphMailBackend().CreateFolderAsync(account, parentFolder, name, ct);
        if (account.IsEws) return await new EwsMailBackend().CreateFolderAsync(account, parentFolder, name, ct);
        if (account.IsNativeEas) return await new EasMailBackend().CreateFolderAsync(account, parentFolder, name, ct);
        if (account.IsPop)
        {
            name = FolderCreation.ValidateName(name, '/');
            var index = new MailIndex(new MessageStorage(account)); PopMail.Folders(index);
            if (parentFolder != null && !index.ListFolders().Any(f => f.FullName == parentFolder)) throw new ArgumentException("Parent folder not found.");
            var fullName = parentFolder == null ? name : parentFolder + "/" + name;
            // Names under "[Local]" are refused, as is any existing name, both matched
            // case-insensitively. For example, "archive" is refused when "Archive" exists.
            if (fullName.StartsWith("[Local]", StringComparison.OrdinalIgnoreCase) || index.ListFolders().Any(f => f.FullName.Equals(fullName, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Folder name is reserved or already exists.");
            // New POP folders get the validity "1".
            index.EnsureFolderIfMissing(fullName, "1");
            return fullName;
        }
        // "[Local]" folders exist only on this machine, so they cannot be the parent of a server
        // folder.
        if (parentFolder?.StartsWith("[Local]", StringComparison.OrdinalIgnoreCase) ?? false) throw new ArgumentException("Choose a server folder as the parent.");
        using var client = await ConnectImapAsync(account, ct);
        if (parentFolder == null && client.PersonalNamespaces.Count == 0) throw new InvalidOperationException("This server did not provide a personal folder namespace.");
        var parent = parentFolder == null ? client.GetFolder(client.PersonalNamespaces[0]) : await client.GetFolderAsync(parentFolder, ct);
        // Validation needs the server's hierarchy separator, so it runs only after the parent has
        // been fetched.
        name = FolderCreation.ValidateName(name, parent.DirectorySeparator);
        if ((parent.Attributes & FolderAttributes.NoInferiors) != 0) throw new InvalidOperationException("This folder cannot contain subfolders. Choose another parent.");
        // The lookup may either throw or return a folder whose Exists is false. Both cases mean
        // the name is free.
        IMailFolder? existing = null; try { existing = await parent.GetSubfolderAsync(name, ct); } catch (FolderNotFoundException) { }
        if (existing?.Exists == true) throw new InvalidOperationException("A folder with that name already exists under this parent.");
        var created = await parent.CreateAsync(name, true, ct);
        // A null result from the server is reported as an error that asks for a refresh, not as a
        // success.
        return created?.FullName ?? throw new InvalidOperationException("The server did not return the created folder. Refresh folders before retrying.");
    }

    /// <summary>
    /// Per-folder state carried across turns of the sync queue. Total of -1 means the folder has
    /// not been opened yet in this run. Validity and NextUid record the first open so later turns
    /// can detect changes. Remaining counts the messages still unchecked, taken from the newest
    /// end. Run tags the server states recorded in this run.
    /// </summary>
    private sealed class FolderWork(IMailFolder folder)
    {
        public IMailFolder Folder = folder;
        public int Total = -1, Checked, Downloaded, Errors, Remaining;
        public string Validity = "", Run = Guid.NewGuid().ToString("N");
        public UniqueId? NextUid;
        public bool Changed;
    }

    /// <summary>
    /// Passes each progress report straight to the callback on the reporting thread.
    /// </summary>
    private sealed class DiskWatch(Action<SyncProgress> report) : IProgress<SyncProgress>
    {
        public void Report(SyncProgress value) => report(value);
    }

    /// <summary>
    /// Wraps SyncCoreAsync with a disk space guard. It refuses to start when space is already low.
    /// While running, it checks space on progress reports at most every 5 seconds and cancels the
    /// linked token when space runs low. A disk stop ends with a "Paused" report and
    /// DiskSpaceLowException, while cancellation of the caller's own token propagates unchanged.
    /// </summary>
    public async Task SyncAsync(AccountSettings account, MailIndex index, MessageStorage storage, IProgress<SyncProgress>? progress, CancellationToken ct, string? folderName = null)
    {
        if (DiskSpaceGuard.LowSpaceMessage(storage.Root) is { } initialDiskLow)
        {
            progress?.Report(new SyncProgress("", 0, -1, initialDiskLow, false, "Paused", 0));
            throw new DiskSpaceLowException(initialDiskLow);
        }
        using var guard = CancellationTokenSource.CreateLinkedTokenSource(ct);
        string? diskStopped = null; long nextDiskCheck = 0;
        var watched = new DiskWatch(p => {
            progress?.Report(p);
            var now = Environment.TickCount64;
            // Once stopped, no further checks run. For example, with reports every 100 ms, only
            // the first report after each 5,000 ms window queries disk space.
            if (diskStopped != null || now < Volatile.Read(ref nextDiskCheck)) return;
            Volatile.Write(ref nextDiskCheck, now + 5_000);
            if (DiskSpaceGuard.LowSpaceMessage(storage.Root) is { } diskLow) { diskStopped = diskLow; guard.Cancel(); }
        });
        try { await SyncCoreAsync(account, index, storage, watched, guard.Token, folderName); }
        catch (Exception) when (diskStopped != null && !ct.IsCancellationRequested) { }
        if (diskStopped != null && !ct.IsCancellationRequested)
        { progress?.Report(new SyncProgress("", 0, -1, diskStopped, false, "Paused", 0)); throw new DiskSpaceLowException(diskStopped); }
    }

    /// <summary>
    /// Flushes pending special-folder work unless a quick new-mail check is running, then routes
    /// non-IMAP accounts to their backends. IMAP folders are synced in round-robin turns. Each turn
    /// opens one folder read-only, checks a batch of its newest unchecked messages, downloads those
    /// not yet archived, and requeues the folder while any remain. Steps are written to a JSON
    /// Lines log under Logs and reported as progress.
    /// </summary>
    private async Task SyncCoreAsync(AccountSettings account, MailIndex index, MessageStorage storage, IProgress<SyncProgress>? progress, CancellationToken ct, string? folderName = null)
    {
        string? log = null;
        // Builds a progress item from the folder's counters. Persisted steps are also appended to
        // the log, while transient ones, such as byte counts during a download, go only to the
        // reporter. The log path is set only on the IMAP path, so persisted steps are valid only
        // after it.
        void Step(FolderWork work, string state, string text, bool changed = false, bool persist = true)
        {
            var item = new SyncProgress(work.Folder.FullName, work.Downloaded, work.Total, text, changed, state, work.Checked);
            if (persist) File.AppendAllText(log!, System.Text.Json.JsonSerializer.Serialize(new { time = DateTimeOffset.UtcNow, progress = item }) + "\n");
            progress?.Report(item);
        }
        // Runs before routing, so it applies to every account type.
        if (!NewMailCheck.Active) await SpecialFolderPending.FlushAsync(account, index, storage, this, progress, ct);
        if (account.IsMicrosoft365) { await new GraphMailBackend().SyncAsync(account, index, storage, progress, ct, folderName); return; }
        if (account.IsEws) { await new EwsMailBackend().SyncAsync(account, index, storage, progress, ct, folderName); return; }
        if (account.IsNativeEas) { await new EasMailBackend().SyncAsync(account, index, storage, progress, ct, folderName); return; }
        if (account.IsPop) { await PopMail.SyncAsync(account, index, storage, progress, ct, folderName); return; }
        var root = Path.Combine(storage.Root, "Logs"); Directory.CreateDirectory(root);
        // A UTC timestamp plus six hex characters of a GUID, so two syncs started in the same
        // second write to separate files.
        log = Path.Combine(root, "sync-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6] + ".jsonl");
        progress?.Report(new("", 0, -1, "Connecting to the server…", false, "", 0));
        using var client = await ConnectImapAsync(account, ct);
        var allFolders = await DiscoverAsync(client, index, ct);
        // Quick new-mail checks scan only Inbox. Full multi-folder sync still covers other folders.
        if (NewMailCheck.Active) folderName = client.Inbox.FullName;
        // With no folder name, every discovered folder is a candidate; otherwise only the one with
        // that exact full name.
        var queue = new Queue<FolderWork>((allFolders.Where(f => folderName == null || f.FullName == folderName)).Select(f => new FolderWork(f)));
        if (queue.Count == 0) throw new InvalidOperationException("Selected folder was not found on the server. Refresh folders and retry.");
        var selected = queue.ToArray(); queue.Clear();
        foreach (var candidate in selected)
        {
            var enabled = FolderSyncPolicy.IsEnabled(account, candidate.Folder.FullName, candidate.Folder.Attributes, candidate.Folder.DirectorySeparator);
            // Without an explicit folder list, a folder is also skipped when any ancestor is
            // disabled by policy. Ancestors are found by full-name prefix plus separator, and
            // folders without a separator ('\0') never count as parents.
            if (enabled && account.SyncFolders == null)
                enabled = !allFolders.Any(parent => parent != candidate.Folder && parent.DirectorySeparator != '\0' && candidate.Folder.FullName.StartsWith(parent.FullName + parent.DirectorySeparator, StringComparison.Ordinal) && !FolderSyncPolicy.IsEnabled(account, parent.FullName, parent.Attributes, parent.DirectorySeparator));
            if (enabled) queue.Enqueue(candidate);
            else Step(candidate, "Skipped", "Folder not selected for sync. Use Send / Receive → Choose sync folders.");
        }
        // With nothing enabled, the sync disconnects and returns without error.
        if (queue.Count == 0) { await client.DisconnectAsync(true, ct); return; }
        progress?.Report(new("", 0, -1, folderName == null ? "Folders ready. Checking enabled folders." : "Checking selected folder: " + folderName, true, "", 0));
        // Logs a "Queued" entry for each folder, so every folder appears in the log even if the
        // run stops early.
        foreach (var queued in queue) Step(queued, "Queued", "Waiting for its turn");
        FolderWork? active = null;
        try
        {
            while (queue.TryDequeue(out var work))
            {
                await DownloadInteraction.YieldAsync(storage.Root, ct);
                active = work; ct.ThrowIfCancellationRequested();
                var folder = work.Folder;
                // Once a first sync has completed and inbox-first downloads are on, a full run
                // only refreshes count and unread figures for folders other than Inbox and the
                // folder currently open. Those folders are left until opened. A single-folder sync
                // still downloads, and servers that reject STATUS are ignored.
                if (account.InboxFirstDownloads && AccountLocalInfo.HasCompletedSync(storage))
                {
                    try { await folder.StatusAsync(StatusItems.Count | StatusItems.Unread, ct); index.StoreFolderCount(folder.FullName, folder.Count, folder.Unread); }
                    catch (Exception ex) when (ex is NotSupportedException or ImapCommandException) { }
                    if (folderName == null && !ReferenceEquals(folder, client.Inbox) && folder.FullName != account.OpenMailFolder)
                    { Step(work, "Counts checked", "Full messages download when this folder is opened.", true); continue; }
                }
                var expunged = false;
                // An expunge shifts the sequence numbers this batch relies on. The flag is
                // therefore checked right after the fetch and again after the batch.
                void Expunged(object? _, MessageEventArgs __) => expunged = true;
                try
                {
                    Step(work, "Opening", "Opening folder read-only");
                    await folder.OpenAsync(FolderAccess.ReadOnly, ct);
                    folder.MessageExpunged += Expunged;
                    var validity = folder.UidValidity.ToString(CultureInfo.InvariantCulture);
                    // The first turn records the snapshot; later turns compare against it.
                    if (work.Total < 0)
                    {
                        work.Validity = validity; work.Remaining = work.Total = folder.Count; work.NextUid = folder.UidNext;
                        index.SetFolder(folder.FullName, validity); Step(work, "Syncing", "Reading newest message summaries", true);
                    }
                    else
                    {
                        // A changed UIDVALIDITY means the stored UIDs no longer name the same
                        // messages, so the folder fails for this run.
                        if (work.Validity != validity) throw new IOException("Folder identity changed. Saved EML files retained; sync again.");
                        if (work.Total != folder.Count || work.NextUid != folder.UidNext) work.Changed = true;
                        // If messages vanished since the last turn, Remaining is capped at the
                        // current count. For example, Remaining 300 with Count now 280 gives 280.
                        work.Remaining = Math.Min(work.Remaining, folder.Count);
                    }
                    // Batch size is 50 during a new-mail check, 5 for a folder's first batch, and
                    // 500 after that. For example, Remaining 1203 with nothing checked takes 5.
                    var take = Math.Min(work.Remaining, NewMailCheck.Active ? 50 : work.Checked == 0 ? 5 : 500);
                    if (take > 0)
                    {
                        // Zero-based sequence indices counted from the top. Remaining 1203 and
                        // take 5 give first 1198 and last 1202, the five newest unchecked
                        // messages.
                        var first = work.Remaining - take; var last = work.Remaining - 1;
                        // Results are limited to the range and sorted newest first. A count other
                        // than take means the folder shifted, and the turn fails.
                        var summaries = (await folder.FetchAsync(first, last, MessageSummaryItems.UniqueId | MessageSummaryItems.Size | MessageSummaryItems.Flags, ct)).Where(m => m.Index >= first && m.Index <= last).OrderByDescending(m => m.Index).ToList();
                        if (expunged || summaries.Count != take) throw new IOException("Folder changed while listing messages; retry sync. No archive files were removed.");
                        // One index query finds which UIDs already have an archived EML under this
                        // validity. states collects a (uid, seen) pair for each message processed
                        // without error.
                        var archived = index.ArchivedUids(folder.FullName, validity, summaries.Select(m => m.UniqueId.Id).ToArray()); var states = new List<(uint, bool)>();
                        var batchChecked = 0; var batchDownloads = 0;
                        foreach (var item in summaries)
                        {
                            ct.ThrowIfCancellationRequested();
                            // At most 50 downloads happen per turn. When the 50th download occurs
                            // at item 70, the loop breaks at item 71, batchChecked is 70, and only
                            // 70 leave Remaining.
                            if (batchDownloads >= 50) break;
                            batchChecked++;
                            try
                            {
                                if (!archived.Contains(item.UniqueId.Id))
                                {
                                    batchDownloads++;
                                    Step(work, "Downloading", $"UID {item.UniqueId.Id} · {(item.Size ?? 0)/1024.0:N0} KB → .eml", persist: false);
                                    // The callback reports megabytes (1.048576e6 bytes) and is not
                                    // persisted.
                                    var path = await storage.DownloadAsync(folder, item.UniqueId, folder.FullName, validity, ct, item.Size, (bytes,total)=>Step(work,"Downloading",$"UID {item.UniqueId.Id} · {bytes/1.048576e6:N1} / {total/1.048576e6:N1} MB → .eml",persist:false));
                                    await index.IndexMessageAsync(new(folder.FullName, validity, item.UniqueId.Id, null, null, "original-imap"), path, ct);
                                    work.Downloaded++;
                                }
                                // The seen flag is recorded for already-archived messages too, so
                                // their read state is refreshed on every pass.
                                states.Add((item.UniqueId.Id, (item.Flags ?? MessageFlags.None).HasFlag(MessageFlags.Seen)));
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception ex)
                            {
                                work.Errors++;
                                Step(work, "Message error", $"UID {item.UniqueId.Id}: {ex.Message}");
                                // A failed message is counted and the loop moves on, unless the
                                // connection or folder has closed; then the whole turn fails.
                                if (!client.IsConnected || !folder.IsOpen) throw;
                            }
                            work.Checked++;
                            Step(work, "Syncing", $"{work.Downloaded:N0} new EML saved · {work.Errors:N0} errors", persist:false);
                        }
                        // Failed messages were counted in batchChecked, so they also leave
                        // Remaining and are not retried in this run.
                        index.RecordServerStates(folder.FullName, validity, states, work.Run);
                        work.Remaining -= batchChecked;
                    }
                    // The folder is not requeued; the generic catch below logs it as Failed.
                    if (expunged) throw new IOException("Messages moved or deleted during this batch. Archive retained; retry to reconcile.");
                    // Marks the run as not matching the first snapshot, so it cannot finish as
                    // Complete.
                    if (folder.Count != work.Total || work.NextUid != folder.UidNext) work.Changed = true;
                    if (NewMailCheck.Active)
                    {
                        Step(work, "New mail", "Recent Inbox pass finished; older download checkpoint retained.", true);
                        // Ends the whole sync after one Inbox batch. The finally block closes the
                        // folder, and the using statement disposes the client without a logout.
                        return;
                    }
                    if (work.Remaining == 0)
                    {
                        // Only an error-free, unchanged run completes the server snapshot for its
                        // run id; any other run ends as Partial.
                        if (work.Errors == 0 && !work.Changed) index.CompleteServerSnapshot(folder.FullName, validity, work.Run);
                        Step(work, work.Errors == 0 && !work.Changed ? "Complete" : "Partial", $"{work.Downloaded:N0} new EML saved · {work.Errors:N0} errors" + (work.Changed?" · mailbox changed during sync; refresh again for remaining changes":""), true);
                    }
                    else { Step(work, "Queued", $"{work.Downloaded:N0} new EML saved · {work.Errors:N0} errors · continuing next turn", true); queue.Enqueue(work); }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { Step(work, "Failed", ex.Message, true); }
                finally { folder.MessageExpunged -= Expunged; if (folder.IsOpen && client.IsConnected) try { await folder.CloseAsync(false, ct); } catch (OperationCanceledException) { throw; } catch { } }
                // Cleared so the outer catch does not report again a folder that already logged
                // its own outcome.
                active = null;
                // A lost connection ends the run, and the outer catch marks the queued folders as
                // Stopped.
                if (!client.IsConnected) throw new IOException("Connection lost. Saved EML files are retained. Retry sync to resume.");
            }
            await client.DisconnectAsync(true, ct);
        }
        catch (Exception ex)
        {
            if (active != null) Step(active, ex is OperationCanceledException ? "Stopped" : "Failed", ex is OperationCanceledException ? "Stopped; saved EML files retained" : ex.Message);
            // Folders still waiting in the queue are logged as Stopped before the exception
            // propagates.
            foreach (var pending in queue) Step(pending, "Stopped", "Not completed; saved EML files retained");
            throw;
        }
    }

    public Task MarkReadAsync(AccountSettings account,MailRow row,CancellationToken ct)=>SetReadAsync(account,row,true,ct);
    /// <summary>
    /// Rows blocked by LocalSpecialMail change only the local index. For IMAP, it opens the folder
    /// read-write, checks validity and existence, then adds or removes \Seen on the server. The
    /// local index is not updated on that path.
    /// </summary>
    public async Task SetReadAsync(AccountSettings account,MailRow row,bool read,CancellationToken ct)
    {
        var local = new MailIndex(new MessageStorage(account));
        if (LocalSpecialMail.Blocks(account, row.Folder, local)) { local.SetRead(row.Folder, row.UidValidity, row.Uid, read, false); return; }
        if (account.IsMicrosoft365) { await new GraphMailBackend().SetReadAsync(account, row, read, ct); return; }
        if (account.IsEws) { await new EwsMailBackend().SetReadAsync(account, row, read, ct); return; }
        if (account.IsNativeEas) { await new EasMailBackend().SetReadAsync(account, row, read, ct); return; }
        // POP read state lives only in the index.
        if (account.IsPop) { new MailIndex(new MessageStorage(account)).SetRead(row.Folder, row.UidValidity, row.Uid, read); return; }
        using var client=await ConnectImapAsync(account,ct);
        var folder=client.GetFolder(row.Folder);
        await folder.OpenAsync(FolderAccess.ReadWrite,ct);
        if(folder.UidValidity.ToString(CultureInfo.InvariantCulture)!=row.UidValidity)throw new InvalidOperationException("Folder UIDVALIDITY changed. Synchronize before marking read.");
        var uid=new UniqueId(row.Uid);
        if(!(await folder.SearchAsync(SearchQuery.Uids(new[]{uid}),ct)).Contains(uid))throw new InvalidOperationException("The message no longer exists in this server folder. Sync to refresh it.");
        if(read)await folder.AddFlagsAsync(uid,MessageFlags.Seen,true,ct);
        else await folder.RemoveFlagsAsync(uid,MessageFlags.Seen,true,ct);
        // The flag change has already succeeded, so disconnect failures are ignored.
        try{await client.DisconnectAsync(true,CancellationToken.None);}catch{}
    }


    /// <summary>
    /// Either MOVE or UIDPLUS is enough. The locally stored validity must equal the server's
    /// current value as an invariant string; for example, "1700" against 1701 fails. Source and
    /// destination must also differ.
    /// </summary>
    public static void ValidateMove(ImapCapabilities capabilities,string expectedValidity,uint actualValidity,string source,string destination)
    {
        if((capabilities & (ImapCapabilities.Move|ImapCapabilities.UidPlus))==0)throw new NotSupportedException("This server cannot safely move individual messages. MOVE or UIDPLUS is required.");
        if(expectedValidity!=actualValidity.ToString(CultureInfo.InvariantCulture))throw new InvalidOperationException("Folder identity changed. Sync this folder before moving mail.");
        if(source==destination)throw new InvalidOperationException("The message is already in the destination folder. No permanent deletion is performed.");
    }

    /// <summary>
    /// Moves one message to Archive or to the trash folder. For IMAP, the destination is the
    /// server's special-use folder or, failing that, exactly one folder among the listed names. If
    /// the account does not sync Deleted Items or Junk and the destination is of that kind, the
    /// move is done locally instead. The original EML must be on disk because the moved copy is
    /// saved from it.
    /// </summary>
    public async Task<string> MoveAsync(AccountSettings account,MailRow row,bool archive,CancellationToken ct)
    {
        var intendedDestination = archive ? "Archive" : "Deleted Items";
        if(LocalSpecialMail.Applies(account,row,intendedDestination)) return await LocalSpecialMail.TransferAsync(account,row,intendedDestination,false,ct);
        if(account.IsMicrosoft365) return await new GraphMailBackend().MoveAsync(account,row,archive,ct);
        if(account.IsEws) return await new EwsMailBackend().MoveAsync(account,row,archive,ct);
        if(account.IsNativeEas) return await new EasMailBackend().MoveAsync(account,row,archive,ct);
        if(account.IsPop)
        {
            return await PopMail.TransferAsync(account,row,archive ? "Archive" : "Deleted Items",ct);
        }
        if(!File.Exists(row.FilePath))throw new InvalidOperationException("Save the original EML before moving this message. Sync the folder first.");
        using var client=await ConnectImapAsync(account,ct);
        IMailFolder? destination=null;
        // A missing special-use folder or a lack of support leads to the name search below.
        try{destination=client.GetFolder(archive?SpecialFolder.Archive:SpecialFolder.Trash);}catch(NotSupportedException){}catch(FolderNotFoundException){}
        if(destination==null)
        {
            var names=archive?new[]{"Archive"}:new[]{"Deleted Items","Trash","Deleted Messages"};
            var candidates=new List<IMailFolder>();
            foreach(var ns in client.PersonalNamespaces)
                candidates.AddRange((await client.GetFoldersAsync(ns,StatusItems.None,false,ct)).Where(f=>names.Contains(f.FullName,StringComparer.OrdinalIgnoreCase)));
            // Both zero matches and several matches are refused.
            if(candidates.Count!=1)throw new InvalidOperationException("A unique server destination could not be identified. Configure the Archive/Deleted Items folder in the server first.");
            destination=candidates[0];
        }
        if((!account.SyncDeletedItems&&destination.Attributes.HasFlag(FolderAttributes.Trash))||(!account.SyncSpam&&destination.Attributes.HasFlag(FolderAttributes.Junk)))
            return await LocalSpecialMail.TransferAsync(account,row,destination.FullName,false,ct);
        var source=await client.GetFolderAsync(row.Folder,ct);
        await source.OpenAsync(FolderAccess.ReadWrite,ct);
        ValidateMove(client.Capabilities,row.UidValidity,source.UidValidity,source.FullName,destination.FullName);
        var uid=new UniqueId(row.Uid);
        if(!(await source.SearchAsync(SearchQuery.Uids(new List<UniqueId>{uid}),ct)).Contains(uid))throw new InvalidOperationException("The message has already moved or disappeared. Sync to refresh the folder.");
        // The new UID is present only when the server reports it. Without it, no local copy is
        // saved and the source row stays as it is, yet the destination name is still returned.
        UniqueId? movedUid=await source.MoveToAsync(uid,destination,ct);
        if(movedUid!=null)
        {
            // From here on, ct is no longer used. The status query has its own 30-second limit and
            // the save runs with CancellationToken.None.
            using var bounded=new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await destination.StatusAsync(StatusItems.UidValidity,bounded.Token);
            var validity=destination.UidValidity.ToString(CultureInfo.InvariantCulture);
            var newStorage=new MessageStorage(account); var movedIndex=new MailIndex(newStorage);
            await using var original=File.OpenRead(row.FilePath);
            // Saves a local copy from the original EML under the new UID and the destination's
            // validity, keeps the row's read state, and hides the source row.
            await PopMail.SaveAsync(original,newStorage,movedIndex,destination.FullName,movedUid.Value.Id,CancellationToken.None,"imap-confirmed-move",validity);
            movedIndex.SetRead(destination.FullName,validity,movedUid.Value.Id,row.IsRead);
            movedIndex.HideMovedMessage(row);
        }
        try{await client.DisconnectAsync(true,CancellationToken.None);}catch{}
        return destination.FullName;
    }

    /// <summary>
    /// EWS accounts transfer in a single backend call with 50 passed to it. Other accounts transfer
    /// one row at a time, recording each row's error instead of stopping. Cancellation still aborts
    /// the loop and discards the collected results.
    /// </summary>
    public async Task<IReadOnlyList<(MailRow Row,Exception? Error)>> TransferManyAsync(AccountSettings account,IReadOnlyList<MailRow> rows,string destinationName,bool copy,CancellationToken ct)
    {
        if (account.IsEws) return await new EwsMailBackend().TransferManyAsync(account, rows, destinationName, copy, ct, 50).ConfigureAwait(false);
        var results = new List<(MailRow Row, Exception? Error)>();
        foreach (var row in rows)
        {
            try { await TransferAsync(account, row, destinationName, copy, ct).ConfigureAwait(false); results.Add((row, null)); }
            catch (Exception ex) when (ex is not OperationCanceledException) { results.Add((row, ex)); }
        }
        return results;
    }

    /// <summary>
    /// Moves or copies one message to a named folder. On IMAP it refuses imported local mail and
    /// requires the EML on disk. It hands off to local handling when either folder is trash or junk
    /// that the account does not sync. Moves are checked by ValidateMove, copies only for validity
    /// and distinct folders, and a local copy is saved under the UID the server returns.
    /// </summary>
    public async Task<string> TransferAsync(AccountSettings account,MailRow row,string destinationName,bool copy,CancellationToken ct)
    {
        if(LocalSpecialMail.Applies(account,row,destinationName)) return await LocalSpecialMail.TransferAsync(account,row,destinationName,copy,ct);
        if(account.IsMicrosoft365) return await new GraphMailBackend().TransferAsync(account,row,destinationName,copy,ct);
        if(account.IsEws) return await new EwsMailBackend().TransferAsync(account,row,destinationName,copy,ct);
        if(account.IsNativeEas) return await new EasMailBackend().TransferAsync(account,row,destinationName,copy,ct);
        if(account.IsPop) return await PopMail.TransferAsync(account,row,destinationName,ct);
        if(row.Folder=="[Local] Imported mail" || destinationName=="[Local] Imported mail") throw new InvalidOperationException("Imported mail is local only.");
        if(!File.Exists(row.FilePath))throw new InvalidOperationException("Sync the original EML before moving or copying.");
        using var client=await ConnectImapAsync(account,ct);
        var destination=await client.GetFolderAsync(destinationName,ct);
        var source=await client.GetFolderAsync(row.Folder,ct);
        // Either folder being Trash or Junk is enough to trigger local handling.
        var combinedAttributes = source.Attributes | destination.Attributes;
        if((!account.SyncDeletedItems&&combinedAttributes.HasFlag(FolderAttributes.Trash))||(!account.SyncSpam&&combinedAttributes.HasFlag(FolderAttributes.Junk)))
            return await LocalSpecialMail.TransferAsync(account,row,destination.FullName,copy,ct);
        // A copy only reads the source; a move needs write access.
        await source.OpenAsync(copy?FolderAccess.ReadOnly:FolderAccess.ReadWrite,ct);
        if(copy)
        {
            if(row.UidValidity!=source.UidValidity.ToString(CultureInfo.InvariantCulture)||source.FullName==destination.FullName)throw new InvalidOperationException("Sync the source folder and choose a different destination.");
        }
        else ValidateMove(client.Capabilities,row.UidValidity,source.UidValidity,source.FullName,destination.FullName);
        var uid=new UniqueId(row.Uid);
        if(!(await source.SearchAsync(SearchQuery.Uids(new List<UniqueId>{uid}),ct)).Contains(uid))throw new InvalidOperationException("Source message no longer exists. Sync to refresh.");
        UniqueId? transferred = copy ? await source.CopyToAsync(uid,destination,ct) : await source.MoveToAsync(uid,destination,ct);
        // Unlike MoveAsync, a missing destination UID is an error here. The server has still
        // performed the transfer, and no local copy is made.
        if (transferred == null) throw new InvalidOperationException("The server accepted the transfer but did not return its destination identity. Refresh the destination; do not repeat the transfer.");
        using var bounded=new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await destination.StatusAsync(StatusItems.UidValidity,bounded.Token);
        var validity=destination.UidValidity.ToString(CultureInfo.InvariantCulture);
        var newStorage=new MessageStorage(account); var movedIndex=new MailIndex(newStorage);
        // Registers the destination folder in the index before the message is saved into it.
        movedIndex.EnsureFolderIfMissing(destination.FullName,validity);
        await using (var original=File.OpenRead(row.FilePath)) await PopMail.SaveAsync(original,newStorage,movedIndex,destination.FullName,transferred.Value.Id,CancellationToken.None,"imap-confirmed-transfer",validity);
        movedIndex.SetRead(destination.FullName,validity,transferred.Value.Id,row.IsRead);
        // The source row is hidden only for moves; a copy leaves it visible.
        if(!copy) movedIndex.HideMovedMessage(row);
        try{await client.DisconnectAsync(true,CancellationToken.None);}catch{}
        return destination.FullName;
    }


    /// <summary>
    /// Ensures message ids and routes cloud accounts to their backends. For SMTP it saves a pending
    /// EML, connects, authenticates, sends, and moves the EML to the outgoing archive. Implicit TLS
    /// is used only when SmtpSecurity is "SslOnConnect", and STARTTLS otherwise. Once the send
    /// succeeds, later failures return a SendResult marked as sent but not filed, instead of
    /// throwing, so a failure to file is not reported as a failed send.
    /// </summary>
    public async Task<SendResult> SendAsync(AccountSettings account,MimeMessage message,MessageStorage storage,CancellationToken ct)
    {
        MessageIds.Ensure(message);
        if(account.IsMicrosoft365) return await new GraphMailBackend().SendAsync(account,message,storage,ct);
        if(account.IsEws) return await new EwsMailBackend().SendAsync(account,message,storage,ct);
        if(account.IsNativeEas) return await new EasMailBackend().SendAsync(account,message,storage,ct);
        // Saved before connecting, so an EML exists even if sending fails.
        var pending=await storage.SavePendingOutgoingAsync(message,ct);
        using var smtp=new SmtpClient{Timeout=120000};
        var security=account.SmtpSecurity=="SslOnConnect"?SecureSocketOptions.SslOnConnect:SecureSocketOptions.StartTls;
        await smtp.ConnectAsync(account.SmtpHost,account.SmtpPort,security,ct);
        await GoogleMailAuth.AuthenticateAsync(smtp,account,account.GoogleOAuthEnabled?"":_settingsStore.GetPassword(account),ct);
        // The envelope sender is the single From mailbox. Single throws when From holds none or
        // several, before anything is sent.
        await smtp.SendAsync(MailSubmission.WireFormat(),message,message.From.Mailboxes.Single(),MailSubmission.Recipients(message),ct);
        string archivedOutgoing;
        try { archivedOutgoing=storage.MoveToOutgoingArchive(pending); }
        catch(Exception x){ return new SendResult(true,false,"Email WAS SENT, but the local .eml could not be moved into OutgoingArchive: "+x.Message); }
        try{await smtp.DisconnectAsync(true,CancellationToken.None);}catch{ /* sent and archived; close failure must not look like a send failure */ }
        if(account.IsPop)
        {
            try
            {
                var index=new MailIndex(storage); PopMail.Folders(index);
                // POP sent copies get an identity made from "SENT:" plus the archive file name,
                // and are saved into local Sent Items with validity "1".
                var sentUid=index.PopIdentity("SENT:"+Path.GetFileName(archivedOutgoing)).Uid;
                await using var source=File.OpenRead(archivedOutgoing);
                // POP has no server Sent folder. Copy before forgetting; the local original remains in OutgoingArchive.
                await PopMail.SaveAsync(source,storage,index,"Sent Items",sentUid,CancellationToken.None,"original-pop3-or-local-copy","1");
                return new SendResult(true,true,"Email sent. Copy saved to local Sent Items; POP does not synchronize server folders.");
            }
            catch(Exception x){return new SendResult(true,false,"Email WAS SENT; local Sent filing failed. Outgoing EML retained. "+x.Message);}
        }
        // Gmail files sent mail in Sent Mail itself; appending again would duplicate it.
        if(FolderSyncPolicy.IsGmailSmtp(account)) return new SendResult(true,true,"Email sent; Gmail files it in Sent Mail.");
        try
        {
            // The mail is already sent, so filing ignores the caller's token. The Sent folder is
            // the first with the \Sent attribute, or else the first whose name matches one of the
            // listed names.
            using var imap=await ConnectImapAsync(account,CancellationToken.None);
            var folders=imap.PersonalNamespaces.SelectMany(ns=>imap.GetFolders(ns)).ToList();
            var sent=folders.FirstOrDefault(f=>(f.Attributes&FolderAttributes.Sent)!=0)
                ?? folders.FirstOrDefault(f=>new[]{"Sent Items","Sent","Sent Messages","Sent Mail"}.Contains(f.Name,StringComparer.OrdinalIgnoreCase));
            if(sent==null) return new SendResult(true,false,"Email was sent and saved locally, but the server Sent folder could not be identified.");
            // The copy is appended already marked as read.
            await sent.AppendAsync(message,MessageFlags.Seen,CancellationToken.None);
            await imap.DisconnectAsync(true,CancellationToken.None);
            return new SendResult(true,true,"Email sent; copy filed in the server Sent folder.");
        }
        catch(Exception x){return new SendResult(true,false,"Email WAS SENT and saved locally, but the Sent-folder copy failed: "+x.Message);}
    }
}
