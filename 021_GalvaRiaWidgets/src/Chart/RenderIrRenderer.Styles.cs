/*
 * Turns RenderIr drawing JSON and a RenderMapping into screen positions, bar widths, brushes, dash
 * flags and numbers, and caches the settled part of series as replayable drawings. Each x helper
 * uses a mapping delegate when one is set and otherwise falls back to ViewPort arithmetic. Style
 * lookups search styleOverride first, then the stylesMap entry named by styleId, then the inline
 * style. PrepareLineColors must run for a result before ResolveBrush or ApplyFieldStyle, because
 * both index the resolved key list by the active key count. CreateSeriesHistorySignature,
 * FindSeriesHistory and DrawSeriesWithHistory cache a DrawingGroup per owner, scope and plot id,
 * and redraw only the newest tail live.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Widgets.Chart;

internal sealed partial class RenderIrRenderer
{
    /// <summary>
    /// Delegate output is relative to the plot, so plotArea.Left is added. ViewPort example:
    /// StartIndex 10, CandleUnitWidth 8, CandleWidth 6, Left 50 and index 12 give 2*8 + 3 + 50 =
    /// 69.
    /// </summary>
    private static double IndexToCenterX(int index, RenderMapping mapping, Rect plotArea)
    {
        if (mapping.IndexToCenterX is not null)
            return mapping.IndexToCenterX(index) + plotArea.Left;

        // Throws when the mapping has neither a delegate nor a ViewPort, so a mapping must supply
        // one of them.
        var viewPort = mapping.ViewPort
            ?? throw new InvalidOperationException("RenderIrRenderer 缺少可用的 X 坐标映射。");
        return (index - viewPort.StartIndex) * viewPort.CandleUnitWidth + viewPort.CandleWidth / 2.0 + plotArea.Left;
    }

    /// <summary>
    /// Tried in order: a left delegate, then a center delegate shifted by half of barWidth, then
    /// ViewPort math, which ignores barWidth. With the numbers above, index 12 gives 2*8 + 50 = 66,
    /// the same as center 69 minus 6/2.
    /// </summary>
    private static double IndexToLeftX(int index, RenderMapping mapping, Rect plotArea, double barWidth)
    {
        if (mapping.IndexToLeftX is not null)
            return mapping.IndexToLeftX(index) + plotArea.Left;
        if (mapping.IndexToCenterX is not null)
            return mapping.IndexToCenterX(index) - barWidth / 2.0 + plotArea.Left;

        var viewPort = mapping.ViewPort
            ?? throw new InvalidOperationException("RenderIrRenderer 缺少可用的 X 坐标映射。");
        return (index - viewPort.StartIndex) * viewPort.CandleUnitWidth + plotArea.Left;
    }

    /// <summary>
    /// Clamped to at least one pixel, so a CandleWidth of 0.4 still gives a bar width of 1.
    /// </summary>
    private static double ResolveBarWidth(RenderMapping mapping)
    {
        if (mapping.GetBarWidth is not null)
            return Math.Max(1, mapping.GetBarWidth());

        var viewPort = mapping.ViewPort
            ?? throw new InvalidOperationException("RenderIrRenderer 缺少可用的柱宽映射。");
        return Math.Max(1, viewPort.CandleWidth);
    }

    private static int ParseFieldIndexFromDrawingId(JsonElement drawing)
    {
        return IndicatorRenderVisibility.GetDrawingFieldIndex(drawing);
    }

    /// <summary>
    /// Returns false for hidden drawings, leaving colorKey as the raw key. Otherwise it swaps in
    /// the resolved key when the field has a non-empty configured color.
    /// </summary>
    private bool ApplyFieldStyle(JsonElement drawing, string rawColorKey, out int fieldIdx, out string colorKey)
    {
        fieldIdx = ParseFieldIndexFromDrawingId(drawing);
        if (!IndicatorRenderVisibility.IsDrawingVisible(drawing, _activeFieldDrawTypes, _activeLineIsVisibleFlags))
        {
            colorKey = rawColorKey;
            return false;
        }

        // The bound uses _activeLineColorKeys.Count while the read uses _resolvedLineColorKeys.
        // This holds because PrepareLineColors adds exactly one resolved entry per key. A fieldIdx
        // of -1, meaning the id has no field, keeps the raw key.
        colorKey = fieldIdx >= 0 && fieldIdx < _activeLineColorKeys.Count
                   && !string.IsNullOrEmpty(_activeLineColorKeys[fieldIdx])
            ? _resolvedLineColorKeys[fieldIdx]
            : rawColorKey;
        return true;
    }

    /// <summary>
    /// True only when the drawing's field index points at a field whose configured draw type is
    /// VolStick. Out-of-range indexes give false.
    /// </summary>
    private bool IsLegacyCoveredVolStickDrawing(JsonElement drawing)
    {
        var fieldIndex = ParseFieldIndexFromDrawingId(drawing);
        return fieldIndex >= 0 && fieldIndex < _activeFieldDrawTypes.Count
            && _activeFieldDrawTypes[fieldIndex] == IndicatorDrawType.VolStick;
    }

    private readonly GalvaRia.Util.TypefaceCache _labelTypefaceCache = new();
    /// <summary>
    /// Raw per-field color keys of the current result, set by PrepareLineColors. Blank entries mean
    /// the field has no configured color.
    /// </summary>
    private IReadOnlyList<string> _activeLineColorKeys = Array.Empty<string>();
    /// <summary>
    /// Parallel to _activeLineColorKeys, holding the render-ready key for each field.
    /// </summary>
    private readonly List<string> _resolvedLineColorKeys = [];
    private IReadOnlyList<bool> _activeLineIsVisibleFlags = Array.Empty<bool>();
    private IReadOnlyList<IndicatorDrawType> _activeFieldDrawTypes = Array.Empty<IndicatorDrawType>();
    private IReadOnlyList<int> _activeLineWidths = Array.Empty<int>();
    private IReadOnlyList<bool> _activeLineIsDashed = Array.Empty<bool>();
    private string _activeIndicatorId = string.Empty;
    private string _activeIndicatorName = string.Empty;
    private readonly HashSet<int> _renderedSeriesSourceIndexes = [];
    private readonly List<Point> _areaFillUpperPoints = [];
    private readonly List<Point> _areaFillLowerPoints = [];
    private readonly List<RenderIrPoint> _polylinePoints = [];
    /// <summary>
    /// Stick brushes are fixed at construction. CreateSeriesHistorySignature copies them into every
    /// signature.
    /// </summary>
    private readonly IBrush _colorStickRiseBrush = Themes.Brushes["Brush.DataRise"];
    private readonly IBrush _colorStickFallBrush = Themes.Brushes["Brush.DataFall"];
    /// <summary>
    /// Trade brushes and pens are not readonly, unlike the stick brushes above.
    /// </summary>
    private IBrush _tradeRiseBrush = Themes.Brushes["Brush.DataRise"];
    private IBrush _tradeFallBrush = Themes.Brushes["Brush.DataFall"];
    private IBrush _tradeRiseBackgroundBrush = CreateOpacityBrush(Themes.Brushes["Brush.DataRise"]);
    private IBrush _tradeFallBackgroundBrush = CreateOpacityBrush(Themes.Brushes["Brush.DataFall"]);
    private IPen _tradeRiseDottedPen = CreateTradeDottedPen(Themes.Brushes["Brush.DataRise"]);
    private IPen _tradeFallDottedPen = CreateTradeDottedPen(Themes.Brushes["Brush.DataFall"]);
    /// <summary>
    /// Holds at most one cached history per (owner, scope, plot id). The whole map is cleared once
    /// it reaches MaxSeriesHistoryEntries.
    /// </summary>
    private readonly Dictionary<(object Owner, string Scope, string PlotId), SeriesHistoryCache> _seriesHistory = [];

    /// <summary>
    /// Blank keys are kept as they are so positions stay aligned with field indexes. A field
    /// without a matching opacity entry passes null to the resolver.
    /// </summary>
    private void PrepareLineColors(FormulaResult result)
    {
        _resolvedLineColorKeys.Clear();
        for (var i = 0; i < result.LineColorKeys.Count; i++)
        {
            var raw = result.LineColorKeys[i];
            var opacity = i < result.LineFieldOpacities.Count ? result.LineFieldOpacities[i] : null;
            _resolvedLineColorKeys.Add(string.IsNullOrWhiteSpace(raw)
                ? raw
                : IndicatorBrushResolver.ResolveRenderColorKey(raw, i, opacity));
        }
        // Assigned after the resolved list is rebuilt, so both lists have the same count whenever
        // ResolveBrush reads them.
        _activeLineColorKeys = result.LineColorKeys;
    }

    /// <summary>
    /// NumberStyles.None accepts only plain digits, so a key such as "2" selects field 2's resolved
    /// color, while "-1" or " 2" falls through as a literal key. The index applies only if that
    /// field's raw key is non-empty.
    /// </summary>
    private IBrush ResolveBrush(string colorKey, int lineIndex)
    {
        if (_activeLineColorKeys.Count > 0
            && int.TryParse(colorKey, NumberStyles.None, CultureInfo.InvariantCulture, out var colorIndex)
            && colorIndex >= 0 && colorIndex < _activeLineColorKeys.Count)
        {
            var rawColorKey = _activeLineColorKeys[colorIndex];
            if (!string.IsNullOrEmpty(rawColorKey))
                colorKey = _resolvedLineColorKeys[colorIndex];
        }

        // Runs after the index swap, so a resolved key of "red" or "green" also maps to the rise
        // and fall theme brushes. The match ignores case.
        if (string.Equals(colorKey, "red", StringComparison.OrdinalIgnoreCase))
            return Themes.Brushes["Brush.DataRise"];
        if (string.Equals(colorKey, "green", StringComparison.OrdinalIgnoreCase))
            return Themes.Brushes["Brush.DataFall"];
        return IndicatorBrushResolver.ResolveRenderIrBrush(colorKey, lineIndex);
    }

    /// <summary>
    /// Same red/green mapping as ResolveBrush, but without field-index lookup. It is static, so it
    /// works without an active result.
    /// </summary>
    internal static IBrush ResolveObjectBrush(string colorKey, int lineIndex)
    {
        if (string.Equals(colorKey, "red", StringComparison.OrdinalIgnoreCase))
            return Themes.Brushes["Brush.DataRise"];
        if (string.Equals(colorKey, "green", StringComparison.OrdinalIgnoreCase))
            return Themes.Brushes["Brush.DataFall"];
        return IndicatorBrushResolver.ResolveRenderIrBrush(colorKey, lineIndex);
    }

    /// <summary>
    /// Solid brushes get a new brush whose opacity is capped at RenderIrAreaOpacity, which leaves
    /// the resolver's brush unchanged. Brushes that are not solid come back unchanged.
    /// </summary>
    internal static IBrush ResolveAreaBrush(string colorKey)
    {
        var brush = IndicatorBrushResolver.ResolveRenderIrBrush(colorKey, 0);
        return brush is ISolidColorBrush solidBrush
            ? new SolidColorBrush(solidBrush.Color, Math.Min(solidBrush.Opacity, RenderIrAreaOpacity))
            : brush;
    }

    /// <summary>
    /// A key present in styleOverride wins even when its value is empty, and style is then not
    /// read. Missing in both gives an empty string.
    /// </summary>
    private static string ReadStyleString(JsonElement drawing, string key)
    {
        if (drawing.TryGetProperty("styleOverride", out var styleOverride)
            && styleOverride.ValueKind == JsonValueKind.Object
            && styleOverride.TryGetProperty(key, out var overrideValue))
            return ReadString(overrideValue);
        if (drawing.TryGetProperty("style", out var style) && style.ValueKind == JsonValueKind.Object
            && style.TryGetProperty(key, out var value))
            return ReadString(value);
        return string.Empty;
    }

    /// <summary>
    /// Unlike the string reader, an override value that does not parse as a number falls through to
    /// style, then to fallback.
    /// </summary>
    private static double ReadStyleDouble(JsonElement drawing, string key, double fallback)
    {
        if (drawing.TryGetProperty("styleOverride", out var styleOverride)
            && styleOverride.ValueKind == JsonValueKind.Object
            && styleOverride.TryGetProperty(key, out var overrideValue)
            && TryGetDouble(overrideValue, out var doubleValue))
            return doubleValue;
        if (drawing.TryGetProperty("style", out var style) && style.ValueKind == JsonValueKind.Object
            && style.TryGetProperty(key, out var value) && TryGetDouble(value, out doubleValue))
            return doubleValue;
        return fallback;
    }

    /// <summary>
    /// Tries "lineStyle" first, then "line_style". When neither has a value, it returns whether the
    /// drawing carries any style context, with isDashed left false. Callers can then treat
    /// true-and-solid as a deliberate style.
    /// </summary>
    private static bool TryResolveLineStyleFromDrawingStyle(
        JsonElement drawing,
        Dictionary<string, JsonElement> stylesMap,
        out bool isDashed)
    {
        isDashed = false;
        var lineStyleValue = ReadStyleStringFromId(drawing, "lineStyle", stylesMap);
        if (string.IsNullOrWhiteSpace(lineStyleValue))
            lineStyleValue = ReadStyleStringFromId(drawing, "line_style", stylesMap);

        if (!string.IsNullOrWhiteSpace(lineStyleValue))
        {
            isDashed = ResolveLineStyle(lineStyleValue);
            return true;
        }

        return HasRenderIrLineStyleContext(drawing);
    }

    /// <summary>
    /// Top-level lineStyle or line_style keys count even when empty. A styleId must be non-blank,
    /// and style or styleOverride must be objects with at least one property.
    /// </summary>
    private static bool HasRenderIrLineStyleContext(JsonElement drawing)
    {
        if (drawing.TryGetProperty("lineStyle", out _)
            || drawing.TryGetProperty("line_style", out _))
            return true;
        if (drawing.TryGetProperty("styleId", out var styleId)
            && !string.IsNullOrWhiteSpace(ReadString(styleId)))
            return true;
        return (drawing.TryGetProperty("styleOverride", out var styleOverride)
                && styleOverride.ValueKind == JsonValueKind.Object
                && styleOverride.EnumerateObject().Any())
            || (drawing.TryGetProperty("style", out var style)
                && style.ValueKind == JsonValueKind.Object
                && style.EnumerateObject().Any());
    }

    /// <summary>
    /// Substring match ignoring case: "DashDot" and "dotted" give true, while "SOLID", blank and
    /// unknown values give false.
    /// </summary>
    private static bool ResolveLineStyle(string lineStyleValue)
    {
        if (string.IsNullOrWhiteSpace(lineStyleValue))
            return false;

        if (lineStyleValue.Contains("DOTLINE", StringComparison.OrdinalIgnoreCase)
            || lineStyleValue.Contains("DOTTED", StringComparison.OrdinalIgnoreCase)
            || lineStyleValue.Contains("DASH", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    /// <summary>
    /// Order: override key, then the stylesMap entry named by styleId, then ReadStyleString, which
    /// checks the override again and then the inline style. A styleId that is missing from the map
    /// is skipped.
    /// </summary>
    internal static string ReadStyleStringFromId(JsonElement drawing, string key, Dictionary<string, JsonElement> stylesMap)
    {
        if (TryReadStyleOverrideString(drawing, key, out var overrideValue))
            return overrideValue;

        var id = ReadString(drawing, "styleId");
        if (!string.IsNullOrEmpty(id) && stylesMap.TryGetValue(id, out var style)
            && style.TryGetProperty(key, out var val))
        {
            return ReadString(val);
        }
        return ReadStyleString(drawing, key);
    }

    /// <summary>
    /// A stylesMap value that does not parse as a number falls through to the inline and override
    /// lookup, ending at fallback.
    /// </summary>
    private static double ReadStyleDoubleFromId(JsonElement drawing, string key, double fallback, Dictionary<string, JsonElement> stylesMap)
    {
        if (TryReadStyleOverrideDouble(drawing, key, out var overrideValue))
            return overrideValue;

        var id = ReadString(drawing, "styleId");
        if (!string.IsNullOrEmpty(id) && stylesMap.TryGetValue(id, out var style)
            && style.TryGetProperty(key, out var val) && TryGetDouble(val, out var doubleVal))
        {
            return doubleVal;
        }
        return ReadStyleDouble(drawing, key, fallback);
    }

    /// <summary>
    /// "width" is preferred over "lineWidth", and either must be a positive finite number. Example:
    /// override width 0 is rejected, and a stylesMap width of 2 is returned. With nothing valid, a
    /// fallback of 0.5 becomes 1.
    /// </summary>
    internal static double ReadLineWidthFromId(
        JsonElement drawing,
        double fallback,
        Dictionary<string, JsonElement> stylesMap)
    {
        if (TryReadPositiveStyleDoubleFromId(drawing, "width", stylesMap, out var width))
            return width;
        if (TryReadPositiveStyleDoubleFromId(drawing, "lineWidth", stylesMap, out var lineWidth))
            return lineWidth;
        return Math.Max(1.0, fallback);
    }

    /// <summary>
    /// Uses the same source order as ReadStyleDoubleFromId, but rejects non-positive or non-finite
    /// values at each level instead of stopping there. On failure, value is NaN.
    /// </summary>
    private static bool TryReadPositiveStyleDoubleFromId(
        JsonElement drawing,
        string key,
        Dictionary<string, JsonElement> stylesMap,
        out double value)
    {
        value = double.NaN;

        if (TryReadStyleOverrideDouble(drawing, key, out var overrideValue)
            && IsPositiveFinite(overrideValue))
        {
            value = overrideValue;
            return true;
        }

        var id = ReadString(drawing, "styleId");
        if (!string.IsNullOrEmpty(id)
            && stylesMap.TryGetValue(id, out var style)
            && style.TryGetProperty(key, out var styleValue)
            && TryGetDouble(styleValue, out var styleDouble)
            && IsPositiveFinite(styleDouble))
        {
            value = styleDouble;
            return true;
        }

        if (drawing.TryGetProperty("style", out var inlineStyle)
            && inlineStyle.ValueKind == JsonValueKind.Object
            && inlineStyle.TryGetProperty(key, out var inlineValue)
            && TryGetDouble(inlineValue, out var inlineDouble)
            && IsPositiveFinite(inlineDouble))
        {
            value = inlineDouble;
            return true;
        }

        return false;
    }

    private static bool TryReadStyleOverrideString(JsonElement drawing, string key, out string value)
    {
        value = string.Empty;
        // A present key returns true even if its value is not a string, since ReadString
        // stringifies other kinds.
        if (drawing.TryGetProperty("styleOverride", out var styleOverride)
            && styleOverride.ValueKind == JsonValueKind.Object
            && styleOverride.TryGetProperty(key, out var overrideValue))
        {
            value = ReadString(overrideValue);
            return true;
        }
        return false;
    }

    /// <summary>
    /// When parsing fails, value is whatever TryGetDouble left behind, which is 0 for strings that
    /// fail to parse.
    /// </summary>
    private static bool TryReadStyleOverrideDouble(JsonElement drawing, string key, out double value)
    {
        value = 0;
        return drawing.TryGetProperty("styleOverride", out var styleOverride)
               && styleOverride.ValueKind == JsonValueKind.Object
               && styleOverride.TryGetProperty(key, out var overrideValue)
               && TryGetDouble(overrideValue, out value);
    }

    private static string ReadString(JsonElement obj, string key)
    {
        if (!obj.TryGetProperty(key, out var value))
            return string.Empty;

        return ReadString(value);
    }

    /// <summary>
    /// Values that are not strings return their text through ToString, so a numeric styleId such as
    /// 3 becomes "3" and can still match a stylesMap key.
    /// </summary>
    private static string ReadString(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.String)
            return value.ToString();

        return value.GetString() ?? string.Empty;
    }

    private static double ReadDouble(JsonElement obj, string key, double fallback)
    {
        if (!obj.TryGetProperty(key, out var value) || !TryGetDouble(value, out var result))
            return fallback;

        return result;
    }

    /// <summary>
    /// Accepts JSON integers or integer strings. A fractional number such as 2.5 fails TryGetInt32
    /// and yields fallback.
    /// </summary>
    private static int ReadInt32(JsonElement obj, string key, int fallback)
    {
        if (!obj.TryGetProperty(key, out var value))
            return fallback;

        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
            return number;

        if (value.ValueKind == JsonValueKind.String
            && int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var text))
        {
            return text;
        }

        return fallback;
    }

    /// <summary>
    /// Strings are parsed with NumberStyles.Any under the invariant culture, so "1,000.5" gives
    /// 1000.5 and exponent forms are accepted. Other kinds give false with result 0.
    /// </summary>
    private static bool TryGetDouble(JsonElement value, out double result)
    {
        if (value.ValueKind == JsonValueKind.Number)
            return value.TryGetDouble(out result);
        if (value.ValueKind == JsonValueKind.String
            && double.TryParse(value.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out result))
        {
            return true;
        }
        result = 0;
        return false;
    }

    private static bool TryGetInt32(JsonElement value, out int result)
    {
        if (value.ValueKind == JsonValueKind.Number)
            return value.TryGetInt32(out result);
        if (value.ValueKind == JsonValueKind.String
            && int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
        {
            return true;
        }
        result = 0;
        return false;
    }

    /// <summary>
    /// anchorIndex wins when it reads as an int. Otherwise x is looked up in timeIndexMap by its
    /// normalized key, and then read as an int. With neither property, the result is false and
    /// index is 0.
    /// </summary>
    private static bool TryResolveDrawingIndex(JsonElement drawing, Dictionary<string, int> timeIndexMap, out int index)
    {
        if (drawing.TryGetProperty("anchorIndex", out var anchor) && TryGetInt32(anchor, out index))
            return true;

        if (drawing.TryGetProperty("x", out var x))
        {
            if (timeIndexMap.TryGetValue(NormalizeNumberKey(x), out index))
                return true;

            return TryReadInt32(x, out index);
        }

        index = 0;
        return false;
    }

    /// <summary>
    /// Strips quotes and cuts everything from the first dot without rounding: 12345.0 and "12345"
    /// both give "12345", and 12.9 gives "12". Time keys written as floats then match integer map
    /// keys.
    /// </summary>
    private static string NormalizeNumberKey(JsonElement value)
    {
        var raw = value.GetRawText().Trim('"');
        var dotIndex = raw.IndexOf('.');
        return dotIndex >= 0 ? raw[..dotIndex] : raw;
    }

    /// <summary>
    /// A null owner clears every entry. Otherwise owners are compared by reference, and keys are
    /// gathered first because a Dictionary cannot be changed while it is being enumerated.
    /// </summary>
    internal void InvalidateHistoricalCache(object? owner = null)
    {
        if (owner is null)
        {
            _seriesHistory.Clear();
            return;
        }

        var staleKeys = new List<(object Owner, string Scope, string PlotId)>();
        foreach (var key in _seriesHistory.Keys)
        {
            if (key.Owner == owner)
                staleKeys.Add(key);
        }
        foreach (var key in staleKeys)
            _seriesHistory.Remove(key);
    }

    /// <summary>
    /// Returns null when the series cannot be cached. Only plain ViewPort mappings qualify, with no
    /// delegates, and only for solid Curve, LongAreaStick and the draw types from
    /// BackgroundColorStick through ColorVolumeStick in enum order.
    /// </summary>
    private SeriesHistorySignature? CreateSeriesHistorySignature(
        RenderIrSeriesState series,
        int rowCount,
        int start,
        int end,
        int sourceIndex,
        int fieldIndex,
        IndicatorDrawType type,
        string color,
        bool dashed,
        int width,
        SeriesCacheContext context)
    {
        var mapping = context.Mapping;
        // The last two rows stay out of the cached range so they are always drawn live. With
        // rowCount 100, start 0 and end 100, historyEnd is 98. If rowCount is 2 or fewer,
        // historyEnd is 0 and nothing is cached.
        var historyEnd = Math.Min(end, Math.Max(0, rowCount - 2));
        var canCache = historyEnd > start
            && mapping.ViewPort is not null
            && mapping.IndexToCenterX is null
            && mapping.IndexToLeftX is null
            && mapping.GetBarWidth is null
            && !(type == IndicatorDrawType.Curve && dashed)
            && type is IndicatorDrawType.Curve
                or >= IndicatorDrawType.BackgroundColorStick and <= IndicatorDrawType.ColorVolumeStick
                or IndicatorDrawType.LongAreaStick;
        if (!canCache)
            return null;
        // A curve needs at least two settled indexes to form a segment worth caching.
        if (type == IndicatorDrawType.Curve && historyEnd - start < 2)
            return null;

        var viewPort = mapping.ViewPort!;
        var axis = context.Axis;
        // Every input that moves or colors pixels is part of the signature, including immutable
        // brush copies, ViewPort spacing and the axis range. A change in any of them makes
        // FindSeriesHistory miss.
        return new SeriesHistorySignature(
            context.Owner,
            context.Scope,
            series.PlotId,
            series.DrawingIdentity,
            series.HistoricalDrawingRevision,
            rowCount,
            series.Values.Count,
            start,
            historyEnd,
            sourceIndex,
            fieldIndex,
            type,
            width,
            ResolveBrush(color, Math.Max(0, fieldIndex)).ToImmutable(),
            _colorStickRiseBrush.ToImmutable(),
            _colorStickFallBrush.ToImmutable(),
            viewPort.StartIndex,
            viewPort.CandleUnitWidth,
            viewPort.CandleWidth,
            context.Plot,
            axis.MinPrice,
            axis.MaxPrice,
            axis.PlotHeight,
            axis.IsInverted,
            axis.CoordinateType);
    }

    /// <summary>
    /// The key lookup alone is not enough: an entry found under the same owner, scope and plot id
    /// is returned only when its whole stored signature equals the new one.
    /// </summary>
    private SeriesHistoryCache? FindSeriesHistory(SeriesHistorySignature? signature)
    {
        if (!signature.HasValue)
            return null;
        var current = signature.Value;
        return _seriesHistory.TryGetValue((current.Owner, current.Scope, current.PlotId), out var cached)
               && cached.Signature == current
            ? cached
            : null;
    }

    /// <summary>
    /// With no signature, the series is drawn directly. Otherwise a cache carried on the item is
    /// replayed, or on a miss the settled range is recorded into a DrawingGroup, stored, and
    /// replayed. The rest is then drawn live.
    /// </summary>
    private bool DrawSeriesWithHistory(
        DrawingContext dc,
        SeriesRenderItem item,
        RenderMapping mapping,
        YAxis axis,
        Rect plot)
    {
        var signature = item.HistorySignature;
        if (!signature.HasValue)
            return DrawSeriesImmediate(dc, item, mapping, axis, plot);

        var current = signature.Value;
        var itemCached = item.HistoryCache;
        // Curves with values beyond End are split at the midpoint between the centers of End-2 and
        // End-1. Example: StartIndex 0, unit 8, width 6, Left 0 and End 98 give centers 771 and
        // 779, so the split is at 775.
        var reserveCurrentTail = item.DrawType == IndicatorDrawType.Curve && current.End < Math.Min(current.RowCount, current.ValueCount);
        var tailSplitX = reserveCurrentTail
            ? (IndexToCenterX(current.End - 2, mapping, plot) + IndexToCenterX(current.End - 1, mapping, plot)) / 2.0
            : plot.Right;

        if (itemCached is null)
        {
            var group = new DrawingGroup();
            bool drawn;
            // The recording is clipped left of the split and limited to ValueCount = End -
            // StartIndex, so live rows never enter the cache.
            using (var groupDc = group.Open())
            using (reserveCurrentTail
                ? groupDc.PushClip(new Rect(plot.Left, plot.Top, Math.Max(0, tailSplitX - plot.Left), plot.Height))
                : default)
                drawn = DrawSeriesImmediate(
                    groupDc,
                    item with { ValueCount = current.End - item.StartIndex },
                    mapping,
                    axis,
                    plot);
            itemCached = new SeriesHistoryCache(current, group, drawn);
            // When full, the cache is emptied rather than trimmed, so all other series rebuild on
            // their next draw.
            if (_seriesHistory.Count >= MaxSeriesHistoryEntries)
                _seriesHistory.Clear();
            _seriesHistory[(current.Owner, current.Scope, current.PlotId)] = itemCached;
        }

        itemCached.Drawing.Draw(dc);
        // Curves resume live drawing at End-2 so the new segment joins the cached one, and the
        // clips hide the overlap. Bars resume at End. Example: StartIndex 0 and End 98 give a
        // curve drawnEnd of 96, so the remaining item is shifted and shortened by 96.
        var drawnEnd = item.DrawType == IndicatorDrawType.Curve
            ? Math.Max(item.StartIndex, current.End - 2)
            : current.End;
        var drawnOffset = drawnEnd - item.StartIndex;
        var remaining = item with
        {
            StartIndex = drawnEnd,
            ValueOffset = item.ValueOffset + drawnOffset,
            ValueCount = item.ValueCount - drawnOffset
        };
        // The live tail is clipped to the right of the split, kept inside the plot. Without a
        // reserved tail, no clip is pushed.
        using var tailClip = reserveCurrentTail
            ? dc.PushClip(new Rect(Math.Max(plot.Left, tailSplitX), plot.Top, Math.Max(0, plot.Right - Math.Max(plot.Left, tailSplitX)), plot.Height))
            : default;
        var tailDrawn = DrawSeriesImmediate(dc, remaining, mapping, axis, plot);
        // Reports content when either the cached drawing or the live tail drew anything.
        return itemCached.HasContent || tailDrawn;
    }

    /// <summary>
    /// Draws indexes from StartIndex up to, but not including, StartIndex + ValueCount. Curve goes
    /// to the curve path, and every other draw type to the bar path.
    /// </summary>
    private bool DrawSeriesImmediate(
        DrawingContext dc,
        SeriesRenderItem item,
        RenderMapping mapping,
        YAxis axis,
        Rect plot)
    {
        return item.DrawType == IndicatorDrawType.Curve
            ? DrawSeriesCurve(dc, item, item.StartIndex, item.StartIndex + item.ValueCount, mapping, axis, plot)
            : DrawSeriesBars(dc, item, item.StartIndex, item.StartIndex + item.ValueCount, mapping, axis, plot);
    }

    private readonly partial record struct RenderMapping(
        ViewPort? ViewPort = null,
        Func<int, double>? IndexToCenterX = null,
        Func<int, double>? IndexToLeftX = null,
        Func<double>? GetBarWidth = null,
        Func<int, (double Low, double High)?>? GetBarPriceRange = null,
        int DataCount = 0,
        int ShiftedLabelVisibleEnd = -1);
}
