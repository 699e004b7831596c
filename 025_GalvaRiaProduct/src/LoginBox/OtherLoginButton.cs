/*
 * Builds a 32×32 circular, icon-only button for the login box, with its tooltip and accessibility
 * text taken from toolTip. Unlike the pill button, it does not swap colours itself: the fill and
 * hover fill keys are both handed to the icon's constructor.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

using GalvaRia.UI;

namespace GalvaRia.Product.LoginBox;
internal sealed class OtherLoginButton:UserControl
{
    private readonly GalvaRiaIcon icon;
    /// <summary>
    /// These defaults apply when the caller omits fillKey or hoverFillKey.
    /// </summary>
    private const string DefaultFillKey = "LoginBox.FormMutedText";
    private const string DefaultHoverFillKey = "LoginBox.FormLink";
    internal OtherLoginButton(
        string iconKey,
        string toolTip,
        string fillKey = DefaultFillKey,
        string hoverFillKey = DefaultHoverFillKey)
    {
        ThemeMetricAutoBinder.EnableFor(this);
        this.SetControl(toolTip, "使用" + toolTip, AutomationControlType.Button);
        icon = new GalvaRiaIcon(iconKey, fillKey, hoverFillKey)
        {
            SizePattern = IconSizePattern.Mini,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(this, toolTip);
        Cursor = new Cursor(StandardCursorType.Hand);
        Content = new FxBorder
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1),
            Child = icon,
        };
        // The pattern match gets back the FxBorder just assigned to Content so theme keys can be
        // set on it. If FxBorder were not a Border, the background and border brushes would be
        // skipped.
        if (Content is Border border)
        {
            border.SetBackgroundKey("LoginBox.FormPanelBackground");
            border.SetBorderBrushKey("LoginBox.FormBorder");
        }
    }
}
