/*
 * Attaches right-click menus to security grids and creates grid feature objects from
 * component-type values. BindSecurityGridContextMenu stores a menu configuration for each widget
 * and hooks ContextRequested. Each request then runs ShowSecurityGridContextMenuAsync, which
 * gathers watch-list membership, marks, notes, sort state and replace eligibility. It builds a
 * SecurityGridContextMenu, connects its events to service calls through WireMenuActions, and opens
 * it at the pointer. A request counter and a single active-menu field are shared by every grid
 * bound to one agent, so a newer request overrides an older one that is still awaiting a service.
 * Separately, InitGridFunctionByType turns component types into IPaintGridFunction instances
 * through a static factory table, and RegisterFunctions hands those instances to a grid.
 */
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Business.DiyArbitrage;
using GalvaRia.Business.WatchList;
using GalvaRia.Interface.Notes;
using GalvaRia.Interface.QuoteMark;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Component
{
    /// <summary>
    /// Per-grid menu settings live in a static table and are shared by all agent instances. The
    /// pending-request counter and the open menu are kept per agent instance.
    /// </summary>
    public class PaintGridComponentAgent : IPaintGridComponentAgent
    {
        /// <summary>
        /// Starts as a copy of the template, so nothing done to this list can change the shared
        /// template.
        /// </summary>
        private List<PaintGridMenuType> _defaultMenuList = new(DefaultMenuListTemplate);

        public List<PaintGridMenuType> DefaultMenuList
        {
            // Returns a new copy on each read, so callers can edit the result without changing
            // this agent's defaults.
            get => new(_defaultMenuList);
            // Assigning null restores the template contents. Any other list is copied, so later
            // edits to the caller's list do not reach this field.
            set => _defaultMenuList = value == null
                ? new(DefaultMenuListTemplate)
                : new(value);
        }

        /// <summary>
        /// Follows the same copy-on-read and copy-on-write rules as the menu list above, with null
        /// resetting to the component template.
        /// </summary>
        private List<PaintGridComponentType> _defaultComponentList = new(DefaultComponentListTemplate);

        public List<PaintGridComponentType> DefaultComponentList
        {
            // Returns a fresh copy each time, so two reads never share a list instance.
            get => new(_defaultComponentList);
            set => _defaultComponentList = value == null
                ? new(DefaultComponentListTemplate)
                : new(value);
        }

        /// <summary>
        /// Read-only source that the menu defaults are copied from. It is never handed out
        /// directly, so it stays fixed for the life of the process.
        /// </summary>
        private static readonly IReadOnlyList<PaintGridMenuType> DefaultMenuListTemplate =
        [
            PaintGridMenuType.JoinFavourite,
            PaintGridMenuType.RemoveFavourite,
            PaintGridMenuType.FutOrder,
            PaintGridMenuType.CloudWarning,
            PaintGridMenuType.Mark,
            PaintGridMenuType.Mark,
            PaintGridMenuType.Mark,
            PaintGridMenuType.Mark,
            PaintGridMenuType.SetTop,
            PaintGridMenuType.SetBottom,
            PaintGridMenuType.DeleteDiyArbitrage,
            PaintGridMenuType.ModifyDiyArbitrage,
            PaintGridMenuType.TradeDiyArbitrage,
            PaintGridMenuType.ReplaceSecurities,
        ];

        /// <summary>
        /// Read-only source for the component defaults. ColumnSortRestore has a factory below but
        /// is absent here, so callers get it only by asking for it explicitly.
        /// </summary>
        private static readonly IReadOnlyList<PaintGridComponentType> DefaultComponentListTemplate =
        [
            PaintGridComponentType.ColumnHeaderSetting,
            PaintGridComponentType.SecuritiesSort,
            PaintGridComponentType.RequestSecurities,
            PaintGridComponentType.SecurityNameToolTip,
            PaintGridComponentType.CellNameExtraIcon,
            PaintGridComponentType.Sticky,
        ];

        // PaintGridComponentType 与 IPaintGridFunction 实现类的映射表（纯静态常量）
        private static readonly Dictionary<PaintGridComponentType, Func<IPaintGridFunction>> FunctionFactories =
            new()
            {
                [PaintGridComponentType.SecuritiesSort] = () => new ColumnSortFunction(),
                [PaintGridComponentType.RequestSecurities] = () => new RequestSecuritiesFunction(),
                [PaintGridComponentType.SecurityNameToolTip] = () => new ToolTipFunction(),
                [PaintGridComponentType.ColumnSortRestore] = () => new ColumnSortRestoreFunction(),
                [PaintGridComponentType.CellNameExtraIcon] = () => new CellNameExtraIconFunction(),
                [PaintGridComponentType.ColumnHeaderSetting] = () => new ColumnHeaderSettingFunction(),
                [PaintGridComponentType.Sticky] = () => new StickyFunction(),
            };

        /// <summary>
        /// Keyed by widget through a weak table, so a stored config lives only as long as its grid
        /// and binding a menu does not keep a grid alive. The table is static, so all agent
        /// instances see the same configs.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Widget, GridMenuConfig> _menuConfigs = new();

        /// <summary>
        /// 设置行情表/自选列表右键菜单（Avalonia 专用）
        /// </summary>
        public void BindSecurityGridContextMenu(ISecurityGrid paintGrid,
            List<PaintGridMenuType> menuList)
        {
            // Only Widget-based grids can carry the ContextRequested handler. Any other
            // ISecurityGrid is left without a menu and no error is raised.
            var widget = paintGrid as Widget;
            if (widget is null)
            {
                return;
            }

            // Finding either arbitrage edit item is what marks the menu as belonging to an
            // arbitrage list.
            var isFromArbitrage = menuList.Contains(PaintGridMenuType.ModifyDiyArbitrage)
                                  || menuList.Contains(PaintGridMenuType.DeleteDiyArbitrage);
            // Arbitrage menus never read the grid's watch-list type and always store None. Other
            // grids use the current config's type, or None when the grid exposes no config or the
            // config is null.
            WatchListType watchListType = !isFromArbitrage && paintGrid is IPaintGridBusinessConfig cfg
                ? cfg.CurrentSecurityGridConfig?.CurrentWatchListType ?? WatchListType.None
                : WatchListType.None;

            // Arbitrage menus are given SetTop and SetBottom when SetTop is missing. The spread
            // builds a new list, so the caller's list is left untouched.
            if (isFromArbitrage && !menuList.Contains(PaintGridMenuType.SetTop))
            {
                menuList = [.. menuList, PaintGridMenuType.SetTop, PaintGridMenuType.SetBottom];
            }

            // Removed first because ConditionalWeakTable.Add throws when the key already exists.
            // Rebinding the same widget therefore replaces its config instead of failing.
            _menuConfigs.Remove(widget);
            _menuConfigs.Add(widget, new GridMenuConfig(menuList, watchListType, isFromArbitrage));
            // Clears any static ContextMenu so that only the dynamically built menu appears.
            widget.ContextMenu = null!;
            // Unsubscribing before subscribing keeps a single copy of this handler when the same
            // agent binds a widget more than once.
            widget.ContextRequested -= OnSecurityGridContextRequested;
            widget.ContextRequested += OnSecurityGridContextRequested;
        }

        /// <summary>
        /// 绑定只含「加入自选 + 移除自选」的右键菜单（套利混合列表/涨跌幅监控用）
        /// </summary>
        public void BindWatchListOnlyContextMenu(ISecurityGrid paintGrid)
        {
            var menuList = new List<PaintGridMenuType>
            {
                PaintGridMenuType.JoinFavourite,
                PaintGridMenuType.RemoveFavourite,
            };
            // Neither arbitrage item is in this list, so the watch-list type is taken from the
            // grid's own config.
            BindSecurityGridContextMenu(paintGrid, menuList);
        }

        public void BindWatchListAndMarkContextMenu(ISecurityGrid paintGrid)
        {
            var menuList = new List<PaintGridMenuType>
            {
                PaintGridMenuType.JoinFavourite,
                PaintGridMenuType.RemoveFavourite,
                PaintGridMenuType.Mark,
            };
            // Mark is shown only for single selection, because ResolveVisibleMenuTypes removes it
            // whenever several rows are selected.
            BindSecurityGridContextMenu(paintGrid, menuList);
        }

        /// <summary>
        /// 根据PaintGridComponentType配置Grid功能并注册到Function
        /// </summary>
        public void InitGridFunctionByType(
            IEnumerable<PaintGridComponentType> listType,
            Dictionary<PaintGridComponentType, GridComponentBaseParams> componentParam,
            ref List<IPaintGridFunction> functionList)
        {
            // Functions are appended in the order of listType. A type listed twice yields two
            // separate instances.
            foreach (var type in listType)
            {
                // Types without a factory are logged as warnings and skipped instead of throwing,
                // so one unknown type does not stop the rest from being created.
                if (!FunctionFactories.TryGetValue(type, out var factory))
                {
                    LogHelper.Quote.LogWarn($"[PaintGridComponentAgent] InitGridFunctionByType: PaintGridComponentType.{type} 未实现或已被 SecuritySelectionDispatcher 替代，跳过创建 Function。");
                    continue;
                }

                // Each factory call creates a new object, so grids never share function instances.
                // The caller's list is appended to in place; the ref parameter is never
                // reassigned.
                functionList.Add(factory());
            }
        }

        /// <summary>
        /// At most one menu from this agent is open at a time, across every grid it has bound.
        /// </summary>
        private FxContextMenu? _activeContextMenu;
        /// <summary>
        /// Incremented on each request. A request compares its captured value with this field after
        /// awaiting, and a mismatch means a newer request has started.
        /// </summary>
        private long _contextMenuRequest;

        private void OnSecurityGridContextRequested(object? sender, ContextRequestedEventArgs e)
        {
            // The sender must be both a Widget and an ISecurityGrid; any other sender is ignored
            // without marking the event handled.
            if (sender is not Widget widget || widget is not ISecurityGrid paintGrid)
            {
                return;
            }

            // Marked handled even when the grid has no selection interface, which suppresses any
            // default context handling for these grids.
            e.Handled = true;
            if (widget is ISecurityGridSelectionInterface sel)
            {
                // The task is discarded. ShowSecurityGridContextMenuAsync catches and logs its own
                // exceptions after its first checks.
                _ = ShowSecurityGridContextMenuAsync(paintGrid, widget, sel.SelectedSecurities);
            }
        }

        /// <summary>
        /// 异步查询关注列表包含情况后动态构建菜单并显示。
        /// </summary>
        public async Task ShowSecurityGridContextMenuAsync(
            ISecurityGrid securityGrid,
            Control owner,
            IReadOnlyList<Security> securities)
        {
            // The counter is bumped before the early returns, so even a request that exits at once
            // invalidates older pending ones. Example: request 1 is awaiting ContainsAsync when
            // request 2 arrives with an empty selection. The counter becomes 2, and request 1
            // later sees 1 != 2 and drops its menu.
            var request = ++_contextMenuRequest;

            // No menu opens for an empty selection or for a widget that was never bound through
            // BindSecurityGridContextMenu.
            if (securities.Count == 0 || securityGrid is not Widget widget ||
                !_menuConfigs.TryGetValue(widget, out var config))
            {
                return;
            }

            try
            {
                // The selection is copied, so changes to the grid's selection after this point do
                // not alter what the menu handlers act on.
                var selectedSecurities = new List<Security>(securities);
                var isMultiSelection = selectedSecurities.Count > 1;
                // Actions that work on one security use the first selected item. Actions that work
                // on many use the whole list.
                var primarySecurity = selectedSecurities[0];
                var isAdded = false;
                var effectiveWatchListType = config.WatchListType;

                // Membership is queried only when a favourite item is configured and the primary
                // security is valid. Otherwise isAdded stays false.
                if ((config.MenuList.Contains(PaintGridMenuType.JoinFavourite)
                     || config.MenuList.Contains(PaintGridMenuType.RemoveFavourite))
                    && !Security.IsNullOrBad(primarySecurity))
                {
                    // A config type of None falls back to DiyArbitrageList. Example: a
                    // non-arbitrage grid bound with None whose user clicks JoinFavourite adds to
                    // DiyArbitrageList, because this effective type is what reaches the handlers.
                    var watchListType = config.WatchListType is WatchListType.None
                        ? WatchListType.DiyArbitrageList
                        : config.WatchListType;
                    effectiveWatchListType = watchListType;

                    var svc = ServiceLocator.GetService<IWatchListService>();
                    if (svc is not null)
                    {
                        isAdded = await svc.ContainsAsync(primarySecurity, watchListType);
                    }
                }

                // This runs after the await. A superseded request, or an owner that has left the
                // visual tree or become hidden, is discarded so that no stale or orphaned menu
                // appears.
                if (request != _contextMenuRequest || !owner.IsAttachedToVisualTree() ||
                    !owner.IsEffectivelyVisible)
                {
                    return;
                }

                // Decides whether Set Top and Set Bottom appear. The next line decides whether
                // each one is enabled for the primary row's position.
                var canShowSetTopBottom = CanShowSetTopBottom(securityGrid, config, isMultiSelection);
                var (canSetTop, canSetBottom) = ResolveSetTopBottomAvailability(securityGrid, primarySecurity);
                var replaceMenuAvailability = ResolveReplaceMenuAvailability(primarySecurity, config);
                var markService = ServiceLocator.GetService<IQuoteMarkService>();
                var noteService = ServiceLocator.GetService<INoteService>();
                var currentNote = noteService?.GetLatestNote(primarySecurity);
                // Only notes flagged as spare titles count as a sticky mark. Any other note leaves
                // the title null.
                var stickyMarkTitle = currentNote?.IsSpareTitle == true ? currentNote.Title : null;
                // Every value captured here is a snapshot taken while the menu is being built. The
                // handlers wired below read these values instead of querying again.
                var builder = new SecurityGridContextMenu
                {
                    MenuTypes = ResolveVisibleMenuTypes(config, isMultiSelection, canShowSetTopBottom),
                    SelectedSecurities = selectedSecurities,
                    IsInWatchList = isAdded,
                    WatchListType = effectiveWatchListType,
                    IsFromArbitrage = config.IsFromArbitrage,

                    CanShowSetTop = canShowSetTopBottom,
                    CanShowSetBottom = canShowSetTopBottom,
                    CanSetTop = canSetTop,
                    CanSetBottom = canSetBottom,
                    CanShowReplaceSecurities = replaceMenuAvailability.CanShow,
                    CanReplaceToMainContract = replaceMenuAvailability.CanReplaceToMainContract,
                    CanReplaceToWeightedContract = replaceMenuAvailability.CanReplaceToWeightedContract,
                    CanReplaceToMainContinuousContract = replaceMenuAvailability.CanReplaceToMainContinuousContract,
                    CanReplaceToContinuousContract = replaceMenuAvailability.CanReplaceToContinuousContract,
                    CbasPageName = ResolveContextMenuCbasPageName(config),
                    CurrentNumberMarkIndex = markService?.GetNumberMark(primarySecurity) ?? -1,
                    CurrentColorMarkIndex = markService?.GetColorMark(primarySecurity) ?? -1,
                    StickyMarkTitle = stickyMarkTitle,
                };

                // Handlers must be attached before Build, since the built menu raises the
                // builder's events.
                WireMenuActions(owner, builder, securityGrid, selectedSecurities, primarySecurity, effectiveWatchListType, config, markService, noteService);
                var menu = builder.Build();

                // Closes the previous menu before keeping the new one, so two menus never stay
                // open together.
                _activeContextMenu?.Close();
                _activeContextMenu = menu;

                menu.Placement = PlacementMode.Pointer;
                // Lets the builder's own close signal shut the popup as well.
                builder.MenuClosed += () => menu.Close();

                menu.Open(owner);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, because the caller discards this task.
                LogHelper.Quote.LogError($"[PaintGridComponentAgent] OnSecurityGridContextRequested failed: {ex}");
            }
        }

        /// <summary>
        /// Both entries are false for an invalid security or a sorted grid. Only an unsorted grid
        /// shows user order, and only then is moving a row meaningful.
        /// </summary>
        private static (bool CanSetTop, bool CanSetBottom) ResolveSetTopBottomAvailability(
            ISecurityGrid securityGrid,
            Security primarySecurity)
        {
            if (Security.IsNullOrBad(primarySecurity))
            {
                return (false, false);
            }

            if (!securityGrid.SortField.Equals(QuoteFields.zero))
            {
                return (false, false);
            }

            // The local list is used when it has items. Otherwise the displayed list is used.
            var displayedSecurities = securityGrid.LocalSecurities is { Count: > 0 }
                ? securityGrid.LocalSecurities
                : securityGrid.DisplayedSecurities;
            var index = IndexOfSecurity(displayedSecurities, primarySecurity);
            // A list that is missing, has one row, or does not contain the security disables both
            // moves.
            if (displayedSecurities is null || displayedSecurities.Count <= 1 || index < 0)
            {
                return (false, false);
            }

            // Example with three rows: index 0 gives (false, true), index 1 gives (true, true),
            // and index 2 gives (true, false).
            return (index > 0, index < displayedSecurities.Count - 1);
        }

        /// <summary>
        /// Shows the moves only for a single selection in an arbitrage or DiyArbitrageList context
        /// on an unsorted grid. Enablement is decided separately by
        /// ResolveSetTopBottomAvailability.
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

            var isFromWatchListContext = config.IsFromArbitrage
                                         || config.WatchListType == WatchListType.DiyArbitrageList;
            if (!isFromWatchListContext)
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
            // Copied so the filtering below never changes the stored config.
            var perMenuTypeList = new List<PaintGridMenuType>(config.MenuList);
            var isFromWatchListContext = config.IsFromArbitrage
                                         || config.WatchListType == WatchListType.DiyArbitrageList;
            // Replace and the move items belong only to watch-list contexts and are removed
            // everywhere else.
            if (!isFromWatchListContext)
            {
                perMenuTypeList.Remove(PaintGridMenuType.ReplaceSecurities);
                perMenuTypeList.Remove(PaintGridMenuType.SetTop);
                perMenuTypeList.Remove(PaintGridMenuType.SetBottom);
            }

            // These items act on a single security, so a multi-row selection drops them.
            if (isMultiSelection)
            {
                perMenuTypeList.Remove(PaintGridMenuType.FutOrder);
                perMenuTypeList.Remove(PaintGridMenuType.ModifyDiyArbitrage);
                perMenuTypeList.Remove(PaintGridMenuType.TradeDiyArbitrage);
                perMenuTypeList.Remove(PaintGridMenuType.ReplaceSecurities);
                perMenuTypeList.Remove(PaintGridMenuType.SetTop);
                perMenuTypeList.Remove(PaintGridMenuType.SetBottom);
                perMenuTypeList.Remove(PaintGridMenuType.Mark);
                perMenuTypeList.Remove(PaintGridMenuType.CloudWarning);
            }

            // Also covers watch-list contexts that are sorted or multi-selected, where
            // CanShowSetTopBottom returned false.
            if (!canShowSetTopBottom)
            {
                perMenuTypeList.Remove(PaintGridMenuType.SetTop);
                perMenuTypeList.Remove(PaintGridMenuType.SetBottom);
            }

            return perMenuTypeList;
        }

        /// <summary>
        /// Linear scan using Security's == operator. It returns -1 for a null list, an invalid
        /// target or no match.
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

        private static ReplaceMenuAvailability ResolveReplaceMenuAvailability(
            Security primarySecurity,
            GridMenuConfig config)
        {
            // 替换证券菜单不是静态展示：只有在配置允许、列表类型是自选、当前证券是可替换的
            // 期货/期权证券,且自选分片可写时才显示。这里先做合同层可写性预查询，避免菜单打开后
            // 才靠写操作结果静默失败。
            if (!config.MenuList.Contains(PaintGridMenuType.ReplaceSecurities) ||
                config.WatchListType != WatchListType.DiyArbitrageList ||
                !FuturesContractReplacementResolver.CanReplaceFuturesSecurity(primarySecurity))
            {
                return new ReplaceMenuAvailability(
                    false,
                    false,
                    false,
                    false,
                    false);
            }

            // Even an eligible futures security is hidden when the watch-list service is missing
            // or refuses changes to this list type.
            var watchListService = ServiceLocator.GetService<IWatchListService>();
            if (watchListService is null || !watchListService.CanMutate(config.WatchListType))
            {
                return new ReplaceMenuAvailability(
                    false,
                    false,
                    false,
                    false,
                    false);
            }

            // The code string is passed to each synthetic-code check below.
            var code = primarySecurity.Code.ToString();
            var isMainContract = MainContractClass.Getinstance().IsMainContract(primarySecurity);
            // CanShow is true here. Each replacement target is offered only when the security is
            // not already of that form; for example, a security that is already a main contract
            // gets no main-contract option. The last option is also withheld for index-future
            // markets.
            return new ReplaceMenuAvailability(
                true,
                !isMainContract,
                !FuturesContractReplacementResolver.IsSyntheticContractCode(code, "8888"),
                !FuturesContractReplacementResolver.IsSyntheticContractCode(code, "9999"),
                !primarySecurity.Market.IsIndexFuture() &&
                !FuturesContractReplacementResolver.IsSyntheticContractCode(code, "7777"));
        }

        /// <summary>
        /// Immutable per-widget settings. MenuList holds the list reference it was given, which for
        /// non-arbitrage binds is the caller's own list, so later edits by the caller are seen by
        /// later menus.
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
        /// CanShow gates the menu entry itself. The four flags control each replacement target
        /// under it.
        /// </summary>
        private sealed record ReplaceMenuAvailability(
            bool CanShow,
            bool CanReplaceToMainContract,
            bool CanReplaceToWeightedContract,
            bool CanReplaceToMainContinuousContract,
            bool CanReplaceToContinuousContract);

        /// <summary>
        /// Every handler closes over this request's snapshot, so it acts on the selection, list
        /// type and mark indexes that existed when the menu opened. Handlers are attached whether
        /// or not their item is visible.
        /// </summary>
        private static void WireMenuActions(
            Control owner,
            SecurityGridContextMenu builder,
            ISecurityGrid securityGrid,
            List<Security> selectedSecurities,
            Security primarySecurity,
            WatchListType watchListType,
            GridMenuConfig config,
            IQuoteMarkService? markService,
            INoteService? noteService)
        {
            // Futures order and cloud warning act only on the primary security.
            builder.FutOrderRequested += () => InvokeFutureOrder(primarySecurity);

            builder.CloudWarnRequested += () => InvokeCloudWarn(primarySecurity);

            // Each replace option passes its own replaceType string to
            // ReplaceSelectedSecurityAsync. The task is discarded, since that method logs its own
            // failures.
            builder.ReplaceToMainContractRequested += () =>
                _ = ReplaceSelectedSecurityAsync(securityGrid, primarySecurity, watchListType, "main");

            builder.ReplaceToWeightedContractRequested += () =>
                _ = ReplaceSelectedSecurityAsync(securityGrid, primarySecurity, watchListType, "8888");

            builder.ReplaceToMainContinuousContractRequested += () =>
                _ = ReplaceSelectedSecurityAsync(securityGrid, primarySecurity, watchListType, "9999");

            builder.ReplaceToContinuousContractRequested += () =>
                _ = ReplaceSelectedSecurityAsync(securityGrid, primarySecurity, watchListType, "7777");

            // The try/catch keeps a failed add in the log instead of letting it escape the event
            // handler.
            builder.JoinFavouriteRequested += async () =>
            {
                try
                {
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
                    await RemoveSelectedFromWatchListAsync(selectedSecurities);
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogError($"[PaintGridComponentAgent] RemoveFavourite failed: {ex}");
                }
            };

            // Arbitrage menus reorder through DiyArbitrageContractManager. Other menus reorder
            // inside the watch list of the effective type.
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
                        // The service is resolved at click time rather than when the menu opened.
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

            // Deletion covers the whole selection, not only the primary security.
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

            // The note window is parented to the owner's window.
            builder.StickyRequested += () => OpenSecurityNoteWindow(owner, primarySecurity);

            // Clears the spare-title marks for all selected securities. It does nothing when no
            // note service was available at open time.
            builder.ClearStickyMarkRequested += async () =>
            {
                try
                {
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

            // Toggle behaviour: ResolveMarkToggle compares the clicked index with the number mark
            // recorded when the menu opened.
            builder.NumberMarkRequested += async index =>
            {
                try
                {
                    if (markService is not null)
                    {
                        var mark = ResolveMarkToggle(builder.CurrentNumberMarkIndex, index);
                        await markService.SetNumberMarkAsync(selectedSecurities, mark);
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogError($"[PaintGridComponentAgent] NumberMark failed: {ex}");
                }
            };

            // Same toggle rule as the number mark, applied to the color mark.
            builder.ColorMarkRequested += async index =>
            {
                try
                {
                    if (markService is not null)
                    {
                        var mark = ResolveMarkToggle(builder.CurrentColorMarkIndex, index);
                        await markService.SetColorMarkAsync(selectedSecurities, mark);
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
                    // Marks and spare titles are cleared concurrently. A missing service is
                    // replaced by an already completed task, so WhenAll still waits for the other
                    // one.
                    var tasks = new[]
                    {
                        markService?.ClearMarkAsync(selectedSecurities) ?? Task.CompletedTask,
                        noteService?.ClearSpareTitleAsync(selectedSecurities) ?? Task.CompletedTask,
                    };
                    // WhenAll waits for both tasks, and a fault in either one reaches the catch
                    // below.
                    await Task.WhenAll(tasks);
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogError($"[PaintGridComponentAgent] ClearMark failed: {ex}");
                }
            };
        }

        /// <summary>
        /// Nothing is added when the type is None or there is no service. Each valid security is
        /// added separately, and a failed item is logged while the loop carries on.
        /// </summary>
        private static async Task AddSelectedToWatchListAsync(
            IReadOnlyList<Security> selectedSecurities,
            WatchListType watchListType)
        {
            var svc = ServiceLocator.GetService<IWatchListService>();
            if (svc is null || watchListType == WatchListType.None)
            {
                return;
            }

            foreach (var security in selectedSecurities)
            {
                if (Security.IsNullOrBad(security))
                {
                    continue;
                }

                var result = await svc.AddAsync(security, watchListType, true);
                if (!result.IsSuccess)
                {
                    LogHelper.Quote.LogWarn($"[PaintGridComponentAgent] JoinFavourite item failed: security={security}, type={watchListType}, status={result.Status}, message={result.ErrorMessage}");
                }
            }
        }

        /// <summary>
        /// No list type is passed to RemoveAsync, unlike the add path. Invalid securities are
        /// skipped and failures are logged one by one.
        /// </summary>
        private static async Task RemoveSelectedFromWatchListAsync(IReadOnlyList<Security> selectedSecurities)
        {
            var svc = ServiceLocator.GetService<IWatchListService>();
            if (svc is null)
            {
                return;
            }

            foreach (var security in selectedSecurities)
            {
                if (Security.IsNullOrBad(security))
                {
                    continue;
                }

                var result = await svc.RemoveAsync(security);
                if (!result.IsSuccess)
                {
                    LogHelper.Quote.LogWarn($"[PaintGridComponentAgent] RemoveFavourite item failed: security={security}, status={result.Status}, message={result.ErrorMessage}");
                }
            }
        }

        /// <summary>
        /// Example: current 2 and requested 2 gives null, which clears the mark. Current 2 and
        /// requested 3 gives 3. Current -1 means no mark, so any click sets one.
        /// </summary>
        private static int? ResolveMarkToggle(int currentIndex, int requestedIndex)
        {
            return currentIndex == requestedIndex ? null : requestedIndex;
        }

        /// <summary>
        /// Validates the request, resolves the replacement, swaps it into the watch list, then
        /// reselects it. Each step that fails ends the method quietly or with a log line.
        /// </summary>
        private static async Task ReplaceSelectedSecurityAsync(
            ISecurityGrid securityGrid,
            Security oldSecurity,
            WatchListType watchListType,
            string replaceType)
        {
            try
            {
                // 右键菜单已做产品入口过滤；这里保留二次校验，防止内置/期权证券绕过菜单直接进入。
                if (watchListType != WatchListType.DiyArbitrageList ||
                    !FuturesContractReplacementResolver.CanReplaceFuturesSecurity(oldSecurity))
                {
                    return;
                }

                var newSecurity = await FuturesContractReplacementResolver
                    .ResolveReplacementSecurityAsync(oldSecurity, replaceType);
                // Stops when no replacement resolves or when the replacement equals the original,
                // so the list is never rewritten without a change.
                if (Security.IsNullOrBad(newSecurity) || newSecurity == oldSecurity)
                {
                    return;
                }

                var watchListService = ServiceLocator.GetService<IWatchListService>();
                if (watchListService is null)
                {
                    return;
                }

                var result = await watchListService.ReplaceAsync(oldSecurity, newSecurity, watchListType);
                if (!result.IsSuccess)
                {
                    LogHelper.Quote.LogWarn($"[PaintGridComponentAgent] ReplaceSecurity failed: old={oldSecurity}, new={newSecurity}, type={replaceType}, status={result.Status}, message={result.ErrorMessage}");
                    return;
                }

                // Reselection happens only when the list really changed. The new security's index
                // comes from the returned list and is passed as-is even when it is -1.
                if (result.HasChanges)
                {
                    var selectedIndex = IndexOfSecurity(result.Securities, newSecurity);
                    if (securityGrid is not ISecurityGridSelectionInterface selectionInterface)
                    {
                        return;
                    }

                    selectionInterface.SetSelectedSecurity(newSecurity, selectedIndex);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[PaintGridComponentAgent] ReplaceSecurity failed: old={oldSecurity}, type={replaceType}, ex={ex}");
            }
        }

        /// <summary>
        /// Any arbitrage menu, or any menu carrying a favourite or move item, gets the first page
        /// name. All others get the second.
        /// </summary>
        private static string ResolveContextMenuCbasPageName(GridMenuConfig config)
        {
            if (config.IsFromArbitrage ||
                config.MenuList.Contains(PaintGridMenuType.RemoveFavourite) ||
                config.MenuList.Contains(PaintGridMenuType.JoinFavourite) ||
                config.MenuList.Contains(PaintGridMenuType.SetTop) ||
                config.MenuList.Contains(PaintGridMenuType.SetBottom))
            {
                return "自选列表";
            }

            return "行情列表";
        }

        private static void OpenSecurityNoteWindow(Control owner, Security security)
        {
            if (Security.IsNullOrBad(security))
            {
                return;
            }

            // The note window's parent is null when the owner's top level is not a Window.
            var topLevel = TopLevel.GetTopLevel(owner) as Window;
            var service = ServiceLocator.GetService<ISecurityNoteWindowService>();
            service?.Show(topLevel, security);
        }

        /// <summary>
        /// Sends a show-order message carrying the market and code to the futures helper. Invalid
        /// securities send nothing.
        /// </summary>
        private static void InvokeFutureOrder(Security security)
        {
            if (Security.IsNullOrBad(security))
            {
                return;
            }

            var arg = new FutureHelperCommandArg
            {
                CommandType = FutureCommandType.SendMessage,
                MessageType = CommandMessageType.ShowFutureOrder,
                MessageArg = new string[] { security.Market.ToString(), security.Code.ToString() },
            };
            ConsoleEvents.InvokeFutureHelper(arg);
        }

        private static void InvokeCloudWarn(Security security)
        {
            if (Security.IsNullOrBad(security))
            {
                return;
            }

            // The looked-up name is sent with the market, code and a false flag in the
            // cloud-warning message.
            var chineseName = CodeDBManager.GetSecurityName(security.Code.ToString(), security.Market);
            var arg = new FutureHelperCommandArg
            {
                CommandType = FutureCommandType.SendMessage,
                MessageType = CommandMessageType.ShowCloudWarnWindow,
                MessageArg =
                [
                    security.Market.ToString(),
                    security.Code.ToString(),
                    chineseName,
                    false
                ],
            };
            ConsoleEvents.InvokeFutureHelper(arg);
        }
        private static void InvokeModifyArbitrage(Security security)
        {
            if (Security.IsNullOrBad(security))
            {
                return;
            }

            LogHelper.Quote.LogInfo($"[PaintGridComponentAgent] ModifyArbitrage not yet implemented for {security}");
        }

        private static void InvokeTradeArbitrage(Security security)
        {
            if (Security.IsNullOrBad(security))
            {
                return;
            }

            LogHelper.Quote.LogInfo($"[PaintGridComponentAgent] TradeArbitrage not yet implemented for {security}");
        }

        /// <summary>
        /// Registers the functions in list order. The agent keeps no reference to them afterwards.
        /// </summary>
        public void RegisterFunctions(ISecurityGrid paintGrid,
            List<IPaintGridFunction> functionList)
        {
            foreach (var function in functionList)
            {
                paintGrid.RegisterFunction(function);
            }
        }
    }
}
