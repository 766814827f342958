/*
 * Code-behind for the career theme screen; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace KyuseiPro.Desktop.Views;

public partial class ThemeCareerView : UserControl
{
    public ThemeCareerView() => InitializeComponent();
}
