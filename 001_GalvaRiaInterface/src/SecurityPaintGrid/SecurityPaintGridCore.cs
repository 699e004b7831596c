/*
 * Carries the data that a painted security grid and its hosts pass to each other. Every class
 * whose name ends in Args derives from DataGridBaseEventArgs, so a handler can set IsDone on the
 * shared object to report that it handled the event. GridComponentBaseParams and PaintGridConfig
 * are plain option bags for the grid. The args types only store grid input as it arrives, such as
 * Avalonia pointer and cursor objects, column indexes, sort switches and selected securities, and
 * do no work of their own.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using GalvaRia.Interface.WatchList;
using GalvaRia.Model;
using GalvaRia.Interface.Selection;

namespace GalvaRia.Interface.SecurityPaintGrid
{
    /// <summary>
    /// Plain holder for one ETF holding row. Every member, including Rate, is a nullable string, so
    /// consumers must parse it or check it for null before using it as a number.
    /// </summary>
    public class EtfHoldSharesStockMessage
    {
        public string? Code { get; set; }
        public string? Market { get; set; }
        public string? Name { get; set; }
        public string? Rate { get; set; }
    }

    /// <summary>
    /// The constructor sets only QuoteField and ColumnIndex. Offset, ColumnWidth and DragFinished
    /// stay at 0 or false until the raiser assigns them.
    /// </summary>
    public class ColumnArgs : DataGridBaseEventArgs
    {
        /// <summary>
        /// 列偏移量
        /// </summary>
        public int Offset { get; set; }

        /// <summary>
        /// 列索引
        /// </summary>
        public int ColumnIndex { get; set; }

        /// <summary>
        /// 列宽度
        /// </summary>
        public int ColumnWidth { get; set; }

        /// <summary>
        /// The private setter fixes the field at construction, while the index and geometry stay
        /// writable by handlers.
        /// </summary>
        public QuoteField QuoteField { get; private set; }

        public ColumnArgs(QuoteField field, int index)
        {
            QuoteField = field;
            ColumnIndex = index;
        }

        public bool DragFinished { get; set; }
    }

    public sealed class ColumnRestoreStateArgs : DataGridBaseEventArgs
    {
        public bool IsVisible { get; }

        public string DisplayText { get; }

        /// <summary>
        /// Both values are get-only, so handlers cannot change a restore request. If displayText is
        /// omitted, the text is an empty string rather than null.
        /// </summary>
        public ColumnRestoreStateArgs(bool isVisible, string displayText = "")
        {
            IsVisible = isVisible;
            DisplayText = displayText;
        }
    }

    public class ColumnSortArgs : DataGridBaseEventArgs
    {
        public QuoteField SortField { get; set; }
        /// <summary>
        /// 是否切换排序方式
        /// </summary>
        public bool IsChangeSortOrderType { get; set; }

        /// <summary>
        /// 是否重置列表到开始处
        /// </summary>
        public bool IsResetOrderBegin { get; set; }

        /// <summary>
        /// 是否恢复到默认排序
        /// </summary>
        public bool IsRestoreDefaultSort { get; set; }

        /// <summary>
        /// With the defaults, new ColumnSortArgs(field) asks to toggle the sort order and return to
        /// the start of the list, without restoring the default sort. Pass true or false explicitly
        /// to change any of the three switches.
        /// </summary>
        public ColumnSortArgs(QuoteField sortField, bool isChangeSortOrderType = true, bool isResetOrderBegin = true,bool isRestoreDefaultSort = false)
        {
            SortField = sortField;
            IsChangeSortOrderType = isChangeSortOrderType;
            IsResetOrderBegin = isResetOrderBegin;
            IsRestoreDefaultSort = isRestoreDefaultSort;
        }
    }
    /// <summary>
    /// IsDone starts false on each new instance. The protected constructor means instances can only
    /// be created through the derived args types.
    /// </summary>
    public abstract class DataGridBaseEventArgs : EventArgs
    {
        /// <summary>
        /// 是否相应完成
        /// </summary>
        public bool IsDone { get; set; } = false;

        protected DataGridBaseEventArgs()
        {
            
        }
    }

    public class GridCursorArgs : DataGridBaseEventArgs
    {
        public Cursor Cursor { get; set; }

        public GridCursorArgs(Cursor cursor)
        {
            Cursor = cursor;
        }
    }

    public class GridMouseWheelArgs : DataGridBaseEventArgs
    {
        public PointerWheelEventArgs CastArgs { get; set; }

        public bool IsChecked { get; set; }

        /// <summary>
        /// The Avalonia wheel args are kept by reference, so handlers see the original event's
        /// delta, position and Handled flag.
        /// </summary>
        public GridMouseWheelArgs(PointerWheelEventArgs castArgs,bool isChecked)
        {
            CastArgs = castArgs;
            IsChecked = isChecked;
        }
    }
    /// <summary>
    /// 鼠标移动出发选中(一般用来显示面板数状图)・
    /// </summary>
    public class MouseMoveArgs : DataGridBaseEventArgs
    {
        public Security? SelectedSecurity { get; set; }
        /// <summary>
        /// 鼠标位置
        /// </summary>
        public Point MousePoint { get; set; }

        /// <summary>
        /// 当期商品数据字典（k->键，v->数据）
        /// </summary>
        public Dictionary<uint, IPaintGridCellModel>? CurrentSecCellModelDic { get; set; }

        /// <summary>
        /// 合约名称栏的数据
        /// </summary>
        public IPaintGridCellModel? SecurityNameCellModel { get; set; }

        /// <summary>
        /// This overload leaves SecurityNameCellModel null. The second overload sets it and makes
        /// the cell dictionary optional, so handlers must null-check whichever part the raiser did
        /// not supply.
        /// </summary>
        public MouseMoveArgs(Security security, Dictionary<uint, IPaintGridCellModel> cellDataModelDic, Point mousePoint)
        {
            MousePoint = mousePoint;
            SelectedSecurity = security;
            CurrentSecCellModelDic = cellDataModelDic;
        }

        public MouseMoveArgs(Security security, Point mousePoint, IPaintGridCellModel securityNameCellModel, Dictionary<uint, IPaintGridCellModel>? cellDataModelDic = null)
        {
            MousePoint = mousePoint;
            SelectedSecurity = security;
            SecurityNameCellModel = securityNameCellModel;
            CurrentSecCellModelDic = cellDataModelDic;
        }
    }

    public class MultiStockPageArgs : DataGridBaseEventArgs
    {
        public int Number { get; set; }

        public MultiStockPageArgs(int number)
        {
            Number = number;
        }
    }

    public class QuotationPageSecurityArgs : DataGridBaseEventArgs
    {
        /// <summary>
        /// 更改时选中的品种
        /// </summary>
        public Security? SelectedSecurity { get; set; }

        public QuotationPageSecurityArgs(Security securities)
        {
            SelectedSecurity = securities;
        }
    }

    /// <summary>
    /// There is no constructor. IsScrollRequest is false unless set in an object initializer, and
    /// init prevents any later change.
    /// </summary>
    public sealed class RequestSecuritiesArgs : DataGridBaseEventArgs
    {
        /// <summary>
        /// 是否需要滚动到品种
        /// </summary>
        public bool IsScrollRequest { get; init; }
    }

    public class SelectedSecuritiesArgs : DataGridBaseEventArgs
    {
        public SecuritySelectionSource SelectionSource { get; }

        public List<Security>? SelectedSecurities { get; set; }

        public int SelectedBeginIndex { get; set; }


        /// <summary>
        /// SelectionSource can only be set here and defaults to UserInteraction. The list is stored
        /// by reference, so later edits to the caller's list show through SelectedSecurities.
        /// </summary>
        public SelectedSecuritiesArgs(List<Security> securities, int beginIndex, SecuritySelectionSource selectionSource = SecuritySelectionSource.UserInteraction)
        {
            SelectedSecurities = securities;
            SelectedBeginIndex = beginIndex;
            SelectionSource = selectionSource;
        }
    }

    /// <summary>
    /// 行情和对应页面有一定的耦合,此基础页面随时可能为空
    /// </summary>
    public class GridComponentBaseParams
    {
        /// <summary>
        /// 此网格页面是否为自由行情
        /// </summary>
        public bool IsDiyWidget { get; set; }

    }

    /// <summary>
    /// 网格配置
    /// </summary>
    public class PaintGridConfig
    {
        /// <summary>
        /// 是否支持品种重复标签
        /// </summary>
        public bool IsSupportSecurityRepeatable { get; set; } = false;

        /// <summary>
        /// 是否为自定义窗口 支持列表头标签修改设置
        /// </summary>
        public bool IsSupportColumnHeaderSetting { get; set; } = false;

        /// <summary>
        /// 是否支持添加品种菜单项
        /// </summary>
        public bool IsSupportAddSecurityMenuIten { get; set; }

        /// <summary>
        /// 是否支持新增套利
        /// </summary>
        public bool IsSupportAddArbitrageMenuItem { get; set; }



        /// <summary>
        /// 是否支持做上标记菜单项
        /// </summary>
        public bool IsSupportMarkSortMenuItem { get; set; }

        /// <summary>
        ///  支持小窗网格滚动
        /// </summary>
        public bool IsSupportSmallWindowGridScroll { get; set; } = false;

        /// <summary>
        /// 是否是自定义窗口中打开行情
        /// </summary>
        public bool IsFromDiyWidget { get; set; } = false;

        /// <summary>
        /// 是不是从 期指的小窗口过来的
        /// </summary>
        public bool IsFromFuturesSmallWindow { get; set; } = false;
         
        /// <summary>
        /// 是否为主力页面
        /// </summary>
        public bool IsFromMainContractPage {  get; set; } = false;

        /// <summary>
        /// This property has no initializer, so it holds the default WatchListType value until a
        /// host assigns it. Every bool flag here is false unless set.
        /// </summary>
        public WatchListType CurrentWatchListType { get; set; }
    }
}
