/*
 * Restyles the main window's chrome at runtime and handles three message and folder commands:
 * saving the selected message to a file, opening it in its own window with printing, and moving,
 * copying or deleting IMAP server folders. Folder operations share `_workingCts` as a busy flag
 * with the rest of the window; a non-null value blocks a second start. Afterwards they drop the
 * affected folders from `_index` and rediscover the folder list. The chrome setup reparents
 * controls defined in markup, so each control is detached from its old parent before it is added
 * to the new one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using DesktopMail.Core;
namespace DesktopMail;

public partial class MainWindow : Window
{
    /// <summary>
    /// Saves the selected message in the format chosen by the dialog's 1-based `FilterIndex`: 1
    /// copies the stored .eml file, 2 writes a plain-text header block and body, and 3 writes an
    /// HTML page.
    /// </summary>
    private async void SaveMessageAs_Click(object sender, RoutedEventArgs e)
    {
        if (MessageGrid.SelectedItem is not MailRow row) return;
        // The default file name is the trimmed subject, or "message" when the subject is blank,
        // with every invalid file-name character replaced by '_'. For example, "Re: Q3/Q4?"
        // becomes "Re_ Q3_Q4_".
        var safe = new string((row.Subject.Trim().Length == 0 ? "message" : row.Subject.Trim()).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        if (safe.Length > 80) safe = safe[..80];
        var picker = new SaveFileDialog { FileName = safe, Filter = "Email with attachments (*.eml)|*.eml|Text (*.txt)|*.txt|Web page (*.html)|*.html", OverwritePrompt = true };
        if (picker.ShowDialog(this) != true) return;
        try
        {
            // The stored file must hold the message body before it is copied or parsed below.
            await EnsureMessageBodyAsync(row);
            var target = picker.FileName;
            // Choosing the message's own stored file as the target returns without writing
            // anything, so the .eml is never replaced by its text or HTML rendering. The
            // comparison ignores case, as Windows paths do.
            if (Path.GetFullPath(target).Equals(Path.GetFullPath(row.FilePath), StringComparison.OrdinalIgnoreCase)) return;
            if (picker.FilterIndex == 1) File.Copy(row.FilePath, target, true);
            else
            {
                // Parsing runs on the thread pool; the last argument passes whether the row's
                // folder counts as incoming.
                var m = await Task.Run(() => LoadPreviewAsync(row.FilePath, false, true, SenderIdentity.IsIncomingFolder(row.Folder)));
                var headers = $"Subject: {row.Subject}\r\n{m.From}\r\nTo: {row.To}\r\nDate: {row.DateDisplay}\r\n";
                // Text output is the header block, a blank line and the plain body. HTML output
                // encodes the subject and header block but appends the message HTML unchanged
                // after a rule.
                if (picker.FilterIndex == 2) await File.WriteAllTextAsync(target, headers + "\r\n" + m.Body);
                else await File.WriteAllTextAsync(target, "<!doctype html><meta charset=\"utf-8\"><title>" + System.Net.WebUtility.HtmlEncode(row.Subject) + "</title><pre style=\"font-family:Segoe UI;white-space:pre-wrap\">" + System.Net.WebUtility.HtmlEncode(headers) + "</pre><hr>" + m.Html);
            }
            // The status line shows only the file name, not the full path.
            StatusText.Text = "Saved as " + Path.GetFileName(target) + ".";
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Cannot save the message"); }
    }

    /// <summary>
    /// The window is shown at once with header lines taken from the row, and the body loads
    /// afterwards. Print stays disabled until the preview has rendered.
    /// </summary>
    private async Task OpenMessageInWindowAsync(MailRow row)
    {
        var window = new Window { Title = row.Subject, Width = 1000, Height = 760, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var root = new DockPanel { Margin = new Thickness(16) };
        window.Content = root;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock { Text = row.Subject, FontSize = 22, TextWrapping = TextWrapping.Wrap });
        header.Children.Add(new TextBlock { Text = row.From + "\nTo: " + row.To + "\n" + row.DateDisplay, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) });
        var print = new Button { Content = "Print / PDF", HorizontalAlignment = System.Windows.HorizontalAlignment.Right, IsEnabled = false };
        header.Children.Add(print);
        var preview = new HtmlPreview();
        root.Children.Add(preview);
        // Print errors are reported over the message window, not over the main window.
        print.Click += (_, _) => { try { preview.Print(); } catch (Exception ex) { System.Windows.MessageBox.Show(window, ex.Message, "Cannot print"); } };
        window.Show();
        try
        {
            await EnsureMessageBodyAsync(row);
            var m = await Task.Run(() => LoadPreviewAsync(row.FilePath, false, true, true));
            // If the user closed the window while the body was loading, rendering is skipped. The
            // catch below likewise writes the error only into a window that is still visible.
            if (!window.IsVisible) return;
            await preview.ShowAsync(m.Html, m.Body, false, true);
            print.IsEnabled = true;
        }
        catch (Exception ex) { if (window.IsVisible) preview.Text = ex.Message; }
    }
}
public partial class MainWindow
{
    private void MoveFolder_Click(object sender, RoutedEventArgs e) => ChangeFolder("Move");
    private void CopyFolder_Click(object sender, RoutedEventArgs e) => ChangeFolder("Copy");
    private void DeleteFolder_Click(object sender, RoutedEventArgs e) => ChangeFolder("Delete");
    /// <summary>
    /// The action string ("Move", "Copy" or "Delete") selects whether a destination is asked for,
    /// sets the confirmation text and is passed unchanged to the mail service.
    /// </summary>
    private async void ChangeFolder(string action)
    {
        // A non-null `_workingCts` means another operation is running, so the request is ignored;
        // it is also ignored without an account or a selected folder.
        if (_workingCts is not null || _account is null || FolderList.SelectedItem is not FolderRow source) return;
        // POP accounts and folders prefixed "[Local]" exist only on this machine, so they are
        // refused.
        if (_account.IsPop || source.FullName.StartsWith("[Local]"))
        {
            MessageBox.Show(this, "Folder move/copy/delete currently applies to IMAP server folders."); return;
        }
        // Folders with a sort priority below 10 are treated as default folders and cannot be
        // changed.
        if (FolderRow.SortPriority(source.FullName) < 10)
        {
            MessageBox.Show(this, "Choose a custom folder. Default mail folders are protected."); return;
        }
        string? destination = null;
        if (action != "Delete")
        {
            var dialog = new Window { Title = action + " folder — choose destination parent", Width = 470, Height = 450, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var panel = new DockPanel { Margin = new Thickness(16) };
            dialog.Content = panel;
            var apply = new Button { Content = action };
            DockPanel.SetDock(apply, Dock.Bottom);
            panel.Children.Add(apply);
            var list = new ListBox();
            // Entry 0 stands for the mailbox root and later maps to a null destination.
            list.Items.Add("(Mailbox root)");
            // The source folder itself and local folders are left out of the destination list.
            foreach (var f in Folders.Where(f => f.FullName != source.FullName && !f.FullName.StartsWith("[Local]"))) list.Items.Add(f.FullName);
            panel.Children.Add(list);
            // Apply closes the dialog only when an entry is selected. Closing it any other way
            // yields false or null, and the method returns.
            apply.Click += (_, _) => { if (list.SelectedIndex >= 0) dialog.DialogResult = true; };
            if (!(dialog.ShowDialog() ?? false)) return;
            destination = list.SelectedIndex == 0 ? null : list.SelectedItem?.ToString();
        }
        if (MessageBox.Show(this, action + " server folder '" + source.FullName + "' and its subfolders?" +
            (action == "Delete" ? "\nThis permanently deletes server messages in those folders. Only already-downloaded EML files remain locally." :
             "\nDestination: " + (destination ?? "Mailbox root")), action + " folder", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // The new token source marks the window as busy and lets the operation be cancelled.
        _workingCts = new CancellationTokenSource();
        ToggleWorking(true, true);
        try
        {
            // The service returns the folders it retired, and the local index drops them.
            var retired = await new KerioMailService().ChangeFolderAsync(_account, source.FullName, destination, action, _workingCts.Token);
            _index?.RetireFolders(retired);
            StatusText.Text = action + " completed. Open the destination folder to see the result.";
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message + "\nThe operation may be partially completed. Check server folders before retrying.", "Folder operation"); }
        finally { _workingCts.Dispose(); _workingCts = null; ToggleWorking(false, true); await DiscoverFoldersAsync(); }
    }
}
public partial class MainWindow
{
    /// <summary>
    /// Rearranges the window's markup-defined layout: it moves the search box into the title bar,
    /// merges both header menus into one, and builds a single ribbon toolbar from the compose and
    /// account toolbars. It also wraps the reading pane's empty-state text with an icon.
    /// </summary>
    private void ConfigureOutlook()
    {
        // Search field and scope are now on the title-bar row (right of the brand). No custom title-bar height
        // override: the native caption height keeps the controls as tall as the rest of the chrome buttons.
        ((Grid)HeaderSearch.Parent).Children.Remove(HeaderSearch);
        MainTitleBar.Children.Add(HeaderSearch);
        Grid.SetColumn(HeaderSearch, 2);
        HeaderSearch.Margin = new Thickness(12, 10, 18, 8);   // padding sized for a 34px search box
        HeaderSearch.Height = 34;              // taller so the icon (and caret) sit centred
        HeaderSearch.MaxWidth = 800;                // the title-bar search box is wider than the old toolbar box
        HeaderSearch.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        HeaderSearch.Width = 580;
        // Runs on every layout pass with 580 as the width argument.
        LayoutUpdated += (_, _) => UiLayout.ApplyOriginalWidth(this, HeaderSearch, 580);
        HeaderSearch.Background = Brushes.White;
        HeaderSearch.BorderBrush = new SolidColorBrush(Color.FromRgb(200, 200, 200));
        // Without this flag, clicks on the search box would fall to the window chrome instead of
        // reaching the box.
        System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(HeaderSearch, true);
        SearchField.Foreground = SearchScope.Foreground = Brushes.DimGray;
        SearchField.Background = SearchScope.Background = Brushes.White;
        // WPF's TextBox has no placeholder property; overlay the search text inside the control.
        var parent = (DockPanel)SearchBox.Parent;
        parent.Children.Remove(SearchBox);
        var search = new Grid();
        var placeholder = new TextBlock { Text = "Search", Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0), IsHitTestVisible = false };
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed));
        // The trigger watches `SearchBox.Text` directly, so the placeholder shows only while the
        // box is empty. Because the placeholder ignores hit testing, clicks pass through it to the
        // text box.
        var trigger = new DataTrigger { Binding = new Binding(nameof(TextBox.Text)) { Source = SearchBox }, Value = "" };
        trigger.Setters.Add(new Setter(VisibilityProperty, Visibility.Visible));
        style.Triggers.Add(trigger);
        placeholder.Style = style;
        search.Children.Add(placeholder);
        search.Children.Add(SearchBox);
        parent.Children.Add(search);

        // `First` throws if the title bar has no `TextBlock`. The tooltip keeps the full title
        // readable at the smaller size.
        var title = MainTitleBar.Children.OfType<TextBlock>().First();
        title.FontSize = 12;
        title.ToolTip = Title;

        // The brand header collapses to one column, and the right menu is hidden because its items
        // move into the left menu.
        BrandHeader.ColumnDefinitions.Clear();
        BrandHeader.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(HeaderLeftMenu, 0);
        Grid.SetColumnSpan(HeaderLeftMenu, 1);
        Grid.SetColumn(HeaderRightMenu, 0);
        HeaderRightMenu.Visibility = Visibility.Collapsed;

        // Items are copied to arrays before `Clear` so they can be reattached to another menu.
        var originalLeft = HeaderLeftMenu.Items.OfType<MenuItem>().ToArray();
        var originalRight = HeaderRightMenu.Items.OfType<MenuItem>().ToArray();
        HeaderLeftMenu.Items.Clear();
        HeaderRightMenu.Items.Clear();

        // `Single` throws unless exactly one right-side menu is headed "File".
        var file = originalRight.Single(m => (m.Header?.ToString()) == "File");
        // Accounts and Signatures move to the top of File; every other right-side menu follows the
        // left menus.
        var atTop = 0;
        // `atTop` advances with each insert, so Accounts and Signatures keep their original order
        // at positions 0 and 1 of File.
        foreach (var menu in originalRight.Where(m => (m.Header?.ToString()) is "Accounts" or "Signatures")) file.Items.Insert(atTop++, menu);
        var home = new MenuItem { Header = "Home", FontWeight = FontWeights.SemiBold, BorderBrush = Brushes.DodgerBlue, BorderThickness = new Thickness(0, 0, 0, 2) };
        home.Click += (_, _) => MailCommandRow.Visibility = Visibility.Visible;
        HeaderLeftMenu.Items.Add(file); HeaderLeftMenu.Items.Add(home);
        foreach (var menu in originalLeft) HeaderLeftMenu.Items.Add(menu);
        foreach (var menu in originalRight.Where(m => (m.Header?.ToString()) is not ("Accounts" or "Signatures" or "File"))) HeaderLeftMenu.Items.Add(menu);

        MailCommandRow.ColumnDefinitions.Clear();
        MailCommandRow.ColumnDefinitions.Add(new ColumnDefinition());

        // The compose and account toolbar items are copied out and cleared so they can be added to
        // the ribbon, and both old toolbars are hidden.
        var compose = ComposeToolbar.Items.Cast<object>().ToArray();
        ComposeToolbar.Items.Clear();
        ComposeToolbar.Visibility = Visibility.Collapsed;
        var account = AccountToolbar.Items.Cast<object>().ToArray();
        AccountToolbar.Items.Clear();
        AccountToolbar.Visibility = Visibility.Collapsed;

        // `RegisterName` makes the ribbon findable by the name "HomeRibbon". Locking it in the
        // tray stops it from being dragged.
        var ribbon = new ToolBar { Name = "HomeRibbon", Background = Brushes.White, BorderThickness = new Thickness(0), Padding = new Thickness(2), Margin = new Thickness(5, 2, 5, 2) };
        RegisterName("HomeRibbon", ribbon); ToolBarTray.SetIsLocked(ribbon, true);
        ribbon.Loaded += HeaderToolbar_Loaded;
        foreach (var item in compose) ribbon.Items.Add(item);
        NewMailButton.Content = RibbonCaption("New Email", "M 1,4 L 21,4 21,18 1,18 Z M 1,4 L 11,12 21,4", "#444444");
        NewMailButton.FontSize = 13;
        ribbon.Items.Add(new Separator());
        // `Single` throws unless exactly one account-toolbar button is tagged "Delete"; the same
        // holds for "Move" below.
        var del = account.OfType<Button>().Single(b => b.Tag?.ToString() == "Delete"); CommandIcon(del, "Delete", "M 4,6 L 18,6 M 7,6 L 7,20 16,20 16,6 M 9,3 L 14,3", "#444444");
        var archive = new Button { Tag = "Archive", Style = (Style)FindResource("CommandDeleteAction") }; archive.Click += MailAction_Click; CommandIcon(archive, "Archive", "M 2,4 L 21,4 21,8 2,8 Z M 4,8 L 4,20 19,20 19,8 M 8,12 L 15,12", "#444444");
        var move = account.OfType<Button>().Single(b => b.Tag?.ToString() == "Move"); CommandIcon(move, "Move ▾", "M 2,6 L 9,6 11,9 22,9 22,21 2,21 Z M 14,1 L 14,12 M 10,8 L 14,12 18,8", "#168DCC");
        ribbon.Items.Add(del); ribbon.Items.Add(archive); ribbon.Items.Add(move);
        ribbon.Items.Add(new Separator());
        CommandIcon(ToolbarReply, "Reply", "M 8,3 L 2,9 8,15 M 2,9 L 14,9 C 22,9 22,20 14,20", "#B044C6");
        CommandIcon(ToolbarReplyAll, "Reply All", "M 7,3 L 1,9 7,15 M 13,3 L 7,9 13,15 M 7,9 L 17,9 C 24,9 24,20 17,20", "#B044C6");
        CommandIcon(ToolbarForward, "Forward", "M 1,11 L 22,11 M 15,4 L 22,11 15,18", "#168DCC");
        ribbon.Items.Add(ToolbarReply); ribbon.Items.Add(ToolbarReplyAll); ribbon.Items.Add(ToolbarForward);
        // Account buttons that are collapsed still move into the ribbon and stay hidden there.
        foreach (var b in account.OfType<Button>().Where(b => b.Visibility == Visibility.Collapsed)) ribbon.Items.Add(b);
        ribbon.Items.Add(new Separator());
        var read = new Button { Tag = "Read", Style = (Style)FindResource("CommandDeleteAction"), ToolTip = "Mark selected messages read or unread" };
        read.Content = RibbonCaption("Unread / Read", "M 1,5 L 21,5 21,20 1,20 Z M 1,5 L 11,13 21,5", "#555555");
        // If any selected row is unread, every selected row is marked read; otherwise all are
        // marked unread. For example, three rows with one unread gives `mark == true`. A null
        // result from `UndoOperationAsync` skips applying the change, but the selection is cleared
        // in either case.
        read.Click += async (_, _) => { var rows = ActionRows(); var mark = rows.Any(r => !r.IsRead); var paths = await UndoOperationAsync(rows, mark); if (paths is not null) await ApplyAsync(() => _index!.ApplyMarkAsync(paths, mark), StatusText.Text); ClearSelectionAfterAction(); };
        var more = new Button { Content = "•••", FontSize = 18, Style = (Style)FindResource("CommandButton"), ToolTip = "More mail actions" }; more.Click += ToolbarMore_Click;
        ribbon.Items.Add(read);
        ribbon.Items.Add(more);
        // The title-bar search box follows the left edge of the message list; Home shows the mail
        // module, and a right-click on Unread / Read offers both marks.
        var scope = new RibbonScope { owner = this, read = read, ribbon = ribbon };
        LayoutUpdated += scope.OnLayoutChanged;
        home.Click += scope.ShowMail;
        read.MouseRightButtonUp += scope.ShowReadMenu;
        MailCommandRow.Children.Add(ribbon);
        Grid.SetColumn(ribbon, 0);

        ReadingPane.BorderBrush = new SolidColorBrush(Color.FromRgb(215, 215, 215));
        ReadingPane.BorderThickness = new Thickness(1, 0, 0, 0);
        // The empty state shows only while no message is selected; otherwise it would lie over
        // the message.
        var emptyStyle = new Style(typeof(TextBlock));
        // The empty-state text shows only while `MessageGrid` has no selected item.
        var noMessage = new DataTrigger { Binding = new Binding(nameof(ListBox.SelectedItem)) { Source = MessageGrid }, Value = null };
        noMessage.Setters.Add(new Setter(VisibilityProperty, Visibility.Visible));
        emptyStyle.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed));
        emptyStyle.Triggers.Add(noMessage);
        ReadingEmptyState.Style = emptyStyle;
        var emptyState = (Grid)ReadingEmptyState.Parent;
        emptyState.Children.Remove(ReadingEmptyState);
        var emptyContent = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // The wrapper panel's visibility is bound to the text block's, so the envelope icon and
        // the text appear and hide together.
        emptyContent.SetBinding(VisibilityProperty, new Binding(nameof(Visibility)) { Source = ReadingEmptyState });
        emptyContent.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse("M 1,1 L 47,1 47,33 1,33 Z M 1,1 L 24,19 47,1"), Stroke = Brushes.DimGray, StrokeThickness = 1.5, Width = 48, Height = 34, Stretch = Stretch.Fill, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 15) });
        emptyContent.Children.Add(ReadingEmptyState);
        emptyState.Children.Add(emptyContent);
    }
}
