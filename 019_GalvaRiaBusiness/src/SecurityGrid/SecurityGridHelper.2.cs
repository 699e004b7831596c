/*
 * Builds security grid widgets, configures them and binds their context menus, using agents
 * obtained from ModuleHost. CreateSecurityGridByType asks the paint grid agent for a grid of the
 * configured type, then hands it to TryConfigureExistingSecurityGrid. That method checks the
 * widget for four grid interfaces, then applies three steps in order: basic properties and frozen
 * columns, board type and default sort, and finally components and menus. Errors are recorded
 * through APMException and come back as null or false instead of being thrown.
 * SecurityListNormalizer separately drops bad and repeated securities from a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.Business.Layout;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Logging;
using GalvaRia.Model;

namespace GalvaRia.Business.SecurityGrid;

/// <summary>
///     证券表格构建与右键菜单配置
/// </summary>
public class SecurityGridHelper
{
    /// <summary>
    /// Frozen column counts, whether taken from the config or from a saved header scheme, are
    /// clamped to this range.
    /// </summary>
    private const int FrozenColumnCountMinimum = 0;
    private const int FrozenColumnCountMaximum = 10;

    /// <summary>
    /// Returns without action on a null grid. If the component agent cannot be created, it logs a
    /// warning and binds nothing.
    /// </summary>
    public static void BindWatchListOnlyContextMenu(ISecurityGrid grid)
    {
        if (grid == null)
        {
            return;
        }

        if (ModuleHost.CreateComponentObject(WidgetKeys.PaintGridComponent) is IPaintGridComponentAgent paintGridComponent)
        {
            paintGridComponent.BindWatchListOnlyContextMenu(grid);
            return;
        }

        LogHelper.Quote.LogWarn("[SecurityGridHelper] BindWatchListOnlyContextMenu failed: PaintGridComponentAgent not available.");
    }

    /// <summary>
    /// Follows the same steps as BindWatchListOnlyContextMenu but calls the agent's
    /// watch-list-and-mark binding.
    /// </summary>
    public static void BindWatchListAndMarkContextMenu(ISecurityGrid grid)
    {
        if (grid == null)
        {
            return;
        }

        if (ModuleHost.CreateComponentObject(WidgetKeys.PaintGridComponent) is IPaintGridComponentAgent paintGridComponent)
        {
            paintGridComponent.BindWatchListAndMarkContextMenu(grid);
            return;
        }

        LogHelper.Quote.LogWarn("[SecurityGridHelper] BindWatchListAndMarkContextMenu failed: PaintGridComponentAgent not available.");
    }

    #region 证券表格构建和配置

    /// <summary>
    ///     根据配置创建证券表格
    /// </summary>
    /// <param name="configViewModel">证券表格配置VM</param>
    /// <returns>证券表格控件</returns>
    public static Layout.Widget CreateSecurityGridByType(SecurityGridConfigModel configViewModel)
    {
        try
        {
            // Returns null when the widget agent is unavailable.
            if (ModuleHost.CreateWidgetObject(WidgetKeys.SecurityPaintGridAgent) is not IPaintGridAgent paintGridAgent)
            {
                return null;
            }

            // The created grid must also be a Layout.Widget; otherwise the result is null.
            if (paintGridAgent.CreateSecurityPaintGrid(configViewModel.CurrentPaintGridType) is not Layout.Widget securityGrid)
            {
                return null;
            }

            // A grid that fails configuration is not handed back to the caller.
            return TryConfigureExistingSecurityGrid(securityGrid, configViewModel) ? securityGrid : null;
        }
        catch (Exception ex)
        {
            APMException.AddQuoteExceptionAndLocal(ex, "创建证券表格失败: " + ex.Message, "");
            return null;
        }
    }

    public static bool TryConfigureExistingSecurityGrid(Layout.Widget securityGrid, SecurityGridConfigModel configViewModel)
    {
        try
        {
            // All four interfaces must be on the same widget. If any is missing, false is returned
            // before anything is changed.
            if (securityGrid is not ISecurityGrid grid
                || securityGrid is not ISecurityGridScrollBar scrollBar
                || securityGrid is not ISecurityGridViewInterface viewInterface
                || securityGrid is not IBoardTypeSettable boardTypeSettable)
            {
                return false;
            }

            // The agent is fetched before any configuration, so a missing agent leaves the grid
            // untouched.
            if (ModuleHost.CreateComponentObject(WidgetKeys.PaintGridComponent) is not IPaintGridComponentAgent componentAgent)
            {
                return false;
            }

            ConfigureGridBasicProperties(grid, scrollBar, viewInterface, configViewModel);
            ConfigureBoardTypeAndSorting(boardTypeSettable, configViewModel.BoardType, configViewModel.SortField, configViewModel.SortOrder);
            ConfigureComponentsAndMenu(componentAgent, grid, configViewModel);
            return true;
        }
        catch (Exception ex)
        {
            APMException.AddQuoteExceptionAndLocal(ex, "配置证券表格失败: " + ex.Message, "");
            return false;
        }
    }

    /// <summary>
    ///     配置表格基本属性
    /// </summary>
    private static void ConfigureGridBasicProperties(ISecurityGrid grid, ISecurityGridScrollBar scrollBar, ISecurityGridViewInterface viewInterface, SecurityGridConfigModel config)
    {
        grid.DisplayName = config.GridDisplayName;
        grid.GridBlock = config.ReqBlock;

        var gridConfig = new PaintGridConfig
        {
            CurrentWatchListType = config.CurrentWatchListType,
            IsSupportColumnHeaderSetting = config.IsSupportColumnSet,
            IsSupportAddArbitrageMenuItem = config.IsSupportAddArbitrageMenuItem,
            IsSupportAddSecurityMenuIten = config.IsSupportAddSecurityMenuItem,
            IsSupportMarkSortMenuItem = config.IsSupportMarkSortMenuItem,
            IsSupportSecurityRepeatable = config.IsSupportSecurityRepeat,
            IsFromMainContractPage = config.IsFromMainContractPage,
            IsFromDiyWidget = config.IsFromDiyPageWidget,
            IsFromFuturesSmallWindow = config.IsFromSmallWindow,
            IsSupportSmallWindowGridScroll = config.IsSupportScrollGrid
        };
        ((IPaintGridBusinessConfig)grid).CurrentSecurityGridConfig = gridConfig;

        viewInterface.FrozenColumnCount = ResolveFrozenColumnCount(config);
    }

    private static int ResolveFrozenColumnCount(SecurityGridConfigModel config)
    {
        // Without column settings, the config's default count is used. With them, the saved header
        // scheme for the edit board type mapped from config.BoardType supplies the count.
        if (!config.IsSupportColumnSet)
        {
            return NormalizeFrozenColumnCount(config.DefaultFrozenColumnCount);
        }

        var headerSchemeBoardType = Managers.GridHeaderSchemeManager.Instance.GetEditHeaderBoardType(config.BoardType);
        // Only the out value is used; the returned flag is not read.
        Managers.GridHeaderSchemeManager.Instance.TryGetBoardFrozonCount(headerSchemeBoardType, true, out var frozenColumnCount);
        return NormalizeFrozenColumnCount(frozenColumnCount);
    }

    private static int NormalizeFrozenColumnCount(int count)
    {
        // Example: 15 becomes 10, -2 becomes 0, and 3 stays 3.
        return Math.Clamp(count, FrozenColumnCountMinimum, FrozenColumnCountMaximum);
    }

    /// <summary>
    ///     配置板块类型和排序
    /// </summary>
    private static void ConfigureBoardTypeAndSorting(IBoardTypeSettable boardTypeSettable, board_type boardType, QuoteField orderField, SortOrder order)
    {
        boardTypeSettable.SetBoardType(boardType);
        boardTypeSettable.SetDefaultFields(orderField, order);
    }

    /// <summary>
    ///     配置组件和右键菜单
    /// </summary>
    private static void ConfigureComponentsAndMenu(IPaintGridComponentAgent componentAgent, ISecurityGrid grid, SecurityGridConfigModel config)
    {
        // 构建组件列表
        var componentList = new HashSet<PaintGridComponentType>(componentAgent.DefaultComponentList);
        // componentList is a new set filled from DefaultComponentList, so the adds and removes
        // here leave the agent's defaults untouched and duplicates collapse. The call-time
        // controller is added for every grid.
        componentList.Add(PaintGridComponentType.CallTimeController);

        if (config.IsSupportColumnSet)
        {
            componentList.Add(PaintGridComponentType.ColumnConfig);
        }

        if (!config.IsSupportGoToQuotationPage)
        {
            // Without quotation-page navigation, the board name click handler is removed even when
            // the defaults contain it.
            componentList.Remove(PaintGridComponentType.BoardNameCellClick);
        }

        // 添加迷你走势组件
        if (config.IsSupportMiniTrend)
        {
            componentList.Add(PaintGridComponentType.MiniTrendNotify);
        }

        // 添加自定义组件参数
        if (config.CustomComponentParams != null)
        {
            foreach (var param in config.CustomComponentParams)
            {
                // Only the keys join the component set here. The whole parameter collection goes
                // to InitGridFunctionByType below.
                componentList.Add(param.Key);
            }
        }

        var functionList = new List<IPaintGridFunction>();
        // The agent fills functionList through the ref parameter, working from the final component
        // set and the custom parameters.
        componentAgent.InitGridFunctionByType(componentList, config.CustomComponentParams, ref functionList);

        // 构建右键菜单列表
        List<PaintGridMenuType> menuList;
        if (config.CustomMenuList != null)
        {
            // A custom menu list is used as given. The order, arbitrage and scroll options below
            // apply only when no custom list is supplied.
            menuList = config.CustomMenuList;
        }
        else
        {
            // No copy is made here, so the Insert and Add calls below change the list object the
            // agent returned.
            menuList = componentAgent.DefaultMenuList;

            if (config.IsSupportOrderMenuItem)
            {
                // Inserted at index 0 so the order item comes first.
                menuList.Insert(0, PaintGridMenuType.StockOrderMenu);
            }

            if (config.IsFromArbitrageRightMeun)
            {
                // The arbitrage case replaces the list outright with this fixed six-item menu,
                // which drops the order item inserted above.
                menuList = new List<PaintGridMenuType>();
                menuList.Add(PaintGridMenuType.AddBlanceSeconfItem);
                menuList.Add(PaintGridMenuType.BrowserParentMenuSecondItem);
                menuList.Add(PaintGridMenuType.BrowserParentMenuThirdItem);
                menuList.Add(PaintGridMenuType.BrowserParentMenuFirstItem);
                menuList.Add(PaintGridMenuType.QuoteMenuItem);
                menuList.Add(PaintGridMenuType.ContractHome);
            }

            if (config.IsSupportScrollGrid)
            {
                // Runs after the arbitrage replacement, so a scrollable small window gets its
                // reset-sort item appended to whichever list is in use.
                menuList.Add(PaintGridMenuType.ReSetSmallWindowGridSortView);
            }
        }

        // 配置功能
        componentAgent.BindSecurityGridContextMenu(grid, menuList);
        // Functions are registered after the menu is bound, using the list filled by
        // InitGridFunctionByType.
        componentAgent.RegisterFunctions(grid, functionList);
    }

    #endregion

    #region 资源清理

    /// <summary>
    ///     清理证券表格资源
    /// </summary>
    /// <param name="securityGrid">证券表格控件</param>
    public static void CleanupGrid(Layout.Widget securityGrid)
    {
        ((IDisposable)securityGrid)?.Dispose();
    }

    #endregion
}

/// <summary>
/// Builds a list of securities without bad entries or repeats, keeping input order and the first
/// occurrence of each.
/// </summary>
internal static class SecurityListNormalizer
{
    internal static List<Security> NormalizeSecurities(IEnumerable<Security> securities)
    {
        // Keys compare ignoring case, so two securities whose ToString differs only in letter case
        // count as one.
        var duplicateKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var validSecurities = new List<Security>();

        // A null input is treated as empty and gives an empty list.
        foreach (var security in securities ?? Enumerable.Empty<Security>())
        {
            // Entries rejected by Security.IsNullOrBad are skipped before ToString is called on
            // them.
            if (Security.IsNullOrBad(security))
            {
                continue;
            }

            var key = security.ToString();
            if (duplicateKeys.Add(key))
            {
                validSecurities.Add(security);
            }
        }

        return validSecurities;
    }
}
