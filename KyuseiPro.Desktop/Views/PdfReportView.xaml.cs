/*
 * Code-behind for the PDF report screen; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace KyuseiPro.Desktop.Views;

public partial class PdfReportView : UserControl
{
    public PdfReportView() => InitializeComponent();
}
