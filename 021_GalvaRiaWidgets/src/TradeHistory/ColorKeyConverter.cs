/*
 * Maps a theme brush key to a brush from the shared theme table for bindings; non-string values,
 * including null, fall back to the primary text brush, and ConvertBack leaves the source
 * unchanged.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using GalvaRia.UI;
using System;
using System.Globalization;

namespace GalvaRia.Widgets.TradeHistory;

/// <summary>
/// 将颜色字符串转换为颜色画刷
/// </summary>
public class ColorKeyConverter : IValueConverter
{
    public static readonly ColorKeyConverter Instance = new ColorKeyConverter();

    public static IBrush GetBrush(string colorKey)
    {
        return Themes.Brushes[colorKey];
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Any value that is not a string, including null, gets the "Brush.TextPrimary" brush
        // instead of a lookup by key.
        return value is string imageKey ? GetBrush(imageKey) : GetBrush("Brush.TextPrimary");
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return BindingOperations.DoNothing;
    }
}
