/*
 * Code-behind for the rule-set comparison screen; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace KyuseiPro.Desktop.Views;

public partial class RuleSetComparisonView : UserControl
{
    public RuleSetComparisonView() => InitializeComponent();
}
