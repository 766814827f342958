/*
 * Code-behind for a rule-set screen whose tabs serve both settings and comparison.
 */
using System.Windows;
using System.Windows.Controls;

namespace KyuseiPro.Desktop.Views;

public partial class RuleSetSettingsView : UserControl
{
    public RuleSetSettingsView() => InitializeComponent();
    /// <summary>
    /// Selects the second tab for RuleSetComparison and the first tab for any other screen.
    /// </summary>
    public void SelectTabFor(KyuseiPro.Presentation.Navigation.AppScreen screen)
        => RuleSetTabs.SelectedIndex = screen == KyuseiPro.Presentation.Navigation.AppScreen.RuleSetComparison ? 1 : 0;
}
