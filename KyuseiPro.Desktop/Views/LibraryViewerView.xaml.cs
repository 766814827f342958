/*
 * Code-behind for the library viewer screen; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace KyuseiPro.Desktop.Views;

public partial class LibraryViewerView : UserControl
{
    public LibraryViewerView() => InitializeComponent();
}
