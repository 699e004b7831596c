/*
 * Keeps one formula-result store per calendar day for multi-day chart mode, each created on first
 * request. Main-chart results stay in the store's own dictionary. Sub-chart results pass straight
 * to the sub-chart manager, tagged with the store's day.
 */
using System;
using System.Collections.Generic;

namespace GalvaRia.Widgets.Chart {
    public partial class TrendDrawingControl {
        private readonly Dictionary<DateTime, MultiDayFormulaResultCache> _multiDayFormulaResultCaches = new();

        /// <summary>
        /// The per-day store of formula results in multi-day mode. Sub-chart results go to the
        /// sub-chart manager, which the multi-day renderer reads them from.
        /// </summary>
        internal MultiDayFormulaResultCache GetOrCreateMultiDayFormulaResultCache(DateTime date) {
            // Only the day part is the key, so 09:30 and 14:00 on the same date return the same
            // store.
            date = date.Date;
            if (!_multiDayFormulaResultCaches.TryGetValue(date, out var cache)) {
                cache = new MultiDayFormulaResultCache(this, date);
                _multiDayFormulaResultCaches[date] = cache;
            }
            return cache;
        }

        internal sealed class MultiDayFormulaResultCache {
            private readonly TrendDrawingControl _owner;
            private readonly DateTime _date;
            private readonly Dictionary<string, FormulaResult> _mainResults = new();

            internal MultiDayFormulaResultCache(TrendDrawingControl owner, DateTime date) {
                _owner = owner;
                _date = date;
            }

            public IReadOnlyDictionary<string, FormulaResult> MainResults => _mainResults;

            /// <summary>
            /// A later result for the same indicator id replaces the earlier one for that day.
            /// </summary>
            public void SetMainResult(string indicatorId, FormulaResult result) => _mainResults[indicatorId] = result;

            public void SetSubResult(string indicatorId, FormulaResult result)
                => _owner._subChartManager.SetMultipleDayResult(indicatorId, _date, result, true);
        }
    }
}
