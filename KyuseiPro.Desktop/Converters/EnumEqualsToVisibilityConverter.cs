/*
 * Shows an element only when a bound value's text matches the converter parameter, so XAML can
 * compare an enum with its name given as a string.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace KyuseiPro.Desktop.Converters;

/// <summary>列挙値（またはその名前の文字列）一致でVisibilityを返す汎用コンバーター。</summary>
public sealed class EnumEqualsToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// A null value or null parameter gives Collapsed. Otherwise both are compared through
    /// ToString, ordinal and case-sensitive.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not null && parameter is not null && string.Equals(value.ToString(), parameter.ToString(), StringComparison.Ordinal)
            ? Visibility.Visible
            : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
