/*
 * Radio button with size and error pseudo-classes for styling, and an accessibility help text that
 * follows the checked state. The static constructor attaches class handlers once for all
 * instances: size changes rewrite the size pseudo-classes, IsError toggles :error, checked changes
 * refresh the help text, and data-validation errors drive IsError.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace GalvaRia.UI;

/// <summary>
/// GalvaRia.UI 单选按钮。
/// </summary>
public class FxRadioButton : RadioButton, CalreVioFormControl
{
    private const string PseudoSizeSmall = ":size-sm";
    private const string PseudoSizeMedium = ":size-md";
    private const string PseudoSizeLarge = ":size-lg";
    private const string PseudoError = ":error";

    public static readonly StyledProperty<GalvaRiaControlSize> SizeProperty =
        AvaloniaProperty.Register<FxRadioButton, GalvaRiaControlSize>(nameof(Size), GalvaRiaControlSize.Medium);

    public static readonly StyledProperty<bool> IsErrorProperty =
        AvaloniaProperty.Register<FxRadioButton, bool>(nameof(IsError), false);

    static FxRadioButton()
    {
        SizeProperty.Changed.AddClassHandler<FxRadioButton>((rb, _) => rb.UpdatePseudoClasses());
        IsErrorProperty.Changed.AddClassHandler<FxRadioButton>((rb, _) =>
        {
            rb.PseudoClasses.Set(PseudoError, rb.IsError);
        });
        IsCheckedProperty.Changed.AddClassHandler<FxRadioButton>((rb, _) => rb.UpdateAutomationState());
        // Turning HasErrors on sets IsError at once. Turning it off clears IsError only after
        // re-reading that the control has no errors. IsError can also be set directly and stays as
        // set until HasErrors next changes.
        DataValidationErrors.HasErrorsProperty.Changed.AddClassHandler<FxRadioButton>((rb, e) =>
        {
            if (e.NewValue is true)
            {
                rb.IsError = true;
                return;
            }

            if (!DataValidationErrors.GetHasErrors(rb))
            {
                rb.IsError = false;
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

    public FxRadioButton()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.selection.radioButton");
        UpdatePseudoClasses();
        AutomationProperties.SetName(this, "单选按钮");
        UpdateAutomationState();
    }

    private void UpdateAutomationState()
    {
        // A null IsChecked counts as unselected, because only true picks the selected text.
        AutomationProperties.SetHelpText(this, IsChecked == true ? "当前为选中状态" : "当前为未选中状态");
    }

    private void UpdatePseudoClasses()
    {
        // Exactly one size pseudo-class is set for Small, Medium or Large, and any other Size
        // value leaves none set.
        PseudoClasses.Set(PseudoSizeSmall, Size == GalvaRiaControlSize.Small);
        PseudoClasses.Set(PseudoSizeMedium, Size == GalvaRiaControlSize.Medium);
        PseudoClasses.Set(PseudoSizeLarge, Size == GalvaRiaControlSize.Large);
    }
}
