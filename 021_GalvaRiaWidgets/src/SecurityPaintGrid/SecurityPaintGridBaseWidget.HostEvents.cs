/*
 * Routes grid host events such as cursor changes, column drag and resize, selection, sort, wheel
 * and replot to widget state, and forwards them outward through RaiseNotifyCustomizedEvent. Reacts
 * to rise-type changes by remapping sort fields before updating the header. Drives scroll
 * handling: scroll-bar moves start or extend a gesture guarded by version counters, and other
 * sources are debounced. Formats each cell per quote field and reports whether it must be redrawn.
 * Keeps realtime subscriptions aligned with the displayed securities through a subscribe action
 * and a predicate that rechecks the captured view state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using GalvaRia.Business.Layout;
using GalvaRia.Business.Managers;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Business.Threading;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using static GalvaRia.ServiceBase.MarketData.FieldValueExtension;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.UI;
using GalvaRia.Business.DiyArbitrage;
using GalvaRia.Business.Formatting;
using GalvaRia.Util;
namespace GalvaRia.Widgets.SecurityPaintGrid;
using GalvaRia.Widgets.MarketData;

/// <summary>
/// WatchList窗口，板块列表界面
/// </summary>
public partial class SecurityPaintGridBaseWidget : Widget, 
    ISecurityGrid, ISecurityGridSelectionInterface, ISecurityGridViewInterface, ISecurityGridScrollBar,
    ISecurityGridFirstRowScroll, ISecurityGridEventNotifier, IBoardTypeSettable,
    IPaintGridBusinessConfig, IQuoteTableActions
{
    /// <summary>
    /// Branches on the event type; most branches return or end early, and any type without its own
    /// branch is forwarded unchanged through RaiseNotifyCustomizedEvent.
    /// </summary>
    protected void OnNotifyHostEvent(PaintGridEventType type, object sender, DataGridBaseEventArgs e)
	{
		if (type.Equals(PaintGridEventType.SetCursor))
		{
			// Args of any other type leave the cursor as it is; the cursor is assigned only when
			// it differs from the current one.
			var cursorEventArgs = e as GridCursorArgs;
			if (cursorEventArgs != null && this.Cursor != cursorEventArgs.Cursor)
			{
				this.Cursor = cursorEventArgs.Cursor;
			}
			return;
		}
		else if (type.Equals(PaintGridEventType.ColumnDragged))
		{
			var cea = e as ColumnArgs;
			if (cea != null)
			{
                // While a drag is in progress the column move is applied only when the grid is
                // scrolled horizontally (offset above zero); otherwise the move is applied once,
                // when the drag finishes.
                if (_dataProvider.HorizontalOffset > 0 || cea.DragFinished) DragGridColumn(cea);
				if (cea.DragFinished)
				{
					// Cache invalidation and saving the scheme happen only on the finishing drag
					// event, so intermediate drag events persist nothing.
					InvalidateRowColumnCache();
				}
				if (cea.DragFinished)
				{
                    SaveScheme();
                }
                RaiseNotifyCustomizedEvent(type, e);
			}
			return;
		}
		else if (type.Equals(PaintGridEventType.ColumnWidthChanged))
		{
			var cea = e as ColumnArgs;
			if (cea != null)
			{
				// The width is applied and saved before outside listeners are told, so handlers of
				// ColumnWidthChanged see the persisted width.
				SetGridColumnWidth(cea);
				SaveScheme();
				RaiseNotifyCustomizedEvent(type, e);
				ColumnWidthChanged?.Invoke(cea);
			}
			return;
		}
		else if (type.Equals(PaintGridEventType.SaveColumnSetting))
		{
			SaveScheme();
			return;
		}
		else if (type.Equals(PaintGridEventType.SelectedSecuritiesChanged))
		{
            try
            {
                var selectedSecuritiesArgs = e as SelectedSecuritiesArgs;
                // Args that are not SelectedSecuritiesArgs give the source Unknown, which is later
                // passed to CheckCastSecurity.
                var selectionSource = selectedSecuritiesArgs?.SelectionSource
                    ?? SecuritySelectionSource.Unknown;
                // An empty or null selection clears the remembered security to BadSecurity and the
                // index to -1, then returns before CheckCastSecurity, so nothing is broadcast.
                if (_dataProvider.SelectedSecurities == null || _dataProvider.SelectedSecurities.Count == 0)
                {
                    _selectedFirstSecurity = Security.BadSecurity;
                    _selectedIndex = -1;
                    return;
                }

				var security = _dataProvider.SelectedSecurities.FirstOrDefault();
                TraceOptionTSelection(
                    $"SelectedSecuritiesChanged security={security} count={_dataProvider.SelectedSecurities.Count} " +
                    $"rowIndexes={_dataProvider.SelectedRowIndexes.Count}");
                // A subclass can veto the first selected security; the veto handler then runs and
                // the remembered selection and index stay unchanged.
                if (ShouldIgnoreSelectedSecurity(security, e))
                {
                    HandleIgnoredSelectedSecurity(security, e);
                    return;
                }

                // A bad first security leaves the previous _selectedFirstSecurity in place, and
                // that previous value is still passed to CheckCastSecurity below.
                if (!Security.IsNullOrBad(security))
				{
					_selectedFirstSecurity = security;

					// When the config allows a security to repeat, the begin index is taken from
					// the args if possible, because IndexOf only finds the first matching row.
					if (CurrentSecurityGridConfig != null && CurrentSecurityGridConfig.IsSupportSecurityRepeatable)
						if (e is SelectedSecuritiesArgs selecttedSecuritiesArgs) _selectedIndex = selecttedSecuritiesArgs.SelectedBeginIndex;
						else _selectedIndex = DisplayedSecurities.IndexOf(security);
					else
						_selectedIndex = DisplayedSecurities.IndexOf(security);

					SecuritySelectionChanged?.Invoke(this, e);
					if (CurrentSecurityGridConfig != null)
					{
						RaiseNotifyCustomizedEvent(type, e);
					}
					else
					{
                TraceOptionTSelection(
                    $"SelectedSecuritiesChanged config=null security={security} selectedIndex={_selectedIndex}");
                    }
                }

                // CheckCastSecurity itself drops null or bad securities and sources that must not
                // be broadcast.
                CheckCastSecurity(_selectedFirstSecurity, selectionSource);
            }
            catch (Exception except)
            {
                // Errors are logged and swallowed, so a failing listener cannot break the grid's
                // event loop.
                APMException.AddQuoteExceptionAndLocal(except, "Security paint grid security selection changed error:" + except.ToString());
            }
        }
		else if (type.Equals(PaintGridEventType.RequestGridDataSecurities))
		{
			RaiseComponentRequestSecurities();
		}
		else if (type.Equals(PaintGridEventType.GoToQuotationPage))
		{
			var cea = e as QuotationPageSecurityArgs;
			if (cea != null)
			{
				// The security is remembered even when double-click behavior is None, which then
				// skips navigation.
				_selectedFirstSecurity = cea.SelectedSecurity;
				if (RowDoubleClickBehavior == GridRowActivateBehavior.None)
					return;
				DispatchGoToQuotationPage(cea.SelectedSecurity);
			}
		}
        else if (type.Equals(PaintGridEventType.ColumnSort))
		{
			var cea = e as ColumnSortArgs;
			if (cea == null)
				return;

			// The cached full list and any pending keyboard scroll selection are dropped before
			// the sort state changes.
			CachedFullSecurityList = null;
			ClearPendingKeyboardScrollSelection();
			// Precedence: a default-sort restore wins, then an explicit requested order, then a
			// toggle when the same field is clicked again, else a new field starting Ascending.
			// Example: Descending on field X, clicking X with IsChangeSortOrderType gives
			// Ascending; clicking field Y gives Y Ascending.
			if (cea.IsRestoreDefaultSort)
			{
				_dataProvider.SortField = _dataProvider.DefaultSortField;
				_dataProvider.SortOrderType = _dataProvider.DefaultSortOrderType;
			}
			else if (cea.RequestedOrder.HasValue)
			{
				_dataProvider.SortField = cea.SortField;
				_dataProvider.SortOrderType = cea.RequestedOrder.Value;
			}
			else if (cea.SortField.FieldID == _dataProvider.SortField.FieldID)
			{
				_dataProvider.SortField = cea.SortField;
				if (cea.IsChangeSortOrderType)
				{
					// Any order other than Descending toggles to Descending.
					if (_dataProvider.SortOrderType == SortOrder.Descending)
						_dataProvider.SortOrderType = SortOrder.Ascending;
					else
						_dataProvider.SortOrderType = SortOrder.Descending;
				}
			}
			else
			{
				_dataProvider.SortField = cea.SortField;
				_dataProvider.SortOrderType = SortOrder.Ascending;
			}
			UpdateRowReorderCapability();
			
			if(cea.IsResetOrderBegin)
			{
				_dataProvider.OrderBegin = 0;
				// OrderBegin is zeroed right away, while the scrollbar update is posted to the UI
				// thread and runs later.
				Dispatcher.UIThread.InvokeAsync(() => { SetScrollbarValue(0); });
			}

			OnColumnSorted(_dataProvider.SortField, _dataProvider.SortOrderType);
			RaiseNotifyCustomizedEvent(type, e);
		}
		else if (type.Equals(PaintGridEventType.GridMouseWheel))
		{
			var ae = e as GridMouseWheelArgs;
			if (ae != null)
			{
				// The wheel args are replayed through the panel's own wheel handler with a null
				// sender.
				_dataGridPanel_PointerWheelChanged(null, ae.CastArgs);
			}
		}
		else if (type.Equals(PaintGridEventType.ReplotAllGrid))
		{
			ReplotDataGrid();
		}
		else if (type.Equals(PaintGridEventType.ReplotCellNameExtraData))
		{
			UpdateCellName(e);
		}
		else
		{
			RaiseNotifyCustomizedEvent(type, e);
		}
	}

    /// <summary>
    /// Default keeps every selection; subclasses override to filter.
    /// </summary>
    protected virtual bool ShouldIgnoreSelectedSecurity(Security security, DataGridBaseEventArgs e)
    {
        return false;
    }

    /// <summary>
    /// Default does nothing with an ignored selection.
    /// </summary>
    protected virtual void HandleIgnoredSelectedSecurity(Security security, DataGridBaseEventArgs e)
    {
    }


	/// <summary>
	/// Declared async void, so callers cannot await it, and every error is caught here because it
	/// would otherwise escape to the synchronization context.
	/// </summary>
	protected virtual async void OnRiseTypeChangedAsync()
    {
        try
        {
            // Marks the request list for recalculation before either branch runs.
            _isNeedCalcRequestList = true;
            if (GridHeaderSchemeManager.Instance.IsNeedReplaceHeader(_mBoardType))
            {
                ClearPendingKeyboardScrollSelection();
                // Sort fields tied to a specific rise reference, by previous close, by open or
                // futures, are replaced by the resolver's default; for example a sort on
                // rise_amount_byOpen becomes GetDefaultRiseAmountField(). The default sort field
                // gets the same treatment below.
                if (_dataProvider.SortField.Equals(QuoteFields.rise_percentage_byPreClose)
                    || _dataProvider.SortField.Equals(QuoteFields.rise_percentage_byOpen)
                    || _dataProvider.SortField.Equals(QuoteFields.futures_rise_percentage))
                {
                    _dataProvider.SortField = RiseFallReferenceResolver.GetDefaultRisePercentageField();
                }
                if (_dataProvider.SortField.Equals(QuoteFields.rise_amount_byPreClose)
                    || _dataProvider.SortField.Equals(QuoteFields.rise_amount_byOpen)
                    || _dataProvider.SortField.Equals(QuoteFields.futures_rise_amount))
                {
                    _dataProvider.SortField = RiseFallReferenceResolver.GetDefaultRiseAmountField();
                }
                if (_dataProvider.DefaultSortField.Equals(QuoteFields.rise_percentage_byPreClose)
                    || _dataProvider.DefaultSortField.Equals(QuoteFields.rise_percentage_byOpen)
                    || _dataProvider.DefaultSortField.Equals(QuoteFields.futures_rise_percentage))
                {
                    _dataProvider.DefaultSortField = RiseFallReferenceResolver.GetDefaultRisePercentageField();
                }
                if (_dataProvider.DefaultSortField.Equals(QuoteFields.rise_amount_byPreClose)
                    || _dataProvider.DefaultSortField.Equals(QuoteFields.rise_amount_byOpen)
                    || _dataProvider.DefaultSortField.Equals(QuoteFields.futures_rise_amount))
                {
                    _dataProvider.DefaultSortField = RiseFallReferenceResolver.GetDefaultRiseAmountField();
                }

                // The scheme is saved only after the header update completes.
                await UpdateHeaderAsync();
                SaveScheme();
            }
            else
            {
                if (IsLoaded)
                {
                    // Without a header change, the displayed rows are only re-requested, and only
                    // once the control is loaded.
                    await RequestDisplayedDataAsync(DisplayedSecurities, RequestFields, true, true, true);
                }
            }
        }
        catch (Exception e)
        {
            APMException.AddQuoteExceptionAndLocal(e, "Security Paint Grid OnRiseTypeChangedAsync error:" + e.ToString());
        }
    }

    private board_type ResolveSchemeBoardType()
    {
        // Maps the grid's board type to the board type whose header scheme is edited.
        return GridHeaderSchemeManager.Instance.GetEditHeaderBoardType(_mBoardType);
    }

    public virtual void CheckCastSecurity(Security security, GalvaRia.Interface.Selection.SecuritySelectionSource selectionSource = GalvaRia.Interface.Selection.SecuritySelectionSource.PageInternalSelection)
	{
		// Returns without dispatching for a null or bad security or a source that must not be
		// broadcast; a null dispatcher also skips dispatch.
		if (Security.IsNullOrBad(security) || !ShouldBroadcastSecuritySelection(selectionSource)) return;
		_securitySelectionDispatcher?.Dispatch(this, security, GalvaRia.Interface.Selection.SecuritySelectionScopeKind.Auto, selectionSource);

	}

	/// <summary>
	/// Scroll-bar moves are not debounced: the first move of a gesture cancels the column snapshot
	/// retry, bumps the request version and resets both coverage trackers, and every move
	/// reschedules the snapshot request and the settle action. Other sources are debounced for 100
	/// ms under one key and then run on the UI thread.
	/// </summary>
	protected void RaiseScrollRequestThrottled(SecuritiesRequestSource source = SecuritiesRequestSource.NotSpecified, bool horizontalOnly = false)
    {
        if (source == SecuritiesRequestSource.ScrollBarChanged)
        {
            if (!_isScrollGestureActive)
            {
                CancelColumnSnapshotRetry();
                _isScrollGestureActive = true;
                _isHorizontalOnlyScrollGesture = horizontalOnly;
                // Bumping the version lets CompleteHorizontalScrollAsync detect that a newer
                // gesture started while it was waiting.
                Interlocked.Increment(ref _scrollDisplayedDataRequestVersion);
                _activeScrollSnapshotCoverage.Reset();
                _activeScrollReplyCoverage.Reset();
            }
            else if (!horizontalOnly)
            {
                // A single vertical move during a gesture makes the whole gesture not
                // horizontal-only; for example horizontal, then vertical, then horizontal still
                // ends as a full request.
                _isHorizontalOnlyScrollGesture = false;
            }

            _dataProvider.IsScrollPreviewMode = true;
            ScheduleActiveScrollSnapshotRequest();
            _scrollSettleAction.Schedule();
            return;
        }

        _debouncer.Debounce(SCROLL_REQUEST_KEY, () =>
            Dispatcher.UIThread.InvokeAsync(() => { RaiseComponentRequestSecurities(source); }).GetTask(),
            TimeSpan.FromMilliseconds(100));
    }

    /// <summary>
    /// Ends a scroll gesture: cancels the pending snapshot and resize-settle work and clears the
    /// gesture flags, reading the horizontal-only flag before it is reset.
    /// </summary>
    private void CompleteSettledScrollGesture()
    {
        CancelActiveScrollSnapshotSchedule();
        _resizeSettleAction.Cancel();
        _viewportResizePending = false;
        _isScrollGestureActive = false;
        var horizontalOnly = _isHorizontalOnlyScrollGesture;
        _isHorizontalOnlyScrollGesture = false;

        // A purely horizontal gesture can reuse the current rows only when the UI is ready and
        // visible, snapshots from cached order are supported, there is no by-index row data, and
        // the displayed rows match the snapshot; every other case issues a full scroll request.
        if (horizontalOnly
            && IsUIStatusReady()
            && IsEffectivelyVisible
            && SupportsActiveScrollSnapshotFromCachedOrder
            && _dataProvider.RowDataByIndex == null)
        {
            var displayed = DisplayedSecurities;
            if (displayed != null && displayed.Count > 0 && MatchesDisplayedSnapshotRows(displayed))
            {
                // Started without awaiting; the async method does its own staleness checks.
                _ = CompleteHorizontalScrollAsync(displayed);
                return;
            }
        }

        RaiseComponentRequestSecurities(SecuritiesRequestSource.ScrollBarChanged);
    }

    private async Task CompleteHorizontalScrollAsync(List<Security> displayed)
    {
        // Both versions are captured before any await so a later change in source or scroll can be
        // detected.
        var sourceVersion = SecuritiesSourceVersion;
        var scrollVersion = Volatile.Read(in _scrollDisplayedDataRequestVersion);

        if (_activeScrollSnapshotRequestInFlight)
        {
            var activeTask = _activeScrollSnapshotTask;
            if (activeTask != null)
            {
                // Waits for an in-flight active snapshot so the column refresh builds on its
                // result.
                await activeTask.ConfigureAwait(true);
            }
        }

        // A dispose, a hide, a new source or a new scroll gesture during the wait makes this
        // completion stale, so it does nothing.
        if (_isDisposing
            || !IsEffectivelyVisible
            || sourceVersion != SecuritiesSourceVersion
            || scrollVersion != Volatile.Read(in _scrollDisplayedDataRequestVersion))
        {
            return;
        }

        // If the displayed list was replaced or its rows changed, it falls back to a full scroll
        // request instead of a column-only refresh.
        if (!ReferenceEquals(displayed, DisplayedSecurities) || !MatchesDisplayedSnapshotRows(displayed))
        {
            RaiseComponentRequestSecurities(SecuritiesRequestSource.ScrollBarChanged);
            return;
        }

        await RefreshDisplayedColumnsAsync(displayed, _activeScrollReplyCoverage).ConfigureAwait(true);
    }

    /// <summary>
    /// Calls from other threads re-post this method to the UI thread and return immediately.
    /// </summary>
    protected virtual void RaiseComponentRequestSecurities(SecuritiesRequestSource source = SecuritiesRequestSource.NotSpecified)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.InvokeAsync(() => RaiseComponentRequestSecurities(source));
            return;
        }

        try
        {
            // Requests are sent only while not disposing and visible, and IsScrollRequest is true
            // only for the ScrollBarChanged source.
            if (!_isDisposing && IsVisible)
                RaiseNotifyCustomizedEvent(PaintGridEventType.RequestGridDataSecurities,
                    new RequestSecuritiesArgs { IsScrollRequest = source == SecuritiesRequestSource.ScrollBarChanged });
        }
        catch (Exception e)
        {
            APMException.AddQuoteExceptionAndLocal(e, "SecurityPaintGridBaseWidget.RaiseComponentRequestSecurities");
        }
    }


    /// <summary>
    /// Computes text, foreground and background for one cell and stores them in the model. Returns
    /// true when the text, foreground, background or the name badges changed. The change check runs
    /// before AdjustCellData, so its background edits do not count, and it compares the computed
    /// foreground, not the foregroundBrushKey override, which is used only when non-empty.
    /// </summary>
    protected bool UpdateCellData(Security repliedSecurity, CellDataModel cellDataModel, QuoteField field, Dictionary<QuoteField, object> fieldsDic, RelatedQuotationDefinition def, string foregroundBrushKey = null)
    {
        var needRefresh = false;
        var cellBgBrushKey = string.Empty;
        var cellValue = string.Empty;
        var cellFgBrushKey = string.Empty;

        // Option and arbitrage markets prefer a non-empty original_code from the reply; otherwise
        // options use the option display code, and arbitrage uses its display code only if
        // non-empty, else the plain code.
        if (field.Equals(QuoteFields.full_code))
        {
            var codeText = repliedSecurity.Code.ToString();
            if (repliedSecurity.Market.IsOption() || repliedSecurity.Market.IsArbitrageMarket())
            {
                fieldsDic.TryGetValue(QuoteFields.original_code, out var original_code_value);
                var optionCode = original_code_value?.ValueAsString();
                if (!string.IsNullOrEmpty(optionCode))
                {
                    codeText = optionCode;
                }
                else if (repliedSecurity.Market.IsOption())
                {
                    codeText = CodeDBManager.GetOptionDisplayCode(repliedSecurity);
                }
                else
                {
                    var arbitrageCode = CodeDBManager.GetArbitrageDisplayCode(repliedSecurity);
                    if (!string.IsNullOrEmpty(arbitrageCode))
                    {
                        codeText = arbitrageCode;
                    }
                }
            }
            cellValue = codeText;
            cellFgBrushKey = ResolveSecurityCodeBrushKey(repliedSecurity);
            cellDataModel.CellFormat = CellValueFormat.Text;
        }
        else if (field.Equals(QuoteFields.security_name))
        {
            var (gridBrushKey, numberBadgeIndex, noteBadgeText) = ResolveSecurityNameAppearance(repliedSecurity, def, fieldsDic);
            cellFgBrushKey = gridBrushKey;
            cellValue = FieldTextConverter.Convert(repliedSecurity, field, fieldsDic, def.m_format);
            // The main-contract border is not shown on a page flagged as coming from the main
            // contract page.
            cellDataModel.IsShowMainContractBorder = MainContractClass.Getinstance().IsMainContract(repliedSecurity) && CurrentSecurityGridConfig?.IsFromMainContractPage != true;
            // Badge changes force a refresh even when the text and brushes are unchanged.
            if (!needRefresh && cellDataModel.SecurityNameNumberBadgeIndex != numberBadgeIndex) needRefresh = true;
            if (!needRefresh && !string.Equals(cellDataModel.SecurityNameNoteBadgeText, noteBadgeText, StringComparison.Ordinal)) needRefresh = true;
            cellDataModel.SecurityNameNumberBadgeIndex = numberBadgeIndex;
            cellDataModel.SecurityNameNoteBadgeText = noteBadgeText;
            cellDataModel.CellFormat = CellValueFormat.Text;
        }
        else if (field.Equals(QuoteFields.latest))
        {
            var latestText = FieldTextConverter.Convert(repliedSecurity, field, fieldsDic, def.m_format);
            cellFgBrushKey = FieldColorKeyConverter.Convert(repliedSecurity, field, fieldsDic, def.m_color, latestText, false);
            var oldValue = cellDataModel.DisplayText;
            // A flash background is set only when both the new and the old text parse as numbers
            // and the direction background is off. Example: old 10.50, new 10.52 gives
            // Brush.DataRise10; a change under 0.00001 gives no background.
            if (double.TryParse(latestText, out var latest) && double.TryParse(oldValue, out var oldLatest))
            {

                if (!_dataGridPanel.EnableLatestPriceDirectionBackground)
                    cellBgBrushKey = MathHelper.ApproximatelyEqualTo(latest, oldLatest, 0.00001) ? string.Empty : (latest > oldLatest ? "Brush.DataRise10" : "Brush.DataFall10");

                cellDataModel.SourceData = latest;
            }
            cellDataModel.IsUnderLine = false;
            // The background timer is reset on every latest-price update, whether or not a flash
            // brush was chosen.
            cellDataModel.ResetBackgroundTimer();
            cellValue = latestText;
            cellDataModel.CellFormat = CellValueFormat.Number;
        }
        else if (field.Equals(QuoteFields.ArbitrageExp))
        {
            cellValue = DiyArbitrageContractManager.TryGetInFixShowTip(repliedSecurity);
            cellFgBrushKey = FieldColorKeyConverter.Convert(repliedSecurity, field, fieldsDic, def.m_color, cellValue, false);
        }
        else if (field.Equals(QuoteFields.futures_spot_price))
        {
            // The converted spot price is written into the caller's dictionary so the shared
            // formatter can read it.
            fieldsDic[QuoteFields.futures_spot_price] = SpotDataManager.Instance.GetFuturesConvertPrice(repliedSecurity.Code.ToString());
            cellValue = FieldTextConverter.Convert(repliedSecurity, field, fieldsDic, def.m_format);
            cellFgBrushKey = FieldColorKeyConverter.Convert(repliedSecurity, field, fieldsDic, def.m_color, cellValue, false);
        }
        else if (field.Equals(QuoteFields.futures_price_diff))
        {
            if (fieldsDic.TryGetValue(QuoteFields.latest, out var latest))
            {
                var futuresSpotLatest = SpotDataManager.Instance.GetFuturesConvertPrice(repliedSecurity.Code.ToString());
                // Example: latest 3500 and spot 3480 store a difference of 20 before formatting.
                fieldsDic[QuoteFields.futures_price_diff] = latest.ValueAsDouble() - futuresSpotLatest;
                cellValue = FieldTextConverter.Convert(repliedSecurity, field, fieldsDic, def.m_format);
            }
            else
            {
                // Without a latest price in the reply the previous text is kept.
                cellValue = cellDataModel.DisplayText;
            }
            cellFgBrushKey = FieldColorKeyConverter.Convert(repliedSecurity, field, fieldsDic, def.m_color, cellValue, false);

        }
        else if (field.Equals(QuoteFields.MiniTrend))
        {
            cellValue = string.Empty;
            cellFgBrushKey = "Brush.Transparent";
        }
        else
        {
            cellValue = FieldTextConverter.Convert(repliedSecurity, field, fieldsDic, def.m_format);
            cellFgBrushKey = FieldColorKeyConverter.Convert(repliedSecurity, field, fieldsDic, def.m_color, cellValue, false);
            // Missing, DBNull, bad, "--" or empty values, and text formats, render as text.
            // Numeric values set SourceData but leave CellFormat as previously assigned.
            if (fieldsDic.TryGetValue(field, out var fieldValue) && fieldValue != DBNull.Value)
            {
                if (fieldValue.IsBad() || fieldValue.ValueAsString() == "--" || fieldValue.ValueAsString() == "")
                {
                    cellDataModel.CellFormat = CellValueFormat.Text;
                }
                else if (def.m_format == FieldValueFormat.text || def.m_format == FieldValueFormat.r_text)
                {
                    cellDataModel.CellFormat = CellValueFormat.Text;
                }
                else
                {
                    cellDataModel.SourceData = fieldValue.ValueAsDouble();
                }
            }
            else
            {
                cellDataModel.CellFormat = CellValueFormat.Text;
            }
        }

        if (cellValue != cellDataModel.DisplayText) needRefresh = true;
        if (!needRefresh && !cellFgBrushKey.Equals(cellDataModel.ForegroundBrushKey)) needRefresh = true;
        if (!needRefresh && !cellBgBrushKey.Equals(cellDataModel.BackgroundBrushKey)) needRefresh = true;

        AdjustCellData(cellDataModel, field, ref cellBgBrushKey);

        cellDataModel.DisplayText = cellValue;
        cellDataModel.ForegroundBrushKey = string.IsNullOrEmpty(foregroundBrushKey) ? cellFgBrushKey : foregroundBrushKey;
        cellDataModel.BackgroundBrushKey = cellBgBrushKey;

        return needRefresh;
    }

    internal static List<Security> SelectRealtimeSubscriptionSecurities(
        IEnumerable<Security> displayedSecurities,
        IEnumerable<Security> explicitSecurities = null)
    {
        // An explicit list wins even when empty, so an empty explicit list yields no securities
        // rather than the displayed ones; two null inputs yield an empty list. Bad entries are
        // removed and duplicates collapsed by Security equality.
        return (explicitSecurities ?? displayedSecurities ?? Enumerable.Empty<Security>())
            .Where(security => !Security.IsNullOrBad(security))
            .Distinct()
            .ToList();
    }

    protected virtual void DoSubscribe(IEnumerable<Security> securities = null)
    {
        // With local quote snapshots nothing is subscribed, and PushStop is not called.
        if (CurrentSecurityGridConfig?.UseLocalQuoteSnapshot == true)
        {
            return;
        }

        var fields = GetRealtimeSubscriptionFields();

        // No push fields, disposing or hidden stops the push instead of subscribing.
        if (_isDisposing || fields == null || fields.Count == 0 || !IsVisible)
        {
            PushStop();
            return;
        }
        // The displayed list, source version and first row are captured so the predicate below can
        // check the view is unchanged.
        var displayed = DisplayedSecurities;
        var actualSecurities = SelectRealtimeSubscriptionSecurities(displayed, securities);
        var subscribeSecurities = BuildRealtimeRequestSecurities(actualSecurities);
        var sourceVersion = SecuritiesSourceVersion;
        var firstRow = _dataProvider.OrderBegin;
        // Passes a subscribe action and a predicate reporting whether the captured state still
        // holds: same visibility, source version and first row, the same displayed list by
        // reference or sequence, and the same fields in the same order.
        _viewportSubscriptions.Update(
            subscribeSecurities,
            fields,
            () => _quoteCoreCenter.SubscribeRealtimeGroupsV2(subscribeSecurities, fields),
            () => !_isDisposing
                  && IsVisible
                  && sourceVersion == SecuritiesSourceVersion
                  && _dataProvider.OrderBegin == firstRow
                  && DisplayedSecurities is { } currentDisplayed
                  && (ReferenceEquals(displayed, currentDisplayed)
                      || (displayed != null && displayed.SequenceEqual(currentDisplayed)))
                  && GetRealtimeSubscriptionFields() is { } currentFields
                  && fields.SequenceEqual(currentFields));
    }

    private List<QuoteField> GetRealtimeSubscriptionFields()
    {
        var pushFields = GetPushFields();
        // Null push fields give null, which DoSubscribe treats as nothing to subscribe; otherwise
        // the push fields are narrowed by GetNeedRequestFields.
        return pushFields == null ? null : GetNeedRequestFields(pushFields);
    }
}
