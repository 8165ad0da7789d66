using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace DiskCleaner.Converters;

/// <summary>
/// 布尔值到可见性的转换器
/// </summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A non-bool or null value counts as false, so with "invert" it yields true.
        var boolValue = value is bool b && b;
        // Only the exact text "invert" flips the result; any other parameter is ignored.
        var invert = parameter?.ToString() == "invert";

        if (invert)
            boolValue = !boolValue;

        return boolValue;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
