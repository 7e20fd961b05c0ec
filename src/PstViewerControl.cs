/*
 * Shows mail in a three-pane WPF control (folder tree, message list, reader) from either a PST
 * file opened read-only through XstReader or a local mail archive. Selecting a folder loads rows:
 * PST rows come from an in-memory cache, then an on-disk metadata cache, then the PST itself,
 * while archive rows come from its Query method. ApplyPstSort wraps the current row array in a
 * filtered, sorted and optionally date-grouped view. Every asynchronous UI operation goes through
 * Run, which marks the control busy, disables the tree and list, holds a one-permit semaphore and
 * writes failures to the status line. CloseAsync sets the closed flag, waits for that semaphore
 * and then closes the PST reader.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Data;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Controls.Primitives;
using System.Linq;
using Microsoft.Win32;
using System.IO;
using MimeKit;
using DesktopMail.Core;
using XstReader;

namespace DesktopMail;

public sealed class PstViewerControl : UserControl
{
    /// <summary>
    /// One list entry. Message is null for rows built from the disk cache or the local archive, and
    /// Resolve then finds the PST message from FolderPath and Index. Body stays null until a search
    /// extracts it. The properties are read by bindings and, by name, by ApplyPstSort's sort
    /// descriptions.
    /// </summary>
    private sealed record PstRow(
        XstMessage Message, MailRow Data, DateTime Stamp, bool HasAttachments,
        int Index = 0, string FolderPath = "", string? Body = null)
    {
        public string From => Data.From;
        public string To => Data.To;
        public string Subject => Data.Subject;
        public string Correspondent => Data.CorrespondentName;
        public bool IsRead => Data.IsRead;
        /// <summary>
        /// Bound to the item template's font weight, so unread rows stand out in semibold.
        /// </summary>
        public FontWeight Weight => IsRead ? FontWeights.Normal : FontWeights.SemiBold;
        /// <summary>
        /// DateTime.MinValue marks a missing or unparseable date and shows as an empty string;
        /// other stamps show day, abbreviated month, then hours and minutes.
        /// </summary>
        public string Date => Stamp == DateTime.MinValue ? "" : Stamp.ToString("dd MMM · HH:mm");
        public string DateGroup => Data.DateGroup;
    }
    private readonly string _path;
    /// <summary>
    /// A non-null archive switches every public entry point into local-mail mode. The three strings
    /// are the folder key, query text and field that LoadLocalFolderAsync passes to the archive's
    /// Query.
    /// </summary>
    private readonly DesktopMail.Core.LocalMailArchive? _archive; private string _localFolder = "", _localQuery = "", _localField = "All";
    private bool _localAllFolders;
    /// <summary>
    /// The MIME message now shown in the reader; it is disposed when replaced, when a folder
    /// reloads and on close.
    /// </summary>
    private MimeMessage? _localMessage;
    /// <summary>
    /// Full unfiltered row set of the current folder or search; filtering and sorting live only in
    /// the view ApplyPstSort builds over it.
    /// </summary>
    private PstRow[] _rows = Array.Empty<PstRow>();
    public bool IsLocalMail => _archive is not null;
    public string LocalName => _archive?.Info.Name ?? "";
    /// <summary>
    /// Deselects every folder node, nested ones included, by walking the tree depth-first.
    /// </summary>
    public void ClearFolderSelection()
    {
        foreach (var node in FolderNodes(_folders.Items)) node.IsSelected = false;
    }
    /// <summary>
    /// Pre-order walk over the tree's containers; children are reached only through items that are
    /// TreeViewItem objects, which is what Node builds.
    /// </summary>
    private static IEnumerable<TreeViewItem> FolderNodes(ItemCollection items)
    {
        foreach (var node in items.OfType<TreeViewItem>())
        {
            yield return node;
            foreach (var child in FolderNodes(node.Items)) yield return child;
        }
    }
    public bool DateGrouping => _groupDates;
    /// <summary>
    /// The group style binds each date group's Expander to this property one-way; the default of
    /// true makes new groups start expanded.
    /// </summary>
    public static readonly DependencyProperty GroupsExpandedProperty = DependencyProperty.Register(
        nameof(GroupsExpanded), typeof(bool), typeof(PstViewerControl), new PropertyMetadata(true));
    /// <summary>
    /// Read-only from outside; SetGroups is the only writer.
    /// </summary>
    public bool GroupsExpanded => (bool)GetValue(GroupsExpandedProperty);
    private readonly ComboBox _sort = new ComboBox { Width = 130, BorderThickness = new Thickness(0) };
    private readonly Button _direction = new Button { Content = "↓", ToolTip = "Change sort direction" };
    private readonly TextBlock _folderTitle = new TextBlock { FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(10, 12, 10, 14) };
    private readonly StackPanel _attachmentLinks = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed, Margin = new Thickness(8) };
    /// <summary>
    /// False means descending, so the default Date sort lists newest first, matching the initial
    /// "↓" arrow.
    /// </summary>
    private bool _ascending;
    private bool _unread;
    /// <summary>
    /// Created on first use in ReadRows, from the PST's full path.
    /// </summary>
    private PstMetadataCache? _cache;
    /// <summary>
    /// Maps a PST folder path to its folder object. Node and ReadRows fill it, Resolve uses it to
    /// reach messages for cached rows, and all-folder search takes its values as targets. It is
    /// concurrent because ReadRows runs on thread-pool threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, XstFolder> _folderMap = new ConcurrentDictionary<string, XstFolder>(StringComparer.Ordinal);
    /// <summary>
    /// Per-folder row arrays kept in memory. Search writes extracted bodies back into these same
    /// arrays, so later searches and ClearSearch reuse them.
    /// </summary>
    private readonly ConcurrentDictionary<string, PstRow[]> _rowCache = new ConcurrentDictionary<string, PstRow[]>(StringComparer.Ordinal);
    /// <summary>
    /// The running search's token source. Callbacks compare against it by reference, so a finished
    /// older search never clears or overwrites the state of a newer one.
    /// </summary>
    private CancellationTokenSource? _searchCancellation; private string _search = "", _searchField = "All"; private bool _groupDates = true;
    /// <summary>
    /// Null until SetFolderExpansion runs; Node expands new nodes only when it holds true.
    /// </summary>
    private bool? _expandFoldersOnLoad;
    /// <summary>
    /// Returns a folder's rows from the fastest tier that has them: the memory cache, then the disk
    /// cache, then a full read of the PST folder, which is then stored in both caches. Called from
    /// thread-pool threads.
    /// </summary>
    private PstRow[] ReadRows(XstFolder folder)
    {
        _cache ??= new PstMetadataCache(_path);
        // Runs on every call, memory hits included, before any cached rows are returned.
        _cache.ValidateSource();
        if (_rowCache.TryGetValue(folder.Path, out var memoryRows)) return memoryRows;
        // Registered before the disk-cache branch because those rows carry no message object and
        // Resolve needs this entry to reach the PST.
        _folderMap[folder.Path] = folder;
        var cached = _cache.Load(folder.Path);
        if (cached is not null)
        {
            // Disk-cached rows get a null message and keep the stored Index and Body. Dates are
            // parsed as round-trip strings, and a failed parse gives MinValue, which the list
            // shows as blank.
            var cachedRows = cached.Select(c => new PstRow(null!, new MailRow
            {
                Folder = folder.DisplayName, From = c.From, To = c.To, Subject = c.Subject,
                DateUtc = c.DateUtc, IsRead = c.IsRead
            }, DateTime.TryParse(c.DateUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind,
                out var stamp) ? stamp : DateTime.MinValue, c.HasAttachments, c.Index, folder.Path, c.Body)).ToArray();
            _rowCache[folder.Path] = cachedRows;
            return cachedRows;
        }
        // Index is the message's position in folder.Messages; Resolve later counts to that same
        // position, so it relies on the enumeration order staying the same.
        var values = folder.Messages.Select((m, index) =>
        {
            var row = new MailRow
            {
                Folder = folder.DisplayName,
                From = m.From ?? "",
                To = m.To ?? "",
                Subject = m.Subject ?? "(No subject)",
                DateUtc = m.Date?.ToString("O") ?? "",
                IsRead = m.IsRead
            };
            return new PstRow(m, row, m.Date ?? DateTime.MinValue, m.HasAttachments, index, folder.Path);
        }).ToArray();
        _rowCache[folder.Path] = values;
        // Rows are cached in memory first, so a failed disk write still leaves this session fast.
        SaveRows(folder.Path, values);
        return values;
    }
    /// <summary>
    /// Only I/O and access-denied failures are swallowed; any other exception reaches the caller,
    /// where Run or search reports it.
    /// </summary>
    private void SaveRows(string path, PstRow[] rows)
    {
        try
        {
            _cache?.Save(path, rows.Select(r => new PstCachedMessage(
                r.Index, r.From, r.To, r.Subject, r.Data.DateUtc, r.IsRead, r.HasAttachments, r.Body)).ToArray());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The on-disk index is an optimization only; the PST remains authoritative.
        }
    }
    /// <summary>
    /// Cached rows are resolved by enumerating the folder's messages up to Index, so the cost grows
    /// with the message's position. The dictionary indexer throws if the folder was never
    /// registered.
    /// </summary>
    private XstMessage Resolve(PstRow row)
    {
        if (row.Message is not null) return row.Message;
        return _folderMap[row.FolderPath!].Messages.ElementAt(row.Index);
    }
    /// <summary>
    /// Chooses a conversion by the body format's name: HTML is turned into plain text, RTF goes
    /// through PlainRtf, and anything else is returned as is. A missing body yields an empty
    /// string.
    /// </summary>
    private static string PlainBody(XstMessage message)
    {
        var body = message.Body;
        if (body is null) return "";
        return body.Format.ToString() switch
        {
            "Html" => HtmlMail.ToPlainText(body.Text ?? ""),
            "Rtf" => PlainRtf(body.Text ?? ""),
            _ => body.Text ?? ""
        };
    }
    /// <summary>
    /// FlowDocument and TextRange belong to the UI thread, so the search worker blocks here until
    /// the dispatcher has run the conversion. This works because the UI thread is awaiting the
    /// worker rather than waiting on it synchronously. The RTF text is encoded as UTF-8 bytes
    /// before loading.
    /// </summary>
    private static string PlainRtf(string text) => Application.Current.Dispatcher.Invoke(() =>
    {
        var document = new System.Windows.Documents.FlowDocument();
        var range = new System.Windows.Documents.TextRange(document.ContentStart, document.ContentEnd);
        using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text));
        range.Load(stream, DataFormats.Rtf);
        return range.Text;
    });
    /// <summary>
    /// In local mode the query is stored and answered by the archive index. In PST mode headers and
    /// bodies are scanned on a worker thread, and the result is every row of the target folders,
    /// which the view filter then narrows through _search and _searchField.
    /// </summary>
    public async Task SearchAsync(string text, string field, bool allFolders)
    {
        if (_archive is not null)
        {
            _localQuery = text.Trim(); _localField = field; _localAllFolders = allFolders;
            await LoadLocalFolderAsync();
            return;
        }
        text = text.Trim();
        // Any earlier search is cancelled before the busy check, because Run would drop this
        // request anyway while that search still holds the control.
        CancelSearch();
        if (_busy) { _status.Text = "Finishing the current PST operation. Try Search again when it completes."; return; }
        if (_folder is null) { _status.Text = "Select a PST mail folder first."; return; }
        var cancellation = new CancellationTokenSource();
        _searchCancellation = cancellation;
        await Run(async () =>
        {
            try
            {
                var token = cancellation.Token;
                _status.Text = "Searching local PST… Clear search to cancel.";
                // All-folder search covers every folder registered in _folderMap, which Node fills
                // for each tree node; otherwise only the selected folder is searched.
                var targets = allFolders ? _folderMap.Values.ToArray() : new[] { _folder };
                int unreadableBodies = 0, unreadableFolders = 0;
                // Progress is created on the UI thread, so reports arrive there; they are ignored
                // after close, after cancellation, or once a newer search has replaced this one.
                var progress = new Progress<string>(value =>
                {
                    if (!_closed && !token.IsCancellationRequested && ReferenceEquals(_searchCancellation, cancellation)) _status.Text = value;
                });
                var rows = await Task.Run(() =>
                {
                    var all = new System.Collections.Generic.List<PstRow>();
                    foreach (var target in targets)
                    {
                        token.ThrowIfCancellationRequested();
                        PstRow[] source;
                        // A folder that cannot be read is counted and skipped; cancellation and
                        // out-of-memory still end the whole search.
                        try { source = ReadRows(target); }
                        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
                        { unreadableFolders++; continue; }
                        bool cacheChanged = false;
                        for (int index = 0; index < source.Length; index++)
                        {
                            token.ThrowIfCancellationRequested();
                            var row = source[index];
                            // Reports at rows 0, 100, 200 and so on, which keeps the dispatcher
                            // traffic low on large folders.
                            if (index % 100 == 0) ((IProgress<string>)progress).Report($"Searching {target.DisplayName} · {index:N0}/{source.Length:N0} · Clear search to cancel");
                            // Only computed for the "All" field; it is used to skip the costly
                            // body read when a header already matches.
                            bool headerMatch = field == "All" && (row.From.Contains(text, StringComparison.OrdinalIgnoreCase)
                                || row.To.Contains(text, StringComparison.OrdinalIgnoreCase)
                                || row.Subject.Contains(text, StringComparison.OrdinalIgnoreCase));
                            // The pattern applies to field, so bodies are needed only for
                            // non-empty text with the field "All" or "Body". For "Body",
                            // headerMatch is always false, so every uncached body is read.
                            bool needsBody = text.Length > 0 && field is "All" or "Body";
                            if (needsBody && row.Body is null && !headerMatch)
                            {
                                if (PstSearchSafety.TryReadText(() => PlainBody(Resolve(row)), out var body))
                                {
                                    // The record copy replaces the entry in the cached array
                                    // itself, so the extracted body survives for later searches
                                    // and is written to disk below.
                                    row = source[index] = row with { Body = body };
                                    cacheChanged = true;
                                }
                                else unreadableBodies++;
                            }
                            // Every row is kept, matching or not; Matches decides visibility once
                            // _search is set.
                            all.Add(row);
                        }
                        // Only folders that gained bodies are rewritten in the disk cache.
                        if (cacheChanged) SaveRows(target.Path, source);
                    }
                    return all.ToArray();
                }, token);
                // The worker may finish just as cancellation arrives, so it is checked again
                // before any UI state changes.
                token.ThrowIfCancellationRequested();
                if (_closed) return;
                _search = text.Trim();
                _searchField = field;
                _rows = rows;
                ApplyPstSort();
                // Appended after ApplyPstSort has written the counts, so the warning follows the
                // normal status text.
                if (unreadableBodies + unreadableFolders > 0)
                    _status.Text += $" · Incomplete search: {unreadableBodies:N0} unreadable message bodies, {unreadableFolders:N0} unreadable folders. Header matches are included; source PST unchanged.";
            }
            catch (OperationCanceledException) { _status.Text = "PST search cancelled."; }
            finally
            {
                // Cleared only if no newer search has taken over; the token source is disposed
                // either way.
                if (ReferenceEquals(_searchCancellation, cancellation)) _searchCancellation = null;
                cancellation.Dispose();
            }
        });
    }
    /// <summary>
    /// Local mode reloads the folder without a query. PST mode cancels the search and restores the
    /// selected folder's cached rows; if none are cached, the old rows stay but are no longer
    /// filtered by text.
    /// </summary>
    public void ClearSearch()
    {
        if (_archive is not null) { _localQuery = ""; _localAllFolders = false; _ = LoadLocalFolderAsync(); return; }
        CancelSearch();
        _search = "";
        if (_folder is not null && _rowCache.TryGetValue(_folder.Path, out var rows))
        { _rows = rows; ApplyPstSort(); }
    }
    /// <summary>
    /// Builds the message-list column: splitter, title, All/Unread filters, sort and direction
    /// controls, the virtualized list with date-group headers, and the attachment bar in the reader
    /// pane. It expects the constructor to have already added the reader as the grid's first child.
    /// </summary>
    private void InitializeMailList(Grid mail)
    {
        var splitter = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, Background = Brushes.WhiteSmoke };
        Grid.SetColumn(splitter, 1);
        mail.Children.Add(splitter);
        var list = new DockPanel();
        // No column is set, so the list sits in the grid's first column, left of the splitter.
        mail.Children.Add(list);
        DockPanel.SetDock(_folderTitle, Dock.Top); list.Children.Add(_folderTitle);
        var filters = new DockPanel { Margin = new Thickness(10, 0, 10, 8) };
        DockPanel.SetDock(filters, Dock.Top); list.Children.Add(filters);
        var allFilter = new RadioButton { Content = "All", IsChecked = true, Margin = new Thickness(0, 6, 18, 6) };
        var unreadFilter = new RadioButton { Content = "Unread", Margin = new Thickness(0, 6, 8, 6) };
        var filterStyle = (Style)System.Windows.Markup.XamlReader.Parse(
            @"<Style xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" TargetType=""RadioButton""><Setter Property=""FontSize"" Value=""15""/><Setter Property=""Foreground"" Value=""#444444""/><Setter Property=""Template""><Setter.Value><ControlTemplate TargetType=""RadioButton""><Border x:Name=""Line"" BorderBrush=""Transparent"" BorderThickness=""0,0,0,2"" Padding=""5,8""><ContentPresenter/></Border><ControlTemplate.Triggers><Trigger Property=""IsChecked"" Value=""True""><Setter Property=""Foreground"" Value=""#0078D4""/><Setter TargetName=""Line"" Property=""BorderBrush"" Value=""#0078D4""/></Trigger><Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""Line"" Property=""Background"" Value=""#F2F2F2""/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
        allFilter.Style = unreadFilter.Style = filterStyle;
        _direction.FontSize = 22; _direction.Width = 30;
        _direction.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
            @"<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" TargetType=""Button""><Border Background=""Transparent""><ContentPresenter HorizontalAlignment=""Center"" VerticalAlignment=""Center""/></Border></ControlTemplate>");
        _sort.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
            @"<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" TargetType=""ComboBox""><Grid><ToggleButton IsChecked=""{Binding IsDropDownOpen, RelativeSource={RelativeSource TemplatedParent},Mode=TwoWay}"" Focusable=""False""><ToggleButton.Template><ControlTemplate TargetType=""ToggleButton""><Border Background=""Transparent"" Padding=""6,9""><TextBlock Text=""⌄"" HorizontalAlignment=""Right""/></Border></ControlTemplate></ToggleButton.Template></ToggleButton><ContentPresenter Content=""{TemplateBinding SelectionBoxItem}"" Margin=""6,0,24,0"" VerticalAlignment=""Center"" IsHitTestVisible=""False""/><Popup x:Name=""PART_Popup"" IsOpen=""{TemplateBinding IsDropDownOpen}"" Placement=""Bottom"" AllowsTransparency=""True""><Border Background=""White"" BorderBrush=""#C8C8C8"" BorderThickness=""1"" MinWidth=""160"" Padding=""4""><ItemsPresenter/></Border></Popup></Grid></ControlTemplate>");
        // Switching filters only rebuilds the view; the underlying rows are unchanged.
        allFilter.Checked += (_, _) => { _unread = false; ApplyPstSort(); };
        unreadFilter.Checked += (_, _) => { _unread = true; ApplyPstSort(); };
        filters.Children.Add(allFilter);
        filters.Children.Add(unreadFilter);
        DockPanel.SetDock(_direction, Dock.Right); filters.Children.Add(_direction);
        // Tag holds the key ApplyPstSort maps to a row property; only "Read" gets a longer label.
        foreach (var key in new[] { "Date", "From", "To", "Subject", "Read", "Attachments" })
            _sort.Items.Add(new ComboBoxItem { Content = "By " + (key == "Read" ? "Read status" : key), Tag = key });
        _sort.SelectedIndex = 0;
        filters.Children.Add(_sort);
        _sort.SelectionChanged += (_, _) => ApplyPstSort();
        _direction.Click += (_, _) =>
        {
            _ascending = !_ascending;
            _direction.Content = _ascending ? "↑" : "↓";
            ApplyPstSort();
        };
        // Only visible containers are realized, grouped views included, and Recycling reuses them
        // while scrolling.
        VirtualizingPanel.SetIsVirtualizing(_messages, true);
        VirtualizingPanel.SetIsVirtualizingWhenGrouping(_messages, true);
        VirtualizingPanel.SetVirtualizationMode(_messages, VirtualizationMode.Recycling);
        ScrollViewer.SetCanContentScroll(_messages, true);
        list.Children.Add(_messages);
        // Each date group becomes an Expander bound to GroupsExpanded on the enclosing control,
        // with the group name and item count in its header.
        var groupStyle = (Style)System.Windows.Markup.XamlReader.Parse(
            @"<Style xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" TargetType=""GroupItem""><Setter Property=""Template""><Setter.Value><ControlTemplate TargetType=""GroupItem""><Expander IsExpanded=""{Binding GroupsExpanded, RelativeSource={RelativeSource AncestorType=UserControl}, Mode=OneWay}"" Background=""#DFEAF6"" Margin=""0,2""><Expander.Header><StackPanel Orientation=""Horizontal""><TextBlock Text=""{Binding Name}"" FontSize=""13"" FontWeight=""Bold""/><TextBlock Text=""{Binding ItemCount, StringFormat='  ({0})'}"" FontSize=""13"" FontWeight=""Bold"" Foreground=""#0059A6""/></StackPanel></Expander.Header><Border Background=""White""><ItemsPresenter/></Border></Expander></ControlTemplate></Setter.Value></Setter></Style>");
        _messages.GroupStyle.Add(new GroupStyle { ContainerStyle = groupStyle });
        // Index 0 is the reader because the constructor adds it before calling this method.
        var reader = (DockPanel)mail.Children[0];
        DockPanel.SetDock(_attachmentLinks, Dock.Top); reader.Children.Add(_attachmentLinks);
    }
    /// <summary>
    /// Loads the selected PST folder. _folder is copied to a local first, so a selection change
    /// during the background read cannot switch which folder's title and rows are shown.
    /// </summary>
    private Task LoadPage()
    {
        if (_folder is null) return Task.CompletedTask;
        return Run(async () =>
        {
            _status.Text = "Loading local folder…";
            var folder = _folder;
            var rows = await Task.Run(() => ReadRows(folder));
            if (_closed) return;
            // A folder load drops any text filter; the unread filter and sort choice remain.
            _search = "";
            _rows = rows;
            _folderTitle.Text = folder.DisplayName;
            ApplyPstSort();
            _header.Text = "";
            _preview.Text = "Select a message";
            ShowAttachments(Array.Empty<XstAttachment>());
        });
    }
    /// <summary>
    /// Rebuilds a fresh view over _rows on each call. Date, Read and Attachments map to Stamp,
    /// IsRead and HasAttachments, and the other keys are property names. Non-date sorts add Stamp
    /// as a tie-breaker in the same direction, so From ascending orders by sender and then oldest
    /// first. Date groups appear only for the Date sort with grouping on.
    /// </summary>
    private void ApplyPstSort()
    {
        var sortKey = ((_sort.SelectedItem as ComboBoxItem)?.Tag as string) ?? "Date";
        var view = new ListCollectionView(_rows) { Filter = item => Matches((PstRow)item) };
        var direction = _ascending ? ListSortDirection.Ascending : ListSortDirection.Descending;
        view.SortDescriptions.Add(new SortDescription(sortKey == "Date" ? "Stamp" : sortKey == "Read" ? "IsRead" : sortKey == "Attachments" ? "HasAttachments" : sortKey, direction));
        if (sortKey != "Date") view.SortDescriptions.Add(new SortDescription("Stamp", direction));
        if (sortKey == "Date" && _groupDates) view.GroupDescriptions.Add(new PropertyGroupDescription("DateGroup"));
        _messages.ItemsSource = view;
        // Totals and the unread count come from all rows, while "shown" is the filtered view
        // count.
        _status.Text = $"{_folderTitle.Text} · {_rows.Length:N0} items · {_rows.Count(r => !r.IsRead):N0} unread · {view.Count:N0} shown · " + (_archive is null ? "Read-only PST" : "Local Mail · no server sync");
    }
    /// <summary>
    /// The property covers group containers created later, while SetCurrentValue updates realized
    /// expanders without removing their binding. Only expanders currently in the visual tree are
    /// reached.
    /// </summary>
    private void SetGroups(bool expand)
    {
        SetValue(GroupsExpandedProperty, expand);
        foreach (var expander in Descendants(_messages).OfType<Expander>())
            expander.SetCurrentValue(Expander.IsExpandedProperty, expand);
    }
    /// <summary>
    /// Turning grouping on resets the sort to Date, since groups exist only for that sort; changing
    /// the selection already rebuilds the view through SelectionChanged, and the call below covers
    /// the case where Date was already selected.
    /// </summary>
    public void SetDateGrouping(bool enabled)
    {
        _groupDates = enabled;
        if (enabled) _sort.SelectedIndex = 0;
        ApplyPstSort();
    }
    /// <summary>
    /// Adds context menus to the message list and the folder tree. Both menus carry a date-grouping
    /// check item that is synced to _groupDates when the menu opens, so toggling in one menu shows
    /// in the other.
    /// </summary>
    private void ConfigurePstNavigation()
    {
        MailScrolling.Configure(_messages);
        var messageMenu = new ContextMenu();
        var group = new MenuItem { Header = "Group by date", IsCheckable = true, IsChecked = true };
        group.Click += (_, _) => SetDateGrouping(group.IsChecked);
        messageMenu.Items.Add(group);
        foreach (var expand in new[] { false, true })
        {
            var item = new MenuItem { Header = expand ? "Expand all date groups" : "Collapse all date groups" };
            item.Click += (_, _) => SetGroups(expand);
            messageMenu.Items.Add(item);
        }
        _messages.ContextMenu = messageMenu;
        var folderMenu = new ContextMenu();
        foreach (var expand in new[] { false, true })
        {
            var item = new MenuItem { Header = expand ? "Expand all folders" : "Collapse all folders" };
            item.Click += (_, _) => SetFolderExpansion(expand);
            folderMenu.Items.Add(item);
        }
        var dateGroup = new MenuItem { Header = "Group messages by date", IsCheckable = true, IsChecked = true };
        // Also updates the message menu's check item so both menus agree right away.
        dateGroup.Click += (_, _) => { SetDateGrouping(dateGroup.IsChecked); group.IsChecked = _groupDates; };
        folderMenu.Items.Add(dateGroup);
        folderMenu.Opened += (_, _) => dateGroup.IsChecked = _groupDates;
        messageMenu.Opened += (_, _) => group.IsChecked = _groupDates;
        _folders.ContextMenu = folderMenu;
    }
    public TreeView FolderTree => _folders;
    public event Action? Activated;
    /// <summary>
    /// Depth-first walk of the visual tree, yielding each child before its descendants.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject node)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            yield return child;
            foreach (var descendant in Descendants(child)) yield return descendant;
        }
    }
    public void CancelSearch() => _searchCancellation?.Cancel();
    /// <summary>
    /// Remembered so folder nodes built later by Node follow the same choice.
    /// </summary>
    public void SetFolderExpansion(bool expand)
    {
        _expandFoldersOnLoad = expand;
        foreach (var node in FolderNodes(_folders.Items)) node.IsExpanded = expand;
    }
    /// <summary>
    /// One permit: Run holds it for each operation and CloseAsync waits on it, so the reader is
    /// never closed during an operation.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly TreeView _folders = new();
    private readonly ListBox _messages = new()
    { BorderThickness = new Thickness(0), SelectionMode = SelectionMode.Single, IsSynchronizedWithCurrentItem = false,
      HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly HtmlPreview _preview = new();
    private readonly TextBlock _status = new() { Margin = new Thickness(8), TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _header = new() { Margin = new Thickness(8), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// _initialized makes the Loaded work run once, because Loaded can fire again when the control
    /// is re-attached.
    /// </summary>
    private XstFile? _file; private XstFolder? _folder; private bool _closed, _busy, _initialized;

    /// <summary>
    /// Local-mail mode: the archive root stands in as the path, and embedded mode leaves the folder
    /// tree out of the layout. _archive is set after the chained constructor, which only registers
    /// handlers that read it later.
    /// </summary>
    public PstViewerControl(DesktopMail.Core.LocalMailArchive archive) : this(archive.Root, true)
    {
        _archive = archive;
    }

    /// <summary>
    /// The full path is kept so attachment save targets can be compared against the source PST.
    /// </summary>
    public PstViewerControl(string path, bool embedded = false)
    {
        // Menus are configured before the layout, which only uses the list and tree fields already
        // created by their initializers.
        _path = Path.GetFullPath(path); ConfigurePstNavigation();
        FontSize = 13; FontFamily = new FontFamily("Segoe UI"); Foreground = Brushes.Black;
        _status.Foreground = Brushes.SlateGray; _status.FontSize = 12;
        _folders.Background = Brushes.Transparent; _folders.BorderThickness = new Thickness(0);
        _folders.FontSize = 13;
        ScrollViewer.SetHorizontalScrollBarVisibility(_folders, ScrollBarVisibility.Disabled);
        // Registered by type key in the tree's resources, so every TreeViewItem in it uses this
        // template.
        _folders.Resources[typeof(TreeViewItem)] = (Style)System.Windows.Markup.XamlReader.Parse(
            @"<Style xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" TargetType=""TreeViewItem"">
<Setter Property=""HorizontalContentAlignment"" Value=""Stretch""/><Setter Property=""Padding"" Value=""8,9""/><Setter Property=""Foreground"" Value=""Black""/>
<Setter Property=""Template""><Setter.Value><ControlTemplate TargetType=""TreeViewItem""><StackPanel><Grid><Grid.ColumnDefinitions><ColumnDefinition Width=""18""/><ColumnDefinition/></Grid.ColumnDefinitions>
<Border x:Name=""Selection"" Grid.ColumnSpan=""2"" Background=""Transparent""/>
<ToggleButton x:Name=""Expand"" IsChecked=""{Binding IsExpanded, RelativeSource={RelativeSource TemplatedParent}}"" Focusable=""False""><ToggleButton.Template><ControlTemplate TargetType=""ToggleButton""><TextBlock x:Name=""Arrow"" Text=""›"" FontSize=""18"" VerticalAlignment=""Center"" HorizontalAlignment=""Center""/><ControlTemplate.Triggers><Trigger Property=""IsChecked"" Value=""True""><Setter TargetName=""Arrow"" Property=""Text"" Value=""⌄""/></Trigger></ControlTemplate.Triggers></ControlTemplate></ToggleButton.Template></ToggleButton>
<ContentPresenter Grid.Column=""1"" ContentSource=""Header"" Margin=""{TemplateBinding Padding}"" HorizontalAlignment=""Stretch""/>
</Grid><ItemsPresenter x:Name=""Children"" Margin=""16,0,0,0""/></StackPanel><ControlTemplate.Triggers>
<Trigger Property=""HasItems"" Value=""False""><Setter TargetName=""Expand"" Property=""Visibility"" Value=""Hidden""/></Trigger>
<Trigger Property=""IsExpanded"" Value=""False""><Setter TargetName=""Children"" Property=""Visibility"" Value=""Collapsed""/></Trigger>
<Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""Selection"" Property=""Background"" Value=""#DDE9F5""/></Trigger>
<Trigger Property=""IsSelected"" Value=""True""><Setter TargetName=""Selection"" Property=""Background"" Value=""#C7E0F4""/></Trigger>
</ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
        var root = new DockPanel { Background = Brushes.White };
        Content = root;
        DockPanel.SetDock(_status, Dock.Bottom); root.Children.Add(_status);
        var content = new Grid();
        root.Children.Add(content);
        // Embedded mode gives the folder column zero width and never adds the tree, leaving the
        // host to show FolderTree.
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(embedded ? 0 : 230) });
        content.ColumnDefinitions.Add(new ColumnDefinition());
        if (!embedded) content.Children.Add(_folders);
        var mail = new Grid();
        Grid.SetColumn(mail, 1);
        content.Children.Add(mail);
        // Message list, a 5-pixel splitter column and the reader, with minimum widths keeping both
        // panes usable.
        mail.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(410), MinWidth = 250 });
        mail.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
        mail.ColumnDefinitions.Add(new ColumnDefinition { MinWidth = 260 });
        // Added first so it becomes the mail grid's child 0, which InitializeMailList looks up.
        var reader = new DockPanel { Margin = new Thickness(16, 8, 12, 8) };
        Grid.SetColumn(reader, 2);
        mail.Children.Add(reader);
        _messages.ItemContainerStyle = new Style(typeof(ListBoxItem));
        _messages.ItemContainerStyle.Setters.Add(new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        _messages.ItemContainerStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(10, 8, 10, 8)));
        ScrollViewer.SetHorizontalScrollBarVisibility(_messages, ScrollBarVisibility.Disabled);
        // Each row shows correspondent and date on top and the subject below, with unread rows
        // bolded through Weight.
        _messages.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(@"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"">
<Border BorderBrush=""#D9E3EE"" BorderThickness=""0,0,0,1"" Padding=""0,0,0,8"">
<Grid><Grid.RowDefinitions><RowDefinition/><RowDefinition/></Grid.RowDefinitions>
<Grid.ColumnDefinitions><ColumnDefinition/><ColumnDefinition Width=""110""/></Grid.ColumnDefinitions>
<TextBlock Text=""{Binding Correspondent}"" FontSize=""13"" FontWeight=""{Binding Weight}"" TextTrimming=""CharacterEllipsis""/>
<TextBlock Grid.Column=""1"" Text=""{Binding Date}"" FontSize=""11"" Foreground=""#53637C"" HorizontalAlignment=""Right""/>
<TextBlock Grid.Row=""1"" Grid.ColumnSpan=""2"" Text=""{Binding Subject}"" FontSize=""13"" TextTrimming=""CharacterEllipsis"" Margin=""0,4,0,0""/>
</Grid></Border></DataTemplate>");
        InitializeMailList(mail);
        // Inserted at index 0 so the header docks above the attachment bar added earlier; the
        // preview, added last, fills the rest.
        DockPanel.SetDock(_header, Dock.Top); reader.Children.Insert(0, _header);
        reader.Children.Add(_preview);
        // Opens the PST and reads its folder list on a worker thread, then builds the tree on the
        // UI thread; local mode builds the tree from the archive instead.
        Loaded += async (_, _) => await Run(async () =>
        {
            if (_initialized) return;
            _initialized = true;
            if (_archive is not null) { await RefreshLocalFoldersAsync(); return; }
            var mailFolders = await Task.Run(() => { _file = new XstFile(_path); return DesktopMail.Core.PstMailFolders.Read(_file.RootFolder); });
            if (_closed) return;
            foreach (var folder in mailFolders) _folders.Items.Add(Node(folder));
            _status.Text = "Read-only PST. Select a folder. Original file is unchanged; no messages are uploaded.";
        });
        // Ignored while an operation runs, since Run would drop the load. Selecting a local folder
        // resets its query; either kind of folder raises Activated before loading.
        _folders.SelectedItemChanged += async (_, _) =>
        {
            if (_busy) return;
            if (_folders.SelectedItem is TreeViewItem { Tag: LocalMailFolder localFolder })
            { Activated?.Invoke(); _localFolder = localFolder.Key; _localQuery = ""; await LoadLocalFolderAsync(); return; }
            if (_folders.SelectedItem is not TreeViewItem { Tag: XstFolder folder }) return;
            Activated?.Invoke();
            _folder = folder;
            await LoadPage();
        };
        // Local rows open their MIME file. PST rows read body and file attachments on a worker
        // thread. RTF is converted after the await, on the UI thread. HTML is rendered only when
        // the control and its window are visible; otherwise plain text is shown.
        _messages.SelectionChanged += async (_, _) =>
        { if (!_busy && _messages.SelectedItem is PstRow row) { if (_archive is not null) { await ShowLocalMessageAsync(row); return; } await Run(async () =>
            {
                var (content, format, attachments) = await Task.Run(() =>
                {
                    var item = Resolve(row);
                    var body = item.Body;
                    return (body?.Text ?? "", body?.Format.ToString() ?? "Plain",
                        item.Attachments?.Where(a => a.IsFile).ToArray() ?? Array.Empty<XstAttachment>());
                });
                if (_closed) return;
                _header.Text = $"{row.Subject}\nFrom: {row.From}\nTo: {row.To}\nDate: {row.Date}";
                ShowAttachments(attachments);
                var text = format == "Html" ? HtmlMail.ToPlainText(content) : content;
                if (format == "Rtf")
                {
                    var document = new System.Windows.Documents.FlowDocument();
                    var range = new System.Windows.Documents.TextRange(document.ContentStart, document.ContentEnd);
                    using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content));
                    range.Load(stream, DataFormats.Rtf);
                    text = range.Text;
                }
                if (IsVisible && Window.GetWindow(this)?.IsVisible == true)
                    await _preview.ShowAsync(HtmlMail.Preview(format == "Html" ? content : null, text), text);
                else _preview.Text = text;
            }); } };
    }
    /// <summary>
    /// Rebuilds the tree from the archive's folder list after counting messages on a worker thread.
    /// Roots and children are ordered by FolderRow.SortPriority and then by name, ignoring case,
    /// and every node starts expanded.
    /// </summary>
    public Task RefreshLocalFoldersAsync()
    {
        if (_archive is null || _closed) return Task.CompletedTask;
        return Run(async () =>
        {
            var counts = await Task.Run(() => _archive.Counts());
            if (_closed) return;
            _folders.Items.Clear();
            foreach (var folder in _archive.Info.Folders.Where(f => f.Parent is null).OrderBy(f => FolderRow.SortPriority(f.Name)).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                _folders.Items.Add(Node(folder));
            _status.Text = "Local Mail · select a folder. Search uses the local index; no server synchronization.";
            // The local function below is still callable from the loop above, because C# local
            // functions may be declared after a return.
            return;
            TreeViewItem Node(LocalMailFolder folder)
            {
                var title = new DockPanel();
                // A folder with no matching count entry shows 0.
                var count = new TextBlock { Text = (counts.FirstOrDefault(c => c.FullName == folder.Key)?.Count ?? 0).ToString("N0"),
                    Foreground = Brushes.DodgerBlue, Margin = new Thickness(10, 0, 8, 0) };
                DockPanel.SetDock(count, Dock.Right); title.Children.Add(count);
                title.Children.Add(new TextBlock { Text = folder.Name, TextTrimming = TextTrimming.CharacterEllipsis });
                var node = new TreeViewItem { Header = title, Tag = folder, IsExpanded = true };
                foreach (var child in _archive.Info.Folders.Where(f => f.Parent == folder.Key)
                    .OrderBy(f => FolderRow.SortPriority(f.Name)).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                { node.Items.Add(Node(child)); }
                return node;
            }
        });
    }
    /// <summary>
    /// Runs the stored query for the selected local folder and replaces the rows. Dates are parsed
    /// as offsets and shown in local time, with MinValue when parsing fails. The reader is cleared
    /// and the previous MIME message disposed.
    /// </summary>
    private async Task LoadLocalFolderAsync()
    {
        if (_archive is null || _closed) return;
        if (_localFolder.Length == 0) { _status.Text = "Select a Local Mail folder first."; return; }
        await Run(async () =>
        {
            _status.Text = "Searching local index…";
            var query = await Task.Run(() => _archive.Query(_localFolder, _localQuery, _localField, _localAllFolders));
            if (_closed) return;
            _rows = query.Select(r => new PstRow(null!, r,
                DateTimeOffset.TryParse(r.DateUtc, out var utc) ? utc.LocalDateTime : DateTime.MinValue,
                r.HasAttachments)).ToArray();
            _search = "";
            _folderTitle.Text = _archive.Info.Folders.FirstOrDefault(f => f.Key == _localFolder)?.Name ?? "Local Mail";
            ApplyPstSort();
            _header.Text = "";
            _preview.Text = "Select a message";
            _attachmentLinks.Children.Clear();
            _localMessage?.Dispose();
            _localMessage = null;
        });
    }

    /// <summary>
    /// Loads the row's MIME file on a worker thread, disposing it at once if the control closed
    /// meanwhile, then shows headers, one save button per attachment and the body.
    /// </summary>
    private async Task ShowLocalMessageAsync(PstRow row)
    { await Run(async () =>
    {
        var message = await Task.Run(() => MimeMessage.Load(row.Data.FilePath));
        if (_closed) { message.Dispose(); return; }
        _localMessage?.Dispose(); _localMessage = message;
        _header.Text = row.Subject + "\nFrom: " + row.From + "\nTo: " + row.To + "\nDate: " + row.Date;
        _attachmentLinks.Children.Clear();
        var attachments = message.Attachments.ToArray();
        _attachmentLinks.Visibility = attachments.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        foreach (var attachment in attachments)
        {
            // GetFileName strips any directory part from the attachment's declared name before it
            // is used as a label and default file name.
            var name = Path.GetFileName(attachment.ContentDisposition?.FileName ?? attachment.ContentType.Name ?? "attachment");
            var attachmentButton = new Button { Content = $"📎 {name}", ToolTip = "Save attachment" };
            _attachmentLinks.Children.Add(attachmentButton);
            attachmentButton.Click += async (_, _) =>
            {
                if (_busy) return;
                var dialog = new SaveFileDialog { FileName = name, OverwritePrompt = true };
                if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
                var target = Path.GetFullPath(dialog.FileName);
                // The separator added after trimming keeps sibling folders from matching: for the
                // root C:\Archive the prefix is C:\Archive\, so C:\Archive2\a.txt is allowed.
                // Saving over the source PST is refused too.
                if (target.StartsWith(_archive.Root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || target.Equals(_archive.Info.Source, StringComparison.OrdinalIgnoreCase))
                { _status.Text = "Choose a destination outside the Local Mail archive and original PST."; return; }
                await Run(async () =>
                {
                    // Nested messages are written whole and MIME parts are decoded; anything else
                    // throws, which Run reports in the status line.
                    await using var output = File.Create(target);
                    if (attachment is MessagePart nested && nested.Message is not null)
                        await nested.Message.WriteToAsync(output);
                    else if (attachment is MimePart part && part.Content is not null)
                        await part.Content.DecodeToAsync(output);
                    else throw new InvalidDataException("Attachment content is unavailable.");
                });
            };
        }
        var text = message.TextBody ?? "";
        if (IsVisible && Window.GetWindow(this)?.IsVisible == true)
            await _preview.ShowAsync(HtmlMail.Preview(message.HtmlBody, text), text);
        else _preview.Text = text;
    }); }

    /// <summary>
    /// Rebuilds the PST attachment bar, hiding it when empty. Each save is refused if the target is
    /// the source PST and otherwise runs on a worker thread inside Run.
    /// </summary>
    private void ShowAttachments(XstAttachment[] attachments)
    {
        _attachmentLinks.Children.Clear();
        _attachmentLinks.Visibility = attachments.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        foreach (var attachment in attachments)
        {
            var button = new Button { Content = $"📎 {attachment.FileNameForSaving}", ToolTip = "Save this attachment" };
            _attachmentLinks.Children.Add(button);
            button.Click += async (_, _) =>
            {
                if (_busy) return;
                var dialog = new SaveFileDialog { FileName = Path.GetFileName(attachment.FileNameForSaving ?? "attachment"), OverwritePrompt = true };
                if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
                if (Path.GetFullPath(dialog.FileName).Equals(_path, StringComparison.OrdinalIgnoreCase))
                { _status.Text = "Choose a different destination; the source PST must remain unchanged."; return; }
                await Run(() => Task.Run(() => attachment.SaveToFile(dialog.FileName)));
            };
        }
    }
    /// <summary>
    /// Builds one tree node per PST folder, with its children below it. Each folder is registered
    /// in _folderMap so all-folder search and Resolve can reach it. The count shown is the folder's
    /// ContentCount.
    /// </summary>
    private TreeViewItem Node(DesktopMail.Core.PstMailFolders.Entry entry)
    {
        _folderMap[entry.Folder.Path] = entry.Folder;
        var title = new DockPanel();
        var count = new TextBlock
        {
            Text = entry.Folder.ContentCount.ToString("N0"),
            Foreground = Brushes.DodgerBlue,
            Margin = new Thickness(10, 0, 8, 0)
        };
        DockPanel.SetDock(count, Dock.Right);
        title.Children.Add(count);
        title.Children.Add(new TextBlock { Text = entry.Folder.DisplayName, TextTrimming = TextTrimming.CharacterEllipsis });
        var node = new TreeViewItem { Header = title, Tag = entry.Folder, IsExpanded = _expandFoldersOnLoad == true };
        foreach (var child in entry.Children) node.Items.Add(Node(child));
        return node;
    }
    /// <summary>
    /// The unread filter applies first, and an empty search shows everything else. "All" or any
    /// unknown field matches on sender, recipient, subject or body, and a body not yet extracted
    /// never matches.
    /// </summary>
    private bool Matches(PstRow row)
    {
        if (_unread && row.IsRead) return false;
        if (_search.Length == 0) return true;
        bool contains(string? value) => value?.Contains(_search, StringComparison.OrdinalIgnoreCase) ?? false;
        return _searchField switch
        {
            "From" => contains(row.From), "To" => contains(row.To), "Subject" => contains(row.Subject), "Body" => contains(row.Body),
            _ => contains(row.From) || contains(row.To) || contains(row.Subject) || contains(row.Body)
        };
    }
    /// <summary>
    /// Drops the work entirely, without queueing it, when the control is closed or busy. Any
    /// exception becomes a status message with a PST or Local Mail prefix, and the tree and list
    /// are re-enabled unless the control has closed.
    /// </summary>
    private async Task Run(Func<Task> work)
    {
        if (_closed || _busy) return; _busy = true; _folders.IsEnabled = _messages.IsEnabled = false;
        await _gate.WaitAsync();
        try { await work(); }
        catch (Exception ex) { if (!_closed) _status.Text = (_archive is null ? "Cannot read this PST content: " : "Cannot read Local Mail. Try right-click → Re-index local mail: ") + ex.Message; }
        finally
        {
            _gate.Release(); _busy = false;
            if (!_closed) _folders.IsEnabled = _messages.IsEnabled = true;
        }
    }
    /// <summary>
    /// The search is cancelled and the closed flag set first, so pending continuations stop early.
    /// Waiting on the gate lets any running operation finish before the PST reader is closed and
    /// the shown MIME message disposed.
    /// </summary>
    public async Task CloseAsync()
    {
        CancelSearch();
        _closed = true;
        _preview.ClosePreview();
        await _gate.WaitAsync();
        try
        {
            Core.PstReaderLifetime.Close(_file);
            _file = null;
            _localMessage?.Dispose();
        }
        finally { _gate.Release(); }
    }
}
