/*
 * When the mail list pane gets a nonzero width, the toolbar search column is set to a fixed 410.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DesktopMail.Core;
using Ical.Net;
using Microsoft.Data.Sqlite;

namespace DesktopMail;

public partial class MainWindow
{
    private void MailListPane_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (ToolbarSearchColumn != null && e.NewSize.Width > 0)
            ToolbarSearchColumn.Width = new GridLength(410);
    }
}
