/*
 * Loads the message list for the current folder, filter and search, or switches to the local
 * drafts or outbox views. UI state is read into locals before the query runs on a background
 * thread, and a shared revision counter lets each load detect that a newer one has started and
 * discard its results. A semaphore runs one index query at a time. After a load, rows are applied,
 * the preview is reset if nothing stays selected, paging controls are updated and expanded threads
 * are reopened.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Resources;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;
using MailKit.Search;
using Microsoft.Win32;
using MimeKit;
using XstReader;
using DesktopMail.Core;

namespace DesktopMail;

public partial class MainWindow : Window
{
    // Taskbar flash settings.
    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        /// <summary>
        /// Sequential layout so the fields match the Win32 FLASHWINFO structure used for taskbar
        /// flashing; cbSize must hold the structure's byte size.
        /// </summary>
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    internal enum UpdateChoice
    {
        InstallNow = 0,
        Later = 1,
        DontRemind = 2,
    }

    /// <summary>
    /// Every call takes a new revision number, so only the latest call updates the list; an earlier
    /// call that finishes later returns without effect.
    /// </summary>
    private async Task ReloadMessagesAsync(bool resetPage = true, bool preserveSelection = false)
    {
        // A refresh that keeps the selection is skipped while mail is being dragged.
        if (preserveSelection && _mailDragActive) return;
        var queueRevision = _messageLoadRevision + 1;
        _messageLoadRevision = queueRevision;
        ResetFolderViewIfChanged();
        UpdateFolderShortcuts();
        RefreshFavoriteCounts();
        if (FavoriteFilter == "Snoozed")
        {
            RefreshSnoozedCount();
            // The Snoozed view also tells of the messages scheduled to send later.
            ShowScheduledBar(_storage is null ? Array.Empty<OutboxItem>() : new OutboxStore(_storage).Scheduled());
        }
        else ShowScheduledBar(Array.Empty<OutboxItem>());
        // Drafts and outbox get their own views only when searching the current folder and no
        // FollowUp, Large or Snoozed filter is active.
        if (SearchScope.SelectedIndex != 1 && FavoriteFilter is not ("FollowUp" or "Large" or "Snoozed") &&
            DraftsFolder.IsDrafts((FolderList.SelectedItem as FolderRow)?.FullName))
        {
            ShowLocalDraftsFolder();
            return;
        }

        if (SearchScope.SelectedIndex != 1 && FavoriteFilter is not ("FollowUp" or "Large" or "Snoozed") &&
            (FolderList.SelectedItem as FolderRow)?.FullName == OutboxFolder)
        {
            ShowOutboxFolder();
            return;
        }
        HideOutboxFolder();

        if (resetPage) _offset = 0;
        // A refresh that keeps the selection on the same page keeps the enlarged window limit; any
        // other load goes back to one page.
        if (!preserveSelection || resetPage) _messageWindowLimit = PageSize;
        if (!preserveSelection)
        {
            _previewVersion++;
            _previewBodyCts?.Cancel();
            // The flag stays set while the list is cleared and is reset in finally even if
            // clearing throws.
            _restoringMessages = true;
            try
            {
                MessageGrid.SelectedItem = null;
                Messages.Clear();
            }
            finally
            {
                _restoringMessages = false;
            }
            PreviewSubject.Text = "Loading selected folder…";
            PreviewFrom.Text = PreviewTo.Text = PreviewDate.Text = "";
            AttachmentPanel.Visibility = Visibility.Collapsed;
            FolderTitle.Text = (FolderList.SelectedItem as FolderRow)?.FriendlyName ?? "Messages";
        }
        // Values are read here on the UI thread, because the query lambda below runs on the thread
        // pool and must not touch WPF controls.
        var folder = FolderList.SelectedItem as FolderRow;
        var index = _index;
        var search = SearchBox.Text;
        var filter = FavoriteFilter;
        var field = (SearchField.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "All";
        var sort = (MailSort.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Date";
        var offset = _offset;
        var limit = _messageWindowLimit;
        var ascending = _sortAscending;
        var all = SearchScope.SelectedIndex == 1;
        // The Large filter with date sort lists biggest first instead.
        if (filter == "Large" && sort == "Date") { sort = "Size"; ascending = false; }
        string[] unreadSession = filter == "Unread" ? _unreadReadSession.ToArray() : [];
        var conversations = ConversationToggle.IsChecked == true && ConversationsApply(search, filter, sort, all, folder);
        var focus = FocusFilter(search, filter, folder);
        if (!preserveSelection) _expandedThreads.Clear();     // new view — no conversations pre-expanded
        IReadOnlyList<MailRow> rows;
        try
        {
            await _messageQueryGate.WaitAsync();
            try
            {
                // Checked again after waiting for the gate, since another reload or an index swap
                // may have happened meanwhile.
                if (_closing || queueRevision != _messageLoadRevision || !ReferenceEquals(index, _index)) return;
                rows = await Task.Run(() => index.Search(search, field, sort, offset, limit, ascending, all,
                    filter, folder, unreadSession, conversations, focus));
            }
            finally
            {
                _messageQueryGate.Release();
            }
        }
        catch (Exception ex)
        {
            // An error is shown only if this load is still the current one.
            if (queueRevision == _messageLoadRevision && !_closing) StatusText.Text = "Cannot load messages: " + ex.Message;
            return;
        }
        if (_closing || (preserveSelection && _mailDragActive) || queueRevision != _messageLoadRevision || !ReferenceEquals(index, _index)) return;
        // A limit of int.MaxValue means no paging; otherwise a result longer than the limit marks
        // a further page and is cut. With limit 100 and 101 rows, Next is enabled and 100 rows are
        // shown.
        _hasMoreMessages = limit != int.MaxValue && rows.Count > limit;
        if (_hasMoreMessages) rows = rows.Take(limit).ToArray();
        var selectedId = ApplyMessageRows(rows, preserveSelection);
        foreach (var row in Messages) row.AlwaysShowSize = sort == "Size";
        if (selectedId == null)
        {
            _previewVersion++;
            AttachmentList.ItemsSource = null;
            AttachmentPanel.Visibility = Visibility.Collapsed;
            PreviewBody.Text = "";
            PreviewSubject.Text = "Select a message";
            PreviewFrom.Text = PreviewTo.Text = PreviewDate.Text = "";
        }
        FolderTitle.Text = FavoriteFilter switch
        { "FollowUp" => "Follow Up", "Large" => "Large mail (1 MB and more)",
            "Snoozed" => "Snoozed", _ => folder?.FriendlyName ?? "Messages" };
        CountText.Text = $"{rows.Count:N0} messages loaded";
        // Page number is one-based: offset 200 with PageSize 100 gives page 3.
        PageText.Text = (_offset / PageSize + 1).ToString();
        PrevPage.IsEnabled = _offset > 0;
        NextPage.IsEnabled = _hasMoreMessages;
        ApplyConversationGrouping();
        FillListPreviews(Messages.ToArray());
        UpdateFocusTabs();
        // Threads are reopened only if no newer reload started during the awaits above.
        if (queueRevision == _messageLoadRevision) await ReopenThreadsAsync();
    }

    /// <summary>
    /// When the PST viewer is showing, the search runs inside it; otherwise the daily view is
    /// closed with the query text kept, and the mail list reloads without resetting page or
    /// selection.
    /// </summary>
    private async void UsePstViewer()
    {
        if (PstHost.Visibility == Visibility.Visible && PstHost.Content is PstViewerControl pst)
        {
            await pst.SearchAsync(SearchBox.Text, (SearchField.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "All",
                SearchScope.SelectedIndex == 1);
            return;
        }
        if (DailyViewVisible)
        {
            var query = SearchBox.Text;
            HideLocalPst();
            SearchBox.Text = query;
        }
        ModuleTabs.SelectedIndex = 0;
        ReloadMessages(preserveSelection: true, resetPage: false);
    }
}
