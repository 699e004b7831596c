using System.Collections.Generic;
using GalvaRia.Interface.SecurityPaintGrid;
using Avalonia.Threading;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Interface.WatchList;
using GalvaRia.Model;

namespace GalvaRia.Business.SecurityGrid;

/// <summary>
/// Configuration model for security grid creation
/// </summary>
public class SecurityGridConfigModel
{
    /// <summary>
    /// Request block for grid configuration
    /// </summary>
    public Block ReqBlock { get; set; }

    /// <summary>
    /// Board type for the grid
    /// </summary>
    public board_type BoardType { get; set; }

    /// <summary>
    /// Field used for sorting
    /// </summary>
    public QuoteField SortField { get; set; }

    /// <summary>
    /// Sort order (ascending/descending)
    /// </summary>
    public SortOrder SortOrder { get; set; }

    /// <summary>
    /// Whether to support column settings
    /// </summary>
    public bool IsSupportColumnSet { get; set; }

    /// <summary>
    /// Number of initially frozen columns used when column settings are not supported.
    /// </summary>
    public int DefaultFrozenColumnCount { get; set; } = 5;

    /// <summary>
    /// Whether to support add security menu item
    /// </summary>
    public bool IsSupportAddSecurityMenuItem { get; set; }

    /// <summary>
    /// Whether to support add arbitrage menu item
    /// </summary>
    public bool IsSupportAddArbitrageMenuItem { get; set; }

    /// <summary>
    /// Whether to support mark sort menu item
    /// </summary>
    public bool IsSupportMarkSortMenuItem { get; set; }

    /// <summary>
    /// Whether to support order menu item
    /// </summary>
    public bool IsSupportOrderMenuItem { get; set; }

    /// <summary>
    /// Whether to support security repeat
    /// </summary>
    public bool IsSupportSecurityRepeat { get; set; }

    /// <summary>
    /// Whether to support go quotation menu item
    /// </summary>
    public bool IsSupportGoToQuotationPage { get; set; } = true;

    /// <summary>
    /// Whether to use local quote snapshot
    /// </summary>
    public bool UseLocalQuoteSnapshot { get; set; }

    /// <summary>
    /// Whether to support scroll grid
    /// </summary>
    public bool IsSupportScrollGrid { get; set; }

    /// <summary>
    /// Current watch list type
    /// </summary>
    public WatchListType CurrentWatchListType { get; set; }

    /// <summary>
    /// Whether from main contract page
    /// </summary>
    public bool IsFromMainContractPage { get; set; }

    /// <summary>
    /// Whether from arbitrage right menu
    /// </summary>
    public bool IsFromArbitrageRightMeun { get; set; }

    /// <summary>
    /// Whether from DIY page widget
    /// </summary>
    public bool IsFromDiyPageWidget { get; set; }

    /// <summary>
    /// Whether from small window
    /// </summary>
    public bool IsFromSmallWindow { get; set; }

    /// <summary>
    /// Custom menu list
    /// </summary>
    public List<PaintGridMenuType> CustomMenuList { get; set; }

    /// <summary>
    /// Custom component parameters
    /// </summary>
    public Dictionary<PaintGridComponentType, GridComponentBaseParams> CustomComponentParams { get; set; }

    /// <summary>
    /// Component types to exclude
    /// </summary>
    public IReadOnlyCollection<PaintGridComponentType> ExcludedComponents { get; set; }

    /// <summary>
    /// Current paint grid type
    /// </summary>
    public PaintGridType CurrentPaintGridType { get; set; }

    /// <summary>
    /// Display name for the active business grid.
    /// </summary>
    public string GridDisplayName { get; set; } = string.Empty;
}
