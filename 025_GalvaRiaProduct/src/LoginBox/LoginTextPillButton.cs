/*
 * Builds a pill-shaped login-box button that shows an icon followed by a text label. All colours
 * come from theme resource keys rather than fixed brushes. Pointer enter swaps the border, text
 * and icon fill to their hover keys, and pointer exit restores the defaults. The automation name,
 * tooltip and hand cursor all derive from the same text.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

using GalvaRia.UI;

namespace GalvaRia.Product.LoginBox;
internal sealed class LoginTextPillButton : UserControl
{
    /// <summary>
    /// A height of 32 with the corner radius of 16 set below gives fully round ends, because the
    /// radius is half the height.
    /// </summary>
    private const double PillHeight = 32;
    private const string DefaultBorderKey = "LoginBox.FormBorder";
    private const string HoverBorderKey = "LoginBox.FormLink";
    private const string DefaultTextKey = "LoginBox.FormPrimaryText";
    private const string HoverTextKey = "LoginBox.FormLink";
    /// <summary>
    /// This is a comma-separated fallback list, so the first installed face renders the label,
    /// which matters for CJK text.
    /// </summary>
    private static readonly FontFamily LoginFontFamily = new(
        "PingFang SC, Microsoft YaHei UI, Noto Sans CJK SC, Sans");

    internal LoginTextPillButton(string iconKey, string text, string iconFillKey, string iconHoverFillKey)
    {
        ThemeMetricAutoBinder.EnableFor(this);
        // The automation name is the bare text, and the help text is the same text with the "使用"
        // prefix.
        this.SetControl(text, "使用" + text, AutomationControlType.Button);
        // iconFillKey is passed in both colour slots, so the icon has no hover colour of its own.
        // The hover colour comes only from the pointer handlers below setting FillColorKey.
        var icon = new GalvaRiaIcon(iconKey, iconFillKey, iconFillKey)
        {
            SizePattern = IconSizePattern.Mini,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var label = new FxTextBlock
        {
            Text = text,
            FontFamily = LoginFontFamily,
            FontWeight = FontWeight.Normal,
            FlowDirection = FlowDirection.LeftToRight,
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.SetFontSizeKey(FontKeys.Smaller);
        label.SetForegroundKey(DefaultTextKey);
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { icon, label },
        };
        var border = new FxBorder
        {
            Height = PillHeight,
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = content,
        };
        border.SetBackgroundKey("LoginBox.FormPanelBackground");
        border.SetBorderBrushKey(DefaultBorderKey);

        ToolTip.SetTip(this, text);
        Cursor = new Cursor(StandardCursorType.Hand);
        Content = border;
        // These closures capture the local border, label and icon. No hover state is stored, so
        // exit always resets to the default keys whatever happened before.
        PointerEntered += (_, _) =>
        {
            border.SetBorderBrushKey(HoverBorderKey);
            label.SetForegroundKey(HoverTextKey);
            icon.FillColorKey = iconHoverFillKey;
        };
        PointerExited += (_, _) =>
        {
            border.SetBorderBrushKey(DefaultBorderKey);
            label.SetForegroundKey(DefaultTextKey);
            icon.FillColorKey = iconFillKey;
        };
    }
}
