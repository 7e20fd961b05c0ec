/*
 * Toolbar and menu handlers for the mail list. The account, shared-mailbox and settings commands
 * all go to ManageAccountsAsync, and only the shared-mailbox command passes true. The header
 * filter, sort and conversation controls update view state and then reload or regroup the current
 * message list.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using DesktopMail.Core;

namespace DesktopMail;

public partial class MainWindow
{

    private async void Accounts_Click(object sender, RoutedEventArgs e) => await ManageAccountsAsync(false);

    private async void AddSharedMailbox_Click(object sender, RoutedEventArgs e) => await ManageAccountsAsync(true);

    private async void Settings_Click(object sender, RoutedEventArgs e) => await ManageAccountsAsync(false);
    
    private void HeaderFilter_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the filter index, so a Tag of "2" selects the third filter. A
        // missing or non-numeric Tag leaves the filter unchanged.
        if (sender is Button { Tag: var tag } && int.TryParse(tag?.ToString(), out int index)) MailFilter.SelectedIndex = index;
    }

    private void SortDirection_Click(object sender, RoutedEventArgs e)
    {
        SetSortDirection(!_sortAscending);
        // Passing true, true returns to the first page and tries to keep the selected message
        // under the new order.
        ReloadMessages(true, true);
    }

    private void SetSortDirection(bool ascending)
    {
        _sortAscending = ascending;
        MailSortDirection.Content = _sortAscending ? "↑" : "↓";
        MailSortDirection.ToolTip = _sortAscending ? "Ascending (oldest / smallest first, A–Z). Click for descending." : "Descending (newest / largest first, Z–A). Click for ascending.";
        AutomationProperties.SetName(MailSortDirection, _sortAscending ? "Ascending sort; click for descending" : "Descending sort; click for ascending");
    }

    private void MailSort_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the XAML is still loading, before the grid and direction
        // button exist, so it is ignored until then.
        if (!IsLoaded || MessageGrid == null || MailSortDirection == null) return;
        // "Size" is naturally descending.
        var field = (MailSort.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        // Choosing Size switches to descending, so the largest messages come first. Other fields
        // keep the current direction.
        if (field == "Size") SetSortDirection(false);
        ReloadMessages(true, true);
    }

    private void ConversationToggle_Click(object sender, RoutedEventArgs e)
    {
        if (ConversationToggle.IsChecked)
        {
            // Conversation view owns the toolbar grouping state.
            FromAddressToggle.IsChecked = false;
            ToAddressToggle.IsChecked = false;
            FromDomainToggle.IsChecked = false;
            ToDomainToggle.IsChecked = false;
        }
        _viewPrefs = _viewPrefs with { Conversations = ConversationToggle.IsChecked };
        // A failed save is ignored, and the preference still applies for this session.
        try { _viewPrefs.Save(); } catch (IOException) { }
        // Expanded thread state only makes sense for the old grouping, so it is cleared.
        _expandedThreads.Clear();
        ApplyConversationGrouping();
        if (MessageGrid != null && _index != null)
            ReloadMessages(true);
    }

}
