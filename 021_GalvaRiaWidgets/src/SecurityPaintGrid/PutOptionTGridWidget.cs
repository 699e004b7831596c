/*
 * Shows the put side of an option T-quote as a fixed-layout grid filled from the whole
 * LocalSecurities list. Requests take the valid quote fields from the current column definitions,
 * record display order and aliases, then await RequestDisplayedDataAsync, with failures logged
 * instead of thrown. Scroll-bar requests are flagged as scroll requests, blank cells holding null
 * or bad securities clear the selection when picked, and a change of rise type forces a refresh.
 */
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Logging;
using GalvaRia.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using GalvaRia.CompositeControl;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.ServiceBase.MarketData;
using CommunityToolkit.Mvvm.Messaging;


namespace GalvaRia.Widgets.SecurityPaintGrid
{
    public class PutOptionTGridWidget : SecurityPaintGridBaseWidget
    {
        /// <summary>
        /// Turned off, so this grid never builds its active scroll snapshot from the cached display
        /// order.
        /// </summary>
        protected override bool SupportsActiveScrollSnapshotFromCachedOrder => false;

        public PutOptionTGridWidget() : base()
        {
            DisplayName = "T形报价-认沽";
            AutoHeightMode = true;
            HorizontalScrollbarIsVisible = false;
            // No frozen columns; widths and column order are also locked below.
            _dataProvider.FrozenColumnCount = 0;
            SetBoardType(board_type.calloption_hq_type);
            ColumnWidthChangeable = false;
            ColumnDraggable = false;
            _dataGridPanel.EnableColumnBackground = true;
        }

        /// <summary>
        /// Optional navigation source; null, an unset provider or an empty list falls back to the
        /// base resolution.
        /// </summary>
        internal Func<IReadOnlyList<Security>> QuotationNavigationSourceProvider { get; set; }

        protected override IReadOnlyList<Security> ResolveQuotationNavigationSourceSecurities()
        {
            IReadOnlyList<Security> sourceSecurities = QuotationNavigationSourceProvider?.Invoke();
            return sourceSecurities != null && sourceSecurities.Count > 0
                ? sourceSecurities
                : base.ResolveQuotationNavigationSourceSecurities();
        }

        #region 抽象方法实现

        /// <summary>
        /// As an async void method it keeps every failure inside: empty input returns early and
        /// request errors are caught below.
        /// </summary>
        protected override async void RaiseComponentRequestSecurities(SecuritiesRequestSource source = SecuritiesRequestSource.NotSpecified)
        {
            if (LocalSecurities == null || LocalSecurities.Count == 0)
            {
                LogHelper.Quote.LogDebug($"[PutOptionTGridWidget] LocalSecurities 为空，跳过");
                return;
            }

            // No fields exist until the headers are set, so an early call only logs a warning;
            // null and bad fields are dropped.
            List<QuoteField> fields = _dataProvider.ColumnDefinitions.Keys
                .Cast<QuoteField>()
                .Where(f => f != null && !f.IsBad)
                .ToList();

            if (fields.Count == 0)
            {
                LogHelper.Quote.LogWarn("[PutOptionTGridWidget] ColumnDefinitions 为空（SetHeaderList 还未跑）");
                return;
            }

            // Set before the try, so the order and aliases apply even if the request throws.
            SetDisplayedDataOrderAndAliases(LocalSecurities);

            try
            {
                // Only ScrollBarChanged marks the request as a scroll request; NotSpecified and
                // other sources do not.
                bool applyHorizontalScrollMetrics = source == SecuritiesRequestSource.ScrollBarChanged;
                await RequestDisplayedDataAsync(LocalSecurities, fields,
                    forceRealtimeRequest: false,
                    rebuildSubscription: true,
                    isScrollRequest: applyHorizontalScrollMetrics);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[PutOptionTGridWidget] 请求异常: {ex}");
            }
        }
        protected override bool ShouldRestartDataFeedOnSizeChanged(Avalonia.Size oldSize, Avalonia.Size newSize)
        {
            // Restarts the feed on resize only while no local securities are loaded.
            return LocalSecurities == null || LocalSecurities.Count == 0;
        }

        protected override bool ShouldRestartDataFeedAfterInteractiveResize()
        {
            return LocalSecurities == null || LocalSecurities.Count == 0;
        }

        protected override bool ShouldIgnoreSelectedSecurity(Security security, DataGridBaseEventArgs e)
            => Security.IsNullOrBad(security);

        protected override void HandleIgnoredSelectedSecurity(Security security, DataGridBaseEventArgs e)
        {
            // -1 when the args are not SelectedSecuritiesArgs; the index is only logged.
            int selectedBeginIndex = e is SelectedSecuritiesArgs selectedArgs ? selectedArgs.SelectedBeginIndex : -1;
            LogHelper.Quote.LogInfo($"[PutOptionTGridWidget] 忽略空白格选中 rowIndex={selectedBeginIndex} displayName={DisplayName}");
            ClearSelection();
        }

        #endregion

        #region 生命周期

        /// <summary>
        /// Refresh errors are caught and logged, since async void has no task to carry them.
        /// </summary>
        protected override async void OnRiseTypeChangedAsync()
        {
            try
            {
                await ForceRefreshDisplayedDataAsync();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[PutOptionTGridWidget] 涨跌幅口径刷新失败: {ex}");
            }
        }

        #endregion
    }
}
