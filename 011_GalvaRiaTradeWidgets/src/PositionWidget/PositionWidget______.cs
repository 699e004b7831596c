/*
 * Builds the cell, header and summary controls for the position grid, and carries out position
 * closing. The column builders make text blocks bound by member name to PositionGridRow, and show
 * summary rows as blank cells or as a bold label. The ratio, price-type and double-click close
 * paths each take the closeable quantity as position minus frozen and check it and the current
 * account. They then pass into ClosePositionAsync, which picks the opposite side and a price type,
 * reports the operation, resolves a price and sends the orders. Failures appear as error toasts
 * tagged with the current account ID.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Business.TradeSettings;
using GalvaRia.CompositeControl;
using GalvaRia.Interface.Configuration;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.Trade.Widgets.Common.Controls;
using GalvaRia.Trade.Widgets.Common.Formatting;
using GalvaRia.Trade.Widgets.Common.Grid;
using GalvaRia.Trade.Widgets.Common.Layout;
using GalvaRia.Trade.Widgets.ThreeKeyOrderWidget;
using GalvaRia.UI;
using Avalonia.Styling;

namespace GalvaRia.Trade.Widgets.PositionWidget
{
    /// <summary>
    /// 仓位组件。
    /// </summary>
    public partial class PositionWidget
    {
        /// <summary>构建商品套利持仓专属列。</summary>
        private void AddArbitrageColumns()
        {
            // The symbol column is the only column here that checks for a summary row; for that
            // row it shows the bound SummaryLabel with the operation-column inner margin instead
            // of the symbol.
            _grid.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
                "合约号",
                OperationColumnDefaultWidth,
                110,
                pos =>
                {
                    // A null row gets an empty text block, so the template never binds against
                    // missing data.
                    if (pos == null)
                        return new FxTextBlock();
                    if (IsSummaryRow(pos))
                        return CreateBoundSummaryText(nameof(PositionGridRow.SummaryLabel), OperationColumnSummaryInnerMargin);
                    var sym = TradeColumnFactory.PrimaryText(string.Empty);
                    sym.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(PositionGridRow.Symbol)));
                    return sym;
                },
                nameof(PositionGridRow.Symbol),
                true, null, TextAlignment.Left, null, TextAlignment.Left));
            // The side text and its brush are both bound, so a long or short row takes its colour
            // from SideBrush rather than from the theme default.
            _grid.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
                "多空",
                45,
                40,
                _ =>
                {
                    var side = TradeColumnFactory.PrimaryText(string.Empty);
                    side.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(PositionGridRow.SideText)));
                    side.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding(nameof(PositionGridRow.SideBrush)));
                    return side;
                },
                nameof(PositionGridRow.PosSide),
                true, null, null, null, TextAlignment.Center));
            // Goes through Col, which treats Position as numeric and so right-aligns it.
            _grid.Columns.Add(Col("份数", nameof(PositionInfo.Position), 55));
            // The cell shows the preformatted PriceDiffText, while the member path passed to the
            // column is the nested PosArbiInfo.PriceDiff, so the displayed string and that path
            // differ.
            _grid.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
                "入市价差",
                OptionDollarGreekColumnWidth,
                70,
                _ => CreateBoundCellText(nameof(PositionGridRow.PriceDiffText)),
                $"{nameof(PositionGridRow.PosArbiInfo)}.{nameof(PositionArbiInfo.PriceDiff)}",
                true, null, TextAlignment.Right, null, TextAlignment.Right));
            // Binds both the formatted float-profit text and its brush, so gains and losses are
            // coloured by the row; the column path is DropIncomeFloat, not the displayed text.
            _grid.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
                "实时盈亏",
                OptionDollarGreekColumnWidth,
                70,
                _ => CreateBoundCellText(nameof(PositionGridRow.FloatProfitText), nameof(PositionGridRow.FloatProfitBrush)),
                nameof(PositionGridRow.DropIncomeFloat),
                true, null, TextAlignment.Right, null, TextAlignment.Right));
            _grid.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
                "可用",
                50,
                40,
                _ => CreateBoundCellText(nameof(PositionGridRow.AvailableQuantity)),
                nameof(PositionGridRow.AvailableQuantity),
                true, null, TextAlignment.Right, null, TextAlignment.Right));
            _grid.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
                "保证金",
                OptionDollarGreekColumnWidth,
                70,
                _ => CreateBoundCellText(nameof(PositionGridRow.MarginText)),
                nameof(PositionInfo.Margin),
                true, null, TextAlignment.Right, null, TextAlignment.Right));
            _grid.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
                "投保",
                55,
                45,
                _ =>
                {
                    var hedge = TradeColumnFactory.PrimaryText(string.Empty);
                    hedge.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(PositionGridRow.HedgeFlagText)));
                    return hedge;
                },
                nameof(PositionGridRow.HedgeFlag),
                true, null, null, null, TextAlignment.Center));
        }

        /// <summary>
        /// Generic column factory keyed by a member path: the numeric paths listed below get a
        /// bound numeric cell and right alignment, and any other path gets a left-aligned primary
        /// text cell.
        /// </summary>
        private static Avalonia.Controls.DataGridColumn Col(string header, string path, double w)
        {
            // Only Position, TodayPositon and TodayEnablePosition count as numeric; every other
            // path falls through to false.
            bool isNumericColumn = path switch
            {
                nameof(PositionInfo.Position) => true,
                nameof(PositionInfo.TodayPositon) => true,
                nameof(PositionInfo.TodayEnablePosition) => true,
                _ => false
            };
            var horizontal = isNumericColumn ? TextAlignment.Right : TextAlignment.Left;

            // The second width argument is always the requested width minus 10, e.g. w = 55 gives
            // 45.
            return CreateTradeTemplateColumn<PositionGridRow>(
                header,
                w,
                w - 10,
                pos =>
                {
                    // Summary rows and null rows get an empty block, so these columns stay blank
                    // on the summary line.
                    if (pos == null || IsSummaryRow(pos))
                        return new FxTextBlock();
                    // isNumericColumn and path are captured by the lambda, so each built cell
                    // keeps the decision made when the column was created.
                    if (isNumericColumn)
                        return CreateBoundCellText(path);
                    var text = TradeColumnFactory.PrimaryText(string.Empty);
                    text.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(path));
                    return text;
                },
                path,
                true, null, horizontal, null, horizontal);
        }

        /// <summary>
        /// Symbol column whose text is wrapped by AttachContractLink, which is handed a callback
        /// returning the row's symbol and exchange.
        /// </summary>
        private Avalonia.Controls.DataGridColumn ContractCol(string header, double w)
        {
            return CreateTradeTemplateColumn<PositionGridRow>(
                header,
                w,
                w - 10,
                pos =>
                {
                    if (pos == null || IsSummaryRow(pos))
                        return new FxTextBlock();

                    var block = TradeColumnFactory.PrimaryText(string.Empty);
                    block.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(PositionGridRow.Symbol)));

                    return AttachContractLink(block, () =>
                    {
                        // The callback reads the block's DataContext at the moment it runs, so a
                        // cell whose DataContext has changed since the template was built reports
                        // the current row; it falls back to the row the template was created for.
                        var row = block.DataContext as PositionWidget.PositionGridRow ?? pos;
                        return (row.Symbol, row.Exchange);
                    });
                },
                nameof(PositionGridRow.Symbol),
                true, null, TextAlignment.Left, null, TextAlignment.Left);
        }

        /// <summary>
        /// Sets the plain header text and also replaces the header template with a
        /// text-plus-help-icon control; the same column instance is returned for chaining.
        /// </summary>
        private static DataGridTemplateColumn WithHeaderHelp(DataGridTemplateColumn column, string text, string helpText)
        {
            column.Header = text;
            column.HeaderTemplate = new FuncDataTemplate<object>((_, _) => CreateHeaderWithHelp(text, helpText));
            return column;
        }

        /// <summary>
        /// The panel is right-aligned to match right-aligned numeric headers.
        /// </summary>
        private static Control CreateHeaderWithHelp(string text, string helpText)
        {
            var panel = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };

            var headerText = new FxTextBlock
            {
                Text = text,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                TextAlignment = TextAlignment.Right
            };
            headerText.SetForegroundKey(ThemeKeys.Brush.TextSecondary);
            headerText.SetFontSizeKey(FontKeys.Smallest);

            var help = new GalvaRiaIcon(FigmaIconKeys.CommonHelp24, ThemeKeys.Brush.IconSecondary, ThemeKeys.Brush.IconActive)
            {
                Width = 12,
                Height = 12,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            // The tip is attached to both the icon and the whole panel, so hovering either the
            // text or the icon shows the help.
            ToolTip.SetTip(help, helpText);

            panel.Children.Add(headerText);
            panel.Children.Add(help);

            ToolTip.SetTip(panel, helpText);
            return panel;
        }

        /// <summary>
        /// Bold, centred, secondary-colour text with horizontal padding of 8, used for summary-row
        /// labels.
        /// </summary>
        private static FxTextBlock CreateSummaryText(string text)
        {
            var tb = new FxTextBlock
            {
                Text = text,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(8, 0)
            };
            tb.SetForegroundKey(ThemeKeys.Brush.TextSecondary);
            return tb;
        }

        /// <summary>
        /// With no brush given, the foreground comes from the theme key and so follows theme
        /// changes; a given brush is set directly as a fixed value.
        /// </summary>
        private static FxTextBlock CreateNumericCellText(string text, IBrush? foreground = null)
        {
            var tb = new FxTextBlock
            {
                Text = text,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Thickness(8, 0)
            };

            if (foreground == null)
            {
                tb.SetForegroundKey(ThemeKeys.Brush.TextPrimary);
            }
            else
            {
                tb.Foreground = foreground;
            }

            return tb;
        }

        /// <summary>
        /// Starts from an empty numeric cell and binds its text; when a foreground path is
        /// supplied, that binding replaces the theme-key foreground set in CreateNumericCellText.
        /// </summary>
        private static FxTextBlock CreateBoundCellText(string textPath, string? foregroundPath = null)
        {
            var tb = CreateNumericCellText(string.Empty);
            tb.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(textPath));
            if (!string.IsNullOrWhiteSpace(foregroundPath))
            {
                tb.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding(foregroundPath!));
            }

            return tb;
        }

        /// <summary>
        /// Without a margin the bound text is returned as is; with one, the margin goes on the text
        /// and the text is wrapped in a stretched Border.
        /// </summary>
        private static Control CreateBoundSummaryText(string textPath, Thickness? innerMargin = null)
        {
            var tb = CreateSummaryText(string.Empty);
            tb.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(textPath));
            if (innerMargin == null)
                return tb;
            tb.Margin = innerMargin.Value;
            return new Border
            {
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Child = tb
            };
        }

        /// <summary>
        /// Closes a fraction of the closeable quantity, rounded down, using the configured
        /// ratio-close price type.
        /// </summary>
        private async Task CloseByRatioAsync(PositionInfo pos, double ratio)
        {
            int closeableQuantity = GetCloseAvailableQuantity(pos);
            if (closeableQuantity <= 0)
            {
                ShowCloseAvailableQuantityError();
                return;
            }

            // Floor rounding can reduce small positions to zero: 7 closeable at 0.5 gives 3, but 5
            // closeable at 0.1 gives floor(0.5) = 0, which triggers the insufficient-quantity
            // toast.
            int ratioQty = (int)Math.Floor(closeableQuantity * ratio);
            if (ratioQty <= 0)
            {
                ShowCloseRatioQuantityInsufficientError(ratio);
                return;
            }
            if (CurrentAccount == null) return;

            var priceType = ConfigAccessor.GetProperty<GalvaRia.Business.TradeSettings.TradeSettingsConfig, OrderType>(
                settings => settings.DefaultPrice.RatioClosePriceType);
            // The operation label embeds the ratio as a whole percent, e.g. 0.5 becomes 50 %.
            await ClosePositionAsync(pos, ratioQty, priceType, $"平仓{ratio:P0}");
        }

        /// <summary>
        /// When the fill mode equals the literal compared below, the variety default from settings
        /// is returned, or 1 if none is configured; otherwise the result is position minus frozen
        /// with a floor of 1, e.g. 10 and 3 give 7, and 2 and 2 give 1.
        /// </summary>
        private static int ComputePositionFillQty(PositionInfo pos)
        {
            var q = ConfigAccessor.Get<TradeSettingsConfig>().DefaultQuantity;
            if (q.PositionFillMode == "该合约默认手数")
            {
                var code = new Code_F(pos.Symbol, pos.Exchange);
                var variety = code.GetVarietyCode();
                if (q.TryGetVarietyDefaultQuantity(pos.ProductClass, variety, out var d))
                    return d;
                return 1;
            }
            return Math.Max(1, pos.Position - pos.Frozen);
        }

        /// <summary>
        /// Acts on the currently selected grid row and closes its whole closeable quantity at the
        /// requested price type.
        /// </summary>
        private async Task CloseAtPriceAsync(OrderType orderType)
        {
            if (_grid.SelectedItem is not PositionGridRow row)
                return;
            var pos = row.Data;
            int closeableQuantity = GetCloseAvailableQuantity(pos);
            if (closeableQuantity <= 0)
            {
                ShowCloseAvailableQuantityError();
                return;
            }
            if (CurrentAccount == null) return;

            // A specified price cannot be sent directly, so it opens the price dialog with the
            // closeable quantity and returns without sending an order here.
            if (orderType == OrderType.Specified)
            {
                await ShowSpecifiedClosePriceDialogAsync(pos, closeableQuantity);
                return;
            }

            await ClosePositionAsync(pos, closeableQuantity, orderType, GetCloseAtPriceOperationLabel(orderType));
        }

        /// <summary>
        /// Maps the price type to the label used when reporting the operation; any unlisted type
        /// falls back to a generic close label.
        /// </summary>
        private static string GetCloseAtPriceOperationLabel(OrderType orderType)
        {
            return orderType switch
            {
                OrderType.CounterParty => "对价平仓",
                OrderType.MiddlePrice => "中间价平仓",
                OrderType.SuperPrice => "超价平仓",
                OrderType.HitLimit => "涨跌停价平仓",
                OrderType.Specified => "指定价平仓",
                _ => "平仓"
            };
        }

        /// <summary>
        /// The handler is async void, so an exception escaping it would not reach any awaiting
        /// caller; the catch logs every exception instead.
        /// </summary>
        private async void OnGridDoubleTapped(object? sender, TappedEventArgs e)
        {
            try
            {
                // Does nothing unless double-click quick close is enabled in trade settings.
                if (!ConfigAccessor.GetProperty<GalvaRia.Business.TradeSettings.TradeSettingsConfig, bool>(settings =>
                        settings.General.EnableDoubleClickPositionQuickClose))
                    return;

                if (_grid.SelectedItem is not PositionGridRow row)
                    return;

                var pos = row.Data;
                int qty = GetCloseAvailableQuantity(pos);
                if (qty <= 0)
                {
                    ShowCloseAvailableQuantityError();
                    return;
                }
                if (CurrentAccount == null) return;

                // When confirmation is enabled, a dialog needs a Window owner; if the top level is
                // not a Window, the close is silently dropped.
                if (ConfigAccessor.GetProperty<GalvaRia.Business.TradeSettings.TradeSettingsConfig, bool>(settings =>
                        settings.General.ConfirmDoubleClickOrderActions))
                {
                    if (TopLevel.GetTopLevel(this) is not Window owner)
                        return;

                    string? sideForConfirm = pos.PosSide == PosSide.Long ? "多头" : "空头";
                    bool confirmed = await OrderConfirmDialog.ShowPositionCloseAsync(owner, pos.Symbol, sideForConfirm);

                    if (!confirmed)
                        return;
                }

                // Sends the full closeable quantity with the configured default close price type,
                // because no order type is forced.
                await ClosePositionAsync(pos, qty, operationName: "双击平仓");
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("[PositionWidget] OnGridDoubleTapped failed: " + ex);
            }
        }

        /// <summary>
        /// Shared close path: validates the quantity and account, chooses the opposite order side,
        /// resolves a price, sends the orders and refreshes the order list on success.
        /// </summary>
        private async Task ClosePositionAsync(
            PositionInfo pos,
            int qty,
            OrderType? forceOrderType = null,
            string? operationName = null,
            bool reportCbas = true)
        {
            // Repeats the quantity check so that callers passing a raw quantity still get the same
            // toast for zero or negative values.
            if (qty <= 0)
            {
                ShowCloseAvailableQuantityError();
                return;
            }

            if (CurrentAccount == null) return;

            // Closing a long sells and closing a short buys.
            var side = pos.PosSide == PosSide.Long ? OrderSide.Sell : OrderSide.Buy;
            var orderType = forceOrderType
                ?? ConfigAccessor.GetProperty<GalvaRia.Business.TradeSettings.TradeSettingsConfig, OrderType>(
                    settings => settings.DefaultPrice.ClosePriceType);
            // The account ID is captured before any await, so toasts are tagged with the account
            // that was current when the close started.
            string? acctTag = CurrentAccount?.AccountID;
            // The report is made before the order is sent, so it is recorded even if price
            // resolution or sending later fails.
            if (reportCbas)
                TradeCbas.ReportPositionOperation(operationName ?? "平仓", orderType);

            try
            {
                // If no price can be resolved for the chosen type, the average holding price is
                // used and the source is marked as specified.
                if (!TryResolvePositionClosePrice(pos, side, orderType, out double price, out OrderType priceSource))
                {
                    price = pos.HoldAvgPrice;
                    priceSource = OrderType.Specified;
                }

                var result = await SendPositionCloseOrdersAsync(
                    pos,
                    qty,
                    price,
                    priceSource);

                // An error result shows a toast and skips the order-list refresh; thrown
                // exceptions are handled separately in the catch below.
                if (result.IsError)
                {
                    TradeOperationHelper.ShowErrorToast("平仓委托失败", "原因：" + result.ErrorMsg, acctTag);
                    return;
                }

                TriggerOrderListRefresh();
            }
            catch (Exception ex)
            {
                TradeOperationHelper.HandleTradeError("平仓委托", ex, acctTag);
            }
        }

        /// <summary>
        /// Frozen quantity is excluded and the result is clamped at zero, e.g. position 5 with 8
        /// frozen gives 0; a null position also gives 0.
        /// </summary>
        private static int GetCloseAvailableQuantity(PositionInfo? position)
        {
            if (position == null)
                return 0;

            return Math.Max(0, position.Position - position.Frozen);
        }

        private void ShowCloseAvailableQuantityError()
        {
            string? acctTag = CurrentAccount?.AccountID;
            TradeOperationHelper.ShowErrorToast("平仓失败", "原因：平仓可用数量必须大于0", acctTag);
        }

        /// <summary>
        /// The toast message shows the ratio as a whole percent, in the same format as the close
        /// operation label.
        /// </summary>
        private void ShowCloseRatioQuantityInsufficientError(double ratio)
        {
            string? acctTag = CurrentAccount?.AccountID;
            TradeOperationHelper.ShowErrorToast("平仓失败", $"原因：当前可用手数不足，无法执行平仓{ratio:P0}", acctTag);
        }
    }
}
