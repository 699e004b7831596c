/*
 * Extends NumericUpDown so that an error flag drives the :error pseudo class, and builds
 * FormatString from a decimal-place count and a thousand-separator switch. The flag can be set
 * directly or follows data validation errors. The constructor binds theme tokens and then computes
 * the first format, and class handlers recompute it whenever either setting changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// Avalonia NumericUpDown with GalvaRia component token binding and validation pseudo classes.
/// </summary>
public class FxNumericUpDown : NumericUpDown, CalreVioFormControl
{
    private const string PseudoError = ":error";
    /// <summary>
    /// Reentrancy guard so a change raised while FormatString is assigned cannot call
    /// RefreshFormatString again.
    /// </summary>
    private bool _updatingFormatString;

    public static readonly StyledProperty<bool> IsErrorProperty =
        AvaloniaProperty.Register<FxNumericUpDown, bool>(nameof(IsError));

    public static readonly StyledProperty<int> DecimalPlacesProperty =
        AvaloniaProperty.Register<FxNumericUpDown, int>(nameof(DecimalPlaces), defaultValue: 2);

    public static readonly StyledProperty<bool> UseThousandSeparatorProperty =
        AvaloniaProperty.Register<FxNumericUpDown, bool>(nameof(UseThousandSeparator), defaultValue: true);

    static FxNumericUpDown()
    {
        IsErrorProperty.Changed.AddClassHandler<FxNumericUpDown>((control, _) =>
        {
            control.PseudoClasses.Set(PseudoError, control.IsError);
        });

        DataValidationErrors.HasErrorsProperty.Changed.AddClassHandler<FxNumericUpDown>((control, e) =>
        {
            if (e.NewValue is bool hasErrors && hasErrors)
            {
                control.IsError = true;
            }
            else if (!DataValidationErrors.GetHasErrors(control))
            {
                control.IsError = false;
            }
        });

        DecimalPlacesProperty.Changed.AddClassHandler<FxNumericUpDown>((control, _) => control.RefreshFormatString());
        UseThousandSeparatorProperty.Changed.AddClassHandler<FxNumericUpDown>((control, _) => control.RefreshFormatString());
    }

    public bool IsError
    {
        get => GetValue(IsErrorProperty);
        set => SetValue(IsErrorProperty, value);
    }

    public int DecimalPlaces
    {
        get => GetValue(DecimalPlacesProperty);
        // Only this setter clamps; values arriving through bindings or styles skip it, so
        // RefreshFormatString clamps again. For example, 12 becomes 8.
        set => SetValue(DecimalPlacesProperty, Math.Clamp(value, 0, 8));
    }

    public bool UseThousandSeparator
    {
        get => GetValue(UseThousandSeparatorProperty);
        set => SetValue(UseThousandSeparatorProperty, value);
    }

    public FxNumericUpDown()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.input.numericUpDown");
        RefreshFormatString();
    }

    /// <summary>
    /// Makes the control use NumericUpDown's styles and template.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(NumericUpDown);

    private void RefreshFormatString()
    {
        if (_updatingFormatString)
        {
            return;
        }

        var decimals = Math.Clamp(DecimalPlaces, 0, 8);
        // With 2 decimals this gives "N2" (1234.5 shows as 1,234.50 under an English culture) or
        // "F2" (1234.50).
        var format = UseThousandSeparator ? $"N{decimals}" : $"F{decimals}";

        _updatingFormatString = true;
        try
        {
            FormatString = format;
        }
        finally
        {
            _updatingFormatString = false;
        }
    }
}
