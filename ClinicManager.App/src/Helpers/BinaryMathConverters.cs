/*
 * WPF value converters for bindings. One turns a match between the bound value and the converter
 * parameter into Visible or Collapsed. The other negates a boolean in both directions. Neither
 * holds state.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ClinicManager.App.Helpers;

/// <summary>
/// Compares the bound value to the converter parameter (case-insensitive) and
/// returns Visible when they match, otherwise Collapsed.
/// </summary>
public class StringEqualsToVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null value or parameter becomes an empty string, so a null value matches a null or
        // empty parameter.
        string bound = (value?.ToString() ?? string.Empty);
        string wanted = (parameter?.ToString() ?? string.Empty);
        return string.Equals(bound, wanted, StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Negates a bool both ways. A non-bool input gives true from Convert but false from ConvertBack.
/// </summary>
public class InverseBooleanConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool b ? !b : true;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool b ? !b : false;
}
