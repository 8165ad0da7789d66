using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace DiskCleaner.Converters;

/// <summary>
/// 管理员模式到可见性的转换器
/// 管理员 = false（隐藏提示），非管理员 = true（显示权限不足提示）
/// </summary>
public sealed class AdminToVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Any value whose text differs from the admin-mode string, including null, returns true so
        // the missing-privilege notice shows.
        return value?.ToString() != "管理员模式";
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
