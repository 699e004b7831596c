/*
 * Base class for trade widgets that keeps one broker account in step across three sources: the
 * header account switcher, an optional shared TradeContext, and the trade caller manager's current
 * account. Every path that picks an account passes it through ResolveLiveAccount, so an account
 * the manager no longer holds becomes null or is replaced by a default. Every switch then ends in
 * SwitchAccountAsync, which sets CurrentAccount and the switcher before calling the subclass's
 * OnAccountSwitchedAsync. Contract, fill-quantity and product-filter changes from the context are
 * posted to the UI thread and passed to virtual hooks. Subclass data-event subscriptions follow
 * Loaded and Unloaded through a flag, and a separate static class returns the config accessor only
 * once the config service is initialised.
 */
using System.Collections;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.VisualTree;
using GalvaRia.Business.Layout;
using GalvaRia.Business.TradeLink;
using GalvaRia.CompositeControl.TradeLogin;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Trade.Widgets.Common.Formatting;
using GalvaRia.UI;

namespace GalvaRia.Trade.Widgets.Common;

public abstract class TradeWidgetBase : Widget, ITradeWidget
{
    /// <summary>
    /// Assigned from a constructor argument that may be null; the caller-manager lookup in the
    /// constructor reads it with a null-conditional access.
    /// </summary>
    protected readonly ITrade Trade;

    /// <summary>
    /// When this is null, ResolveLiveAccount treats every non-null account as live, and no manager
    /// account event is subscribed.
    /// </summary>
    private readonly ITradeCallerManager? _callerManager;
    /// <summary>
    /// Written only through the TradeContext property, which moves the four context handlers from
    /// the old context to the new one.
    /// </summary>
    private TradeContext? _tradeContext;
    /// <summary>
    /// Filled by the out parameter of BuildShell; its colour shows which context group the widget
    /// is linked to.
    /// </summary>
    private Border? _groupBar;
    /// <summary>
    /// Guards SubscribeToDataEvents and UnsubscribeFromDataEvents so each subclass hook runs once
    /// between calls to the other.
    /// </summary>
    private bool   _dataEventsSubscribed;

    /// <summary>
    /// Attached in the constructor with the concrete type name and released first in Dispose.
    /// </summary>
    private readonly IDisposable _controlActionTracker;
    private ITradeCallerService? _tradeCallerService;

    protected TradeAccountSwitcherControl Switcher { get; }
    protected virtual bool ShowTradeContextGroupBar => true;
    protected virtual bool ShowShellHeader => true;

    /// <summary>
    /// 交易组件订阅的行情推送应来自实例内或 <see cref="TradeContext"/> 的合约，不得响应全局合约事件（例如双击 K 线）。
    /// </summary>
    protected override bool ShouldHandleGlobalMarketInitial(string market) => false;

    public BrokerAccount? CurrentAccount { get; private set; }

    /// <summary>
    /// Resolved on first read. If the lookup returns null, the field stays null and the lookup is
    /// tried again on the next read.
    /// </summary>
    protected ITradeCallerService TradeCallerService => _tradeCallerService ??= ServiceLocator.TryGetService<ITradeCallerService>();

    public bool SwitcherVisible
    {
        get => Switcher.IsVisible;
        set => Switcher.IsVisible = value;
    }

    public TradeContext? TradeContext
    {
        get => _tradeContext;
        set
        {
            // Assigning the same context again is a no-op, so its handlers are never attached
            // twice.
            if (_tradeContext == value) return;

            if (_tradeContext != null)
            {
                _tradeContext.AccountChanged -= OnContextAccountChanged;
                _tradeContext.ContractChanged -= OnContextContractChanged;
                _tradeContext.FillQuantityChanged -= OnContextFillQuantityChanged;
                _tradeContext.ProductFilterChanged -= OnContextProductFilterChanged;
            }

            _tradeContext = value;

            if (_tradeContext != null)
            {
                _tradeContext.AccountChanged += OnContextAccountChanged;
                _tradeContext.ContractChanged += OnContextContractChanged;
                _tradeContext.FillQuantityChanged += OnContextFillQuantityChanged;
                _tradeContext.ProductFilterChanged += OnContextProductFilterChanged;
                // 关联时同步当前状态
                if (_tradeContext.CurrentContract != null && !_tradeContext.CurrentContract.IsBad)
                {
                    // The contract is read now so that the deferred call uses it even if the
                    // context changes before the dispatcher runs the callback.
                    var cachedContract = _tradeContext.CurrentContract;
                    // Posted to the UI thread and not awaited, so the subclass sees the contract
                    // some time after the setter returns.
                    Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => OnContractChanged(cachedContract));
                }
                // The account is synced at once through the same handler the context event uses,
                // which filters out accounts that are no longer live.
                if (_tradeContext.CurrentAccount != null && _tradeContext.CurrentAccount != CurrentAccount)
                {
                    OnContextAccountChanged(_tradeContext.CurrentAccount);
                }
                if (_tradeContext.HasProductFilter)
                {
                    var cachedProductFilter = _tradeContext.CurrentProductFilter;
                    Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => OnProductFilterChanged(cachedProductFilter));
                }
            }

            // 更新标识条颜色：清除关联时透明，关联时同步设置
            if (_groupBar != null)
            {
                // The bar is hidden when the context is cleared or when a subclass turns off
                // ShowTradeContextGroupBar; it is coloured from the context's group.
                _groupBar.IsVisible = value != null && ShowTradeContextGroupBar;
                _groupBar.Background = value != null
                    ? new ImmutableSolidColorBrush(value.GroupColor)
                    : Brushes.Transparent;
            }
        }
    }

    /// <summary>账户切换时触发</summary>
    public event Action<BrokerAccount?>? AccountChanged;
    public event Action<BrokerAccount?>? AccountRemoved;

    /// <summary>关联上下文的产品过滤变化时触发；由本实例自身发起的变化不会回调本方法。</summary>
    protected virtual void OnProductFilterChanged(ProductClass productFilter) { }

    /// <summary>
    /// A filter change that this instance started passes itself as the source, so it is not echoed
    /// back into its own hook.
    /// </summary>
    private void OnContextProductFilterChanged(ProductClass productFilter, object? source)
    {
        if (!ReferenceEquals(source, this))
        {
            OnProductFilterChanged(productFilter);
        }
    }

    protected TradeWidgetBase(ITrade? trade)
    {
        Trade = trade!;
        _controlActionTracker = TradeControlActionTracker.Attach(this, GetType().Name);

        _callerManager = Trade?.TradeCallerManagerService;
        Switcher = new TradeAccountSwitcherControl();
        // A user pick in the switcher first switches this widget and then writes the result to the
        // context. If the context raises AccountChanged back to this instance,
        // OnContextAccountChanged finds the account already current and does not switch again.
        Switcher.AccountSwitched += async account =>
        {
            try
            {
                await SwitchAccountAsync(account);
                if (_tradeContext != null) _tradeContext.CurrentAccount = CurrentAccount;
                AccountChanged?.Invoke(CurrentAccount);
            }
            catch (Exception ex)
            {
                // The handler is an async void lambda, so any exception from the switch or from
                // the subclass hook has to be caught here.
                LogHelper.Trade.LogError("[TradeWidgetBase] AccountSwitched failed: " + ex);
            }
        };
        Switcher.AccountRemoved += ba => AccountRemoved?.Invoke(ba);

        // 构建 Shell：[可选GroupBar] + 可选 WidgetHeader + 组件内容
        Content = BuildShell();

        // 订阅账户清理事件
        if (_callerManager != null)
        {
            // Detached in Dispose; the handler reacts to logins, logouts and account changes in
            // the manager.
            _callerManager.CurrentAccountChanged += OnCurrentAccountChanged;
        }
        // Data events are subscribed at construction, before the first Loaded.
        EnsureDataEventsSubscribed();

        // 首次加载时尝试初始化账户
        Loaded += async (_, _) =>
        {
            try
            {
                // 实例可能先 Unloaded 后 Loaded，必须保证 Trade 数据事件已挂回本实例。
                EnsureDataEventsUnsubscribed();
                EnsureDataEventsSubscribed();

                // Selection order: the widget's own live account, replaced by the switcher's live
                // account if that differs, then the context's live account if still nothing, then
                // the default. Example: CurrentAccount was removed, the switcher is empty and the
                // context holds live account B, so B is chosen.
                var selected = ResolveLiveAccount(CurrentAccount);
                var switcherSelected = ResolveLiveAccount(Switcher.CurrentAccount);
                if (switcherSelected != null && selected != switcherSelected)
                {
                    selected = switcherSelected;
                }

                var contextSelected = ResolveLiveAccount(_tradeContext?.CurrentAccount);
                if (selected == null && contextSelected != null)
                {
                    selected = contextSelected;
                }
                if (selected == null)
                {
                    selected = GetDefaultLiveAccount();
                }
                // The context is overwritten only when its own account is not live, so a valid
                // choice already in the context is kept.
                if (_tradeContext != null && _tradeContext.CurrentAccount != selected &&
                    ResolveLiveAccount(_tradeContext.CurrentAccount) == null)
                {
                    _tradeContext.CurrentAccount = selected;
                }
                // When both are null, no switch happens, so OnAccountSwitchedAsync is not called
                // with null for a widget that never had an account.
                if (selected != null || CurrentAccount != null)
                {
                    await SwitchAccountAsync(selected);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("[TradeWidgetBase] Loaded sync failed: " + ex);
            }
        };

        // Because of the flag, the later unsubscribe in Dispose does nothing if Unloaded has
        // already run.
        Unloaded += (_, _) =>
        {
            EnsureDataEventsUnsubscribed();
        };
    }

    private void EnsureDataEventsSubscribed()
    {
        if (_dataEventsSubscribed) return;
        SubscribeToDataEvents();
        _dataEventsSubscribed = true;
    }

    private void EnsureDataEventsUnsubscribed()
    {
        if (!_dataEventsSubscribed) return;
        UnsubscribeFromDataEvents();
        _dataEventsSubscribed = false;
    }

    /// <summary>
    /// Runs inside the base constructor, so ShowShellHeader is read before any derived constructor
    /// body has run. Overrides must not depend on state that body sets. The two builders are passed
    /// to the factory as lambdas.
    /// </summary>
    private Control BuildShell()
        => TradeWidgetUiFactory.CreateTradeWidgetShell(
            Switcher,
            ShowShellHeader,
            () => BuildHeaderFilterControl(),
            () => BuildContent(),
            out _groupBar);

    /// <summary>
    /// Normalises the account and updates both CurrentAccount and the switcher before awaiting the
    /// subclass hook. It neither raises AccountChanged nor writes to the context; the callers that
    /// need those do them.
    /// </summary>
    public async Task SwitchAccountAsync(BrokerAccount? newAccount)
    {
        var normalizedAccount = ResolveLiveAccount(newAccount);
        CurrentAccount = normalizedAccount;
        Switcher.CurrentAccount = normalizedAccount;
        await OnAccountSwitchedAsync(normalizedAccount);
    }

    protected abstract Control BuildContent();

    /// <summary>
    /// 返回顶栏右侧的过滤器控件，null 则不显示（默认）。
    /// 子类可重写以在 LoginBar 旁嵌入 ComboBox 等控件。
    /// </summary>
    protected virtual Control? BuildHeaderFilterControl() => null;

    /// <summary>
    /// 账户切换后执行，加载数据
    /// </summary>
    protected abstract Task OnAccountSwitchedAsync(BrokerAccount? newAccount);

    /// <summary>
    /// The default refresh does nothing and completes at once.
    /// </summary>
    public virtual Task RefreshAsync() => Task.CompletedTask;

    /// <summary>
    /// Lets subclasses raise AccountChanged, which is otherwise raised only after a switcher pick.
    /// </summary>
    protected void RaiseAccountChanged(BrokerAccount? account)
    {
        AccountChanged?.Invoke(account);
    }





    /// <summary>
    /// Called only through the Ensure pair, on construction, on Loaded and on Unloaded or Dispose.
    /// </summary>
    protected abstract void SubscribeToDataEvents();
    protected abstract void UnsubscribeFromDataEvents();

    /// <summary>
    /// If the context names an account that is gone, the default account is written to the context
    /// and the handler returns without switching. The switch then happens only if the context
    /// raises AccountChanged for that value. Example: X was removed and D is the default, so the
    /// context is set to D. When there is no context, or the context already holds D, the widget
    /// switches to D directly.
    /// </summary>
    private async void OnContextAccountChanged(BrokerAccount? account)
    {
        try
        {
            var liveAccount = ResolveLiveAccount(account);
            if (account != null && liveAccount == null)
            {
                liveAccount = GetDefaultLiveAccount();
                if (_tradeContext != null && _tradeContext.CurrentAccount != liveAccount)
                {
                    _tradeContext.CurrentAccount = liveAccount;
                    return;
                }
            }
            if (liveAccount != CurrentAccount)
            {
                await SwitchAccountOnUiThreadAsync(liveAccount);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("[TradeWidgetBase] OnContextAccountChanged failed: " + ex);
        }
    }

    /// <summary>
    /// Switches inline when already on the UI thread; otherwise it awaits the switch marshalled
    /// through the dispatcher.
    /// </summary>
    private async Task SwitchAccountOnUiThreadAsync(BrokerAccount? account)
    {
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            await SwitchAccountAsync(account);
            return;
        }

        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => SwitchAccountAsync(account));
    }

    /// <summary>
    /// A null account clears things only where they are no longer live. If a context exists and its
    /// account is stale, the context is cleared and the handler returns. Otherwise the widget
    /// clears its own account only if that one is stale.
    /// </summary>
    private async void OnCurrentAccountChanged(BrokerAccount? account)
    {
        try
        {
            if (account == null)
            {
                // 账户登出，清除本组件的账户
                if (_tradeContext != null && ResolveLiveAccount(_tradeContext.CurrentAccount) == null)
                {
                    _tradeContext.CurrentAccount = null;
                    return;
                }
                if (ResolveLiveAccount(CurrentAccount) == null)
                {
                    await SwitchAccountOnUiThreadAsync(null);
                }
                return;
            }

            // 仅当当前账户仍然存在时才响应事件
            // 避免删除非当前账户时被误清除
            var callerManager = _callerManager;
            // A non-null account that the manager does not hold is ignored.
            if (callerManager?.Exists(account) != true)
            {
                return;
            }

            // With a context, the new account is written to the context only if the context is
            // empty or stale, or already holds that account. The widget then follows through its
            // context handler, not directly.
            if (_tradeContext != null)
            {
                var contextAccount = ResolveLiveAccount(_tradeContext.CurrentAccount);
                if (_tradeContext.CurrentAccount == null || contextAccount == null || _tradeContext.CurrentAccount == account)
                {
                    _tradeContext.CurrentAccount = account;
                }
                return;
            }

            // Without a context, the manager's account is adopted only if this widget has no live
            // account or already has that one.
            var selectedAccount = ResolveLiveAccount(CurrentAccount);
            if (selectedAccount != null && selectedAccount != account)
            {
                return;
            }

            await SwitchAccountOnUiThreadAsync(account);
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("[TradeWidgetBase] OnCurrentAccountChanged failed: " + ex);
        }
    }

    /// <summary>
    /// Null maps to null. With no manager the account is returned as is; otherwise it is returned
    /// only if the manager reports that it exists.
    /// </summary>
    private BrokerAccount? ResolveLiveAccount(BrokerAccount? account)
    {
        if (account == null)
        {
            return null;
        }
        var callerManager = _callerManager;
        if (callerManager == null)
        {
            return account;
        }
        return callerManager.Exists(account) ? account : null;
    }

    /// <summary>
    /// Prefers the manager's current account if it is live, and otherwise takes the first account
    /// the manager lists. It returns null when there is no manager or the list is empty.
    /// </summary>
    private BrokerAccount? GetDefaultLiveAccount()
    {
        var current = ResolveLiveAccount(_callerManager?.CurrentAccount);
        if (current != null)
        {
            return current;
        }
        return _callerManager?.GetAccounts()?.FirstOrDefault();
    }

    /// <summary>
    /// Null and bad contracts are dropped before dispatch. Nothing awaits the posted callback, so
    /// exceptions inside it are logged there.
    /// </summary>
    private void OnContextContractChanged(Code_F code)
    {
        if (code == null || code.IsBad) return;
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            try { OnContractChanged(code); }
            catch (Exception ex) { LogHelper.Trade.LogError("[TradeWidgetBase] OnContextContractChanged failed: " + ex); }
        });
    }

    protected virtual void OnContractChanged(Code_F code) { }

    /// <summary>
    /// Every quantity is forwarded without filtering; only the hook call is moved onto the UI
    /// thread.
    /// </summary>
    private void OnContextFillQuantityChanged(int qty)
    {
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            try { OnFillQuantityChanged(qty); }
            catch (Exception ex) { LogHelper.Trade.LogError("[TradeWidgetBase] OnContextFillQuantityChanged failed: " + ex); }
        });
    }

    protected virtual void OnFillQuantityChanged(int qty) { }

    /// <summary>
    /// Order of teardown: the tracker, the manager event, then TradeContext = null, which detaches
    /// the context handlers through the setter and hides the group bar. After that come the data
    /// events, the switcher and the base class.
    /// </summary>
    public override void Dispose()
    {
        _controlActionTracker.Dispose();
        if (_callerManager != null)
        {
            _callerManager.CurrentAccountChanged -= OnCurrentAccountChanged;
        }
        TradeContext = null;
        EnsureDataEventsUnsubscribed();
        Switcher.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// A null window is ignored. Inside a Window the new window opens as a dialog owned by it;
    /// otherwise it is shown without an owner.
    /// </summary>
    protected void OpenOwnedWindow(Window window)
    {
        if (window == null)
        {
            return;
        }

        if (TopLevel.GetTopLevel(this) is Window owner)
        {
            OpenOwnedWindowAsync(window, owner);
            return;
        }

        window.Show();
    }

    /// <summary>
    /// async void, so failures are caught here. If ShowDialog throws, the window is shown modeless
    /// instead.
    /// </summary>
    protected async void OpenOwnedWindowAsync(Window window, Window parentWindow)
    {
        try
        {
            await window.ShowDialog(parentWindow);
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"[TradeWidgetBase] OpenOwnedWindowAsync failed: {ex}");
            window.Show();
        }
    }

    /// <summary>创建统一配置的交易数据表格（AutoGenerateColumns=false 需自定义列）</summary>
    protected static FxDataGrid CreateTradeDataGrid(IEnumerable itemsSource, Action? refreshAction = null)
        => TradeWidgetUiFactory.CreateTradeDataGrid(itemsSource, refreshAction);

    /// <summary>
    /// Same as the overload above, with an extra key passed on to the factory.
    /// </summary>
    protected static FxDataGrid CreateTradeDataGrid(IEnumerable itemsSource, string persistKey, Action? refreshAction = null)
        => TradeWidgetUiFactory.CreateTradeDataGrid(itemsSource, persistKey, refreshAction);

    /// <summary>
    /// 构建交易表格专用列（单元格工厂 + 可选 sortMemberPath）。
    /// </summary>
    public static DataGridTemplateColumn CreateTradeTemplateColumn<T>(string header, double width, double minWidth,
        Func<T, Control> cellFactory, string? sortMemberPath = null, bool canUserSort = true,
        Thickness? headerTextMargin = null, TextAlignment? headerTextAlignment = null,
        Thickness? contentTextMargin = null, TextAlignment contentTextAlignment = Avalonia.Media.TextAlignment.Center)
        => TradeWidgetUiFactory.CreateTradeTemplateColumn(
            header,
            width,
            minWidth,
            cellFactory,
            sortMemberPath,
            canUserSort,
            headerTextMargin,
            headerTextAlignment,
            contentTextMargin,
            contentTextAlignment);

    /// <summary>
    /// 右键按住时实时把选中行切到光标下方的那一行。
    /// 使用 PointerPressed 而非 ContextRequested：后者在多数平台下只在右键
    /// 松开后才触发，用户感知上是“按住右键时不会选中对应行”。
    /// DataGrid 行由虚拟化容器承载，直接取 e.Source.DataContext 在滚动/复用
    /// 场景下常拿到陈旧指针，因此必须 FindAncestorOfType&lt;DataGridRow&gt;。
    /// </summary>
    protected static void SelectRowUnderPointer(DataGrid? grid, PointerPressedEventArgs e)
    {
        // The row is resolved before the grid is checked; a click on nothing that belongs to a row
        // leaves the selection unchanged.
        var row = ResolveRowItemUnderPointer(e);
        if (grid == null || row == null) return;
        grid.SelectedItem = row;
    }

    internal static object? ResolveRowItemUnderPointer(PointerPressedEventArgs e)
    {
        // The event source is cast to a visual and the search walks up to its DataGridRow. The
        // row's DataContext is the item that gets selected.
        var visual = (e as RoutedEventArgs)?.Source as Avalonia.Visual;
        if (visual == null) return null;
        var row = visual as DataGridRow ?? visual.FindAncestorOfType<DataGridRow>();
        return row?.DataContext;
    }

    /// <summary>
    /// 生成合约号超链接单元格，点击跳转到合约页
    /// </summary>
    protected Control CreateContractLinkCell(string symbol, Exchange_F exchange = Exchange_F.NONE)
    {
        // A null symbol shows empty text. Only a symbol that is not blank gets hover and click
        // link behaviour.
        var tb = TradeColumnFactory.PrimaryText(symbol ?? string.Empty);
        if (!string.IsNullOrWhiteSpace(symbol))
        {
            return AttachContractLink(tb, () => (symbol, exchange));
        }
        return tb;
    }

    protected TCell AttachContractLink<TCell>(
        TCell cell,
        Func<(string Symbol, Exchange_F Exchange)> contractProvider) where TCell : TextBlock
    {
        // The provider is called on every hover and click, so a reused cell always links to the
        // contract it holds at that moment.
        cell.Cursor = new Cursor(StandardCursorType.Hand);
        cell.PointerEntered += (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(contractProvider().Symbol))
            {
                cell.TextDecorations = TextDecorations.Underline;
            }
        };
        cell.PointerExited += (_, _) => cell.TextDecorations = null;
        cell.PointerPressed += (_, e) =>
        {
            // Only a left-button press navigates; right-clicks still reach row-selection handlers.
            if (!e.GetCurrentPoint(cell).Properties.IsLeftButtonPressed) return;
            var contract = contractProvider();
            var symbol = contract.Symbol;
            var exchange = contract.Exchange;
            if (!string.IsNullOrWhiteSpace(symbol))
                NavigateToContractPage(cell, symbol, exchange);
        };
        return cell;
    }

    /// <summary>
    /// Converts the symbol and exchange into a security through the code table. An unresolved or
    /// bad result is logged at info level and skipped. When no selection dispatcher is registered,
    /// nothing happens.
    /// </summary>
    private static void NavigateToContractPage(Avalonia.Controls.Control source, string symbol, Exchange_F exchange)
    {
        try
        {
            var security = QuerySupport.ConvertSymbolToSecurity(symbol, exchange);
            if (Security.IsNullOrBad(security))
            {
                LogHelper.Trade.LogInfo($"[TradeWidgetBase] 合约号跳转跳过：码表解析不出行情代码 symbol={symbol}, exchange={exchange}");
                return;
            }

            ServiceLocator.TryGetService<GalvaRia.Interface.Selection.ISecuritySelectionDispatcher>()
                ?.Dispatch(source, security, GalvaRia.Interface.Selection.SecuritySelectionScopeKind.MainPage, GalvaRia.Interface.Selection.SecuritySelectionSource.TradeContextSync);
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("[TradeWidgetBase] 合约号跳转失败：" + ex);
        }
    }
    /// <summary>
    /// 获取列头所在的 DataGridColumn
    /// </summary>
    protected static DataGridColumn? GetOwningColumn(DataGridColumnHeader header)
        => TradeWidgetUiFactory.GetOwningColumn(header);

    /// <summary>
    /// 应用列头点击产生的排序请求
    /// 传入原始列表和当前 Avalonia 表格实例（用于读取排序列），返回排序后的新列表。
    /// </summary>
    protected static IEnumerable<T> ApplySavedColumnSort<T>(IEnumerable<T> list, DataGrid grid)
        => TradeWidgetUiFactory.ApplySavedColumnSort(list, grid);

    /// <summary>
    /// 通用比较器，处理数字、日期和交易数据文本中的排序。
    /// </summary>
    protected static IComparer<object> TradeSortComparer => TradeWidgetUiFactory.TradeSortComparer;

    /// <summary>
    /// 获取交易表格行的排序键
    /// </summary>
    protected static object? GetTradeSortKey<T>(T item, DataGridColumn sortCol)
        => TradeWidgetUiFactory.GetTradeSortKey(item, sortCol);

    /// <summary>
    /// 用排序后的新列表替换原始集合
    /// </summary>
    protected static void BulkReplace<T>(ObservableCollection<T> target, IEnumerable<T> newItems)
    {
        // A null target is ignored. A null source leaves the target empty after Clear. The
        // collection raises one Reset and then one Add notification per item.
        if (target == null)
        {
            return;
        }
        target.Clear();
        if (newItems == null)
        {
            return;
        }
        foreach (var item in newItems)
        {
            target.Add(item);
        }
    }


    /// <summary>
    /// A null widget or null work does nothing. Any exception from the work is logged with the
    /// widget's concrete type name and not rethrown.
    /// </summary>
    protected static async Task SafeRefresh(TradeWidgetBase? widget, Func<Task> work)
    {
        if (widget == null || work == null)
        {
            return;
        }
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"{widget.GetType().Name}.RefreshAsync error: {ex}");
        }
    }
}

/// <summary>
/// Gives trade widgets access to configuration only once the configuration service exists and
/// reports itself initialised.
/// </summary>
internal static class TradeWidgetConfigAccess
{
    /// <summary>
    /// Looked up again on every read, so it returns null until IsInitialized is true and the
    /// accessor afterwards, if one is registered.
    /// </summary>
    internal static GalvaRia.Interface.Configuration.IConfigAccessor? Accessor
    {
        get
        {
            var configService = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.TryGetService<GalvaRia.Interface.Configuration.IConfigService>();
            if (configService?.IsInitialized != true)
            {
                return null;
            }

            return GalvaRia.ServiceBase.Infrastructure.ServiceLocator.TryGetService<GalvaRia.Interface.Configuration.IConfigAccessor>();
        }
    }
}
