/*
 * A text block whose look comes from a component theme chosen by Variant, with optional overrides
 * for bold weight, foreground and font size given as resource keys. The constructor binds the
 * theme for the current Variant, and later Variant changes swap the component key and refresh the
 * binder. Bold weight comes from a metric token that is read again on theme changes. Turning bold
 * off clears the local weight so the theme's weight returns.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace GalvaRia.UI;

/// <summary>
/// 文本控件封装：按 Variant 绑定文本组件主题，可按资源键切换加粗字重、前景色与字号。
/// </summary>
public class FxTextBlock : TextBlock
{
    public static readonly StyledProperty<FxTextBlockVariant> VariantProperty =
        AvaloniaProperty.Register<FxTextBlock, FxTextBlockVariant>(nameof(Variant), FxTextBlockVariant.Body);

    public static readonly StyledProperty<bool> IsBoldProperty =
        AvaloniaProperty.Register<FxTextBlock, bool>(nameof(IsBold));

    /// <summary>加粗时使用的字重资源键，默认 <see cref="FontWeightKeys.SemiBold"/>。</summary>
    public static readonly StyledProperty<string> BoldFontWeightKeyProperty =
        AvaloniaProperty.Register<FxTextBlock, string>(nameof(BoldFontWeightKey), FontWeightKeys.SemiBold);

    public static readonly StyledProperty<string?> ForegroundKeyProperty =
        AvaloniaProperty.Register<FxTextBlock, string?>(nameof(ForegroundKey));

    public static readonly StyledProperty<string?> FontSizeKeyProperty =
        AvaloniaProperty.Register<FxTextBlock, string?>(nameof(FontSizeKey));

    /// <summary>
    /// Set once the theme-change callback for bold has been registered, so toggling IsBold
    /// repeatedly adds no further callbacks. It is never reset, which is why ApplyBoldFontWeight
    /// checks IsBold itself and returns early while bold is off.
    /// </summary>
    private bool _isBoldWeightBound;

    static FxTextBlock()
    {
        VariantProperty.Changed.AddClassHandler<FxTextBlock>((textBlock, _) =>
        {
            FxComponentThemeBinder.SetComponentKey(textBlock, ResolveComponentKey(textBlock.Variant));
            FxComponentThemeBinder.Refresh(textBlock);
        });
        IsBoldProperty.Changed.AddClassHandler<FxTextBlock>((textBlock, _) => textBlock.UpdateBoldFontWeight());
        BoldFontWeightKeyProperty.Changed.AddClassHandler<FxTextBlock>((textBlock, _) => textBlock.UpdateBoldFontWeight());
        ForegroundKeyProperty.Changed.AddClassHandler<FxTextBlock>((textBlock, e) =>
        {
            // Only a non-blank key is passed on. Setting ForegroundKey to null or whitespace does
            // not call SetForegroundKey, so nothing applied earlier is undone here.
            if (e.NewValue is string key && !string.IsNullOrWhiteSpace(key))
            {
                textBlock.SetForegroundKey(key);
            }
        });
        FontSizeKeyProperty.Changed.AddClassHandler<FxTextBlock>((textBlock, e) =>
        {
            // Same rule as ForegroundKey: a null or blank font size key is not passed on.
            if (e.NewValue is string key && !string.IsNullOrWhiteSpace(key))
            {
                textBlock.SetFontSizeKey(key);
            }
        });
    }

    public FxTextBlock()
    {
        FxComponentThemeBinder.Bind(this, ResolveComponentKey(Variant));
    }

    public FxTextBlockVariant Variant
    {
        get => GetValue(VariantProperty);
        set => SetValue(VariantProperty, value);
    }

    public bool IsBold
    {
        get => GetValue(IsBoldProperty);
        set => SetValue(IsBoldProperty, value);
    }

    public string BoldFontWeightKey
    {
        get => GetValue(BoldFontWeightKeyProperty);
        set => SetValue(BoldFontWeightKeyProperty, value);
    }

    public string? ForegroundKey
    {
        get => GetValue(ForegroundKeyProperty);
        set => SetValue(ForegroundKeyProperty, value);
    }

    public string? FontSizeKey
    {
        get => GetValue(FontSizeKeyProperty);
        set => SetValue(FontSizeKeyProperty, value);
    }

    /// <summary>
    /// Maps each variant to its text component token. Description uses the caption token, and Body
    /// or any unlisted value falls back to the body token.
    /// </summary>
    internal static string ResolveComponentKey(FxTextBlockVariant variant)
    {
        return variant switch
        {
            FxTextBlockVariant.DisplayTitle => FxComponentThemeTokens.TextDisplayTitle,
            FxTextBlockVariant.LargeTitle => FxComponentThemeTokens.TextLargeTitle,
            FxTextBlockVariant.Heading1 => FxComponentThemeTokens.TextHeading1,
            FxTextBlockVariant.Heading2 => FxComponentThemeTokens.TextHeading2,
            FxTextBlockVariant.Heading3 => FxComponentThemeTokens.TextHeading3,
            FxTextBlockVariant.Description => FxComponentThemeTokens.TextCaption,
            _ => FxComponentThemeTokens.TextBody,
        };
    }

    /// <summary>
    /// The weight key names a metric token such as "font-weight.600"; it is read again on every
    /// theme change. Turning bold off hands the weight back to the theme.
    /// </summary>
    private void UpdateBoldFontWeight()
    {
        if (IsBold && !string.IsNullOrWhiteSpace(BoldFontWeightKey))
        {
            if (!_isBoldWeightBound)
            {
                _isBoldWeightBound = true;
                this.BindThemeTokens(ApplyBoldFontWeight);
            }

            ApplyBoldFontWeight();
        }
        else
        {
            // Clearing the local weight lets a styled or themed weight apply again, and the binder
            // is then refreshed for the current component.
            ClearValue(FontWeightProperty);
            FxComponentThemeBinder.Refresh(this);
        }
    }

    private void ApplyBoldFontWeight()
    {
        if (!IsBold || string.IsNullOrWhiteSpace(BoldFontWeightKey))
        {
            return;
        }

        // The key is evaluated as a metric expression, and a positive result is rounded to an
        // integer weight, e.g. 599.6 becomes 600. A result of zero or less falls back to SemiBold.
        var weight = ThemeMetricExtension.EvaluateMetricExpression(BoldFontWeightKey);
        FontWeight = weight > 0 ? (FontWeight)(int)Math.Round(weight) : FontWeight.SemiBold;
    }
}
