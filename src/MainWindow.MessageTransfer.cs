/*
 * Moves or copies selected messages to another folder, one at a time on the thread pool, after
 * stopping any running mail download. A moved row is hidden in the index as soon as its transfer
 * finishes, and the count of finished rows is reported even when a later one fails. Folders and
 * the local list are refreshed afterwards, and an interrupted download is resumed.
 */
using System.Windows;
using System.Windows.Controls;
using DesktopMail.Core;

namespace DesktopMail;

public partial class MainWindow
{
    private async Task TransferMessagesAsync(MailRow[] rows, string destination, bool copy)
    {
        // An empty selection skips the delete wait.
        if (rows.Length != 0 && WaitForDelete(copy ? "Copy" : "Move")) return;
        var account = _account;
        var index = _index;
        var done = 0;
        // Sync is resumed later only if a download was running and no other account's download is
        // queued.
        var resumeSync = _mailDownloadRunning && _queuedDownloadAccount == null;
        var syncFolder = _activeMailSyncFolder;
        _mailBatchPending = true;
        try
        {
            if (_mailDownloadRunning)
            {
                _workingCts?.Cancel();
                while (_workingCts != null && !_closing) await Task.Delay(50);
            }
            // Stops if the window is closing or the account changed while waiting.
            if (_closing || !ReferenceEquals(_account, account)) return;
            _mailInteractionUntil = DateTimeOffset.UtcNow.AddSeconds(5);
            // The whole batch shares a two-minute timeout; when it expires the current transfer is
            // cancelled and the catch reports how many finished.
            _workingCts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            ToggleWorking(true, false);
            StatusText.Text = "Moving selected messages…";
            try
            {
                var ct = _workingCts.Token;
                foreach (var row in rows)
                {
                    await Task.Run(() => TransferMessageAsync(account, row, destination, copy, ct), ct);
                    if (!copy) index.HideMovedMessage(row);
                    done++;
                }
                StatusText.Text = $"{done} message(s) {(copy ? "copied" : "moved")} to {destination}.";
            }
            catch (Exception ex)
            {
                StatusText.Text = $"{done} message(s) moved. The rest were not confirmed by the server; check before trying again. " + ex.Message;
            }
            finally
            {
                _mailInteractionUntil = DateTimeOffset.UtcNow.AddSeconds(5);
                _workingCts.Dispose();
                _workingCts = null;
                ToggleWorking(false, true);
                RefreshFolders();
                await _folderRefreshTask;
                await _localMessageLoad;
            }
        }
        finally
        {
            _mailBatchPending = false;
            if (resumeSync && !_closing && !_initialSyncPaused) ResumeAfterDeletesAsync(account, syncFolder);
        }
    }

    private async void MoveCopyMessages_Click(object sender, RoutedEventArgs e)
    {
        // A sender tagged "Copy" copies; any other sender moves.
        var copy = (sender as FrameworkElement)?.Tag?.ToString() == "Copy";
        await ChooseTransferAsync(MessageGrid.SelectedItems.OfType<MailRow>().ToArray(), copy);
    }
}
