/*
 * Converts a week-navigation cell's level into the background brush for that cell's binding.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace KyuseiPro.Desktop.Converters;

/// <summary>週ナビの各マスの強度（0なし／1気配／2希望テーマ／3要注意）を背景色へ変換する。</summary>
public sealed class ThemeLevelToBrushConverter : IValueConverter
{
    /// <summary>
    /// The four brushes are static, so every converter instance and every cell share the same
    /// objects.
    /// </summary>
    private static readonly SolidColorBrush Normal = new(System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0xFF));
    private static readonly SolidColorBrush Rising = new(System.Windows.Media.Color.FromRgb(0xEE, 0xF2, 0xFF)); // インディゴ系淡色（気配）
    private static readonly SolidColorBrush Strong = new(System.Windows.Media.Color.FromRgb(0xC7, 0xD2, 0xFE)); // インディゴ系中間色（希望テーマ）
    private static readonly SolidColorBrush Adjust = new(System.Windows.Media.Color.FromRgb(0xFF, 0xF3, 0xE0)); // アンバー

    /// <summary>
    /// Levels 1 to 3 map to their tints. Zero, any other int and non-int values all fall back to
    /// white, so level 4, for example, gives Normal.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is int level
            ? level switch
            {
                1 => Rising,
                2 => Strong,
                3 => Adjust,
                _ => Normal,
            }
            : Normal;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
