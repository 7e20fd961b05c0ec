/*
 * Keeps the local data section of the folder pane: PST files opened read-only and Local Mail
 * archives made by importing a PST. Startup fills the pane once from the saved lists, and opening
 * or importing later adds Expander nodes whose Tag holds the path or archive root; a request for a
 * path already shown reuses its node. Import and re-index jobs each run in a small owned window,
 * tracked in _localJobs by archive root so each archive has at most one job at a time, and report
 * into the import activity list. A viewer shown over the mail list remembers the selected folder
 * so hiding it can reselect that folder, with _restoringFolders raised around those selection
 * changes.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DesktopMail.Core;
using Microsoft.Win32;

namespace DesktopMail;

public partial class MainWindow
{
    /// <summary>
    /// Puts the PST files opened earlier and the Local Mail archives in the folder pane, once. An
    /// archive whose import did not finish is listed in the import activity panel.
    /// </summary>
    private void InitializeLocalPsts()
    {
        // The flag is set before any work, so a later call does nothing even if loading failed
        // part-way.
        if (_pstSidebarInitialized) return;
        _pstSidebarInitialized = true;
        // The panel starts hidden; NoteImportActivity shows it again only when some archive needs
        // attention.
        ImportActivityContainer.Visibility = Visibility.Collapsed;
        try
        {
            // This try covers only the PST list; the archive loop below has its own, so a failure
            // in one source does not stop the other.
            foreach (var path in _localPsts.List()) AddLocalPstNode(path);
        }
        catch (Exception ex) { StatusText.Text = "Local PST files: " + ex.Message; }
        try
        {
            foreach (var root in LocalMailArchive.List())
            {
                // Each archive has its own try: an archive that fails with an I/O, data, JSON or
                // access error is skipped and the rest still load; any other exception reaches the
                // outer catch and ends the loop.
                try
                {
                    var archive = new LocalMailArchive(root);
                    // The node is added before the recovery status is read, so an archive whose
                    // status cannot be read still appears in the pane.
                    AddLocalArchiveNode(archive);
                    var status = LocalImportRecovery.Read(archive);
                    if (status.NeedsAttention) NoteImportActivity(archive, status.State, status.Detail);
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or System.Text.Json.JsonException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) { StatusText.Text = "Local Mail: " + ex.Message; }
    }

    private LocalPstNode AddLocalPstNode(string path)
    {
        var scope = new LocalPstNode { path = path, owner = this };
        // When an Expander for the path is already present, the returned scope points at it and no
        // second menu or node is built.
        if (LocalDataFiles.Children.OfType<Expander>().FirstOrDefault(scope.HasPath) is { } existing)
        {
            scope.node = existing;
            return scope;
        }
        var menu = new ContextMenu();
        // Local helper that adds one menu item with its click handler, so the items appear in the
        // order of the calls below.
        void add(string title, RoutedEventHandler click) { var item = new MenuItem { Header = title }; item.Click += click; menu.Items.Add(item); }
        add("Open", scope.Open);
        add("Import into Local Mail…", scope.Import);
        add("Rename…", scope.Rename);
        add("Open file location", scope.OpenLocation);
        // The grouping item is kept on the scope so RefreshDateGrouping can update its check mark
        // each time the menu opens; it starts checked.
        scope.grouping = new MenuItem { Header = "Group messages by date", IsCheckable = true, IsChecked = true };
        scope.grouping.Click += scope.ApplyDateGrouping;
        menu.Items.Add(scope.grouping);
        menu.Opened += scope.RefreshDateGrouping;
        add("Expand all folders", (_, _) => scope.ExpandFolders(true));
        add("Collapse all folders", (_, _) => scope.ExpandFolders(false));
        menu.Items.Add(new Separator());
        add("Close data file", scope.CloseDataFile);
        // Tag holds the path, which duplicate checks look for; the header shows the display name
        // instead.
        scope.node = new Expander { Header = _localPsts.DisplayName(path) + " · Local PST", Tag = path, ToolTip = path, ContextMenu = menu };
        // The Expander's header toggle is a ButtonBase, so its Click bubbles here and the scope
        // handles header clicks.
        scope.node.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(scope.OnHeaderClick));
        LocalDataFiles.Children.Add(scope.node);
        return scope;
    }

    private LocalArchiveNode AddLocalArchiveNode(LocalMailArchive archive)
    {
        // The archive is stored before the duplicate check, so the instance passed in replaces any
        // stored one for the same root even when the node already exists.
        _localArchives[archive.Root] = archive;
        var scope = new LocalArchiveNode { owner = this, archive = archive, menu = new ContextMenu() };
        // Roots are compared without regard to case, so the same folder written with different
        // casing is not shown twice.
        if (LocalDataFiles.Children.OfType<Expander>().FirstOrDefault(e => string.Equals(e.Tag as string, archive.Root, StringComparison.OrdinalIgnoreCase)) is { } existing)
        {
            scope.node = existing;
            return scope;
        }
        scope.AddMenuItem("Open", scope.Open);
        scope.AddMenuItem("Rename…", scope.Rename);
        scope.AddMenuItem("Resume / retry import", scope.StartJob);
        scope.AddMenuItem("Re-index local mail", scope.StartFullJob);
        scope.AddMenuItem("Import report…", scope.ShowReport);
        scope.AddMenuItem("Expand all folders", () => scope.ExpandFolders(true));
        scope.AddMenuItem("Collapse all folders", () => scope.ExpandFolders(false));
        scope.AddMenuItem("Open file location", scope.OpenLocation);
        scope.menu.Items.Add(new Separator());
        scope.AddMenuItem("Remove from the folder pane…", scope.Remove);
        // The tooltip shows the archive's source rather than its root.
        scope.node = new Expander { Header = archive.Info.Name + " · Local Mail", Tag = archive.Root, ToolTip = archive.Info.Source, ContextMenu = scope.menu };
        scope.node.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(scope.OnHeaderClick));
        LocalDataFiles.Children.Add(scope.node);
        return scope;
    }

    /// <summary>Opens PST files read-only; they stay in the folder pane until closed.</summary>
    private void OpenPst_Click(object sender, RoutedEventArgs e)
    {
        // Each chosen file is handled in its own try, so one file that fails shows an error and
        // the others still open.
        var picker = new OpenFileDialog { Filter = "Outlook data files (*.pst)|*.pst", Multiselect = true, Title = "Open a PST file (read-only)" };
        if (picker.ShowDialog(this) != true) return;
        foreach (var file in picker.FileNames)
        {
            try
            {
                _localPsts.Add(file);
                // The path is made absolute before it becomes the node's Tag and tooltip.
                var scope = AddLocalPstNode(Path.GetFullPath(file));
                scope.node.IsExpanded = true;
                scope.Show();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Cannot open PST"); }
        }
    }

    private async void ImportPstLocal_Click(object sender, RoutedEventArgs e)
    {
        var picker = new OpenFileDialog { Filter = "Outlook data files (*.pst)|*.pst", Title = "Import a PST into Local Mail (the PST is not changed)" };
        if (picker.ShowDialog(this) != true) return;
        await BeginLocalImportAsync(picker.FileName);
    }

    /// <summary>
    /// Creates (or finds again) the Local Mail archive of a PST and starts importing it; an
    /// archive imported before resumes where it stopped.
    /// </summary>
    private async Task BeginLocalImportAsync(string path)
    {
        try
        {
            // Creating the archive runs on a thread-pool thread so the window stays responsive;
            // the await resumes on the UI thread.
            var archive = await Task.Run(() => LocalMailArchive.Create(path));
            // An archive already known for this root is reused, so the pane, the job table and the
            // viewers all work on one instance.
            if (_localArchives.TryGetValue(archive.Root, out var known)) archive = known;
            AddLocalArchiveNode(archive);
            StartLocalMailJob(archive, false);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Cannot import PST"); }
    }

    /// <summary>
    /// Runs the import (or, with <paramref name="reindex"/>, the rebuild of the search index) of
    /// an archive in a small window of its own, which mail sync does not wait for.
    /// </summary>
    private void StartLocalMailJob(LocalMailArchive archive, bool reindex)
    {
        // A second request for an archive whose import or re-index is running brings that job's
        // window to the front instead of starting another job.
        if (_localJobs.TryGetValue(archive.Root, out var running))
        {
            running.window.Activate();
            return;
        }
        var cts = new CancellationTokenSource();
        string operation = reindex ? "Re-index" : "Import";
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 12),
            Text = reindex ? "Rebuilding search from the local EML files…" : "Opening the PST…" };
        var stop = new Button { Content = "Stop", Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Right };
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = archive.Info.Name, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(text);
        panel.Children.Add(stop);
        var window = new Window
        {
            Title = $"{operation} · {archive.Info.Name}", Owner = this, Width = 460, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Tag = "LocalMailOperation", Content = panel
        };
        // finished switches the button from cancelling to closing and stops the Closing handler
        // from cancelling a job that has ended.
        bool finished = false;
        // Stop cancels once and disables itself until the job unwinds; after the job ends the same
        // button closes the window.
        stop.Click += (_, _) => { if (finished) window.Close(); else { cts.Cancel(); stop.IsEnabled = false; } };
        // Closing the window stops the job like Stop does; what was saved stays for Resume / retry.
        window.Closing += (_, _) => { if (!finished) cts.Cancel(); };
        // The job is registered before it starts, so a repeat request meanwhile finds it; RunAsync
        // removes it when done.
        _localJobs[archive.Root] = (window, cts);
        NoteImportActivity(archive, operation + " running", text.Text);
        window.Show();
        // RunAsync is started without awaiting; after each await it continues on the UI thread and
        // updates the window itself.
        _ = RunAsync();

        async Task RunAsync()
        {
            // Progress is created on the UI thread, so its callback runs there and can set the
            // window text and the activity row.
            var progress = new Progress<LocalMailProgress>(p =>
            {
                text.Text = reindex ? $"{p.Text}\n{p.Imported:N0} messages indexed"
                    : $"{p.Text}\n{p.Imported:N0} imported · {p.Existing:N0} already saved · {p.Errors:N0} errors";
                NoteImportActivity(archive, operation + " running", text.Text);
            });
            string state;
            try
            {
                var result = reindex ? await archive.ReindexAsync(progress, cts.Token) : await archive.ImportAsync(progress, cts.Token);
                // Any error count above zero gives the “with errors” state; for example 0 errors
                // on an import gives “Import finished”.
                state = result.Errors == 0 ? operation + " finished" : operation + " finished with errors";
                text.Text = reindex ? $"Re-index complete: {result.Imported:N0} messages."
                    : $"Import finished: {result.Imported:N0} imported, {result.Existing:N0} already saved, {result.Errors:N0} errors. The original PST is unchanged.";
            }
            catch (Exception ex)
            {
                state = operation + " stopped";
                // Cancelling from Stop or from closing the window arrives as
                // OperationCanceledException and is reported as a stop by the user; any other
                // failure shows its message.
                string reason = ex is OperationCanceledException ? "stopped by the user." : ex.Message;
                text.Text = "Stopped: " + reason + " Saved messages are kept; Resume / retry continues later.";
                // The stop is appended to the report with a round-trip timestamp; an I/O or access
                // failure while writing is ignored so the window still shows the stop.
                try { File.AppendAllText(archive.ReportPath, $"{DateTimeOffset.Now:O} Operation stopped: {reason}{Environment.NewLine}", Encoding.UTF8); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
            // finished is set before the token source is disposed, so neither Stop nor Closing
            // calls Cancel on it afterwards.
            finished = true;
            _localJobs.Remove(archive.Root);
            cts.Dispose();
            stop.Content = "Close";
            stop.IsEnabled = true;
            NoteImportActivity(archive, state, text.Text);
            // Nothing is refreshed while the main window closes; otherwise an open viewer of this
            // archive reloads its folders to show the imported mail.
            if (_closing) return;
            if (_pstViews.TryGetValue(archive.Root, out var view)) await view.RefreshLocalFoldersAsync();
        }
    }

    /// <summary>Puts an archive's current import state in the import activity panel.</summary>
    private void NoteImportActivity(LocalMailArchive archive, string status, string detail)
    {
        // Newlines in the detail become spaces so the text fits one grid row.
        var row = new ImportActivityRow(DateTime.Now, archive.Info.Name, status, detail.Replace('\n', ' '));
        // Rows are matched by archive name: the latest row for that name is replaced in place, so
        // each name keeps one row, and two archives with the same name share it.
        var old = _importActivity.LastOrDefault(r => r.Source == archive.Info.Name);
        if (old is null) _importActivity.Add(row); else _importActivity[_importActivity.IndexOf(old)] = row;
        // Every note shows the panel again, even after the user closed it.
        ImportActivityContainer.Visibility = Visibility.Visible;
    }

    private void ShowPstActivity_Click(object sender, RoutedEventArgs e)
    {
        ImportActivityContainer.Visibility = Visibility.Visible;
        ImportActivityPanel.IsExpanded = true;
    }

    private void ClosePstActivity_Click(object sender, RoutedEventArgs e) => ImportActivityContainer.Visibility = Visibility.Collapsed;

    private void ImportActivity_Expanded(object sender, RoutedEventArgs e)
    {
        // The grid is built on the first expand and then kept, bound to the activity list.
        if (_importActivityGrid != null) return;
        _importActivityGrid = new DataGrid { ItemsSource = _importActivity, IsReadOnly = true, AutoGenerateColumns = true, MaxHeight = 180,
            HeadersVisibility = DataGridHeadersVisibility.Column };
        ImportActivityPanel.Content = _importActivityGrid;
    }

    /// <summary>Shows a PST or Local Mail viewer over the mail list; the open folder is kept for later.</summary>
    private void ShowLocalPst(PstViewerControl view)
    {
        HideOutboxFolder();
        ClearDailySelection();
        // The folder is remembered only when moving from the mail list to a viewer; switching
        // between viewers keeps the folder remembered first, and with nothing selected the earlier
        // one is kept.
        if (PstHost.Visibility != Visibility.Visible || PstHost.Content is not PstViewerControl)
        {
            _folderBeforePst = FolderList.SelectedItem ?? _folderBeforePst;
            // The flag is raised only around this programmatic change and lowered in finally even
            // if the change throws.
            _restoringFolders = true;
            try { FolderList.SelectedItem = null; } finally { _restoringFolders = false; }
        }
        var filter = new PstViewFilter { view = view };
        // Other viewers drop their folder selection so only the viewer on screen shows one.
        foreach (var other in _pstViews.Values.Where(filter.IsOther)) other.ClearFolderSelection();
        ModuleTabs.SelectedIndex = 0;
        PstHost.Content = view;
        PstHost.Visibility = Visibility.Visible;
    }

    /// <summary>Takes the PST viewer or daily view off the mail list and reselects the folder that was open.</summary>
    private void HideLocalPst()
    {
        // With no viewer shown this returns early, leaving the remembered folder in place.
        if (PstHost.Visibility != Visibility.Visible) return;
        PstHost.Visibility = Visibility.Collapsed;
        if (PstHost.Content is PstViewerControl pst) pst.CancelSearch();
        ClearDailySelection();
        Title = "Triosync | Qualania";
        // The folder is found again by FullName in the current list rather than by reference, and
        // only when no folder was picked meanwhile; if none matches, the selection stays empty.
        if (_folderBeforePst is FolderRow before && FolderList.SelectedItem is null)
        {
            _restoringFolders = true;
            try { FolderList.SelectedItem = Folders.FirstOrDefault(f => f.FullName == before.FullName); }
            finally { _restoringFolders = false; }
        }
        // Cleared each time so the next viewer records the folder afresh.
        _folderBeforePst = null;
    }

    private void RenameLocalMail(LocalMailArchive archive)
    {
        var dialog = new Window { Title = "Rename Local Mail", Owner = this, Width = 400, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new StackPanel { Margin = new Thickness(20) };
        dialog.Content = panel;
        panel.Children.Add(new TextBlock { Text = "Name shown in Triosync (the mail files are unchanged)", TextWrapping = TextWrapping.Wrap });
        var input = new TextBox { Text = archive.Info.Name, Margin = new Thickness(0, 12, 0, 12), MaxLength = 100 };
        panel.Children.Add(input);
        var save = new Button { Content = "Save", IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };
        panel.Children.Add(save);
        save.Click += (_, _) =>
        {
            try
            {
                // The headers are set from archive.Info.Name after Rename, so they show whatever
                // name Rename stored; if Rename throws, the dialog stays open for another try.
                archive.Rename(input.Text);
                foreach (var node in LocalDataFiles.Children.OfType<Expander>()
                    .Where(n => string.Equals(n.Tag as string, archive.Root, StringComparison.OrdinalIgnoreCase)))
                    node.Header = archive.Info.Name + " · Local Mail";
                // Setting DialogResult closes the modal dialog.
                dialog.DialogResult = true;
            }
            catch (Exception ex) { MessageBox.Show(dialog, ex.Message, "Cannot rename"); }
        };
        dialog.Loaded += (_, _) => { input.Focus(); input.SelectAll(); };
        dialog.ShowDialog();
    }

    /// <summary>Tells how the archive's last import ended, and opens its report on request.</summary>
    private void ShowImportReport(LocalMailArchive archive)
    {
        var status = LocalImportRecovery.Read(archive);
        // Yes/No is offered only when the report file exists; otherwise the box has only OK and
        // the report is not opened.
        bool report = File.Exists(archive.ReportPath);
        var answer = MessageBox.Show(this, status.Detail + (report ? "\n\nOpen the import report?" : ""),
            archive.Info.Name + " · " + status.State, report ? MessageBoxButton.YesNo : MessageBoxButton.OK,
            status.NeedsAttention ? MessageBoxImage.Warning : MessageBoxImage.Information);
        if (answer == MessageBoxResult.Yes) OpenLocalPath(archive.ReportPath);
    }

    /// <summary>
    /// Takes an archive off the folder pane. Its mail files stay on disk; importing the same PST
    /// again shows it again.
    /// </summary>
    private async void RemoveLocalArchive(LocalMailArchive archive, Expander node)
    {
        // Removal is refused while a job for this root runs, since that job's window and token are
        // kept under the same root.
        if (_localJobs.ContainsKey(archive.Root))
        {
            MessageBox.Show(this, "Stop the import or re-index of this archive first.", "Local Mail");
            return;
        }
        if (MessageBox.Show(this, $"Remove “{archive.Info.Name}” from the folder pane? Its mail files are kept on this computer: {archive.Root}",
                "Local Mail", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            // The archive is hidden first; if that throws, the pane, the tables and the activity
            // list stay unchanged.
            archive.HideFromSidebar();
            _localArchives.Remove(archive.Root);
            if (_pstViews.Remove(archive.Root, out var view))
            {
                // A viewer on screen is hidden first, so the earlier folder is reselected, before
                // it is taken out of the host and closed.
                if (ReferenceEquals(PstHost.Content, view))
                {
                    HideLocalPst();
                    PstHost.Content = null;
                }
                await view.CloseAsync();
            }
            LocalDataFiles.Children.Remove(node);
            // ToArray takes a copy so rows can be removed from the list while going through them.
            foreach (var row in _importActivity.Where(r => r.Source == archive.Info.Name).ToArray()) _importActivity.Remove(row);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Cannot remove Local Mail"); }
    }

    private void OpenLocalPath(string path)
    {
        // Shell execute opens the path with its default handler, such as a folder window or the
        // program tied to the file type.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Cannot open location"); }
    }

    /// <summary>Rebuilds the search index of the Local Mail archive on screen (or of the only one).</summary>
    private void ReindexLocalMail_Click(object sender, RoutedEventArgs e)
    {
        // The archive whose viewer is in the host is chosen first; with none on screen it falls
        // back to the only archive, and with two or more the status text asks the user to open
        // one.
        var archive = _localArchives.Values.FirstOrDefault(a => _pstViews.TryGetValue(a.Root, out var view) && ReferenceEquals(view, PstHost.Content))
            ?? (_localArchives.Count == 1 ? _localArchives.Values.First() : null);
        if (archive is null)
        {
            StatusText.Text = "Open a Local Mail archive in the folder pane, then choose Re-index local mail.";
            return;
        }
        StartLocalMailJob(archive, true);
    }
}
