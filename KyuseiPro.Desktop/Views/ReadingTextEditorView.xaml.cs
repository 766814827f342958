/*
 * Code-behind for the reading text editor screen; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace KyuseiPro.Desktop.Views;

public partial class ReadingTextEditorView : UserControl
{
    public ReadingTextEditorView() => InitializeComponent();
}
