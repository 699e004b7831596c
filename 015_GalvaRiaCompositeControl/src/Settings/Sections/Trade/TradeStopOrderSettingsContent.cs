/*
 * Builds the stop-order settings card. The order-price, validity and base-price rows write their
 * choices into the shared Draft and save them. The auto-cancel switch is not part of Draft: it is
 * read and written through the condition-order service for the current account. Account changes
 * are listened to only while the control is attached to the visual tree, and each change resets
 * the switch to off before re-querying. Service results resume off the UI thread and are posted
 * back through Dispatcher. A suppress flag separates code-driven switch updates from user toggles,
 * so loading a state never calls the service.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using System.Threading.Tasks;
using GalvaRia.Business.TradeSettings;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Settings.Sections.Trade;

internal sealed class TradeStopOrderSettingsContent : TradeSettingsContentBase
{
    private const string AutoCancelHelpText =
        "已清仓合约自动删除损盈单" + "\n" +
        "开启表示后续的持仓合约（区分方向）清仓后对应的止盈止损单：全部自动删除。" + "\n" +
        "1、止盈止损单不包括平仓条件单；" + "\n" +
        "2、开关状态只对当前资金账户生效。";

    // 停止单基准价：0=第一批成交价，1=开仓委托发出时对价。
    private const string BasePriceHelpText =
        "当最新价与基准价之间的价差达到价差设置中数值时，将会触发止损止盈。";
    /// <summary>
    /// Array order is the combo item order; a combo index maps back to its enum value through this
    /// array.
    /// </summary>
    private static readonly (LimitStopBasePrice Value, string Text)[] BasePriceOptions =
    {
        (LimitStopBasePrice.FirstTradePrice, "第一批成交价"),
        (LimitStopBasePrice.CPTWhenOpen, "开仓委托发出时对价"),
    };

    /// <summary>
    /// The closed selector is fixed at 120 while its drop-down list is 176 wide; 20 is kept free at
    /// the right of the selection text.
    /// </summary>
    private const double BasePriceSelectorWidth = 120d;
    private const double BasePriceDropDownWidth = 176d;
    private const double BasePriceSelectionTextRightReserve = 20d;

    /// <summary>
    /// Assigned when the row is built; until then ApplyAutoCancelSwitch does nothing.
    /// </summary>
    private FxSwitch? _autoCancelSwitch;
    /// <summary>
    /// True only while code sets IsChecked, so the switch callback can ignore changes it did not
    /// get from the user.
    /// </summary>
    private bool _suppressAutoCancelCallback;
    /// <summary>
    /// Non-null means the handler is attached; this guards against subscribing twice on repeated
    /// attach.
    /// </summary>
    private ITradeCallerManager? _callerManager;

    internal TradeStopOrderSettingsContent(TradeSettingsEditContext context)
        : base(context)
    {
        ReloadContent();

        // 订阅 / 退订账户切换事件。
        AttachedToVisualTree += (_, _) => SubscribeAccountChanges();
        // Detaching removes the handler so the manager keeps no reference to a control that has
        // left the tree.
        DetachedFromVisualTree += (_, _) => UnsubscribeAccountChanges();
    }

    private void SubscribeAccountChanges()
    {
        if (_callerManager != null)
        {
            return;
        }
        var tradeService = ServiceLocator.GetService<ITrade>();
        var manager = tradeService?.TradeCallerManagerService;
        // No subscription is made when the service or manager is missing; _callerManager stays
        // null, so the next attach tries again.
        if (manager == null)
        {
            return;
        }
        manager.CurrentAccountChanged += OnCurrentAccountChanged;
        _callerManager = manager;
    }

    private void UnsubscribeAccountChanges()
    {
        if (_callerManager == null)
        {
            return;
        }
        _callerManager.CurrentAccountChanged -= OnCurrentAccountChanged;
        _callerManager = null;
    }

    private void OnCurrentAccountChanged(BrokerAccount account)
    {
        // Posted to the UI thread because it touches the switch. The switch is first forced off so
        // the previous account's state is not shown while the query runs; if the query fails, it
        // stays off.
        Dispatcher.UIThread.Post(() =>
        {
            ApplyAutoCancelSwitch(false);
            _ = LoadAutoCancelStateAsync(ApplyAutoCancelSwitch);
        });
    }

    private void ApplyAutoCancelSwitch(bool value)
    {
        if (_autoCancelSwitch == null)
        {
            return;
        }
        // The finally block clears the flag even if setting IsChecked throws; otherwise every
        // later user toggle would be ignored.
        _suppressAutoCancelCallback = true;
        try
        {
            _autoCancelSwitch.IsChecked = value;
        }
        finally
        {
            _suppressAutoCancelCallback = false;
        }
    }

    protected override global::Avalonia.Controls.Control BuildContentCore()
    {
        var panel = CreateCardBody();

        // 行 1：止损 / 保本单委托价
        panel.Children.Add(CreateDefaultPriceComboRow(
            "止损/保本单委托价",
            Draft.StopOrder.LossOrderPriceType,
            WithAutoSave((OrderType v) => Draft.StopOrder.LossOrderPriceType = v)));

        // 行 2：止盈单委托价
        panel.Children.Add(CreateDefaultPriceComboRow(
            "止盈单委托价",
            Draft.StopOrder.ProfitOrderPriceType,
            WithAutoSave((OrderType v) => Draft.StopOrder.ProfitOrderPriceType = v)));

        // 行 3：有效期（持久化键 StopOrder.Validity）
        panel.Children.Add(CreateValidPeriodRow());

        // 行 4：基准价
        panel.Children.Add(CreateBasePriceRow());

        // 行 5：清仓自动删除损盈单（开关）
        panel.Children.Add(CreateAutoCancelRow());

        panel.Children.Add(CreateRiskTip(
            "修改以上设置后仅对后续建立的止损止盈生效。",
            "当使用自定义页面多账户交易功能时，止损止盈设置仅对交易组中具有期权云损盈权限的账户生效。",
            "开启自动止损止盈在开仓委托成交后自动生成止损止盈单，且止损止盈单都在云端运行，软件关闭后仍然有效。",
            "止损止盈单不保证成交，市价、超价、对手价下单，50%的概率成交在对手价，与触发价有1个点或更多的交易滑点。",
            "止损止盈单触发后，若持仓可用手数不足时，则会在触发条件单后委托失败。"));

        return CreateCard(panel);
    }

    // 清仓自动删除损盈单：切换后调用服务接口，失败回滚开关并提示错误
    private Control CreateAutoCancelRow()
    {
        FxSwitch? toggle = null;
        var row = CreateSwitchRow(
            "清仓自动删除损盈单",
            false,
            value =>
            {
                if (_suppressAutoCancelCallback)
                {
                    return;
                }

                // Fire-and-forget. Any rollback goes through ApplyAutoCancelSwitch, whose suppress
                // flag stops the rollback from calling the service again.
                _ = ApplyAutoCancelAsync(value, ApplyAutoCancelSwitch);
            },
            out toggle,
            AutoCancelHelpText);
        _autoCancelSwitch = toggle;
        // The switch shows false until this query completes and posts the real state.
        _ = LoadAutoCancelStateAsync(ApplyAutoCancelSwitch);
        return row;
    }

    private async Task ApplyAutoCancelAsync(bool value, Action<bool> applySwitchState)
    {
        var account = ResolveCurrentAccount();
        var condiOrderOp = ResolveCondiOrderOpService();

        // This runs before any await, on the thread that raised the toggle, so the rollback is
        // applied directly. Example: turning the switch on with no logged-in account flips it back
        // off.
        if (account == null || condiOrderOp == null)
        {
            applySwitchState(!value);
            TradeSettingsContentBase.ShowTradeErrorToast("清仓自动删除损盈单", "未找到当前交易账户，请先登录交易");
            return;
        }

        // ConfigureAwait(false) lets the continuation run off the UI thread, so any switch update
        // below is posted through Dispatcher.
        var result = await condiOrderOp.SetAutoCancelAsync(account, value).ConfigureAwait(false);
        // On success nothing is done, because the switch already shows the value the user chose.
        if (result.IsError)
        {
            LogHelper.Trade.LogError($"[TradeStopOrderSettingsContent] SetAutoCancelAsync failed. errorNo={result.ErrorNo}");
            Dispatcher.UIThread.Post(() =>
            {
                applySwitchState(!value);
                TradeSettingsContentBase.ShowTradeErrorToast("清仓自动删除损盈单", "设置失败，请稍后重试");
            });
        }
    }

    private async Task LoadAutoCancelStateAsync(Action<bool> applySwitchState)
    {
        var account = ResolveCurrentAccount();
        var condiOrderOp = ResolveCondiOrderOpService();
        if (account == null || condiOrderOp == null)
        {
            return;
        }

        var result = await condiOrderOp.QueryAutoCancelAsync(account).ConfigureAwait(false);
        // On failure the switch keeps whatever it currently shows.
        if (result.IsError)
        {
            LogHelper.Trade.LogError($"[TradeStopOrderSettingsContent] QueryAutoCancelAsync failed. errorNo={result.ErrorNo}");
            return;
        }

        var shouldEnable = result.Data;
        Dispatcher.UIThread.Post(() => applySwitchState(shouldEnable));
    }

    private static BrokerAccount? ResolveCurrentAccount()
    {
        var tradeService = ServiceLocator.GetService<ITrade>();
        return tradeService?.TradeCallerManagerService?.CurrentAccount;
    }

    private static ICondiOrderOpService? ResolveCondiOrderOpService()
    {
        return ServiceLocator.TryGetService<ICondiOrderOpService>();
    }

    // 基准价下拉
    private Control CreateBasePriceRow()
    {
        var itemsSource = new string[BasePriceOptions.Length];
        for (var i = 0; i < itemsSource.Length; i++)
        {
            itemsSource[i] = BasePriceOptions[i].Text;
        }

        // IndexOfBasePrice returns 0 for an unlisted value, so itemsSource[selectedIndex] is
        // always in range.
        var selectedIndex = IndexOfBasePrice(Draft.StopOrder.BasePrice);
        var combo = SettingsControlFactory.CreatePrimaryComboBox(itemsSource, itemsSource[selectedIndex], BasePriceDropDownWidth);
        // 基准价下拉框限宽。
        combo.Width = BasePriceSelectorWidth;
        combo.MinWidth = BasePriceSelectorWidth;
        combo.MaxWidth = BasePriceSelectorWidth;
        combo.ExpandSelectionContentIntoGlyphColumn = true;
        combo.SelectionContentRightReserve = BasePriceSelectionTextRightReserve;
        combo.SelectionChanged += (_, _) =>
        {
            var index = combo.SelectedIndex;
            // Guards against index -1, which is reported when the selection is cleared.
            if (index < 0 || index >= BasePriceOptions.Length)
            {
                return;
            }
            Draft.StopOrder.BasePrice = BasePriceOptions[index].Value;
            SaveDraftTradeSettings();
        };
        return CreateSettingRow("基准价", combo, BasePriceHelpText);
    }

    private static int IndexOfBasePrice(LimitStopBasePrice value)
    {
        for (var i = 0; i < BasePriceOptions.Length; i++)
        {
            if (BasePriceOptions[i].Value == value)
            {
                return i;
            }
        }
        return 0;
    }

    // 有效期下拉：条目来自条件单有效期枚举，切换时把所选显示名写回 StopOrder.Validity 并自动保存。
    private Control CreateValidPeriodRow()
    {
        // Items follow ConditionValidPeriods.DisplayOrder; Validity is stored as the display-name
        // string, not as the enum value.
        var periods = ConditionValidPeriods.DisplayOrder;
        var itemsSource = new string[periods.Count];
        for (var i = 0; i < itemsSource.Length; i++)
        {
            itemsSource[i] = ConditionValidPeriods.GetDisplayName(periods[i]);
        }

        // The stored name is turned back into a period and located in DisplayOrder to preselect
        // the matching item.
        var selectedIndex = ConditionValidPeriods.IndexOf(
            ConditionValidPeriods.FromDisplayName(Draft.StopOrder.Validity));
        var combo = SettingsControlFactory.CreatePrimaryComboBox(itemsSource, itemsSource[selectedIndex], 136d);
        combo.SelectionChanged += (_, _) =>
        {
            var index = combo.SelectedIndex;
            if (index < 0 || index >= ConditionValidPeriods.DisplayOrder.Count)
            {
                return;
            }
            // Writes the display name of the chosen period so the stored text matches what
            // FromDisplayName reads on the next build.
            Draft.StopOrder.Validity = ConditionValidPeriods.GetDisplayName(
                ConditionValidPeriods.DisplayOrder[index]);
            SaveDraftTradeSettings();
        };
        return CreateSettingRow("有效期", combo);
    }
}
