/*
 * Enter in the search box runs the search. Clearing empties the box, then clears the PST viewer's
 * search if a PST is shown, or otherwise reloads mail from the first page.
 */
using System.Windows.Controls;

namespace DesktopMail;

public partial class MainWindow
{
    /// <summary>
    /// Handled is set so the Enter key does nothing else after starting the search.
    /// </summary>
    private void Search_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Return) { e.Handled = true; Search_Click(sender, e); } }
    private void ClearSearch_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        SearchBox.Text = "";
        if (PstHost.Visibility == System.Windows.Visibility.Visible
            && PstHost.Content is PstViewerControl pstViewer)
            pstViewer.ClearSearch();
        else ReloadMessages(true);
    }
}
