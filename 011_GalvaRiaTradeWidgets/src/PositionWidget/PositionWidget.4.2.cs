/*
 * Builds and sends the close, reverse and option exercise requests for a position in the position
 * list. The close paths first resolve a price with TryResolvePositionClosePrice. They then pass
 * quantity, price and order type to SendPositionCloseOrderWithToastAsync, which calls
 * SendPositionCloseOrdersAsync to turn the close into one or more order arguments and send them in
 * sequence. The specified-price dialog validates its price against the quote's limit prices
 * captured when it opens, and sends a limit order only after the window closes with confirmation.
 * Exercise requests split Shanghai positions into today and yesterday parts, and send failures are
 * reported as toasts tagged with the account ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Business.TradeSettings;
using GalvaRia.Business.Common;
using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.Model.Quote;
using GalvaRia.Logging;
using GalvaRia.CompositeControl.TradeControl;
using GalvaRia.UI;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.Trade.Widgets.Common.Formatting;
using GalvaRia.Trade.Widgets.ThreeKeyOrderWidget;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Trade.Widgets.PositionWidget
{
    public partial class PositionWidget : TradeWidgetBase, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelMenuContributor
    {
        /// <summary>弹窗指定价格平仓</summary>
        private async Task ShowSpecifiedClosePriceDialogAsync(PositionInfo pos, int qty)
        {
            // Returns without showing any dialog when the position is null, the quantity is not
            // positive or no account is logged in.
            if (pos == null || qty <= 0 || CurrentAccount == null) return;

            // A long position is closed by selling and a short one by buying; every close path
            // below repeats this rule.
            OrderSide closeSide = pos.PosSide == PosSide.Long ? OrderSide.Sell : OrderSide.Buy;
            // The reference price is the opponent-side quote. When it cannot be resolved, or is
            // non-positive or NaN, the holding average price takes its place, and that average can
            // itself be zero.
            if (!TryResolvePositionClosePrice(pos, closeSide, OrderType.Opponent, out var defaultPrice, out _) ||
                defaultPrice <= 0 || double.IsNaN(defaultPrice))
                defaultPrice = pos.HoldAvgPrice;

            // The tick size is used both as the spinner step and as the minimum, so the field
            // cannot go below one tick.
            var minTick = GetPositionMinTick(pos);
            // The limits are read once, when the dialog opens, and the validator compares against
            // these captured values rather than live quotes.
            var priceLimits = ResolvePositionPriceLimits(pos);
            var priceField = new PriceInputField(string.Empty, fieldWidth: 36, labelWidth: 15, spinnerWidth: 20)
            {
                MinTick = minTick,
                Min = minTick
            };
            // Example: with a reference price of 0 and a tick of 0.2, the field starts at 0.2.
            priceField.Value = defaultPrice <= 0 ? minTick : (decimal)defaultPrice;
            priceField.RoundToTickOnLostFocus = false;
            priceField.EnableTypePopup = false;
            // The validator returns null for an acceptable price and a message otherwise; the
            // confirm handler's Validate call depends on it.
            priceField.PriceValidator = price => GetPriceLimitValidationMessage(price, priceLimits.PriceUpperLimit, priceLimits.PriceLowerLimit);
            priceField.Height = 36;
            priceField.MinWidth = 140;

            // The security is resolved only so that the reference price is formatted with the
            // contract's own precision.
            var sec = TradeSecurityResolver.Resolve(pos.Symbol, pos.Exchange);
            string sideLabel = pos.PosSide == PosSide.Long ? "卖 平仓" : "买 平仓";
            // Selling to close uses the fall brush and buying to close uses the rise brush,
            // matching the side label above.
            var sideBrush = pos.PosSide == PosSide.Long
                ? Themes.Brushes["Brush.DataFall"]
                : Themes.Brushes["Brush.DataRise"];

            var infoPanel = new FxStackPanel { Spacing = 6 };
            AppendInfoRow(infoPanel, "合约：", pos.Symbol, null);
            AppendInfoRow(infoPanel, "", sideLabel, sideBrush);
            AppendInfoRow(infoPanel, "委托量：", $"{qty} 手", null);
            // A non-positive reference price is shown as "--" instead of a formatted number.
            AppendInfoRow(infoPanel, "参考价：", defaultPrice <= 0 ? "--" :
                TradeNumericFormat.Format(defaultPrice, TradeFieldKind.Price, sec), null);

            var priceRow = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(0, 8, 0, 0)
            };
            priceRow.Children.Add(new FxTextBlock
            {
                Text = "平仓价：",
                Foreground = Themes.Brushes["Brush.TextSecondary"],
                Width = 56,
                VerticalAlignment = VerticalAlignment.Center
            });
            priceRow.Children.Add(priceField);

            var centerStack = new FxStackPanel { Spacing = 0 };
            centerStack.Children.Add(priceRow);

            var btnConfirm = new FxButton
            {
                Content = "确认平仓",
                Variant = GalvaRiaButtonVariant.Primary,
                Size = GalvaRiaControlSize.Default,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            var btnCancel = new FxButton
            {
                Content = "取消",
                Variant = GalvaRiaButtonVariant.Outlined,
                Size = GalvaRiaControlSize.Default,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            var buttonRow = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };
            buttonRow.Children.Add(btnConfirm);
            buttonRow.Children.Add(btnCancel);

            var content = new FxStackPanel { Spacing = 0 };
            content.Margin = new Thickness(16, 14, 16, 12);
            content.MinWidth = 260;
            content.Children.Add(infoPanel);
            content.Children.Add(centerStack);
            content.Children.Add(buttonRow);

            // The window is created without a parent, so CenterOwner only has an owner to centre
            // on when ShowDialog below supplies one.
            var win = new GalvaRiaWindow(
                title: "指定价平仓 - " + pos.Symbol,
                content: content,
                width: 292,
                height: 238,
                closeMode: GalvaRiaWindowCloseMode.Default,
                showAcrylicBackground: false,
                parentWindow: null)
            {
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                TitleAlignment = GalvaRiaWindowTitleAlignment.Left,
                TitleBarBottomBorderThickness = 0,
                ShowMinimizeButton = false,
                ShowMaximizeButton = false,
                ShowCloseButton = true,
                ShowWindowInTaskbar = false,
                AllowWindowResize = false
            };
            win.SetWindowBackgroundKey("Brush.SurfaceTertiary");

            var actionTracker = TradeControlActionTracker.Attach(win, "持仓列表");

            win.Closed += (_, _) => priceField.Focus();

            btnCancel.Click += (_, _) => win.Close();

            // Shared by the handlers below. Only the confirm button sets it, and only after
            // validation passes. Closing through Cancel, Escape or the title-bar close button
            // therefore sends nothing.
            bool confirmed = false;
            btnConfirm.Click += (_, _) =>
            {
                // An invalid price leaves the dialog open and confirmed still false.
                if (!priceField.Validate()) return;
                confirmed = true;
                win.Close();
            };

            // Once the dialog has closed, a confirmed price is sent as a limit close order.
            win.Closed += (_, _) =>
            {
                // The send is fire-and-forget, so this method does not wait for the order result,
                // which arrives as a toast. The field's decimal value is converted to double, and
                // the order type is always Limit.
                if (confirmed)
                    _ = SendPositionCloseOrderWithToastAsync(pos, qty, (double)priceField.Value, OrderType.Limit, "指定价平仓");
            };

            priceField.ValueChanged += newVal =>
            {
                if (defaultPrice > 0)
                {
                    infoPanel.Children.Clear();
                    AppendInfoRow(infoPanel, "合约：", pos.Symbol, null);
                    AppendInfoRow(infoPanel, "", sideLabel, sideBrush);
                    AppendInfoRow(infoPanel, "委托量：", $"{qty} 手", null);
                    AppendInfoRow(infoPanel, "参考价：", TradeNumericFormat.Format(defaultPrice, TradeFieldKind.Price, sec), null);
                }
            };

            // Enter goes through the confirm button's Click event so that the same validation
            // runs. Escape closes the window without confirming.
            priceField.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter && btnConfirm.IsEnabled)
                {
                    btnConfirm.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    win.Close();
                    e.Handled = true;
                }
            };

            // When there is a Window ancestor, the dialog is modal and this method awaits its
            // closing. Otherwise it is shown modeless and the method returns at once. In both
            // cases the Closed handler still sends a confirmed order.
            var topLevel = TopLevel.GetTopLevel(this) as Window;
            if (topLevel != null)
                await win.ShowDialog(topLevel);
            else
                win.Show();
        }

        /// <summary>平上海老仓</summary>
        private async Task CloseShanghaiYesterdayPositionAsync()
        {
            // Acts on the grid's current selection and does nothing when no row is selected or no
            // account is logged in.
            if (_grid.SelectedItem is not PositionGridRow row || CurrentAccount == null) return;
            var pos = row.Data;
            string acctTag = CurrentAccount?.AccountID;

            // Only SHFE and INE positions qualify; any other exchange gets an error toast and no
            // order.
            bool isShanghaiExchange = pos.Exchange == Exchange_F.SHFE || pos.Exchange == Exchange_F.INE;
            if (!isShanghaiExchange)
            {
                TradeOperationHelper.ShowErrorToast(
                    "平上海老仓失败",
                    "原因：非上海市场合约，不能进行平上海老仓操作",
                    acctTag);
                return;
            }

            // Example: a position of 10 with 2 frozen and 3 available today gives 10 − 2 − 3 = 5
            // yesterday lots.
            int qty = GetShanghaiYesterdayAvailableQuantity(pos);
            if (qty <= 0)
            {
                TradeOperationHelper.ShowErrorToast(
                    "平上海老仓失败",
                    "原因：昨仓可用数量必须大于0",
                    acctTag);
                return;
            }

            var closeSide = pos.PosSide == PosSide.Long ? OrderSide.Sell : OrderSide.Buy;
            var orderType = ConfigAccessor.GetProperty<TradeSettingsConfig, OrderType>(settings => settings.DefaultPrice.ClosePriceType);

            // When this succeeds, the submit type is always Limit and the price is the resolved
            // quote, even when the configured type was not Limit.
            if (!TryResolvePositionClosePrice(pos, closeSide, orderType, out double price, out var submitOrderType))
            {
                TradeOperationHelper.ShowErrorToast(
                    "平上海老仓失败",
                    "原因：" + pos.Symbol + orderType.GetEnumDescription() + "行情获取失败",
                    acctTag);
                return;
            }

            // The forced Close offset sends a single order for the yesterday quantity instead of
            // letting the trade helper build the parts.
            await SendPositionCloseOrderWithToastAsync(pos, qty, price, submitOrderType, "平上海老仓", Offset.Close);
        }


        /// <summary>
        /// Reports the operation, sends the close, then shows an error toast or refreshes the order
        /// list. Exceptions go to HandleTradeError. Success shows no toast here.
        /// </summary>
        private async Task SendPositionCloseOrderWithToastAsync(
            PositionInfo pos, int qty, double price, OrderType orderType, string operationName, Offset? forceOffset = null)
        {
            string acctTag = CurrentAccount?.AccountID;
            try
            {
                // Reporting happens before sending, so attempts that fail are reported as well.
                TradeCbas.ReportPositionOperation(operationName, orderType);

                var result = await SendPositionCloseOrdersAsync(pos, qty, price, orderType, forceOffset);
                if (result.IsError)
                {
                    TradeOperationHelper.ShowErrorToast(operationName + "委托失败", "原因：" + result.ErrorMsg, acctTag);
                    return;
                }

                TriggerOrderListRefresh();
            }
            catch (Exception ex)
            {
                TradeOperationHelper.HandleTradeError(operationName + "委托", ex, acctTag);
            }
        }

        /// <summary>
        /// Resolves the price in this order: the service's order quote for a non-Limit type and
        /// side, then best bid when selling or best ask when buying, then last price, then the
        /// holding average price. It returns false when the final price is non-positive or NaN.
        /// Every return after the null check sets the submit type to Limit.
        /// </summary>
        private static bool TryResolvePositionClosePrice(
            PositionInfo pos, OrderSide closeSide, OrderType requestedOrderType,
            out double price, out OrderType submitOrderType)
        {
            price = pos?.HoldAvgPrice ?? 0;
            submitOrderType = requestedOrderType;

            if (pos == null)
                return false;

            var quoteService = ServiceLocator.GetService<ITradeQuoteService>();
            // Without a quote service, the result rests on the holding average price alone.
            if (quoteService == null)
            {
                submitOrderType = OrderType.Limit;
                return price > 0 && !double.IsNaN(price);
            }

            // A Limit request skips the order quote and goes straight to the book prices.
            if (requestedOrderType != OrderType.Limit &&
                quoteService.GetOrderQuote(pos.Symbol, pos.Exchange, requestedOrderType, closeSide, out var quotePrice) &&
                quotePrice > 0 && !double.IsNaN(quotePrice))
            {
                price = quotePrice;
                submitOrderType = OrderType.Limit;
                return true;
            }

            if (quoteService.GetQuoteInfo(pos.Symbol, pos.Exchange, out var quoteInfo))
            {
                // Example: closing a long sells, so BidPrice1 is taken; if it is 0, LastPrice is
                // used, and if that is also 0, the average price set at the top remains.
                double fallbackPrice = closeSide == OrderSide.Sell ? quoteInfo.BidPrice1 : quoteInfo.AskPrice1;
                if (fallbackPrice > 0 && !double.IsNaN(fallbackPrice))
                    price = fallbackPrice;
                else if (quoteInfo.LastPrice > 0 && !double.IsNaN(quoteInfo.LastPrice))
                    price = quoteInfo.LastPrice;

                submitOrderType = OrderType.Limit;
                return price > 0 && !double.IsNaN(price);
            }

            submitOrderType = OrderType.Limit;
            return price > 0 && !double.IsNaN(price);
        }

        /// <summary>
        /// Takes the price step of the contract's variety. It returns 0.01 when the position is
        /// null, the contract or variety is not found, the step is not positive, or the lookup
        /// throws.
        /// </summary>
        private static decimal GetPositionMinTick(PositionInfo position)
        {
            if (position == null)
                return 0.01m;

            try
            {
                var contract = CodeDBManager.GetCodeModel(position.Symbol, position.Exchange);
                if (contract != null &&
                    VarietyManager.VarietyInfos.TryGetValue(contract.VarietyCode, out var varietyInfo) &&
                    varietyInfo.PriceStep > 0)
                {
                    return (decimal)varietyInfo.PriceStep;
                }
            }
            catch
            {
            }

            return 0.01m;
        }

        /// <summary>
        /// Each limit is null when there is no quote or when the value fails IsValidLimitPrice, and
        /// the validator then skips that bound. Exceptions also give (null, null).
        /// </summary>
        private static (decimal? PriceUpperLimit, decimal? PriceLowerLimit) ResolvePositionPriceLimits(PositionInfo position)
        {
            if (position == null) return (null, null);
            try
            {
                var quoteService = ServiceLocator.GetService<ITradeQuoteService>();
                if (quoteService != null && quoteService.GetQuoteInfo(position.Symbol, position.Exchange, out QuoteInfo qi))
                {
                    return (
                        IsValidLimitPrice(qi.UpperLimitPx) ? (decimal?)qi.UpperLimitPx : null,
                        IsValidLimitPrice(qi.LowerLimitPx) ? (decimal?)qi.LowerLimitPx : null);
                }
            }
            catch { }
            return (null, null);
        }

        private static bool IsValidLimitPrice(double price)
        {
            return price > 0 && !double.IsNaN(price) && !double.IsInfinity(price);
        }

        /// <summary>
        /// The bounds are inclusive, so a price equal to a limit passes. The upper limit is checked
        /// before the lower one.
        /// </summary>
        private static string GetPriceLimitValidationMessage(decimal price, decimal? upperLimit, decimal? lowerLimit)
        {
            if (upperLimit.HasValue && price > upperLimit.Value)
                return "价格不能超出涨停价";
            if (lowerLimit.HasValue && price < lowerLimit.Value)
                return "价格不能小于跌停价格";
            return null;
        }

        private static int GetShanghaiYesterdayAvailableQuantity(PositionInfo position)
        {
            if (position == null)
                return 0;

            // The inner Max keeps a negative today count from inflating the yesterday quantity;
            // the outer Max keeps the result at zero or above.
            return Math.Max(0, position.Position - position.Frozen - Math.Max(0, position.TodayEnablePosition));
        }

        /// <summary>
        /// Sums the quantities of the built parts and refuses with an insufficient-position error,
        /// sending nothing, when they fall short. Parts are sent one at a time. On the first error
        /// that result is returned, later parts are not sent, and parts already sent stay
        /// submitted.
        /// </summary>
        private async Task<ResultInfo<string>> SendPositionCloseOrdersAsync(
            PositionInfo position, int quantity, double price, OrderType orderType, Offset? forceOffset = null)
        {
            var account = CurrentAccount;
            if (account == null)
                return new ResultInfo<string>(-1, "交易账号已退出，请重新登录");

            // A forced offset gives exactly one order argument; otherwise TradeHelperService
            // builds the parts.
            var orderArgs = forceOffset != null
                ? BuildForcedOffsetCloseOrderArgs(position, quantity, price, orderType, forceOffset.Value)
                : BuildPositionCloseOrderArgs(position, quantity, price, orderType);
            // Example: closing 5 when the helper returns parts of 2 and 1 gives a total of 3, so
            // nothing is sent.
            if (orderArgs.Sum(arg => arg.Quantity) < quantity)
                return new ResultInfo<string>(-1, "持仓可用不足");

            foreach (var part in orderArgs)
            {
                var result = await TradeCallerService.SendOrder(account, part);
                if (result.IsError)
                    return result;
            }

            return new ResultInfo<string>(0, "OK");
        }

        private static List<SendOrderArg> BuildForcedOffsetCloseOrderArgs(
            PositionInfo position, int quantity, double price, OrderType orderType, Offset offset)
        {
            var orderArgs = new List<SendOrderArg>();
            // A null position or non-positive quantity yields an empty list, which fails the
            // caller's sum check for any positive quantity.
            if (position == null || quantity <= 0)
                return orderArgs;

            var closeSide = position.PosSide == PosSide.Long ? OrderSide.Sell : OrderSide.Buy;
            orderArgs.Add(CreatePositionCloseOrderArg(position, quantity, price, orderType, closeSide, offset));
            return orderArgs;
        }

        private List<SendOrderArg> BuildPositionCloseOrderArgs(PositionInfo position, int quantity, double price, OrderType orderType)
        {
            // Same guard as the forced-offset builder, so the helper is only called with a
            // position and a positive quantity.
            if (position == null || quantity <= 0)
                return new List<SendOrderArg>();

            return Trade.TradeHelperService.CloseOrderArgs(position, quantity, price, orderType);
        }

        private static SendOrderArg CreatePositionCloseOrderArg(
            PositionInfo position, int quantity, double price, OrderType orderType, OrderSide closeSide, Offset offset)
        {
            return new SendOrderArg
            {
                Symbol = position.Symbol,
                Exchange = position.Exchange,
                OrderSide = closeSide,
                Offset = offset,
                Price = price,
                Quantity = quantity,
                OrderType = orderType,
                HedgeFlag = position.HedgeFlag
            };
        }

        /// <summary>反手入口（点击触发），forceOrderType=null 时取设置默认，否则强制使用。</summary>
        private async Task ReversePositionAsync(PositionInfo pos, OrderType? forceOrderType = null)
        {
            // The available quantity is checked before the account, so a zero quantity shows its
            // error even with no account logged in.
            int availableQty = GetCloseAvailableQuantity(pos);
            if (availableQty <= 0)
            {
                ShowReverseAvailableQuantityError();
                return;
            }

            if (CurrentAccount == null) return;
            string acctTag = CurrentAccount?.AccountID;

            try
            {
                int qty = availableQty;

                // 危险操作确认弹窗
                if (ConfigAccessor.GetProperty<TradeSettingsConfig, bool>(settings => settings.General.ConfirmReverseOrder))
                {
                    // With confirmation enabled, the dialog needs a Window ancestor; without one,
                    // the reverse is dropped silently.
                    if (TopLevel.GetTopLevel(this) is not Window topWindow) return;

                    string posSideDesc = pos.PosSide == PosSide.Long ? "多头" : "空头";
                    var (confirmed, newQty, dontShowAgain) = await OrderConfirmDialog.ShowReverseOrderAsync(
                        topWindow, pos.Symbol, posSideDesc, availableQty);
                    if (!confirmed) return; // 用户取消

                    // Opting out switches the setting off, so later reverses skip this dialog.
                    if (dontShowAgain)
                        ConfigAccessor.SetProperty<TradeSettingsConfig, bool>(settings => settings.General.ConfirmReverseOrder, false);

                    // Example: with 4 available, typing 10 gives 4 and typing 0 gives 1.
                    qty = Math.Clamp(newQty, 1, availableQty);
                }

                // An explicit order type overrides the configured reverse price type.
                OrderType orderType = forceOrderType
                                      ?? ConfigAccessor.GetProperty<TradeSettingsConfig, OrderType>(
                                          settings => settings.DefaultPrice.ReverseOrderPriceType);

                TradeCbas.ReportPositionOperation("反手", orderType);

                // No price is resolved here, unlike the close paths; the back-hand service
                // receives only account, position, quantity and order type.
                var result = await Trade.BackHandOperateService.SendBackHandOrder(CurrentAccount, pos, qty, orderType);
                if (result.IsError)
                {
                    TradeOperationHelper.ShowErrorToast("反手委托失败", "原因：" + result.ErrorMsg, acctTag);
                    return;
                }

                TriggerOrderListRefresh();
            }
            catch (Exception ex)
            {
                TradeOperationHelper.HandleTradeError("反手委托", ex, acctTag);
            }
        }

        private async Task ExerciseOptionAsync(PositionInfo pos)
        {
            if (pos == null || CurrentAccount == null)
                return;

            string acctTag = CurrentAccount.AccountID;
            // Short option positions are rejected with a toast before any quantity check.
            if (pos.PosSide == PosSide.Short)
            {
                TradeOperationHelper.ShowErrorToast("行权失败", "原因：卖方期权持仓不能行权", acctTag);
                return;
            }

            int availableQty = GetCloseAvailableQuantity(pos);
            if (availableQty <= 0)
            {
                TradeOperationHelper.ShowErrorToast("行权失败", "原因：可用手数必须大于0", acctTag);
                return;
            }

            try
            {
                // With a window, the user chooses exercise or abandon and a quantity. Without one,
                // the full available quantity is exercised with no prompt.
                if (TopLevel.GetTopLevel(this) is Window topWindow)
                {
                    // The out-of-money flag is only passed to the dialog; it does not block the
                    // request.
                    bool isOutOfMoney = IsOutOfMoneyBySettlement(pos);
                    var (confirmed, actionType, qty) = await OptionExerciseDialog.ShowAsync(topWindow, pos.Symbol, availableQty, isOutOfMoney);
                    if (!confirmed) return;
                    availableQty = qty;
                    // The quantity returned by the dialog is sent as given, with no clamp applied
                    // here.
                    await SubmitExecOrderAsync(pos, actionType, availableQty, acctTag);
                }
                else
                    await SubmitExecOrderAsync(pos, ActionType.Exec, availableQty, acctTag);
            }
            catch (Exception ex)
            {
                TradeOperationHelper.HandleTradeError("行权申请", ex, acctTag);
            }
        }

        /// <summary>
        /// Returns silently when the account is gone. Sends each part in order, stops with an error
        /// toast at the first failure, and shows the success toast only after every part succeeds.
        /// </summary>
        private async Task SubmitExecOrderAsync(PositionInfo pos, ActionType actionType, int qty, string acctTag)
        {
            var account = CurrentAccount;
            string actionLabel = GetExecActionLabel(actionType);
            if (account == null)
                return;

            // Reported with a null order type because an exercise request carries no price type.
            TradeCbas.ReportPositionOperation(actionLabel, null);

            foreach (var arg in BuildExecOrderArgs(pos, actionType, qty))
            {
                var result = await TradeCallerService.SendExecOrder(account, arg);
                if (result.IsError)
                {
                    TradeOperationHelper.ShowErrorToast("行权失败", "原因：" + result.ErrorMsg, acctTag);
                    return;
                }
            }

            TradeOperationHelper.ShowSuccessToast(actionLabel + "申请已提交", $"合约 {pos.Symbol}，{qty} 手", acctTag);
        }

        /// <summary>
        /// For SHFE and INE, today lots are used first, then yesterday lots. Example: qty 5, today
        /// 3, position 10, frozen 2 gives 3 with CloseToday and min(5, 2) = 2 with Close. A
        /// quantity above both parts together requests only what fits, and other exchanges get a
        /// single Close part.
        /// </summary>
        private static List<SendExecOrderArg> BuildExecOrderArgs(PositionInfo pos, ActionType actionType, int qty)
        {
            var args = new List<SendExecOrderArg>();
            bool isShanghaiExchange = pos.Exchange == Exchange_F.SHFE || pos.Exchange == Exchange_F.INE;
            if (isShanghaiExchange)
            {
                int todayAvailable = Math.Min(qty, Math.Max(0, pos.TodayEnablePosition));
                int yesterdayAvailable = Math.Min(
                    Math.Max(0, pos.Position - pos.Frozen - Math.Max(0, pos.TodayEnablePosition)),
                    Math.Max(0, qty - todayAvailable));
                if (todayAvailable > 0)
                    args.Add(CreateExecOrderArg(pos, actionType, todayAvailable, Offset.CloseToday));
                if (yesterdayAvailable > 0)
                    args.Add(CreateExecOrderArg(pos, actionType, yesterdayAvailable, Offset.Close));
                return args;
            }

            args.Add(CreateExecOrderArg(pos, actionType, qty, Offset.Close));
            return args;
        }

        private static SendExecOrderArg CreateExecOrderArg(PositionInfo pos, ActionType actionType, int qty, Offset offset)
        {
            return new SendExecOrderArg
            {
                Symbol = pos.Symbol,
                Exchange = pos.Exchange,
                Quantity = qty,
                Offset = offset,
                HedgeFlag = pos.HedgeFlag,
                PosSide = pos.PosSide,
                ActionType = actionType,
                AutoClose = false
            };
        }

        private static string GetExecActionLabel(ActionType actionType)
        {
            return actionType == ActionType.Abandon ? "放弃行权" : "行权";
        }

        /// <summary>
        /// Returns false for a bad code, a non-option, a missing underlying, or an underlying quote
        /// whose previous settlement price is missing, NaN or non-positive. Otherwise it compares
        /// that settlement price with the strike.
        /// </summary>
        private static bool IsOutOfMoneyBySettlement(PositionInfo pos)
        {
            var optionCode = new Code_F(pos.Symbol, pos.Exchange);
            if (optionCode.IsBad || optionCode.ProductClass != ProductClass.Option || optionCode.TargetContract == null)
                return false;

            var quoteService = ServiceLocator.GetService<ITradeQuoteService>();
            if (quoteService == null || !quoteService.GetQuoteInfo(optionCode.TargetContract.InstrumentId, optionCode.TargetContract.Exchange, out var underlyingQuote)
                || double.IsNaN(underlyingQuote.PreSettlementPx) || underlyingQuote.PreSettlementPx <= 0)
                return false;

            return ResolveOptionMoneyTypeForExercise(optionCode, underlyingQuote.PreSettlementPx) == OptionMoneyType.Out;
        }

        /// <summary>
        /// Uses exact double equality for At. A call is In when the underlying is above the strike,
        /// and a put when it is below. Example: a call with strike 3000 and underlying 2950 is Out.
        /// </summary>
        private static OptionMoneyType ResolveOptionMoneyTypeForExercise(Code_F code, double underlyingPrice)
        {
            if (code.ExecutePrice == underlyingPrice)
                return OptionMoneyType.At;

            if (code.OptionSide == OptionSide.Call)
                return underlyingPrice > code.ExecutePrice ? OptionMoneyType.In : OptionMoneyType.Out;

            return underlyingPrice < code.ExecutePrice ? OptionMoneyType.In : OptionMoneyType.Out;
        }
    }
}
