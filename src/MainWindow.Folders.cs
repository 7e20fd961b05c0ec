/*
 * Builds the grouping of the message list from the toolbar toggles, the sort field and the chosen
 * group order. It rebuilds the view's group descriptions only when the wanted grouping or order
 * differs from what was last applied.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DesktopMail.Core;

namespace DesktopMail;

public partial class MainWindow
{

    private void GroupOrder_Click(object sender, RoutedEventArgs e)
    {
        // A Tag of "Descending" selects descending, and any other Tag selects ascending.
        _groupSortDirection = ((MenuItem)sender).Tag?.ToString() == nameof(ListSortDirection.Descending)
            ? ListSortDirection.Descending : ListSortDirection.Ascending;
        GroupAscending.IsChecked = _groupSortDirection == ListSortDirection.Ascending;
        GroupDescending.IsChecked = !GroupAscending.IsChecked;
        ApplyConversationGrouping();
    }
    private void ApplyConversationGrouping()
    {
        var view = System.Windows.Data.CollectionViewSource.GetDefaultView(Messages);
        var groups = new List<string>();
        // Only the first checked address or domain toggle is used. Date grouping applies only when
        // none is checked and the sort field is Date or Received.
        if (FromAddressToggle.IsChecked) groups.Add("FromAddressGroup");
        else if (ToAddressToggle.IsChecked) groups.Add("ToAddressGroup");
        else if (FromDomainToggle.IsChecked) groups.Add("FromDomainGroup");
        else if (ToDomainToggle.IsChecked) groups.Add("ToDomainGroup");
        else
        {
            var sortField = (MailSort.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            if (sortField == "Date" || sortField == "Received") groups.Add("DateGroup");
        }
        // Nothing is rebuilt when the same group properties and order are already in place.
        if (_appliedGroupSortDirection == _groupSortDirection &&
            view.GroupDescriptions.OfType<System.Windows.Data.PropertyGroupDescription>().Select(g => g.PropertyName).SequenceEqual(groups))
            return;
        // DeferRefresh makes the clear and re-add cause a single view refresh instead of one per
        // change.
        using var _ = view.DeferRefresh();
        view.GroupDescriptions.Clear();
        foreach (var groupName in groups)
        {
            var group = new System.Windows.Data.PropertyGroupDescription(groupName);
            // With a direction set, MailGroupComparer orders the groups. Without one, only the
            // domain groupings get name ordering.
            if (_groupSortDirection is ListSortDirection direction)
                group.CustomSort = new MailGroupComparer(groupName, direction);
            else if (groupName is "FromDomainGroup" or "ToDomainGroup")
                group.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            view.GroupDescriptions.Add(group);
            _appliedGroupSortDirection = _groupSortDirection;
        }
    }
}
