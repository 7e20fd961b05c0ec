/*
 * Nested helper classes of MainWindow hold the controls and window state that event handlers and
 * closures need, and route each action back to the owning window. They cover opening a selected
 * draft, where a server-only draft is copied into a local draft first, and sidebar nodes for local
 * archives and PST files. Those nodes share the owner's _pstViews cache, keyed by archive root or
 * file path, so each source gets one viewer. They also cover dragging mail rows onto folders,
 * per-row transfers, reminder window buttons and ribbon menus. Fields start as null! or empty and
 * must be set before any handler runs.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DesktopMail.Core;
using MimeKit;

namespace DesktopMail;

public partial class MainWindow
{
    private sealed partial class DraftListScope
    {
        public Selector list = null!;
        public MainWindow owner = null!;

        /// <summary>
        /// A local copy is opened directly. A server-only row first gets its body downloaded,
        /// parsed and saved as a new local draft, which is then opened in a compose tab. Being
        /// async void, every failure is caught here and shown in a message box.
        /// </summary>
        internal async void OpenSelectedDraft()
        {
            // Account and storage are captured before any await, so later steps keep using the
            // account the user clicked in.
            if (list.SelectedItem is not DraftListItem item || owner._account == null || owner._storage == null) return;
            var account = owner._account;
            var storage = owner._storage;
            try
            {
                var draft = item.Local;
                if (draft == null && item.Server is { } row)
                {
                    await owner.EnsureMessageBodyAsync(row, default);
                    // The account may switch during the download; comparing StorageIdentity with
                    // the captured account drops the open instead of mixing accounts.
                    if (owner._account?.StorageIdentity != account.StorageIdentity) return;
                    // The download can still leave only headers or no file on disk, and parsing
                    // needs the full file.
                    if (row.IsHeaderOnly || !File.Exists(row.FilePath))
                        throw new InvalidOperationException("This server draft has not been downloaded yet. Sync the Drafts folder and try again.");
                    // Parsing runs on the thread pool to keep the UI thread free.
                    var message = await Task.Run(() => MimeMessage.Load(row.FilePath));
                    // Attachments of the converted draft go under the storage root in
                    // LocalDrafts/Attachments.
                    draft = DraftsFolder.FromServerMessage(message, Path.Combine(storage.Root, "LocalDrafts", "Attachments"));
                    new DraftStore(storage).Save(draft);
                    owner._selectedLocalDraftId = draft.Id;
                }
                if (draft == null) return;
                var compose = new ComposeWindow(account, storage, null, draft, null, owner._settings.VisibleAccounts());
                owner.OpenComposeTab(compose, account, storage);
                // The note is set whenever the item has a server row, even if a local copy was
                // opened.
                if (item.Server != null)
                    compose.DraftStatus.Text = "Your copy of a server draft · the server copy is not changed";
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, ex.Message, "Cannot open draft");
            }
        }
    }

    /// <summary>
    /// Sidebar node for a LocalMailArchive. Its viewer is created lazily and cached in _pstViews
    /// under archive.Root.
    /// </summary>
    private sealed class LocalArchiveNode
    {
        public MainWindow owner = null!;
        public LocalMailArchive archive = null!;
        public Expander node = null!;
        public ContextMenu menu = null!;

        internal void Show()
        {
            // Only the first call creates the viewer, places its folder tree in the expander and
            // subscribes Activated. Later calls reuse the cached view, so the handler is attached
            // once.
            if (!owner._pstViews.TryGetValue(archive.Root, out var view))
            {
                view = new PstViewerControl(archive);
                owner._pstViews[archive.Root] = view;
                node.Content = view.FolderTree;
                view.Activated += () => owner.ShowLocalPst(view);
            }
            owner.ShowLocalPst(view);
        }

        internal void OnHeaderClick(object sender, RoutedEventArgs e)
        {
            // Marking the click handled stops later handlers on the route from also reacting to
            // the header click.
            e.Handled = true;
            Show();
        }

        /// <summary>
        /// Items are appended, so the order of AddMenuItem calls sets the menu order.
        /// </summary>
        internal void AddMenuItem(string title, Action action)
        {
            var item = new MenuItem { Header = title };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        internal void Open()
        {
            node.IsExpanded = true;
            Show();
        }

        internal void Rename() => owner.RenameLocalMail(archive);

        internal void StartJob() => owner.StartLocalMailJob(archive, false);

        internal void StartFullJob() => owner.StartLocalMailJob(archive, true);

        internal void OpenLocation() => owner.OpenLocalPath(archive.Root);

        internal void ShowReport() => owner.ShowImportReport(archive);

        internal void Remove() => owner.RemoveLocalArchive(archive, node);

        /// <summary>
        /// Show runs first so the view is sure to be in _pstViews before the indexer reads it,
        /// which would otherwise throw KeyNotFoundException.
        /// </summary>
        internal void ExpandFolders(bool expand)
        {
            node.IsExpanded = true;
            Show();
            owner._pstViews[archive.Root].SetFolderExpansion(expand);
        }
    }

    /// <summary>
    /// Sidebar node for a PST file, following the same lazy, cached viewer pattern keyed by the
    /// file path.
    /// </summary>
    private sealed class LocalPstNode
    {
        public string path = "";
        public MainWindow owner = null!;
        public Expander node = null!;
        public MenuItem grouping = null!;

        /// <summary>
        /// Case-insensitive, so a Tag of "C:\Mail\a.pst" matches a path of "c:\mail\A.PST".
        /// </summary>
        internal bool HasPath(Expander candidate) =>
            string.Equals(candidate.Tag as string, path, StringComparison.OrdinalIgnoreCase);

        internal void Show()
        {
            if (!owner._pstViews.TryGetValue(path, out var view))
            {
                view = new PstViewerControl(path, true);
                owner._pstViews[path] = view;
                node.Content = view.FolderTree;
                view.Activated += () => owner.ShowLocalPst(view);
            }
            owner.ShowLocalPst(view);
        }

        internal void OnHeaderClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            Show();
        }

        internal void Open(object sender, RoutedEventArgs e)
        {
            node.IsExpanded = true;
            Show();
        }

        internal async void Import(object sender, RoutedEventArgs e)
        {
            await owner.BeginLocalImportAsync(path);
        }

        /// <summary>
        /// Modal dialog that changes only the name stored in _localPsts. On success the header
        /// becomes the new name plus " · Local PST", and setting DialogResult closes the dialog. On
        /// failure the dialog stays open for another try.
        /// </summary>
        internal void Rename(object sender, RoutedEventArgs e)
        {
            var dialog = new Window
            {
                Title = "Rename local PST",
                Owner = owner,
                Width = 400,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            var panel = new StackPanel { Margin = new Thickness(20) };
            dialog.Content = panel;
            panel.Children.Add(new TextBlock { Text = "Name shown in Triosync (the PST file is unchanged)", TextWrapping = TextWrapping.Wrap });
            var input = new TextBox { Text = owner._localPsts.DisplayName(path), Margin = new Thickness(0, 12, 0, 12), MaxLength = 100 };
            panel.Children.Add(input);
            var save = new Button { Content = "Save", IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };
            panel.Children.Add(save);
            save.Click += (_, _) =>
            {
                try
                {
                    owner._localPsts.Rename(path, input.Text);
                    node.Header = owner._localPsts.DisplayName(path) + " · Local PST";
                    dialog.DialogResult = true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(dialog, ex.Message, "Cannot rename");
                }
            };
            // Focusing and selecting all on load lets typing replace the current name at once.
            dialog.Loaded += (_, _) =>
            {
                input.Focus();
                input.SelectAll();
            };
            dialog.ShowDialog();
        }

        internal void OpenLocation(object sender, RoutedEventArgs e)
        {
            try
            {
                // Explorer's /select, switch with a quoted full path opens the folder with the
                // file highlighted. GetFullPath resolves a relative path against the current
                // directory.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + Path.GetFullPath(path) + "\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, ex.Message, "Cannot open location");
            }
        }

        internal void ApplyDateGrouping(object sender, RoutedEventArgs e)
        {
            node.IsExpanded = true;
            Show();
            // Show makes sure the view exists, then the menu item's checked state is passed on as
            // the grouping setting.
            owner._pstViews[path].SetDateGrouping(grouping.IsChecked);
        }

        internal void RefreshDateGrouping(object sender, RoutedEventArgs e)
        {
            // With no viewer created yet the item shows checked. Otherwise it mirrors the viewer's
            // DateGrouping.
            grouping.IsChecked = !owner._pstViews.TryGetValue(path, out var view) || view.DateGrouping;
        }

        /// <summary>
        /// The file is dropped from _localPsts first, then from the cache. If its viewer is on
        /// screen, the host is hidden and cleared before CloseAsync is awaited. The node is removed
        /// from the sidebar last, so an exception midway leaves the node in place and shows a
        /// message.
        /// </summary>
        internal async void CloseDataFile(object sender, RoutedEventArgs e)
        {
            try
            {
                owner._localPsts.Remove(path);
                if (owner._pstViews.Remove(path, out var view))
                {
                    if (ReferenceEquals(owner.PstHost.Content, view))
                    {
                        owner.HideLocalPst();
                        owner.PstHost.Content = null;
                    }
                    await view.CloseAsync();
                }
                owner.LocalDataFiles.Children.Remove(node);
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, ex.Message, "Cannot close data file");
            }
        }

        internal void ExpandFolders(bool expand)
        {
            node.IsExpanded = true;
            Show();
            owner._pstViews[path].SetFolderExpansion(expand);
        }
    }

    /// <summary>
    /// IsOther compares by reference, so it is true for every viewer except the stored instance and
    /// can serve as a filter predicate.
    /// </summary>
    private sealed class PstViewFilter
    {
        public PstViewerControl view = null!;

        internal bool IsOther(PstViewerControl candidate) => !ReferenceEquals(candidate, view);
    }

    /// <summary>
    /// Holds drag state between mouse down, move and up on the message grid, and between drag over
    /// and drop on the folder list.
    /// </summary>
    private sealed class MailDragScope
    {
        public ListBoxItem? highlighted;
        public bool armed;
        public Point start;
        public MainWindow owner = null!;
        public MailRow[] selectedRows = [];

        /// <summary>
        /// Clears the previous highlight before setting the new one, so at most one folder item is
        /// highlighted. Passing null just clears.
        /// </summary>
        internal void Highlight(ListBoxItem? item)
        {
            if (highlighted != null)
                MailDropTarget.SetIsHighlighted(highlighted, false);
            highlighted = item;
            if (item != null)
                MailDropTarget.SetIsHighlighted(item, true);
        }

        internal void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Each press starts disarmed, so a press outside a row never leaves a stale drag
            // armed.
            armed = false;
            start = e.GetPosition(owner.MessageGrid);
            if (e.OriginalSource is not DependencyObject source) return;
            var container = MailContainer(owner.MessageGrid, source);
            if (container?.DataContext is not MailRow row) return;
            // Walks up from the pressed element to the grid. Content elements such as text runs
            // are outside the visual tree, so their content or logical parent is used. A button
            // anywhere on the way cancels arming, so buttons inside rows keep their normal click.
            for (var current = source; current != null && current != owner.MessageGrid;)
            {
                if (current is ButtonBase) return;
                current = current is ContentElement content
                    ? ContentOperations.GetParent(content) ?? (content as FrameworkContentElement)?.Parent
                    : VisualTreeHelper.GetParent(current);
            }
            armed = true;
            // A press on a selected row drags the whole selection. A press on an unselected row
            // drags just that row.
            selectedRows = container.IsSelected ? owner.MessageGrid.SelectedItems.OfType<MailRow>().ToArray() : [row];
            owner._mailInteractionUntil = DateTimeOffset.UtcNow.AddSeconds(3);
            // With several rows selected and no modifier keys, marking the press handled keeps the
            // list's own mouse-down selection handling from running. The multi-row selection
            // therefore survives until the drag starts, and capture keeps the moves coming to the
            // grid.
            if (container.IsSelected && selectedRows.Length > 1 && Keyboard.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                Mouse.Capture(owner.MessageGrid);
            }
        }

        internal void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Disarms on left release and gives back the capture taken on press.
            if (armed && e.ChangedButton == MouseButton.Left)
            {
                armed = false;
                if (Mouse.Captured == owner.MessageGrid)
                    Mouse.Capture(null);
            }
        }

        internal void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!armed || e.LeftButton != MouseButtonState.Pressed || owner._account == null) return;
            var delta = e.GetPosition(owner.MessageGrid) - start;
            // A drag starts only once either axis passes the system threshold. With a threshold of
            // 4, a move of (3, 2) returns and a move of (5, 0) proceeds.
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            armed = false;
            var rows = selectedRows;
            // Capture is released before the rows are checked, so a refused drag leaves nothing in
            // flight and the list no longer holds the mouse.
            Mouse.Capture(null);
            if (!owner.CanChangeMail(rows)) return;
            var data = new DataObject();
            // The payload carries the account's StorageIdentity so a drop can reject rows from
            // another account.
            data.SetData(MailDragFormat, new MailDrag(owner._account.StorageIdentity, rows));
            owner._mailDragActive = true;
            try
            {
                // DoDragDrop blocks until the drag ends. The finally block resets the flags and
                // highlight even if it throws.
                DragDrop.DoDragDrop(owner.MessageGrid, data, DragDropEffects.Move);
            }
            finally
            {
                owner._mailDragActive = false;
                owner._mailInteractionUntil = DateTimeOffset.UtcNow.AddSeconds(3);
                Highlight(null);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Hit-tests the folder list under the cursor and takes the FolderRow of the containing
        /// item. It returns true only when the payload is present, belongs to the current account,
        /// a folder was hit and CanDropMail allows it.
        /// </summary>
        internal bool TryResolveDrop(DragEventArgs e, out MailDrag? drag, out FolderRow? folder)
        {
            drag = e.Data.GetData(MailDragFormat) as MailDrag;
            folder = MailContainer(owner.FolderList,
                owner.FolderList.InputHitTest(e.GetPosition(owner.FolderList)) as DependencyObject)?.DataContext as FolderRow;
            return drag != null && drag.Account == owner._account?.StorageIdentity && folder != null &&
                owner.CanDropMail(drag.Rows, folder);
        }

        internal void OnDragOver(object sender, DragEventArgs e)
        {
            // Drags that carry FolderOrderFormat are returned from without being handled, leaving
            // them to other handlers.
            if (e.Data.GetDataPresent(FolderOrderFormat)) return;
            var ok = TryResolveDrop(e, out _, out var folder);
            e.Effects = ok ? DragDropEffects.Move : DragDropEffects.None;
            Highlight(ok ? owner.FolderList.ItemContainerGenerator.ContainerFromItem(folder) as ListBoxItem : null);
            e.Handled = true;
        }

        internal void OnDragLeave(object sender, DragEventArgs e)
        {
            Highlight(null);
        }

        /// <summary>
        /// Async void, so the move runs after the drop event has returned.
        /// </summary>
        internal async void OnDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(FolderOrderFormat)) return;
            Highlight(null);
            e.Handled = true;
            if (TryResolveDrop(e, out var drag, out var folder))
                await owner.DropMailRowsAsync(drag!.Rows, folder!);
        }
    }

    /// <summary>
    /// Bundles destination, copy flag, account and token, so one row can be transferred with a
    /// single argument. The token is the one set when the scope was filled.
    /// </summary>
    private sealed class MailTransferScope
    {
        public MainWindow owner = null!;
        public string destination = "";
        public bool copy;
        public AccountSettings account = null!;
        public CancellationToken ct;

        internal Task<string> TransferAsync(MailRow row) =>
            owner._mailService.TransferAsync(account, row, destination, copy, ct);
    }

    private sealed class MailReminderScope
    {
        public MainWindow owner = null!;
        public StackPanel actions = null!;
        public Window window = null!;
        public MailIndex index = null!;
        public (string, string, DateTimeOffset) pending;

        /// <summary>
        /// The key joins the first item and the time in round-trip "O" format with "|". The same
        /// first item at another time counts as a different reminder, and the second item plays no
        /// part.
        /// </summary>
        internal bool IsNotShown((string, string, DateTimeOffset) reminder) =>
            !owner._shownMailReminders.Contains(reminder.Item1 + "|" + reminder.Item3.ToString("O"));

        /// <summary>
        /// A click runs the action, closes the window, and reloads messages only if the owner still
        /// shows the same index instance. If the action throws, the window stays open and shows the
        /// error.
        /// </summary>
        internal void AddAction(string title, Action action)
        {
            var button = new Button { Content = title };
            actions.Children.Add(button);
            button.Click += (_, _) =>
            {
                try
                {
                    action();
                    window.Close();
                    if (owner._index == index)
                        owner.ReloadMessages(false, true);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(window, ex.Message, "Cannot update reminder");
                }
            };
        }

        /// <summary>
        /// Moves the pending reminder to 15 minutes after the local current time.
        /// </summary>
        internal void Snooze() =>
            index.RescheduleFollowUpReminder(pending.Item1, DateTimeOffset.Now.AddMinutes(15));

        /// <summary>
        /// Passes null instead of a new time for the pending reminder.
        /// </summary>
        internal void Dismiss() =>
            index.RescheduleFollowUpReminder(pending.Item1, null);

        /// <summary>
        /// Clears the owner's _mailReminderWindow once this window has closed.
        /// </summary>
        internal void OnClosed(object? sender, EventArgs e)
        {
            owner._mailReminderWindow = null;
        }
    }

    private sealed partial class RibbonScope
    {
        public MainWindow owner = null!;
        public Button read = null!;
        public ToolBar ribbon = null!;

        internal void OnLayoutChanged(object? sender, EventArgs e)
        {
            owner.AlignSearchToMailList();
        }

        internal void ShowMail(object sender, RoutedEventArgs e)
        {
            // Selects the first module tab.
            owner.ModuleTabs.SelectedIndex = 0;
        }

        /// <summary>
        /// Builds a fresh menu on each click with "Mark read" and "Mark unread". Both items share
        /// MailAction_Click and differ only in their Tag, "Read" or "Unread".
        /// </summary>
        internal void ShowReadMenu(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu { PlacementTarget = read };
            foreach (var state in new[] { "Read", "Unread" })
            {
                var item = new MenuItem { Header = "Mark " + state.ToLowerInvariant(), Tag = state };
                item.Click += owner.MailAction_Click;
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }
    }
}
