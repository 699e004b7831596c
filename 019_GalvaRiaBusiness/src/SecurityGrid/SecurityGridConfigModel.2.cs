/*
 * Holds the settings one security grid is built from: its display name, the block whose securities
 * it requests, board type, initial sort field and direction, how many columns stay frozen, a set
 * of feature switches, flags recording which page opened it, and the custom menus, component
 * parameters and grid type. It contains no logic of its own, so whatever builds the grid reads
 * these values.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Model;
using GalvaRia.Interface.WatchList;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Business.SecurityGrid.Definitions;

namespace GalvaRia.Business.SecurityGrid
{
    public class SecurityGridConfigModel
    {
        public String GridDisplayName { get; set; } = String.Empty;
        /// <summary>
        /// Declared non-nullable but initialised with null!, so it stays null until a caller
        /// assigns it; the same holds for SortField, CustomMenuList and CustomComponentParams.
        /// </summary>
        public Block ReqBlock { get; set; } = null!;
        public board_type BoardType { get; set; }
        public QuoteField SortField { get; set; } = null!;
        public SortOrder SortOrder { get; set; }
        /// <summary>
        /// Five columns stay frozen unless a caller sets another count.
        /// </summary>
        public int DefaultFrozenColumnCount { get; set; } = 5;
        public bool IsSupportColumnSet { get; set; } = false;
        public bool IsSupportAddSecurityMenuItem { get; set; } = false;
        public bool IsSupportAddArbitrageMenuItem { get; set; } = false;
        public bool IsSupportMarkSortMenuItem { get; set; } = false;
        public bool IsSupportOrderMenuItem { get; set; } = false;
        public bool IsSupportSecurityRepeat { get; set; } = false;
        public bool IsSupportMiniTrend { get; set; } = false;
        public bool IsSupportScrollGrid { get; set; } = false;
        /// <summary>
        /// Every other feature switch here defaults to false; this one starts true.
        /// </summary>
        public bool IsSupportGoToQuotationPage { get; set; } = true;

        public WatchListType CurrentWatchListType { get; set; } = WatchListType.None;
        public bool IsFromMainContractPage { get; set; } = false;
        public bool IsFromArbitrageRightMeun { get; set; } = false;
        public bool IsFromDiyPageWidget { get; set; } = false;
        public bool IsFromSmallWindow { get; set; } = false;

        #region 控制layoutmenu layoutcomponent
        /// <summary>
        /// menu集合
        /// </summary>
        public List<PaintGridMenuType> CustomMenuList { get; set; } = null!;

        /// <summary>
        /// 传过来的Value为相应Component的参数
        /// </summary>
        public Dictionary<PaintGridComponentType, GridComponentBaseParams> CustomComponentParams { get; set; } = null!;

        /// <summary>
        /// 表格type
        /// </summary>
        public PaintGridType CurrentPaintGridType { get; set; } = PaintGridType.Normal;
        #endregion
    }
}
