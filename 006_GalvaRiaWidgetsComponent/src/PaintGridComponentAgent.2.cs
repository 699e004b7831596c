/*
 * Builds the behaviour of security grids in two ways: it turns lists of component types into
 * function objects through a static factory table and registers them on a grid, and it attaches a
 * right-click menu. Binding a menu stores a per-widget config in a static weak table and
 * subscribes one handler. When a context request arrives, that handler snapshots the selection and
 * asks the watch list, mark and note services for state. It then decides which entries are visible
 * and enabled, connects each menu event to a service call or console event, and opens the menu at
 * the pointer. A widget must be bound before any request, or no menu appears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GalvaRia.Business.Layout;
using GalvaRia.Business.DiyArbitrage;
using GalvaRia.Business.WatchList;
using GalvaRia.Business;
using GalvaRia.Interface.Notes;
using GalvaRia.Interface.QuoteMark;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Note;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util.Config;

namespace GalvaRia.Widgets.Component;

/// <summary>
/// Widget 构件 Agent。
///
/// 职责：Function 工厂分发、控件初始化、右键菜单绑定。
/// 右键菜单点击回调经 <see cref="ConsoleEvents"/> 等进程级 Invoker 派发。
/// </summary>
public class PaintGridComponentAgent : IPaintGridComponentAgent
{
    #region 菜单列表（IPaintGridComponentAgent）

    /// <summary>
    /// Read-only seed for the default menu list. The property setter falls back to a copy of it
    /// when given null, so assigning null resets the list without ever exposing the template.
    /// </summary>
    private static readonly IReadOnlyList<PaintGridMenuType> DefaultMenuListTemplate =
    [
        PaintGridMenuType.AddToWatchList,
        PaintGridMenuType.RemoveFromWatchList,
        PaintGridMenuType.Separator,
        PaintGridMenuType.FutOrder,
        PaintGridMenuType.CloudWarning
    ];

    /// <summary>构件类型列表（IPaintGridComponentAgent）。</summary>
    private static readonly IReadOnlyList<PaintGridComponentType> DefaultComponentListTemplate =
    [
        PaintGridComponentType.SecuritiesSort,
        PaintGridComponentType.RequestSecurities,
        PaintGridComponentType.ToolTips
    ];

    /// <summary>
    /// 构件工厂表 —— 运行时按 <see cref="PaintGridComponentType"/> 查表创建
    /// <see cref="IPaintGridFunction"/> 实例（IPaintGridComponentAgent）。
    /// 新增构件类型时仅需在此表注册，无需改动消费侧。
    /// </summary>
    private static readonly Dictionary<PaintGridComponentType, Func<IPaintGridFunction>> FunctionFactories =
        new()
        {
            [PaintGridComponentType.SecuritiesSort] = () => new ColumnSortFunction(),
            [PaintGridComponentType.RequestSecurities] = () => new RequestSecuritiesFunction(),
            [PaintGridComponentType.ToolTips] = () => new ToolTipFunction(),
            [PaintGridComponentType.ColumnSortRestore] = () => new ColumnSortRestoreFunction(),
            [PaintGridComponentType.MiniTrend] = () => new MiniTrendFunction(),
            [PaintGridComponentType.CellNameExtraIcon] = () => new CellNameExtraIconFunction(),
            [PaintGridComponentType.ColumnHeaderSetting] = () => new ColumnHeaderSettingFunction(),
            [PaintGridComponentType.Sticky] = () => new StickyFunction()
        };

    /// <summary>
    /// Both accessors copy. Changing the list returned by the getter does not change the agent, and
    /// later changes to a list passed to the setter are not seen either.
    /// </summary>
    public List<PaintGridMenuType> DefaultMenuList
    {
        get => new(_defaultMenuList);
        // Null restores a fresh copy of the template instead of storing null, so the getter's copy
        // constructor never receives null.
        set => _defaultMenuList = value is null ? new List<PaintGridMenuType>(DefaultMenuListTemplate) : new List<PaintGridMenuType>(value);
    }

    /// <summary>
    /// Same copy-in and copy-out rules as DefaultMenuList, with null resetting to the component
    /// template.
    /// </summary>
    public List<PaintGridComponentType> DefaultComponentList
    {
        get => new(_defaultComponentList);
        set => _defaultComponentList = value is null ? new List<PaintGridComponentType>(DefaultComponentListTemplate) : new List<PaintGridComponentType>(value);
    }

    /// <summary>
    /// Each agent instance starts with its own copy of the static templates, so edits on one agent
    /// reach neither the templates nor other agents.
    /// </summary>
    private List<PaintGridMenuType> _defaultMenuList = new(DefaultMenuListTemplate);
    private List<PaintGridComponentType> _defaultComponentList = new(DefaultComponentListTemplate);

    #endregion

    #region 右键菜单绑定（IPaintGridComponentAgent）

    /// <summary>
    /// 为证券表格控件绑定右键菜单（IPaintGridComponentAgent）。
    /// <para>
    /// 本方法经 <see cref="ConditionalWeakTable{TKey,TValue}"/> 暂存 <c>MenuList</c> + 推断出的
    /// <c>WatchListType</c>，并在 <c>ContextRequested</c> 触发时通过 <c>sender</c> 定位 widget，
    /// 取当前选中证券列表，构 <see cref="SecurityGridContextMenu"/> 显示。
    /// </para>
    /// </summary>
    public void BindSecurityGridContextMenu(
        ISecurityGrid paintGrid,
        List<PaintGridMenuType> menuList)
    {
        // Only a Widget has ContextMenu and ContextRequested. Any other ISecurityGrid returns here
        // with no config stored, so it never gets a menu.
        if (paintGrid is not Widget widget)
            return;

        // 套利列表不从表格配置决定 WatchListType
        var isFromArbitrage =
            menuList.Contains(PaintGridMenuType.TradeDiyArbitrage) ||
            menuList.Contains(PaintGridMenuType.DeleteDiyArbitrage);
        // The watch list type comes from the grid's current config only for non-arbitrage lists
        // that implement IPaintGridBusinessConfig. A missing config or type gives None, and the
        // request handler later resolves None from the primary security's market.
        var watchListType = !isFromArbitrage
            && paintGrid is IPaintGridBusinessConfig businessConfig
            ? businessConfig.CurrentSecurityGridConfig?.CurrentWatchListType ?? WatchListType.None
            : WatchListType.None;

        // For non-arbitrage binds this keeps the caller's list by reference. The arbitrage branch
        // builds a new list, so the caller's list is never changed here.
        var configMenuList = menuList;
        // Only SetTopOfWatchList is checked, and when it is absent both entries are appended. For
        // example, [TradeDiyArbitrage] becomes [TradeDiyArbitrage, SetTopOfWatchList,
        // SetBottomOfWatchList]. A list that already holds SetTop but lacks SetBottom is left as
        // it is.
        if (isFromArbitrage
            && !configMenuList.Contains(PaintGridMenuType.SetTopOfWatchList))
        {
            configMenuList =
            [
                ..configMenuList,
                PaintGridMenuType.SetTopOfWatchList,
                PaintGridMenuType.SetBottomOfWatchList,
            ];
        }

        // ConditionalWeakTable.Add throws when the key already exists. Removing first makes a
        // repeated bind replace the stored config instead of failing.
        _menuConfigs.Remove(widget);
        _menuConfigs.Add(
            widget,
            new GridMenuConfig(configMenuList, watchListType, isFromArbitrage));

        // 替换式：先解绑再绑定，避免重复订阅
        widget.ContextMenu = null;
        // Removing before adding keeps exactly one subscription of this agent's handler, however
        // often the grid is rebound. The removal does nothing when the handler was not subscribed.
        widget.ContextRequested -= OnSecurityGridContextRequested;
        widget.ContextRequested += OnSecurityGridContextRequested;
    }

    /// <summary>
    /// 便利重载：仅自选相关菜单。
    /// </summary>
    public void BindWatchListOnlyContextMenu(ISecurityGrid paintGrid)
    {
        // Neither convenience list holds an arbitrage entry, so the watch list type is read from
        // the grid's config.
        var list = new List<PaintGridMenuType>
        {
            PaintGridMenuType.AddToWatchList,
            PaintGridMenuType.RemoveFromWatchList
        };
        BindSecurityGridContextMenu(paintGrid, list);
    }

    /// <summary>便利重载：自选 + mark（合并菜单）。</summary>
    public void BindWatchListAndMarkContextMenu(ISecurityGrid paintGrid)
    {
        // Adds MarkMenu to the watch list pair. The arbitrage check is still false, so the watch
        // list type again comes from the grid config.
        var list = new List<PaintGridMenuType>
        {
            PaintGridMenuType.AddToWatchList,
            PaintGridMenuType.RemoveFromWatchList,
            PaintGridMenuType.MarkMenu
        };
        BindSecurityGridContextMenu(paintGrid, list);
    }

    /// <summary>
    /// Static and weakly keyed: one table is shared by every agent instance, and an entry does not
    /// keep its widget alive. The entry goes away when the widget is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Widget, GridMenuConfig> _menuConfigs = [];

    /// <summary>
    /// 当前打开的右键菜单；再次打开时先关闭上一个。
    /// </summary>
    private FxContextMenu? _activeContextMenu;

    /// <summary>
    /// Holds the settings captured at bind time. MenuList may be the caller's own list, so
    /// ResolveVisibleMenuTypes copies it before removing anything.
    /// </summary>
    private sealed class GridMenuConfig(
        List<PaintGridMenuType> menuList,
        WatchListType watchListType,
        bool isFromArbitrage)
    {
        public List<PaintGridMenuType> MenuList { get; } = menuList;

        public WatchListType WatchListType { get; } = watchListType;

        public bool IsFromArbitrage { get; } = isFromArbitrage;
    }

    /// <summary>
    /// <c>Widget.ContextRequested</c> 处理：从被绑定的 widget 暂存的 <see cref="GridMenuConfig"/>
    /// + 当前选中证券列表构 <see cref="SecurityGridContextMenu"/> 并打开。
    /// </summary>
    private async void OnSecurityGridContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        // The sender must be both a Widget and an ISecurityGrid. Events from anything else are
        // left unhandled.
        if (sender is not Widget widget || widget as ISecurityGrid is not { } securityGrid)
            return;
        // Set before any await. Because this is async void, a flag set after the first await would
        // come after routing has finished. This also marks the request handled on the early
        // returns below, even though no menu opens then.
        e.Handled = true;

        // 取当前选中证券
        var selectedSecurities = (widget as ISecurityGridSelectionInterface)?.SelectedSecurities;
        // No selection means no menu, and the request stays handled.
        if (selectedSecurities is null || selectedSecurities.Count == 0)
            return;

        // A widget that was never bound, or whose entry was dropped, shows no menu.
        if (!_menuConfigs.TryGetValue(widget, out var config))
            return;

        try
        {
            // A copy, so later selection changes cannot alter what the menu's actions work on.
            // Every action lambda captures this snapshot or its first item.
            var selectedSecuritiesSnapshot = new List<Security>(selectedSecurities);
            var isMultiSelection = selectedSecuritiesSnapshot.Count > 1;
            // The first selected item drives the single-item decisions: watch list membership, set
            // top/bottom, replacement, marks and notes. Multi-item actions use the whole snapshot.
            var primarySecurity = selectedSecuritiesSnapshot[0];

            var isInWatchList = false;
            var effectiveWatchListType = config.WatchListType;
            // Membership is queried only when the menu has an add or remove entry and the primary
            // security is valid. Otherwise isInWatchList stays false and the type stays as bound,
            // possibly None.
            if ((config.MenuList.Contains(PaintGridMenuType.AddToWatchList)
                    || config.MenuList.Contains(PaintGridMenuType.RemoveFromWatchList))
                && !Security.IsNullOrBad(primarySecurity))
            {
                // A bound type other than None always wins. When the bound type is None, the
                // result is Futures if primarySecurity.Market.IsFuturesSelf() is true and Stock
                // otherwise, so the add action then has a concrete list type.
                effectiveWatchListType = config.WatchListType is not WatchListType.None
                    ? config.WatchListType
                    : primarySecurity.Market.IsFuturesSelf()
                        ? WatchListType.Futures
                        : WatchListType.Stock;
                var watchListService = ServiceLocator.GetService<IWatchListService>();
                if (watchListService is not null)
                {
                    // This is the only await before the menu is built. Exceptions from it, or from
                    // anything after it, are caught by the surrounding catch rather than escaping
                    // the async void handler.
                    isInWatchList = await watchListService.ContainsAsync(primarySecurity, effectiveWatchListType);
                }
            }

            // Two separate questions: canShowSetTopBottom decides whether the entries appear at
            // all, and canSetTop/canSetBottom decide whether they are enabled from the row's
            // position.
            var canShowSetTopBottom = CanShowSetTopBottom(securityGrid, config, isMultiSelection);
            var (canSetTop, canSetBottom) = ResolveSetTopBottomAvailability(securityGrid, primarySecurity);
            var replaceMenu = ResolveReplaceMenuAvailability(primarySecurity, config);
            var markService = ServiceLocator.GetService<IQuoteMarkService>();
            var noteService = ServiceLocator.GetService<INoteService>();
            var latestNote = noteService?.GetLatestNote(primarySecurity);
            // A note title is passed to the menu only when the latest note reports IsSpareTitle.
            // Otherwise the value is null.
            var stickyMarkTitle = latestNote?.IsSpareTitle == true
                ? latestNote.Title
                : null;
            // Both show flags use the single canShowSetTopBottom value. The mark indexes fall back
            // to -1 only when no mark service is registered; the toggle handlers compare against
            // them later.
            var builder = new SecurityGridContextMenu
            {
                MenuTypes = ResolveVisibleMenuTypes(config, isMultiSelection, canShowSetTopBottom),
                SelectedSecurities = selectedSecuritiesSnapshot,
                IsInWatchList = isInWatchList,
                WatchListType = effectiveWatchListType,
                IsFromArbitrage = config.IsFromArbitrage,
                CanShowSetTop = canShowSetTopBottom,
                CanShowSetBottom = canShowSetTopBottom,
                CanSetTop = canSetTop,
                CanSetBottom = canSetBottom,
                CanShowReplaceSecurities = replaceMenu.CanShow,
                CanReplaceToMainContract = replaceMenu.CanReplaceToMainContract,
                CanReplaceToWeightedContract = replaceMenu.CanReplaceToWeightedContract,
                CanReplaceToMainContinuousContract = replaceMenu.CanReplaceToMainContinuousContract,
                CanReplaceToContinuousContract = replaceMenu.CanReplaceToContinuousContract,
                CbasPageName = ResolveContextMenuCbasPageName(config),
                CurrentNumberMarkIndex = markService?.GetNumberMark(primarySecurity) ?? -1,
                CurrentColorMarkIndex = markService?.GetColorMark(primarySecurity) ?? -1,
                StickyMarkTitle = stickyMarkTitle,
            };

            // Wired before Build on a builder created for this opening only, so handlers never
            // pile up across repeated right-clicks.
            WireMenuActions(
                widget,
                builder,
                securityGrid,
                selectedSecuritiesSnapshot,
                primarySecurity,
                effectiveWatchListType,
                config,
                markService,
                noteService);

            var menu = builder.Build();
            // _activeContextMenu is per agent instance. Opening a menu from any grid bound through
            // this agent first closes the one that agent opened last.
            _activeContextMenu?.Close();
            _activeContextMenu = menu;

            // Opens at the mouse position rather than against the widget's bounds.
            menu.Placement = PlacementMode.Pointer;
            builder.MenuClosed += () => menu.Close();
            menu.Open(widget);
        }
        catch (Exception ex)
        {
            // Any failure while building or wiring ends here: it is logged, no menu opens, and the
            // request stays handled.
            LogHelper.Quote.LogError($"[PaintGridComponentAgent] OnSecurityGridContextRequested failed: {ex}");
        }
    }

    /// <summary>
    /// 仅未排序时允许 SetTop / SetBottom：按当前行在展示列表中的位置判断能否上移 / 下移。
    /// </summary>
    private static (bool CanSetTop, bool CanSetBottom) ResolveSetTopBottomAvailability(
        ISecurityGrid securityGrid,
        Security? primarySecurity)
    {
        // An invalid primary security disables both moves.
        if (Security.IsNullOrBad(primarySecurity))
        {
            return (false, false);
        }

        // Moves are enabled only while SortField equals QuoteFields.zero. Under any other sort
        // value, row positions do not follow the stored order.
        if (!securityGrid.SortField.Equals(QuoteFields.zero))
        {
            return (false, false);
        }

        // LocalSecurities is used when it has rows, and DisplayedSecurities otherwise.
        var displayedSecurities = securityGrid.LocalSecurities is { Count: > 0 }
            ? securityGrid.LocalSecurities
            : securityGrid.DisplayedSecurities;
        // Computed before the null check below. This is safe because IndexOfSecurity returns -1
        // for a null list.
        var currentIndex = IndexOfSecurity(displayedSecurities, primarySecurity);
        if (displayedSecurities is null || displayedSecurities.Count <= 1 || currentIndex < 0)
        {
            return (false, false);
        }

        // With 5 rows, index 0 gives (false, true), index 4 gives (true, false) and index 2 gives
        // (true, true). A single row was already rejected by Count <= 1.
        return (currentIndex > 0, currentIndex < displayedSecurities.Count - 1);
    }

    /// <summary>
    /// Visible only for a single selection, on an arbitrage grid or a grid bound as Stock or
    /// Futures, while SortField equals QuoteFields.zero. It reads the bound type, so a grid bound
    /// with None never shows these entries, even when the handler resolved a concrete type.
    /// </summary>
    private static bool CanShowSetTopBottom(
        ISecurityGrid securityGrid,
        GridMenuConfig config,
        bool isMultiSelection)
    {
        if (isMultiSelection)
        {
            return false;
        }

        var showForWatchList = config.IsFromArbitrage
            || config.WatchListType is WatchListType.Stock or WatchListType.Futures;
        if (!showForWatchList)
        {
            return false;
        }

        return securityGrid.SortField.Equals(QuoteFields.zero);
    }

    private static List<PaintGridMenuType> ResolveVisibleMenuTypes(
        GridMenuConfig config,
        bool isMultiSelection,
        bool canShowSetTopBottom)
    {
        // Copied so the stored config stays whole for the next opening.
        var menuTypes = new List<PaintGridMenuType>(config.MenuList);
        var isWatchListScene = config.IsFromArbitrage
            || config.WatchListType is WatchListType.Stock or WatchListType.Futures;
        // List.Remove drops only the first occurrence, so a type listed twice in the bound list
        // would keep one copy.
        if (!isWatchListScene)
        {
            menuTypes.Remove(PaintGridMenuType.FromWatchListMenu);
            menuTypes.Remove(PaintGridMenuType.SetTopOfWatchList);
            menuTypes.Remove(PaintGridMenuType.SetBottomOfWatchList);
        }

        if (isMultiSelection)
        {
            // 多选模式只保留跨选中证券共享的操作：收藏/取消收藏、标记、删除套利。
            // 置顶、置底命令需要“当前行 + 上一行/下一行”的相邻关系，
            // 与多选语义矛盾，因此多选时整体隐藏。
            menuTypes.Remove(PaintGridMenuType.CloudWarning);
            menuTypes.Remove(PaintGridMenuType.TradeDiyArbitrage);
            menuTypes.Remove(PaintGridMenuType.ModifyDiyArbitrage);
            menuTypes.Remove(PaintGridMenuType.FromWatchListMenu);
            menuTypes.Remove(PaintGridMenuType.SetTopOfWatchList);
            menuTypes.Remove(PaintGridMenuType.SetBottomOfWatchList);
            menuTypes.Remove(PaintGridMenuType.StickyNote);
            menuTypes.Remove(PaintGridMenuType.ClearStickyMark);
        }
        // Also covers the sorted single-selection case. For example, an arbitrage grid sorted on a
        // column passes the scene check but loses both entries here.
        if (!canShowSetTopBottom)
        {
            menuTypes.Remove(PaintGridMenuType.SetTopOfWatchList);
            menuTypes.Remove(PaintGridMenuType.SetBottomOfWatchList);
        }

        return menuTypes;
    }

    /// <summary>
    /// Compares with ==, so a match follows Security's equality operator, or reference identity if
    /// it defines none. Returns the first match, or -1 for a null list, an invalid target or no
    /// match.
    /// </summary>
    private static int IndexOfSecurity(IReadOnlyList<Security>? securities, Security target)
    {
        if (securities is null || Security.IsNullOrBad(target))
        {
            return -1;
        }

        for (var i = 0; i < securities.Count; i++)
        {
            if (securities[i] == target)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// 自选列表中期货合约的「替换主力合约」及「8888 / 9999 / 7777」替换项的可用性。
    /// </summary>
    private static ReplaceMenuAvailability ResolveReplaceMenuAvailability(
        Security? primarySecurity,
        GridMenuConfig config)
    {
        // The group shows only when the bound list has FromWatchListMenu, the bound type is Stock
        // or Futures, and the resolver accepts the security. Arbitrage binds are stored with None,
        // so they never show it.
        if (!config.MenuList.Contains(PaintGridMenuType.FromWatchListMenu)
            || config.WatchListType is not (WatchListType.Stock or WatchListType.Futures)
            || !FuturesContractReplacementResolver.CanReplaceFuturesSecurity(primarySecurity))
        {
            // All false hides the whole replacement group, not just its items.
            return new ReplaceMenuAvailability(false, false, false, false, false);
        }

        var watchListService = ServiceLocator.GetService<IWatchListService>();
        // A missing service, or a list type the service refuses to mutate, hides the group as
        // well.
        if (watchListService is null || !watchListService.CanMutate(config.WatchListType))
        {
            return new ReplaceMenuAvailability(false, false, false, false, false);
        }

        // The code text is checked against each synthetic code in turn. A primary that already is
        // one of them disables only its own entry.
        var primarySecurityAlias = primarySecurity!.Code.ToString();
        var isMainContract = MainContractClass.Getinstance().IsMainContract(primarySecurity!);

        // The 7777 entry is also disabled for index futures, whatever the code. For example, an
        // index future that is not a main contract can enable main, 8888 and 9999, but never 7777.
        return new ReplaceMenuAvailability(
            CanShow: true,
            CanReplaceToMainContract: !isMainContract,
            CanReplaceToWeightedContract: !FuturesContractReplacementResolver.IsSyntheticContractCode(
                primarySecurityAlias,
                "8888"),
            CanReplaceToMainContinuousContract: !FuturesContractReplacementResolver.IsSyntheticContractCode(
                primarySecurityAlias,
                "9999"),
            CanReplaceToContinuousContract: !MarketTypeExtension.IsIndexFuture(primarySecurity.Market)
                && !FuturesContractReplacementResolver.IsSyntheticContractCode(
                    primarySecurityAlias,
                    "7777"));
    }

    /// <summary>
    /// Immutable result holder. CanShow controls the group and the other four flags enable its
    /// entries.
    /// </summary>
    private sealed record ReplaceMenuAvailability(
        bool CanShow,
        bool CanReplaceToMainContract,
        bool CanReplaceToWeightedContract,
        bool CanReplaceToMainContinuousContract,
        bool CanReplaceToContinuousContract);

    /// <summary>
    /// 把菜单项点击回调接到对应的服务或全局事件槽（<see cref="ConsoleEvents"/>）。
    /// <list type="bullet">
    /// <item><description>FutOrder / CloudWarn → <c>ConsoleEvents.InvokeFutureHelper</c></description></item>
    /// <item><description>替换合约 → watchlist replace + 同步更新 grid 选中行</description></item>
    /// <item><description>JoinFavourite / RemoveFavourite → <see cref="IWatchListService"/></description></item>
    /// <item><description>SetTop / SetBottom → 套利走 <see cref="DiyArbitrageContractManager"/>，否则走 <see cref="IWatchListService"/></description></item>
    /// <item><description>DeleteDiyArbitrage → <see cref="DiyArbitrageContractManager.DeleteDiyArbitrageRange"/></description></item>
    /// <item><description>ModifyDiyArbitrage / TradeDiyArbitrage → 仅写日志</description></item>
    /// </list>
    /// </summary>
    private static void WireMenuActions(
        Widget? widget,
        SecurityGridContextMenu builder,
        ISecurityGrid securityGrid,
        List<Security> selectedSecurities,
        Security? primarySecurity,
        WatchListType watchListType,
        GridMenuConfig config,
        IQuoteMarkService? markService,
        INoteService? noteService)
    {
        // All lambdas capture values fixed when the menu opened, so a click acts on that selection
        // even if the grid has changed since.
        builder.FutOrderRequested += () => InvokeFutureOrder(primarySecurity);
        builder.CloudWarnRequested += () => InvokeCloudWarn(primarySecurity);
        // Started without awaiting. ReplaceSelectedSecurityAsync catches and logs its own
        // exceptions, so the discarded task does not carry an unobserved fault.
        builder.ReplaceToMainContractRequested += () => _ = ReplaceSelectedSecurityAsync(securityGrid, primarySecurity, watchListType, "main");
        builder.ReplaceToWeightedContractRequested += () => _ = ReplaceSelectedSecurityAsync(securityGrid, primarySecurity, watchListType, "8888");
        builder.ReplaceToMainContinuousContractRequested += () => _ = ReplaceSelectedSecurityAsync(securityGrid, primarySecurity, watchListType, "9999");
        builder.ReplaceToContinuousContractRequested += () => _ = ReplaceSelectedSecurityAsync(securityGrid, primarySecurity, watchListType, "7777");
        // Each async handler wraps its awaits in try/catch so a failing service call ends in a log
        // entry.
        builder.JoinFavouriteRequested += async () =>
        {
            try
            {
                // Uses the effective type resolved at opening. When it is None the add call
                // returns without doing anything.
                await AddSelectedToWatchListAsync(selectedSecurities, watchListType);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[PaintGridComponentAgent] JoinFavourite failed: {ex}");
            }
        };
        builder.RemoveFavouriteRequested += async () =>
        {
            try
            {
                // Removal takes no list type; the security alone is passed to the service.
                await RemoveSelectedFromWatchListAsync(selectedSecurities);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[PaintGridComponentAgent] RemoveFavourite failed: {ex}");
            }
        };
        // The branch is chosen once, at wiring time. Arbitrage grids reorder through the arbitrage
        // manager, and other grids through the watch list service.
        if (config.IsFromArbitrage)
        {
            builder.SetTopRequested += async () =>
            {
                try
                {
                    await DiyArbitrageContractManager.MoveToTopAsync(primarySecurity);
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogError($"[PaintGridComponentAgent] SetTop(arb) failed: {ex}");
                }
            };
            builder.SetBottomRequested += async () =>
            {
                try
                {
                    await DiyArbitrageContractManager.MoveToBottomAsync(primarySecurity);
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogError($"[PaintGridComponentAgent] SetBottom(arb) failed: {ex}");
                }
            };
        }
        else
        {
            builder.SetTopRequested += async () =>
            {
                try
                {
                    // The service is fetched again at click time rather than captured, and nothing
                    // happens when it is absent or the security is invalid.
                    var svc = ServiceLocator.GetService<IWatchListService>();
                    if (svc is not null && !Security.IsNullOrBad(primarySecurity))
                    {
                        await svc.MoveToTopAsync(primarySecurity, watchListType);
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogError($"[PaintGridComponentAgent] SetTop(watch) failed: {ex}");
                }
            };
            builder.SetBottomRequested += async () =>
            {
                try
                {
                    var svc = ServiceLocator.GetService<IWatchListService>();
                    if (svc is not null && !Security.IsNullOrBad(primarySecurity))
                    {
                        await svc.MoveToBottomAsync(primarySecurity, watchListType);
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogError($"[PaintGridComponentAgent] SetBottom(watch) failed: {ex}");
                }
            };
        }
        // Deletion acts on the whole snapshot, so multi-selection removes every selected arbitrage
        // item.
        builder.DeleteDiyArbitrageRequested += async () =>
        {
            try
            {
                await DiyArbitrageContractManager.DeleteDiyArbitrageRange(selectedSecurities);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[PaintGridComponentAgent] DeleteDiyArbitrage failed: {ex}");
            }
        };
        builder.ModifyDiyArbitrageRequested += () => InvokeModifyArbitrage(primarySecurity);
        builder.TradeDiyArbitrageRequested += () => InvokeTradeArbitrage(primarySecurity);
        // The widget is passed along so the note window can find its owning top-level window.
        builder.StickyRequested += () => OpenSecurityNoteWindow(widget, primarySecurity);
        builder.ClearStickyMarkRequested += async () =>
        {
            try
            {
                // A missing note service makes the click do nothing.
                if (noteService is not null)
                {
                    await noteService.ClearSpareTitleAsync(selectedSecurities);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[PaintGridComponentAgent] ClearStickyMark failed: {ex}");
            }
        };
        builder.NumberMarkRequested += async (index) =>
        {
            try
            {
                if (markService is not null)
                {
                    // Reads the builder's index as set at opening. Clicking the mark already shown
                    // clears it (null), and clicking another one sets that one.
                    var markIndex = ResolveMarkToggle(builder.CurrentNumberMarkIndex, index);
                    await markService.SetNumberMarkAsync(selectedSecurities, markIndex);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[PaintGridComponentAgent] NumberMark failed: {ex}");
            }
        };
        builder.ColorMarkRequested += async (index) =>
        {
            try
            {
                if (markService is not null)
                {
                    // Same toggle rule as number marks, using the colour index captured when the
                    // menu was built.
                    var markIndex = ResolveMarkToggle(builder.CurrentColorMarkIndex, index);
                    await markService.SetColorMarkAsync(selectedSecurities, markIndex);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[PaintGridComponentAgent] ColorMark failed: {ex}");
            }
        };
        builder.ClearMarkRequested += async () =>
        {
            try
            {
                // A missing service becomes a completed task, so WhenAll always gets two tasks.
                // Both clears run together, and a failure in either is logged once.
                var markTask = markService?.ClearMarkAsync(selectedSecurities) ?? Task.CompletedTask;
                var noteTask = noteService?.ClearSpareTitleAsync(selectedSecurities) ?? Task.CompletedTask;
                await Task.WhenAll(markTask, noteTask);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[PaintGridComponentAgent] ClearMark failed: {ex}");
            }
        };
    }

    /// <summary>
    /// Adds items one at a time with sequential awaits. Type None or a missing service aborts the
    /// whole call, and invalid items are skipped.
    /// </summary>
    private static async Task AddSelectedToWatchListAsync(
        IReadOnlyList<Security> selectedSecurities,
        WatchListType watchListType)
    {
        var svc = ServiceLocator.GetService<IWatchListService>();
        if (svc is null || watchListType is WatchListType.None)
        {
            return;
        }

        foreach (var security in selectedSecurities)
        {
            if (!Security.IsNullOrBad(security))
            {
                var result = await svc.AddAsync(security, watchListType, true);
                // A failed item is logged as a warning and the loop continues, so one rejection
                // does not stop the rest.
                if (!result.IsSuccess)
                {
                    LogHelper.Quote.LogWarn(
                        $"[PaintGridComponentAgent] JoinFavourite item failed: security={security}, type={watchListType}, status={result.Status}, message={result.ErrorMessage}");
                }
            }
        }
    }

    /// <summary>
    /// Same one-by-one pattern as adding, without a list type. A missing service aborts and
    /// per-item failures only warn.
    /// </summary>
    private static async Task RemoveSelectedFromWatchListAsync(
        IReadOnlyList<Security> selectedSecurities)
    {
        var svc = ServiceLocator.GetService<IWatchListService>();
        if (svc is null)
        {
            return;
        }

        foreach (var security in selectedSecurities)
        {
            if (!Security.IsNullOrBad(security))
            {
                var result = await svc.RemoveAsync(security);
                if (!result.IsSuccess)
                {
                    LogHelper.Quote.LogWarn(
                        $"[PaintGridComponentAgent] RemoveFavourite item failed: security={security}, status={result.Status}, message={result.ErrorMessage}");
                }
            }
        }
    }

    /// <summary>
    /// Current 2 and requested 2 give null, which clears the mark. Current 2 and requested 3 give
    /// 3.
    /// </summary>
    private static int? ResolveMarkToggle(int currentIndex, int requestedIndex)
    {
        return currentIndex == requestedIndex ? null : requestedIndex;
    }

    /// <summary>
    /// 自选列表右键「替换主力合约 / 替换8888合约 / 替换9999合约 / 替换7777合约」：
    /// 解析对应合约后经 <see cref="IWatchListService.ReplaceAsync(Security, Security, WatchListType)"/>
    /// 落库；替换有变更时同步更新当前表格选中行，避免右键菜单指向旧行。
    /// </summary>
    /// <param name="oldSecurity">组装右键菜单时缓存的旧合约。</param>
    /// <param name="watchListType">目标自选型 WatchList 类型。</param>
    /// <param name="replaceType">
    /// <c>"main"</c> 表示主力合约；
    /// <c>"8888"</c> 表示加权连续；<c>"9999"</c> 表示主力连续；<c>"7777"</c> 表示普通连续。
    /// </param>
    private static async Task ReplaceSelectedSecurityAsync(
        ISecurityGrid securityGrid,
        Security? oldSecurity,
        WatchListType watchListType,
        string replaceType)
    {
        try
        {
            // Re-checks the type and security at click time, since this runs later than the checks
            // made when the menu opened.
            if (watchListType is not (WatchListType.Stock or WatchListType.Futures)
                || !FuturesContractReplacementResolver.CanReplaceFuturesSecurity(oldSecurity))
            {
                return;
            }

            var newSecurity = await FuturesContractReplacementResolver.ResolveReplacementSecurityAsync(
                oldSecurity,
                replaceType);
            // An invalid or unchanged replacement ends here without touching the watch list.
            if (Security.IsNullOrBad(newSecurity) || newSecurity == oldSecurity)
            {
                return;
            }

            var svc = ServiceLocator.GetService<IWatchListService>();
            if (svc is null)
            {
                return;
            }

            // oldSecurity cannot be null here because CanReplaceFuturesSecurity accepted it above.
            var result = await svc.ReplaceAsync(oldSecurity!, newSecurity, watchListType);
            if (!result.IsSuccess)
            {
                LogHelper.Quote.LogWarn(
                    $"[PaintGridComponentAgent] ReplaceSecurity failed: old={oldSecurity}, new={newSecurity}, type={replaceType}, status={result.Status}, message={result.ErrorMessage}");
                // On failure the selection is left as it was.
                return;
            }

            // Without changes, the grid selection is not moved.
            if (result.HasChanges)
            {
                // Looked up in the updated list returned by the service, and -1 when the new
                // security is not found. The index is passed on unchanged.
                var newSecurityIndex = IndexOfSecurity(result.Securities, newSecurity);
                // A grid that cannot select still keeps the stored replacement; only the selection
                // update is skipped.
                if (securityGrid is not ISecurityGridSelectionInterface selectable)
                {
                    return;
                }

                selectable.SetSelectedSecurity(newSecurity, newSecurityIndex);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(
                $"[PaintGridComponentAgent] ReplaceSecurity failed: old={oldSecurity}, type={replaceType}, ex={ex}");
        }
    }

    private static string ResolveContextMenuCbasPageName(GridMenuConfig config)
    {
        // An arbitrage bind or any watch list entry selects the first page name, and everything
        // else gets the second one.
        if (config.IsFromArbitrage
            || config.MenuList.Contains(PaintGridMenuType.RemoveFromWatchList)
            || config.MenuList.Contains(PaintGridMenuType.AddToWatchList)
            || config.MenuList.Contains(PaintGridMenuType.SetTopOfWatchList)
            || config.MenuList.Contains(PaintGridMenuType.SetBottomOfWatchList))
        {
            return "自选列表";
        }

        return "行情列表";
    }

    private static void OpenSecurityNoteWindow(Widget? widget, Security? security)
    {
        if (Security.IsNullOrBad(security))
            return;

        // owner is null when the widget is null or its top level is not a Window, and Show then
        // receives null as the owner.
        var owner = TopLevel.GetTopLevel(widget) as Avalonia.Controls.Window;
        var noteWindowService = ServiceLocator.GetService<ISecurityNoteWindowService>();
        noteWindowService?.Show(owner, security!);
    }

    /// <summary>
    /// 期货下单：经 <see cref="ConsoleEvents.InvokeFutureHelper"/> 派发下单命令。
    /// </summary>
    private static void InvokeFutureOrder(Security? security)
    {
        if (Security.IsNullOrBad(security))
            return;

        // MessageArg carries [market, code] as strings for the future helper.
        var commandArg = new FutureHelperCommandArg
        {
            CommandType = FutureCommandType.FutureOrder,
            MessageType = CommandMessageType.SubmitOrder,
            MessageArg = new string[] { security.Market.ToString(), security.Code.ToString() }
        };

        ConsoleEvents.InvokeFutureHelper(commandArg);
    }

    /// <summary>
    /// 报警预警设置：经 <see cref="ConsoleEvents.InvokeFutureHelper"/> 派发预警命令。
    /// <c>MessageArg = [ market, code, securityName, isMod ]</c>。
    /// </summary>
    private static void InvokeCloudWarn(Security? security)
    {
        if (Security.IsNullOrBad(security))
            return;

        // The display name is looked up from the code text and the market, and becomes the third
        // item of MessageArg.
        var securityName = CodeDBManager.GetSecurityName(security.Code.ToString(), security.Market);

        // "isMod" 第4参 = false（新增预警，不是修改已有）
        var commandArg = new FutureHelperCommandArg
        {
            CommandType = FutureCommandType.FutureOrder,
            MessageType = CommandMessageType.CloudWarn,
            MessageArg = new object[] { security.Market.ToString(), security.Code.ToString(), securityName, false }
        };

        ConsoleEvents.InvokeFutureHelper(commandArg);
    }

    /// <summary>
    /// 修改自定义套利：暂无对应入口，仅记录 INFO 日志。
    /// </summary>
    private static void InvokeModifyArbitrage(Security? security)
    {
        // Invalid securities produce no log entry.
        if (Security.IsNullOrBad(security))
            return;

        LogHelper.Quote.LogInfo($"[PaintGridComponentAgent] ModifyArbitrage not yet implemented for {security}");
    }

    /// <summary>
    /// 交易自定义套利：暂无对应入口，仅记录 INFO 日志。
    /// </summary>
    private static void InvokeTradeArbitrage(Security? security)
    {
        // Same guard as the modify path: nothing is logged for an invalid security.
        if (Security.IsNullOrBad(security))
            return;

        LogHelper.Quote.LogInfo($"[PaintGridComponentAgent] TradeArbitrage not yet implemented for {security}");
    }

    #endregion

    #region 初始化

    /// <summary>
    /// 将构件函数链注册到目标 Grid 控件（IPaintGridComponentAgent）。
    /// 逐个调用 <paramref name="paintGrid"/> 的 <see cref="ISecurityGrid.RegisterFunction"/>。
    /// </summary>
    public void RegisterFunctions(
        ISecurityGrid paintGrid,
        List<IPaintGridFunction> functionList)
    {
        // Registers in list order and adds no de-duplication, so a function listed twice is
        // registered twice.
        foreach (var function in functionList)
        {
            paintGrid.RegisterFunction(function);
        }
    }

    #endregion

    #region 构件工厂（InitGridFunctionByType）

    /// <summary>
    /// 按构件类型列表批量创建 <see cref="IPaintGridFunction"/> 实例（IPaintGridComponentAgent）。
    /// 结果追加到 <paramref name="functionList"/>。
    /// </summary>
    /// <param name="listType">构件类型列表，逐项查工厂表；未注册的类型记录告警并跳过。</param>
    /// <param name="componentParam">构件参数字典，本实现不使用。</param>
    /// <param name="functionList">构件函数容器（<c>ref</c>），新创建的实例在此追加。</param>
    public void InitGridFunctionByType(
        IEnumerable<PaintGridComponentType> listType,
        Dictionary<PaintGridComponentType, GridComponentBaseParams> componentParam,
        ref List<IPaintGridFunction> functionList)
    {
        foreach (var componentType in listType)
        {
            // Types missing from the factory table, such as ones only in the enum, are skipped
            // with a warning rather than failing the batch.
            if (!FunctionFactories.TryGetValue(componentType, out var factory))
            {
                LogHelper.Quote.LogWarn(
                    $"[PaintGridComponentAgent] InitGridFunctionByType: PaintGridComponentType.{componentType} 未实现或已被 SecuritySelectionDispatcher 替代，跳过创建 Function。");
                continue;
            }

            // Each call creates a new instance, so grids never share function objects. A type
            // repeated in listType yields several instances.
            functionList.Add(factory());
        }
    }

    #endregion
}
