/*
 * Event-argument types raised by paint grid tables for column, sort, cursor, wheel, mouse-move,
 * selection, page and security-request events. Each type derives from DataGridBaseEventArgs, whose
 * IsDone flag starts false. A handler can set IsDone, and later code can read it to see whether
 * the event was already handled.
 */
using GalvaRia.Model;
using System.Collections.Generic;
using Avalonia.Input;
using System;
using Avalonia;

namespace GalvaRia.Interface.SecurityPaintGrid
{
  #region PaintTableBase

  /// <summary>
  /// The constructor is protected, so only derived event types can be created.
  /// </summary>
  public abstract class DataGridBaseEventArgs : EventArgs {
    public bool IsDone {
      get;
      set;
    } = false;

    protected DataGridBaseEventArgs() {

    }
  }

  public class ColumnArgs : DataGridBaseEventArgs {

    public int Offset {
      get;
      set;
    }

    public int ColumnIndex {
      get;
      set;
    }

    public int ColumnWidth {
      get;
      set;
    }
    public QuoteField QuoteField {
      get;
      private set;
    }
    public bool DragFinished {
      get;
      set;
    } = false;

    /// <summary>
    /// QuoteField has a private setter, so the column's field is fixed here; Offset and ColumnWidth
    /// start at 0 and DragFinished starts false.
    /// </summary>
    public ColumnArgs(QuoteField field, int index) {
      QuoteField = field;
      ColumnIndex = index;
    }
  }
  public sealed class ColumnRestoreStateArgs : DataGridBaseEventArgs {
    public bool IsVisible { get; }
    public string DisplayText { get; }

    /// <summary>
    /// DisplayText defaults to an empty string; both values are read-only after construction.
    /// </summary>
    public ColumnRestoreStateArgs(bool isVisible, string displayText = "")
    {
      IsVisible = isVisible;
      DisplayText = displayText;
    }
  }
  public class ColumnSortArgs : DataGridBaseEventArgs {
    public QuoteField SortField {
      get;
      set;
    }

    public bool IsChangeSortOrderType {
      get;
      set;
    }

    public SortOrder? RequestedOrder { get; init; }
    public bool IsResetOrderBegin {
      get;
      set;
    } = false;
    public bool IsRestoreDefaultSort {
      get;
      set;
    } = false;
    /// <summary>
    /// With the defaults, the change-order and reset-begin flags are true and restore-default-sort
    /// is false; RequestedOrder stays null unless an object initializer sets it.
    /// </summary>
    public ColumnSortArgs(QuoteField sortField, bool isChangeSortOrderType = true, bool isResetOrderBegin = true, bool isRestoreDefaultSort = false) {
      SortField = sortField;
      IsChangeSortOrderType = isChangeSortOrderType;
      IsResetOrderBegin = isResetOrderBegin;
      IsRestoreDefaultSort = isRestoreDefaultSort;
    }
  }
  public class GridCursorArgs : DataGridBaseEventArgs {
    public Cursor Cursor {
      get;
      set;
    }
    public GridCursorArgs(Cursor cursor) {
      Cursor = cursor;
    }
  }
  public class GridMouseWheelArgs : DataGridBaseEventArgs {
    public PointerWheelEventArgs CastArgs {
      get;
      set;
    }
    public bool IsChecked {
      get;
      set;
    } = false;
    /// <summary>
    /// Wraps the Avalonia wheel event so handlers can read its delta and position through CastArgs.
    /// </summary>
    public GridMouseWheelArgs(PointerWheelEventArgs castArgs, bool isChecked) {
      CastArgs = castArgs;
      IsChecked = isChecked;
    }
  }
  public class MouseMoveArgs : DataGridBaseEventArgs {
    public Security SelectedSecurity {
      get; set;
    }
    public Point MousePoint {
      get;
      set;
    }

    public Dictionary<uint, IPaintGridCellModel> CurrentSecCellModelDic {
      get;
      set;
    }

    public IPaintGridCellModel SecurityNameCellModel {
      get;
      set;
    }

    /// <summary>
    /// This overload leaves SecurityNameCellModel null; the other overload takes the name cell and
    /// makes the cell dictionary optional, defaulting to null.
    /// </summary>
    public MouseMoveArgs(Security security, Dictionary<uint, IPaintGridCellModel> cellDataModelDic, Point mousePoint) {
      MousePoint = mousePoint;
      SelectedSecurity = security;
      CurrentSecCellModelDic = cellDataModelDic;
    }

    public MouseMoveArgs(Security security, Point mousePoint, IPaintGridCellModel securityNameCellModel, Dictionary<uint, IPaintGridCellModel> cellDataModelDic = null) {
      MousePoint = mousePoint;
      SelectedSecurity = security;
      SecurityNameCellModel = securityNameCellModel;
      CurrentSecCellModelDic = cellDataModelDic;
    }
  }
  public class QuotationPageSecurityArgs : DataGridBaseEventArgs {
    public Security SelectedSecurity {
      get;
      set;
    }
    public QuotationPageSecurityArgs(Security securities) {
      SelectedSecurity = securities;
    }
  }
  /// <summary>
  /// There are no constructor arguments; IsScrollRequest can only be given in an object initializer
  /// and is false otherwise.
  /// </summary>
  public sealed class RequestSecuritiesArgs : DataGridBaseEventArgs {
    public bool IsScrollRequest { get; init; }
  }
  public class MultiStockPageArgs : DataGridBaseEventArgs {
    public int Number {
      get;
      set;
    }

    /// <summary>
    /// Number is stored as given, with no range check.
    /// </summary>
    public MultiStockPageArgs(int number) {
      Number = number;
    }
  }

  #endregion
}
