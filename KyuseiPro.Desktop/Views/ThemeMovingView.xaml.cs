/*
 * Code-behind for the moving theme screen; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace KyuseiPro.Desktop.Views;

public partial class ThemeMovingView : UserControl
{
    public ThemeMovingView() => InitializeComponent();
}
