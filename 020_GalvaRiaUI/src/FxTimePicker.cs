/*
 * A TimePicker that keeps the base TimePicker styling and adds an IsError flag mirrored to the
 * :error pseudo-class; the flag can be set directly or driven by data validation.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// GalvaRia time picker — 自定义样式（结构增强）。
/// IsError + DataValidationErrors 双通道错误态。
/// </summary>
public class FxTimePicker : TimePicker, CalreVioFormControl
{
    private const string PseudoError = ":error";

    public static readonly StyledProperty<bool> IsErrorProperty =
        AvaloniaProperty.Register<FxTimePicker, bool>(nameof(IsError));

    static FxTimePicker()
    {
        IsErrorProperty.Changed.AddClassHandler<FxTimePicker>((control, _) =>
            control.PseudoClasses.Set(PseudoError, control.IsError));

        Avalonia.Controls.DataValidationErrors.HasErrorsProperty.Changed.AddClassHandler<FxTimePicker>(
            (control, e) =>
            {
                // Validation errors force IsError on; when they clear, IsError is reset only once
                // GetHasErrors confirms none remain, so an IsError set by hand is cleared at that
                // point too.
                if (e.NewValue is true)
                {
                    control.IsError = true;
                    return;
                }

                if (!Avalonia.Controls.DataValidationErrors.GetHasErrors(control))
                {
                    control.IsError = false;
                }
            });
    }

    /// <summary>校验失败/错误状态。</summary>
    public bool IsError
    {
        get => GetValue(IsErrorProperty);
        set => SetValue(IsErrorProperty, value);
    }

    public FxTimePicker()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.datetime.time");
    }

    /// <summary>
    /// Reuses TimePicker's style key so the stock control theme applies.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(TimePicker);
}
