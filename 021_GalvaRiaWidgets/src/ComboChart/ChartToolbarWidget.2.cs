/*
 * Builds a right-aligned horizontal strip of three icon buttons for a chart header and reports
 * clicks through ToolButtonClicked, passing the clicked button's definition. The constructor walks
 * ToolButtons in order, inserts a thin separator before the Settings entry, and lets
 * CreateToolButton turn each definition into a control. The draw-line and indicator definitions
 * become toggle buttons stored in _toggleButtonsByDefinition. SetButtonActive and SetButtonEnabled
 * use that map to change their checked and enabled state. Settings becomes a plain button that is
 * never stored, so those two methods leave it unchanged.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using GalvaRia.UI;
using System;
using System.Collections.Generic;

namespace GalvaRia.Widgets.ComboChart
{
    /// <summary>
    /// 图表的顶部工具栏容器 (简易横向按钮条)
    /// </summary>
    public sealed class ChartToolbarWidget : StackPanel
    {
        /// <summary>
        /// 工具栏动作按钮定义。
        /// </summary>
        public sealed record ToolButton(string IconKey, string Tooltip)
        {
            /// <summary>
            /// These are shared instances, but ToolButton is a record, so == and dictionary lookups
            /// compare IconKey and Tooltip. A separately constructed ToolButton with the same two
            /// values therefore counts as the same button.
            /// </summary>
            public static ToolButton DrawLinePanelBtn { get; } = new(FigmaIconKeys.CommonEditSquare24, "画线");
            public static ToolButton ShowIndicatorPanelBtn { get; } = new(FigmaIconKeys.CommonGridTrade24, "指标");
            public static ToolButton Settings { get; } = new(FigmaIconKeys.CommonSetting24, "图表设置");
        }

        private const double ToggleButtonSize = 20;
        private const double ToolbarIconSize = 16;
        private const double SeparatorWidth = 1;
        private const double SeparatorHeight = 10;
        private const double PanelMenuGap = 8;
        /// <summary>
        /// Array order sets left-to-right placement. Settings is last, so it gets no trailing gap,
        /// and the separator lands between it and the two panel toggles.
        /// </summary>
        private static readonly ToolButton[] ToolButtons =
        [
            ToolButton.DrawLinePanelBtn,
            ToolButton.ShowIndicatorPanelBtn,
            ToolButton.Settings
        ];

        public event Action<ToolButton>? ToolButtonClicked;
        /// <summary>
        /// Holds only the toggle buttons made by CreateToolButton. It is filled during construction
        /// and keyed by value-equal records.
        /// </summary>
        private readonly Dictionary<ToolButton, FxToggleButton> _toggleButtonsByDefinition = new();

        public ChartToolbarWidget()
        {
            Orientation = Orientation.Horizontal;
            Spacing = 0;
            HorizontalAlignment = HorizontalAlignment.Right;
            VerticalAlignment = VerticalAlignment.Center;
            Margin = new Thickness(0, 0, PanelMenuGap, 0);

            for (var index = 0; index < ToolButtons.Length; index++)
            {
                // The separator goes immediately before Settings, giving toggle, toggle,
                // separator, settings.
                if (ToolButtons[index] == ToolButton.Settings)
                {
                    Children.Add(CreateSettingsSeparator());
                }

                Children.Add(CreateToolButton(ToolButtons[index]));
            }
        }

        private Control CreateToolButton(ToolButton def)
        {
            // Only these two definitions get a checkable control that callers can later mark
            // active or disable.
            if (def == ToolButton.DrawLinePanelBtn || def == ToolButton.ShowIndicatorPanelBtn)
            {
                var toggleButton = new FxToggleButton
                {
                    Variant = FxToggleButtonVariant.Toolbar,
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

                // Sizing the icon depends on FxToggleButton having produced a GalvaRiaIcon as
                // Content from IconKey. If it has not, constructing the whole toolbar fails with
                // InvalidOperationException.
                var icon = toggleButton.Content as GalvaRiaIcon ??
                    throw new InvalidOperationException("FxToggleButton Icon 变体未生成托管图标。");
                icon.Width = ToolbarIconSize;
                icon.Height = ToolbarIconSize;

                // This is always true in this branch because Settings never reaches it, so each
                // toggle gets the medium right margin separating it from the next control.
                ApplyTrailingActionGap(toggleButton, hasTrailingGap: def != ToolButton.Settings);
                toggleButton.Click += (_, e) =>
                {
                    // Marking the routed Click as handled keeps ancestor controls from acting on
                    // it. Subscribers receive the definition, not the control.
                    e.Handled = true;
                    ToolButtonClicked?.Invoke(def);
                };
                AutomationProperties.SetName(toggleButton, def.Tooltip);
                AutomationProperties.SetHelpText(toggleButton, def.Tooltip);
                ToolTip.SetTip(toggleButton, def.Tooltip);
                // Registration happens only here, which is why the state setters below can reach
                // the toggles but not the Settings button.
                _toggleButtonsByDefinition[def] = toggleButton;
                return toggleButton;
            }

            var btn = new FxButton
            {
                Variant = GalvaRiaButtonVariant.Ghost,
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

            // With the current ToolButtons, only Settings reaches this path, so the trailing gap
            // is always none. The panel's own right margin of PanelMenuGap spaces it from the
            // edge.
            ApplyTrailingActionGap(btn, hasTrailingGap: def != ToolButton.Settings);

            btn.Click += (_, e) =>
            {
                e.Handled = true;
                ToolButtonClicked?.Invoke(def);
            };
            AutomationProperties.SetName(btn, def.Tooltip);
            AutomationProperties.SetHelpText(btn, def.Tooltip);
            ToolTip.SetTip(btn, def.Tooltip);

            return btn;
        }

        /// <summary>
        /// Creates a 1 by 10 vertical rule with medium horizontal margins on both sides, coloured
        /// from the tertiary text brush key.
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

        private static void ApplyTrailingActionGap(Control control, bool hasTrailingGap)
        {
            control.SetMarginMetrics(
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginNone,
                hasTrailingGap ? ComponentMetricKeys.MarginMd : ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginNone);
        }

        /// <summary>
        /// Definitions without a registered toggle, including Settings, are ignored silently. A
        /// record equal in IconKey and Tooltip to a registered one still finds that toggle.
        /// </summary>
        public void SetButtonActive(ToolButton button, bool isActive)
        {
            if (_toggleButtonsByDefinition.TryGetValue(button, out var toggleButton))
            {
                toggleButton.IsChecked = isActive;
            }
        }

        /// <summary>
        /// Uses the same lookup rule as SetButtonActive, so calls for Settings have no effect.
        /// </summary>
        public void SetButtonEnabled(ToolButton button, bool isEnabled)
        {
            if (_toggleButtonsByDefinition.TryGetValue(button, out var toggleButton))
            {
                toggleButton.IsEnabled = isEnabled;
            }
        }
    }
}
