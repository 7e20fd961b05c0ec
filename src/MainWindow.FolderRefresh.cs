/*
 * Rebuilds the folder pane from the mail index on a background thread, then merges the result into
 * Folders in place and restores the selection. It reloads the messages unless a PST is shown. A
 * revision counter and the _folderQueryGate semaphore make overlapping refreshes give way to the
 * newest one. The paging handlers move _offset and reload through ReloadMessages, which stores the
 * running load task.
 */
using System.Windows;
using DesktopMail.Core;
using System.Text.Json;
using System.Net.Http;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Ical.Net;
using WpfMouse = System.Windows.Input.Mouse;
using WpfGrid = System.Windows.Controls.Grid;
using WpfColumn = System.Windows.Controls.ColumnDefinition;
using WpfRow = System.Windows.Controls.RowDefinition;
using WpfPanel = System.Windows.Controls.StackPanel;
using WpfButton = System.Windows.Controls.Button;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfLabel = System.Windows.Controls.Label;
using WpfWindow = System.Windows.Window;
using WpfTreeView = System.Windows.Controls.TreeView;
using WpfTreeViewItem = System.Windows.Controls.TreeViewItem;
using WpfListBoxItem = System.Windows.Controls.ListBoxItem;
using WpfSystemFonts = System.Windows.SystemFonts;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using WpfTabItem = System.Windows.Controls.TabItem;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfSaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace DesktopMail;

public partial class MainWindow
{
    private async Task RefreshFoldersAsync()
    {
        // Skipped while switching accounts or dragging mail, because changing rows under a drag or
        // a navigation would disturb it.
        if (_index == null || _navigatingAccount || _mailDragActive) return;
        // Each call takes a new revision, so any later call makes this one stale. Staleness is
        // checked after the gate wait and again after the query.
        int revision = ++_folderRefreshRevision;
        // The index, storage and account are captured so the background query works on one
        // consistent account even if the fields change meanwhile.
        var index = _index;
        var storage = _storage;
        var account = _account;
        await _folderQueryGate.WaitAsync();
        List<FolderRow> list;
        try
        {
            if (_closing || !ReferenceEquals(index, _index) || revision != _folderRefreshRevision) return;
            list = await Task.Run(() =>
            {
                // Server-side counts are merged only for non-POP accounts with
                // InboxFirstDownloads. Server folders called Outbox are dropped here so only the
                // local Outbox row is shown.
                var rows = (account?.InboxFirstDownloads is true && !account.IsPop
                        ? index.WithServerCounts(index.ListFolders())
                        : index.ListFolders())
                    .Where(f => !f.FullName.Equals("Outbox", StringComparison.OrdinalIgnoreCase)
                        && f.FullName != MainWindow.OutboxFolder)
                    .ToList();
                // The local Outbox count includes only items whose state is Queued, Sending or
                // Check delivery.
                rows.Add(new FolderRow(MainWindow.OutboxFolder, "local", new OutboxStore(storage).List()
                    .Count(i => i.State is "Queued" or "Sending" or "Check delivery")));
                var draftCount = new DraftStore(storage).List(out _).Count;
                return DraftsFolder.Merge(rows, draftCount);
            });
        }
        catch (Exception exception)
        {
            // The error is shown only if the same account is still open, so a stale failure cannot
            // overwrite another account's status.
            if (ReferenceEquals(index, _index))
                StatusText.Text = "Cannot load folders: " + exception.Message;
            return;
        }
        finally
        {
            _folderQueryGate.Release();
        }
        if (_closing || _navigatingAccount || _mailDragActive || !ReferenceEquals(index, _index)
            || revision != _folderRefreshRevision) return;
        bool pst = PstHost.Visibility == Visibility.Visible;
        // While a PST is shown the folder list has no selection, so the folder saved before the
        // PST opened is used instead.
        string? previous = (FolderList.SelectedItem as FolderRow)?.FullName
            ?? (pst ? (_folderBeforePst as FolderRow)?.FullName : null);
        // Rows are matched on name and UidValidity together. A folder whose UidValidity changed
        // gets a fresh row instead of reusing the old one.
        var existingFolders = Folders.ToDictionary(f => (f.FullName, f.UidValidity));
        // Re-read changes in place. Replacing every row made WPF briefly
        // clear the ListBox selection and fetch the opened folder again.
        list = list.Select(f =>
        {
            if (existingFolders.TryGetValue((f.FullName, f.UidValidity), out var existing))
            {
                existing.UpdateCounts(f);
                return existing;
            }
            return f;
        }).ToList();
        list = ArrangeAccountFolders(list, _account?.StorageIdentity ?? "").ToList();
        // Set while the collection is edited so Folder_SelectionChanged ignores the selection
        // changes this causes.
        _restoringFolders = true;
        var desired = new HashSet<FolderRow>(list);
        // Rows are removed from the end backwards so the remaining indices stay valid.
        for (int i = Folders.Count - 1; i >= 0; i--)
            if (!desired.Contains(Folders[i])) Folders.RemoveAt(i);
        // Each position is moved or inserted until Folders matches list. For example, Folders [B,
        // A] with list [A, B] moves A from 1 to 0, and B is then already in place.
        for (int i = 0; i < list.Count; i++)
        {
            if (i < Folders.Count && ReferenceEquals(Folders[i], list[i])) continue;
            int old = Folders.IndexOf(list[i]);
            if (old >= 0) Folders.Move(old, i); else Folders.Insert(i, list[i]);
        }
        // The selection falls back from the previous folder to INBOX, then to the first row, and
        // stays null only if the list is empty.
        var selected = list.FirstOrDefault(f => f.FullName == previous)
            ?? list.FirstOrDefault(f => f.FullName.Equals("INBOX", StringComparison.OrdinalIgnoreCase))
            ?? list.FirstOrDefault();
        if (pst)
        {
            _folderBeforePst = selected;
            FolderList.SelectedItem = null;
        }
        else if (selected != null) FolderList.SelectedItem = Folders.First(f => f.FullName == selected.FullName);
        if (_account != null)
            _account.OpenMailFolder = selected?.FullName;
        _restoringFolders = false;
        // Never reload mail while the PST or another source is on screen:
        // reloading re-selects the mail folder and kicks off the network
        // sync we just abandoned, which looks like it "snaps back".
        if (!pst) ReloadMessages(selected?.FullName != previous, selected?.FullName == previous);
        RefreshFavoriteFolders();
    }
    private void ReloadMessages(bool resetPage = false, bool preserveSelection = false)
    {
        _localMessageLoad = ReloadMessagesAsync(resetPage, preserveSelection);
    }

    /// <summary>
    /// The offset is clamped at zero. For example, an offset of 30 with a PageSize of 50 goes back
    /// to 0.
    /// </summary>
    private void Prev_Click(object sender, RoutedEventArgs e) { _offset = Math.Max(0, _offset - PageSize); ReloadMessages(); }
    /// <summary>
    /// Next advances by the number of rows actually shown. For example, offset 0 with 50 rows shown
    /// moves to 50.
    /// </summary>
    private void Next_Click(object sender, RoutedEventArgs e) { _offset += Messages.Count; ReloadMessages(); }
}
