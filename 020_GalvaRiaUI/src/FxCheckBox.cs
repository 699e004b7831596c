/*
 * Wraps the stock checkbox with size and error pseudo-classes, accessible help text and a kept
 * font size. IsError follows data-validation errors and can also be set directly. When FontSize is
 * set to a value that differs from the theme metric, that value is remembered. After each
 * checked-state change, a background dispatcher pass puts it back if something else has replaced
 * it. A guard flag keeps that restore from being tracked as a new explicit size.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;

namespace GalvaRia.UI;

/// <summary>
/// 复选框控件封装，提供尺寸和显式错误状态。
/// </summary>
public class FxCheckBox : CheckBox, CalreVioFormControl
{
    private const string PseudoSizeSmall = ":size-sm";
    private const string PseudoSizeMedium = ":size-md";
    private const string PseudoSizeLarge = ":size-lg";
    private const string PseudoError = ":error";
    /// <summary>
    /// Sizes within 0.01 count as equal, so 14.005 against a theme value of 14 is not treated as
    /// explicit.
    /// </summary>
    private const double FontSizeEpsilon = 0.01;

    public static readonly StyledProperty<GalvaRiaControlSize> SizeProperty =
        AvaloniaProperty.Register<FxCheckBox, GalvaRiaControlSize>(nameof(Size), GalvaRiaControlSize.Medium);

    public static readonly StyledProperty<bool> IsErrorProperty =
        AvaloniaProperty.Register<FxCheckBox, bool>(nameof(IsError));

    /// <summary>
    /// Null until a size off the theme metric is seen; after that it is only overwritten, never
    /// cleared.
    /// </summary>
    private double? _explicitFontSize;
    /// <summary>
    /// True only while the restore writes FontSize, so the change handler skips tracking that
    /// write.
    /// </summary>
    private bool _isRestoringExplicitFontSize;

    static FxCheckBox()
    {
        SizeProperty.Changed.AddClassHandler<FxCheckBox>(
            (checkBox, _) => checkBox.UpdatePseudoClasses());

        IsErrorProperty.Changed.AddClassHandler<FxCheckBox>(
            (checkBox, _) =>
            {
                checkBox.PseudoClasses.Set(PseudoError, checkBox.IsError);
            });

        FontSizeProperty.Changed.AddClassHandler<FxCheckBox>(
            (checkBox, _) => checkBox.TrackExplicitFontSize());

        IsCheckedProperty.Changed.AddClassHandler<FxCheckBox>(
            (checkBox, _) => checkBox.OnCheckedStateChanged());

        DataValidationErrors.HasErrorsProperty.Changed.AddClassHandler<FxCheckBox>(
            (checkBox, e) =>
            {
                // Any new error turns IsError on; it is turned off only once the control reports
                // no errors, so a manual IsError stays until validation clears.
                if (e.NewValue is true)
                {
                    checkBox.IsError = true;
                }
                else if (!DataValidationErrors.GetHasErrors(checkBox))
                {
                    checkBox.IsError = false;
                }
            });
    }

    public GalvaRiaControlSize Size
    {
        get => GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public bool IsError
    {
        get => GetValue(IsErrorProperty);
        set => SetValue(IsErrorProperty, value);
    }

    public FxCheckBox()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.selection.checkBox");
        UpdatePseudoClasses();
        // The accessible name is fixed here and the help text then starts from the current checked
        // state.
        AutomationProperties.SetName(this, "复选框");
        UpdateAutomationState();
    }

    /// <summary>
    /// 视觉树挂载时绑定纯视觉属性过渡。
    /// </summary>
    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        ThemeTransitions.BindBrushTransitions(this, null, null);
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
    }

    private void OnCheckedStateChanged()
    {
        UpdateAutomationState();
        RestoreExplicitFontSizeOnStateChanged();
    }

    private void UpdateAutomationState()
    {
        // An indeterminate (null) state is described as unchecked.
        AutomationProperties.SetHelpText(
            this,
            IsChecked == true ? "当前为选中状态" : "当前为未选中状态");
    }

    private void UpdatePseudoClasses()
    {
        PseudoClasses.Set(PseudoSizeSmall, Size == GalvaRiaControlSize.Small);
        PseudoClasses.Set(PseudoSizeMedium, Size == GalvaRiaControlSize.Medium);
        PseudoClasses.Set(PseudoSizeLarge, Size == GalvaRiaControlSize.Large);
    }

    private void TrackExplicitFontSize()
    {
        if (_isRestoringExplicitFontSize)
        {
            return;
        }

        // The theme metric is evaluated on every change, so the comparison follows the current
        // theme value.
        var themeFontSize = FxComponentThemeTokens.MetricKey(
            "avalonia.selection.checkBox",
            nameof(FontSize))
            .EvaluateMetricExpression();
        // For example, theme 14 and FontSize 16 records 16; setting 14 again records nothing and
        // 16 is kept.
        if (Math.Abs(FontSize - themeFontSize) > FontSizeEpsilon)
        {
            _explicitFontSize = FontSize;
        }
    }

    private void RestoreExplicitFontSizeOnStateChanged()
    {
        if (_explicitFontSize is null)
        {
            return;
        }

        // Background priority runs this after pending higher-priority work such as style and
        // layout updates triggered by the state change, so the restore lands last.
        Dispatcher.UIThread.Post(() =>
        {
            // The value may already match by the time this runs, in which case nothing is written.
            if (_explicitFontSize is null || Math.Abs(FontSize - _explicitFontSize.Value) <= FontSizeEpsilon)
            {
                return;
            }

            _isRestoringExplicitFontSize = true;
            try
            {
                // SetCurrentValue changes the value without replacing its source, so existing
                // bindings and styles stay attached.
                SetCurrentValue(FontSizeProperty, _explicitFontSize.Value);
            }
            finally
            {
                // The finally block resets the flag even if the write throws, so later tracking
                // keeps working.
                _isRestoringExplicitFontSize = false;
            }
        }, DispatcherPriority.Background);
    }

}
