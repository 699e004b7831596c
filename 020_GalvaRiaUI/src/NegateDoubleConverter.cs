/*
 * Flips the sign of double values in both directions, so a ConvertBack after a Convert restores
 * the input. Any other value, including null or an int, passes through unchanged, and Instance is
 * a shared instance.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace GalvaRia.UI;

public sealed class NegateDoubleConverter : IValueConverter
{
    public static readonly NegateDoubleConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is double number)
        {
            return -number;
        }

        return value;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is double number)
        {
            return -number;
        }

        return value;
    }
}
