/*
 * The four address and domain grouping items act as one exclusive group that also excludes
 * conversation view. Checking one unchecks the rest, and unchecking it leaves no address grouping.
 */
using System.Windows;
using System.Windows.Controls;
using DesktopMail.Core;
using Ical.Net;

namespace DesktopMail;

public partial class MainWindow
{

    public void AddressGrouping_Click(object sender, RoutedEventArgs e)
    {
        var clicked = (MenuItem)sender;
        if (clicked.IsChecked)
        {
            ConversationToggle.IsChecked = false;
            foreach (var option in new[] { FromAddressToggle, ToAddressToggle, FromDomainToggle, ToDomainToggle })
                if (!ReferenceEquals(option, clicked)) option.IsChecked = false;
        }
        ApplyConversationGrouping();
    }

}
