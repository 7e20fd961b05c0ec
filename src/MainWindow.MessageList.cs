/*
 * Window logic for the mail list's side panels: the attachment context menu and bulk save, the
 * read-receipt bar, a delayed refresh of the received-mail list, the local refresh command,
 * no-reply reminders and the follow-up toggle. The read-receipt bar keeps the pending request in
 * _receiptRequest and the row it belongs to in _receiptRow. ShowReceiptBar sets both, and the send
 * and decline handlers consume the request. Background refreshes are coalesced through
 * _receivedListDirty and _receivedListRefreshRunning, so several sync reports lead to a single
 * reload loop. Background results are only applied to the screen when the same row or storage is
 * still current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DesktopMail.Core;
using Microsoft.Data.Sqlite;
using MimeKit;
using Path = System.IO.Path;

namespace DesktopMail;

public partial class MainWindow
{
    private void AttachmentCard_RightClick(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element to its ListBoxItem. Visual and Visual3D nodes use the
        // visual parent; anything else, such as a Run inside a TextBlock, is not in the visual
        // tree and needs the logical parent.
        var source = e.OriginalSource as DependencyObject;
        while (source is not null && source is not ListBoxItem)
        {
            source = source is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(source)
                : LogicalTreeHelper.GetParent(source);
        }
        if (source is not ListBoxItem item || item.DataContext is not AttachmentDisplay attachment)
            return;

        // Opens the menu at the pointer. Marking the event handled keeps any other context menu
        // from opening for the same click.
        AttachmentMenu(attachment, item, true).IsOpen = true;
        e.Handled = true;
    }

    internal ContextMenu AttachmentMenu(AttachmentDisplay attachment, FrameworkElement target, bool atMouse)
    {
        // The shared click handlers receive no attachment argument, so the list selection is set
        // first to match the item the menu was opened for.
        AttachmentList.SelectedItem = attachment;
        var menu = new ContextMenu
        {
            PlacementTarget = target,
            Placement = atMouse ? PlacementMode.MousePoint : PlacementMode.Bottom
        };

        void Item(string header, RoutedEventHandler click)
        {
            var item = new MenuItem { Header = header };
            item.Click += click;
            menu.Items.Add(item);
        }

        Item("Open", OpenAttachment_Click);
        Item("Preview", PreviewAttachment_Click);
        Item("Save as…", SaveAttachment_Click);
        // The bulk save entry is only offered when the list holds more than one attachment.
        if (AttachmentList.Items.Count > 1)
        {
            menu.Items.Add(new Separator());
            Item("Save all attachments…", SaveAllAttachments_Click);
        }
        return menu;
    }

    private async void SaveAllAttachments_Click(object sender, RoutedEventArgs e)
    {
        var row = MessageGrid.SelectedItem as MailRow;
        if (row is null || AttachmentList.Items.Count == 0)
            return;

        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Save all attachments to"
        };
        if (dialog.ShowDialog(this) != true)
            return;

        string folder = dialog.FolderName;
        // The attachments are snapshotted on the UI thread because the background task must not
        // touch the ItemsControl.
        var items = AttachmentList.Items.OfType<AttachmentDisplay>().ToArray();
        try
        {
            int saved = await Task.Run(async () =>
            {
                // The message is parsed again from its file on disk. Because it is loaded with
                // persist set to true, parts can read their content from this stream, so the
                // stream stays open until every attachment is written.
                await using var stream = new FileStream(
                    row.FilePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    65536,
                    FileOptions.Asynchronous);
                var message = await MimeMessage.LoadAsync(ParserOptions.Default, stream, true);
                int count = 0;
                foreach (var attachment in items)
                {
                    // Path.GetFileName drops any directory part of the attachment's name, and each
                    // invalid file-name character becomes '_'.
                    string fileName = new string(Path.GetFileName(attachment.FileName)
                        .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)
                        .ToArray());
                    // A name that is empty after cleaning falls back to a 1-based position, e.g.
                    // Index 0 gives "attachment-1".
                    if (fileName.Length == 0)
                        fileName = $"attachment-{attachment.Index + 1}";

                    string outputPath = Path.Combine(folder, fileName);
                    int duplicate = 2;
                    // Existing files are never overwritten. If "report.pdf" exists the loop tries
                    // "report (2).pdf", then "report (3).pdf", and so on. CreateNew below throws
                    // if a file still appears at that path, and the outer catch then stops the
                    // remaining saves.
                    while (File.Exists(outputPath))
                    {
                        outputPath = Path.Combine(
                            folder,
                            $"{Path.GetFileNameWithoutExtension(fileName)} ({duplicate}){Path.GetExtension(fileName)}");
                        duplicate++;
                    }

                    // attachment.Index must match the position of the part in the reloaded
                    // message's Attachments sequence.
                    var source = message.Attachments.ElementAt(attachment.Index);
                    await using var output = new FileStream(
                        outputPath,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None,
                        65536,
                        FileOptions.Asynchronous);
                    // Ordinary parts are written decoded. Attached messages are written out as
                    // whole messages. Any other kind of part is not counted.
                    if (source is MimePart part && part.Content is not null)
                        await part.Content.DecodeToAsync(output);
                    else if (source is MessagePart embedded && embedded.Message is not null)
                        await embedded.Message.WriteToAsync(output);
                    else
                        continue;
                    count++;
                }

                return count;
            });
            // The count is the number of parts actually written, which can be lower than the
            // number listed.
            StatusText.Text = $"{saved} attachment(s) saved to {folder}. Existing files were not replaced.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Save attachments");
        }
    }

    /// <summary>
    /// Reports the bar text only while the bar is visible, and an empty string otherwise.
    /// </summary>
    internal string ReceiptBarText => ReceiptBar.Visibility != Visibility.Visible ? "" : ReceiptText.Text;

    internal bool ReceiptActionsShown =>
        ReceiptBar.Visibility == Visibility.Visible && ReceiptActions.Visibility == Visibility.Visible;

    private void ShowReceiptBar(MailRow selected, string messageId, string? receiptTo, string senderAddress)
    {
        // Resets the bar and the pending request first, so nothing from the previously selected
        // message stays visible when this method returns early.
        ReceiptBar.Visibility = Visibility.Collapsed;
        _receiptRequest = null;
        _receiptRow = selected;
        if (_account is null || _storage is null || _index is null || selected.ItemKind == "Contact" || messageId.Length == 0)
            return;

        var account = _account;
        var storage = _storage;
        var index = _index;
        var store = new ReadReceiptStore(storage);
        ReadReceiptItem? item;
        try
        {
            // A receipt already recorded for this message is shown from storage straight away. A
            // read failure just leaves the bar hidden.
            item = store.Find(messageId);
        }
        catch (IOException)
        {
            return;
        }

        if (item is not null)
        {
            ShowReceiptText(ReadReceiptStore.Summary(item), false);
            var found = item;
            // Check runs off the UI thread. The continuation runs on the UI thread and only
            // updates the text if the same row is still selected and the storage has not changed,
            // e.g. after switching account.
            Task.Run(() => store.Check(index, found)).ContinueWith(t =>
            {
                if (t.IsCompletedSuccessfully && ReferenceEquals(_receiptRow, selected) && ReferenceEquals(_storage, storage))
                    ShowReceiptText(ReadReceiptStore.Summary(t.Result), false);
            }, TaskScheduler.FromCurrentSynchronizationContext());
            return;
        }

        // Without an address to send the receipt to, nothing is offered.
        if (receiptTo is null)
            return;

        MailboxAddress recipient;
        try
        {
            recipient = MailboxAddress.Parse(receiptTo);
        }
        catch (ParseException)
        {
            return;
        }

        bool answered;
        try
        {
            // Whether the message was already answered is passed to Decide. An empty decision
            // hides the bar, "Send" sends at once, and any other value shows the bar with Send and
            // Decline buttons.
            answered = store.Answered(messageId);
        }
        catch (IOException)
        {
            return;
        }

        string decision = ReadReceipts.Decide(SendTiming.Load().ReadReceiptReplies, selected.Folder, messageId, recipient, senderAddress, account.EmailAddress ?? "", answered);
        if (decision.Length == 0)
            return;

        // The address match is case-insensitive. When the receipt would go somewhere other than
        // the sender, the bar wording says so.
        bool toSender = recipient.Address.Equals(senderAddress, StringComparison.OrdinalIgnoreCase);
        // The request holds the row, its file, the Message-ID and the receipt recipient. Decline
        // and send read the Message-ID from it.
        _receiptRequest = (selected, selected.FilePath, messageId, recipient);
        if (decision == "Send")
        {
            _ = SendReadReceiptAsync(true);
            return;
        }

        string name = string.IsNullOrWhiteSpace(recipient.Name) ? recipient.Address : recipient.Name;
        ShowReceiptText(toSender
            ? name + " asked for a read receipt."
            : "The sender asked for a read receipt to be sent to " + recipient.Address + ", which is not the sender's address.", true);
    }

    private void ShowReceiptText(string text, bool actions)
    {
        ReceiptText.Text = text;
        ReceiptActions.Visibility = actions ? Visibility.Visible : Visibility.Collapsed;
        ReceiptBar.Visibility = Visibility.Visible;
    }

    private async void ReceiptSend_Click(object sender, RoutedEventArgs e)
    {
        await SendReadReceiptAsync(false);
    }

    private void ReceiptDecline_Click(object sender, RoutedEventArgs e)
    {
        // Marks the message answered without sending, so ShowReceiptBar finds it answered when the
        // message is opened again. A storage error keeps the bar and the request in place.
        if (_receiptRequest is not { } request || _storage is null)
            return;

        try
        {
            new ReadReceiptStore(_storage).MarkAnswered(request.Item3);
        }
        catch (IOException ex)
        {
            StatusText.Text = ex.Message;
            return;
        }

        _receiptRequest = null;
        ReceiptBar.Visibility = Visibility.Collapsed;
        StatusText.Text = "No read receipt was sent.";
    }

    internal async Task SendReadReceiptAsync(bool automatic)
    {
        if (_receiptRequest is not { } request || _account is null || _storage is null)
            return;

        var account = _account;
        var storage = _storage;
        var (row, filePath, messageId, recipient) = request;
        // The request is cleared and the buttons hidden before awaiting, so a second click or an
        // automatic send cannot queue the same receipt twice.
        _receiptRequest = null;
        ReceiptActions.Visibility = Visibility.Collapsed;
        try
        {
            await Task.Run(async () =>
            {
                using var original = await MimeMessage.LoadAsync(filePath);
                using var receipt = ReadReceipts.Build(original, new MailboxAddress(account.DisplayName, account.EmailAddress), recipient, automatic, DateTimeOffset.Now);
                // The receipt is queued first and the message is marked answered after it. A
                // failure while building or queuing therefore leaves the message unanswered, so
                // the send can be retried.
                await new OutboxStore(storage).EnqueueAsync(Guid.NewGuid(), receipt, null);
                new ReadReceiptStore(storage).MarkAnswered(messageId);
            });
            // Starts delivering the queued mail for this account.
            StartOutbox(account);
            if (ReferenceEquals(_receiptRow, row))
                ReceiptBar.Visibility = Visibility.Collapsed;
            StatusText.Text = "Read receipt sent to " + recipient.Address + ".";
        }
        catch (Exception ex)
        {
            // On failure the request and buttons are restored only if the same row is still shown.
            // Otherwise the request is dropped with the old selection.
            if (ReferenceEquals(_receiptRow, row))
            {
                _receiptRequest = request;
                ReceiptActions.Visibility = Visibility.Visible;
            }
            StatusText.Text = "The read receipt could not be sent: " + ex.Message;
        }
    }

    private void ReadReceiptMenu_Opened(object sender, RoutedEventArgs e)
    {
        // SubmenuOpened bubbles up from nested items, so only the event raised for this menu
        // itself rebuilds it.
        if (sender is not MenuItem menu || e.OriginalSource != menu)
            return;

        // The choices are rebuilt on every open so the check mark reflects the saved setting.
        menu.Items.Clear();
        string current = SendTiming.Load().ReadReceiptReplies;
        foreach (var (mode, label) in ReceiptReplyChoices)
        {
            var item = new MenuItem { Header = label, IsCheckable = true, IsChecked = mode == current };
            item.Click += (_, _) =>
            {
                try
                {
                    // Settings are loaded again at click time and only this field is replaced, so
                    // other saved values are not overwritten by an older copy.
                    SendTiming.Save(SendTiming.Load() with { ReadReceiptReplies = mode });
                    StatusText.Text = "Read receipt requests: " + label.ToLowerInvariant() + ".";
                }
                catch (IOException ex)
                {
                    StatusText.Text = ex.Message;
                }
            };
            menu.Items.Add(item);
        }
    }

    private void QueueReceivedMailRefresh(AccountSettings account, SyncProgress progress)
    {
        // Only reports for the account on screen whose folder list changed mark the list dirty.
        if (_closing || account.StorageIdentity != _account?.StorageIdentity || !progress.FolderListChanged)
            return;

        _receivedListDirty = true;
        ResumeReceivedMailRefresh();
    }

    private void ResumeReceivedMailRefresh()
    {
        // A new loop is started only if none is already running and nothing is in progress that a
        // reload would disturb. If one is running, it sees the dirty flag and reloads again.
        if (_receivedListDirty && !_receivedListRefreshRunning && !_closing && !_navigatingAccount
            && !_mailDragActive && !_rowDeletePending && ModuleTabs.SelectedIndex == 0)
        {
            _ = RefreshReceivedListAsync();
        }
    }

    private async Task RefreshReceivedListAsync()
    {
        _receivedListRefreshRunning = true;
        try
        {
            // Each pass waits a second so a burst of sync reports leads to one reload. If the loop
            // stops while the user is busy, the flag stays set and a later call to
            // ResumeReceivedMailRefresh restarts it.
            while (_receivedListDirty && !_closing)
            {
                await Task.Delay(1000);
                if (_closing)
                    return;
                if (_navigatingAccount || _mailDragActive || _rowDeletePending || ModuleTabs.SelectedIndex != 0)
                    return;

                // The flag is cleared before reloading, so a report arriving during the reload
                // sets it again and causes one more pass.
                _receivedListDirty = false;
                if (!_closing && !_navigatingAccount && !_mailDragActive && !_rowDeletePending && ModuleTabs.SelectedIndex == 0)
                    await ReloadMessagesAsync(false, true);
            }
        }
        catch (Exception ex)
        {
            // After a failed reload the list is marked dirty again, so the next report retries it.
            _receivedListDirty = true;
            if (!_closing)
                StatusText.Text = "Saved mail display will refresh on the next check: " + ex.Message;
        }
        finally
        {
            // Always released, so a later report can start a new loop.
            _receivedListRefreshRunning = false;
        }
    }

    internal void RememberUnreadOpening(MailRow row)
    {
        // Paths are recorded only while the Unread filter is active. ClearNavigationFilters
        // empties the set.
        if (FavoriteFilter == "Unread")
            _unreadReadSession.Add(row.FilePath);
    }

    private void ClearNavigationFilters()
    {
        _unreadReadSession.Clear();
        // _resettingView stays set while the controls are reset, and the finally block clears it
        // even if a reset throws.
        _resettingView = true;
        try
        {
            SearchBox.Clear();
            SearchScope.SelectedIndex = 0;
            MailFilter.SelectedIndex = 0;
            _offset = 0;
        }
        finally
        {
            _resettingView = false;
        }
    }

    private void Folder_NavigationClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ListBox list || e.OriginalSource is not DependencyObject source)
            return;
        // Finds the ListBoxItem containing the clicked element, so clicks on any part of a row
        // count.
        if (ItemsControl.ContainerFromElement(list, source) is not ListBoxItem container || container.DataContext is not FolderRow folder)
            return;

        // Clicking the folder that is already selected acts as a reset, but only when a search or
        // a non-All filter is active. Other clicks fall through to normal selection.
        if (list == FolderList && Equals(list.SelectedItem, folder)
            && (SearchBox.Text.Length > 0 || FavoriteFilter != "All"))
        {
            ClearNavigationFilters();
            HideLocalPst();
            ReloadMessages(true, false);
            RequestOpenedFolder();
        }
    }

    private void RefreshView_Click(object sender, RoutedEventArgs e) => _ = RefreshViewAsync();

    internal async Task RefreshViewAsync()
    {
        if (_closing)
            return;

        RefreshFolders();
        // An expanded Expander's Tag holds the storage identity of another account. The account on
        // screen is refreshed by RefreshFolders instead.
        var expanded = OtherAccounts.Children.OfType<Expander>()
            .Where(expander => expander.IsExpanded)
            .Select(expander => expander.Tag as string)
            .OfType<string>()
            .ToArray();
        foreach (var identity in expanded)
        {
            if (identity != _account?.StorageIdentity)
                await RefreshAccountFoldersAsync(identity);
        }
        // Waits for the pending folder refresh before reloading messages. _closing is checked
        // again because the window may have started closing during the awaits.
        if (_folderRefreshTask is not null)
            await _folderRefreshTask;
        if (_closing)
            return;

        RefreshAllInboxesIfShown();
        // The message list is only reloaded on the mail tab and when no drag or row deletion is
        // pending. Everything here reads local data only.
        if (ModuleTabs.SelectedIndex == 0 && !_mailDragActive && !_rowDeletePending)
            ReloadMessages(false, true);
        StatusText.Text = "Screen refreshed from the mail on this computer. Use Send / Receive to check the server.";
    }

    private void RefreshKey(object sender, KeyEventArgs e)
    {
        // Only a plain F5 refreshes. F5 with any modifier, or an event some other handler already
        // handled, is ignored.
        if (e.Key != Key.F5 || e.Handled || Keyboard.Modifiers != ModifierKeys.None)
            return;

        e.Handled = true;
        _ = RefreshViewAsync();
    }

    private static bool IsSentFolder(string folder)
    {
        // Only the last path segment is compared, with either separator and ignoring case. For
        // example, "Archive\Sent Items" gives "SENT ITEMS", which matches.
        string name = folder.Replace('\\', '/').Split('/').Last().ToUpperInvariant();
        return name is "SENT" or "SENT ITEMS" or "SENT MESSAGES" or "SENT MAIL";
    }

    private void AddReplyWatchMenu(ContextMenu menu, MailRow[]? rows)
    {
        // Offered only for a single selected message in a sent folder while storage is open.
        if (rows is not { Length: 1 } || !IsSentFolder(rows[0].Folder) || _storage is null)
            return;

        var row = rows[0];
        var storage = _storage;
        var watch = new MenuItem
        {
            Header = "Remind me if no reply",
            ToolTip = "Quatevik reminds you (desktop alert and the Today page) if nobody replies in time"
        };
        foreach (var (label, days) in ReplyWatch.Choices)
        {
            var item = new MenuItem { Header = "In " + label };
            item.Click += (_, _) =>
            {
                try
                {
                    // The message file is read when the choice is clicked. The watch stores the To
                    // and Cc addresses, an empty Message-ID if the header is missing, and the row
                    // subject when the message has none.
                    using var message = MimeMessage.Load(row.FilePath);
                    var recipients = message.To.Mailboxes.Concat(message.Cc.Mailboxes).Select(m => m.Address);
                    new ReplyWatch(storage).Add(Guid.NewGuid(), message.MessageId ?? "", message.Subject ?? row.Subject, recipients, DateTimeOffset.Now, days);
                    StatusText.Text = $"You will be reminded in {label} if nobody replies to “{row.Subject}”.";
                }
                catch (Exception ex) when (ex is IOException or FormatException or UnauthorizedAccessException)
                {
                    StatusText.Text = "Could not set the reminder: " + ex.Message;
                }
            };
            watch.Items.Add(item);
        }
        menu.Items.Add(watch);
    }

    internal async Task CheckReplyRemindersAsync()
    {
        // Runs at most once a minute and never twice at once. The timestamp is set before the
        // work, so a failed check also waits a minute.
        if (_replyCheckRunning || _closing || DateTime.Now - _replyCheckedAt < TimeSpan.FromMinutes(1))
            return;

        _replyCheckRunning = true;
        _replyCheckedAt = DateTime.Now;
        try
        {
            var sources = DailySources();
            var due = await Task.Run(() =>
            {
                var found = new List<ReplyWatchItem>();
                foreach (var source in sources)
                {
                    try
                    {
                        // Storage errors in one source are skipped so the other sources are still
                        // checked.
                        var watch = new ReplyWatch(source.Storage);
                        watch.CheckReplies(source.Index);
                        // Due items are marked notified before they are returned, so each one is
                        // announced only once.
                        var fresh = watch.Due(DateTimeOffset.UtcNow).Where(item => !item.Notified).ToArray();
                        if (fresh.Length != 0)
                        {
                            watch.MarkNotified(fresh.Select(item => item.Id));
                            found.AddRange(fresh);
                        }
                    }
                    catch (Exception ex) when (ex is IOException or SqliteException or UnauthorizedAccessException)
                    {
                    }
                }
                return found;
            });
            if (due.Count == 0 || _closing)
                return;

            // At most three items are listed in the alert, and the title carries the full count.
            // For example, five due items give three entries and "5 messages have no reply yet".
            var arrivals = due.Take(3)
                .Select(item => new NewMailArrival("", "No reply yet", item.Recipients, item.Subject, DateTimeOffset.Now))
                .ToArray();
            AnnounceNewMail(
                new NewMailBatch(due.Count, arrivals, due.Count == 1 ? "No reply yet: " + due[0].Subject : $"{due.Count} messages have no reply yet"),
                ShowTodayFromAlert);
            if (_todayView is not null && DailyViewVisible)
                _todayView.ReloadAsync();
        }
        finally
        {
            _replyCheckRunning = false;
        }
    }

    private void ShowTodayFromAlert()
    {
        // Restores a minimized window before bringing it forward and opening the Today page.
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Show();
        Activate();
        ShowToday();
    }

    /// <summary>
    /// Joins folder, UidValidity and Uid with newlines. For example, folder INBOX, validity 7 and
    /// uid 42 give "INBOX\n7\n42".
    /// </summary>
    private static string DeleteKey(MailRow row) => row.Folder + "\n" + row.UidValidity + "\n" + row.Uid.ToString();

    private async void RowFollowUp_Click(object sender, RoutedEventArgs e)
    {
        // Marked handled first so the button click does not go on to the row under it.
        e.Handled = true;
        // Ignored during an archive operation, and for a row that is no longer in the current
        // list.
        if (_archiveOperation || _index is null || sender is not FrameworkElement element
            || element.DataContext is not MailRow row || !Messages.Contains(row))
            return;

        // Toggles the flag. Setting it gives a follow-up dated today. Clearing it keeps the row's
        // category while resetting the rest of the annotation state.
        bool flag = !row.Flagged;
        await SaveAnnotationsAsync([row], (index, r) =>
        {
            if (flag)
            {
                index.SetFollowUp(r, DateTime.Today, null);
                return;
            }
            index.SetAnnotationState(r, r.Category, 0, true);
        }, flag ? "Flagged for follow-up on this computer." : "Follow-up flag cleared.");
    }
}
