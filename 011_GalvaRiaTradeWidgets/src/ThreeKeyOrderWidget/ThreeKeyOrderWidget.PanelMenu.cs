/*
 * Builds the widget's panel chrome: a top-right overlay with condition-order and stop-profit/loss
 * entry buttons, and the panel's context-menu items. Button state and menu contents are derived on
 * demand from the current account, the current contract code, the condition-switch service and the
 * account's positions. The stop-order entry rechecks its preconditions when clicked, then requires
 * condition signing and an owning Window before opening the editor with snapshots of speculation
 * positions. The menu toggles the shared _showBidAsk and _attachedStopEnabled flags and reapplies
 * layout using the last stored size. Contract info text combines the quote-cache contract size
 * with margins, estimating a margin from the reference price when the reported value is not
 * positive.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using GalvaRia.CompositeControl.Settings;
using GalvaRia.CompositeControl.Settings.Shell;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Trade.Widgets.Account;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.Trade.Widgets.ThreeKeyOrderWidget;

public partial class ThreeKeyOrderWidget
{
    /// <summary>
    /// Called each time the host asks for the overlay. The overlay is created only once, but button
    /// state is refreshed on every call, and the overlay is detached from any previous Panel parent
    /// so the host can add it again.
    /// </summary>
    public Control? GetPanelTopRightOverlay(DiyPanelMenuContext context)
    {
        EnsureTitleEntryOverlay();
        RefreshTitleEntryButtons();

        if (_titleEntryOverlay!.Parent is Panel parent)
            parent.Children.Remove(_titleEntryOverlay);

        return _titleEntryOverlay;
    }

    private void EnsureTitleEntryOverlay()
    {
        if (_titleEntryOverlay is not null)
            return;

        // The returned Task is discarded. OpenStopOrderEntryWindowAsync catches and logs its own
        // exceptions and shows a toast.
        _conditionOrderEntryButton = CreateTitleEntryButton(FigmaIconKeys.CommonCloudCondition24, () => OpenConditionOrderWindowAsync());
        _stopOrderEntryButton = CreateTitleEntryButton(FigmaIconKeys.CommonStopProfitLoss24, () => OpenStopOrderEntryWindowAsync());

        var divider = new global::Avalonia.Controls.Border
        {
            Width = 1,
            Height = ActionButtonDividerHeight,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A dynamic resource binding lets the divider colour follow resource or theme changes
        // without rebuilding the overlay.
        divider.Bind(
            global::Avalonia.Controls.Border.BackgroundProperty,
            new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Divider12"));

        _titleEntryOverlay = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Child order sets the visual order from left to right: condition button, stop button,
        // then the divider.
        _titleEntryOverlay.Children.Add(_conditionOrderEntryButton);
        _titleEntryOverlay.Children.Add(_stopOrderEntryButton);
        _titleEntryOverlay.Children.Add(divider);
    }

    private static FxButton CreateTitleEntryButton(string iconKey, Action onClick)
    {
        var button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.TextPrimary,
            IconKey = iconKey,
            IconSize = TitleEntryIconSize,
            Size = GalvaRiaControlSize.Small,
        };
        // Width, height and both minimums are set locally to 20, making a fixed 20×20 icon button.
        button.Width = 20;
        button.Height = 20;
        button.MinWidth = 20;
        button.MinHeight = 20;
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.VerticalContentAlignment = VerticalAlignment.Center;
        button.VerticalAlignment = VerticalAlignment.Center;
        button.Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand);
        // Only the right margin is non-zero, which spaces each button from the next one. Zero
        // padding leaves the whole 20×20 area to the icon.
        button.SetMarginMetrics(
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginMd,
            ComponentMetricKeys.MarginNone);
        button.SetPaddingMetrics(
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingNone);
        button.Click += (_, _) => onClick();
        return button;
    }

    private void RefreshTitleEntryButtons()
    {
        if (_titleEntryOverlay is null)
            return;

        var supportsAttachedStop = SupportsAttachedStop();
        ApplyTitleEntryState(_conditionOrderEntryButton,
            supportsAttachedStop,
            "新建条件单",
            "当前账户或合约不支持条件单");
        // The stop button also needs a position with a positive quantity. Its disabled tooltip
        // names the failing condition: if attached stops are supported but there is no position,
        // the no-position message is shown; otherwise the unsupported message is shown.
        ApplyTitleEntryState(_stopOrderEntryButton,
            supportsAttachedStop && FindCurrentContractPosition() is not null,
            "新建损盈单",
            supportsAttachedStop ? "当前合约没有持仓，无法创建损盈单" : "当前账户或合约不支持损盈单");
    }

    private static void ApplyTitleEntryState(FxButton? button, bool isEnabled, string enabledTip, string disabledTip)
    {
        // The buttons are null until EnsureTitleEntryOverlay runs, so this call is a no-op before
        // the overlay exists.
        if (button is null)
            return;

        button.IsEnabled = isEnabled;
        ToolTip.SetTip(button, isEnabled ? enabledTip : disabledTip);
    }

    /// <summary>
    /// Returns the first position for the current contract whose Position is greater than 0. It
    /// returns null if there is no account, no code, a bad code, no position list or no match.
    /// </summary>
    private PositionInfo? FindCurrentContractPosition()
    {
        if (CurrentAccount is null || _currentCode is null || _currentCode.IsBad)
            return null;

        var positions = Trade.PositionDataCenter.Get(CurrentAccount);
        if (positions is null)
            return null;

        foreach (var position in positions)
        {
            if (IsCurrentContractPosition(position) && position.Position > 0)
                return position;
        }

        return null;
    }

    private async System.Threading.Tasks.Task OpenStopOrderEntryWindowAsync()
    {
        try
        {
            var position = FindCurrentContractPosition();
            // State may have changed since the buttons were last refreshed, so the preconditions
            // are checked again and the method returns silently if they fail.
            if (position is null || !SupportsAttachedStop())
                return;

            if (!await EnsureConditionSignedAsync(GalvaRia.Interface.Trade.ConditionSignScene.StopOrder, "止盈止损"))
                return;

            if (global::Avalonia.Controls.TopLevel.GetTopLevel(this) is not Window owner)
            {
                LogHelper.Trade.LogError("[ThreeKeyOrderWidget] 未取到宿主窗口，无法打开损盈单弹窗");
                return;
            }

            // The editor gets the clicked position, a null second argument, and snapshots of every
            // eligible position taken at this moment.
            var window = new GalvaRia.CompositeControl.Trade.StopOrders.StopOrderEditWindow(
                ToStopOrderSnapshot(position),
                null,
                FreezeAllStopOrderPositions());
            window.ShowDetachedModeless(owner);
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("[ThreeKeyOrderWidget] 打开损盈单弹窗失败：" + ex);
            TradeOperationHelper.ShowErrorToast("止盈止损", "打开失败，请稍后重试");
        }
    }

    /// <summary>
    /// Available quantity is Position minus Frozen, clamped at 0. For example, Position 5 with
    /// Frozen 2 gives 3, and Position 5 with Frozen 7 gives 0. Close-today is true only when the
    /// settings service exists and the code is valid.
    /// </summary>
    private GalvaRia.CompositeControl.Trade.StopOrders.StopOrderPositionSnapshot ToStopOrderSnapshot(PositionInfo position)
    {
        var code = new Code_F(position.Symbol, position.Exchange);
        var tradeSettings = ServiceLocator.TryGetService<GalvaRia.Interface.Trade.ITradeSettingsAccessor>();
        var shouldCloseToday = tradeSettings is not null
            && !code.IsBad
            && tradeSettings.ShouldCloseToday(code.GetVarietyCode());
        return new GalvaRia.CompositeControl.Trade.StopOrders.StopOrderPositionSnapshot(
            CurrentAccount,
            code,
            position.Symbol,
            position.PosSide == PosSide.Long,
            Math.Max(0, position.Position - position.Frozen),
            position.HoldAvgPrice,
            GalvaRia.Interface.Trade.StopOrderPositionRules.ResolveOffset(code.Exchange, CompanyCollection.IsMoNi(CurrentAccount), shouldCloseToday),
            position.Position,
            position.DropIncomeFloat,
            position.OpenAvgPrice,
            position.Margin);
    }

    private IReadOnlyList<GalvaRia.CompositeControl.Trade.StopOrders.StopOrderPositionSnapshot> FreezeAllStopOrderPositions()
    {
        var snapshots = new List<GalvaRia.CompositeControl.Trade.StopOrders.StopOrderPositionSnapshot>();
        // With no account, an empty list is returned instead of null.
        if (CurrentAccount is null)
            return snapshots;

        var positions = Trade.PositionDataCenter.Get(CurrentAccount);
        foreach (var position in positions)
        {
            // Only positions with a positive quantity and the Speculation hedge flag are included.
            if (position.Position <= 0 || position.HedgeFlag != GalvaRia.Model.HedgeFlag.Speculation)
                continue;

            snapshots.Add(ToStopOrderSnapshot(position));
        }

        return snapshots;
    }

    private async System.Threading.Tasks.Task<bool> EnsureConditionSignedAsync(GalvaRia.Interface.Trade.ConditionSignScene scene, string toastTitle)
    {
        // A missing sign service counts as signed, so the caller goes ahead.
        var signService = ServiceLocator.TryGetService<GalvaRia.Interface.Trade.IConditionSignService>();
        if (signService is null)
            return true;

        // ConfigureAwait(true) resumes on the captured context, so the toast and the caller's
        // window creation stay on the original (UI) thread.
        var result = await signService.EnsureSignedAsync(scene, CurrentAccount).ConfigureAwait(true);
        if (result is null || !result.IsError)
            return true;

        // Any error returns false. The toast is suppressed only for ErrorNo -10; every other error
        // shows its message.
        if (result.ErrorNo != -10)
            TradeOperationHelper.ShowErrorToast(toastTitle, result.ErrorMsg);
        return false;
    }

    private static Control? CreateMenuCheckIcon(bool isChecked)
    {
        // Unchecked items get no icon at all rather than a blank placeholder.
        if (!isChecked)
            return null;

        return new GalvaRiaIcon(
            FigmaIconKeys.CommonChecked24,
            "Brush.IconPrimary",
            "Brush.IconPrimary")
        {
            Width = TitleEntryIconSize,
            Height = TitleEntryIconSize,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// Because this is an iterator, menu items are built again on each enumeration. Check icons
    /// therefore reflect _showBidAsk and _attachedStopEnabled at that moment, and the attached-stop
    /// item appears only while SupportsAttachedStop is true.
    /// </summary>
    public IEnumerable<object> GetPanelMenuItems(DiyPanelMenuContext context)
    {
        var displaySettingsItem = new FxMenuItem { Header = "买一卖一", Icon = CreateMenuCheckIcon(_showBidAsk) };
        displaySettingsItem.Click += (_, _) =>
        {
            // Both bid and ask cards follow the single flag. The wrapper's visibility is then
            // recomputed, and layout is reapplied at the last stored size because the card height
            // changes.
            _showBidAsk = !_showBidAsk;
            _bid1Card!.IsVisible = _showBidAsk;
            _ask1Card!.IsVisible = _showBidAsk;
            UpdateBidAskWrapperVisibility();
            ApplyLayout(_lastLayoutWidth, _lastLayoutHeight);
            TradeCbas.ReportStatus("交易下单", "买一卖一显示", _showBidAsk ? "开启" : "关闭");
        };

        var cardLayoutMenu = new FxMenuItem { Header = "卡片布局", Icon = new FxTextBlock { Text = "≡" } };
        cardLayoutMenu.Items.Add(displaySettingsItem);

        if (SupportsAttachedStop())
        {
            var attachedStopMenu = new FxMenuItem { Header = "附加止盈止损", Icon = CreateMenuCheckIcon(_attachedStopEnabled) };
            attachedStopMenu.Click += (_, _) => SetAttachedStopEnabled(!_attachedStopEnabled);
            cardLayoutMenu.Items.Add(attachedStopMenu);
        }

        yield return cardLayoutMenu;

        var navigateSystemSetting = new FxMenuItem { Header = "交易设置", Icon = new FxTextBlock { Text = "≡" } };
        navigateSystemSetting.Click += (_, _) =>
        {
            // Opens system settings on the general trade tab, centred on the screen, without
            // blocking the widget.
            var window = new SystemSettingsWindow(SettingsContentTabId.TradeGeneral) { WindowStartupLocation = WindowStartupLocation.CenterScreen };
            window.ShowDetachedModeless(this);
        };
        yield return navigateSystemSetting;

        var accountManagementMenu = new FxMenuItem { Header = "账单查询及密码管理", Icon = new FxTextBlock { Text = "≡" } };
        accountManagementMenu.Click += (_, _) =>
        {
            // Without an account the click does nothing, because AccountManagementWindow is
            // constructed from the account.
            if (CurrentAccount is null)
                return;
            var window = new AccountManagementWindow(CurrentAccount);
            OpenOwnedWindow(window);
        };
        yield return accountManagementMenu;
    }

    private bool SupportsAttachedStop()
    {
        // All five conditions must hold: the service exists, an account is set, a code is set, the
        // code is not bad, and the service's SupportCreate returns true.
        var service = ServiceLocator.TryGetService<GalvaRia.Interface.Trade.IConditionSwitchService>();
        return service is not null
            && CurrentAccount is not null
            && _currentCode is not null
            && !_currentCode.IsBad
            && service.SupportCreate(CurrentAccount, _currentCode);
    }

    private void SetAttachedStopEnabled(bool enabled)
    {
        _attachedStopEnabled = enabled;
        // The editor may not exist yet. In that case only the flag is stored, and layout is still
        // reapplied.
        if (_attachedStopEditor is not null)
            _attachedStopEditor.IsVisible = enabled;

        ApplyLayout(_lastLayoutWidth, _lastLayoutHeight);
        TradeCbas.ReportStatus("交易下单", "附加止盈止损", enabled ? "开启" : "关闭");
    }

    /// <summary>
    /// The wrapper stays visible while at least one of the two cards is visible.
    /// </summary>
    private void UpdateBidAskWrapperVisibility() =>
        _bidAskWrapper!.IsVisible = _bid1Card!.IsVisible || _ask1Card!.IsVisible;

    /// <summary>
    /// When the reported margin is not positive and both lots and a reference price are available,
    /// it is estimated as price × lots. For example, 0, price 3500 and lots 10 gives 35000; a
    /// positive reported margin is returned unchanged.
    /// </summary>
    private static double ResolveLongMarginOrEstimate(double marginLong, bool hasReferencePrice, double referencePrice, double lots)
    {
        var marginLongValue = marginLong;
        if (marginLongValue <= 0 && lots > 0 && hasReferencePrice)
            marginLongValue = referencePrice * lots;

        return marginLongValue;
    }

    private static double ResolveStopOffsetMargin(
        double marginLong,
        double marginShort,
        bool hasReferencePrice,
        double referencePrice,
        double lots)
    {
        // Only the long side gets the estimate fallback. The result is the larger of the two: long
        // 0 estimated to 35000 against short 20000 gives 35000.
        var longMargin = ResolveLongMarginOrEstimate(marginLong, hasReferencePrice, referencePrice, lots);
        var shortMargin = marginShort;
        return Math.Max(longMargin, shortMargin);
    }

    /// <summary>
    /// Exits early when the text block or the code is missing. _currentMarginInfo must already be
    /// set, because it is dereferenced without a check.
    /// </summary>
    private void UpdateContractInfoText(Code_F? code)
    {
        if (_contractInfoText is null || code is null)
            return;

        var chineseName = code.GetChineseName();
        var contractInfo = FindContractInfoFromQuoteCache(c => c.Symbol == code.InstrumentId && c.Exchange == code.Exchange);
        var contractSize = contractInfo?.Lots ?? 0;
        var hasReferencePrice = TryResolveMarginReferencePrice(code, out var referencePrice);
        var marginLong = ResolveLongMarginOrEstimate(_currentMarginInfo!.MarginLong, hasReferencePrice, referencePrice, contractSize);
        var marginShort = _currentMarginInfo.MarginShort;
        // A non-positive short margin is estimated as price × contract size × GetMarginRatio, so a
        // ratio of 0.1 at price 3500 and size 10 gives 3500.
        if (marginShort <= 0 && hasReferencePrice && contractSize > 0)
            marginShort = referencePrice * contractSize * GetMarginRatio();
        var text = "";

        // Without a Chinese name the text stays empty, and the block is hidden below.
        if (!string.IsNullOrWhiteSpace(chineseName))
        {
            text = "*" + chineseName;
            // Options show the long value as the premium and the short value as the margin. Other
            // products show the per-lot size in tonnes and only the long margin. Amounts use one
            // decimal place and sizes use the G format.
            if (IsOptionProduct(_currentContractInfo?.ProductClass ?? code.ProductClass))
            {
                if (contractSize > 0)
                    text += $"  每手数量{contractSize:G}";
                if (marginLong > 0)
                    text += $"  权利金{marginLong:F1}";
                if (marginShort > 0)
                    text += $"  保证金{marginShort:F1}";
            }
            else
            {
                if (contractSize > 0)
                    text += $"  每手{contractSize:G}吨";
                if (marginLong > 0)
                    text += $"  保证金{marginLong:F1}";
            }
        }

        _contractInfoText.Text = text;
        _contractInfoText.IsVisible = !string.IsNullOrEmpty(text);
        // Showing or hiding the info line changes the widget's height, so layout is reapplied at
        // the last size.
        ApplyLayout(_lastLayoutWidth, _lastLayoutHeight);
    }

    private static ContractInfo? FindContractInfoFromQuoteCache(Func<ContractInfo, bool> predicate)
    {
        if (predicate is null)
            return null;

        // The shared contract cache is read under QuerySupport.LockObjDic. A null cache or no
        // matching entry yields null.
        lock (QuerySupport.LockObjDic)
        {
            var contractInfosFromQuotes = QuerySupport.ContractInfosFromQuotes;
            return contractInfosFromQuotes?.FirstOrDefault(predicate);
        }
    }
}
