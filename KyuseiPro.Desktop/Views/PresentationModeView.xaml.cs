/*
 * Code-behind for the presentation mode screen; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace KyuseiPro.Desktop.Views;

public partial class PresentationModeView : UserControl
{
    public PresentationModeView() => InitializeComponent();
}
