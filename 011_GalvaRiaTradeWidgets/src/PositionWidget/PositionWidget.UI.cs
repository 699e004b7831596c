/*
 * Builds and reorders the position grid's columns and keeps the operations column sized to the
 * available width. BuildGridColumns either rebuilds from _sourceColumns or edits the current
 * column list in place, putting the fixed leading columns first and the visible columns in
 * configured order. The width pass is guarded against re-entry, acts only when the width moves by
 * more than one pixel, then sets the operations column's visibility and rebuilds its content.
 * Operation button visibility sets the operations column to one of four widths depending on how
 * many buttons remain visible.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Collections;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalvaRia.Business.Trade.Interface;
using GalvaRia.CtxBase;
using GalvaRia.UI;
using GalvaRia.Interface.SymbolStatic;
using GalvaRia.Logging;
using GalvaRia.Model.Order;
using GalvaRia.Util.Runtime;
using GalvaRia.Trade.Widgets.Common;

namespace GalvaRia.Trade.Widgets.PositionWidget
{
    /// <summary>
    /// 持仓组件
    /// </summary>
    public partial class PositionWidget : GalvaRia.Trade.Widgets.Common.TradeWidgetBase
    {
        /// <summary>
        /// 操作按钮名称
        /// </summary>
        protected override IReadOnlyList<string> FilterOperationButtonNames { get; } =
        [
            nameof(FxSubContextMenus.一键平仓),
            nameof(FxSubContextMenus.反向委托止盈止损及对冲价格),
            nameof(FxSubContextMenus.转指标止盈止损及对冲价格),
            nameof(FxSubContextMenus.添加周期止盈止损),
            nameof(FxSubContextMenus.操作),
            nameof(FxSubContextMenus.应用),
            nameof(FxSubContextMenus.平仓),
            nameof(FxSubContextMenus.立即平仓),
            nameof(FxSubContextMenus.止盈),
            nameof(FxSubContextMenus.止损),
            nameof(FxSubContextMenus.策略),
            nameof(FxSubContextMenus.行权)
        ];

        #region UI构造

        /// <summary>
        /// 构建控件 DataGrid 的列定义
        /// </summary>
        private void BuildGridColumns()
        {
            // Does nothing until both the grid and the source column list exist.
            if (_grid == null || _sourceColumns == null) return;

            var visibleColumnNames = GetVisibleTradeGridColumnNames();
            var fixedLeading = GetFixedLeadingTradeGridColumnNames();

            // With no visible or fixed configuration, every column is shown.
            if (visibleColumnNames.Count == 0 && fixedLeading.Count == 0)
            {
                BuildAllColumns();
                return;
            }

            var tradeGrid = _grid as TradeDataGridBase;
            // ToDictionary throws if two source columns share a name.
            var nameToColumn = _sourceColumns.ToDictionary(c => GetGridColumnName(c));

            // Without an inline operations column the grid is cleared and refilled in source order
            // with only the kept columns.
            if (HasInlineOperationsColumn(nameToColumn) == false)
            {
                _grid.Columns.Clear();
                foreach (var column in _sourceColumns)
                {
                    if (ShouldKeepCurrentColumn(GetGridColumnName(column)))
                        _grid.Columns.Add(column);
                }
            }
            else
            {
                // In-place path: drop unwanted columns, rebuild the operations column, move the
                // fixed leading columns to the front, append any missing kept columns, then sort
                // by configured order.
                foreach (var column in _sourceColumns)
                {
                    var colName = GetGridColumnName(column);
                    if (ShouldKeepCurrentColumn(colName) == false && _grid.Columns.Contains(column))
                        _grid.Columns.Remove(column);
                }

                RefreshOperationsColumnContent();

                // Fixed leading columns fill positions 0, 1 and so on. With leading A and B, A
                // found at index 3 moves to 0 and B is inserted at 1 if absent. Names missing from
                // the map are skipped without using a position.
                var insertIndex = 0;
                foreach (var colName in fixedLeading)
                {
                    if (!nameToColumn.TryGetValue(colName, out var column))
                        continue;

                    if (_grid.Columns.Contains(column))
                    {
                        var currentIndex = _grid.Columns.IndexOf(column);
                        if (currentIndex != insertIndex)
                            _grid.Columns.Move(currentIndex, insertIndex);
                    }
                    else
                    {
                        _grid.Columns.Insert(insertIndex, column);
                    }

                    insertIndex++;
                }

                foreach (var column in _sourceColumns)
                {
                    var colName = GetGridColumnName(column);
                    if (ShouldKeepCurrentColumn(colName) &&
                        !_grid.Columns.Contains(column))
                    {
                        _grid.Columns.Add(column);
                    }
                }

                // A column missing from visibleColumnNames has index -1, so it sorts before every
                // visible one; this keeps the fixed leading columns on the left. For example, li
                // -1 against ri 2 puts left first.
                _grid.Columns.Sort((left, right) =>
                {
                    var ln = GetGridColumnName(left);
                    var rn = GetGridColumnName(right);

                    var li = visibleColumnNames.IndexOf(ln);
                    var ri = visibleColumnNames.IndexOf(rn);

                    // 阶段一：左侧固定前置区不参与 visibleColumnNames 重排
                    if (li == -1 && ri == -1) return 0;

                    // 阶段二：只有当前可见列参与重排
                    return li.CompareTo(ri);
                });
            }

            // tradeGrid is null when the grid is not a TradeDataGridBase; then only the layout
            // update runs.
            tradeGrid?.RefreshDisplayColumns();
            _grid.UpdateLayout();
        }
        #endregion

        #region 宽度调整的处理代码

        private bool IsColumnVisibilityEvaluationDeferred()
        {
            // Evaluation is skipped while adaptive operation buttons are turned off.
            return WidgetLayout.OperationButtonsAdaptiveEnabled == false;
        }

        /// <summary>
        /// 宽度调整命中判断，避免悬浮样式闪烁
        /// </summary>
        private Task TryApplyColumnVisibilityEvaluationAsync()
        {
            return ApplyColumnVisibilityEvaluationAsyncCore();
        }

        private async Task ApplyColumnVisibilityEvaluationAsyncCore()
        {
            // _columnVisibilityUpdating blocks re-entry and is reset in finally even when the
            // method returns early.
            if (IsColumnVisibilityEvaluationDeferred() || _grid == null || _columnVisibilityUpdating)
                return;

            try
            {
                _columnVisibilityUpdating = true;

                var availableWidth = GetAvailableColumnAreaWidth();
                var nextOperationVisibility = ResolveOperationColumnVisibility();

                // Changes of one pixel or less are ignored: 300.4 to 301.2 differs by 0.8 and
                // returns. The wanted visibility is still recorded, but it is applied to the
                // column only on a real width change.
                var widthChanged = Math.Abs(_lastAppliedAvailableWidth - availableWidth) > 1.0;
                if (nextOperationVisibility != _lastAppliedOperationColumnVisibility)
                    _lastAppliedOperationColumnVisibility = nextOperationVisibility;

                if (!widthChanged)
                    return;

                // Recorded before layout work so that width is not applied again.
                _lastAppliedAvailableWidth = availableWidth;

                //处理行自适应宽度
                ApplyRowAdaptiveWidth(availableWidth);

                // Visibility is written only when it differs, and content is rebuilt only for a
                // visible column still in the grid.
                if (_operationsColumn != null)
                {
                    // 操作按钮继续按宽度显示/隐藏
                    if (_operationsColumn.IsVisible != nextOperationVisibility)
                        _operationsColumn.IsVisible = nextOperationVisibility;

                    if (nextOperationVisibility && _grid.Columns.Contains(_operationsColumn))
                    {
                        RefreshOperationsColumnContent();
                    }
                }

                // 关键：Fill 列宽度闭环
                ApplyRowAdaptiveWidth(availableWidth);
                await Task.CompletedTask;

            }
            finally
            {
                // Always cleared so later width changes can run again.
                _columnVisibilityUpdating = false;
            }
        }

        #endregion

        #region 状态栏更新

        /// <summary>
        /// 根据最新列宽重建操作列
        /// </summary>
        private void RefreshOperationsColumnContent()
        {
            // Skips when the operations column is not in the grid.
            if (_grid == null || !_grid.Columns.Contains(_operationsColumn))
                return;

            // The new column is built for the current selection and added at the end of the column
            // list.
            var row = _grid.SelectedItem as PositionGridRow;
            _grid.Columns.Remove(_operationsColumn);
            _grid.Columns.Add(CreateOperationsColumn(row));
        }
        /// <summary>
        /// The _updatingOperationButtonVisibility flag stops nested calls and is reset in finally.
        /// </summary>
        private void UpdateOperationButtonVisibility(double inputAreaWidth)
        {
            if (_updatingOperationButtonVisibility) return;
            _updatingOperationButtonVisibility = true;
            try
            {
                // 使用公共的辅助方法更新按钮可见性
                var visibleButtonCount = UpdateOperationButtonVisibility(inputAreaWidth,
                    _operationButtons, _btnMore);

                // 操作菜单列宽由 operations 列专属逻辑负责
                {
                    // A missing or hidden operations column keeps its width and also skips the
                    // repaint below.
                    if (_operationsColumn == null || !_operationsColumn.IsVisible)
                    {
                        return;
                    }

                    // Width tiers by visible button count: up to 2 uses the default, up to 4 uses
                    // 1.2 times, up to 7 uses 1.4 times, more uses 1.6 times. With a default of
                    // 100 and 5 visible buttons, the column is 140.
                    if (visibleButtonCount <= 2)
                        _operationsColumn.Width = new DataGridLength(DefaultOperationsColumnWidth);
                    else if (visibleButtonCount <= 4)
                        _operationsColumn.Width = new DataGridLength(DefaultOperationsColumnWidth * 1.2);
                    else if (visibleButtonCount <= 7)
                        _operationsColumn.Width = new DataGridLength(DefaultOperationsColumnWidth * 1.4);
                    else
                        _operationsColumn.Width = new DataGridLength(DefaultOperationsColumnWidth * 1.6);
                }

                // 列宽 / 按钮可见状态变化后，刷新一次表格
                this._grid.InvalidateVisual();
            }
            finally
            {
                _updatingOperationButtonVisibility = false;
            }
        }
        #endregion
    }
}
