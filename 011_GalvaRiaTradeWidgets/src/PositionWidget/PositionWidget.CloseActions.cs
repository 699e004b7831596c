/*
 * Builds the grid columns and cell controls for the arbitrage position layout, and runs the
 * close-position actions. Column helpers bind each cell to a PositionGridRow property, and summary
 * rows get either blank cells or a bold label. The ratio close, the menu close at a price type and
 * the double-tap quick close each check the closable quantity (Position minus Frozen) and the
 * current account. They then hand off to ClosePositionAsync, which picks the side, order type and
 * price, sends the orders and refreshes the order list. _closeAccountVersion is read before
 * awaited steps so that a change during the wait can be detected.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.Input;
using GalvaRia.Business.TradeSettings;
using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Trade.Abstractions;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.Trade.Widgets.Common.Formatting;
using GalvaRia.Trade.Widgets.ThreeKeyOrderWidget;
using System;
using System.Linq;

namespace GalvaRia.Trade.Widgets.PositionWidget
{
    public partial class PositionWidget : TradeWidgetBase, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelMenuContributor
    {
        /// <summary>
        /// Adds the arbitrage layout's eight columns in display order; each template call passes a
        /// header, two widths, a cell factory, a member path and a flag.
        /// </summary>
        private void AddArbitrageColumns()
        {
            _grid!.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
                "合约号", OperationColumnDefaultWidth, 110,
                pos =>
                {
                    // The cell factory can receive a null item, and then returns an empty text
                    // block so the cell shows nothing.
                    if (pos is null)
                        return new FxTextBlock();
                    // Summary rows show the bound SummaryLabel in place of a symbol, wrapped with
                    // the operation column's inner margin.
                    if (IsSummaryRow(pos))
                        return CreateBoundSummaryText("SummaryLabel", OperationColumnSummaryInnerMargin);
                    var symbolText = TradeColumnFactory.PrimaryText(string.Empty);
                    symbolText.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Symbol"));
                    return symbolText;
                },
                "Symbol", true,
                headerTextAlignment: Avalonia.Media.TextAlignment.Left,
                contentTextAlignment: Avalonia.Media.TextAlignment.Left));
            // The factory ignores its item, so every row gets side text and colour bound to
            // SideText and SideBrush; the brush comes from the row, not from a theme key.
            _grid!.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
                "多空", 45, 40,
                _ =>
                {
                    var sideText = TradeColumnFactory.PrimaryText(string.Empty);
                    sideText.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("SideText"));
                    sideText.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding("SideBrush"));
                    return sideText;
                },
                "PosSide", true, contentTextAlignment: Avalonia.Media.TextAlignment.Center));
            // Col right-aligns "Position" because that path is in its numeric list.
            _grid!.Columns.Add(Col("份数", "Position", 55));
            // The cell shows the bound PriceDiffText, while the path argument given to the column
            // factory is PosArbiInfo.PriceDiff.
            _grid!.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
                "入市价差", OptionDollarGreekColumnWidth, 70,
                _ => CreateBoundCellText("PriceDiffText"), "PosArbiInfo.PriceDiff", true,
                headerTextAlignment: Avalonia.Media.TextAlignment.Right,
                contentTextAlignment: Avalonia.Media.TextAlignment.Right));
            // Both the text and the brush are bound, so the colour follows FloatProfitBrush on
            // each row.
            _grid!.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
                "实时盈亏", OptionDollarGreekColumnWidth, 70,
                _ => CreateBoundCellText("FloatProfitText", "FloatProfitBrush"),
                "DropIncomeFloat", true,
                headerTextAlignment: Avalonia.Media.TextAlignment.Right,
                contentTextAlignment: Avalonia.Media.TextAlignment.Right));
            _grid!.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
                "可用", 50, 40,
                _ => CreateBoundCellText("AvailableQuantity"), "AvailableQuantity", true,
                headerTextAlignment: Avalonia.Media.TextAlignment.Right,
                contentTextAlignment: Avalonia.Media.TextAlignment.Right));
            _grid!.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
                "保证金", OptionDollarGreekColumnWidth, 70,
                _ => CreateBoundCellText("MarginText"), "Margin", true,
                headerTextAlignment: Avalonia.Media.TextAlignment.Right,
                contentTextAlignment: Avalonia.Media.TextAlignment.Right));
            _grid!.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
                "投保", 55, 45,
                _ =>
                {
                    var hedgeText = TradeColumnFactory.PrimaryText(string.Empty);
                    hedgeText.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("HedgeFlagText"));
                    return hedgeText;
                },
                "HedgeFlag", true, contentTextAlignment: Avalonia.Media.TextAlignment.Center));
        }

        /// <summary>
        /// Shared column helper. The second width is always w minus 10; for example, w = 55 gives
        /// 45. Null items and summary rows get empty text blocks.
        /// </summary>
        private static DataGridColumn Col(string header, string path, double w)
        {
            // Matching uses the exact path string. Only these three paths are right-aligned and
            // use the numeric cell style; every other path is left-aligned plain text.
            var isNumericColumn = path is "Position" or "TodayPositon" or "TodayEnablePosition";
            var alignment = isNumericColumn ? Avalonia.Media.TextAlignment.Right : Avalonia.Media.TextAlignment.Left;
            return CreateTradeTemplateColumn<PositionGridRow>(header, w, w - 10,
                pos =>
                {
                    if (pos is null || IsSummaryRow(pos))
                        return new FxTextBlock();
                    if (isNumericColumn)
                        return CreateBoundCellText(path);
                    var text = TradeColumnFactory.PrimaryText(string.Empty);
                    text.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(path));
                    return text;
                }, path, true, headerTextAlignment: alignment, contentTextAlignment: alignment);
        }

        /// <summary>
        /// Works like Col for the symbol, but wraps the text in AttachContractLink with a callback
        /// that resolves the symbol and exchange only when it is invoked.
        /// </summary>
        private DataGridColumn ContractCol(string header, double w)
        {
            return CreateTradeTemplateColumn<PositionGridRow>(header, w, w - 10,
                pos =>
                {
                    if (pos is null || IsSummaryRow(pos))
                        return new FxTextBlock();
                    var block = TradeColumnFactory.PrimaryText(string.Empty);
                    block.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Symbol"));
                    return AttachContractLink(block, () =>
                    {
                        // Reads the block's DataContext when the callback runs, so the link
                        // follows the row the cell is bound to at that moment. If that context is
                        // not a PositionGridRow, it falls back to the row captured when the cell
                        // was built.
                        var draft = block.DataContext as PositionGridRow ?? pos;
                        return (draft.Symbol, draft.Exchange);
                    });
                }, "Symbol", true,
                headerTextAlignment: Avalonia.Media.TextAlignment.Left,
                contentTextAlignment: Avalonia.Media.TextAlignment.Left);
        }

        /// <summary>
        /// Sets both the Header text and a HeaderTemplate. The template ignores the header value
        /// and rebuilds the label and help icon from the captured strings.
        /// </summary>
        private static DataGridTemplateColumn WithHeaderHelp(DataGridTemplateColumn column, string text, string helpText)
        {
            column.Header = text;
            column.HeaderTemplate = new FuncDataTemplate<object>((_, _) => CreateHeaderWithHelp(text, helpText));
            return column;
        }

        /// <summary>
        /// Right-aligned label followed by a 12x12 help icon.
        /// </summary>
        private static Control CreateHeaderWithHelp(string text, string helpText)
        {
            var panel = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            var label = new FxTextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = Avalonia.Media.TextAlignment.Right
            };
            label.SetForegroundKey("Brush.TextSecondary");
            label.SetFontSizeKey(FontKeys.Smallest);
            var icon = new GalvaRiaIcon(IconKeys.CommonHelp, "Brush.IconSecondary", "Brush.IconActive")
            {
                Width = 12,
                Height = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The tooltip is set on both the icon and the whole panel, so hovering over either the
            // label or the icon shows the help text.
            ToolTip.SetTip(icon, helpText);
            panel.Children.Add(label);
            panel.Children.Add(icon);
            ToolTip.SetTip(panel, helpText);
            return panel;
        }

        /// <summary>
        /// Bold, centred, secondary-colour text with an 8-unit horizontal margin, used for
        /// summary-row labels.
        /// </summary>
        private static FxTextBlock CreateSummaryText(string text)
        {
            var textBlock = new FxTextBlock
            {
                Text = text,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = Avalonia.Media.TextAlignment.Center,
                Margin = new Thickness(8, 0)
            };
            textBlock.SetForegroundKey("Brush.TextSecondary");
            return textBlock;
        }

        private static FxTextBlock CreateNumericCellText(string text, Avalonia.Media.IBrush? foreground = null)
        {
            var textBlock = new FxTextBlock
            {
                Text = text,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                TextAlignment = Avalonia.Media.TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0)
            };

            // With no brush given, the text follows the theme key "Brush.TextPrimary"; an explicit
            // brush is set directly instead.
            if (foreground is null)
                textBlock.SetForegroundKey("Brush.TextPrimary");
            else
                textBlock.Foreground = foreground;

            return textBlock;
        }

        /// <summary>
        /// Starts from an empty numeric cell and binds its text. A foreground binding is added only
        /// for a non-blank path; otherwise the primary-text theme colour stays.
        /// </summary>
        private static FxTextBlock CreateBoundCellText(string textPath, string? foregroundPath = null)
        {
            var textBlock = CreateNumericCellText(string.Empty);
            textBlock.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(textPath));
            if (!string.IsNullOrWhiteSpace(foregroundPath))
                textBlock.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding(foregroundPath));
            return textBlock;
        }

        /// <summary>
        /// Without innerMargin, this returns the bold text alone. With one, that margin replaces
        /// the default 8,0 and the text is wrapped in a Border that stretches across the cell.
        /// </summary>
        private static Control CreateBoundSummaryText(string textPath, Thickness? innerMargin = null)
        {
            var textBlock = CreateSummaryText(string.Empty);
            textBlock.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(textPath));
            if (innerMargin == null)
                return textBlock;

            textBlock.Margin = innerMargin.Value;
            return new Avalonia.Controls.Border
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                Child = textBlock
            };
        }

        #region 平仓操作

        /// <summary>按比例平仓（RatioClose1/2/3）</summary>
        private async System.Threading.Tasks.Task CloseByRatioAsync(PositionInfo pos, double ratio)
        {
            // The ratio applies to the closable quantity (Position minus Frozen), not to the total
            // position.
            int qty = GetCloseAvailableQuantity(pos);
            if (qty <= 0)
            {
                ShowCloseAvailableQuantityError();
                return;
            }
            // 按比例计算平仓数量（向下取整）
            int closeQty = (int)Math.Floor(qty * ratio);
            // Example: a closable quantity of 3 with ratio 0.25 gives floor(0.75) = 0, so an error
            // is shown instead of an empty order; 10 with 0.5 gives 5.
            if (closeQty <= 0)
            {
                ShowCloseRatioQuantityInsufficientError(ratio);
                return;
            }
            // The account check comes after the quantity checks, so quantity errors still appear
            // without an account; a missing account returns silently.
            if (CurrentAccount == null) return;

            // 比例平仓使用配置的比例平仓价格类型。
            var orderType = ConfigAccessor.GetProperty<TradeSettingsConfig, OrderType>(
                settings => settings.DefaultPrice.RatioClosePriceType);

            // The operation name carries the ratio as a whole-number percentage via P0, for
            // example 0.5 becomes 50 percent.
            await ClosePositionAsync(pos, closeQty, orderType, $"平仓{ratio:P0}", true);
        }

        /// <summary>
        /// Only the exact mode string "该合约默认手数" selects the per-variety default, with the variety
        /// derived from the symbol and exchange. Any other mode gives the closable quantity,
        /// floored at 1; for example, Position 5 with Frozen 5 gives 1, not 0.
        /// </summary>
        private static int ComputePositionFillQty(PositionInfo pos)
        {
            var defaultQtySettings = ConfigAccessor.Get<TradeSettingsConfig>().DefaultQuantity;
            if (defaultQtySettings.PositionFillMode == "该合约默认手数")
            {
                // 持仓填入模式：该合约默认手数
                var code = new Code_F(pos.Symbol, pos.Exchange);
                var varietyCode = code.GetVarietyCode();
                if (defaultQtySettings.TryGetVarietyDefaultQuantity(pos.ProductClass, varietyCode, out var varietyDefaultQty))
                    return varietyDefaultQty;
                else
                    return 1; // 未配置时降级为1手
            }
            else
            {
                // 默认=全部可平仓
                return Math.Max(1, pos.Position - pos.Frozen);
            }
        }

        /// <summary>平仓动作入口：弹出「指定价平仓」「对价平仓」等菜单的回调。</summary>
        private async System.Threading.Tasks.Task CloseAtPriceAsync(OrderType orderType)
        {
            // Acts on the grid's selected row; if nothing is selected, or the selection is not a
            // PositionGridRow, it does nothing.
            if (_grid!.SelectedItem is not PositionGridRow pos) return;
            var p = pos.Data;
            int qty = GetCloseAvailableQuantity(p);
            if (qty <= 0)
            {
                ShowCloseAvailableQuantityError();
                return;
            }
            if (CurrentAccount == null) return;

            // A Limit close opens the specified-price dialog with the closable quantity instead of
            // sending an order directly.
            if (orderType == OrderType.Limit)
            {
                await ShowSpecifiedClosePriceDialogAsync(p, qty);
                return;
            }

            await ClosePositionAsync(p, qty, orderType, GetCloseAtPriceOperationLabel(orderType));
        }

        /// <summary>
        /// Maps the order type to the operation name passed for reporting; any unlisted type falls
        /// back to the generic "平仓".
        /// </summary>
        private static string GetCloseAtPriceOperationLabel(OrderType orderType)
        {
            return orderType switch
            {
                OrderType.CounterParty => "对价平仓",
                OrderType.Middle => "中间价平仓",
                OrderType.OverPrice => "超价平仓",
                OrderType.Market => "涨跌停价平仓",
                OrderType.Limit => "指定价平仓",
                _ => "平仓"
            };
        }

        /// <summary>
        /// Exceptions from an async void handler cannot be awaited by the caller, so every failure
        /// in this handler is caught and logged here.
        /// </summary>
        private async void OnGridDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
        {
            try
            {
                // Double-tap close is ignored unless quick close is enabled in the general trade
                // settings.
                if (!ConfigAccessor.GetProperty<TradeSettingsConfig, bool>(
                        settings => settings.General.EnableDoubleClickPositionQuickClose))
                {
                    return;
                }

                if (_grid!.SelectedItem is not PositionGridRow pos) return;
                var p = pos.Data;
                int qty = GetCloseAvailableQuantity(p);
                if (qty <= 0)
                {
                    ShowCloseAvailableQuantityError();
                    return;
                }

                if (CurrentAccount == null) return;

                // Snapshot of the version taken before the confirmation dialog, which may stay
                // open for a while.
                int accountVersion = System.Threading.Volatile.Read(ref _closeAccountVersion);

                if (ConfigAccessor.GetProperty<TradeSettingsConfig, bool>(
                        settings => settings.General.ConfirmDoubleClickOrderActions))
                {
                    var owner = TopLevel.GetTopLevel(this) as Avalonia.Controls.Window;
                    // Without a window owner, the dialog cannot be shown and the close is
                    // abandoned.
                    if (owner == null) return;
                    var sideText = p.PosSide == PosSide.Long ? "多头" : "空头";
                    var confirmed = await OrderConfirmDialog.ShowPositionCloseAsync(
                        owner, p.Symbol, sideText);
                    if (!confirmed) return;
                }

                // If the version changed while the dialog was awaited, the close is dropped and no
                // order is sent.
                if (accountVersion != System.Threading.Volatile.Read(ref _closeAccountVersion))
                    return;

                // The order type is left null, so ClosePositionAsync uses the configured
                // ClosePriceType.
                await ClosePositionAsync(p, qty, operationName: "双击平仓");
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("[PositionWidget] OnGridDoubleTapped failed: " + ex);
            }
        }

        /// <summary>执行平仓操作</summary>
        /// <param name="forceOrderType">指定平仓类型，为null时使用配置的平仓价格类型</param>
        private async System.Threading.Tasks.Task ClosePositionAsync(PositionInfo pos, int qty, OrderType? forceOrderType = null, string? operationName = null, bool reportCbas = true)
        {
            // Repeated here because callers pass their own quantity, such as the ratio-computed
            // one.
            if (qty <= 0)
            {
                ShowCloseAvailableQuantityError();
                return;
            }

            // The version is read before any await and is passed with the account to
            // SendPositionCloseOrdersAsync.
            int capturedAccountVersion = System.Threading.Volatile.Read(ref _closeAccountVersion);
            // The account is resolved from the position itself; a null result aborts without a
            // toast.
            var account = ResolvePositionCloseAccount(pos);
            if (account == null) return;

            // 平仓方向：多头平仓用卖出，空头平仓用买入
            var posDirection = pos.PosSide == PosSide.Long ? OrderSide.Sell : OrderSide.Buy;

            // 确定报价类型：优先使用传入的类型，否则从配置读取
            var orderType = forceOrderType ?? ConfigAccessor.GetProperty<TradeSettingsConfig, OrderType>(
                settings => settings.DefaultPrice.ClosePriceType);
            // The account ID tags every error toast from this close.
            var acctTag = account.AccountID;
            // Reporting happens before price resolution, so the operation is recorded even if the
            // close then fails; a null name is reported as "平仓".
            if (reportCbas)
                TradeCbas.ReportPositionOperation(operationName ?? "平仓", orderType);
            try
            {
                // If no price can be resolved for this order type, the toast names the symbol and
                // the order type's description, and nothing is sent.
                if (!TryResolvePositionClosePrice(pos, posDirection, orderType, out var calPrice))
                {
                    TradeOperationHelper.ShowErrorToast(
                        "平仓委托失败",
                        "原因：" + pos.Symbol + orderType.GetEnumDescription() + "行情获取失败",
                        acctTag);
                    return;
                }

                var res = await SendPositionCloseOrdersAsync(pos, account, capturedAccountVersion, qty, calPrice);

                // An error result is shown to the user, and the order list is refreshed only on
                // success.
                if (res.IsError)
                {
                    TradeOperationHelper.ShowErrorToast("平仓委托失败", "原因：" + res.ErrorMsg, acctTag);
                    return;
                }

                TriggerOrderListRefresh();
            }
            catch (Exception ex)
            {
                // Exceptions from price resolution or from sending go to the shared trade error
                // handler; reporting runs outside the try.
                TradeOperationHelper.HandleTradeError("平仓委托", ex, acctTag);
            }
        }

        private static int GetCloseAvailableQuantity(PositionInfo? position)
        {
            // A null position gives 0, and the result is clamped at 0; for example, Position 3
            // with Frozen 5 gives 0.
            return position == null ? 0 : Math.Max(0, position.Position - position.Frozen);
        }

        private void ShowCloseAvailableQuantityError()
        {
            // The toast is tagged with CurrentAccount's ID, which is null when no account is set.
            var acctTag = CurrentAccount?.AccountID;
            TradeOperationHelper.ShowErrorToast("平仓失败", "原因：平仓可用数量必须大于0", acctTag);
        }

        private void ShowCloseRatioQuantityInsufficientError(double ratio)
        {
            var acctTag = CurrentAccount?.AccountID;
            // The ratio appears in the message in P0 format, matching the label used by the ratio
            // close.
            TradeOperationHelper.ShowErrorToast(
                "平仓失败",
                $"原因：当前可用手数不足，无法执行平仓{ratio:P0}",
                acctTag);
        }
        #endregion
    }
}
