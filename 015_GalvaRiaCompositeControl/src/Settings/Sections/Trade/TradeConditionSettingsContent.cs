/*
 * Builds the condition-order tab of the trade settings as one card. The card holds a default order
 * price combo, a validity combo, a price protection switch with a ticks input beneath it, and a
 * fixed risk tip. Every control writes its value straight into Draft.ConditionOrder and saves at
 * once, either directly through SaveDraftTradeSettings or through the base class's WithAutoSave
 * wrapper, so the tab has no separate apply step. The ticks row is built before the switch so the
 * switch callback can show or hide it.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Interface;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Settings.Sections.Trade
{
    /// <summary>
    /// 下单页维护的条件下单设置 tab 内容。
    /// </summary>
    internal sealed class TradeConditionSettingsContent : TradeSettingsContentBase
    {
        /// <summary>
        /// Passed to the stepper as Minimum and Maximum, so the accepted ticks range is 1 to 999.
        /// </summary>
        private const int MinPriceProtectionTicks = 1;
        private const int MaxPriceProtectionTicks = 999;
        /// <summary>
        /// Total card width in pixels. With 8 px of padding on each side, 72 px remain to share
        /// between the number and the unit text.
        /// </summary>
        private const double PriceProtectionTicksInputWidth = 88.0;
        private const double TicksInputCardHeight = 24.0;

        /// <summary>
        /// 条件下单页价格保护标题。
        /// </summary>
        private const string PriceProtectionTicksTitle = "|委托价-触发价|";

        /// <summary>初始化「条件下单设置」tab 内容对象。</summary>
        internal TradeConditionSettingsContent(TradeSettingsEditContext context)
            : base(context)
        {
            // Called at the end of construction, after the base constructor has stored the
            // context, so the content reflects Draft as it is at that moment.
            ReloadContent();
        }

        /// <summary>
        /// 条件下单 tab：默认价格组合框 + 有效期 + 价格保护·风控提示。
        /// </summary>
        protected override Control BuildContentCore()
        {
            var stack = CreateCardBody();
            stack.Children.Add(CreateDefaultPriceComboRow(
                "默认下单委托价",
                Draft.ConditionOrder.DefaultOrderPriceType,
                WithAutoSave(value => Draft.ConditionOrder.DefaultOrderPriceType = value)));
            stack.Children.Add(CreateValidPeriodRow());
            stack.Children.Add(CreateDivider());

            // Read once, only to set the initial visibility of the ticks row; after that the
            // switch callback keeps visibility in step with the value.
            var protectionEnabled = Draft.ConditionOrder.PriceProtectionEnabled;
            var ticksRow = CreatePriceProtectionTicksRow();
            ticksRow.IsVisible = protectionEnabled;
            stack.Children.Add(CreateSwitchRow(
                "价格保护",
                protectionEnabled,
                v =>
                {
                    Draft.ConditionOrder.PriceProtectionEnabled = v;
                    // The draft is saved before the row is toggled, so the stored flag and the
                    // visible state change together on each switch.
                    SaveDraftTradeSettings();
                    ticksRow.IsVisible = v;
                }));
            stack.Children.Add(ticksRow);
            stack.Children.Add(CreateDivider());
            stack.Children.Add(CreateRiskTip(
                "条件单不保证成交，也不保证成交后触发价，可能会有1个或更大的交易滑点。",
                "条件单在云端运行，软件关闭后仍然有效。",
                "不论是碰线还是直线越线，画线下单都会触发。",
                "条件单平仓时，若持仓可用手数不足，则会在触发条件单后委托失败。",
                "条件单反手时，若持仓可用手数不足，则会在触发条件单后对可用手数进行反手。",
                "上期所合约，按照设置决定是否优先平今。"));
            return CreateCard(stack);
        }

        /// <summary>构建价格保护行：标题「|委托价-触发价|」+ 跳点输入框。</summary>
        private Control CreatePriceProtectionTicksRow()
        {
            var input = new FxNumericStepper
            {
                Variant = FxNumericStepperVariant.Compact,
                ShowSpinButtons = false,
                BackgroundBrushKey = "Brush.Transparent",
                BorderBrushKey = "Brush.Transparent",
                InputTextAlignment = TextAlignment.Left,
                Minimum = MinPriceProtectionTicks,
                Maximum = MaxPriceProtectionTicks,
                Step = 1,
                DecimalPlaces = 0,
                RestrictToNumericInput = true,
                AllowEmptyText = false,
                Value = Draft.ConditionOrder.PriceProtectionTicks
            };
            input.InputTextBox.MinWidth = 0;
            // The equality guard skips saving when the value did not actually change, for example
            // an event raised with the value already held in Draft.
            input.ValueChanged += (_, e) =>
            {
                // The cast truncates any fraction, for example 3.7 becomes 3.
                var ticks = (int)e.NewValue;
                if (Draft.ConditionOrder.PriceProtectionTicks == ticks)
                {
                    return;
                }

                Draft.ConditionOrder.PriceProtectionTicks = ticks;
                SaveDraftTradeSettings();
            };

            return CreateSettingRow(PriceProtectionTicksTitle, BuildTicksInputCard(input));
        }

        /// <summary>
        /// 构建跳点输入框：左侧数字 + 右侧灰色「跳点」。
        /// </summary>
        private static Control BuildTicksInputCard(FxNumericStepper input)
        {
            var unitText = new FxTextBlock
            {
                Text = "跳点",
                VerticalAlignment = VerticalAlignment.Center
            };
            unitText.SetForegroundKey("Brush.TextTertiary");

            // The star column gives the input all remaining width, and the Auto column keeps the
            // unit text at its natural size on the right.
            var contentGrid = new FxGrid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                VerticalAlignment = VerticalAlignment.Center
            };

            input.VerticalAlignment = VerticalAlignment.Center;
            contentGrid.Children.Add(input);
            Grid.SetColumn(input, 0);

            contentGrid.Children.Add(unitText);
            Grid.SetColumn(unitText, 1);

            var card = new FxBorder
            {
                Child = contentGrid,
                Width = PriceProtectionTicksInputWidth,
                Height = TicksInputCardHeight,
                Padding = new Thickness(8.0, 0.0, 8.0, 0.0),
                BorderThickness = new Thickness(ComponentMetricKeys.BorderXs.EvaluateMetricExpression())
            };
            card.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
            card.SetBackgroundKey("Brush.SurfaceQuinary");
            card.SetBorderBrushKey("Brush.Border12");
            return card;
        }

        /// <summary>构建「有效期」行：下拉选择有效期。</summary>
        private Control CreateValidPeriodRow()
        {
            // Display names are filled in DisplayOrder sequence, so combo index i always maps back
            // to DisplayOrder[i] in the selection handler.
            var display = new string[ConditionValidPeriods.DisplayOrder.Count];
            for (var i = 0; i < display.Length; i++)
                display[i] = ConditionValidPeriods.GetDisplayName(ConditionValidPeriods.DisplayOrder[i]);
            // Validity is stored as a display name, so it is turned back into a period and then
            // into its index before the matching item is preselected.
            var currentIdx = ConditionValidPeriods.IndexOf(
                ConditionValidPeriods.FromDisplayName(Draft.ConditionOrder.Validity));
            var comboBox = SettingsControlFactory.CreatePrimaryComboBox(display, display[currentIdx], 136d);
            comboBox.SelectionChanged += (_, _) =>
            {
                var idx = comboBox.SelectedIndex;
                // A negative or out-of-range index, such as -1 when nothing is selected, leaves
                // Validity unchanged and skips saving.
                if (idx < 0 || idx >= ConditionValidPeriods.DisplayOrder.Count)
                    return;
                // The display name, not the period value, is written back, which keeps the same
                // format that FromDisplayName reads on the next build.
                Draft.ConditionOrder.Validity =
                    ConditionValidPeriods.GetDisplayName(ConditionValidPeriods.DisplayOrder[idx]);
                SaveDraftTradeSettings();
            };
            return CreateSettingRow("有效期", comboBox);
        }
    }
}
