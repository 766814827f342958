/*
 * Holds the brushes used for chart drawing, each parsed once from a hex string when the class is
 * first used.
 */
using System.Windows.Media;

namespace KyuseiPro.Desktop.Controls;

internal static class ChartColors
{
    public static readonly Brush Ink = New("#1F2430");
    public static readonly Brush Muted = New("#6B7280");
    public static readonly Brush Grid = New("#E6E8EF");
    public static readonly Brush Accent = New("#1F2A30");
    public static readonly Brush AccentSoft = New("#F2F2F2");
    public static readonly Brush Shade = New("#E8E8E8");
    public static readonly Brush Current = New("#C0392B");

    /// <summary>
    /// New also serves callers that need other colours. A string that ColorConverter cannot parse
    /// makes it throw.
    /// </summary>
    public static Brush New(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
}
