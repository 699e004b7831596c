/*
 * Adds the stop-order and menu parts of the three-key order widget, plus helpers for margin text,
 * layout and its module. Opening the stop-order window runs a fixed order of checks: a current
 * position, attached-stop support, then condition signing. Only after those does it look up an
 * owner window and pass a snapshot of the current position plus snapshots of every speculative
 * position. The panel menu and the attached-stop toggle share the `_showBidAsk` and
 * `_attachedStopEnabled` flags with the layout code. After each change they call `ApplyLayout`
 * again with the last known width and height. `OrderEntryAbsorptionPanel` gives its second child
 * its full height and lets the first child shrink into the space that remains.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.CompositeControl.Settings;
using GalvaRia.CompositeControl.Settings.Shell;
using GalvaRia.CompositeControl.TradeControl;
using GalvaRia.CompositeControl.Trade.StopOrders;
using GalvaRia.Interface;
using GalvaRia.Trade.Abstractions;
using GalvaRia.Trade.Abstractions.Command;
using GalvaRia.Logging;

using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.UI;

using GalvaRia.Trade.Widgets.Common;

namespace GalvaRia.Trade.Widgets.ThreeKeyOrderWidget;

public partial class ThreeKeyOrderWidget
{
    /// <summary>
    /// Every failure, including exceptions from the signing service or from window creation, is
    /// logged and shown as an error toast. None of them is passed on to the caller.
    /// </summary>
    private async Task OpenStopOrderEntryWindowAsync()
    {
        try
        {
            var position = FindCurrentContractPosition();
            if (position == null || !SupportsAttachedStop())
            {
                return;
            }

            // `ConfigureAwait(true)` resumes on the captured context, so the window lookup and
            // window creation that follow run back on the UI thread.
            if (!await EnsureConditionSignedAsync(ConditionSignScene.StopOrder, "止盈止损").ConfigureAwait(true))
            {
                return;
            }

            if (TopLevel.GetTopLevel(this) is not Window owner)
            {
                LogHelper.Trade.LogError("[ThreeKeyOrderWidget] 未取到宿主窗口，无法打开损盈单弹窗");
                return;
            }

            // The window is shown modeless against the owner. The full position list is taken
            // once, at this moment, so later position updates do not change what the window was
            // given.
            new StopOrderEditWindow(
                ToStopOrderSnapshot(position),
                null,
                FreezeAllStopOrderPositions())
                .ShowDetachedModeless(owner);
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"[ThreeKeyOrderWidget] 打开损盈单弹窗失败：{ex}");
            TradeOperationHelper.ShowErrorToast("止盈止损", "打开失败，请稍后重试");
        }
    }

    /// <summary>
    /// The available quantity is `Position - Frozen`, floored at zero. For example, a Position of 5
    /// with 3 frozen gives 2, and a Position of 5 with 7 frozen gives 0. The offset is resolved
    /// from the exchange, the `IsMoNi` result for the account and the close-today setting for the
    /// contract.
    /// </summary>
    private GalvaRia.CompositeControl.Trade.StopOrders.StopOrderPositionSnapshot ToStopOrderSnapshot(PositionInfo position)
    {
        var code = new Code_F(position.Symbol, position.Exchange);
        var todayMode = ServiceLocator.TryGetService<ITradeSettingsAccessor>().ShouldCloseTodayForContract(code);
        return new GalvaRia.CompositeControl.Trade.StopOrders.StopOrderPositionSnapshot(
            CurrentAccount,
            code,
            position.Symbol,
            position.PosSide == PosSide.Long,
            Math.Max(0, position.Position - position.Frozen),
            position.HoldAvgPrice,
            StopOrderPositionRules.ResolveOffset(code.Exchange, CompanyCollection.IsMoNi(CurrentAccount), todayMode),
            position.Position,
            position.DropIncomeFloat,
            position.OpenAvgPrice,
            position.Margin);
    }

    /// <summary>
    /// Returns an empty list when there is no account. Otherwise it keeps only speculation
    /// positions whose quantity is above zero, in the order the position data center returns them.
    /// </summary>
    private IReadOnlyList<GalvaRia.CompositeControl.Trade.StopOrders.StopOrderPositionSnapshot> FreezeAllStopOrderPositions()
    {
        var list = new List<GalvaRia.CompositeControl.Trade.StopOrders.StopOrderPositionSnapshot>();
        if (CurrentAccount == null)
        {
            return list;
        }

        foreach (var position in Trade.PositionDataCenter.Get(CurrentAccount)
                     .Where(p => p.Position > 0 && p.HedgeFlag == HedgeFlag.Speculation))
        {
            list.Add(ToStopOrderSnapshot(position));
        }

        return list;
    }

    /// <summary>
    /// Returns true when no signing service is registered, when the result is null, or when the
    /// result is not an error. Any error result returns false, so the caller stops.
    /// </summary>
    private async Task<bool> EnsureConditionSignedAsync(ConditionSignScene scene, string toastTitle)
    {
        var signService = ServiceLocator.TryGetService<IConditionSignService>();
        if (signService == null)
        {
            return true;
        }

        var result = await signService.EnsureSignedAsync(scene, CurrentAccount).ConfigureAwait(true);
        if (result == null || !result.IsError)
        {
            return true;
        }

        // 用户取消（ErrorNo=-10）不弹 toast
        if (result.ErrorNo != -10)
        {
            TradeOperationHelper.ShowErrorToast(toastTitle, result.ErrorMsg);
        }

        return false;
    }

    /// <summary>菜单项勾选态：勾选时返回 CommonChecked 图标，未勾选返回 null。</summary>
    private static Control? CreateMenuCheckIcon(bool isChecked) => isChecked
        ? new GalvaRiaIcon(IconKeys.CommonChecked, "Brush.IconPrimary", "Brush.IconPrimary")
        {
            Width = TitleEntryIconSize,
            Height = TitleEntryIconSize,
            VerticalAlignment = VerticalAlignment.Center
        }
        : null;

    /// <summary>
    /// 面板菜单：卡片布局（买一卖一显示、附加止盈止损）、交易设置、账单查询及密码管理。
    /// </summary>
    public IEnumerable<object> GetPanelMenuItems(DiyPanelMenuContext context)
    {
        // Each menu build creates new items. The check icon shows the flag as it was when the menu
        // was built.
        var bidAskToggle = new FxMenuItem { Header = "买一卖一" };
        bidAskToggle.Icon = CreateMenuCheckIcon(_showBidAsk);
        // Both cards are changed before `UpdateBidAskWrapperVisibility`, because the wrapper's
        // visibility is read from the cards' own visibility.
        bidAskToggle.Click += (_, _) =>
        {
            _showBidAsk = !_showBidAsk;
            _bid1Card.IsVisible = _showBidAsk;
            _ask1Card.IsVisible = _showBidAsk;
            UpdateBidAskWrapperVisibility();
            ApplyLayout(_lastLayoutWidth, _lastLayoutHeight);
            TradeCbas.ReportStatus("交易下单", "买一卖一显示", _showBidAsk ? "开启" : "关闭");
        };

        var layoutMenu = new FxMenuItem { Header = "卡片布局" };
        layoutMenu.Icon = new FxTextBlock { Text = "≡" };
        layoutMenu.Items.Add(bidAskToggle);

        // Support is checked when the menu is built. If the account or contract cannot create
        // conditions at that moment, the attached-stop entry is left out entirely.
        if (SupportsAttachedStop())
        {
            var attachedStopToggle = new FxMenuItem { Header = "附加止盈止损" };
            attachedStopToggle.Icon = CreateMenuCheckIcon(_attachedStopEnabled);
            attachedStopToggle.Click += (_, _) =>
            {
                SetAttachedStopEnabled(!_attachedStopEnabled);
            };
            layoutMenu.Items.Add(attachedStopToggle);
        }

        // This is an iterator method. Items and their handlers are created only as the caller
        // enumerates, and again on each new enumeration.
        yield return layoutMenu;

        var tradeSetting = new FxMenuItem { Header = "交易设置" };
        tradeSetting.Icon = new FxTextBlock { Text = "≡" };
        tradeSetting.Click += (_, _) =>
        {
            SystemSettingsWindow.ShowFor(this, SettingsContentTabId.TradeStatusBarSettings, WindowStartupLocation.CenterScreen);
        };
        yield return tradeSetting;

        var statementPassword = new FxMenuItem { Header = "账单查询及密码管理" };
        statementPassword.Icon = new FxTextBlock { Text = "≡" };
        statementPassword.Click += (_, _) =>
        {
            // With no current account, clicking this item does nothing.
            if (CurrentAccount == null)
            {
                return;
            }
            var win = new GalvaRia.Trade.Widgets.Account.AccountManagementWindow(CurrentAccount);
            OpenOwnedWindow(win);
        };
        yield return statementPassword;
    }

    /// <summary>
    /// 当前账户与标的是否支持「附加止盈止损」入口。
    /// </summary>
    private bool SupportsAttachedStop()
    {
        // The short-circuit order means `SupportCreate` is only reached with a non-null account
        // and a code that is not null and not `IsBad`.
        var stopService = ServiceLocator.TryGetService<IConditionSwitchService>();
        return stopService != null
               && CurrentAccount != null
               && _currentCode != null
               && !_currentCode.IsBad
               && stopService.SupportCreate(CurrentAccount, _currentCode);
    }

    /// <summary>
    /// 切换「附加止盈止损」开关：显示/隐藏下单区内嵌的编辑框并重排布局。
    /// </summary>
    private void SetAttachedStopEnabled(bool enabled)
    {
        // The flag is stored first, so the next menu build shows the new check state. The editor
        // is only toggled if it has been created.
        _attachedStopEnabled = enabled;
        if (_attachedStopEditor != null)
        {
            _attachedStopEditor.IsVisible = enabled;
        }

        ApplyLayout(_lastLayoutWidth, _lastLayoutHeight);
        TradeCbas.ReportStatus("交易下单", "附加止盈止损", enabled ? "开启" : "关闭");
    }

    /// <summary>买一卖一父容器可见性随两张卡片连动：两张卡均收起时整体隐藏。</summary>
    private void UpdateBidAskWrapperVisibility()
    {
        // A single visible card is enough to keep the wrapper shown.
        _bidAskWrapper.IsVisible = _bid1Card.IsVisible || _ask1Card.IsVisible;
    }

    /// <summary>多头保证金优先取接口值；缺失时回退到每手数量 × 参考价估算。</summary>
    private static double ResolveLongMarginOrEstimate(double marginLong, bool hasReferencePrice, double referencePrice, double lots)
    {
        // The interface value is used whenever it is positive. Only when it is zero or negative,
        // and both lots and a reference price exist, is it replaced by the estimate. Example:
        // marginLong 0, lots 10 and price 3500 give 35000. With no reference price, the zero is
        // returned unchanged.
        var margin = marginLong;
        if (margin <= 0 && lots > 0 && hasReferencePrice)
        {
            margin = referencePrice * lots;
        }

        return margin;
    }

    /// <summary>
    /// 止盈止损计算用的每手保证金：取多头保证金（或其估算值）与空头保证金中的较大值。
    /// </summary>
    private static double ResolveStopOffsetMargin(double marginLong, double marginShort, bool hasReferencePrice, double referencePrice, double lots)
    {
        // Example: a long value estimated at 35000 and a short margin of 4200 give 35000. If both
        // are zero or missing, the result is zero.
        return Math.Max(ResolveLongMarginOrEstimate(marginLong, hasReferencePrice, referencePrice, lots), marginShort);
    }

    /// <summary>
    /// 刷新合约信息行：期权显示每手数量、权利金和保证金；其余品种显示合约乘数/每手单位和保证金。
    /// </summary>
    private void UpdateContractInfoText(Code_F code)
    {
        // When there is no text control or no code, the text and layout are left untouched.
        if (_contractInfoText == null || code == null)
        {
            return;
        }

        var name = code.GetChineseName();
        // When the contract is not in the quote cache, lots falls back to 0. That turns off the
        // lot text and every estimate below.
        var quoteInfo = FindContractInfoFromQuoteCache(c => c.Symbol == code.InstrumentId && c.Exchange == code.Exchange);
        var lots = quoteInfo?.Lots ?? 0.0;
        var hasReferencePrice = TryResolveMarginReferencePrice(code, out var referencePrice);

        // One value serves both branches: options show it as the premium (权利金), and other products
        // show it as margin (保证金).
        var premium = ResolveLongMarginOrEstimate(_currentMarginInfo.MarginLong, hasReferencePrice, referencePrice, lots);

        // 保证金取空头保证金；缺失时按每手数量 × 参考价 × 保证金比例估算。
        var margin = _currentMarginInfo.MarginShort;
        if (margin <= 0 && hasReferencePrice && lots > 0)
        {
            // Example: price 3500, 10 lots and a ratio of 0.12 from `GetMarginRatio` give 4200.
            margin = referencePrice * lots * GetMarginRatio();
        }

        var ci = "";
        // An empty or blank name leaves the text empty, so the line is hidden below, even when
        // margin values exist.
        if (!string.IsNullOrWhiteSpace(name))
        {
            ci = $"*{name}";
            // The product class of the current contract info is preferred. The code's own product
            // class is used only when that info is null.
            if (IsOptionProduct(_currentContractInfo?.ProductClass ?? code.ProductClass))
            {
                if (lots > 0)
                {
                    // The `G` format prints the lot count without trailing zeros, for example 10
                    // rather than 10.0.
                    ci += $"  每手数量{lots:G}";
                }

                if (premium > 0)
                {
                    ci += $"  权利金{premium:F1}";
                }

                if (margin > 0)
                {
                    ci += $"  保证金{margin:F1}";
                }
            }
            else
            {
                if (lots > 0)
                {
                    // 指数点计价且单位为「乘数」时标「合约乘数N元/点」，单位为「乘数」或空时标「合约乘数N」，
                    // 其余按计量单位标「每手N{单位}」。
                    var varietyCode = code.GetVarietyCode();
                    // An unknown variety leaves `variety` null, so `unit` is null and the text
                    // falls back to the plain "合约乘数N" form.
                    VarietyManager.VarietyInfos.TryGetValue(varietyCode, out var variety);
                    var unit = variety?.UnitName?.Trim();
                    if (variety?.PriceUnit == "指数点" && unit == "乘数")
                    {
                        unit = "元/点";
                    }

                    var lotText = unit switch
                    {
                        "元/点" => $"  合约乘数{lots:G}元/点",
                        "乘数" or null or "" => $"  合约乘数{lots:G}",
                        _ => $"  每手{lots:G}{unit}",
                    };
                    ci += lotText;
                }

                if (premium > 0)
                {
                    ci += $"  保证金{premium:F1}";
                }
            }
        }

        _contractInfoText.Text = ci;
        // The line is hidden exactly when no text was built.
        _contractInfoText.IsVisible = !string.IsNullOrEmpty(ci);
        // 合约信息文本变化（含清空）后重算下单区布局。
        ApplyLayout(_lastLayoutWidth, _lastLayoutHeight);
    }

    /// <summary>
    /// Returns null for a null predicate, a null cache or no match. The search runs under
    /// `QuerySupport.LockObjDic`, the same lock object used around the shared quote-derived
    /// contract list.
    /// </summary>
    private static ContractInfo? FindContractInfoFromQuoteCache(Func<ContractInfo, bool> predicate)
    {
        if (predicate == null)
            return null;

        lock (QuerySupport.LockObjDic)
        {
            return QuerySupport.ContractInfosFromQuotes?.FirstOrDefault(predicate);
        }
    }

    /// <summary>下单区操作按钮间距 token。</summary>
    private static readonly string s_orderEntryActionGapMetricKey = ComponentMetricKeys.GapMd;

    /// <summary>按钮尺寸 token。</summary>
    private static readonly string ButtonLargeHeightMetricKey = ComponentMetricKey("button.large", "Height");
    private static readonly string ButtonSmallHeightMetricKey = ComponentMetricKey("button.small", "Height");
    private static readonly string ButtonLargeRadiusMetricKey = ComponentMetricKey("button.large", "Radius.Medium");

    // 子 ID 起始值
    private static int _subIdSeed = 9000;

    /// <summary>下单指令弹层入口项节点。</summary>
    private sealed record CommandPopupItem(Border Container, FxTextBlock Text, GalvaRiaIcon CheckIcon, string Label, string Description);

    /// <summary>
    /// Each entry pairs an order command with its short label and its description text.
    /// </summary>
    private static readonly (OrderCommand Cmd, string Label, string Description)[] CmdItems =
    [
        (OrderCommand.GFD, "GFD", "限价指令当日有效"),
        (OrderCommand.FAK, "FAK", "立即成交剩余撤销"),
        (OrderCommand.FOK, "FOK", "全部成交否则全撤"),
        (OrderCommand.GIS, "GIS", "限价指令小结有效"),
    ];

    /// <summary>下单按钮各视觉节点。</summary>
    private sealed class OrderButtonVisualState
    {
        /// <summary>
        /// All nodes are required and set only through `init`, so a state object is complete once
        /// it is created.
        /// </summary>
        public required StackPanel Column { get; init; }
        public required Border Button { get; init; }
        public required Grid ContentGrid { get; init; }
        public required Border LabelHost { get; init; }
        public required FxTextBlock LabelText { get; init; }
        public required Border PriceHost { get; init; }
        public required FxTextBlock PriceText { get; init; }
        public required Border Divider { get; init; }
        public required FxTextBlock SubText { get; init; }
        public required Border SubCard { get; init; }
    }

    /// <summary>
    /// 两段式面板：第二个子元素按期望高度完整显示，第一个子元素吸收剩余高度（不小于 MinTopHeight）。
    /// </summary>
    private sealed class OrderEntryAbsorptionPanel : Panel
    {
        /// <summary>
        /// The vertical gap placed between the two children, counted in both measure and arrange.
        /// </summary>
        public static readonly StyledProperty<double> SpacingProperty =
            AvaloniaProperty.Register<OrderEntryAbsorptionPanel, double>(nameof(Spacing));

        public static readonly StyledProperty<double> MinTopHeightProperty =
            AvaloniaProperty.Register<OrderEntryAbsorptionPanel, double>(nameof(MinTopHeight));

        static OrderEntryAbsorptionPanel()
        {
            // Registering both properties as measure-affecting makes a change to either one
            // trigger a new measure pass.
            AffectsMeasure<OrderEntryAbsorptionPanel>(SpacingProperty, MinTopHeightProperty);
        }

        public double Spacing
        {
            get => GetValue(SpacingProperty);
            set => SetValue(SpacingProperty, value);
        }

        public double MinTopHeight
        {
            get => GetValue(MinTopHeightProperty);
            set => SetValue(MinTopHeightProperty, value);
        }

        /// <summary>
        /// With fewer than two children the base `Panel` measuring is used. The bottom child is
        /// measured with unlimited height, so it always asks for its full height. Example:
        /// available height 400, spacing 8 and bottom 150 give the top 242. If the bottom asks for
        /// 420, the top gets `MinTopHeight`, and the reported height can exceed the available
        /// height.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            if (Children.Count < 2)
            {
                return base.MeasureOverride(availableSize);
            }

            var top = Children[0];
            var bottom = Children[1];
            bottom.Measure(new Size(availableSize.Width, double.PositiveInfinity));
            var bottomHeight = bottom.DesiredSize.Height;
            var topAvailable = Math.Max(MinTopHeight, availableSize.Height - Spacing - bottomHeight);
            top.Measure(new Size(availableSize.Width, topAvailable));
            var topHeight = top.DesiredSize.Height;
            return new Size(
                Math.Max(top.DesiredSize.Width, bottom.DesiredSize.Width),
                topHeight + Spacing + bottomHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (Children.Count < 2)
            {
                return base.ArrangeOverride(finalSize);
            }

            var top = Children[0];
            var bottom = Children[1];
            var topDesired = top.DesiredSize.Height;
            var bottomHeight = bottom.DesiredSize.Height;
            // If everything fits, the top keeps its desired height and any extra space stays below
            // the bottom child. Otherwise the top shrinks, but never below `MinTopHeight`.
            // Example: final height 400, spacing 8, top desired 300 and bottom 150 need 458, so
            // the top gets 242 and the bottom starts at 250.
            var topHeight = topDesired + Spacing + bottomHeight <= finalSize.Height
                ? topDesired
                : Math.Max(MinTopHeight, finalSize.Height - Spacing - bottomHeight);
            top.Arrange(new Rect(0, 0, finalSize.Width, topHeight));
            bottom.Arrange(new Rect(0, topHeight + Spacing, finalSize.Width, bottomHeight));
            return finalSize;
        }
    }

    private enum OrderEntryLayoutMode
    {
        Wide = 0,
        Normal = 1,
        Narrow = 2,
    }
}

/// <summary>
/// Creates the three-key order widget with the trade service from the service locator. It is
/// registered under the futures main-invest widget key.
/// </summary>
public class ThreeKeyOrderWidgetModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.FuturesMainInvest;

    public override Widget CreateWidget()
    {
        return new ThreeKeyOrderWidget(ServiceLocator.GetService<ITrade>());
    }
}
