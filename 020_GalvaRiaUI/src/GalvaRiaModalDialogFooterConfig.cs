/*
 * Describes a modal dialog footer as immutable data. Each action config holds one button's label,
 * look and behavior, plus optional callbacks that take the dialog content. The footer config holds
 * the ordered action list together with the bar style, sizing, padding and an optional leading
 * control or text. Both classes only store values: the constructors fill in defaults and the
 * static factories build the common button layouts. The factories pass useInsetPadding false by
 * default, while the footer constructor's own default is true, so the two entry points differ
 * unless the caller sets it.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace GalvaRia.UI;

/// <summary>
/// Immutable settings for one footer button; every property is set once in the constructor and
/// never changes afterward.
/// </summary>
public sealed class GalvaRiaModalDialogActionConfig
{
    /// <summary>
    /// Only text, variant and behavior are required. The callbacks and sizes default to null,
    /// autoClose defaults to true, and alignLeading, stretch and isDefault default to false.
    /// </summary>
    public GalvaRiaModalDialogActionConfig(
        string text,
        GalvaRiaButtonVariant variant,
        GalvaRiaModalDialogActionBehavior behavior,
        Func<CalreVioModalDialogContent, Task<bool>>? executeAsync = null,
        Func<CalreVioModalDialogContent, bool>? canExecute = null,
        Func<CalreVioModalDialogContent, string>? textProvider = null,
        bool alignLeading = false,
        bool stretch = false,
        bool autoClose = true,
        double? minWidth = null,
        double? fixedWidth = null,
        bool isDefault = false)
    {
        Text = text;
        Variant = variant;
        Behavior = behavior;
        ExecuteAsync = executeAsync;
        CanExecute = canExecute;
        TextProvider = textProvider;
        AlignLeading = alignLeading;
        Stretch = stretch;
        AutoClose = autoClose;
        MinWidth = minWidth;
        FixedWidth = fixedWidth;
        IsDefault = isDefault;
    }

    public string Text { get; }

    public GalvaRiaButtonVariant Variant { get; }

    public GalvaRiaModalDialogActionBehavior Behavior { get; }

    public Func<CalreVioModalDialogContent, Task<bool>>? ExecuteAsync { get; }

    public Func<CalreVioModalDialogContent, bool>? CanExecute { get; }

    public Func<CalreVioModalDialogContent, string>? TextProvider { get; }

    public bool AlignLeading { get; }

    public bool Stretch { get; }

    /// <summary>
    /// True by default; CreateSecondaryPrimary is the only factory here that sets it to false, and
    /// only for its Custom action.
    /// </summary>
    public bool AutoClose { get; }

    /// <summary>
    /// MinWidth and FixedWidth are both nullable and independent, and nothing here stops a caller
    /// from setting both.
    /// </summary>
    public double? MinWidth { get; }

    public double? FixedWidth { get; }

    /// <summary>The button Enter presses.</summary>
    public bool IsDefault { get; }
}

/// <summary>
/// Immutable footer layout: the ordered actions plus the bar style, height, button sizing and
/// optional leading control or text.
/// </summary>
public sealed class GalvaRiaModalDialogFooterConfig
{
    public GalvaRiaModalDialogFooterConfig(
        IReadOnlyList<GalvaRiaModalDialogActionConfig> actions,
        GalvaRiaModalDialogFooterStyle style = GalvaRiaModalDialogFooterStyle.Inline,
        bool useInsetPadding = true,
        double? height = null,
        GalvaRiaControlSize buttonSize = GalvaRiaControlSize.Medium,
        double? buttonHeight = null,
        FontWeight? buttonFontWeight = null,
        Control? leadingContent = null,
        string? footerText = null,
        string? footerTextBrushKey = null,
        string? footerTextFontSizeKey = null,
        bool showFooter = true,
        GalvaRiaControlSize? contentSpacingSize = null,
        double? minimumLeadingContentWidth = null)
    {
        // Actions is the only argument that is checked. A null list throws ArgumentNullException,
        // while an empty list is accepted, as CreateNone relies on.
        Actions = actions ?? throw new ArgumentNullException(nameof(actions));
        ContentSpacingSize = contentSpacingSize;
        MinimumLeadingContentWidth = minimumLeadingContentWidth;
        Style = style;
        UseInsetPadding = useInsetPadding;
        Height = height;
        ButtonSize = buttonSize;
        ButtonHeight = buttonHeight;
        // Null weight, brush key and font-size key inputs are replaced here, so ButtonFontWeight,
        // FooterTextBrushKey and FooterTextFontSizeKey are never null after construction, even
        // though the last two are declared nullable.
        ButtonFontWeight = buttonFontWeight ?? FontWeight.Normal;
        LeadingContent = leadingContent;
        FooterText = footerText;
        FooterTextBrushKey = footerTextBrushKey ?? "Brush.TextSecondary";
        FooterTextFontSizeKey = footerTextFontSizeKey ?? FontKeys.Normal;
        ShowFooter = showFooter;
    }

    public IReadOnlyList<GalvaRiaModalDialogActionConfig> Actions { get; }

    public GalvaRiaModalDialogFooterStyle Style { get; }

    public bool UseInsetPadding { get; }

    public double? Height { get; }

    public GalvaRiaControlSize ButtonSize { get; }

    public double? ButtonHeight { get; }

    public FontWeight ButtonFontWeight { get; }

    /// <summary>
    /// CreateNone is the only factory here that sets this to false, and it pairs it with an empty
    /// action list.
    /// </summary>
    public bool ShowFooter { get; }

    /// <summary>Spacing between the leading content and the trailing buttons; null keeps none.</summary>
    public GalvaRiaControlSize? ContentSpacingSize { get; }

    public double? MinimumLeadingContentWidth { get; }

    public Control? LeadingContent { get; }

    public string? FooterText { get; }

    public string? FooterTextBrushKey { get; }

    public string? FooterTextFontSizeKey { get; }

    /// <summary>
    /// Builds a footer with a single Primary button whose behavior is Confirm. The optional
    /// textProvider, minimum width and footer text settings pass straight through, and inset
    /// padding defaults to false.
    /// </summary>
    public static GalvaRiaModalDialogFooterConfig CreatePrimaryOnly(
        string text,
        Func<CalreVioModalDialogContent, string>? textProvider = null,
        bool useInsetPadding = false,
        GalvaRiaControlSize buttonSize = GalvaRiaControlSize.Medium,
        double? buttonHeight = null,
        double? buttonMinWidth = null,
        string? footerText = null,
        string? footerTextBrushKey = null,
        string? footerTextFontSizeKey = null)
    {
        // The collection expression builds a one-element list as the actions argument; style stays
        // at the constructor default of Inline.
        return new GalvaRiaModalDialogFooterConfig(
            [
                new GalvaRiaModalDialogActionConfig(
                    text: text,
                    variant: GalvaRiaButtonVariant.Primary,
                    behavior: GalvaRiaModalDialogActionBehavior.Confirm,
                    textProvider: textProvider,
                    minWidth: buttonMinWidth)
            ],
            useInsetPadding: useInsetPadding,
            buttonSize: buttonSize,
            buttonHeight: buttonHeight,
            footerText: footerText,
            footerTextBrushKey: footerTextBrushKey,
            footerTextFontSizeKey: footerTextFontSizeKey);
    }

    /// <summary>
    /// Same single Primary Confirm button as CreatePrimaryOnly, but with stretch set and without
    /// the min-width or footer text options.
    /// </summary>
    public static GalvaRiaModalDialogFooterConfig CreatePrimaryStretch(
        string text,
        Func<CalreVioModalDialogContent, string>? textProvider = null,
        bool useInsetPadding = false,
        GalvaRiaControlSize buttonSize = GalvaRiaControlSize.Medium,
        double? buttonHeight = null)
    {
        return new GalvaRiaModalDialogFooterConfig(
            [
                new GalvaRiaModalDialogActionConfig(
                    text: text,
                    variant: GalvaRiaButtonVariant.Primary,
                    behavior: GalvaRiaModalDialogActionBehavior.Confirm,
                    textProvider: textProvider,
                    stretch: true)
            ],
            useInsetPadding: useInsetPadding,
            buttonSize: buttonSize,
            buttonHeight: buttonHeight);
    }

    /// <summary>
    /// Two buttons in list order: a Secondary Cancel first and a Primary Confirm second, both given
    /// the same optional minimum width. The default labels are fixed strings the caller can
    /// replace.
    /// </summary>
    public static GalvaRiaModalDialogFooterConfig CreateCancelConfirm(
        string cancelText = "取消",
        string confirmText = "确定",
        double? buttonMinWidth = null,
        GalvaRiaControlSize buttonSize = GalvaRiaControlSize.Medium,
        bool useInsetPadding = false)
    {
        return new GalvaRiaModalDialogFooterConfig(
            [
                new GalvaRiaModalDialogActionConfig(
                    text: cancelText,
                    variant: GalvaRiaButtonVariant.Secondary,
                    behavior: GalvaRiaModalDialogActionBehavior.Cancel,
                    minWidth: buttonMinWidth),
                new GalvaRiaModalDialogActionConfig(
                    text: confirmText,
                    variant: GalvaRiaButtonVariant.Primary,
                    behavior: GalvaRiaModalDialogActionBehavior.Confirm,
                    minWidth: buttonMinWidth)
            ],
            useInsetPadding: useInsetPadding,
            buttonSize: buttonSize);
    }

    /// <summary>
    /// FilledBar footer with a TextSecondary RestoreDefaults button marked alignLeading and a
    /// Primary Confirm button. The defaults give a 40-high bar with 32-high buttons; passing null
    /// explicitly for height or buttonHeight clears those values instead of keeping the defaults.
    /// </summary>
    public static GalvaRiaModalDialogFooterConfig CreateRestoreConfirm(
        string restoreText = "恢复默认",
        string confirmText = "保存",
        double? height = 40,
        double? buttonHeight = 32,
        FontWeight? buttonFontWeight = null)
    {
        return new GalvaRiaModalDialogFooterConfig(
            [
                new GalvaRiaModalDialogActionConfig(
                    text: restoreText,
                    variant: GalvaRiaButtonVariant.TextSecondary,
                    behavior: GalvaRiaModalDialogActionBehavior.RestoreDefaults,
                    alignLeading: true),
                new GalvaRiaModalDialogActionConfig(
                    text: confirmText,
                    variant: GalvaRiaButtonVariant.Primary,
                    behavior: GalvaRiaModalDialogActionBehavior.Confirm)
            ],
            style: GalvaRiaModalDialogFooterStyle.FilledBar,
            useInsetPadding: false,
            height: height,
            buttonHeight: buttonHeight,
            buttonFontWeight: buttonFontWeight);
    }

    /// <summary>
    /// Pairs a Secondary button that has behavior Custom, onSecondaryAsync as its ExecuteAsync and
    /// autoClose false with a Primary Confirm button. Both buttons share buttonMinWidth.
    /// </summary>
    public static GalvaRiaModalDialogFooterConfig CreateSecondaryPrimary(
        string secondaryText,
        Func<CalreVioModalDialogContent, Task<bool>> onSecondaryAsync,
        string primaryText,
        Func<CalreVioModalDialogContent, string>? secondaryTextProvider = null,
        double? buttonMinWidth = null,
        double? buttonHeight = null,
        bool useInsetPadding = false)
    {
        return new GalvaRiaModalDialogFooterConfig(
            [
                new GalvaRiaModalDialogActionConfig(
                    text: secondaryText,
                    variant: GalvaRiaButtonVariant.Secondary,
                    behavior: GalvaRiaModalDialogActionBehavior.Custom,
                    executeAsync: onSecondaryAsync,
                    textProvider: secondaryTextProvider,
                    autoClose: false,
                    minWidth: buttonMinWidth),
                new GalvaRiaModalDialogActionConfig(
                    text: primaryText,
                    variant: GalvaRiaButtonVariant.Primary,
                    behavior: GalvaRiaModalDialogActionBehavior.Confirm,
                    minWidth: buttonMinWidth)
            ],
            useInsetPadding: useInsetPadding,
            buttonHeight: buttonHeight);
    }

    /// <summary>
    /// Empty actions, no inset padding and ShowFooter false, for dialogs that have no footer at
    /// all.
    /// </summary>
    public static GalvaRiaModalDialogFooterConfig CreateNone()
    {
        return new GalvaRiaModalDialogFooterConfig([], useInsetPadding: false, showFooter: false);
    }
}
