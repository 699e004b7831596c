/*
 * Turns a theme brush key string into the brush stored under it in Themes.Brushes, and any
 * non-string value, null included, falls back to the Brush.TextPrimary brush. ConvertBack returns
 * DoNothing, so bindings never write back.
 */
using System;
using Avalonia.Data.Converters;
using Avalonia.Media;
using System.Globalization;
using GalvaRia.Business.Protocol;
using GalvaRia.UI;
using Avalonia.Data;

namespace GalvaRia.Widgets.TradeHistory;

public class ColorKeyConverter : IValueConverter
{
    public static readonly ColorKeyConverter Instance = new();

    public static IBrush GetBrush(string colorKey) => Themes.Brushes[colorKey];

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string colorKey ? GetBrush(colorKey) : GetBrush("Brush.TextPrimary");

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}
