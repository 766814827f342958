/*
 * Code-behind for the mail reading pack screen; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace KyuseiPro.Desktop.Views;

public partial class MailReadingPackView : UserControl
{
    public MailReadingPackView() => InitializeComponent();
}
