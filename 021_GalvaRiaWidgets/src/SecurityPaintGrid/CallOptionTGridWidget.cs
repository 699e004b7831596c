/*
 * Shows the call side of a T-shaped quote as a paint grid. Its column definitions are reversed,
 * right-aligned when they fit, and can be scrolled to the right end, so the first defined column
 * ends up at the right edge. Data requests go through RaiseComponentRequestSecurities, which needs
 * both LocalSecurities and the column definitions from the base class's header setup before it
 * asks for data. Rows whose security is null or bad count as blank cells, and selecting one clears
 * the selection. A change of rise-fall basis forces a full refresh of the displayed data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Logging;
using GalvaRia.Model;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
    /// <summary>
    /// 认购表格子类（<b>职责仅限承载 BoardType 和处理 tgrid/option 数据</b>）。
    /// 所有 UI 初始化、布局变更、单元格绘制、事件传递均由
    /// <see cref="SecurityPaintGridBaseWidget"/> 基类统一负责，本类无需重复实现。
    /// </summary>
    public class CallOptionTGridWidget : SecurityPaintGridBaseWidget
    {
        protected override bool SupportsActiveScrollSnapshotFromCachedOrder => false;

        /// <summary>
        /// Horizontal movement is driven from code rather than a visible scrollbar:
        /// ScrollToRightEnd sets the offset, and with zero frozen columns every column can scroll
        /// out of view.
        /// </summary>
        public CallOptionTGridWidget()
        {
            DisplayName = "T形报价-认购";
            AutoHeightMode = true;
            HorizontalScrollbarIsVisible = false;
            _dataProvider.FrozenColumnCount = 0;
            SetBoardType(board_type.calloption_hq_type);
            ColumnWidthChangeable = false;
            ColumnDraggable = false;
            _dataGridPanel.EnableColumnBackground = true;
            _dataGridPanel.RightAlignScrollableContentWhenFits = true;
        }

        /// <summary>
        /// 提供行情导航所用的证券序列；为空时回退到基类结果。
        /// </summary>
        internal Func<IReadOnlyList<Security>?>? QuotationNavigationSourceProvider { get; set; }

        /// <summary>
        /// A provider that is unset, returns null or returns an empty list falls back to the base
        /// class's securities.
        /// </summary>
        protected override IReadOnlyList<Security> ResolveQuotationNavigationSourceSecurities()
        {
            IReadOnlyList<Security>? sortedSecurities = QuotationNavigationSourceProvider?.Invoke();
            return sortedSecurities is { Count: > 0 }
                ? sortedSecurities
                : base.ResolveQuotationNavigationSourceSecurities();
        }

        /// <summary>
        /// 将列定义倒序排列；此处只重排列定义，不改底层列 ID。
        /// </summary>
        protected override List<RelatedQuotationDefinition> TransformHeaderList(
            List<RelatedQuotationDefinition>? list)
        {
            // Null and empty lists are returned as they are. Otherwise a new list is built, so
            // columns A, B, C become C, B, A and the caller's list is left in its own order.
            if (list == null || list.Count == 0)
                return list!;

            return list.AsEnumerable().Reverse().ToList();
        }

        /// <summary>
        /// This is async void, so nothing awaits it. Exceptions from the request are caught and
        /// logged below. Both early returns log and skip the request entirely.
        /// </summary>
        protected override async void RaiseComponentRequestSecurities(
            SecuritiesRequestSource source = SecuritiesRequestSource.NotSpecified)
        {
            if (LocalSecurities == null || LocalSecurities.Count == 0)
            {
                LogHelper.Quote.LogDebug("[CallOptionTGridWidget] LocalSecurities 为空，跳过");
                return;
            }

            // Column IDs are the keys of the provider's current column definitions, so this list
            // is empty until the header list has been set. Null and bad fields are dropped.
            var columnID = _dataProvider.ColumnDefinitions.Keys
                .Cast<QuoteField>()
                .Where(f => f != null && !f.IsBad)
                .ToList();

            if (columnID.Count == 0)
            {
                LogHelper.Quote.LogWarn("[CallOptionTGridWidget] ColumnDefinitions 为空（SetHeaderList 还未跑）");
                return;
            }

            // Display order and aliases come from LocalSecurities and are set before the request
            // is issued.
            SetDisplayedDataOrderAndAliases(LocalSecurities);

            try
            {
                // A scrollbar-driven request keeps the existing subscription and is flagged as a
                // scroll request. Every other source rebuilds the subscription.
                bool isScrollHeaderLogicalization = source == SecuritiesRequestSource.ScrollBarChanged;
                await RequestDisplayedDataAsync(
                    LocalSecurities,
                    columnID,
                    forceRealtimeRequest: false,
                    requestOtherData: true,
                    rebuildSubscription: !isScrollHeaderLogicalization,
                    isScrollRequest: isScrollHeaderLogicalization);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[CallOptionTGridWidget] 请求异常: {ex}");
            }
        }

        /// <summary>
        /// Size changes restart the data feed only while no securities are loaded; once rows are
        /// present the running feed is kept.
        /// </summary>
        protected override bool ShouldRestartDataFeedOnSizeChanged(Avalonia.Size oldSize, Avalonia.Size newSize) =>
            LocalSecurities == null || LocalSecurities.Count == 0;

        /// <summary>
        /// The end of an interactive resize follows the same empty-only rule.
        /// </summary>
        protected override bool ShouldRestartDataFeedAfterInteractiveResize() =>
            LocalSecurities == null || LocalSecurities.Count == 0;

        /// <summary>
        /// 把横向滚动条滚到最右。
        /// 以 ApplicationIdle 优先级执行，按表格总宽与可视宽度之差计算滚动位置。
        /// </summary>
        public void ScrollToRightEnd()
        {
            // ApplicationIdle runs after pending higher-priority dispatcher work such as layout,
            // so the widths read here reflect the current layout.
            Dispatcher.UIThread.Post(() =>
            {
                int totalWidth = _dataGridPanel?.TotalWidth ?? 0;
                double viewportWidth = _dataGridPanel?.Bounds.Width ?? Bounds.Width;
                // The maximum offset is the overflow width truncated to int. For example,
                // TotalWidth 900 and a viewport of 640.4 give 259. A grid no wider than the
                // viewport gives 0, and the offset is then left unchanged.
                int horizontalScrollMaximum = (int)Math.Max(0,
                    totalWidth - viewportWidth);
                LogHelper.Quote.LogInfo(
                    "[CallOptionTGridWidget] ScrollToRightEnd: "
                    + $"TotalWidth={totalWidth} WidgetW={viewportWidth:0} "
                    + $"ScrollMax={horizontalScrollMaximum} hScrollBarVisible={HorizontalScrollbarIsVisible}");
                if (horizontalScrollMaximum > 0)
                    SetHorizontalOffset(horizontalScrollMaximum);
            }, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Null or bad securities mark blank cells; they are reported as ignorable, and
        /// HandleIgnoredSelectedSecurity below clears the selection.
        /// </summary>
        protected override bool ShouldIgnoreSelectedSecurity(
            Security security,
            DataGridBaseEventArgs e)
        {
            return Security.IsNullOrBad(security);
        }

        protected override void HandleIgnoredSelectedSecurity(
            Security security,
            DataGridBaseEventArgs e)
        {
            // Only SelectedSecuritiesArgs carry a row index; any other event args are logged with
            // -1.
            int rowIndex = e is SelectedSecuritiesArgs selectedArgs
                ? selectedArgs.SelectedBeginIndex
                : -1;

            LogHelper.Quote.LogInfo(
                $"[CallOptionTGridWidget] 忽略空白格选中 rowIndex={rowIndex} displayName={DisplayName}");
            ClearSelection();
        }

        /// <summary>
        /// Failures are logged here because an async void method has no caller to observe them.
        /// </summary>
        protected override async void OnRiseTypeChangedAsync()
        {
            try
            {
                await ForceRefreshDisplayedDataAsync();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[CallOptionTGridWidget] 涨跌幅口径刷新失败: {ex}");
            }
        }
    }
}
