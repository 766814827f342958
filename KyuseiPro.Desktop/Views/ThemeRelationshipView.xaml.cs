/*
 * Code-behind for the relationship theme screen; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace KyuseiPro.Desktop.Views;

public partial class ThemeRelationshipView : UserControl
{
    public ThemeRelationshipView() => InitializeComponent();
}
