/*
 * Downloads POP3 inbox mail into local storage as original EML files, each with a JSON manifest
 * sidecar, indexes them, and deletes a server copy only when the retention check allows it.
 * SyncAsync connects and requires UIDL support. It walks message numbers from newest to oldest and
 * maps each UIDL to a local uid through receipt keys held in the index. It then saves each message
 * with SaveAsync, records the receipt and asks PopRetention whether to delete. TransferAsync
 * reuses SaveAsync to copy a stored message into another local folder. PopRetention stamps the
 * first check time per uid and re-verifies the stored file against its manifest before approving a
 * deletion.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using MailKit;
using MailKit.Net.Pop3;
using MailKit.Security;

namespace DesktopMail.Core;

public static class PopMail
{
    /// <summary>
    /// Creates the default local folders with uid validity "1". SyncAsync calls it first, so a POP
    /// account has them before any message is saved.
    /// </summary>
    public static void Folders(MailIndex index) { foreach (var name in new[] { "INBOX", "Sent Items", "Drafts", "Deleted Items", "Junk E-mail", "Archive" }) index.EnsureFolderIfMissing(name, "1"); }

    public static async Task<string> SaveAsync(Stream input, MessageStorage storage, MailIndex index,
        string folder, uint uid, CancellationToken ct, string mimeOrigin = "original-pop3-or-local-copy", string uidValidity = "1")
    {
        var path = storage.FileFor(folder, uidValidity, uid);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // When a file already exists at this folder and uid, both contents are hashed and compared
        // instead of overwriting. Equal content leaves the file untouched, and a mismatch throws
        // so the stored EML is kept.
        if (File.Exists(path))
        {
            await using var existing = File.OpenRead(path);
            byte[] incoming = await SHA256.HashDataAsync(input, ct), stored = await SHA256.HashDataAsync(existing, ct);
            if (!CryptographicOperations.FixedTimeEquals(incoming, stored))
                throw new InvalidDataException("POP archive identity collision: original EML preserved; restore receipt ledger.");
        }
        else
        {
            // The message is written to a ".partial" file and moved into place only after a full
            // flush and a cancellation check, so the final path never holds a truncated message.
            // The finally block removes the partial file after a failure or cancellation.
            var temporary = path + ".partial";
            try { await using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan)) { await input.CopyToAsync(output, ct); await output.FlushAsync(ct); } ct.ThrowIfCancellationRequested(); File.Move(temporary, path); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        // The digest and length come from the file on disk rather than the input stream, so the
        // manifest describes what was actually stored.
        await using var messageStream = File.OpenRead(path);
        var digest = Convert.ToHexString(await SHA256.HashDataAsync(messageStream, ct));
        var manifest = new MessageManifest(folder, uidValidity, uid, digest, messageStream.Length, mimeOrigin);
        var sidecar = path + ".json";
        // An existing sidecar is not replaced. Instead, the stored file is verified against it.
        if (File.Exists(sidecar))
        {
            var existing = JsonSerializer.Deserialize<MessageManifest>(await File.ReadAllTextAsync(sidecar, ct))!;
            await MessageStorage.VerifyAsync(path, existing, ct);
        }
        else
        {
            // The manifest is written to ".tmp" first and then moved over the sidecar path.
            var temporaryManifest = sidecar + ".tmp"; await File.WriteAllTextAsync(temporaryManifest, JsonSerializer.Serialize(manifest), ct); File.Move(temporaryManifest, sidecar, true);
        }
        index.EnsureFolderIfMissing(folder, uidValidity); await index.IndexMessageAsync(manifest, path, ct); return path;
    }

    public static async Task SyncAsync(AccountSettings account, MailIndex index, MessageStorage storage,
        IProgress<SyncProgress>? progress, CancellationToken ct, string folder)
    {
        Folders(index);
        // Any folder other than INBOX only gets a completion report. A null folder still syncs the
        // inbox.
        if (folder is not null && !folder.Equals("INBOX", StringComparison.OrdinalIgnoreCase))
        {
            progress?.Report(new SyncProgress(folder, 0, 0, "POP folders are local. Sync Inbox to receive mail.", true, "Complete")); return;
        }
        using var pop = new Pop3Client { Timeout = 120_000 };
        progress?.Report(new SyncProgress("INBOX", 0, -1, "Connecting to POP · applying configured retention", false, "Connecting"));
        // The POP connection uses the account's ImapHost and ImapPort. StartTls applies only when
        // IncomingSecurity is exactly "StartTls"; every other value connects with SSL.
        await pop.ConnectAsync(account.ImapHost, account.ImapPort, account.IncomingSecurity == "StartTls" ? SecureSocketOptions.StartTls : SecureSocketOptions.SslOnConnect, ct);
        await pop.AuthenticateAsync(account.UserName, new SettingsStore().GetPassword(account), ct);
        if (!pop.SupportsUids) throw new NotSupportedException("This POP server must support UIDL for safe, duplicate-free downloads.");
        var ids = await pop.GetMessageUidsAsync(ct);
        var sizes = await pop.GetMessageSizesAsync(ct);
        var downloaded = 0;
        var checkedCount = 0;
        // Duplicate UIDLs would map two server messages onto one receipt key and therefore one
        // local file.
        if (ids.Distinct(StringComparer.Ordinal).Count() != ids.Count)
            throw new InvalidDataException("POP server returned duplicate UIDL identifiers.");
        var savedReceipts = index.SavedPopReceipts();
        // The loop walks from the highest message number down. While NewMailCheck.Active is set,
        // only the newest 50 are checked: with 120 messages, i runs from 119 to 70.
        for (var i = ids.Count - 1; i >= (NewMailCheck.Active ? Math.Max(0, ids.Count - 50) : 0); i--)
        {
            ct.ThrowIfCancellationRequested();
            checkedCount++;
            var receiptKey = "POP:" + ids[i];
            // A saved receipt whose file exists means the message was already downloaded, so only
            // retention is applied.
            if (savedReceipts.TryGetValue(receiptKey, out var existingUid)
                && File.Exists(storage.FileFor("INBOX", "1", existingUid)))
            {
                await Remove(i, existingUid);
                continue;
            }
            var (uid, reserved) = index.PopIdentity(receiptKey);
            // A reserved uid whose file already exists is also treated as downloaded, which avoids
            // saving it twice.
            if (reserved && File.Exists(storage.FileFor("INBOX", "1", uid)))
            {
                await Remove(i, uid);
                continue;
            }
            // Uses the server-reported size. The limit is 67,108,864 bytes, and larger messages
            // are reported and left on the server.
            if (sizes[i] > 64 * 1024 * 1024)
            {
                progress?.Report(new SyncProgress("INBOX", downloaded, ids.Count,
                    "Message exceeds the current 64 MB POP download limit; kept on server.",
                    false, "Message error", checkedCount));
                continue;
            }
            await DownloadInteraction.YieldThrottledAsync(storage.Root, ct);
            // DownloadLimit also aborts the stream once more than 64 MB arrives, even if the
            // reported size was smaller.
            await using var input = await pop.GetStreamAsync(i, false, ct, new DownloadLimit());
            await SaveAsync(input, storage, index, "INBOX", uid, ct);
            // The receipt is completed before Remove, so a server deletion only ever follows a
            // recorded download.
            index.CompletePop(receiptKey); downloaded++;
            await Remove(i, uid);
            progress?.Report(new SyncProgress("INBOX", downloaded, ids.Count, "Downloaded original EML · retention policy applied", true, "Syncing", checkedCount));
        }
        // In POP3, deletions marked with DELE take effect at QUIT. If an exception or cancellation
        // happens before this line, no message is deleted.
        await pop.DisconnectAsync(true, ct);
        progress?.Report(new SyncProgress("INBOX", downloaded, ids.Count,
            "POP complete · local folders and read state are not synchronized to server",
            true, "Complete", checkedCount));

        // Deletes by message number only when PopRetention approves.
        async Task Remove(int number, uint uid)
        {
            if (await PopRetention.CanDeleteAsync(account, storage, uid, DateTimeOffset.UtcNow, ct))
                await pop.DeleteMessageAsync(number, ct);
        }
    }

    public static async Task<string> TransferAsync(AccountSettings account, MailRow row, string destination, CancellationToken ct)
    {
        if (row.Folder == destination) throw new InvalidOperationException("Choose a different folder.");
        var storage = new MessageStorage(account); var index = new MailIndex(storage);
        if (!index.ListFolders().Any(folder => folder.FullName == destination)) throw new InvalidOperationException("Destination folder no longer exists.");
        // The key joins the source folder, uid validity, uid and destination, so repeating the
        // same copy asks for the same identity. SaveAsync then compares hashes instead of writing
        // a duplicate.
        var uid = index.PopIdentity("COPY:" + row.Folder + ":" + row.UidValidity + ":" + row.Uid + ":" + destination).Uid;
        await using var input = File.OpenRead(row.FilePath);
        await SaveAsync(input, storage, index, destination, uid, ct);
        // Carries the source's read state to the new local copy.
        index.RecordServerState(destination, "1", uid, row.IsRead, "local");
        // The source copy remains; copying is not moving.
        return destination;
    }

    private sealed class DownloadLimit : ITransferProgress
    {
        public void Report(long transferred)
        {
            if (transferred > 64L * 1024 * 1024)
                throw new InvalidDataException("POP download exceeded 64 MB; server copy retained.");
        }
        /// <summary>
        /// The total is ignored, and only the bytes transferred so far are checked.
        /// </summary>
        public void Report(long transferred, long total) => Report(transferred);
    }
}

internal static class PopRetention
{
    internal static async Task<bool> CanDeleteAsync(AccountSettings account, MessageStorage storage,
        uint uid, DateTimeOffset now, CancellationToken ct)
    {
        var path = storage.FileFor("INBOX", "1", uid);
        // Without both the EML and its sidecar, deletion is never approved.
        if (!File.Exists(path) || !File.Exists(path + ".json")) return false;
        async Task VerifyAsync()
        {
            var manifest = JsonSerializer.Deserialize<MessageManifest>(
                await File.ReadAllTextAsync(path + ".json", ct)) ?? throw new InvalidDataException("Missing POP manifest");
            await MessageStorage.VerifyAsync(path, manifest, ct);
        }
        var directory = Path.Combine(storage.Root, "PopRetention");
        Directory.CreateDirectory(directory);
        var stampPath = Path.Combine(directory, uid + ".txt");
        // The first call verifies the file and stamps the current time in round-trip "O" format.
        // In SyncAsync this happens right after the download.
        if (!File.Exists(stampPath))
        {
            await VerifyAsync();
            await File.WriteAllTextAsync(stampPath, now.ToString("O"), ct);
        }
        // An unreadable stamp refuses deletion.
        if (!DateTimeOffset.TryParse(await File.ReadAllTextAsync(stampPath, ct),
            CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var downloaded)) return false;
        // Deletion is due when the account does not leave mail on the server. It is also due once
        // the configured days have passed: with 14 days and a stamp at day 0, deletion becomes due
        // from day 14. Zero days while leaving mail on the server never deletes.
        var due = !account.PopLeaveOnServer
            || (account.PopDeleteAfterDays > 0 && now >= downloaded.AddDays(account.PopDeleteAfterDays));
        // Re-verifies before approving, so a missing or unreadable manifest throws instead of
        // allowing deletion.
        if (due) await VerifyAsync();
        return due;
    }
}
