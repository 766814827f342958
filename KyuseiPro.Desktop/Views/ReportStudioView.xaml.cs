/*
 * Code-behind for the report studio screen; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace KyuseiPro.Desktop.Views;

public partial class ReportStudioView : UserControl
{
    public ReportStudioView() => InitializeComponent();
}
