/*
 * Builds a right-aligned horizontal strip of three icon buttons for a chart: drawing lines,
 * indicators and chart settings. A thin separator always sits before the settings button. Every
 * click is reported through one event that carries the clicked definition. The two panel buttons
 * are toggle buttons stored by definition, so the host can later set their checked and enabled
 * state. The settings button is a plain action button and is not stored, so those state calls do
 * not reach it.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using GalvaRia.UI;

namespace GalvaRia.Widgets.ComboChart;

/// <summary>
/// 通用图表工具条。
/// </summary>
public sealed class ChartToolbarWidget : StackPanel
{
    /// <summary>
    /// Because this is a record, == and dictionary lookups compare IconKey and Tooltip by value.
    /// Each static property is created once and returns the same instance on every read.
    /// </summary>
    public sealed record ToolButton(string IconKey, string Tooltip)
    {
        public static ToolButton DrawLinePanelBtn { get; } =
            new(IconKeys.CommonEditSquare, "画线");

        public static ToolButton ShowIndicatorPanelBtn { get; } =
            new(IconKeys.CommonGridTrade, "指标");

        public static ToolButton Settings { get; } =
            new(IconKeys.CommonSetting, "图表设置");
    }

    /// <summary>
    /// These sizes are shared by both button kinds so toggle and action buttons line up at 20×20
    /// with 16-pixel icons.
    /// </summary>
    private const double ToggleButtonSize = 20d;
    private const double ToolbarIconSize = 16d;
    private const double SeparatorWidth = 1d;
    private const double SeparatorHeight = 10d;
    private const double PanelMenuGap = 8d;

    public event Action<ToolButton>? ToolButtonClicked;

    /// <summary>
    /// Only the toggle buttons are added here. The settings button never is, so SetButtonActive and
    /// SetButtonEnabled silently ignore it.
    /// </summary>
    private readonly Dictionary<ToolButton, FxToggleButton> _toggleButtonsByDefinition = [];

    /// <summary>
    /// The array order is the left-to-right order in the panel.
    /// </summary>
    private static readonly ToolButton[] ToolButtons =
    [
        ToolButton.DrawLinePanelBtn,
        ToolButton.ShowIndicatorPanelBtn,
        ToolButton.Settings
    ];

    public ChartToolbarWidget()
    {
        Orientation = Orientation.Horizontal;
        Spacing = 0;
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Center;
        Margin = new Thickness(0, 0, 8d, 0);

        // With the current array, this produces the children draw-line, indicator, separator and
        // settings, so the separator is inserted exactly once.
        for (var index = 0; index < ToolButtons.Length; index++)
        {
            if (ToolButtons[index] == ToolButton.Settings)
            {
                Children.Add(CreateSettingsSeparator());
            }

            Children.Add(CreateToolButton(ToolButtons[index]));
        }
    }

    private Control CreateToolButton(ToolButton def)
    {
        // The two panel buttons become toggle buttons that can show a checked state. Any other
        // definition falls through to a plain FxButton below.
        if (def == ToolButton.DrawLinePanelBtn || def == ToolButton.ShowIndicatorPanelBtn)
        {
            var button = new FxToggleButton
            {
                Variant = FxToggleButtonVariant.Icon,
                IconKey = def.IconKey,
                ActiveIconKey = def.IconKey,
                Width = ToggleButtonSize,
                MinWidth = ToggleButtonSize,
                Height = ToggleButtonSize,
                MinHeight = ToggleButtonSize,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            button.SetCornerRadiusMetric(ComponentMetricKeys.RadiusXs);

            // Sizing relies on the Icon variant having already built an GalvaRiaIcon as Content. If
            // it has not, this fails loudly instead of leaving an unsized icon.
            if (button.Content is not GalvaRiaIcon icon)
            {
                throw new InvalidOperationException("FxToggleButton Icon 变体未生成托管图标。");
            }

            // FxToggleButton has no icon size property here, so the generated icon is resized
            // directly after the type check.
            icon.Width = ToolbarIconSize;
            icon.Height = ToolbarIconSize;
            // Settings never reaches this branch, so every toggle button gets the MarginMd
            // trailing gap.
            ApplyTrailingActionGap(button, hasTrailingGap: def != ToolButton.Settings);
            button.Click += (_, e) =>
            {
                // The click is marked handled before listeners are notified, so the routed event
                // is not also handled by ancestor controls.
                e.Handled = true;
                ToolButtonClicked?.Invoke(def);
            };
            AutomationProperties.SetName(button, def.Tooltip);
            AutomationProperties.SetHelpText(button, def.Tooltip);
            ToolTip.SetTip(button, def.Tooltip);
            // Registering the button under its definition is what lets the state setters find it
            // later. A repeated definition would simply replace the earlier entry.
            _toggleButtonsByDefinition[def] = button;
            return button;
        }

        var actionButton = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Icon,
            IconKey = def.IconKey,
            IconSize = ToolbarIconSize,
            Width = ToggleButtonSize,
            MinWidth = ToggleButtonSize,
            Height = ToggleButtonSize,
            MinHeight = ToggleButtonSize,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        actionButton.SetCornerRadiusMetric(ComponentMetricKeys.RadiusXs);
        // Settings is the last child, so it gets no right margin. Its distance from the edge comes
        // only from the panel's 8-pixel right margin.
        ApplyTrailingActionGap(actionButton, hasTrailingGap: def != ToolButton.Settings);
        actionButton.Click += (_, e) =>
        {
            e.Handled = true;
            ToolButtonClicked?.Invoke(def);
        };
        AutomationProperties.SetName(actionButton, def.Tooltip);
        AutomationProperties.SetHelpText(actionButton, def.Tooltip);
        ToolTip.SetTip(actionButton, def.Tooltip);
        return actionButton;
    }

    /// <summary>
    /// Creates a 1×10 vertical rule with MarginMd on both sides, coloured through a theme brush key
    /// rather than a fixed colour.
    /// </summary>
    private static Border CreateSettingsSeparator()
    {
        var separator = new Border
        {
            Width = SeparatorWidth,
            Height = SeparatorHeight,
            VerticalAlignment = VerticalAlignment.Center
        };
        separator.SetMarginMetrics(
            ComponentMetricKeys.MarginMd,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginMd,
            ComponentMetricKeys.MarginNone);
        separator.SetBackgroundKey("Brush.TextTertiary");
        return separator;
    }

    /// <summary>
    /// Only the right margin varies; the other three sides are always MarginNone.
    /// </summary>
    private static void ApplyTrailingActionGap(Control control, bool hasTrailingGap)
    {
        control.SetMarginMetrics(
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone,
            hasTrailingGap ? ComponentMetricKeys.MarginMd : ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone);
    }

    /// <summary>
    /// 设置按钮激活状态。
    /// </summary>
    public void SetButtonActive(ToolButton button, bool isActive)
    {
        // TryGetValue makes this a no-op for definitions without a toggle button, including
        // Settings.
        if (_toggleButtonsByDefinition.TryGetValue(button, out var toggleButton))
        {
            toggleButton.IsChecked = isActive;
        }
    }

    public void SetButtonEnabled(ToolButton button, bool isEnabled)
    {
        // This has the same lookup rule as SetButtonActive, so enabling or disabling Settings has
        // no effect.
        if (_toggleButtonsByDefinition.TryGetValue(button, out var toggleButton))
        {
            toggleButton.IsEnabled = isEnabled;
        }
    }
}
