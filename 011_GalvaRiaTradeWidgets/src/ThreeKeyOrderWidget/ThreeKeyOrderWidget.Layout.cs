/*
 * Lays out the three-key order widget's grids and runs its order buttons through pre-send checks.
 * The layout methods clear and rebuild row and column definitions on every call, so they can be
 * run again whenever the layout mode or the number of visible button columns changes. The bid/ask
 * cards, the trade fields and the action buttons each get their own grid, and each button's inner
 * content is switched between a stacked narrow form and a one-row wide form. A button press goes
 * through RunOrderActionAsync, which reports the tap and calls SendOrderWithChecksAsync. That
 * method runs, in order, an arbitrage close check, a closable-quantity check and an entrust
 * confirmation before SendOrderAsync. The quantity check may lower _qtyField.Value, and the later
 * confirmation and send then use that lowered quantity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using GalvaRia.Business.TradeSettings;
using GalvaRia.Interface.Configuration;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.Trade.Abstractions;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Trade.Widgets.ThreeKeyOrderWidget
{
    /// <summary>
    /// 三键快捷下单窗口
    /// </summary>
    public partial class ThreeKeyOrderWidget : TradeWidgetBase
    {
        // ================================================================
        // 窗口创建阶段的辅助方法（布局调整）
        // ================================================================

        private void ConfigureBidAskLayout()
        {
            // Clearing first stops repeated calls from piling up definitions. The result is two
            // equal star columns with a fixed GapXs gutter between them: the bid card goes in
            // column 0, the ask card in column 2, and column 1 is left empty as spacing.
            _bidAskGrid.RowDefinitions.Clear();
            _bidAskGrid.ColumnDefinitions.Clear();
            _bidAskGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            _bidAskGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(Metric(ComponentMetricKeys.GapXs))));
            _bidAskGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

            Grid.SetRow(_bid1Card, 0);
            Grid.SetColumn(_bid1Card, 0);
            Grid.SetRow(_ask1Card, 0);
            Grid.SetColumn(_ask1Card, 2);

            // The volume bars get two equal columns with no gutter, so the two bars sit flush
            // against each other.
            _volumeBarGrid.RowDefinitions.Clear();
            _volumeBarGrid.ColumnDefinitions.Clear();
            _volumeBarGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            _volumeBarGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

            Grid.SetRow(_bid1VolumeBar, 0);
            Grid.SetColumn(_bid1VolumeBar, 0);
            Grid.SetRow(_ask1VolumeBar, 0);
            Grid.SetColumn(_ask1VolumeBar, 1);
        }

        private void ConfigureTradeFieldsLayout(OrderEntryLayoutMode mode)
        {
            _tradeFieldsGrid.RowDefinitions.Clear();
            _tradeFieldsGrid.ColumnDefinitions.Clear();

            // default(OrderEntryLayoutMode) is the enum's zero value. Only that value takes this
            // 2x2 branch, and every other mode falls through to the single-column stack below.
            if (mode == default(OrderEntryLayoutMode))
            {
                var gap = Metric(ComponentMetricKeys.GapXs);
                _tradeFieldsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                _tradeFieldsGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(gap)));
                _tradeFieldsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

                // The rows are Auto, gap, Auto. The fields use only the even rows and columns:
                // contract top-left, price top-right, instruction bottom-left, quantity
                // bottom-right.
                _tradeFieldsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                _tradeFieldsGrid.RowDefinitions.Add(new RowDefinition(new GridLength(gap)));
                _tradeFieldsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

                Grid.SetColumn(_contractField, 0); Grid.SetRow(_contractField, 0);
                Grid.SetColumn(_priceField, 2); Grid.SetRow(_priceField, 0);
                Grid.SetColumn(_instructionField, 0); Grid.SetRow(_instructionField, 2);
                Grid.SetColumn(_qtyField, 2); Grid.SetRow(_qtyField, 2);
                return;
            }

            // The stacked order is contract, price, quantity, instruction, so instruction moves
            // from before quantity in the grid form to last here. A gap row is added before every
            // field except the first, so the four fields land on rows 0, 2, 4 and 6 of a seven-row
            // grid.
            var wideGap = Metric(ComponentMetricKeys.GapXs);
            _tradeFieldsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

            var controls = new[] { (Control)_contractField, _priceField, _qtyField, _instructionField };
            var row = 0;
            for (var index = 0; index < controls.Length; index++)
            {
                if (index > 0)
                    _tradeFieldsGrid.RowDefinitions.Add(new RowDefinition(new GridLength(wideGap)));
                _tradeFieldsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                Grid.SetColumn(controls[index], 0);
                Grid.SetRow(controls[index], row);
                row += 2;
            }
        }

        private void ConfigureActionButtonsLayout(OrderEntryLayoutMode mode, int visibleColumnCount)
        {
            // visibleColumnCount equal to 4 adds the close-short panel, and any other value uses
            // three panels.
            _actionBtnsGrid.RowDefinitions.Clear();
            _actionBtnsGrid.ColumnDefinitions.Clear();
            // Resetting first means a panel left out of this pass, such as _closeShortCol in the
            // three-panel case, does not keep a column index from an earlier four-column layout.
            ResetActionButtonGridPositions();

            var isNarrow = mode == OrderEntryLayoutMode.Narrow;

            // Every button's inner content is switched to the current mode before the widest
            // column width is estimated below.
            foreach (var state in _orderButtonVisualStates)
                ApplyOrderButtonVisualMode(state, isNarrow);

            var gap = Metric(ComponentMetricKeys.GapXs);
            _actionBtnsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            var actionPanels = visibleColumnCount == 4
                ? new[] { _buyCol, _sellCol, _closeCol, _closeShortCol }
                : new[] { _buyCol, _sellCol, _closeCol };

            // Narrow mode uses a fixed 64 minimum. Other modes use the larger of 64 and the
            // estimated widest button column, and the MinWidth stops the star columns from
            // shrinking below that value.
            var minimumButtonWidth = mode == OrderEntryLayoutMode.Narrow
                ? 64d
                : Math.Max(64, EstimateWidestOrderButtonColumnWidth());

            // Columns alternate star and gap. With three panels the definitions are star, gap,
            // star, gap, star, and the panels sit in columns 0, 2 and 4. With four panels there
            // are seven columns and the last panel goes to column 6.
            for (var index = 0; index < actionPanels.Length; index++)
            {
                if (index > 0)
                    _actionBtnsGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(gap)));

                _actionBtnsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star) { MinWidth = minimumButtonWidth });
                Grid.SetRow(actionPanels[index], 0);
                Grid.SetColumn(actionPanels[index], index * 2);
            }
        }

        private void ApplyOrderButtonVisualMode(OrderButtonVisualState state, bool isNarrow)
        {
            // A null state is skipped. Narrow mode stacks the label above the price in one column
            // with the divider hidden. Wide mode puts label, divider and price in one centered
            // row, with 8-unit spacer columns between them.
            if (state == null) return;

            state.ContentGrid.RowDefinitions.Clear();
            state.ContentGrid.ColumnDefinitions.Clear();
            state.Divider.IsVisible = !isNarrow;

            if (isNarrow)
            {
                state.ContentGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
                state.ContentGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                state.ContentGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                state.ContentGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

                Grid.SetColumn(state.LabelHost, 0);
                Grid.SetRow(state.LabelHost, 0);
                Grid.SetColumnSpan(state.LabelHost, 1);
                Grid.SetColumn(state.PriceHost, 0);
                Grid.SetRow(state.PriceHost, 1);
                Grid.SetColumnSpan(state.PriceHost, 1);
                // The hidden divider still gets a valid cell, which shares row 0 with the label.
                Grid.SetColumn(state.Divider, 0);
                Grid.SetRow(state.Divider, 0);
                Grid.SetColumnSpan(state.Divider, 1);

                // The vertical padding is fixed at 2 in narrow mode, while wide mode takes it from
                // the PaddingSm metric.
                state.Button.Padding = new Thickness(
                    Metric(ComponentMetricKeys.GapLg),
                    2,
                    Metric(ComponentMetricKeys.GapLg),
                    2);

                // The normal weight is set through IsBold, FontWeight and BoldFontWeightKey
                // together, and both modes repeat all three.
                state.LabelText.IsBold = false;
                state.LabelText.FontWeight = FontWeight.Normal;
                state.LabelText.BoldFontWeightKey = FontWeightKeys.Normal;
                state.LabelText.TextAlignment = TextAlignment.Center;
                state.LabelText.HorizontalAlignment = HorizontalAlignment.Center;
                state.LabelText.VerticalAlignment = VerticalAlignment.Center;
                // NaN restores auto sizing. Wide mode sets the hosts to
                // ActionButtonTextBlockHeight, so without this reset a switch back to narrow would
                // keep that fixed height.
                state.LabelHost.Height = double.NaN;
                state.LabelText.Height = double.NaN;
                state.LabelText.SetForegroundKey("Brush.TextPrimary");
                state.LabelText.SetFontSizeKey(FontKeys.Smaller);
                // Line height is bound as a dynamic resource so it follows resource changes. The
                // label uses 14 here and the price uses 12.
                state.LabelText.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension(LineHeightKeys.Height14));

                state.PriceText.TextAlignment = TextAlignment.Center;
                state.PriceText.HorizontalAlignment = HorizontalAlignment.Center;
                state.PriceText.VerticalAlignment = VerticalAlignment.Center;
                state.PriceHost.Height = double.NaN;
                state.PriceText.Height = double.NaN;
                state.PriceText.SetForegroundKey("Brush.TextSecondary");
                state.PriceText.SetFontSizeKey(FontKeys.Smallest);
                state.PriceText.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension(LineHeightKeys.Height12));
                return;
            }

            state.ContentGrid.HorizontalAlignment = HorizontalAlignment.Center;
            // Auto, 8, Auto, 8, Auto: the label goes in column 0, the divider in column 2 and the
            // price in column 4, each spanning one column.
            state.ContentGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            state.ContentGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(8)));
            state.ContentGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            state.ContentGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(8)));
            state.ContentGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            state.ContentGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            Grid.SetColumn(state.LabelHost, 0);
            Grid.SetRow(state.LabelHost, 0);
            Grid.SetColumnSpan(state.LabelHost, 1);
            Grid.SetColumn(state.Divider, 2);
            Grid.SetRow(state.Divider, 0);
            Grid.SetColumnSpan(state.Divider, 1);
            Grid.SetColumn(state.PriceHost, 4);
            Grid.SetRow(state.PriceHost, 0);
            Grid.SetColumnSpan(state.PriceHost, 1);

            state.Button.Padding = new Thickness(
                Metric(ComponentMetricKeys.GapLg),
                Metric(ComponentMetricKeys.PaddingSm),
                Metric(ComponentMetricKeys.GapLg),
                Metric(ComponentMetricKeys.PaddingSm));

            state.LabelText.IsBold = false;
            state.LabelText.FontWeight = FontWeight.Normal;
            state.LabelText.BoldFontWeightKey = FontWeightKeys.Normal;
            // The label text is right-aligned and the price text left-aligned, so both lean toward
            // the divider between them. Both hosts share the fixed ActionButtonTextBlockHeight.
            state.LabelText.TextAlignment = TextAlignment.Right;
            state.LabelHost.Height = ActionButtonTextBlockHeight;
            state.LabelHost.VerticalAlignment = VerticalAlignment.Center;
            state.LabelText.HorizontalAlignment = HorizontalAlignment.Center;
            state.LabelText.VerticalAlignment = VerticalAlignment.Center;
            state.LabelText.Height = double.NaN;
            state.LabelText.SetForegroundKey("Brush.White1");
            state.LabelText.SetFontSizeKey(FontKeys.Smaller);
            state.LabelText.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension(LineHeightKeys.Height24));

            state.PriceText.TextAlignment = TextAlignment.Left;
            state.PriceHost.Height = ActionButtonTextBlockHeight;
            state.PriceHost.VerticalAlignment = VerticalAlignment.Center;
            state.PriceText.HorizontalAlignment = HorizontalAlignment.Center;
            state.PriceText.VerticalAlignment = VerticalAlignment.Center;
            state.PriceText.Height = double.NaN;
            state.PriceText.SetForegroundKey("Brush.White1");
            state.PriceText.SetFontSizeKey(FontKeys.Smaller);
            state.PriceText.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension(LineHeightKeys.Height24));
        }

        private void ResetActionButtonGridPositions()
        {
            // Every existing action column goes back to row 0, column 0 with a span of 1, and null
            // columns are skipped.
            foreach (var col in new[] { _buyCol, _sellCol, _closeCol, _closeShortCol })
            {
                if (col == null) continue;
                Grid.SetRow(col, 0);
                Grid.SetColumn(col, 0);
                Grid.SetColumnSpan(col, 1);
            }
        }

        private double EstimateSingleFieldHeight()
        {
            // The estimate is one text line plus padding and border on both sides. For example,
            // metrics of 18, 6 and 1 give 18 + 12 + 2 = 32.
            var padding = Metric(ComponentMetricKeys.PaddingMd);
            var border = Metric(ComponentMetricKeys.BorderSm);
            var textHeight = Metric(LineHeightKeys.Height18);
            return textHeight + padding * 2 + border * 2;
        }

        // ================================================================
        // 交易数据由 TradeWidgetBase 统一协调。
        // ================================================================

        public override void StartDataFeed()
        {
        }

        /// <summary>
        /// Neither override calls the base implementation, so starting or stopping the feed through
        /// this widget does nothing.
        /// </summary>
        public override void StopDataFeed()
        {
        }

        // ================================================================
        // 下单逻辑
        // ================================================================

        private async Task RunOrderActionAsync(OrderSide side, Offset offset)
        {
            // Any exception from reporting or sending is caught here, logged with the side and
            // offset, and shown as an order failure, so it never reaches the awaiting caller. A
            // blank message is replaced with a fixed fallback reason.
            try
            {
                ReportOrderButtonTapped(side, offset);
                await SendOrderWithChecksAsync(side, offset);
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"[ThreeKeyOrderWidget] 下单异常 side={side} offset={offset}：{ex}");
                var reason = string.IsNullOrWhiteSpace(ex.Message) ? "未知原因" : ex.Message;
                ReportOrderFailure(reason, null, "委托失败");
            }
        }

        private async Task SendOrderWithChecksAsync(OrderSide side, Offset offset)
        {
            // Open popups on the price and quantity fields are closed and focus moves to the
            // widget itself before any check or dialog runs.
            _priceField?.DismissPopupAndSuppressNextFocus();
            _qtyField?.DismissPopupAndSuppressNextFocus();
            Focus();

            // Without an account or a usable contract, every check below is skipped and the order
            // goes straight to SendOrderAsync.
            if (CurrentAccount == null || _currentCode == null || _currentCode.IsBad)
            {
                await SendOrderAsync(side, offset);
                return;
            }

            // For a two-leg arbitrage close, only IsError on the service result is checked. An
            // error aborts the order and shows its message.
            if (offset == Offset.Close && IsTwoLegArbitrageEntry)
            {
                var result = this.Trade.TradeHelperService.GetTwoLegArbitrageClosePosSide(
                    CurrentAccount,
                    _currentCode.InstrumentId,
                    _currentCode.Exchange,
                    HedgeFlag.Speculation);
                if (result.IsError)
                {
                    ReportOrderFailure(result.ErrorMsg, null, "委托失败");
                    return;
                }
            }

            // The settings are read once for this order. If the widget's top level is not a
            // Window, no dialog has an owner, so the order is sent without any confirmation.
            var settings = ConfigAccessor.Get<TradeSettingsConfig>().General;
            var parentWindow = TopLevel.GetTopLevel(this) as Window;
            if (parentWindow == null)
            {
                await SendOrderAsync(side, offset);
                return;
            }

            // GetAvailableCloseQty returns -1 when the quantity cannot be determined. A value of 0
            // aborts the order, and -1 skips both branches. For example, a request of 5 against 3
            // available opens the dialog, and confirming it lowers the quantity to 3 before
            // sending.
            if (offset == Offset.Close && settings.ConfirmWhenClosableQtyInsufficient)
            {
                var available = GetAvailableCloseQty(side);
                if (available == 0)
                {
                    ReportOrderFailure("无可用持仓手数", null, "委托失败");
                    return;
                }

                if (available > 0 && _qtyField.Value > available)
                {
                    var (confirmed, dontAskAgain) = await OrderConfirmDialog.ShowInsufficientQtyAsync(parentWindow, available);
                    if (!confirmed) return;
                    // Choosing not to ask again saves false to the matching setting, so later
                    // orders skip this dialog.
                    if (dontAskAgain)
                        DisableTradeConfirmSetting(s => s.General.ConfirmWhenClosableQtyInsufficient);
                    _qtyField.Value = available;
                }
            }

            if (settings.ConfirmEntrust)
            {
                // The dialog shows the action label as displayed on the buttons, open or close,
                // the price text, and the quantity, which may already be lowered above. Cancelling
                // returns without sending.
                var actionName = GetDisplayedOrderActionLabel(side, offset);
                var offsetName = offset == Offset.Open ? "开仓" : "平仓";
                var price = GetCurrentPriceDisplay(side);
                var attachedStopFields = ResolveAttachedStopConfirmFields(offset);
                var (confirmed, dontAskAgain) = await OrderConfirmDialog.ShowEntrustAsync(
                    parentWindow,
                    _currentCode.InstrumentId,
                    actionName,
                    offsetName,
                    price,
                    _qtyField.Value,
                    primaryMessage: null,
                    attachedStopFields);
                if (!confirmed) return;
                if (dontAskAgain)
                    DisableTradeConfirmSetting(s => s.General.ConfirmEntrust);
            }

            await SendOrderAsync(side, offset);
        }

        private IReadOnlyList<(string label, string value)>? ResolveAttachedStopConfirmFields(Offset offset)
        {
            // Attached-stop fields are shown only for opening orders with the feature enabled and
            // an editor that has a strategy. Otherwise null is returned.
            if (!_attachedStopEnabled || offset != Offset.Open || _attachedStopEditor == null || !_attachedStopEditor.HasStrategy)
                return null;
            return _attachedStopEditor.GetConfirmFields();
        }

        private void ReportOrderButtonTapped(OrderSide side, Offset offset)
        {
            // When there is no price field, the reported price type falls back to Limit.
            var priceType = (_priceField?.GetPriceInfo().PriceType ?? OrderType.Limit);
            TradeCbas.ReportOrderButton(side, offset, priceType, CurrentAccount);
        }

        private string GetDisplayedOrderActionLabel(OrderSide side, Offset offset)
        {
            // A buy-side close uses the close-short label only while that column is visible, and
            // uses the general close label otherwise. The literal strings cover null controls or
            // null text.
            if (offset == Offset.Close)
            {
                return side == OrderSide.Buy && _closeShortCol?.IsVisible == true
                    ? _closeShortActionLabelText?.Text ?? "平空"
                    : _closeActionLabelText?.Text ?? "平仓";
            }

            return side == OrderSide.Buy
                ? _buyActionLabelText?.Text ?? "加多"
                : _sellActionLabelText?.Text ?? "加空";
        }

        private void FillQtyFromSubText(string text, string sourceName)
        {
            // Nothing happens unless the ClickMaxQtyToFill setting is on. Text containing "--" is
            // also ignored.
            var settings = ConfigAccessor.GetProperty<TradeSettingsConfig, bool>(settings =>
                settings.General.ClickMaxQtyToFill);
            if (!settings) return;

            if (string.IsNullOrEmpty(text) || text.Contains("--", StringComparison.Ordinal))
                return;

            // Only digit characters are kept, so separators are dropped and the digits are joined.
            // For example, "1,200" becomes 1200 and "1.5" becomes 15. Zero or a value too large
            // for int leaves the field unchanged.
            var digitsOnly = new string(text.Where(char.IsDigit).ToArray());
            if (int.TryParse(digitsOnly, out var qty) && qty > 0)
            {
                TradeCbas.ReportAction("交易下单", ["数量填入", sourceName]);
                _qtyField.Value = qty;
            }
        }

        /// <summary>
        /// 获取当前合约当前账号的可平手数。
        /// </summary>
        private int GetAvailableCloseQty(OrderSide? closeSide = null)
        {
            // -1 means the quantity could not be determined: there is no account, no usable
            // contract, or no position list. Callers treat -1 differently from a real 0.
            if (CurrentAccount == null || _currentCode == null || _currentCode.IsBad)
                return -1;

            // Arbitrage contracts return the service's volume directly, and closeSide is ignored
            // on this path.
            if (IsTwoLegArbitrageEntry)
            {
                return this.Trade.TradeHelperService.GetTwoLegArbitrageEnableVolume(
                    CurrentAccount,
                    _currentCode.InstrumentId,
                    _currentCode.Exchange,
                    HedgeFlag.Speculation);
            }

            var positions = this.Trade.PositionDataCenter.Get(CurrentAccount);
            if (positions == null) return -1;

            var available = 0;
            // Only positions of the current contract on the matching side are summed, each as
            // Position minus Frozen clamped at zero. For example, long 10 with 4 frozen plus long
            // 2 with 5 frozen gives 6 + 0 = 6.
            foreach (var position in positions)
            {
                if (!IsCurrentContractPosition(position))
                    continue;
                if (!IsCloseSideMatched(position, closeSide))
                    continue;

                available += Math.Max(0, position.Position - position.Frozen);
            }

            return available;
        }

        private static bool IsCloseSideMatched(PositionInfo position, OrderSide? closeSide)
        {
            // A buy closes short positions and a sell closes long positions. A null side matches
            // both.
            if (closeSide == null)
                return true;

            return closeSide == OrderSide.Buy
                ? position.PosSide == PosSide.Short
                : position.PosSide == PosSide.Long;
        }

        private string GetCurrentPriceDisplay(OrderSide side)
        {
            // A limit price is shown as the field's own value formatted with "G".
            var (priceType, price) = _priceField.GetPriceInfo();

            if (priceType == OrderType.Limit)
                return ((double)price).ToString("G");

            // For any other price type, the quote service is asked for the side's order price. If
            // that lookup fails or the contract is unusable, the price type's enum description is
            // shown instead.
            if (_currentCode != null && !_currentCode.IsBad)
            {
                var service = ServiceLocator.GetService<ITradeQuoteService>();
                if (service.GetOrderQuote(_currentCode.InstrumentId, _currentCode.Exchange,
                                             priceType, side, out var quotePrice))
                    return quotePrice.ToString("G");
            }

            return priceType.GetEnumDescription();
        }

        /// <summary>
        /// 禁用交易提示全局配置。
        /// settingExpression 指向具体的"设置项"，后续新增对话框只需传入对应表达式即可。
        /// </summary>
        /// <param name="settingExpression">
        /// 指向交易设置中某个 bool 字段的表达式，如 s => s.General.ConfirmEntrust
        /// </param>
        private static void DisableTradeConfirmSetting(Expression<Func<TradeSettingsConfig, bool>> settingExpression)
        {
            // False is written through ConfigAccessor to whichever bool setting the expression
            // selects, so one helper serves every confirmation dialog.
            ConfigAccessor.SetProperty(settingExpression, false);
        }
    }
}
