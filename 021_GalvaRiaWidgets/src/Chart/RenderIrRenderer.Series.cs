/*
 * Gives the series render item value equality by comparing thirteen members in turn, and a
 * Deconstruct that returns those same thirteen members in the same order.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.Model.Monitor;
using GalvaRia.UI.Style;

namespace GalvaRia.Widgets.Chart;

internal sealed partial class RenderIrRenderer
{
    private readonly partial struct SeriesRenderItem : IEquatable<SeriesRenderItem>
    {
        /// <summary>
        /// Boxed comparisons go through the typed overload, and any object that is not a
        /// SeriesRenderItem, including null, gives false.
        /// </summary>
        public override bool Equals(object? obj)
        {
            return obj is SeriesRenderItem other && Equals(other);
        }

        public bool Equals(SeriesRenderItem other)
        {
            // Values is a double?[], and the default comparer checks arrays by reference, so two
            // items holding separate arrays with equal contents are unequal. The nullable history
            // members are equal when both are null and otherwise use their own Equals.
            return EqualityComparer<string>.Default.Equals(PlotId, other.PlotId)
                && EqualityComparer<double?[]>.Default.Equals(Values, other.Values)
                && EqualityComparer<int>.Default.Equals(ValueCount, other.ValueCount)
                && EqualityComparer<int>.Default.Equals(StartIndex, other.StartIndex)
                && EqualityComparer<int>.Default.Equals(SourceIndex, other.SourceIndex)
                && EqualityComparer<int>.Default.Equals(FieldIndex, other.FieldIndex)
                && EqualityComparer<IndicatorDrawType>.Default.Equals(DrawType, other.DrawType)
                && EqualityComparer<string>.Default.Equals(ColorKey, other.ColorKey)
                && EqualityComparer<bool>.Default.Equals(IsDashed, other.IsDashed)
                && EqualityComparer<int>.Default.Equals(LineWidth, other.LineWidth)
                && EqualityComparer<int>.Default.Equals(ValueOffset, other.ValueOffset)
                && EqualityComparer<SeriesHistorySignature?>.Default.Equals(HistorySignature, other.HistorySignature)
                && EqualityComparer<SeriesHistoryCache?>.Default.Equals(HistoryCache, other.HistoryCache);
        }

        /// <summary>
        /// Enables positional unpacking such as var (plotId, values, count, ...) = item, with the
        /// out parameters in the same order as the equality checks.
        /// </summary>
        public void Deconstruct(
            out string PlotId,
            out double?[] Values,
            out int ValueCount,
            out int StartIndex,
            out int SourceIndex,
            out int FieldIndex,
            out IndicatorDrawType DrawType,
            out string ColorKey,
            out bool IsDashed,
            out int LineWidth,
            out int ValueOffset,
            out SeriesHistorySignature? HistorySignature,
            out SeriesHistoryCache? HistoryCache)
        {
            // Each out parameter has the same name as a member, so this. is needed to read the
            // member rather than the parameter.
            PlotId = this.PlotId;
            Values = this.Values;
            ValueCount = this.ValueCount;
            StartIndex = this.StartIndex;
            SourceIndex = this.SourceIndex;
            FieldIndex = this.FieldIndex;
            DrawType = this.DrawType;
            ColorKey = this.ColorKey;
            IsDashed = this.IsDashed;
            LineWidth = this.LineWidth;
            ValueOffset = this.ValueOffset;
            HistorySignature = this.HistorySignature;
            HistoryCache = this.HistoryCache;
        }
    }
}
