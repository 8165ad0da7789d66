using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace DiskCleaner.Converters;

/// <summary>
/// 集合数量非空到布尔值转换器
/// </summary>
public sealed class EmptyToVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only a boxed int above zero gives true; null, zero, negatives and other numeric types
        // give false.
        return value is int count && count > 0;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
