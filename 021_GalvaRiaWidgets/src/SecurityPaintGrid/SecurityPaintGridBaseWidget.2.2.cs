/*
 * Drives a virtualized security quote grid: it sizes the control, reacts to visibility, starts and
 * stops the data feed, and routes every grid event through one dispatcher method that updates
 * sort, selection, column layout and scheme state before forwarding the event to registered
 * plugins. Data requests flow through RaiseComponentRequestSecurities, which is reached directly,
 * through a 100 ms debounce for keyboard and wheel scrolling, or through a separate scroll-gesture
 * path for the scrollbar that keeps the provider in preview mode until the gesture settles.
 * UpdateCellData turns one field of a quote reply into the text, brush keys and format of a cell
 * and reports whether anything visible changed. Selection state (_selectedFirstSecurity,
 * _selectedIndex) is shared by the event handler, visibility restore and cross-component
 * broadcasting.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business.Languages;
using GalvaRia.Business.Resources;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Business.SecurityGrid.HeaderSchemeProxy;
using GalvaRia.Business.Exceptions.Security_Optional;
using GalvaRia.Business.Layout;
using GalvaRia.Business.Managers;
using GalvaRia.Business.DiyArbitrage;
using GalvaRia.Business.Formatting;
using GalvaRia.CompositeControl.DrawingOnAvalonia;
using GalvaRia.Interface.Resources;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.Enums;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.Services.Dispatcher;
using GalvaRia.UI;
using GalvaRia.Util;
using System.Linq;
using GalvaRia.CompositeControl.Pupup;
using GalvaRia.Business.Threading;
using GalvaRia.Business.Diagnostics;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
	public partial class SecurityPaintGridBaseWidget : Widget, ISecurityGrid, ISecuritySettable, ISecuritySelectionReceiver, ISecurityGridSelectionInterface, ISecurityGridViewInterface, ISecurityGridScrollBar, ISecurityGridEventNotifier, IDisposable, IBoardTypeSettable, IPaintGridBusinessConfig
	{
        #region 自动高度模式

        protected override Size MeasureOverride(Size availableSize)
		{
			// In auto-height mode the grid shows every row from the top, so the provider window is
			// forced to start at 0 and cover TotalCount rows. The height follows from that: 50
			// rows of 20 plus a 30 header gives 1030. With no rows the result is only the header
			// height, and it is never less than _gridHeaderHeight.
			if (IsAutoHeightMode)
			{
                _dataProvider.OrderBegin = 0;
				_dataProvider.RowCount = _dataProvider.TotalCount;
				double requiredHeight = _dataProvider.TotalCount * _dataProvider.RowHeight + _dataProvider.HeaderHeight;
				if (requiredHeight < _gridHeaderHeight) requiredHeight = _gridHeaderHeight;
				// The base measure still runs with the computed height so child layout matches the
				// size returned below, and availableSize.Height is ignored.
				base.MeasureOverride(new Size(availableSize.Width, requiredHeight));
				return new Size(availableSize.Width, requiredHeight);
			}
			return base.MeasureOverride(availableSize);
		}

		#endregion

		protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == Visual.IsVisibleProperty)
			{
				if ((bool)e.NewValue!)
				{
					// On becoming visible, the remembered selection is broadcast again, tagged
					// VisibilityRestore so receivers can tell it from a user click.
					if (!Security.IsNullOrBad(_selectedFirstSecurity))
					{
						CheckCastSecurity(_selectedFirstSecurity, GalvaRia.Interface.Selection.SecuritySelectionSource.VisibilityRestore);
					}
					// Rows are rebuilt if none were laid out while the control had a real height,
					// or if rows exist but the panel last measured a zero width or height, which
					// happens when it was laid out while hidden.
					if(this._dataProvider.RowCount == 0 && this.Bounds.Height > 0)
                    {
						UpdateLayoutRows();

					}
					else if(this._dataProvider.RowCount > 0 && (this._dataGridPanel.PreActualWidth == 0 || this._dataGridPanel.PreActualHeight == 0))
                    {
						UpdateLayoutRows();

					}

					// In auto-height mode data can arrive while the grid is hidden, so the grid is
					// redrawn here rather than waiting for the next data push.
					if (IsAutoHeightMode && _dataProvider.AllDisplayedData.Count > 0)
					{
						LogHelper.Quote.LogDebug($"[{GetType().Name}] OnPropertyChanged IsVisible=true: 数据已存在({_dataProvider.AllDisplayedData.Count})，主动 ReplotDataGrid");
						UpdateLayoutRows();
						ReplotDataGrid();
					}
				}
				else
				{
					// Hiding the control clears the grid data, so the next show starts from an
					// empty grid.
					EmptyGridData();
				}
			}
		}

		public override void MarketInitial(string market)
		{
			base.RestartDataFeed();
		}

		protected override bool ShouldHandleGlobalMarketInitial(string market)
		{
			// Only exact two-character market names can match, because the caches hold the
			// two-character slices produced by TryGetMainMarketName.
			if (!IsUIStatusReady() || string.IsNullOrWhiteSpace(market) || market.Length != 2)
			{
				return false;
			}

			return _displayedMainMarkets.Contains(market) ||
				   _localMainMarkets.Contains(market);
		}

		/// <summary>
		/// Fills target with the distinct main-market names of the given securities. The set is
		/// cleared first, so a null or empty list leaves it empty instead of keeping stale markets.
		/// </summary>
		private static void RebuildMainMarketCache(List<Security>? securities, HashSet<string> target)
		{
			target.Clear();
			if (securities == null || securities.Count == 0)
			{
				return;
			}

			foreach (Security security in securities)
			{
				if (TryGetMainMarketName(security, out string mainMarket))
				{
					target.Add(mainMarket);
				}
			}
		}

		private static bool TryGetMainMarketName(Security security, out string mainMarket)
		{
			mainMarket = null;
			if (Security.IsNullOrBad(security))
			{
				return false;
			}

			// Codes shorter than three characters, and bad securities, yield false with mainMarket
			// left null.
			string marketCode = security.Market.ToString()!;
			if (string.IsNullOrWhiteSpace(marketCode) || marketCode.Length < 3)
			{
				return false;
			}

			// 主市场名取证券市场代码的第2、3位。
			mainMarket = marketCode.Substring(1, 2);
			return true;
		}

		/// <summary>
		/// Stops pushes, rebuilds headers and rows, then requests securities.
		/// PrepareDataFeedWithoutRequest and RequestPreparedDataFeed split the same sequence so a
		/// caller can insert work before the request.
		/// </summary>
		public override void StartDataFeed()
		{
			PushStop();
			SetHeaderList();
			UpdateLayoutRows();
			RaiseComponentRequestSecurities();
		}

		internal void PrepareDataFeedWithoutRequest()
		{
			PushStop();
			SetHeaderList();
			UpdateLayoutRows();
		}

		internal void RequestPreparedDataFeed(SecuritiesRequestSource source = SecuritiesRequestSource.NotSpecified)
		{
			RaiseComponentRequestSecurities(source);
		}

		public override void StopDataFeed()
		{
			PushStop();
			// The timer's Elapsed handler is detached and the reference dropped so a later tick no
			// longer reaches RequestAgaintimer_Request.
			if (_requestAgaintimer != null)
			{
				_requestAgaintimer.Elapsed -= new ElapsedEventHandler(RequestAgaintimer_Request);
				_requestAgaintimer = null;
			}
		}

		public void SetScrollGridProperty(bool isChecked)
		{
			// Raised as a GridMouseWheelScrolled event with no pointer arguments, so plugins
			// receive the checkbox state through GridMouseWheelArgs.
			this.RaiseNotifyCustomizedEvent(GalvaRia.Interface.SecurityPaintGrid.PaintGridEventType.GridMouseWheelScrolled, new GridMouseWheelArgs(null, isChecked));
		}

		public void RegisterFunction(GalvaRia.Interface.SecurityPaintGrid.IPaintGridFunction value)
		{
			_pluginHost.Register(value);
		}

		private void UnregisterFunction(GalvaRia.Interface.SecurityPaintGrid.IPaintGridFunction value)
		{
			_pluginHost.Unregister(value);
		}

		/// <summary>
		/// 触发事件，分发给已注册的插件功能
		/// </summary>
		/// <param name="type"></param>
		/// <param name="e"></param>
		public void RaiseNotifyCustomizedEvent(GalvaRia.Interface.SecurityPaintGrid.PaintGridEventType type, GalvaRia.Interface.SecurityPaintGrid.DataGridBaseEventArgs e)
		{
			_pluginHost.DispatchEvent(type, e);
		}

		protected void DismissPointerHoverState()
		{
			// Plugins are told first, with null arguments, then the hover row colour and the
			// tooltip are cleared.
			this.RaiseNotifyCustomizedEvent(GalvaRia.Interface.SecurityPaintGrid.PaintGridEventType.GridMouseLeave, null);
			this._dataGridPanel.ClearMouseOverColor();
			ToolTip.SetIsOpen(this, false);
		}

		private void UnregisterAllFunctions()
		{
			_pluginHost.UnregisterAll();
		}

		private void OnQuoteSettingsChanged()
		{
			// Disposal is checked both before posting and inside the posted work, because the
			// UI-thread callback can run after disposal has begun.
			if (this._isDisposing == true)
				return;

			Dispatcher.UIThread.Post(() =>
			{
				if (this._isDisposing == true)
					return;

				// The scroll step is recomputed from the current viewport step size so a changed
				// setting takes effect without a relayout.
				ApplyConfiguredScrollStepCount(GetViewportStepSize());
			});
		}

		private void OnSystemSettingApplied()
		{
		}

		/// <summary>
		/// Central handler for events raised by the grid's own parts. Known event types update
		/// widget state first and then, in most branches, forward to plugins through
		/// RaiseNotifyCustomizedEvent; unrecognised types are forwarded unchanged.
		/// </summary>
		protected void OnNotifyHostEvent(GalvaRia.Interface.SecurityPaintGrid.PaintGridEventType type, object sender, GalvaRia.Interface.SecurityPaintGrid.DataGridBaseEventArgs e)
		{
			if (type.Equals(GalvaRia.Interface.SecurityPaintGrid.PaintGridEventType.GridCursorChanged))
			{
				// The cursor is assigned only when the instance differs, avoiding redundant
				// property-change work on every pointer move.
				if (e is GridCursorArgs cursorArgs && !ReferenceEquals(this.Cursor, cursorArgs.Cursor))
				{
					this.Cursor = cursorArgs.Cursor;
				}
			}
            else if (type.Equals(GalvaRia.Interface.SecurityPaintGrid.PaintGridEventType.GridColumnDraging))
			{
				if (e is GalvaRia.Interface.SecurityPaintGrid.ColumnArgs dragEventArgs)
				{
					// Intermediate drag steps move the column only when the grid is scrolled
					// horizontally, while the final step always does. Row and column caches are
					// rebuilt once at the end, and the scheme is saved only then, but plugins see
					// every drag event.
					if (this._dataProvider.HorizontalOffset > 0 || dragEventArgs.DragFinished)
					{
						this.DragGridColumn(dragEventArgs);
                        //拖拽结束后重新创建行列
                        if (dragEventArgs.DragFinished)
						{
							this.InvalidateRowColumnCache();
						}
					}
					if (dragEventArgs.DragFinished == true)
					{
						this.SaveScheme();
					}
					this.RaiseNotifyCustomizedEvent(type, e);
				}
			}
			else if (type.Equals(GalvaRia.Interface.SecurityPaintGrid.PaintGridEventType.GridColumnWidthChanged))
			{
				if (e is GalvaRia.Interface.SecurityPaintGrid.ColumnArgs args)
				{
					// Width changes are persisted right away and then reported both to plugins and
					// to ColumnWidthChanged subscribers.
					this.SetGridColumnWidth(args);
					this.SaveScheme();
					this.RaiseNotifyCustomizedEvent(type, e);
                    this.ColumnWidthChanged?.Invoke(args);
				}
			}
			else if (type.Equals(GalvaRia.Interface.SecurityPaintGrid.PaintGridEventType.GridSchemeChanged))
			{
				this.SaveScheme();
			}
			else if (type.Equals(GalvaRia.Interface.SecurityPaintGrid.PaintGridEventType.GridSecuritiesSelected))
			{
				try
				{
					SecuritySelectionSource selectionSource = e is SelectedSecuritiesArgs selectedSecuritiesArgs
						? selectedSecuritiesArgs.SelectionSource
						: GalvaRia.Interface.Selection.SecuritySelectionSource.Unknown;

					// An empty selection resets the first security to BadSecurity and the index to
					// -1, then returns without broadcasting.
					if (this._dataProvider.SelectedSecurities == null || this._dataProvider.SelectedSecurities.Count == 0)
					{
						this._selectedFirstSecurity = Security.BadSecurity;
						this._selectedIndex = -1;
						return;
					}
					Security? targetSecurity = this._dataProvider.SelectedSecurities.FirstOrDefault();
					this.TraceOptionTSelection(
						$"SelectedSecuritiesChanged security={targetSecurity} count={_dataProvider.SelectedSecurities.Count} " +
						$"rowIndexes={_dataProvider.SelectedRowIndexes.Count}");
					// Subclasses can veto a selection through ShouldIgnoreSelectedSecurity; the
					// vetoed security is handed to HandleIgnoredSelectedSecurity and nothing else
					// happens.
					if (ShouldIgnoreSelectedSecurity(targetSecurity, e))
					{
						HandleIgnoredSelectedSecurity(targetSecurity, e);
						return;
					}

					if (!Security.IsNullOrBad(targetSecurity))
					{
						this._selectedFirstSecurity = targetSecurity;

						//期权T型显示时有左右两边，如果重复出现同一个证券，则要记录是那边，然后根据那边选决定请求哪边的行情信息
						if (this.CurrentSecurityGridConfig != null && this.CurrentSecurityGridConfig.IsSupportSecurityRepeatable && e is SelectedSecuritiesArgs ssargs)
						{
							// With repeatable securities the same security can sit in two rows, so
							// the row index from the event is kept; otherwise IndexOf returns the
							// first matching row.
							this._selectedIndex = ssargs.SelectedBeginIndex;
						}
						else
						{
							this._selectedIndex = this.DisplayedSecurities.IndexOf(targetSecurity);
						}
						this.SecuritySelectionChanged?.Invoke(this, e);

						// Plugins are notified only when a grid config is present; without one the
						// selection is only traced.
						if (this.CurrentSecurityGridConfig != null)
						{
							this.RaiseNotifyCustomizedEvent(type, e);
						}
						else
						{
							this.TraceOptionTSelection($"SelectedSecuritiesChanged config=null security={targetSecurity} selectedIndex={_selectedIndex}");
						}
					}
					// This runs even when targetSecurity was bad, in which case the previously
					// stored _selectedFirstSecurity is broadcast with the event's source.
					this.CheckCastSecurity(this._selectedFirstSecurity, selectionSource);
				}
				catch (Exception ex)
				{
					// Any exception in the selection path is logged rather than rethrown, so a
					// plugin or subscriber failure cannot break event dispatch.
					APMException.AddQuoteExceptionAndLocal(ex, "Security paint grid security selection changed error:" + ex.ToString(), "");
				}
			}
			else if (type.Equals(GalvaRia.Interface.SecurityPaintGrid.PaintGridEventType.GridRequestSecurities))
			{
				this.RaiseComponentRequestSecurities();
			}
			else if (type.Equals(GalvaRia.Interface.SecurityPaintGrid.PaintGridEventType.GridRowDoubleClick))
			{
				if (e is QuotationPageSecurityArgs args)
				{
					// The double-clicked security becomes the current one even when navigation is
					// suppressed below.
					this._selectedFirstSecurity = args.SelectedSecurity;
					// 行双击仅切换当前证券时，不跳转行情页。
					if (this.RowDoubleClickBehavior == GridRowActivateBehavior.ActivateOnlyOnce)
					{
						return;
					}
					this.DispatchGoToQuotationPage(args.SelectedSecurity);
				}
			}
			else if (type.Equals(GalvaRia.Interface.SecurityPaintGrid.PaintGridEventType.GridSortFieldChanged))
			{
				if (e is ColumnSortArgs args)
				{
                    // Any sort change drops the cached full list and any pending keyboard scroll
                    // selection, since both depend on row order.
                    this.CachedFullSecurityList = null;
                    ClearPendingKeyboardScrollSelection();
                    if (args.IsRestoreDefaultSort == true)
                    {
                        this._dataProvider.SortField = this._dataProvider.DefaultSortField;
                        this._dataProvider.SortOrderType = this._dataProvider.DefaultSortOrderType;
                    }
                    else
					{
						// Clicking the already sorted column toggles the order only when
						// IsChangeSortOrderType is set, so Asc becomes Des and anything else
						// becomes Asc; a different column always starts descending.
						if (args.SortField.FieldID == this._dataProvider.SortField.FieldID)//说明排序方式没变，只变了排序顺序
						{
							this._dataProvider.SortField = args.SortField;
							if (args.IsChangeSortOrderType == true) //点击时要改变排序顺序
							{
								if (this._dataProvider.SortOrderType == SortOrder.Asc)
								{
									this._dataProvider.SortOrderType = SortOrder.Des;
								}
								else
								{
									this._dataProvider.SortOrderType = SortOrder.Asc;
								}
							}
						}
						else//说明排序方式改变，即排序不同的字段了
						{
							this._dataProvider.SortField = args.SortField;
                            //排序顺序默认为降序
                            this._dataProvider.SortOrderType = SortOrder.Des;
						}
                    }
					// Row reordering availability depends on the new sort state, so it is
					// recomputed before the sort is applied.
					this.UpdateRowReorderCapability();

					#region 需要时返回顶部
					if (args.IsResetOrderBegin == true)
					{
						// OrderBegin is reset synchronously so the next data request starts at row
						// 0, while the scrollbar is moved later on the UI thread without raising
						// its own change handling.
						this._dataProvider.OrderBegin = 0;
						Dispatcher.UIThread.InvokeAsync(() =>
						{
							this.SetScrollbarValue(0, false);
						});

					}
					#endregion



					this.OnColumnSorted(this._dataProvider.SortField, this._dataProvider.SortOrderType);
					this.RaiseNotifyCustomizedEvent(type, e);
				}
			}
			else if (type.Equals(GalvaRia.Interface.SecurityPaintGrid.PaintGridEventType.GridMouseWheelScrolled))
			{
				if (e is GridMouseWheelArgs args)
				{
					// Wheel events forwarded from elsewhere reuse the panel's own wheel handler
					// with the original pointer arguments.
					this._dataGridPanel_PointerWheelChanged(null, args.CastArgs);
				}
			}
			else if (type.Equals(GalvaRia.Interface.SecurityPaintGrid.PaintGridEventType.GridReplotRequested))
			{
				this.ReplotDataGrid();
			}
            else if (type.Equals(GalvaRia.Interface.SecurityPaintGrid.PaintGridEventType.GridColumnContentChanged))
            {
                this.UpdateCellName(e);
            }
			else
			{
				//调用插件的处理功能
				this.RaiseNotifyCustomizedEvent(type, e);
			}
		}

		/// <summary>
		/// Hook for subclasses; the base grid accepts every selection.
		/// </summary>
		protected virtual bool ShouldIgnoreSelectedSecurity(Security? security, GalvaRia.Interface.SecurityPaintGrid.DataGridBaseEventArgs? e)
		{
			return false;
		}

		protected virtual void HandleIgnoredSelectedSecurity(Security? security, GalvaRia.Interface.SecurityPaintGrid.DataGridBaseEventArgs? e)
		{
		}

		/// <summary>
		/// 涨幅类型变化时刷新排序字段与请求项，确保涨幅类型和排序使用同一口径。
		/// </summary>
		protected virtual async void OnRiseTypeChangedAsync()
		{
			try
			{
				// Marks the request field list for recomputation, because the rise fields being
				// requested depend on the rise type.
				this._isNeedCalcRequestList = true;

				#region 如涨幅类型变了，将涨幅相关排序字段替换为当前口径
				if (GridHeaderSchemeManager.Instance.IsNeedReplaceHeader(this._mBoardType))
				{
					ClearPendingKeyboardScrollSelection();
					// Every rise-percentage and rise-amount variant, in both the current and the
					// default sort, is mapped onto the default field for the current rise type, so
					// sorting and displayed columns use the same reference price.
					if (this._dataProvider.SortField.Equals(QuoteFields.rise_percentage_byPreClose) || this._dataProvider.SortField.Equals(QuoteFields.rise_percentage_byOpen) || this._dataProvider.SortField.Equals(QuoteFields.futures_rise_percentage))
					{
						this._dataProvider.SortField = RiseFallReferenceResolver.GetDefaultRisePercentageField();
					}
					if (this._dataProvider.SortField.Equals(QuoteFields.rise_amount_byPreClose) || this._dataProvider.SortField.Equals(QuoteFields.rise_amount_byOpen) || this._dataProvider.SortField.Equals(QuoteFields.futures_rise_amount))
					{
						this._dataProvider.SortField = RiseFallReferenceResolver.GetDefaultRiseAmountField();
					}
					if (this._dataProvider.DefaultSortField.Equals(QuoteFields.rise_percentage_byPreClose) || this._dataProvider.DefaultSortField.Equals(QuoteFields.rise_percentage_byOpen) || this._dataProvider.DefaultSortField.Equals(QuoteFields.futures_rise_percentage))
					{
						this._dataProvider.DefaultSortField = RiseFallReferenceResolver.GetDefaultRisePercentageField();
					}
					if (this._dataProvider.DefaultSortField.Equals(QuoteFields.rise_amount_byPreClose) || this._dataProvider.DefaultSortField.Equals(QuoteFields.rise_amount_byOpen) || this._dataProvider.DefaultSortField.Equals(QuoteFields.futures_rise_amount))
					{
						this._dataProvider.DefaultSortField = RiseFallReferenceResolver.GetDefaultRiseAmountField();
					}
					// The header is rebuilt before the scheme is saved so the saved scheme holds
					// the replaced fields.
					await this.UpdateHeaderAsync();
					this.SaveScheme();
				}
				#endregion
				else if (this.IsLoaded)
				{
					// When headers need no replacement, a loaded grid simply re-requests the
					// displayed securities with minute charts, trying the cache first.
					await RequestDisplayedDataAsync(
						DisplayedSecurities,
						RequestFields,
						requestMinuteCharts: true,
						requestRealtimeMinute: true,
						tryFillFromCache: true,
						isScrollRequest: false);
				}
			}
			catch (Exception ex)
			{
				// The method is async void, so exceptions are caught and logged here instead of
				// reaching a caller.
				APMException.AddQuoteExceptionAndLocal(ex, "Security Paint Grid OnRiseTypeChangedAsync error:" + ex.ToString(), "");
			}
		}
		private board_type ResolveSchemeBoardType()
		{
			// The board type used for scheme editing can differ from _mBoardType, as decided by
			// the scheme manager.
			return GridHeaderSchemeManager.Instance.GetEditHeaderBoardType(_mBoardType);
		}
		/// <summary>
		/// 点击了证券后其他组件的联动
		/// </summary>
		public virtual void CheckCastSecurity(Security? security, GalvaRia.Interface.Selection.SecuritySelectionSource selectionSource = GalvaRia.Interface.Selection.SecuritySelectionSource.UserClick)
		{
			// Bad securities and sources that ShouldBroadcastSecuritySelection rejects end here,
			// so nothing is dispatched for them.
			if (Security.IsNullOrBad(security))
			{
				return;
			}
			if (!ShouldBroadcastSecuritySelection(selectionSource))
			{
				return;
			}

			// When no selection dispatcher is set, the broadcast is skipped.
			_securitySelectionDispatcher?.Dispatch(
				this,
				security,
				GalvaRia.Interface.Selection.SecuritySelectionScopeKind.Settable,
				selectionSource);
		}

		/// <summary>
		/// 节流滚动请求：用键盘/滚动条/鼠标滚轮展示证券后，延迟请求集中行情
		/// </summary>
		protected void RaiseScrollRequestThrottled(SecuritiesRequestSource source = SecuritiesRequestSource.NotSpecified)
		{
			// 滚动条变化进入滚动预览状态，安排快照请求，并在滚动停止后统一请求。
			if (source == SecuritiesRequestSource.ScrollBarChanged)
			{
				// The first scrollbar change of a gesture resets snapshot coverage; later changes
				// in the same gesture keep it so snapshot requests can build on what is already
				// covered.
				if (!_isScrollGestureActive)
				{
					_isScrollGestureActive = true;
					_activeScrollSnapshotCoverage.Reset();
				}
				_dataProvider.IsScrollPreviewMode = true;
				ScheduleActiveScrollSnapshotRequest();
				// Each scrollbar change reschedules the settle action, so
				// CompleteSettledScrollGesture runs only once the scrollbar has been still, and
				// the debounced path below is not used.
				_scrollSettleAction.Schedule();
				return;
			}

			// Keyboard, wheel and other sources go through the debouncer under one shared key with
			// a 100 ms delay; the request itself is marshalled onto the UI thread when it fires.
			_debouncer.Debounce(
				SCROLL_REQUEST_KEY,
				() => Dispatcher.UIThread.InvokeAsync(() => RaiseComponentRequestSecurities(source)).GetTask(),
				TimeSpan.FromMilliseconds(100));
		}

		private void CompleteSettledScrollGesture()
		{
			// Pending snapshot work is cancelled before the gesture flag is cleared so a late
			// snapshot cannot start a new gesture state.
			CancelActiveScrollSnapshotSchedule();
			_isScrollGestureActive = false;
			// 结束滚动手势时先清除快照覆盖，再发出最终请求。
			_activeScrollSnapshotCoverage.Reset();
			// The final request carries ScrollBarChanged, so it is marked as a scroll request.
			RaiseComponentRequestSecurities(SecuritiesRequestSource.ScrollBarChanged);
		}

		/// <summary>
		/// 向外界请求证券，给其他界面调用异步请求行情时用
		/// </summary>
		protected virtual void RaiseComponentRequestSecurities(SecuritiesRequestSource source = SecuritiesRequestSource.NotSpecified)
		{
			// Calls from other threads repost themselves to the UI thread and return, so the code
			// below always runs on the UI thread.
			if (Dispatcher.UIThread.CheckAccess() == false)
			{
				Dispatcher.UIThread.InvokeAsync(() =>
				{
					RaiseComponentRequestSecurities(source);
				});
				return;
			}

			try
			{
				// Hidden grids issue no request; IsScrollRequest is true only for the
				// ScrollBarChanged source.
				if (this.IsVisible)
				{
					this.RaiseNotifyCustomizedEvent(GalvaRia.Interface.SecurityPaintGrid.PaintGridEventType.GridRequestSecurities, new RequestSecuritiesArgs()
					{
						IsScrollRequest = source == SecuritiesRequestSource.ScrollBarChanged
					});
				}
			}
			catch (Exception ex)
			{
				APMException.AddQuoteExceptionAndLocal(ex, "SecurityPaintGridBaseWidget.RaiseComponentRequestSecurities", "");
			}
		}

		/// <summary>
		/// Computes the text, foreground key and background key for one field and writes them into
		/// cellDataModel. It returns true when the text, either brush key, or a security-name badge
		/// changed, which tells the caller whether the cell needs redrawing.
		/// </summary>
		protected bool UpdateCellData(Security repliedSecurity, CellDataModel cellDataModel, QuoteField field, Dictionary<QuoteField, object?> fieldsDic, RelatedQuotationDefinition def, string? foregroundBrushKey = null)
		{
			bool isTextChanged = false;

			string backDataStyle = string.Empty;
			string realData;
			string dataColor;

			if (field.Equals(QuoteFields.full_code))
			{
				string displayCode = repliedSecurity.Code.ToString();
				// For option and arbitrage markets the original_code from the reply wins;
				// otherwise the code database supplies the display code, and an empty arbitrage
				// lookup keeps Code.
				if (repliedSecurity.Market.IsOption() || repliedSecurity.Market.IsArbitrageMarket())
				{
					fieldsDic.TryGetValue(QuoteFields.original_code, out var origObj);
					string? origCode = origObj?.ValueAsString();
					if (!string.IsNullOrEmpty(origCode))
						displayCode = origCode;
					else if (repliedSecurity.Market.IsOption())
						displayCode = CodeDBManager.GetOptionDisplayCode(repliedSecurity);
					else
					{
						string arbCode = CodeDBManager.GetArbitrageDisplayCode(repliedSecurity);
						if (!string.IsNullOrEmpty(arbCode))
							displayCode = arbCode;
					}
				}
				realData = displayCode;
				dataColor = ResolveSecurityCodeBrushKey(repliedSecurity);
				cellDataModel.CellFormat = CellValueFormat.DefaultValue;
			}
			else if (field.Equals(QuoteFields.security_name))
			{
				var securityNameAppearance = ResolveSecurityNameAppearance(repliedSecurity, def, fieldsDic);
				dataColor = securityNameAppearance.ForegroundBrushKey;
				realData = FieldTextConverter.Convert(repliedSecurity, field, fieldsDic, def.m_format);

				cellDataModel.IsShowMainContractBorder = MainContractClass.Getinstance().IsMainContract(repliedSecurity) && CurrentSecurityGridConfig?.IsFromMainContractPage != true;
				// Badge changes count as a change even when the name text is identical, because
				// badges are drawn in the cell.
				if (!isTextChanged && cellDataModel.SecurityNameNumberBadgeIndex != securityNameAppearance.NumberBadgeIndex)
				{
					isTextChanged = true;
				}
				if (!isTextChanged && !string.Equals(cellDataModel.SecurityNameNoteBadgeText, securityNameAppearance.NoteBadgeText, StringComparison.Ordinal))
				{
					isTextChanged = true;
				}
				cellDataModel.SecurityNameNumberBadgeIndex = securityNameAppearance.NumberBadgeIndex;
				cellDataModel.SecurityNameNoteBadgeText = securityNameAppearance.NoteBadgeText;
				cellDataModel.CellFormat = CellValueFormat.DefaultValue;
			}
			else if (field.Equals(QuoteFields.latest))
			{
				realData = FieldTextConverter.Convert(repliedSecurity, field, fieldsDic, def.m_format);
				dataColor = FieldColorKeyConverter.Convert(repliedSecurity, field, fieldsDic, def.m_color, realData);

                string oldData = cellDataModel.DisplayText;
                // The new formatted text is compared with the previous display text: old "10.5"
                // and new "10.7" give Brush.DataRise10, a drop gives Brush.DataFall10, and
                // near-equal values give no background. If either side fails to parse, such as
                // "--", the background stays empty and SourceData is kept.
                if (double.TryParse(realData, out var decOld1) && double.TryParse(oldData, out var decNew1))
                {
					backDataStyle = MathHelper.ApproximatelyEqualTo(decOld1, decNew1) ? string.Empty : (decOld1 > decNew1 ? "Brush.DataRise10" : "Brush.DataFall10");
					// 保存原始数字到 CellDataModel
					cellDataModel.SourceData = decOld1;
                }
				cellDataModel.IsUnderLine = false;
				// The background timer is reset on every latest-price update so the highlight
				// starts over.
				cellDataModel.ResetBackgroundTimer();
				cellDataModel.CellFormat = CellValueFormat.HighlightValue;
			}
            else if (field.Equals(QuoteFields.ArbitrageExp))
            {
                realData = DiyArbitrageContractManager.TryGetInFixShowTip(repliedSecurity);
				dataColor = FieldColorKeyConverter.Convert(repliedSecurity, field, fieldsDic, def.m_color, realData);
            }
            else if (field.Equals(QuoteFields.futures_spot_price))
            {
                // The spot price is injected into fieldsDic before formatting because the
                // converters read the value from that dictionary.
                fieldsDic[QuoteFields.futures_spot_price] = SpotDataManager.Instance.GetFuturesConvertPrice(repliedSecurity.Code.ToString());
                realData = FieldTextConverter.Convert(repliedSecurity, field, fieldsDic, def.m_format);
                dataColor = FieldColorKeyConverter.Convert(repliedSecurity, field, fieldsDic, def.m_color, realData);
            }
            else if (field.Equals(QuoteFields.futures_price_diff))
            {
                // The difference is latest minus converted spot, so 3500 and 3480 give 20. Without
                // a latest value in this reply the previous display text is kept.
                if (fieldsDic.TryGetValue(QuoteFields.latest, out object? val))
                {
                    double spotprice = SpotDataManager.Instance.GetFuturesConvertPrice(repliedSecurity.Code.ToString());
                    fieldsDic[QuoteFields.futures_price_diff] = val.ValueAsDouble() - spotprice;
                    realData = FieldTextConverter.Convert(repliedSecurity, field, fieldsDic, def.m_format);
                }
                else
                {
                    realData = cellDataModel.DisplayText;
                }
                dataColor = FieldColorKeyConverter.Convert(repliedSecurity, field, fieldsDic, def.m_color, realData);
            }
            else if (field.Equals(QuoteFields.MiniTrend))
            {
                // The mini trend column has no text and a transparent foreground.
                realData = string.Empty;
                dataColor = "Brush.Transparent";
            }
            else
			{
				realData = FieldTextConverter.Convert(repliedSecurity, field, fieldsDic, def.m_format);
				dataColor = FieldColorKeyConverter.Convert(repliedSecurity, field, fieldsDic, def.m_color, realData);
				// Missing, DBNull, bad, "--" or empty values and string-typed formats fall back to
				// DefaultValue; numeric values keep their format and store the raw number in
				// SourceData.
				if (fieldsDic.TryGetValue(field, out var obj) && obj != DBNull.Value)
				{
					if (obj.IsBad() || obj.ValueAsString() == "--" || obj.ValueAsString() == "")
					{
						cellDataModel.CellFormat = CellValueFormat.DefaultValue;
					}
					else if (def.m_format == FieldValueFormat.StringFormat || def.m_format == FieldValueFormat.ActiveType)
					{
						cellDataModel.CellFormat = CellValueFormat.DefaultValue;
					}
					else
					{
						var val = obj.ValueAsDouble();
						// 保留原始数字
						cellDataModel.SourceData = val;
					}
				}
				else
				{
					cellDataModel.CellFormat = CellValueFormat.DefaultValue;
				}
			}

			if (realData != cellDataModel.DisplayText)
			{
				isTextChanged = true;
			}

			// The colour check compares the computed colour, not a foregroundBrushKey override.
			if (!isTextChanged && !dataColor.Equals(cellDataModel.ForegroundBrushKey))
			{
				isTextChanged = true;
			}

			if (!isTextChanged && !backDataStyle.Equals(cellDataModel.BackgroundBrushKey))
			{
				isTextChanged = true;
			}

			// AdjustCellData runs after the change checks, so its edits to backDataStyle are
			// stored but do not affect the returned flag.
			AdjustCellData(cellDataModel, field, ref backDataStyle);

			cellDataModel.DisplayText = realData;
			// 指定了前景色时优先使用指定的前景色
			cellDataModel.ForegroundBrushKey = string.IsNullOrEmpty(foregroundBrushKey) ? dataColor : foregroundBrushKey;
			cellDataModel.BackgroundBrushKey = backDataStyle;
			return isTextChanged;
		}

		/// <summary>
		/// A non-null explicit list is used even if empty, otherwise the displayed securities are
		/// used; bad entries are dropped and duplicates removed by Security equality, so [A, A,
		/// Bad, B] becomes [A, B].
		/// </summary>
		internal static List<Security> SelectRealtimeSubscriptionSecurities(IEnumerable<Security>? displayedSecurities, IEnumerable<Security>? explicitSecurities = null)
		{
			return (explicitSecurities ?? displayedSecurities ?? Enumerable.Empty<Security>())
				.Where(security => !Security.IsNullOrBad(security))
				.Distinct()
				.ToList();
		}
	}
}
