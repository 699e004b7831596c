/*
 * Maps an image key string to the DrawingImage stored under it in Themes.DrawingImages, for use in
 * bindings.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using GalvaRia.UI;
using System;
using System.Globalization;

namespace GalvaRia.Widgets.TradeHistory;

/// <summary>
/// 将图片key字符串转换为DrawingImage
/// </summary>
public class ImageKeyConverter : IValueConverter
{
    public static readonly ImageKeyConverter Instance = new ImageKeyConverter();

    public static DrawingImage GetImageSource(string imageKey)
    {
        return Themes.DrawingImages[imageKey];
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A non-string value, null included, yields an empty string instead of an image.
        return value is string imageKey ? GetImageSource(imageKey) : "";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The converter is one-way only, and DoNothing leaves the source unchanged.
        return BindingOperations.DoNothing;
    }
}
