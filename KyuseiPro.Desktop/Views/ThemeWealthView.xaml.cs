/*
 * Code-behind for the wealth theme screen; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace KyuseiPro.Desktop.Views;

public partial class ThemeWealthView : UserControl
{
    public ThemeWealthView() => InitializeComponent();
}
