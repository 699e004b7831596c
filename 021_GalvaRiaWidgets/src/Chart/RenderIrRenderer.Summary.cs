/*
 * Declares the data one render pass collects. A frame object holds the time index lookup, styles,
 * raw objects, areas, series items, and per-source suppression and circle colours. Small records
 * describe candles, candle style groups, labels and trade markers. A trade marker group is built
 * from one marker and then takes further texts while keeping that first marker's prices and side.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;

namespace GalvaRia.Widgets.Chart;

internal sealed partial class RenderIrRenderer
{
    private sealed class RenderIrRenderFrame
    {
        public Dictionary<string, int> TimeIndexMap { get; init; } =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Style keys match ignoring case, so "Main" and "main" address one entry, while the time
        /// keys above compare ordinally.
        /// </summary>
        public Dictionary<string, JsonElement> Styles { get; init; } =
            new(StringComparer.OrdinalIgnoreCase);
        public List<JsonElement> Objects { get; init; } = [];
        public List<RenderIrAreaState> Areas { get; init; } = [];
        public List<SeriesRenderItem> SeriesItems { get; init; } = [];
        public HashSet<int> SuppressedSeriesSourceIndexes { get; init; } = [];
        /// <summary>
        /// Unlike the other collections, this one has a setter and can be replaced after the frame
        /// is built.
        /// </summary>
        public Dictionary<int, string> SarCircleColorBySourceId { get; set; } = [];
    }

    private readonly record struct CandleItem(
        int Index,
        double Open,
        double High,
        double Low,
        double Close,
        string UpColorKey,
        string DownColorKey,
        string EqualColorKey,
        string CandleStyleKey,
        bool Filled);

    private readonly record struct CandleStyleBucket(
        string CandleStyleKey,
        string UpColorKey,
        string DownColorKey,
        string EqualColorKey,
        bool Filled);

    private readonly record struct LabelItem(
        int Index,
        double OffsetBars,
        double YValue,
        string Text,
        string TextColorKey,
        double TextSize,
        string TextAlign,
        string TextValign)
    {
        /// <summary>
        /// Always non-negative, so a YValue of -12.5 gives 12.5.
        /// </summary>
        public double PriceValue => Math.Abs(YValue);
    }

    private readonly record struct TradeMarkerItem(
        int Index,
        double High,
        double Low,
        bool IsBuy,
        string Text);

    private sealed class TradeMarkerGroup
    {
        /// <summary>
        /// Rejects repeated texts while Texts keeps the accepted ones in arrival order.
        /// </summary>
        private readonly HashSet<string> _texts = new(StringComparer.Ordinal);

        /// <summary>
        /// Index, prices and side come only from this first item, and later items add texts through
        /// AddText.
        /// </summary>
        public TradeMarkerGroup(TradeMarkerItem item)
        {
            Index = item.Index;
            High = item.High;
            Low = item.Low;
            IsBuy = item.IsBuy;
            AddText(item.Text);
        }

        public int Index { get; }
        public double High { get; }
        public double Low { get; }
        public bool IsBuy { get; }
        public List<string> Texts { get; } = [];

        /// <summary>
        /// Matching is ordinal and case-sensitive, so adding "A", "B", "A" leaves Texts as ["A",
        /// "B"], while "a" would be kept as a separate entry.
        /// </summary>
        public void AddText(string text)
        {
            if (_texts.Add(text))
            {
                Texts.Add(text);
            }
        }
    }
}
