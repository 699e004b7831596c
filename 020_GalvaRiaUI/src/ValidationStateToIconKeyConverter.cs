/*
 * Turns a validation state into a tip icon key for one-way bindings.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace GalvaRia.UI;

/// <summary>
/// Maps GalvaRia validation state to an icon key.
/// </summary>
public sealed class ValidationStateToIconKeyConverter : IValueConverter
{
    /// <summary>
    /// The private constructor leaves Instance as the only object. It holds no state, so one shared
    /// instance serves every binding.
    /// </summary>
    private ValidationStateToIconKeyConverter() { }

    public static ValidationStateToIconKeyConverter Instance { get; } = new();

    /// <summary>
    /// Any value that is not a validation state, and any undefined enum value, gives an empty
    /// string rather than null.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is GalvaRiaValidationState state
            ? state switch
            {
                GalvaRiaValidationState.Info => TipIconKeys.About,
                GalvaRiaValidationState.Success => TipIconKeys.Success,
                GalvaRiaValidationState.Warning => TipIconKeys.Warning,
                GalvaRiaValidationState.Error => TipIconKeys.Fail,
                _ => string.Empty
            }
            : string.Empty;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
