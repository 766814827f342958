/*
 * Code-behind for the practice screen, letting callers choose a tab by index.
 */
using System.Windows;
using System.Windows.Controls;

namespace KyuseiPro.Desktop.Views;

public partial class PracticeView : UserControl
{
    public PracticeView() => InitializeComponent();
    /// <summary>
    /// Clamps the index into range, so index 7 with three tabs selects the last tab.
    /// </summary>
    public void SelectTab(int index) => PracticeTabs.SelectedIndex = Math.Clamp(index, 0, PracticeTabs.Items.Count - 1);
}
