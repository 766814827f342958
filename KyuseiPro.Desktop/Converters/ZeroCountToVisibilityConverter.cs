/*
 * Maps a bound count to Visibility so an empty-state placeholder appears only when there is
 * nothing to show.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace KyuseiPro.Desktop.Converters;

/// <summary>個数（int）が0のときのみVisibleを返す逆転コンバーター（空状態表示用）。</summary>
public sealed class ZeroCountToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed int equal to zero is visible. Null, negatives, positives and other numeric
    /// types such as long all collapse.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is int count && count == 0 ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
