/*
 * Code-behind for the life map theme screen; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace KyuseiPro.Desktop.Views;

public partial class ThemeLifeMapView : UserControl
{
    public ThemeLifeMapView() => InitializeComponent();
}
