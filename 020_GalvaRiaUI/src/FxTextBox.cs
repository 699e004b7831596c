/*
 * A text box whose theme component is picked from Variant and, for the default variant, also from
 * Size. Error and size state are exposed as pseudo-classes for styles. A Size change refreshes
 * both the pseudo-classes and the component key, while a Variant change refreshes only the key.
 * IsError can be set directly and is also driven by data-validation errors.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 输入框控件封装：按 Variant 与 Size 绑定输入组件主题，并提供显式错误状态。
/// </summary>
public class FxTextBox : TextBox, CalreVioFormControl
{
    private const string PseudoError = ":error";
    private const string PseudoSizeSmall = ":size-sm";
    private const string PseudoSizeMedium = ":size-md";
    private const string PseudoSizeLarge = ":size-lg";

    public static readonly StyledProperty<FxTextBoxVariant> VariantProperty =
        AvaloniaProperty.Register<FxTextBox, FxTextBoxVariant>(nameof(Variant), FxTextBoxVariant.Default);

    public static readonly StyledProperty<GalvaRiaControlSize> SizeProperty =
        AvaloniaProperty.Register<FxTextBox, GalvaRiaControlSize>(nameof(Size), GalvaRiaControlSize.Medium);

    public static readonly StyledProperty<bool> IsErrorProperty =
        AvaloniaProperty.Register<FxTextBox, bool>(nameof(IsError));

    static FxTextBox()
    {
        VariantProperty.Changed.AddClassHandler<FxTextBox>((textBox, _) => textBox.UpdateComponentKey());
        SizeProperty.Changed.AddClassHandler<FxTextBox>((textBox, _) =>
        {
            textBox.UpdatePseudoClasses();
            textBox.UpdateComponentKey();
        });
        IsErrorProperty.Changed.AddClassHandler<FxTextBox>((textBox, _) => textBox.UpdatePseudoClasses());

        // Validation errors set IsError; it is cleared only once the control reports no errors.
        DataValidationErrors.HasErrorsProperty.Changed.AddClassHandler<FxTextBox>((textBox, e) =>
        {
            // Any validation error turns IsError on. When HasErrors turns false and the control
            // reports no errors, IsError is cleared, including an IsError that was set by hand.
            if (e.NewValue is true)
            {
                textBox.IsError = true;
            }
            else if (!DataValidationErrors.GetHasErrors(textBox))
            {
                textBox.IsError = false;
            }
        });
    }

    public FxTextBox()
    {
        FxComponentThemeBinder.Bind(this, ResolveComponentKey());
        // Sets the pseudo-classes for the default values, which raise no Changed event.
        UpdatePseudoClasses();
    }

    /// <summary>
    /// Uses the stock TextBox control theme for style lookups instead of one keyed on this
    /// subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(TextBox);

    public FxTextBoxVariant Variant
    {
        get => GetValue(VariantProperty);
        set => SetValue(VariantProperty, value);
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

    private string ResolveComponentKey()
    {
        // SingleLine and Search ignore Size, and only the other variants pick a small, large or
        // regular token, with ExtraLarge sharing Large's. E.g. Default at Small gives
        // InputTextBoxSmall, while Search at Small gives InputSearchTextBox.
        return Variant switch
        {
            FxTextBoxVariant.SingleLine => FxComponentThemeTokens.InputSingleLineTextBox,
            FxTextBoxVariant.Search => FxComponentThemeTokens.InputSearchTextBox,
            _ => Size switch
            {
                GalvaRiaControlSize.Small => FxComponentThemeTokens.InputTextBoxSmall,
                GalvaRiaControlSize.Large or GalvaRiaControlSize.ExtraLarge => FxComponentThemeTokens.InputTextBoxLarge,
                _ => FxComponentThemeTokens.InputTextBox,
            },
        };
    }

    private void UpdateComponentKey()
    {
        FxComponentThemeBinder.SetComponentKey(this, ResolveComponentKey());
        FxComponentThemeBinder.Refresh(this);
    }

    private void UpdatePseudoClasses()
    {
        PseudoClasses.Set(PseudoError, IsError);
        PseudoClasses.Set(PseudoSizeSmall, Size == GalvaRiaControlSize.Small);
        PseudoClasses.Set(PseudoSizeMedium, Size == GalvaRiaControlSize.Medium);
        PseudoClasses.Set(PseudoSizeLarge, Size is GalvaRiaControlSize.Large or GalvaRiaControlSize.ExtraLarge);
    }
}
