/*
 * Defines the operations callers use against a mail protocol backend: folder creation and
 * discovery, syncing into the index and storage with progress, read state, move, copy and send.
 * TransferManyAsync has a default body, so a backend only needs TransferAsync unless it can batch.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;

namespace DesktopMail.Core;

/// <summary>Protocol boundary for IMAP/JMAP implementations. The UI and search code should not know either protocol.</summary>
public interface IMailBackend
{
    Task<string> CreateFolderAsync(AccountSettings account, string parentFolder, string name, CancellationToken ct);
    Task DiscoverFoldersAsync(AccountSettings account, MailIndex index, CancellationToken ct);
    Task SyncAsync(AccountSettings account, MailIndex index, MessageStorage storage, IProgress<SyncProgress> progress, CancellationToken ct, string? folderName = null);
    Task MarkReadAsync(AccountSettings account, MailRow row, CancellationToken ct);
    Task SetReadAsync(AccountSettings account, MailRow row, bool read, CancellationToken ct);
    Task<string?> MoveAsync(AccountSettings account, MailRow row, bool archive, CancellationToken ct);
    Task<string?> TransferAsync(AccountSettings account, MailRow row, string destination, bool copy, CancellationToken ct);
    /// <summary>
    /// Transfers run one at a time in input order, and a null error means success. A failure is
    /// recorded and the loop goes on, but cancellation propagates and discards earlier results.
    /// </summary>
    async Task<IReadOnlyList<(MailRow Row, Exception? Error)>> TransferManyAsync(AccountSettings account, IReadOnlyList<MailRow> rows, string destination, bool copy, CancellationToken ct)
    {
        List<(MailRow, Exception?)> results = [];
        foreach (var row in rows)
        {
            try { await TransferAsync(account, row, destination, copy, ct).ConfigureAwait(false); results.Add((row, null)); }
            catch (Exception ex) when (ex is not OperationCanceledException) { results.Add((row, ex)); }
        }
        return results;
    }
    Task<SendResult> SendAsync(AccountSettings account, MimeMessage message, MessageStorage storage, CancellationToken ct);
}
