/*
 * Presents a single CandleDataSource to chart consumers through several provider interfaces.
 * Candles, security, period, count, last raw time and pre-close are read from the source on every
 * access and never cached. Hover index, visible start, display type and right status are plain
 * state that callers set on this object. HoveredCandle combines that state with the candles
 * through CandleDisplayValueResolver, so under Average display it yields a smoothed candle rather
 * than the stored one.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;
using GalvaRia.Widgets.Chart.Features.CandleCommodity;

namespace GalvaRia.Widgets.Chart
{
    public class CandleDataContext : ICandleDataProvider, IChartDataProvider, ICandleCountdownDataProvider, ICandleAdjustmentDataProvider, IChartFeatureProviderAccessor
    {
        private readonly CandleDataSource _dataSource;

        public CandleDataContext(CandleDataSource dataSource)
        {
            _dataSource = dataSource;
        }

        public IReadOnlyList<CandleItem> Candles => _dataSource.Candles;

        public Security CurrentSecurity => _dataSource.Security;

        public Period CurrentPeriod => _dataSource.Period;

        public int ItemCount => _dataSource.Count;

        public DateTime LastRawCandleTime => _dataSource.LastRawCandleTime;

        public double PreClose => _dataSource.PreClose;

        public CandleItem? GetCandleAtIndex(int index) => _dataSource[index];

        public int? HoveredIndex { get; set; }

        public int VisibleStartIndex { get; set; }

        public CandleDisplayType DisplayType { get; set; }

        public RightStatus CurrentRightStatus { get; set; }

        /// <summary>
        /// Null when nothing is hovered or the index is outside the candle list; otherwise the
        /// resolved candle is rebuilt on each read from the current HoveredIndex, VisibleStartIndex
        /// and DisplayType.
        /// </summary>
        public CandleItem? HoveredCandle
        {
            get
            {
                if (!HoveredIndex.HasValue) return null;
                return CandleDisplayValueResolver.Resolve(
                    _dataSource.Candles,
                    HoveredIndex.Value,
                    VisibleStartIndex,
                    DisplayType);
            }
        }

        /// <summary>
        /// Dispatches on the exact requested type. A commodity indicator request gets the shared
        /// CandleCommodityDataManager instance (null if it is not a T), a countdown request gets
        /// this object, and every other type, including interfaces this class implements, gets
        /// null.
        /// </summary>
        public T? GetFeatureProvider<T>() where T : class
        {
            if (typeof(T) == typeof(ICandleCommodityIndicatorDataProvider))
            {
                return CandleCommodityDataManager.Instance as T;
            }

            if (typeof(T) == typeof(ICandleCountdownDataProvider))
            {
                return this as T;
            }

            return null;
        }
    }
}
