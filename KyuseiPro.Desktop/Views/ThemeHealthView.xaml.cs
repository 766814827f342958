/*
 * Code-behind for the health theme screen; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace KyuseiPro.Desktop.Views;

public partial class ThemeHealthView : UserControl
{
    public ThemeHealthView() => InitializeComponent();
}
