/*
 * Handles the navigation sidebar: collapsing and resizing it, building the module tab headers with
 * optional labels and the Today badge, and the folder-change path. Selecting a folder hides the
 * PST, clears filters, reloads messages and requests that folder. FillListPreviews fills in
 * missing preview lines one row at a time and cancels any earlier run.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using DesktopMail.Core;
using Microsoft.Data.Sqlite;
using MessageBox = System.Windows.MessageBox;

namespace DesktopMail;

public partial class MainWindow
{
    private void NavigationSidebar_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // While the sidebar is expanded, the toolbar's navigation column follows its width, but
        // never narrower than 230.
        if (ToolbarNavigationColumn != null && e.NewSize.Width > 0 && !_navigationCollapsed)
            ToolbarNavigationColumn.Width = new GridLength(Math.Max(230, e.NewSize.Width));
    }

    private void NavigationCollapse_Click(object sender, RoutedEventArgs e)
    {
        // The width is remembered before collapsing, at least 160, so expanding restores it.
        if (!_navigationCollapsed)
            _navigationExpandedWidth = Math.Max(160, NavigationColumn.ActualWidth);
        _navigationCollapsed = !_navigationCollapsed;
        NavigationContents.Visibility = _navigationCollapsed ? Visibility.Collapsed : Visibility.Visible;
        // When collapsed, the sidebar becomes a 38-wide strip and the splitter is disabled so it
        // cannot be dragged open.
        NavigationColumn.MinWidth = _navigationCollapsed ? 38 : 160;
        NavigationColumn.Width = new GridLength(_navigationCollapsed ? 38 : _navigationExpandedWidth);
        NavigationSplitter.IsEnabled = !_navigationCollapsed;
        NavigationCollapseGlyph.Text = _navigationCollapsed ? "\uE76B" : "\uE76C";
        NavigationCollapse.ToolTip = _navigationCollapsed ? "Show accounts pane" : "Hide accounts pane";
        // The accessible name is copied from the tooltip so both describe the same action.
        AutomationProperties.SetName(NavigationCollapse, (string)NavigationCollapse.ToolTip);
    }

    internal Border TodayBadge()
    {
        var text = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Name = "TodayBadgeText",
        };
        // The badge text is bound to TodayCount.Text, so it updates whenever the count changes.
        text.SetBinding(TextBlock.TextProperty, new Binding("Text") { Source = TodayCount });
        var badge = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0, 120, 212)),
            CornerRadius = new CornerRadius(9),
            MinWidth = 18,
            Height = 18,
            Padding = new Thickness(5, 0, 5, 0),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = text,
            Name = "TodayBadge",
        };
        var style = new Style(typeof(Border));
        // The trigger collapses the whole badge when the count text is empty, so no empty circle
        // is shown.
        var empty = new DataTrigger { Binding = new Binding("Text") { Source = TodayCount }, Value = "" };
        empty.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed));
        style.Triggers.Add(empty);
        badge.Style = style;
        return badge;
    }

    private void NavigationLabels_Click(object sender, RoutedEventArgs e)
    {
        bool showLabels = NavigationLabels.IsChecked == true;
        // glyphs and labels pair with the tabs by position, and index 6 is Today.
        string[] glyphs = { "\uE715", "\uE787", "\uE73A", "\uE70B", "\uE77B", "\uE8C7", "\uE8BF" };
        string[] labels = { "Mail", "Calendar", "Tasks", "Notes", "Contacts", "Payments", "Today" };
        for (int i = 0; i < ModuleTabs.Items.Count; i++)
        {
            var tab = (TabItem)ModuleTabs.Items[i];
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            var icon = new TextBlock
            {
                Text = glyphs[i],
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 15,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var iconStyle = new Style(typeof(TextBlock));
            iconStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.DimGray));
            // The icon turns blue while its own tab is selected and is dim gray otherwise.
            var selectedTrigger = new DataTrigger { Binding = new Binding("IsSelected") { Source = tab }, Value = true };
            selectedTrigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.DodgerBlue));
            iconStyle.Triggers.Add(selectedTrigger);
            icon.Style = iconStyle;
            header.Children.Add(icon);
            if (showLabels)
                header.Children.Add(new TextBlock
                {
                    Text = labels[i],
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                });
            // Only the Today tab gets the badge and the longer tooltip.
            if (i == 6)
                header.Children.Add(TodayBadge());
            tab.Header = header;
            tab.ToolTip = i == 6
                ? "Today: meetings, tasks due, follow-ups, mail waiting for your reply and payments due. The number is how many need attention."
                : labels[i];
        }
        NavigationLabels.Content = showLabels ? "‹" : "›";
        NavigationLabels.ToolTip = showLabels ? "Hide navigation labels" : "Show navigation labels";
    }

    private async void FillListPreviews(IEnumerable<MailRow> rows)
    {
        // Starting a new run cancels the previous one, so only the latest row set keeps loading
        // previews.
        _listPreviewCts?.Cancel();
        var cts = new CancellationTokenSource();
        _listPreviewCts = cts;
        var index = _index;
        try
        {
            // No previews are loaded while a mail download is running.
            if (index == null || _mailDownloadRunning) return;
            foreach (var row in rows.Where(r => r.NeedsPreview && r.ItemKind == "Mail"))
            {
                cts.Token.ThrowIfCancellationRequested();
                try
                {
                    // Previews load one row at a time on the thread pool. The token is checked
                    // again afterwards so a cancelled run does not write into rows.
                    var preview = await Task.Run(() => index.LoadListPreviewAsync(row, cts.Token), cts.Token);
                    cts.Token.ThrowIfCancellationRequested();
                    row.PreviewLine = preview;
                    row.NeedsPreview = false;
                }
                catch (Exception exception) when (exception is IOException
                    || exception is FormatException || exception is SqliteException)
                {
                }
            }
        }
        catch (OperationCanceledException) { return; }
        finally
        {
            // The field is cleared only if no newer run has replaced it.
            if (ReferenceEquals(_listPreviewCts, cts)) _listPreviewCts = null;
            cts.Dispose();
        }
    }

    private void Folder_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes caused by RefreshFoldersAsync rebuilding the list are ignored here.
        if (_restoringFolders) return;
        HideLocalPst();
        FinishCleanupRead(false);
        ClearNavigationFilters();
        ReloadMessages(true);
        RequestOpenedFolder();
    }

}
