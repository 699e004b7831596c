/*
 * Closes, reverses and exercises positions selected in the position grid. The specified-price
 * dialog and the Shanghai yesterday-position close both capture an account snapshot and the close
 * account version. They then go through SendPositionCloseOrderWithToastAsync, which calls
 * SendPositionCloseOrdersAsync. That method re-checks the account, the price and the live row
 * quantity, blocks a second close of the same account and row via _activePositionCloses, builds
 * the order list and sends it one order at a time, reporting partial progress through
 * StopAfterPartialClose. Reversal and option exercise use their own service calls but share the
 * same account checks, error toasts and order list refresh.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using GalvaRia.Business.TradeSettings;
using GalvaRia.CompositeControl.TradeControl;
using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Quote;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Trade.Abstractions;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.Trade.Widgets.Common.Formatting;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Trade.Widgets.PositionWidget;

public partial class PositionWidget : TradeWidgetBase, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelMenuContributor
{
    /// <summary>
    /// 指定价平仓弹窗：用户选择报价并确认平仓，可手动修改报价
    /// </summary>
    /// <param name="pos">持仓信息</param>
    /// <param name="qty">平仓手数</param>
    private async Task ShowSpecifiedClosePriceDialogAsync(PositionInfo pos, int qty)
    {
        // The version is read before the dialog opens; SendPositionCloseOrdersAsync compares it
        // again at submit time, so an account switch while the dialog is open makes the submission
        // fail instead of sending to a different account.
        var accountVersion = Volatile.Read(ref _closeAccountVersion);
        // Null here means the widget is disposed, there is no current account, or the position
        // belongs to a different account than the current one; the dialog is then never shown.
        var account = ResolvePositionCloseAccount(pos);
        if (account is null || qty <= 0)
            return;

        // 判断是否为期货
        var isFutures = pos.ProductClass == ProductClass.Futures;

        // 获取对手价（对手价 = 与持仓方向相反的价格）
        // 如果 Security 表查不到，则默认使用持仓成本价
        var closeSide = pos.PosSide == PosSide.Long ? OrderSide.Sell : OrderSide.Buy;
        // Holds the close-side counterparty price, or the hold average price when that price
        // cannot be resolved.
        double bestPrice;
        if (!TryResolvePositionClosePrice(pos, closeSide, OrderType.CounterParty, out bestPrice))
        {
            // 平仓侧对手价不可用时，退化为持仓成本价，沿用原有弹窗保护
            bestPrice = pos.HoldAvgPrice;
        }

        // 获取最小跳（用于非期货场景）；未知品种只显示下限保护，不生成伪最小跳
        var minTick = GetPositionMinTick(pos);
        // When the tick is unknown (zero), the field falls back to a 0.01 step, since decimal(1,
        // 0, 0, false, 2) is 1 with scale 2; no tick alignment check is offered in that case.
        var showTickCheck = TradePriceStepRules.CanCheckTickAlignment(minTick);
        var tickStep = showTickCheck ? minTick : new decimal(1, 0, 0, false, 2);

        // The extra lower bound keeps the decimal conversion of bestPrice below from falling under
        // decimal's range.
        var validPrice = TradeOperationHelper.IsUsablePositionClosePrice(bestPrice, pos.ProductClass)
                         && bestPrice > (double)decimal.MinValue;

        // 获取涨跌停价
        var (upperLimit, lowerLimit) = ResolvePositionPriceLimits(pos);

        // A valid price is used as is; futures without a valid price start at 0 because they allow
        // negative prices and have no minimum; other products start at tickStep so the initial
        // value meets Min.
        decimal priceFieldInitial = validPrice
            ? (decimal)bestPrice
            : isFutures
                ? 0m
                : tickStep;
        // 创建报价输入框
        var priceField = new PriceInputField(string.Empty, 36, 15, 20)
        {
            MinTick = tickStep,
            Min = isFutures ? null : tickStep,
            AllowNegative = isFutures,
            Value = priceFieldInitial,
            RoundToTickOnLostFocus = false, // 关闭失焦自动对齐，避免自动修改价格
            EnableTypePopup = false,        // 关闭弹出按钮，因为没有 PriceType 了
            PriceValidator = price =>
                GetPriceLimitValidationMessage(price, upperLimit, lowerLimit)
        };
        priceField.Height = 36;
        priceField.MinWidth = 140;

        // Used only to format the reference price with the security's own precision.
        var specifiedSecurity = TradeSecurityResolver.Resolve(pos.Symbol, pos.Exchange);
        // A long position is closed by selling and shown with the fall brush; a short one is
        // closed by buying and shown with the rise brush.
        var offsetText = pos.PosSide == PosSide.Long ? "卖 平仓" : "买 平仓";
        var offsetBrush = pos.PosSide == PosSide.Long
            ? Themes.Brushes["Brush.DataFall"]
            : Themes.Brushes["Brush.DataRise"];

        var infoPanel = new FxStackPanel
        {
            Spacing = 6,
        };
        // The AddInfoRow calls append to infoPanel, so their order is the display order: contract,
        // direction, quantity, then reference price.
        AddInfoRow("合约：", pos.Symbol);
        AddInfoRow("", offsetText, offsetBrush);
        AddInfoRow("委托量：", $"{qty} 手");
        // When the price is not usable, the reference row shows a placeholder rather than a
        // formatted number.
        AddInfoRow("参考价：", validPrice
            ? TradeNumericFormat.Format(bestPrice, TradeFieldKind.Price, specifiedSecurity)
            : "--");
        // 平仓价标签与输入框横向组合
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
            VerticalAlignment = VerticalAlignment.Center,
        });
        priceRow.Children.Add(priceField);

        var leftPanel = new FxStackPanel { Spacing = 0 };
        leftPanel.Children.Add(priceRow);

        // 创建按钮
        var btnConfirm = new FxButton
        {
            Content = "确认平仓",
            Variant = GalvaRiaButtonVariant.Primary,
            Size = GalvaRiaControlSize.Small,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        var btnCancel = new FxButton
        {
            Content = "取消",
            Variant = GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Small,
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        var buttonPanel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        buttonPanel.Children.Add(btnConfirm);
        buttonPanel.Children.Add(btnCancel);

        var confirmContent = new FxStackPanel
        {
            Spacing = 0,
            Margin = new Thickness(16, 14, 16, 12),
            MinWidth = 260
        };
        confirmContent.Children.Add(infoPanel);
        confirmContent.Children.Add(leftPanel);
        confirmContent.Children.Add(buttonPanel);

        // 创建 GalvaRiaWindow 弹窗 - 尺寸由内容决定
        var win = new GalvaRiaWindow($"指定价平仓 - {pos.Symbol}", confirmContent, 292, 238,
            closeMode: GalvaRiaWindowCloseMode.Hide)
        {
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            TitleAlignment = GalvaRiaWindowTitleAlignment.Center,
            TitleBarBottomBorderThickness = 0,
            ShowMinimizeButton = false,
            ShowMaximizeButton = false,
            ShowCloseButton = true,
            ShowInTaskbar = false,
            CanResize = false,
        };
        win.SetWindowBackgroundKey("Brush.SurfaceTertiary");
        // The tracker is tied to this window and is disposed in the Closed handler together with
        // the price field.
        var actionTracker = TradeControlActionTracker.Attach(win, "持仓列表");

        // 窗口关闭时清理，确认后按指定价提交平仓
        var confirmed = false;
        // The price is read before the field is disposed. An order is sent only when the confirm
        // button set the flag and the field holds a value, so closing via the title bar submits
        // nothing.
        win.Closed += (_, _) =>
        {
            var closePrice = priceField.Value;
            priceField.Dispose();
            actionTracker?.Dispose();
            if (confirmed && closePrice is decimal specifiedPrice)
            {
                // Not awaited; the called wrapper catches its own exceptions and shows a toast, so
                // nothing escapes from this event handler.
                _ = SendPositionCloseOrderWithToastAsync(pos, account, accountVersion, qty, (double)specifiedPrice,
                    "指定价平仓");
            }
        };

        // 取消按钮
        btnCancel.Click += (_, _) => win.Hide();

        // 确认按钮：Hide 不触发 Closed，须真正关闭窗口才会提交平仓
        btnConfirm.Click += (_, _) =>
        {
            // The flag must be set before closing, because the Closed handler reads it
            // synchronously during the close.
            confirmed = true;
            win.CloseAndDispose();
        };

        // Each edit re-runs the limit check, so the confirm button follows the current value.
        priceField.ValueChanged += _ => UpdateConfirmButtonState();
        // Sets the initial state for the starting value; e.g. with a lower limit of 3500 and a
        // starting price of 3400, confirm starts disabled.
        UpdateConfirmButtonState();
        priceField.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) win.Hide();
        };

        // 有 Owner 时以模态方式显示，否则直接 Show
        var ownerWindow = TopLevel.GetTopLevel(this) as Window;
        // A modal dialog is awaited until it closes; the non-modal branch returns at once, and the
        // order is still sent later from the Closed handler.
        if (ownerWindow is not null)
        {
            await win.ShowDialog(ownerWindow);
        }
        else
        {
            win.Show();
        }

        // Builds one label and value row; the value takes the given brush only when one is passed,
        // otherwise it keeps the default text colour.
        void AddInfoRow(string label, string value, IBrush? valueBrush = null)
        {
            var row = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4
            };
            row.Children.Add(new FxTextBlock
            {
                Text = label,
                Foreground = Themes.Brushes["Brush.TextSecondary"],
            });
            var valueText = new FxTextBlock { Text = value };
            if (valueBrush is not null)
                valueText.Foreground = valueBrush;
            row.Children.Add(valueText);
            infoPanel.Children.Add(row);
        }

        // Enabled only when the field has a value and GetPriceLimitValidationMessage returns null,
        // using the same rules as the field's own validator.
        void UpdateConfirmButtonState()
        {
            btnConfirm.IsEnabled = priceField.Value is decimal currentPrice
                                   && GetPriceLimitValidationMessage(currentPrice, upperLimit, lowerLimit) is null;
        }
    }

    /// <summary>
    /// 上海交易所品种（含中金所）老仓平仓：先取平仓路径委托价，再按昨仓可用数量提交。
    /// </summary>
    private async Task CloseShanghaiYesterdayPositionAsync()
    {
        // Works on the grid's current selection, not on a passed position.
        if (_grid.SelectedItem is not PositionGridRow row || CurrentAccount is null)
            return;

        var pos = row.Data;
        var accountVersion = Volatile.Read(ref _closeAccountVersion);
        var account = ResolvePositionCloseAccount(pos);
        if (account is null)
            return;
        // Used only as the tag on error toasts.
        var accountTag = account.AccountID;
        // Only SHFE and CFFEX positions qualify for this path.
        if (pos.Exchange != Exchange_F.SHFE && pos.Exchange != Exchange_F.CFFEX)
        {
            TradeOperationHelper.ShowErrorToast("平上海老仓失败", "原因：非上海市场合约，不能进行平上海老仓操作", accountTag);
            return;
        }

        // E.g. a position of 10 with 2 frozen and a today-enabled amount of 3 gives 5 closable
        // yesterday lots.
        var qty = GetShanghaiYesterdayAvailableQuantity(pos);
        if (qty <= 0)
        {
            TradeOperationHelper.ShowErrorToast("平上海老仓失败", "原因：昨仓可用数量必须大于0", accountTag);
            return;
        }

        var closeSide = pos.PosSide == PosSide.Long ? OrderSide.Sell : OrderSide.Buy;
        // The price type comes from the close price setting; when no price can be resolved for it,
        // the toast names that price type.
        var orderType = ConfigAccessor.GetProperty<TradeSettingsConfig, OrderType>(settings => settings.DefaultPrice.ClosePriceType);
        if (!TryResolvePositionClosePrice(pos, closeSide, orderType, out var price))
        {
            TradeOperationHelper.ShowErrorToast("平上海老仓失败",
                $"原因：{pos.Symbol}{orderType.GetEnumDescription()}行情获取失败", accountTag);
            return;
        }

        // Forcing CloseYesterday makes SendPositionCloseOrdersAsync check the yesterday quantity
        // and send a single order instead of splitting today and yesterday.
        await SendPositionCloseOrderWithToastAsync(pos, account, accountVersion, qty, price, "平上海老仓",
            Offset.CloseYesterday);
    }

    /// <summary>
    /// 平仓委托统一外壳：埋点 → 拆单下发 → 失败 toast / 成功刷新委托列表。
    /// 一键平仓、指定价平仓、上海老仓平仓复用此外壳，避免错误处理与埋点口径分叉。
    /// </summary>
    /// <param name="pos">持仓信息</param>
    /// <param name="qty">平仓手数</param>
    /// <param name="price">申报价</param>
    /// <param name="operationName">操作名称（用于 toast 与埋点）</param>
    /// <param name="forceOffset">强制方向：非空时跳过交易所/方向/今昨拆单直接用该方向</param>
    private async Task SendPositionCloseOrderWithToastAsync(
        PositionInfo pos, BrokerAccount account, int accountVersion, int qty, double price, string operationName,
        Offset? forceOffset = null)
    {
        var acctTag = account.AccountID;
        try
        {
            // The operation is reported before sending and always with the limit order type,
            // whatever the outcome.
            TradeCbas.ReportPositionOperation(operationName, OrderType.Limit);
            var result = forceOffset is null
                ? await SendPositionCloseOrdersAsync(pos, account, accountVersion, qty, price)
                : await SendPositionCloseOrdersAsync(pos, account, accountVersion, qty, price, forceOffset);
            // A business failure shows a toast with the returned message; only success refreshes
            // the order list.
            if (result.IsError)
            {
                TradeOperationHelper.ShowErrorToast($"{operationName}委托失败", $"原因：{result.ErrorMsg}", acctTag);
            }
            else
            {
                TriggerOrderListRefresh();
            }
        }
        catch (Exception ex)
        {
            // Exceptions from sending, including those thrown before any order went out, end here
            // instead of reaching the caller.
            TradeOperationHelper.HandleTradeError($"{operationName}委托", ex, acctTag);
        }
    }

    /// <summary>
    /// The quote service may be absent; it is passed through to the helper as found.
    /// </summary>
    private static bool TryResolvePositionClosePrice(PositionInfo? pos, OrderSide closeSide,
        OrderType requestedOrderType, out double price)
    {
        var quoteService = ServiceLocator.TryGetService<ITradeQuoteService>();
        return TradeOperationHelper.TryResolvePositionClosePrice(quoteService, pos, closeSide, requestedOrderType,
            out price);
    }

    /// <summary>
    /// 获取持仓合约的最小变动价位
    /// </summary>
    /// <param name="position">持仓信息</param>
    /// <returns>最小变动价位；取不到则返回 0，调用方只显示确定的价格安全检查</returns>
    private static decimal GetPositionMinTick(PositionInfo? position)
    {
        // A null position yields zero, which the caller treats as an unknown tick.
        return position is null ? decimal.Zero : TradePriceStepRules.ResolveKnownPriceStep(position.Symbol, position.Exchange);
    }

    /// <summary>
    /// 获取持仓合约的涨跌停价
    /// </summary>
    /// <param name="position">持仓信息</param>
    /// <returns>涨停价和跌停价</returns>
    private static (decimal? UpperLimit, decimal? LowerLimit) ResolvePositionPriceLimits(PositionInfo? position)
    {
        // Null limits mean no bound is checked on that side.
        if (position is null)
            return (null, null);

        // Any exception from the lookup or from converting the limits to decimal is swallowed, and
        // both limits are treated as unknown.
        try
        {
            var quoteService = ServiceLocator.GetService<ITradeQuoteService>();
            if (quoteService?.GetQuoteInfo(position.Symbol, position.Exchange, out QuoteInfo? quoteInfo) == true)
            {
                // Each limit is kept only when positive and finite, so a zero limit from the quote
                // disables that side's check.
                var upperLimit = IsValidLimitPrice(quoteInfo!.UpperLimitPx) ? (decimal?)quoteInfo.UpperLimitPx : null;
                var lowerLimit = IsValidLimitPrice(quoteInfo.LowerLimitPx) ? (decimal?)quoteInfo.LowerLimitPx : null;
                return (upperLimit, lowerLimit);
            }
        }
        catch
        {
            // 获取涨跌停价失败时静默处理，不影响主流程
        }

        return (null, null);
    }

    private static bool IsValidLimitPrice(double price)
    {
        // NaN already fails the positive comparison; zero and infinite values are rejected too.
        return price > 0
            && !double.IsNaN(price)
            && !double.IsInfinity(price);
    }

    /// <summary>
    /// The checks run in order: values above Int32.MaxValue first, then the upper limit, then the
    /// lower one. Limits are exclusive, so with an upper limit of 4000 a price of 4000 passes and
    /// 4000.5 fails.
    /// </summary>
    private static string? GetPriceLimitValidationMessage(decimal price, decimal? upperLimit, decimal? lowerLimit)
    {
        if (price > Int32.MaxValue)
        {
            return "价格输入有误！";
        }

        if (upperLimit.HasValue && price > upperLimit.Value)
        {
            return "价格不能超出涨停价";
        }

        if (lowerLimit.HasValue && price < lowerLimit.Value)
        {
            return "价格不能小于跌停价格";
        }

        return null;
    }

    /// <summary>
    /// 获取上海交易所昨仓可平数量。
    /// </summary>
    /// <param name="position">持仓信息</param>
    /// <returns>可平手数</returns>
    private static int GetShanghaiYesterdayAvailableQuantity(PositionInfo? position)
    {
        if (position == null) return 0;
        // A negative today-enabled amount counts as zero; the result never goes below zero, e.g. a
        // position of 3 with 2 frozen and 4 enabled today gives 0.
        return Math.Max(0, position.Position - position.Frozen - Math.Max(0, position.TodayEnablePosition));
    }

    private BrokerAccount? ResolvePositionCloseAccount(PositionInfo? position)
    {
        // The current account is read once so that both checks use the same instance.
        var account = CurrentAccount;
        if (position == null || account is null || Volatile.Read(ref _closeDisposed))
            return null;
        // A position without its own account is accepted for the current account; one with a
        // different unique ID is rejected.
        if (position.BrokerAccount is not null && position.BrokerAccount.GetUniqueAccountID() != account.GetUniqueAccountID())
            return null;
        return account;
    }

    /// <summary>
    /// 按交易路径拆单下发平仓委托；调用方须用外壳统一处理报错与刷新。
    /// </summary>
    /// <param name="position">持仓信息</param>
    /// <param name="quantity">平仓手数</param>
    /// <param name="price">申报价</param>
    /// <returns>成功或业务失败结果</returns>
    private async Task<ResultInfo<string>> SendPositionCloseOrdersAsync(PositionInfo position,
        BrokerAccount account, int accountVersion, int quantity, double price, Offset? forceOffset = null)
    {
        // Repeats the account checks at submit time: the version, the unique ID and the account
        // instance must all still match what the caller captured.
        if (Volatile.Read(ref _closeAccountVersion) != accountVersion ||
            CurrentAccount?.GetUniqueAccountID() != account.GetUniqueAccountID() ||
            !ReferenceEquals(ResolvePositionCloseAccount(position), account))
            return new ResultInfo<string>(-1, "交易账户已变化，请重新确认后提交");

        // The price is checked again here because it may come from a user-edited field.
        if (!TradeOperationHelper.IsUsablePositionClosePrice(price, position.ProductClass))
        {
            return new ResultInfo<string>(-1, "价格输入有误！");
        }

        // The quantity is checked against the live grid row for this key rather than the passed
        // snapshot, so lots closed or frozen since the dialog opened are taken into account.
        var rowKey = GetRowKey(position);
        if (quantity <= 0 || !_rowsByKey.TryGetValue(rowKey, out var closeRow) ||
            ResolvePositionCloseAccount(closeRow.Data) is null ||
            (forceOffset is not null
                ? GetShanghaiYesterdayAvailableQuantity(closeRow.Data)
                : GetCloseAvailableQuantity(closeRow.Data)) < quantity)
        {
            return new ResultInfo<string>(-1, "持仓可用不足");
        }

        // Read once, so the same service instance sends every split order.
        var tradeCallerService = TradeCallerService;
        if (tradeCallerService is null)
        {
            return new ResultInfo<string>(-1, "交易服务未就绪");
        }

        // The key is the account and row pair; TryAdd fails while a close for the same pair is
        // running, which rejects double clicks and overlapping dialogs.
        var operationKey = (account.GetUniqueAccountID(), rowKey);
        if (!_activePositionCloses.TryAdd(operationKey, 0))
        {
            return new ResultInfo<string>(-1, "持仓操作处理中，请等待当前委托回报，勿重复提交");
        }

        // Counts successfully sent orders; StopAfterPartialClose uses it to tell partial
        // submissions apart from nothing sent.
        var sent = 0;
        try
        {
            List<SendOrderArg> positionOrders = forceOffset is not null
                ? BuildForcedOffsetCloseOrderArgs(closeRow.Data, quantity, price, OrderType.Limit, forceOffset.Value)
                : BuildPositionCloseOrderArgs(closeRow.Data, quantity, price, OrderType.Limit);
            // When the built orders cover fewer lots than requested, nothing is sent at all.
            if (positionOrders.Sum(arg => arg.Quantity) < quantity)
            {
                return new ResultInfo<string>(-1, "持仓可用不足");
            }

            foreach (var closeOrder in positionOrders)
            {
                // The account is re-checked before each split order, since the previous send
                // awaited and the account may have changed in between.
                if (Volatile.Read(ref _closeAccountVersion) != accountVersion ||
                    CurrentAccount?.GetUniqueAccountID() != account.GetUniqueAccountID() ||
                    !ReferenceEquals(ResolvePositionCloseAccount(position), account))
                {
                    return StopAfterPartialClose(sent, new ResultInfo<string>(-1, "交易账户已变化"));
                }
                var result = await tradeCallerService.SendOrder(account, closeOrder);
                // A null result is passed on as a null failure, which yields the generic
                // unconfirmed message.
                if (result == null || result.IsError) return StopAfterPartialClose(sent, result);
                sent++;
            }

            return new ResultInfo<string>(0, "OK");
        }
        catch (Exception ex) when (sent > 0)
        {
            // Only the exception type is logged. This filter applies only after at least one order
            // was sent; with none sent, the exception reaches the wrapper's handler.
            LogHelper.Trade.LogError($"[PositionWidget] 平仓拆单中断，已提交 {sent} 张，异常类型：{ex.GetType().Name}");
            return StopAfterPartialClose(sent, null);
        }
        finally
        {
            // Runs on every exit from the try, including early returns and exceptions, so the pair
            // is always freed for the next close.
            _activePositionCloses.TryRemove(operationKey, out _);
        }
    }

    private static ResultInfo<string> StopAfterPartialClose(int sent, ResultInfo<string>? failure)
    {
        // With nothing sent, the original failure is returned, or a generic unconfirmed message
        // when there is none.
        if (sent == 0) return failure ?? new ResultInfo<string>(-1, "平仓结果未确认，请核对委托和成交回报，勿重复提交");
        // E.g. after 2 sent orders and a failure message, the result says 2 close orders were
        // submitted, adds that message, keeps the failure's error number and warns against
        // resubmitting.
        var reason = string.IsNullOrWhiteSpace(failure?.ErrorMsg) ? "未确认后续委托结果" : failure.ErrorMsg;
        return new ResultInfo<string>(failure?.ErrorNo ?? -1, $"已提交 {sent} 张平仓委托。{reason}，请核对委托和成交回报，勿重复提交");
    }

    /// <summary>
    /// 强制按指定方向构造平仓委托（绕过交易所/方向/今昨拆单，原样下发指定的平仓方向）。
    /// 用于需要指定平仓方向的场景（如平上海老仓）。
    /// </summary>
    /// <param name="position">持仓信息</param>
    /// <param name="quantity">平仓手数</param>
    /// <param name="price">申报价</param>
    /// <param name="orderType">委托类型</param>
    /// <param name="offset">强制使用的平仓方向</param>
    /// <returns>SendOrderArg 列表（至多一条；quantity &lt;= 0 时返回空列表）</returns>
    private static List<SendOrderArg> BuildForcedOffsetCloseOrderArgs(
        PositionInfo? position, int quantity, double price, OrderType orderType, Offset offset)
    {
        var args = new List<SendOrderArg>();
        // Yields at most one order and never splits it across offsets.
        if (position is null || quantity <= 0) return args;

        var closeSide = position.PosSide == PosSide.Long ? OrderSide.Sell : OrderSide.Buy;
        args.Add(CreatePositionCloseOrderArg(position, quantity, price, orderType, closeSide, offset));
        return args;
    }

    /// <summary>
    /// 按交易所/委托方向规则构造平仓委托参数列表。
    /// 一键平仓、指定价平仓均委托此方法，避免路径不一致。
    /// </summary>
    /// <param name="position">持仓信息</param>
    /// <param name="quantity">平仓手数</param>
    /// <param name="price">申报价</param>
    /// <param name="orderType">委托类型</param>
    /// <returns>SendOrderArg 列表（已按交易所规则拆分今昨，quantity &lt;= 0 时为空）</returns>
    private List<SendOrderArg> BuildPositionCloseOrderArgs(
        PositionInfo? position, int quantity, double price, OrderType orderType)
    {
        // The split into today and yesterday per exchange rules is done by the trade helper
        // service.
        if (position is null || quantity <= 0) return [];
        return Trade.TradeHelperService.CloseOrderArgs(position, quantity, price, orderType);
    }

    /// <summary>
    /// 创建平仓委托参数。
    /// </summary>
    /// <param name="position">持仓信息</param>
    /// <param name="quantity">平仓手数</param>
    /// <param name="price">申报价</param>
    /// <param name="orderType">委托类型</param>
    /// <param name="closeSide">平仓方向</param>
    /// <param name="offset">平仓方向枚举</param>
    /// <returns>SendOrderArg</returns>
    private static SendOrderArg CreatePositionCloseOrderArg(
        PositionInfo position, int quantity, double price, OrderType orderType, OrderSide closeSide, Offset offset)
    {
        // The hedge flag is copied from the position so the close matches it.
        return new SendOrderArg
        {
            Symbol = position.Symbol,
            Exchange = position.Exchange,
            OrderSide = closeSide,
            Offset = offset,
            Price = price,
            Quantity = quantity,
            OrderType = orderType,
            HedgeFlag = position.HedgeFlag,
        };
    }

    /// <summary>
    /// 按交易体系规则处理反手。
    /// </summary>
    private async Task ReversePositionAsync(PositionInfo pos, OrderType? forceOrderType = null)
    {
        // A zero available quantity shows its error before the account check, so an account-less
        // widget can still show it.
        var qty = GetCloseAvailableQuantity(pos);
        if (qty <= 0)
        {
            ShowReverseAvailableQuantityError();
            return;
        }

        if (CurrentAccount == null)
            return;

        var acctTag = CurrentAccount?.AccountID;
        try
        {
            // When confirmation is enabled but there is no owner window, the reversal is dropped
            // without any message.
            var showConfirm = ConfigAccessor.GetProperty<TradeSettingsConfig, bool>(settings => settings.General.ConfirmReverseOrder);
            if (showConfirm)
            {
                var owner = TopLevel.GetTopLevel(this) as Window;
                if (owner is null)
                    return;

                var posSideText = pos.PosSide == PosSide.Long ? "多头" : "空头";
                var (result, confirmedQty, neverShow) =
                    await ThreeKeyOrderWidget.OrderConfirmDialog.ShowReverseOrderAsync(owner, pos.Symbol, posSideText, qty);
                if (!result)
                    return;

                // Clearing the setting disables the confirmation for later reversals.
                if (neverShow)
                    ConfigAccessor.SetProperty<TradeSettingsConfig, bool>(settings => settings.General.ConfirmReverseOrder, false);

                // The confirmed quantity is kept between 1 and the available amount, e.g. 8
                // confirmed out of 5 available sends 5, and 0 sends 1.
                qty = Math.Clamp(confirmedQty, 1, qty);
            }

            // A forced order type overrides the configured reversal price type.
            var orderType = forceOrderType
                ?? ConfigAccessor.GetProperty<TradeSettingsConfig, OrderType>(settings => settings.DefaultPrice.ReverseOrderPriceType);
            TradeCbas.ReportPositionOperation("反手", orderType);
            // NaN is passed as the price; the order type given determines how it is priced.
            var sendResult = await Trade.BackHandOperateService.SendBackHandOrder(
                CurrentAccount, pos, qty, orderType, double.NaN);
            if (sendResult.IsError)
            {
                TradeOperationHelper.ShowErrorToast("反手委托失败", $"原因：{sendResult.ErrorMsg}", acctTag);
                return;
            }

            TriggerOrderListRefresh();
        }
        catch (Exception ex)
        {
            TradeOperationHelper.HandleTradeError("反手委托", ex, acctTag);
        }
    }

    /// <summary>
    /// 按交易体系规则处理期权行权。
    /// </summary>
    /// <param name="pos">持仓信息</param>
    private async Task ExerciseOptionAsync(PositionInfo pos)
    {
        var account = CurrentAccount;
        if (pos is null || account is null)
            return;

        var acctTag = account.AccountID;
        // Only long option positions can be exercised.
        if (pos.PosSide == PosSide.Short)
        {
            TradeOperationHelper.ShowErrorToast("行权失败", "原因：卖方期权持仓不能行权", acctTag);
            return;
        }

        var qty = GetCloseAvailableQuantity(pos);
        if (qty <= 0)
        {
            TradeOperationHelper.ShowErrorToast("行权失败", "原因：可用手数必须大于0", acctTag);
            return;
        }

        try
        {
            // With an owner window, the dialog picks the action and quantity; without one, the
            // full available quantity is exercised directly.
            if (TopLevel.GetTopLevel(this) is Window owner)
            {
                var (confirmed, actionType, confirmQty) = await OptionExerciseDialog.ShowAsync(
                    owner, pos.Symbol, qty, IsOutOfMoneyBySettlement(pos));
                if (!confirmed)
                    return;
                qty = confirmQty;

                await SubmitExecOrderAsync(pos, actionType, qty, acctTag);
                return;
            }

            await SubmitExecOrderAsync(pos, ActionType.Execute, qty, acctTag);
        }
        catch (Exception ex)
        {
            TradeOperationHelper.HandleTradeError("行权申请", ex, acctTag);
        }
    }

    private async Task SubmitExecOrderAsync(PositionInfo pos, ActionType actionType, int qty, string acctTag)
    {
        // The account is read again because the dialog awaited in the caller and it may have
        // changed meanwhile.
        var account = CurrentAccount;
        if (account is null)
            return;

        var actionLabel = GetExecActionLabel(actionType);
        TradeCbas.ReportPositionOperation(actionLabel, null);
        var execArgs = BuildExecOrderArgs(pos, actionType, qty);
        // Orders go out one at a time and stop at the first error; orders already sent are not
        // undone, and the success toast appears only after all succeed.
        foreach (var execArg in execArgs)
        {
            var result = await TradeCallerService.SendExecOrder(account, execArg);
            if (result.IsError)
            {
                TradeOperationHelper.ShowErrorToast("行权失败", $"原因：{result.ErrorMsg}", acctTag);
                return;
            }
        }

        TradeOperationHelper.ShowSuccessToast(actionLabel + "申请已提交", $"合约 {pos.Symbol}，{qty} 手", acctTag);
    }

    private static List<SendExecOrderArg> BuildExecOrderArgs(PositionInfo pos, ActionType actionType, int qty)
    {
        var execArgs = new List<SendExecOrderArg>();
        // For SHFE and CFFEX, today's lots are used first, then yesterday's. E.g. a quantity of 5
        // with 2 enabled today, a position of 10 and 1 frozen gives 2 close-today and min(7, 3) =
        // 3 close-yesterday; any lots beyond both amounts are dropped.
        if (pos.Exchange is Exchange_F.SHFE or Exchange_F.CFFEX)
        {
            var todayQty = Math.Min(qty, Math.Max(0, pos.TodayEnablePosition));
            var yesterdayAvailable = Math.Max(0, pos.Position - pos.Frozen - Math.Max(0, pos.TodayEnablePosition));
            var yesterdayQty = Math.Min(yesterdayAvailable, Math.Max(0, qty - todayQty));
            if (todayQty > 0)
            {
                execArgs.Add(CreateExecOrderArg(pos, actionType, todayQty, Offset.CloseToday));
            }
            if (yesterdayQty > 0)
            {
                execArgs.Add(CreateExecOrderArg(pos, actionType, yesterdayQty, Offset.CloseYesterday));
            }
            return execArgs;
        }

        // Other exchanges get one order for the whole quantity with the close-yesterday offset.
        execArgs.Add(CreateExecOrderArg(pos, actionType, qty, Offset.CloseYesterday));
        return execArgs;
    }
}
