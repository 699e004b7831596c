/*
 * Part of the order widget that lays out the buy, sell and close buttons, submits orders through
 * confirmation steps, works out closable quantity and builds the title-bar overlay.
 * ApplyOrderButtonVisualMode switches a button between a stacked narrow layout and a side-by-side
 * wide layout. An order click goes through RunOrderActionAsync, which allows one submission at a
 * time, and then through SendOrderWithChecksAsync. That method can check closable quantity and ask
 * for confirmation, and after each awaited dialog it checks that the account, contract, quantity
 * and command match a snapshot taken before. GetPanelTopRightOverlay builds the condition-order
 * and stop-order entry buttons once, then refreshes whether they are enabled on each request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using GalvaRia.Business.TradeSettings;
using GalvaRia.CompositeControl.Buttons;
using GalvaRia.CompositeControl.Configuration;
using GalvaRia.CompositeControl.TradeControl;
using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Trade.Abstractions.Operations;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.UI;
using GalvaRia.Util;
using ComparisonLogic = GalvaRia.CompositeControl.TradeControl.ComparisonLogic;

namespace GalvaRia.Trade.Widgets.ThreeKeyOrderWidget;

public partial class ThreeKeyOrderWidget : TradeWidgetBase, IFuturesOrderPanel, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelMenuContributor
{
    /// <summary>
    /// Rebuilds one button's content grid from scratch. In narrow mode the grid has one star column
    /// and two auto rows, with the label above the price and the divider hidden. In wide mode there
    /// are five columns (auto, 8, auto, 8, auto) in a single row, with the label in column 0, the
    /// divider in column 2 and the price in column 4. A null state is ignored.
    /// </summary>
    private void ApplyOrderButtonVisualMode(OrderButtonVisualState state, bool isNarrow)
    {
        if (state == null)
        {
            return;
        }

        // The definitions are cleared first because this can run again on the same grid when the
        // mode changes; without the clear, rows and columns from the last call would pile up.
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

            // The hidden divider is still moved to column 0. Otherwise it would keep column 2 from
            // wide mode, and narrow mode has only one column.
            Grid.SetColumn(state.Divider, 0);
            Grid.SetRow(state.Divider, 0);
            Grid.SetColumnSpan(state.Divider, 1);

            state.Button.Padding = new Thickness(Metric(ComponentMetricKeys.GapLg), 2, Metric(ComponentMetricKeys.GapLg), 2);

            state.LabelText.IsBold = false;
            state.LabelText.FontWeight = FontWeight.Normal;
            state.LabelText.BoldFontWeightKey = FontWeightKeys.Normal;
            state.LabelText.TextAlignment = TextAlignment.Center;
            state.LabelText.HorizontalAlignment = HorizontalAlignment.Center;
            state.LabelText.VerticalAlignment = VerticalAlignment.Center;
            // A NaN height turns auto-sizing back on, undoing the fixed
            // ActionButtonTextBlockHeight that wide mode puts on the hosts.
            state.LabelHost.Height = double.NaN;
            state.LabelText.Height = double.NaN;
            state.LabelText.SetForegroundKey("Brush.TextPrimary");
            state.LabelText.SetFontSizeKey(FontKeys.Smaller);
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

        // Wide layout: the grid is centred instead of stretched, so the label, divider and price
        // sit together as one group in the middle of the button.
        state.ContentGrid.HorizontalAlignment = HorizontalAlignment.Center;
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

    /// <summary>
    /// Puts each action column back at row 0, column 0 and span 1, so any later placement starts
    /// from a known position rather than an old row, column or span. Columns not yet created are
    /// skipped.
    /// </summary>
    private void ResetActionButtonGridPositions()
    {
        var columns = new[] { _buyCol, _sellCol, _closeCol, _closeShortCol };
        foreach (var col in columns)
        {
            if (col == null)
            {
                continue;
            }

            Grid.SetRow(col, 0);
            Grid.SetColumn(col, 0);
            Grid.SetColumnSpan(col, 1);
        }
    }

    /// <summary>
    /// The height is the 18 line height plus padding on top and bottom plus border on top and
    /// bottom. With metrics of 18, 6 and 1 this gives 18 + 12 + 2 = 32.
    /// </summary>
    private double EstimateSingleFieldHeight()
    {
        return Metric(LineHeightKeys.Height18) +
               Metric(ComponentMetricKeys.PaddingMd) * 2 +
               Metric(ComponentMetricKeys.BorderSm) * 2;
    }

    #region Data Feed Overrides

    public override void StartDataFeed()
    {
        // 当前面板不订阅行情推送
    }

    public override void StopDataFeed()
    {
        // 当前面板不订阅行情推送
    }

    /// <summary>
    /// CompareExchange sets _orderSubmissionRunning from 0 to 1 and succeeds only if it was 0. A
    /// second click while the first submission is still awaiting a dialog or the send gets a status
    /// message and does nothing.
    /// </summary>
    private async Task RunOrderActionAsync(OrderSide side, Offset offset)
    {
        if (Interlocked.CompareExchange(ref _orderSubmissionRunning, 1, 0) != 0)
        {
            ShowStatus("已有委托正在提交，请稍候");
            return;
        }

        try
        {
            ReportOrderButtonTapped(side, offset);
            await SendOrderWithChecksAsync(side, offset);
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"[ThreeKeyOrderWidget] 下单异常 side={side} offset={offset}：{ex}");
            // A blank exception message is replaced with a fixed reason, so the failure report
            // never shows empty text.
            var fallbackReason = string.IsNullOrWhiteSpace(ex.Message) ? "未知原因" : ex.Message;
            ReportOrderFailure(fallbackReason, null, "委托失败");
        }
        finally
        {
            // The flag is cleared in finally, so it is released after a send, a cancelled dialog,
            // an early return or an exception alike.
            Volatile.Write(ref _orderSubmissionRunning, 0);
        }
    }

    // 做空支持：允许 Sell + Open/Close
    private async Task SendOrderWithChecksAsync(OrderSide side, Offset offset)
    {
        // The price and quantity field popups are closed and focus moves to the widget before any
        // confirmation dialog opens.
        _priceField?.DismissPopupAndSuppressNextFocus();
        _qtyField?.DismissPopupAndSuppressNextFocus();
        Focus(NavigationMethod.Unspecified);

        // With no account or no valid contract, every check below is skipped and the request goes
        // straight to SendOrderAsync.
        if (CurrentAccount == null || _currentCode == null || _currentCode.IsBad)
        {
            await SendOrderAsync(side, offset);
            return;
        }

        {
            // counterPriceSide is used only for the price shown in the confirm dialog. For a
            // two-leg arbitrage close it comes from the position side the helper reports: Long
            // gives Sell and Short gives Buy. If the helper fails, the order is reported as failed
            // and not sent.
            var counterPriceSide = side;
            if (offset == Offset.Close && IsTwoLegArbitrageEntry)
            {
                var twoLegClose = this.Trade.TradeHelperService.GetTwoLegArbitrageClosePosSide(
                    CurrentAccount,
                    _currentCode.InstrumentId,
                    _currentCode.Exchange);
                if (twoLegClose.IsError)
                {
                    ReportOrderFailure(twoLegClose.ErrorMsg, null, "委托失败");
                    return;
                }

                counterPriceSide = twoLegClose.Data == PosSide.Long ? OrderSide.Sell : OrderSide.Buy;
            }

            var settings = ConfigAccessor.Get<TradeSettingsConfig>().General;
            // The dialogs need an owner Window. When the widget is not hosted in one, the
            // confirmations are skipped and the order is sent.
            var parentWindow = TopLevel.GetTopLevel(this) as Window;
            if (parentWindow == null)
            {
                await SendOrderAsync(side, offset);
                return;
            }

            // These values are captured before any dialog is awaited. After each dialog is
            // confirmed, IsOrderUiUnchanged compares against them, so an order is not sent if the
            // account, contract, quantity or command changed while the dialog was open.
            var expectedAccount = CurrentAccount;
            var expectedCode = _currentCode;
            var expectedQuantity = _qtyField.Value;
            var expectedCommand = _orderCommand;

            if (offset == Offset.Close && settings.ConfirmWhenClosableQtyInsufficient)
            {
                // GetAvailableCloseQty returns 0 when there is nothing to close, which fails the
                // order, and -1 when the amount is unknown, which matches neither branch so the
                // order goes on without a quantity check.
                var available = GetAvailableCloseQty(CurrentAccount, side);
                if (available == 0)
                {
                    ReportOrderFailure("无可用持仓手数", null, "委托失败");
                    return;
                }

                // Example: quantity 5 with 3 available opens the insufficient-quantity dialog. If
                // the user confirms, the field is set to 3.
                if (available > 0 && _qtyField.Value > available)
                {
                    var (insufficientConfirmed, disableInsufficientReminder) =
                        await OrderConfirmDialog.ShowInsufficientQtyAsync(parentWindow, available);
                    if (!insufficientConfirmed)
                    {
                        return;
                    }

                    if (!IsOrderUiUnchanged(expectedAccount, expectedCode, expectedQuantity, expectedCommand))
                    {
                        ShowStatus("下单账户或输入已变化，请重新确认");
                        return;
                    }

                    if (disableInsufficientReminder)
                    {
                        DisableTradeConfirmSetting(s => s.General.ConfirmWhenClosableQtyInsufficient);
                    }

                    _qtyField.Value = available;
                    // The snapshot is updated to the reduced quantity so the unchanged check after
                    // the entrust dialog does not treat this change as a user edit.
                    expectedQuantity = available;
                }
            }

            if (settings.ConfirmEntrust)
            {
                var actionLabel = GetDisplayedOrderActionLabel(side, offset);
                var offsetLabel = offset == Offset.Open ? "开仓" : "平仓";
                var priceDisplay = GetCurrentPriceDisplay(side, offset, counterPriceSide);
                var (entrustConfirmed, disableEntrustReminder) = await OrderConfirmDialog.ShowEntrustAsync(
                    parentWindow,
                    _currentCode.InstrumentId,
                    actionLabel,
                    offsetLabel,
                    priceDisplay,
                    _qtyField.Value,
                    null,
                    ResolveAttachedStopConfirmFields(offset));
                if (!entrustConfirmed)
                {
                    return;
                }

                if (!IsOrderUiUnchanged(expectedAccount, expectedCode, expectedQuantity, expectedCommand))
                {
                    ShowStatus("下单账户或输入已变化，请重新确认");
                    return;
                }

                // The "don't remind" choice is saved only after the order was confirmed and the
                // inputs were found unchanged.
                if (disableEntrustReminder)
                {
                    DisableTradeConfirmSetting(s => s.General.ConfirmEntrust);
                }
            }
        }

        await SendOrderAsync(side, offset);
    }

    /// <summary>
    /// Extra confirm rows for the attached stop are returned only for opening orders with the
    /// attached stop on and a strategy set. Otherwise null is returned.
    /// </summary>
    private IReadOnlyList<(string, string)>? ResolveAttachedStopConfirmFields(Offset offset)
    {
        if (!_attachedStopEnabled || offset != Offset.Open || _attachedStopEditor == null || !_attachedStopEditor.HasStrategy)
        {
            return null;
        }

        return _attachedStopEditor.GetConfirmFields();
    }

    private void ReportOrderButtonTapped(OrderSide side, Offset offset)
    {
        // If there is no price field, the tap is reported as a limit order.
        var (orderType, _) = _priceField?.GetPriceInfo() ?? (OrderType.Limit, 0m);
        TradeCbas.ReportOrderButton(side, offset, orderType, CurrentAccount);
    }

    /// <summary>
    /// For a close, a Buy uses the close-short label while that column is visible, and otherwise
    /// the close label is used. When a label text block or its text is null, a fixed default label
    /// is shown instead.
    /// </summary>
    private string GetDisplayedOrderActionLabel(OrderSide side, Offset offset)
    {
        if (offset == Offset.Close)
        {
            return side == OrderSide.Buy && (_closeShortCol?.IsVisible ?? false)
                ? _closeShortActionLabelText?.Text ?? "平空"
                : _closeActionLabelText?.Text ?? "平仓";
        }

        return side == OrderSide.Buy
            ? _buyActionLabelText?.Text ?? "加多"
            : _sellActionLabelText?.Text ?? "加空";
    }

    /// <summary>
    /// Sets the chosen boolean trade setting to false. It is called when the user asks a
    /// confirmation dialog not to remind again.
    /// </summary>
    private static void DisableTradeConfirmSetting(System.Linq.Expressions.Expression<Func<TradeSettingsConfig, bool>> settingExpression)
    {
        ConfigAccessor.SetProperty(settingExpression, false);
    }

    /// <summary>
    /// Works only when ClickMaxQtyToFill is on. Text containing "--" is treated as having no value.
    /// </summary>
    private void FillQtyFromSubText(string text, string sourceName)
    {
        if (!ConfigAccessor.GetProperty<TradeSettingsConfig, bool>(settings => settings.General.ClickMaxQtyToFill))
        {
            return;
        }

        if (string.IsNullOrEmpty(text) || text.Contains("--", StringComparison.Ordinal))
        {
            return;
        }

        // All digits in the text are joined and parsed, so "12 lots" gives 12. If there are no
        // digits, the number is too large for an int, or it is zero, nothing is filled.
        var digits = new string(text.Where(char.IsDigit).ToArray());

        if (int.TryParse(digits, out var maxQty) && maxQty > 0)
        {
            TradeCbas.ReportAction("交易下单", "数量填入", sourceName);
            _qtyField.Value = maxQty;
        }
    }
    #endregion

    #region 平仓数量计算

    /// <summary>
    /// 返回当前合约的可用持仓手数（position - frozen）；
    /// 无账户/合约标识或取不到持仓返回 -1；已知账户无可用持仓返回 0
    /// </summary>
    private int GetAvailableCloseQty(BrokerAccount? account, OrderSide? closeSide = null)
    {
        if (account == null || _currentCode == null || _currentCode.IsBad)
        {
            return -1;
        }

        // For two-leg arbitrage the volume comes from the trade helper service, and closeSide is
        // not used.
        if (IsTwoLegArbitrageEntry)
        {
            return this.Trade.TradeHelperService.GetTwoLegArbitrageEnableVolume(
                account,
                _currentCode.InstrumentId,
                _currentCode.Exchange);
        }

        return SumAvailableCloseQty(
            this.Trade.PositionDataCenter,
            account,
            _currentCode.InstrumentId,
            _currentCode.Exchange,
            closeSide);
    }

    /// <summary>
    /// Adds up position minus frozen for every position of the contract whose side can be closed by
    /// closeSide. Each term has a floor of 0: long 5 frozen 2 plus long 3 frozen 4 gives 3 + 0 = 3.
    /// A null position list returns -1, and an empty list or no match returns 0.
    /// </summary>
    internal static int SumAvailableCloseQty(
        IPositionDataCenter positionCenter,
        BrokerAccount? account,
        string symbol,
        Exchange_F exchange,
        OrderSide? closeSide)
    {
        var positions = positionCenter.Get(account);
        if (positions == null)
        {
            return -1;
        }

        var qty = 0;
        foreach (var position in positions)
        {
            if (IsContractPosition(position, symbol, exchange) &&
                IsCloseSideMatched(position, closeSide))
            {
                qty += Math.Max(0, position.Position - position.Frozen);
            }
        }

        return qty;
    }

    /// <summary>
    /// A Buy closes Short positions and a Sell closes Long positions. A null side accepts both.
    /// </summary>
    private static bool IsCloseSideMatched(PositionInfo position, OrderSide? closeSide)
    {
        if (closeSide == null)
        {
            return true;
        }

        return closeSide == OrderSide.Buy
            ? position.PosSide == PosSide.Short
            : position.PosSide == PosSide.Long;
    }

    /// <summary>
    /// 弹窗提示当前价位文本，限价取用户输入，其他类型取行情报价估算；取不到时使用下单类型。
    /// </summary>
    private string GetCurrentPriceDisplay(OrderSide side, Offset offset, OrderSide counterPriceSide)
    {
        var (orderType, price) = _priceField.GetPriceInfo();
        if (orderType == OrderType.Limit)
        {
            // The limit price entered by the user is formatted with "G", so 3520.0 is shown as
            // 3520.
            return ((double)price).ToString("G");
        }

        if (_currentCode == null || _currentCode.IsBad)
        {
            return orderType.GetEnumDescription();
        }

        var tradeQuoteService = ServiceLocator.GetService<ITradeQuoteService>();
        double quotedPrice;
        // An arbitrage close at the opponent price uses the arbitrage close quote for
        // counterPriceSide. Every other case uses the order quote for the order's own side. If
        // either lookup fails, the order type's description is shown.
        if (IsArbitrageEntry &&
            offset == Offset.Close &&
            orderType == OrderType.Opponent
                ? TradeOperationHelper.TryGetArbitrageCloseCounterPrice(
                    tradeQuoteService,
                    _currentCode.InstrumentId,
                    _currentCode.Exchange,
                    counterPriceSide,
                    out quotedPrice)
                : tradeQuoteService.GetOrderQuote(
                    _currentCode.InstrumentId,
                    _currentCode.Exchange,
                    orderType,
                    side,
                    out quotedPrice))
        {
            return quotedPrice.ToString("G");
        }

        return orderType.GetEnumDescription();
    }

    #endregion

    #region TradeWidgetCommon 条件单 / 损盈单

    /// <summary>
    /// The overlay is built only once but refreshed on every call. It is taken out of any Panel
    /// that already holds it, because a control can have only one visual parent and the caller will
    /// place it again.
    /// </summary>
    public Control? GetPanelTopRightOverlay(DiyPanelMenuContext context)
    {
        EnsureTitleEntryOverlay();
        RefreshTitleEntryButtons();

        if (_titleEntryOverlay?.Parent is Panel panel)
        {
            panel.Children.Remove(_titleEntryOverlay);
        }

        return _titleEntryOverlay;
    }

    /// <summary>
    /// Builds the overlay only on the first call, so the button fields refer to the same instances
    /// for the widget's whole life.
    /// </summary>
    private void EnsureTitleEntryOverlay()
    {
        if (_titleEntryOverlay != null)
        {
            return;
        }

        _conditionOrderEntryButton = CreateTitleEntryButton(
            IconKeys.CommonCloudCondition,
            () => OpenConditionOrderWindowAsync());
        _stopOrderEntryButton = CreateTitleEntryButton(
            IconKeys.CommonStopProfitLoss,
            () => OpenStopOrderEntryWindowAsync());

        var divider = new Border { Width = 1, Height = ActionButtonDividerHeight, VerticalAlignment = VerticalAlignment.Center };
        divider.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Brush.Divider12"));

        _titleEntryOverlay = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                _conditionOrderEntryButton,
                _stopOrderEntryButton,
                divider
            }
        };
    }

    /// <summary>
    /// Makes a 20 by 20 icon button with no padding and a medium right margin that spaces it from
    /// the next button. A click calls onClick.
    /// </summary>
    private static FxButton CreateTitleEntryButton(string iconKey, Action onClick)
    {
        var button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Icon,
            IconKey = iconKey,
            IconSize = TitleEntryIconSize,
            Width = 20,
            Height = 20,
            MinWidth = 20,
            MinHeight = 20,
            Size = GalvaRiaControlSize.Small,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        button.SetMarginMetrics(ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginNone);
        button.SetPaddingMetrics(ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone);
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// The condition-order button needs attached-stop support. The stop-order button also needs an
    /// open position in the current contract, and its disabled tooltip says which of the two
    /// conditions is missing.
    /// </summary>
    private void RefreshTitleEntryButtons()
    {
        if (_titleEntryOverlay == null)
        {
            return;
        }

        var supportsAttachedStop = SupportsAttachedStop();

        ApplyTitleEntryState(_conditionOrderEntryButton, supportsAttachedStop, "新建条件单", "当前账户或合约不支持条件单");

        ApplyTitleEntryState(
            _stopOrderEntryButton,
            supportsAttachedStop && FindCurrentContractPosition() != null,
            "新建损盈单",
            supportsAttachedStop ? "当前合约没有持仓，无法创建损盈单" : "当前账户或合约不支持损盈单");
    }

    private static void ApplyTitleEntryState(FxButton? button, bool isEnabled, string enabledTip, string disabledTip)
    {
        if (button == null)
        {
            return;
        }

        button.IsEnabled = isEnabled;
        ToolTip.SetTip(button, isEnabled ? enabledTip : disabledTip);
    }

    /// <summary>
    /// Returns the first position of the current contract whose Position is above 0, counting
    /// frozen lots too. It returns null when there is no account, no valid contract or no position
    /// list.
    /// </summary>
    private PositionInfo? FindCurrentContractPosition()
    {
        if (CurrentAccount == null || _currentCode == null || _currentCode.IsBad)
        {
            return null;
        }

        var positions = this.Trade.PositionDataCenter.Get(CurrentAccount);
        if (positions == null)
        {
            return null;
        }

        foreach (var position in positions)
        {
            if (IsCurrentContractPosition(position) && position.Position > 0)
            {
                return position;
            }
        }

        return null;
    }
    #endregion
}
