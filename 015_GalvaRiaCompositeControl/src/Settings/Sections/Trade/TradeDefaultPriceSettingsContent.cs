/*
 * Builds the default-price tab of the trade settings as one card. A double-click quick-close
 * switch sits on top, followed by that feature's close price combo, four more price combos for
 * default, reverse, ratio close and account clear orders, and an action row for close-today
 * settings. The combos write to Draft.DefaultPrice through WithAutoSave. The switch writes
 * Draft.General and saves directly, then shows or hides the close price combo.
 */
using Avalonia.Controls;
using GalvaRia.Model;

namespace GalvaRia.CompositeControl.Settings.Sections.Trade
{
    /// <summary>
    /// 下单页维护的默认价格设置 tab 内容。
    /// </summary>
    internal sealed class TradeDefaultPriceSettingsContent : TradeSettingsContentBase
    {
        internal TradeDefaultPriceSettingsContent(TradeSettingsEditContext context)
            : base(context)
        {
            // Builds the tab content from the current draft as soon as the object is created.
            ReloadContent();
        }

        /// <summary>
        /// 默认价格 tab：总开关行 + 五种价格行 + 分割线 + 优先平今行。
        /// </summary>
        protected override Control BuildContentCore()
        {
            var stack = CreateCardBody();
            // The flag lives in Draft.General even though it is edited on this tab. It decides
            // both the switch state and whether the quick-close price combo is shown.
            var quickClosePriceEnabled = Draft.General.EnableDoubleClickPositionQuickClose;
            var closePriceRow = CreateDefaultPriceComboRow(
                "快速平仓下单价格",
                Draft.DefaultPrice.ClosePriceType,
                WithAutoSave(value => Draft.DefaultPrice.ClosePriceType = value));
            // The initial visibility matches the stored flag; the switch callback below updates it
            // on each toggle, after saving.
            closePriceRow.IsVisible = quickClosePriceEnabled;
            stack.Children.Add(CreateSwitchRow(
                "双击持仓列表快速平仓",
                quickClosePriceEnabled,
                v =>
                {
                    Draft.General.EnableDoubleClickPositionQuickClose = v;
                    SaveDraftTradeSettings();
                    closePriceRow.IsVisible = v;
                }));
            stack.Children.Add(closePriceRow);
            stack.Children.Add(CreateDivider());
            stack.Children.Add(CreateDefaultPriceComboRow(
                "默认下单价格",
                Draft.DefaultPrice.DefaultOrderPriceType,
                WithAutoSave(value => Draft.DefaultPrice.DefaultOrderPriceType = value)));
            stack.Children.Add(CreateDefaultPriceComboRow(
                "反手默认下单价格",
                Draft.DefaultPrice.ReverseOrderPriceType,
                WithAutoSave(value => Draft.DefaultPrice.ReverseOrderPriceType = value)));
            stack.Children.Add(CreateDefaultPriceComboRow(
                "比例平仓下单价格",
                Draft.DefaultPrice.RatioClosePriceType,
                WithAutoSave(value => Draft.DefaultPrice.RatioClosePriceType = value)));
            stack.Children.Add(CreateDefaultPriceComboRow(
                "账户清仓下单价格",
                Draft.DefaultPrice.AccountClearPriceType,
                WithAutoSave(value => Draft.DefaultPrice.AccountClearPriceType = value)));
            stack.Children.Add(CreateDivider());
            // The button's handler is the base class's OpenCloseTodaySettingsAsync, so this row
            // only opens another settings view and changes no draft value itself.
            stack.Children.Add(CreateDefaultPriceActionRow(
                "优先平今",
                "优先平今品种设置",
                OpenCloseTodaySettingsAsync));
            return CreateCard(stack);
        }
    }
}
