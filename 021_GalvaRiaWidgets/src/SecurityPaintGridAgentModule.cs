/*
 * Layout module that builds the security grid for a DiyPage, taking its configuration from a
 * per-thread slot. A caller stores a config with SetConfig on the same thread before the widget is
 * created. CreateWidget then consumes it once and builds a typed grid, or falls back to the
 * watch-list widget when nothing was set. The internal helpers are shared with the plain grid
 * module and the watch-list widget.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Interface.WatchList;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets;

/// <summary>
/// 证券行情 DataGrid Agent 模块 - 用于 DiyPage。
/// </summary>
public class SecurityPaintGridAgentModule : ViewableModule
{
    /// <summary>
    /// ThreadLocal, so a config set on one thread is invisible to a CreateWidget call running on
    /// another thread.
    /// </summary>
    private static readonly System.Threading.ThreadLocal<GalvaRia.Business.SecurityGrid.SecurityGridConfigModel> _currentConfig = new();

    public override string WidgetKey => WidgetKeys.SecurityPaintGridAgent;

    public static void SetConfig(SecurityGridConfigModel config)
    {
        _currentConfig.Value = config;
    }

    public static void ClearConfig()
    {
        _currentConfig.Value = null;
    }

    public static SecurityGridConfigModel? GetCurrentConfig()
    {
        return _currentConfig.Value;
    }

    public override Widget CreateWidget()
    {
        // Consuming the config here means a later widget created without a new SetConfig gets the
        // watch-list widget, not a copy of this grid.
        SecurityGridConfigModel? config = TakeConfiguredConfig();
        if (config != null)
        {
            return CreateConfiguredGrid(config);
        }

        return new SecurityPaintGridWatchListWidget();
    }

    /// <summary>
    /// Creates an agent object for this key; the created widget does not depend on it.
    /// </summary>
    public override object CreateObject() => new GalvaRia.Widgets.SecurityPaintGrid.SecurityPaintGridAgent();

    /// <summary>
    /// Read-and-clear: the slot is emptied so a config applies to one widget only, and a second
    /// call returns null.
    /// </summary>
    internal static SecurityGridConfigModel? TakeConfiguredConfig()
    {
        SecurityGridConfigModel? config = _currentConfig.Value;
        _currentConfig.Value = null;
        return config;
    }

    /// <summary>
    /// When the helper returns no widget for the config's grid type, a PlaceholderWidget named by
    /// fallbackName is shown instead, so callers always get a widget.
    /// </summary>
    internal static Widget CreateConfiguredGrid(SecurityGridConfigModel config, string fallbackName = "SecurityGrid")
    {
        return SecurityGridHelper.CreateSecurityGridByType(config)
               ?? new PlaceholderWidget(fallbackName);
    }

    /// <summary>
    /// With no arguments, this uses the futures watch list, its board type and its display name.
    /// </summary>
    internal static SecurityGridConfigModel CreateWatchListConfig()
    {
        return CreateWatchListConfig("自选行情", board_type.futureswatchlist, WatchListType.FuturesWatchList);
    }

    internal static SecurityGridConfigModel CreateWatchListConfig(string displayName, board_type boardType, WatchListType watchListType)
    {
        // Reads the local securities block sorted ascending by QuoteFields.zero, and flags the
        // grid as coming from a DiyPage widget.
        return new SecurityGridConfigModel
        {
            ReqBlock = Blocks.local_securities,
            IsSupportOrderMenuItem = true,
            BoardType = boardType,
            SortField = QuoteFields.zero,
            SortOrder = GalvaRia.Model.SortOrder.Ascending,
            GridDisplayName = displayName,
            IsSupportGoToQuotationPage = false,
            IsSupportColumnSet = true,
            IsSupportMarkSortMenuItem = true,
            CurrentWatchListType = watchListType,
            IsFromDiyPageWidget = true
        };
    }
}
