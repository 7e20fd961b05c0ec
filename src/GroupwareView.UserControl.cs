using System.Windows.Controls;

namespace DesktopMail;

public partial class GroupwareView : UserControl
{
}
