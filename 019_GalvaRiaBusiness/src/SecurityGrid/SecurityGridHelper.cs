/*
 * Builds and configures security grid widgets from a SecurityGridConfigModel.
 * CreateSecurityGridByType gets a paint grid agent from the module host, has it create a grid
 * widget of the configured type, and passes that widget to TryConfigureExistingSecurityGrid. That
 * method requires four grid interfaces, then applies basic properties and frozen columns, then
 * board type with default sort, then components and context menu. Failures return null or false,
 * and exceptions are recorded through APMException rather than thrown.
 */
using System;
using System.Collections.Generic;
using Avalonia.Threading;
using GalvaRia.Business.Layout;
using GalvaRia.Business.Managers;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Model;
using GalvaRia.Logging;

namespace GalvaRia.Business.SecurityGrid;

/// <summary>
/// Helper class for security grid operations
/// </summary>
public class SecurityGridHelper
{
    #region Private Constants

    /// <summary>
    /// These bounds apply to the frozen column count from any source. For example, a stored 12
    /// becomes 10 and -1 becomes 0.
    /// </summary>
    private const int FrozenColumnCountMinimum = 0;
    private const int FrozenColumnCountMaximum = 10;

    #endregion

    #region Public Methods

    /// <summary>
    /// Bind watchlist only context menu to the grid
    /// </summary>
    /// <param name="grid">Security grid interface</param>
    public static void BindWatchListOnlyContextMenu(ISecurityGrid grid)
    {
        if (grid == null) return;
        // A component agent is requested from ModuleHost on each call. If none is available, the
        // failure is logged and nothing is thrown.
        var componentAgent = ModuleHost.CreateComponentObject(WidgetKeys.PaintGridComponent) as IPaintGridComponentAgent;
        if (componentAgent != null)
        {
            componentAgent.BindWatchListOnlyContextMenu(grid);
        }
        else
        {
            LogHelper.Quote.LogWarn("[SecurityGridHelper] BindWatchListOnlyContextMenu failed: PaintGridComponentAgent not available.");
        }
    }

    /// <summary>
    /// Bind watchlist and mark context menu to the grid
    /// </summary>
    /// <param name="grid">Security grid interface</param>
    public static void BindWatchListAndMarkContextMenu(ISecurityGrid grid)
    {
        if (grid == null) return;
        // Uses the same lookup as BindWatchListOnlyContextMenu, but binds the watch-list-plus-mark
        // menu.
        var componentAgent = ModuleHost.CreateComponentObject(WidgetKeys.PaintGridComponent) as IPaintGridComponentAgent;
        if (componentAgent != null)
        {
            componentAgent.BindWatchListAndMarkContextMenu(grid);
        }
        else
        {
            LogHelper.Quote.LogWarn("[SecurityGridHelper] BindWatchListAndMarkContextMenu failed: PaintGridComponentAgent not available.");
        }
    }

    /// <summary>
    /// Create security grid instance based on configuration type
    /// </summary>
    /// <param name="configViewModel">Configuration model</param>
    /// <returns>Created widget instance or null if failed</returns>
    public static Widget CreateSecurityGridByType(SecurityGridConfigModel configViewModel)
    {
        try
        {
            var paintGridAgent = ModuleHost.CreateWidgetObject(WidgetKeys.SecurityPaintGridAgent) as IPaintGridAgent;
            // A missing agent returns null without a log entry.
            if (paintGridAgent == null)
            {
                return null;
            }

            // If the agent returns anything other than a Widget, the method returns null.
            if (paintGridAgent.CreateSecurityPaintGrid(configViewModel.CurrentPaintGridType) is not Widget securityPage)
            {
                return null;
            }

            // Only a grid that was fully configured is returned. A configuration failure yields
            // null.
            return TryConfigureExistingSecurityGrid(securityPage, configViewModel) ? securityPage : null;
        }
        catch (Exception ex)
        {
            // This catches exceptions from the agent lookup and grid creation. Configuration
            // exceptions are already caught inside TryConfigureExistingSecurityGrid.
            APMException.AddQuoteExceptionAndLocal(ex, $"创建证券表格失败: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Configure security grid with provided configuration
    /// </summary>
    /// <param name="securityGrid">Security grid widget</param>
    /// <param name="configViewModel">Configuration model</param>
    /// <returns>True if configuration is successful</returns>
    public static bool TryConfigureExistingSecurityGrid(Widget securityGrid, SecurityGridConfigModel configViewModel)
    {
        try
        {
            // All four interfaces are checked before any setting is applied, so a widget lacking
            // one is left untouched.
            if (securityGrid is not ISecurityGrid
                || securityGrid is not ISecurityGridScrollBar
                || securityGrid is not ISecurityGridViewInterface
                || securityGrid is not IBoardTypeSettable)
            {
                return false;
            }

            // The agent is fetched before configuration starts, so a missing agent also leaves the
            // grid unchanged.
            var componentsAgent = ModuleHost.CreateComponentObject(WidgetKeys.PaintGridComponent) as IPaintGridComponentAgent;
            if (componentsAgent == null)
            {
                return false;
            }

            var grid = (ISecurityGrid)securityGrid;
            var scrollBar = (ISecurityGridScrollBar)securityGrid;
            var viewInterface = (ISecurityGridViewInterface)securityGrid;
            var boardTypeSettable = (IBoardTypeSettable)securityGrid;
            // The three steps run in this order. An exception partway through leaves the earlier
            // steps applied and returns false.
            ConfigureGridBasicProperties(grid, scrollBar, viewInterface, configViewModel);
            ConfigureBoardTypeAndSorting(boardTypeSettable, configViewModel.BoardType,
                configViewModel.SortField, configViewModel.SortOrder);
            ConfigureComponentsAndMenu(componentsAgent, grid, configViewModel);

            return true;
        }
        catch (Exception ex)
        {
            APMException.AddQuoteExceptionAndLocal(ex, $"配置证券表格失败: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Cleanup security grid and release resources
    /// </summary>
    /// <param name="securityGrid">Security grid widget to cleanup</param>
    public static void CleanupGrid(Widget securityGrid)
    {
        ((IDisposable)securityGrid)?.Dispose();
    }

    #endregion

    #region Private Helper Methods

    /// <summary>
    /// Configure basic grid properties
    /// </summary>
    /// <param name="grid">Security grid interface</param>
    /// <param name="scrollBar">Security grid scroll bar interface</param>
    /// <param name="viewInterface">Security grid view interface</param>
    /// <param name="config">Configuration model</param>
    private static void ConfigureGridBasicProperties(ISecurityGrid grid, ISecurityGridScrollBar scrollBar,
        ISecurityGridViewInterface viewInterface,
        SecurityGridConfigModel config)
    {
        grid.DisplayName = config.GridDisplayName;
        grid.GridBlock = config.ReqBlock;

        // Only these flags go into the grid's own config object. Frozen columns, board type,
        // sorting, components and menus are applied separately.
        var gridConfig = new PaintGridConfig
        {
            CurrentWatchListType = config.CurrentWatchListType,
            IsSupportColumnHeaderSetting = config.IsSupportColumnSet,
            IsSupportAddArbitrageMenuItem = config.IsSupportAddArbitrageMenuItem,
            IsSupportAddSecurityMenuIten = config.IsSupportAddSecurityMenuItem,
            IsSupportMarkSortMenuItem = config.IsSupportMarkSortMenuItem,
            IsSupportSecurityRepeatable = config.IsSupportSecurityRepeat,
            UseLocalQuoteSnapshot = config.UseLocalQuoteSnapshot,
            IsFromMainContractPage = config.IsFromMainContractPage,
            IsFromDiyWidget = config.IsFromDiyPageWidget,
            IsFromFuturesSmallWindow = config.IsFromSmallWindow,
            IsSupportSmallWindowGridScroll = config.IsSupportScrollGrid
        };

        (grid as IPaintGridBusinessConfig).CurrentSecurityGridConfig = gridConfig;
        viewInterface.FrozenColumnCount = ResolveFrozenColumnCount(config);
    }

    /// <summary>
    /// With column settings off, the model's DefaultFrozenColumnCount (5 unless changed) is used.
    /// With them on, the count stored for the board's editable header scheme is used. Either way,
    /// the result is clamped to 0..10.
    /// </summary>
    private static int ResolveFrozenColumnCount(SecurityGridConfigModel config)
    {
        if (!config.IsSupportColumnSet)
        {
            return NormalizeFrozenColumnCount(config.DefaultFrozenColumnCount);
        }

        // The board type is first mapped to the board type whose header scheme is edited, and the
        // frozen count is looked up for that board.
        var editableBoardType = GridHeaderSchemeManager.Instance.GetEditHeaderBoardType(config.BoardType);
        // The returned success flag is not used; the out value goes straight to clamping.
        GridHeaderSchemeManager.Instance.TryGetBoardFrozonCount(
            editableBoardType,
            true,
            out var frozenColumnCount);

        return NormalizeFrozenColumnCount(frozenColumnCount);
    }

    private static int NormalizeFrozenColumnCount(int count)
    {
        // For example, 7 stays 7, 15 becomes 10 and -2 becomes 0.
        return Math.Clamp(count, FrozenColumnCountMinimum, FrozenColumnCountMaximum);
    }

    /// <summary>
    /// Configure board type and sorting settings
    /// </summary>
    /// <param name="boardTypeSettable">Board type settable interface</param>
    /// <param name="boardType">Board type</param>
    /// <param name="orderField">Sort field</param>
    /// <param name="order">Sort order</param>
    private static void ConfigureBoardTypeAndSorting(IBoardTypeSettable boardTypeSettable, board_type boardType,
        QuoteField orderField, SortOrder order)
    {
        // The board type is set before the default sort field and order.
        boardTypeSettable.SetBoardType(boardType);
        boardTypeSettable.SetDefaultFields(orderField, order);
    }

    /// <summary>
    /// Configure components and context menu
    /// </summary>
    /// <param name="componentAgent">Component agent</param>
    /// <param name="grid">Security grid interface</param>
    /// <param name="config">Configuration model</param>
    private static void ConfigureComponentsAndMenu(IPaintGridComponentAgent componentAgent, ISecurityGrid grid,
        SecurityGridConfigModel config)
    {
        // Starts from the agent's default components plus the right-click-on-blank-area component.
        // The HashSet drops any duplicates.
        var componentList = new HashSet<PaintGridComponentType>(componentAgent.DefaultComponentList)
        {
            PaintGridComponentType.RButtonUpWhiteSpaceComponent
        };
        if (config.IsSupportColumnSet)
        {
            componentList.Add(PaintGridComponentType.ColumnHeaderSetting);
        }
        if (!config.IsSupportGoToQuotationPage)
        {
            // GoToQuotationPage is removed only when the model turns it off, since the default set
            // may include it.
            componentList.Remove(PaintGridComponentType.GoToQuotationPage);
        }

        // Add custom component parameters
        if (config.CustomComponentParams != null)
        {
            foreach (var kvp in config.CustomComponentParams)
            {
                // Each component that has custom parameters is added, even one removed just above.
                componentList.Add(kvp.Key);
            }
        }

        if (config.ExcludedComponents != null)
        {
            // Exclusions are applied last, so they override the defaults, the column-setting
            // component and custom parameters.
            componentList.ExceptWith(config.ExcludedComponents);
        }

        var funList = new List<IPaintGridFunction>();
        // Builds function objects for the final component set into funList. The custom parameters
        // are passed through even when null.
        componentAgent.InitGridFunctionByType(componentList, config.CustomComponentParams, ref funList);

        // Configure context menu
        List<PaintGridMenuType> menuList;
        // A custom menu list is used as is; the order, arbitrage and scroll flags are not applied
        // to it.
        if (config.CustomMenuList != null)
        {
            menuList = config.CustomMenuList;
        }
        else
        {
            // Start from DefaultMenuList and modify based on config
            menuList = componentAgent.DefaultMenuList;

            // Insert order menu at the beginning
            if (config.IsSupportOrderMenuItem)
            {
                // FutOrder is placed first in the default menu.
                menuList.Insert(0, PaintGridMenuType.FutOrder);
            }

            // If from arbitrage right menu, use arbitrage-specific menu list
            if (config.IsFromArbitrageRightMeun)
            {
                // The arbitrage menu replaces the default list entirely, which also drops a
                // FutOrder entry added above.
                menuList = new List<PaintGridMenuType>();
                menuList.Add(PaintGridMenuType.RemoveFavourite);
                menuList.Add(PaintGridMenuType.GoToQuotationPage);
                menuList.Add(PaintGridMenuType.SetTop);
                menuList.Add(PaintGridMenuType.HeaderSetting);
                menuList.Add(PaintGridMenuType.CopyMenu);
                menuList.Add(PaintGridMenuType.FreeMenu);
            }

            // Add scroll menu if support scroll grid
            if (config.IsSupportScrollGrid)
            {
                // GridScroll is appended last, to either the default list or the arbitrage list.
                menuList.Add(PaintGridMenuType.GridScroll);
            }
        }
        componentAgent.BindSecurityGridContextMenu(grid, menuList);

        // Functions built from the final component set are registered after the menu is bound.
        componentAgent.RegisterFunctions(grid, funList);
    }

    #endregion
}
