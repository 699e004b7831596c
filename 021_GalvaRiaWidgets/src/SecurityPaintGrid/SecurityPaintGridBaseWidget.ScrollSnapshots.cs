/*
 * Handles keyboard page-scroll selection for the security paint grid and the helpers that plan
 * scroll-time quote snapshots. A keyboard page move works out the target security from the local
 * list, or from the cached full list when the local one is empty, stores it as a pending selection
 * and publishes it right away as a page-internal selection. When ranking is done on the server
 * side, the target is only marked, and is resolved by visible row once the provider's OrderBegin
 * matches the committed page. The planner, scheduler and coverage types are self-contained: they
 * track the prefetch window, work out a throttle delay, and record per security which field IDs
 * are already covered, so that missing fields are batched into grouped requests.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.ComponentModel;
using GalvaRia.Business.Layout;
using System.Linq;
using GalvaRia.CompositeControl;
using GalvaRia.Util;
using GalvaRia.Business.BasisAndSpot;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Http;
using GalvaRia.Interface;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.Selection;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Trade;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
	public partial class SecurityPaintGridBaseWidget : Widget, ISecurityGrid, ISecuritySettable, ISecuritySelectionReceiver, ISecurityGridSelectionInterface
		, ISecurityGridViewInterface, ISecurityGridScrollBar,
		ISecurityGridFirstRowScroll, ISecurityGridEventNotifier, IDisposable,IBoardTypeSettable,
		IPaintGridBusinessConfig,IQuoteTableActions
	{
		/// <summary>
		/// Programmatic selected row updates must not bubble as SelfUserSelected.
		/// The order-entry admission rule treats SelfUserSelected as a real user selection intent.
		/// </summary>
		private void SetSelectedRowIndexWithSource(int rowIndex, bool needReplot, SecuritySelectionSource selectionSource)
		{
			// The selection source is passed through unchanged, so the panel can tell programmatic
			// selections from user ones.
			_dataGridPanel.SetSelectedRowIndex(rowIndex, needReplot, selectionSource);
		}

		/// <summary>
		/// Keyboard page scrolling must know the definite target commodity before the
		/// new page arrives. Without this pre-marker, a quote update for the
		/// previously selected row can reapply the old selection and blink/rebound.
		/// </summary>
		private void PrepareKeyboardScrollSelection(int targetOrderBegin, int targetVisibleRowIndex)
		{
			// Negative row indices are clamped to 0, so both the lookup and the stored
			// _selectedIndex stay non-negative.
			var safeVisibleRowIndex = Math.Max(0, targetVisibleRowIndex);
			var targetSecurity = ResolveKeyboardScrollTargetSecurity(
				targetOrderBegin,
				safeVisibleRowIndex);

			// No security at the target slot (an empty source or an index past its end) clears any
			// pending marker and stores BadSecurity, so no stale security can be reapplied; the
			// row index is still recorded.
			if (Security.IsNullOrBad(targetSecurity))
			{
				ClearPendingKeyboardScrollSelection();
				_selectedFirstSecurity = Security.BadSecurity;
				_selectedIndex = safeVisibleRowIndex;
				return;
			}

			// The pending security is non-null here, so TryResolveDeferredKeyboardScrollSelection
			// ignores this marker; that method only handles the deferred form.
			_pendingKeyboardScrollSelection = targetSecurity;
			_pendingKeyboardScrollOrderBegin = targetOrderBegin;
			_pendingKeyboardScrollVisibleIndex = safeVisibleRowIndex;
			_selectedFirstSecurity = targetSecurity;
			_selectedIndex = safeVisibleRowIndex;
			// The selection is published before the new page arrives, so quote updates for the old
			// row no longer match the current selection.
			PublishKeyboardScrollSelection(targetSecurity, safeVisibleRowIndex);
		}

		/// <summary>
		/// Column ranking now queries the whole current list and returns
		/// the first localPageSize fields to the grid.  In that case the local
		/// keyboard page is no longer the authoritative source for the clicked
		/// security; consult the ranked full list once the response is committed.
		/// </summary>
		private bool RequiresDeferredKeyboardScrollSelection()
		{
			// True only when a local list exists, the grid is column-sortable, a sort field is set
			// (FieldID not 0), and that field is not among the locally sortable fields, meaning
			// ranking happens on the provider side.
			return LocalSecurities != null
				   && LocalSecurities.Count > 0
				   && ColumnSortable
				   && _dataProvider.SortField.FieldID != 0
				   && !_dataProvider.LocalSortFields.Contains(_dataProvider.SortField);
		}

		private void PrepareDeferredKeyboardScrollSelection(int targetOrderBegin, int targetVisibleRowIndex)
		{
			// A null security together with a valid OrderBegin and row is the deferred marker that
			// TryResolveDeferredKeyboardScrollSelection looks for.
			_pendingKeyboardScrollSelection = null;
			_pendingKeyboardScrollOrderBegin = targetOrderBegin;
			_pendingKeyboardScrollVisibleIndex = Math.Max(0, targetVisibleRowIndex);
		}

		/// <summary>
		/// Selects the first non-empty row of the freshly committed page. In
		/// sorted order, displayed index and fixed global order differ; the
		/// target cannot be resolved until OrderBegin/LocalSecurities are updated.
		/// </summary>
		private bool TryResolveDeferredKeyboardScrollSelection(
			List<Security> displayedSecurities)
		{
			// Returns false and keeps the marker when the marker is not in deferred form or is
			// unset, when the provider's OrderBegin does not yet equal the target page, or when
			// nothing is displayed.
			if (!Security.IsNullOrBad(_pendingKeyboardScrollSelection)
				|| _pendingKeyboardScrollOrderBegin < 0
				|| _pendingKeyboardScrollVisibleIndex < 0
				|| _pendingKeyboardScrollOrderBegin != _dataProvider.OrderBegin
				|| displayedSecurities == null
				|| displayedSecurities.Count == 0)
			{
				return false;
			}

			// The row is copied before the marker is cleared. The marker is consumed even if the
			// row then proves invalid, so a deferred selection is attempted at most once.
			var visibleRowIndex = _pendingKeyboardScrollVisibleIndex;
			ClearPendingKeyboardScrollSelection();
			if (visibleRowIndex >= displayedSecurities.Count
				|| Security.IsNullOrBad(displayedSecurities[visibleRowIndex]))
			{
				return false;
			}

			// The replot is requested because the row is selected after the page has already been
			// drawn.
			SetSelectedRowIndexWithSource(
				visibleRowIndex,
				true,
				SecuritySelectionSource.PageInternalSelection);
			return true;
		}

		/// <summary>
		/// Keyboard navigation deliberately does not pass through the original
		/// cell-single-click SelectSecurity transaction. Publish the same two
		/// result instances so scrolling follows do not rebuild the target row as
		/// an external selection.
		/// </summary>
		private void PublishKeyboardScrollSelection(
			Security targetSecurity,
			int targetVisibleRowIndex)
		{
			// Bad or null targets publish nothing, so listeners never receive an empty selection.
			if (Security.IsNullOrBad(targetSecurity))
			{
				return;
			}

			// The same single-element array feeds the selection state and the event list, so both
			// report the same security at the same visible row.
			var selectedSecurities = new[] { targetSecurity };
			SyncSelectionState(
				new[] { targetVisibleRowIndex },
				selectedSecurities,
				false);
			SecuritySelectionChanged?.Invoke(
				this,
				new SelectedSecuritiesArgs(
					selectedSecurities.ToList(),
					targetVisibleRowIndex,
					SecuritySelectionSource.PageInternalSelection));
			CheckCastSecurity(targetSecurity, SecuritySelectionSource.PageInternalSelection);
		}

		private Security ResolveKeyboardScrollTargetSecurity(
			int targetOrderBegin,
			int targetVisibleRowIndex)
		{
			var sourceList = ResolveKeyboardScrollSourceList();
			if (sourceList == null || sourceList.Count <= 0)
			{
				return null;
			}

			// Target index is page start plus visible row. For example, OrderBegin 40 and row 3
			// give index 43; if the source holds only 43 items, the result is null.
			var securityIndex = targetOrderBegin + Math.Max(0, targetVisibleRowIndex);
			return securityIndex >= 0 && securityIndex < sourceList.Count
				? sourceList[securityIndex]
				: null;
		}

		private IReadOnlyList<Security> ResolveKeyboardScrollSourceList()
		{
			// The local list is used only when it is non-empty; otherwise the cached full list is
			// used, which may be null. The caller handles that case.
			return LocalSecurities != null && LocalSecurities.Count > 0
				? LocalSecurities
				: _cachedFullSecurityList;
		}

		private void TraceOptionTSelection(string message)
		{
			// Logging happens only for widgets whose DisplayName starts with the fixed prefix,
			// using an ordinal comparison; for all other widgets it does nothing.
			if (string.IsNullOrEmpty(DisplayName) ||
				!DisplayName.StartsWith("T形报价", StringComparison.Ordinal))
				return;
			LogHelper.Quote.LogInfo("[SPG-Selection][" + DisplayName + "] " + message);
		}
		#region 向栅格订阅更多信息
		
		/// <summary>
		/// Nine option analytics fields, frozen for read-only lookup by field ID.
		/// </summary>
		private static readonly FrozenSet<uint> OptionArgumentFieldIds = new HashSet<uint>
		{
			QuoteFields.implied_volatility.FieldID,
			QuoteFields.history_volatility.FieldID,
			QuoteFields.real_lever_ratio.FieldID,
			QuoteFields.theory_price.FieldID,
			QuoteFields.delta.FieldID,
			QuoteFields.gamma.FieldID,
			QuoteFields.rho.FieldID,
			QuoteFields.theta.FieldID,
			QuoteFields.vega.FieldID
		}.ToFrozenSet();

		/// <summary>
		/// The same nine field IDs plus four more (lever_ratio, maturity_premia, inner_value,
		/// time_value), 13 in all.
		/// </summary>
		private static readonly FrozenSet<uint> OptionalInitialOptionFieldIds = new HashSet<uint>
		{
			QuoteFields.implied_volatility.FieldID,
			QuoteFields.history_volatility.FieldID,
			QuoteFields.real_lever_ratio.FieldID,
			QuoteFields.theory_price.FieldID,
			QuoteFields.delta.FieldID,
			QuoteFields.gamma.FieldID,
			QuoteFields.rho.FieldID,
			QuoteFields.theta.FieldID,
			QuoteFields.vega.FieldID,
			QuoteFields.lever_ratio.FieldID,
			QuoteFields.maturity_premia.FieldID,
			QuoteFields.inner_value.FieldID,
			QuoteFields.time_value.FieldID
		}.ToFrozenSet();

		/// <summary>
		/// A unique object whose only meaning is its reference identity, so it cannot collide with
		/// any real quote value.
		/// </summary>
		private static readonly object ExplicitQuoteFieldClear = new();

		private enum ScrollSnapshotPhase
		{
			None,
			Active,
			Settled,
			ColumnsSettled
		}


		#endregion
    }

    /// <summary>
    /// Complete-snapshot window state. Duplicated electron callbacks can repeat
    /// the same page; repeated data is not evidence that a scroll event occurred.
    /// </summary>
    internal readonly struct SnapshotPrefetchState
    {
        /// <summary>
        /// Normalizes its inputs: any negative direction becomes -1 and zero or positive becomes 1.
        /// Extra pages are clamped to 1..MaximumExtraPageCount, so 0 becomes 1 and 5 becomes 2.
        /// </summary>
        internal SnapshotPrefetchState(
            int orderBegin,
            int direction,
            int extraPageCount)
        {
            OrderBegin = orderBegin;
            Direction = direction < 0 ? -1 : 1;
            ExtraPageCount = Math.Clamp(extraPageCount, 1, SnapshotRequestPlanner.MaximumExtraPageCount);
        }

        internal int OrderBegin { get; }

        internal int Direction { get; }

        internal int ExtraPageCount { get; }
    }

    /// <summary>
    /// Pure scheduler rules separated for deterministic regression testing.
    /// These helpers never touch QuoteService or strategy connections.
    /// </summary>
    internal static class SnapshotRequestPlanner
    {
        internal const int MaximumExtraPageCount = 2;

        internal static SnapshotPrefetchState ResolveState(
            SnapshotPrefetchState previousState,
            int currentOrderBegin,
            int pageSize,
            bool isScrollRequest)
        {
            // A page size of 0 or less is treated as 1 for the crossed-page test.
            var safePageSize = Math.Max(1, pageSize);
            // An OrderBegin below zero means there is no history. A non-scroll request at a
            // different position also restarts the window as one page forward.
            if (previousState.OrderBegin < 0 ||
                (!isScrollRequest && currentOrderBegin != previousState.OrderBegin))
            {
                return new SnapshotPrefetchState(currentOrderBegin, 1, 1);
            }

            // A non-scroll request at the same position, or a scroll that did not move (such as a
            // repeated callback), leaves the state unchanged.
            if (!isScrollRequest || currentOrderBegin == previousState.OrderBegin)
            {
                return previousState;
            }

            // Computed in long to avoid overflow. With previous 100, current 60 and page 20, the
            // distance 40 exceeds 20, giving direction -1 and 2 extra pages. With previous 100 and
            // current 120, the distance 20 does not exceed 20, giving direction 1 and 1 extra
            // page.
            var crossedPage = Math.Abs((long)currentOrderBegin - previousState.OrderBegin) > safePageSize;
            var direction = currentOrderBegin < previousState.OrderBegin ? -1 : 1;
            return new SnapshotPrefetchState(
                currentOrderBegin,
                direction,
                crossedPage ? MaximumExtraPageCount : 1);
        }

        internal static List<Security> BuildRequestSecurities(
            IReadOnlyList<Security> visibleSecurities,
            IReadOnlyList<Security> orderedSource,
            int orderBegin,
            int pageSize,
            SnapshotPrefetchState state)
        {
            // A null visible list becomes empty, and the method then returns an empty list.
            var visible = visibleSecurities?.ToList() ?? new List<Security>();
            var requestSecurities = new List<Security>(visible.Count);
            var seenSecurities = new HashSet<Security>();
            foreach (var security in visible)
            {
                // Duplicates keep their first occurrence; the set also keeps prefetched items from
                // repeating visible ones.
                if (seenSecurities.Add(security))
                {
                    requestSecurities.Add(security);
                }
            }

            // If duplicates were dropped, visible slots no longer map one-to-one onto the source,
            // so only the visible securities are returned.
            var visibleSlotsAreExact = requestSecurities.Count == visible.Count;
            // The visible page must fit inside the source starting at orderBegin; otherwise no
            // prefetch is added.
            if (visible.Count == 0 ||
                !visibleSlotsAreExact ||
                orderedSource == null ||
                pageSize <= 0 ||
                orderBegin < 0 ||
                orderBegin > orderedSource.Count - visible.Count)
            {
                return requestSecurities;
            }

            // The visible page is the authority. Prefetch never displaces or
            // reorders visible slots and silently disappears if the order source
            // has changed underneath an asynchronous request.
            for (var index = 0; index < visible.Count; index++)
            {
                if (!EqualityComparer<Security>.Default.Equals(
                        visible[index],
                        orderedSource[orderBegin + index]))
                {
                    return requestSecurities;
                }
            }

            // Computed in long so that pageSize times ExtraPageCount cannot overflow int.
            var extraLength = (long)pageSize * state.ExtraPageCount;
            int startIndex;
            int count;
            if (state.Direction < 0)
            {
                // Backward example: orderBegin 30, page 20 and 2 extra pages give a length of 40;
                // the start is max(0, -10) = 0 and the count is 30, so source items 0..29 are
                // added.
                startIndex = (int)Math.Max(0L, orderBegin - extraLength);
                count = orderBegin - startIndex;
            }
            else
            {
                // Forward example: orderBegin 30, 20 visible, a source of 100 and a length of 40
                // give a start of 50 and a count of min(40, 50) = 40, so items 50..89 are added.
                // At the end of the source the count is 0.
                startIndex = orderBegin + visible.Count;
                count = (int)Math.Min(extraLength, orderedSource.Count - startIndex);
            }

            for (var index = 0; index < count; index++)
            {
                var security = orderedSource[startIndex + index];
                if (seenSecurities.Add(security))
                {
                    requestSecurities.Add(security);
                }
            }

            return requestSecurities;
        }

        /// <summary>
        /// Realtime subscriptions stay secondary while active scroll, explicit
        /// scroll requests or column settlement is intentionally outstanding.
        /// </summary>
        internal static bool ShouldRequestCompleteSnapshot(
            bool forceRealtimeRequest,
            bool isScrollRequest)
        {
            // Either flag alone makes a complete snapshot required; the result is false only when
            // both are false.
            return forceRealtimeRequest || isScrollRequest;
        }
    }
    internal static class ScrollSnapshotRequestScheduler
    {
        internal static int CalculateDelayMilliseconds(
            long? lastRequestTick,
            long currentTick,
            int minimumIntervalMilliseconds)
        {
            // Ticks are compared directly against the millisecond interval, which is at least 1.
            var safeInterval = Math.Max(1, minimumIntervalMilliseconds);
            // With no earlier request, or a current tick behind the last one, the full interval is
            // returned. With interval 200, last tick 1000 and current tick 1150, the delay is 50;
            // at 1300 it is 0.
            if (lastRequestTick == null || currentTick < lastRequestTick.Value)
            {
                return safeInterval;
            }

            var elapsed = currentTick - lastRequestTick.Value;
            return elapsed >= safeInterval
                ? 0
                : (int)(safeInterval - elapsed);
        }
    }
    /// <summary>
    /// Remembers which securities are covered by the active complete-quote
    /// subscription. The grid scroll pipeline consumes
    /// <see cref="GetMissingRequests"/> to skip securities that already
    /// have every optional static field cached and to issue targeted compensating
    /// queries for the few securities whose preferred snapshot failed in a rolling
    /// scroll pipeline.
    /// </summary>
    internal sealed class ActiveScrollSnapshotCoverage
    {
        /// <summary>
        /// True only when every security is non-bad and recorded with every required field ID. Null
        /// or empty inputs, or fields that are all null or bad, give false.
        /// </summary>
        internal bool Covers(
            IReadOnlyList<Security> securities,
            IReadOnlyList<QuoteField> fields)
        {
            if (securities == null || securities.Count == 0 || fields == null || fields.Count == 0)
            {
                return false;
            }

            var requiredFieldIds = fields
                .Where(field => field != null && !field.IsBad)
                .Select(field => field.FieldID)
                .ToHashSet();
            if (requiredFieldIds.Count == 0)
            {
                return false;
            }

            // All reads and writes of the map happen under _gate, so the map can be shared across
            // threads.
            lock (_gate)
            {
                foreach (var security in securities)
                {
                    if (Security.IsNullOrBad(security) ||
                        !_fieldIdsBySecurity.TryGetValue(security, out var coveredFields))
                    {
                        return false;
                    }

                    foreach (var fieldId in requiredFieldIds)
                    {
                        if (!coveredFields.Contains(fieldId))
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Adds the valid field IDs to each non-bad security's set, merging with what is already
        /// recorded; nothing is ever removed except by Reset.
        /// </summary>
        internal void Record(IReadOnlyList<Security> securities, IReadOnlyList<QuoteField> fields)
        {
            if (securities == null || fields == null)
            {
                return;
            }

            var fieldIds = fields
                .Where(field => field != null && !field.IsBad)
                .Select(field => field.FieldID)
                .ToHashSet();
            if (fieldIds.Count == 0)
            {
                return;
            }

            lock (_gate)
            {
                foreach (var security in securities)
                {
                    if (Security.IsNullOrBad(security))
                    {
                        continue;
                    }

                    if (!_fieldIdsBySecurity.TryGetValue(security, out var coveredFields))
                    {
                        coveredFields = new HashSet<uint>();
                        _fieldIdsBySecurity.Add(security, coveredFields);
                    }

                    coveredFields.UnionWith(fieldIds);
                }
            }
        }

        /// <summary>
        /// Only fields whose value isMissing rejects are counted as covered. A security in the
        /// reply gets an entry even if all its values were missing.
        /// </summary>
        internal void RecordReply(
            Dictionary<Security, Dictionary<QuoteField, object>> reply,
            Func<object, bool> isMissing)
        {
            if (reply == null)
            {
                return;
            }

            lock (_gate)
            {
                foreach (var (security, quotes) in reply)
                {
                    if (!_fieldIdsBySecurity.TryGetValue(security, out var coveredFields))
                    {
                        coveredFields = new HashSet<uint>();
                        _fieldIdsBySecurity.Add(security, coveredFields);
                    }

                    foreach (var (field, value) in quotes)
                    {
                        if (!isMissing(value))
                        {
                            coveredFields.Add(field.FieldID);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Groups securities by their exact list of missing fields. For example, A and B both
        /// missing delta and gamma, and C missing vega, yield two requests: {A,B} with delta and
        /// gamma, and {C} with vega.
        /// </summary>
        internal IReadOnlyCollection<(List<Security> Securities, List<QuoteField> Fields)> GetMissingRequests(
            IReadOnlyList<Security> securities,
            IReadOnlyList<QuoteField> fields)
        {
            var grouped = new Dictionary<string, (List<Security> Securities, List<QuoteField> Fields)>(StringComparer.Ordinal);

            lock (_gate)
            {
                foreach (var security in securities)
                {
                    // An unrecorded security leaves coveredFields null, so every requested field
                    // counts as missing.
                    _fieldIdsBySecurity.TryGetValue(security, out var coveredFields);
                    var missingFields = fields
                        .Where(field => coveredFields?.Contains(field.FieldID) != true)
                        .Distinct()
                        .ToList();
                    if (missingFields.Count == 0)
                    {
                        continue;
                    }

                    // The key joins FieldID:FieldTradeClass pairs in the order of the fields list,
                    // so the same set in a different order forms a separate group.
                    var key = string.Join(",", missingFields.Select(field => $"{field.FieldID}:{field.FieldTradeClass}"));
                    if (!grouped.TryGetValue(key, out var request))
                    {
                        request = (new List<Security>(), missingFields);
                        grouped.Add(key, request);
                    }

                    request.Securities.Add(security);
                }
            }

            return grouped.Values;
        }

        /// <summary>
        /// Clears every recorded coverage, so the next Covers call returns false until Record or
        /// RecordReply runs again.
        /// </summary>
        internal void Reset()
        {
            lock (_gate)
            {
                _fieldIdsBySecurity.Clear();
            }
        }

        private readonly object _gate = new();
        /// <summary>
        /// Maps each security to the field IDs known to be covered; guarded by _gate.
        /// </summary>
        private readonly Dictionary<Security, HashSet<uint>> _fieldIdsBySecurity = new();
    }
}
