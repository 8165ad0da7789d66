using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using System.Globalization;

namespace DiskCleaner.Converters;

/// <summary>把百分比(double)按倍率转为进度条宽度(double)。parameter=倍率，默认1。</summary>
public sealed class PercentToWidthConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not double percent) return 0.0;
        // The parameter is parsed with the invariant culture, as XAML writes it; a missing or
        // unparsable parameter gives a multiplier of 1. Example: 45% × 2 = 90.
        double total = double.TryParse(parameter?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double p) ? p : 1.0;
        // The percentage is clamped to 0..100 before scaling, so the width never exceeds 100 × the
        // multiplier.
        return Math.Max(0, Math.Min(100, percent)) * total;
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>把百分比(double)转为 GridLength（如 30.23 → "30.23*"），用于 Grid 列宽/星号占比。</summary>
public sealed class PercentToStarConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        double percent = value is double d ? d : 0.0;
        double safe = Math.Max(0, Math.Min(100, percent));
        // Formatted with the invariant culture, so the GridLength string parses under any culture.
        return GridLength.Parse(string.Create(CultureInfo.InvariantCulture, $"{safe:0.###}*"));
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
