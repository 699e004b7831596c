/*
 * Builds a horizontal row of three mode-dependent action buttons, a thin divider and a settings
 * button, and turns their clicks into plain Action events. Mode decides what the first three
 * buttons mean: UpdateButtons swaps their icons, tooltips and automation labels, while the click
 * handlers read _mode at click time to choose which event to raise. The settings button is wired
 * once in the constructor and behaves the same in both modes. IsResetEnabled affects only the
 * first button, dimming it and changing its cursor.
 */
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia;
using GalvaRia.UI;
using System;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 图表左下角工具栏。
/// K线模式包含恢复比例、放大K线、缩小K线、设置四个按钮；
/// 分时模式下前三个按钮改为恢复单日分时、增加多日分时、减少多日分时。
/// </summary>
public sealed class ChartBottomLeftToolbar : FxStackPanel
{
    private const double ActionButtonSize = 20;
    private const double ActionButtonIconSize = 14;
    private const double ActionButtonCornerRadius = 4;
    private const string ResetTip = "恢复";
    private const string ZoomInTip = "放大K线(↑)";
    private const string ZoomOutTip = "缩小K线（↓）";
    private const string SettingsTip = "设置";

    /// <summary>
    /// Starts as Candle, so the constructor's UpdateButtons call applies the candle labels.
    /// </summary>
    private ToolbarMode _mode = ToolbarMode.Candle;
    /// <summary>
    /// The three action buttons keep the same instances across mode switches; only their content,
    /// tooltips and labels are replaced.
    /// </summary>
    private readonly FxButton _btn1;
    private readonly FxButton _btn2;
    private readonly FxButton _btn3;
    private readonly FxButton _settingsBtn;
    private readonly FxBorder _separator;

    /// <summary>恢复比例点击事件（K线模式）</summary>
    public event Action? ResetZoomClicked;

    /// <summary>放大K线点击事件（K线模式）</summary>
    public event Action? ZoomInClicked;

    /// <summary>缩小K线点击事件（K线模式）</summary>
    public event Action? ZoomOutClicked;

    /// <summary>设置点击事件（两种模式）</summary>
    public event Action? SettingsClicked;

    /// <summary>增加多日分时点击事件（分时模式）</summary>
    public event Action? AddMultipleTrendClicked;

    /// <summary>减少多日分时点击事件（分时模式）</summary>
    public event Action? RemoveMultipleTrendClicked;

    /// <summary>恢复单日分时点击事件（分时模式）</summary>
    public event Action? ResetMultipleTrendClicked;

    /// <summary>工具栏模式（K线 / 分时）</summary>
    public ToolbarMode Mode
    {
        get => _mode;
        set
        {
            // Skipping an unchanged value avoids rebuilding the icons and labels for nothing.
            if (_mode != value)
            {
                _mode = value;
                UpdateButtons();
            }
        }
    }

    /// <summary>恢复按钮是否可用</summary>
    public bool IsResetEnabled
    {
        get => _btn1.IsEnabled;
        // Only the first button is affected; the second and third buttons stay enabled whatever
        // this is set to.
        set => SetButtonEnabled(_btn1, value);
    }

    /// <summary>工具栏模式枚举</summary>
    public enum ToolbarMode
    {
        /// <summary>K线模式：恢复比例、放大K线、缩小K线</summary>
        Candle,
        /// <summary>分时模式：恢复单日分时、增加多日分时、减少多日分时</summary>
        Trend
    }

    /// <summary>
    /// 初始化 <see cref="ChartBottomLeftToolbar"/> 的新实例。
    /// </summary>
    public ChartBottomLeftToolbar()
    {
        Orientation = Orientation.Horizontal;
        Spacing = 8;
        GalvaRiaAutomation.SetControl(this, "图表左下角工具栏", "提供恢复、缩放或多日分时操作",
            AutomationControlType.ToolBar);

        _btn1 = CreateActionButton();
        Children.Add(_btn1);

        _btn2 = CreateActionButton();
        Children.Add(_btn2);

        _btn3 = CreateActionButton();
        Children.Add(_btn3);

        // A 1×8 divider, vertically centred between the third button and the settings button.
        _separator = new FxBorder
        {
            Width = 1,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        _separator.BindBackgroundBrush("Brush.Divider12");
        Children.Add(_separator);

        _settingsBtn = CreateActionButton();
        _settingsBtn.Content = CreateActionIcon(GalvaRia.UI.FigmaIconKeys.CommonSetting24);
        _settingsBtn.Click += (_, _) => SettingsClicked?.Invoke();
        ToolTip.SetTip(_settingsBtn, SettingsTip);
        GalvaRiaAutomation.SetControl(_settingsBtn, "图表设置", "打开图表设置", AutomationControlType.Button);
        Children.Add(_settingsBtn);

        // CreateActionButton leaves the first three buttons without content or click handlers, so
        // this call is what fills them.
        UpdateButtons();
    }

    /// <summary>
    /// Runs from the constructor and again on each actual Mode change.
    /// </summary>
    private void UpdateButtons()
    {
        var isTrend = _mode == ToolbarMode.Trend;
        _btn1.Content = CreateActionIcon(GalvaRia.UI.FigmaIconKeys.CommonSend24);
        // Detaching before attaching keeps exactly one subscription per button however often this
        // runs. Without it, each mode switch would add another handler, and one click would raise
        // the event several times.
        _btn1.Click -= OnBtn1Click;
        _btn1.Click += OnBtn1Click;
        ToolTip.SetTip(_btn1, isTrend ? ResetTip : ResetTip);
        GalvaRiaAutomation.SetControl(_btn1, isTrend ? "恢复单日分时" : "恢复K线缩放",
            isTrend ? "将多日分时恢复为单日分时" : "恢复 K 线缩放状态", AutomationControlType.Button);

        _btn2.Content = CreateActionIcon(GalvaRia.UI.FigmaIconKeys.CommonAddCircle24);
        _btn2.Click -= OnBtn2Click;
        _btn2.Click += OnBtn2Click;
        ToolTip.SetTip(_btn2, isTrend ? "增加多日分时" : ZoomInTip);
        GalvaRiaAutomation.SetControl(_btn2, isTrend ? "增加多日分时" : "放大K线",
            isTrend ? "增加分时图展示天数" : "放大 K 线图", AutomationControlType.Button);

        _btn3.Content = CreateActionIcon(GalvaRia.UI.FigmaIconKeys.CommonMinusCircle24);
        _btn3.Click -= OnBtn3Click;
        _btn3.Click += OnBtn3Click;
        ToolTip.SetTip(_btn3, isTrend ? "减少多日分时" : ZoomOutTip);
        GalvaRiaAutomation.SetControl(_btn3, isTrend ? "减少多日分时" : "缩小K线",
            isTrend ? "减少分时图展示天数" : "缩小 K 线图", AutomationControlType.Button);
    }

    /// <summary>
    /// The mode is read when the click happens. After a switch to Trend, the same handler raises
    /// ResetMultipleTrendClicked instead of ResetZoomClicked.
    /// </summary>
    private void OnBtn1Click(object? sender, RoutedEventArgs e)
    {
        if (_mode == ToolbarMode.Trend)
            ResetMultipleTrendClicked?.Invoke();
        else
            ResetZoomClicked?.Invoke();
    }

    private void OnBtn2Click(object? sender, RoutedEventArgs e)
    {
        if (_mode == ToolbarMode.Trend)
            AddMultipleTrendClicked?.Invoke();
        else
            ZoomInClicked?.Invoke();
    }

    private void OnBtn3Click(object? sender, RoutedEventArgs e)
    {
        if (_mode == ToolbarMode.Trend)
            RemoveMultipleTrendClicked?.Invoke();
        else
            ZoomOutClicked?.Invoke();
    }

    /// <summary>
    /// Makes a 20×20 secondary button with no border and 3 units of padding, which leaves a 14×14
    /// area for the icon. The caller sets the content, tooltip and click handler.
    /// </summary>
    private static FxButton CreateActionButton()
    {
        var button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Secondary,
            Width = ActionButtonSize,
            Height = ActionButtonSize,
            CornerRadius = new CornerRadius(ActionButtonCornerRadius),
            Padding = new Thickness(3),
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        return button;
    }

    private static GalvaRiaIcon CreateActionIcon(string iconKey)
    {
        return new GalvaRiaIcon(iconKey)
        {
            SizePattern = IconSizePattern.DialogPrompt,
            FillColorKey = "Brush.IconActive",
            HoverFillResourceKey = "Brush.BrandPrimary"
        };
    }

    private static void SetButtonEnabled(FxButton button, bool enabled)
    {
        button.IsEnabled = enabled;
        // A disabled button is drawn at 45% opacity with an arrow cursor. Enabling it restores
        // full opacity and the hand cursor that CreateActionButton first set.
        button.Opacity = enabled ? 1.0 : 0.45;
        button.Cursor = enabled ? new Cursor(StandardCursorType.Hand) : new Cursor(StandardCursorType.Arrow);
    }
}
