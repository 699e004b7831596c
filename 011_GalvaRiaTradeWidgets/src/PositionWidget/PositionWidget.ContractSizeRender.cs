/*
 * Handles the contract risk cell, the menu, drag and text-block events that update it, and the
 * throttled publishing of a row's contract number. Each menu or text-block event is moved onto the
 * UI thread, looks up its grid row in daspursemaps by the sender or its text block, then updates
 * InstrumentId and refreshes ContractRiskInfo through IWidget. Drag enter and drag over only set
 * drop feedback from TradeOperationRouter.CanAcceptOrCloseTarget. Hover and focus publishing each
 * keep their own 80 ms timestamp, so fast pointer or focus movement does not flood
 * PublishContractSelection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Concurrent;
using GalvaRia.Interface.Market;
using GalvaRia.Models;
using GalvaRia.Interface.SymbolStatic;
using GalvaRia.Model;
using GalvaRia.Model.Security;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.Util;
using GalvaRia.Logging;
using GalvaRia.UI.Controls.Trade;

namespace GalvaRia.Trade.Widgets.PositionWidget
{
    /// <summary>
    /// 持仓行数据模型
    /// </summary>
    public partial class PositionWidget : Common.TradeWidgetBase
    {
        /// <summary>
        /// 品种左右对风险窗口列的渲染
        /// </summary>
        private Control CreateContractRiskInfoCell(PositionGridRow row)
        {
                // A null row passes null data to the placeholder cell.
                return CreateContractRiskInfoPlaceholderCell(row?.Data);
        }

        /// <summary>
        /// 持仓品种左右对行情命中处理函数
        /// </summary>
        private void OnHqOdds(object? sender, decimal odds)
        {
            // Ignores any sender that is not an FxTextContextMenu targeting a TextBlock.
            if (sender is not FxTextContextMenu menu || menu.Target is not TextBlock textBlock) return;

            // The lookup and update are queued on the UI thread because the row and its cell are
            // UI objects.
            Dispatcher.UIThread.Post(() =>
            {
                if (daspursemaps.TryGetValue(textBlock, out var row))
                {
                    // Odds of exactly 0 set affectInsId on the row; any other value clears it to
                    // null.
                    row.InstrumentId = odds == 0 ? affectInsId : null;
                    IWidget.FinishWith(row.ContractRiskInfo);
                }
            });
        }

        /// <summary>
        /// 持仓品种行情拖拽显示状态
        /// </summary>
        private void OnHqDragOverToParent(object? sender, bool e)
        {
            // Looks up the sender object itself, not a text block, at Background priority, so the
            // refresh runs after pending input and layout work.
            _ = Dispatcher.UIThread.InvokeAsync(
                () =>
                {
                    if (daspursemaps.TryGetValue(sender, out var row))
                    {
                        IWidget.FinishWithDispatcher(row.ContractRiskInfo, _sourceId);
                    }
                },
                DispatcherPriority.Background);
        }

        /// <summary>
        /// 取消品种风控订阅（单个文本块）
        /// </summary>
        private void OnRequestUnSubHqOdds(object? sender, EventArgs e)
        {
            // Clears the row's InstrumentId and refreshes the cell, but only for an FxTextBlock
            // found in the map.
            Dispatcher.UIThread.Post(() =>
            {
                if (sender is FxTextBlock textBlock && daspursemaps.TryGetValue(textBlock, out var row))
                {
                    row.InstrumentId = null;
                    IWidget.FinishWith(row.ContractRiskInfo);
                }
            });
        }
         
        #region 驱动器代理检查处理

        /// <summary>
        /// 内部分辨函数
        /// </summary>
        private static bool TryGetDualDelegateLabel(FxTextContextMenu menu, out string dualText)
        {
            // Looks up the menu item text under three key pairs. Success means a non-blank text
            // was found.
            dualText = TradeOrderOperationHelper.ResolveMenuItemText(menu,
                            TradeOrderOperationHelper.DualDelegateKeyPair1,
                            TradeOrderOperationHelper.DualDelegateKeyPair2,
                            TradeOrderOperationHelper.DualDelegateKeyPair3
                            );
            return !string.IsNullOrWhiteSpace(dualText);
        }

        /// <summary>
        ///品种风险控制拖拽释放参数
        /// </summary>
        private void OnContractInfoDragEnter(object? sender, DragEventArgs e)
        {        
            // Feedback is applied before the payload check, so even a drop with no string payload
            // gets drop feedback. Only an empty payload marks the event handled here.
            var data = IWidget.GetParam<string>(e.Data);
            var hasData = !string.IsNullOrWhiteSpace(data);
            TradeWidgetUiFactory.ApplyCanvasDragFeedback(
                sender,
                e,
                TradeOperationRouter.CanAcceptOrCloseTarget(e.Data));
            if (!hasData)
            {
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// 收窄策略进入与释放对应（需精准匹配进入区域的文本块命中处理对齐）
        /// </summary>
        private void OnDioDriverDragOver(object? sender, DragEventArgs e)
        {
            // Drag over repeats the same acceptance test so the feedback follows the pointer.
            TradeWidgetUiFactory.ApplyCanvasDragFeedback(
                sender,
                e,
                TradeOperationRouter.CanAcceptOrCloseTarget(e.Data));
        }
        #endregion

        #region ContractNoList发布
        /// <summary>
        /// Separate timestamps let hover and focus throttle independently. MinValue lets the first
        /// call of each pass.
        /// </summary>
        private DateTime _lastFocusScanUtc = DateTime.MinValue;
        private DateTime _lastHoverScanUtc = DateTime.MinValue;
        /// <summary>
        /// 持仓作为合约号注入源头
        /// </summary>
        private void PublishContractList(PositionInfo? pos)
        {
            if (pos == null) return;

            var now = DateTime.UtcNow;
            // Calls within 80 ms of the last accepted call are dropped: a call at 0 ms publishes,
            // 50 ms is skipped, 90 ms publishes.
            if ((now - _lastHoverScanUtc).TotalMilliseconds < 80)
                return;

            // The timestamp is updated before the contract check, so a row with no valid contract
            // still starts a new 80 ms window.
            _lastHoverScanUtc = now;

            var cn = pos.ContractNoIndex;
            // Only positive contract indexes are published.
            if (cn <= 0) return;

            PublishContractSelection(cn);
        }

        /// <summary>
        /// 持仓作为合约号注入源头
        /// </summary>
        private void PublishFocusedContractRow(PositionInfo? pos)
        {
            if (pos == null) return;

            var now = DateTime.UtcNow;
            // The same 80 ms throttle as hover publishing, using its own timestamp.
            if ((now - _lastFocusScanUtc).TotalMilliseconds < 80)
                return;

            _lastFocusScanUtc = now;

            var cn = pos.ContractNoIndex;

            if (cn <= 0) return; 

            PublishContractSelection(cn);
        }
        #endregion
    }
}
