/*
 * Inverts a bool into Visibility for one-way bindings.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace KyuseiPro.Desktop.Converters;

/// <summary>trueのときのみ非表示にし、それ以外は可視にするコンバーター。</summary>
public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only true collapses the element. False, null and non-bool values all leave it visible.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool b && b ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
