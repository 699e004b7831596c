/*
 * Shows the call side of an option T-quote as a fixed-layout grid that reverses its header columns
 * and requests data for the whole LocalSecurities list. A request reads the valid quote fields
 * from the current column definitions, records display order and aliases, then awaits
 * RequestDisplayedDataAsync, logging failures instead of letting them escape. Scroll-bar requests
 * apply horizontal scroll metrics, while every other source lets the begin index be set
 * automatically. Selecting a blank cell, meaning a null or bad security, clears the selection, and
 * ScrollToRightEnd defers the scroll to ApplicationIdle dispatcher priority.
 */
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Core;
using GalvaRia.Logging;
using GalvaRia.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Avalonia.Controls;
using Avalonia.Threading;
using GalvaRia.CompositeControl;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.ServiceBase.MarketData;
using CommunityToolkit.Mvvm.Messaging;


namespace GalvaRia.Widgets.SecurityPaintGrid
{
    public class CallOptionTGridWidget : SecurityPaintGridBaseWidget
    {
        /// <summary>
        /// Turned off, so this grid never builds its active scroll snapshot from the cached display
        /// order.
        /// </summary>
        protected override bool SupportsActiveScrollSnapshotFromCachedOrder => false;

        public CallOptionTGridWidget() : base()
        {
            DisplayName = "T形报价-认购";
            AutoHeightMode = true;
            HorizontalScrollbarIsVisible = false;
            // With no frozen columns every column scrolls together; column widths and column order
            // are also locked below.
            _dataProvider.FrozenColumnCount = 0;
            SetBoardType(board_type.option_t_list);
            ColumnWidthChangeable = false;
            ColumnDraggable = false;
            _dataGridPanel.EnableColumnBackground = true;
            _dataGridPanel.RightAlignScrollableContentWhenFits = true;
        }

        /// <summary>
        /// Optional navigation source; when it is unset or yields null or an empty list, the base
        /// resolution is used.
        /// </summary>
        internal Func<IReadOnlyList<Security>> QuotationNavigationSourceProvider { get; set; }

        protected override IReadOnlyList<Security> ResolveQuotationNavigationSourceSecurities()
        {
            IReadOnlyList<Security> sourceSecurities = QuotationNavigationSourceProvider?.Invoke();
            return sourceSecurities != null && sourceSecurities.Count > 0
                ? sourceSecurities
                : base.ResolveQuotationNavigationSourceSecurities();
        }

        protected override List<RelatedQuotationDefinition> TransformHeaderList(List<RelatedQuotationDefinition> list)
        {
            if (list == null || list.Count == 0) return list;
            // AsEnumerable selects LINQ's Reverse, which returns a new sequence, instead of
            // List.Reverse, which reverses in place and returns nothing; headers A, B, C become C,
            // B, A.
            return list.AsEnumerable().Reverse().ToList();
        }

        #region 抽象方法实现

        /// <summary>
        /// Being async void, it relies on the early returns and the catch below: nothing it throws
        /// reaches the caller.
        /// </summary>
        protected override async void RaiseComponentRequestSecurities(SecuritiesRequestSource source = SecuritiesRequestSource.NotSpecified)
        {
            if (LocalSecurities == null || LocalSecurities.Count == 0)
            {
                LogHelper.Quote.LogDebug($"[CallOptionTGridWidget] LocalSecurities 为空，跳过");
                return;
            }

            // Fields come from the column definition keys, so nothing is requested until headers
            // exist; null and bad fields are dropped.
            List<QuoteField> fields = _dataProvider.ColumnDefinitions.Keys
                .Cast<QuoteField>()
                .Where(f => f != null && !f.IsBad)
                .ToList();

            if (fields.Count == 0)
            {
                LogHelper.Quote.LogWarn("[CallOptionTGridWidget] ColumnDefinitions 为空（SetHeaderList 还未跑）");
                return;
            }

            // This runs before the try, so the order and aliases are set even when the request
            // fails.
            SetDisplayedDataOrderAndAliases(LocalSecurities);

            try
            {
                // Only ScrollBarChanged applies horizontal scroll metrics and turns off automatic
                // begin-index handling; every other source, NotSpecified included, does the
                // reverse.
                bool applyHorizontalScrollMetrics = source == SecuritiesRequestSource.ScrollBarChanged;
                await RequestDisplayedDataAsync(LocalSecurities, fields,
                    dataUpdate: false,
                    forceDataFeed: true,
                    autoScrollBeginIndex: !applyHorizontalScrollMetrics,
                    applyHorizontalScrollMetrics: applyHorizontalScrollMetrics);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[CallOptionTGridWidget] 请求异常: {ex}");
            }
        }
        protected override bool ShouldRestartDataFeedOnSizeChanged(Avalonia.Size oldSize, Avalonia.Size newSize)
        {
            // The feed restarts on resize only while there are no local securities; a loaded list
            // keeps its feed.
            return LocalSecurities == null || LocalSecurities.Count == 0;
        }

        protected override bool ShouldRestartDataFeedAfterInteractiveResize()
        {
            return LocalSecurities == null || LocalSecurities.Count == 0;
        }

        public void ScrollToRightEnd()
        {
            Dispatcher.UIThread.Post(DoScrollToRightEnd, DispatcherPriority.ApplicationIdle);
        }

        private void DoScrollToRightEnd()
        {
            int totalWidth = _dataGridPanel?.TotalWidth ?? 0;
            // Falls back to the widget's own width when the panel is null, in which case
            // TotalWidth is 0 and no scroll happens.
            double widgetWidth = _dataGridPanel?.Bounds.Width ?? Bounds.Width;
            // With TotalWidth 900 and width 600.4, 299.6 truncates to 299; a grid narrower than
            // the view gives 0 and nothing scrolls.
            int scrollMax = (int)System.Math.Max(0.0, totalWidth - widgetWidth);
            LogHelper.Quote.LogInfo($"[CallOptionTGridWidget] ScrollToRightEnd: TotalWidth={totalWidth} WidgetW={widgetWidth:0} ScrollMax={scrollMax} hScrollBarVisible={HorizontalScrollbarIsVisible}");
            if (scrollMax > 0)
            {
                SetHorizontalOffset(scrollMax);
            }
        }

        protected override bool ShouldIgnoreSelectedSecurity(Security security, DataGridBaseEventArgs e)
            => Security.IsNullOrBad(security);

        protected override void HandleIgnoredSelectedSecurity(Security security, DataGridBaseEventArgs e)
        {
            // -1 when the args are not SelectedSecuritiesArgs; the index is used only in the log
            // line.
            int selectedBeginIndex = e is SelectedSecuritiesArgs selectedArgs ? selectedArgs.SelectedBeginIndex : -1;
            LogHelper.Quote.LogInfo($"[CallOptionTGridWidget] 忽略空白格选中 rowIndex={selectedBeginIndex} displayName={DisplayName}");
            ClearSelection();
        }
        #endregion

        #region 生命周期

        /// <summary>
        /// Exceptions from the forced refresh are caught and logged here, since an async void
        /// method has no task to carry them.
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

        #endregion
    }
}
