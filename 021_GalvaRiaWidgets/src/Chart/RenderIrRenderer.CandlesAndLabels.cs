/*
 * Turns parsed render-IR drawing objects into chart primitives and paints them: bar columns, OHLC
 * candles, text and circle labels, and trade markers. The TryRead and TryAppend methods read a
 * JSON drawing, skip it when its bar index falls outside [visibleStart, visibleEnd) or its values
 * fail IndicatorLine.IsValidValue, fill in style defaults from stylesMap and return an item.
 * Candles are grouped by AddCandleToBucket so that DrawCandles can paint each group with one
 * shared set of colours. The Draw methods map bar indices to X through RenderMapping and prices to
 * Y through YAxis, then offset both by the plot area. Label placement, text alignment and the SAR
 * circle colour rules are internal static so other code can call them directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Widgets.Chart;

internal sealed partial class RenderIrRenderer
{
    /// <summary>
    /// Paints bar columns with one StreamGeometry and one DrawGeometry call per distinct (colour,
    /// filled, wide) group rather than per bar. Every bar is centred within the candle slot width
    /// from ResolveBarWidth, and its vertical span runs between the screen positions of Y0 and Y1.
    /// </summary>
    private void DrawBars(
        DrawingContext dc,
        List<BarItem> bars,
        RenderMapping mapping,
        YAxis yAxis,
        Rect plotArea)
    {
        if (bars.Count == 0)
        {
            return;
        }

        var candleRefWidth = ResolveBarWidth(mapping);
        var isViewPortMode = mapping.ViewPort is not null;
        // The key holds the grouping colour, and the value keeps the raw fixed colour key that
        // ResolveBrush needs. Colour-stick groups store an empty fixed key because they are
        // resolved through the theme instead.
        var groups = new Dictionary<(string Color, bool Filled, bool WideBar), (string FixedColor, List<BarItem> Items)>();
        foreach (var bar in bars)
        {
            string color;
            string fixedColor;
            if (bar.Style.IsColorStick)
            {
                // A colour stick takes its sign from Y0, or from Y1 when Y0 is exactly zero. For
                // example, Y0 = 0 and Y1 = -3 gives "fall", while Y0 = 2 gives "rise" whatever Y1
                // is.
                var refValue = bar.Y0 != 0 ? bar.Y0 : bar.Y1;
                color = refValue < 0 ? "fall" : "rise";
                fixedColor = string.Empty;
            }
            else
            {
                // The "fixed:" prefix keeps a fixed colour key from colliding with the "rise" and
                // "fall" group names, even if the style's ColorKey is itself "rise".
                color = $"fixed:{bar.Style.ColorKey}";
                fixedColor = bar.Style.ColorKey;
            }

            // The width is clamped to at least one pixel so that even a hairline bar leaves a
            // visible stroke. The same expression is evaluated again in the drawing loop, so both
            // places must stay identical or a bar could end up in a group whose wide flag does not
            // match its width.
            var barWidth = Math.Max(1d, ResolveRenderIrBarWidth(bar.Style, candleRefWidth, isViewPortMode));
            var wideBar = ShouldUseBarRectangle(barWidth);
            // Fill only applies to bars wide enough to draw as rectangles; narrow bars are always
            // stroked outlines.
            var filled = wideBar && bar.Style.IsFilled;
            var groupKey = (color, filled, wideBar);
            if (!groups.TryGetValue(groupKey, out var group))
            {
                group = (fixedColor, new List<BarItem>());
                groups[groupKey] = group;
            }

            group.Items.Add(bar);
        }

        // Counts fixed-colour groups so each one passes a different index to ResolveBrush;
        // theme-coloured groups do not advance it.
        var fixedBrushIndex = 0;
        foreach (var ((colorKey, filled, wideBar), group) in groups)
        {
            var candleRef = group.FixedColor;
            var scalarBrush = colorKey switch
            {
                "rise" => Themes.Brushes["Brush.DataRise"],
                "fall" => Themes.Brushes["Brush.DataFall"],
                "neutral" => Themes.Brushes["Brush.Gray9"],
                _ => ResolveBrush(candleRef, fixedBrushIndex++)
            };
            var fill = scalarBrush;
            var geometry = new StreamGeometry();
            using (var gc = geometry.Open())
            {
                foreach (var bar in group.Items)
                {
                    var barWidth = Math.Max(1d, ResolveRenderIrBarWidth(bar.Style, candleRefWidth, isViewPortMode));
                    // Centres the bar inside its slot. For example, a slot 9 px wide and a bar 3
                    // px wide shifts the left edge by (9 - 3) / 2 = 3 px from the slot's left X.
                    var left = IndexToLeftX(bar.Index, mapping, plotArea, candleRefWidth) + ((candleRefWidth - barWidth) / 2.0);
                    var y0 = yAxis.PriceToY(bar.Y0) + plotArea.Top;
                    var y1 = yAxis.PriceToY(bar.Y1) + plotArea.Top;
                    var top = Math.Min(y0, y1);
                    var bottom = Math.Max(y0, y1);
                    // Forces a minimum height of one pixel so that a bar whose Y0 and Y1 map to
                    // the same row still shows.
                    if (bottom - top < 1)
                    {
                        bottom = top + 1;
                    }

                    AppendBarFigure(gc, left, top, barWidth, bottom, wideBar);
                }
            }

            if (wideBar)
            {
                // Unfilled wide bars are painted with the surface background colour rather than
                // left transparent, so the outline encloses an opaque interior over whatever was
                // drawn earlier.
                var background = filled
                    ? fill
                    : Themes.Brushes["Brush.SurfaceSecondary"];
                dc.DrawGeometry(background, new Pen(fill, 1), geometry);
            }
            else
            {
                dc.DrawGeometry(null, new Pen(fill, 1), geometry);
            }
        }
    }
    /// <summary>
    /// Reads a single candle drawing, keeping it only if its resolved index is visible and all four
    /// of open, high, low and close are valid. Missing numbers are read as NaN, so they fail the
    /// validity check instead of becoming zero.
    /// </summary>
    private static bool TryReadCandle(
        JsonElement drawing,
        Dictionary<string, int> timeIndexMap,
        int visibleStart,
        int visibleEnd,
        Dictionary<string, JsonElement> stylesMap,
        out CandleItem candle)
    {
        candle = default;
        if (!TryResolveDrawingIndex(drawing, timeIndexMap, out var index) ||
            index < visibleStart || index >= visibleEnd)
        {
            return false;
        }

        var open = ReadDouble(drawing, "open", double.NaN);
        var high = ReadDouble(drawing, "high", double.NaN);
        var low = ReadDouble(drawing, "low", double.NaN);
        var close = ReadDouble(drawing, "close", double.NaN);
        if (!IndicatorLine.IsValidValue(open) || !IndicatorLine.IsValidValue(high) ||
            !IndicatorLine.IsValidValue(low) || !IndicatorLine.IsValidValue(close))
        {
            return false;
        }

        var up = ReadStyleStringFromId(drawing, "upColor", stylesMap);
        var down = ReadStyleStringFromId(drawing, "downColor", stylesMap);
        var equal = ReadStyleStringFromId(drawing, "equalColor", stylesMap);
        var candleStyle = ReadStyleStringFromId(drawing, "candleStyle", stylesMap);
        // The filled flag defaults to 1, so a candle is filled unless a style explicitly sets
        // "filled" to 0.
        var filled = ReadStyleDoubleFromId(drawing, "filled", 1, stylesMap) != 0;

        if (string.IsNullOrEmpty(up)) up = "Brush.DataRise";
        if (string.IsNullOrEmpty(down)) down = "Brush.DataFall";
        if (string.IsNullOrEmpty(equal)) equal = "Brush.Gray9";
        // The style name is checked with IsNullOrWhiteSpace, unlike the colours, so a blank style
        // becomes "rect" while a blank-but-non-empty colour key is kept as it is.
        if (string.IsNullOrWhiteSpace(candleStyle)) candleStyle = "rect";
        candle = new CandleItem(index, open, high, low, close, up, down, equal, candleStyle, filled);
        return true;
    }

    /// <summary>
    /// Appends a candle to the list for its exact style combination: style, up, down and equal
    /// colours, and fill. A new key is also recorded in candleBucketOrder, so callers can visit the
    /// buckets in first-seen order instead of relying on the dictionary's enumeration order.
    /// </summary>
    private static void AddCandleToBucket(
        Dictionary<CandleStyleBucket, List<CandleItem>> candleBuckets,
        List<CandleStyleBucket> candleBucketOrder,
        CandleItem candle)
    {
        var key = new CandleStyleBucket(
            candle.CandleStyleKey,
            candle.UpColorKey,
            candle.DownColorKey,
            candle.EqualColorKey,
            candle.Filled);
        if (!candleBuckets.TryGetValue(key, out var bucket))
        {
            bucket = new List<CandleItem>();
            candleBuckets[key] = bucket;
            candleBucketOrder.Add(key);
        }

        bucket.Add(candle);
    }

    /// <summary>
    /// Reads a columnar candle series made of parallel arrays "times", "opens", "highs", "lows" and
    /// "closes", adding each visible, valid element as its own candle. The whole series is rejected
    /// if any array is missing, is not an array, is empty, or differs in length from "times". It
    /// returns true only when at least one candle was actually added.
    /// </summary>
    private static bool TryAppendCandleSeries(
        JsonElement drawing,
        Dictionary<string, int> timeIndexMap,
        int visibleStart,
        int visibleEnd,
        Dictionary<string, JsonElement> stylesMap,
        Dictionary<CandleStyleBucket, List<CandleItem>> candleBuckets,
        List<CandleStyleBucket> candleBucketOrder)
    {
        if (!drawing.TryGetProperty("times", out var timesEl)
            || !drawing.TryGetProperty("opens", out var opensEl)
            || !drawing.TryGetProperty("highs", out var highsEl)
            || !drawing.TryGetProperty("lows", out var lowsEl)
            || !drawing.TryGetProperty("closes", out var closesEl)
            || timesEl.ValueKind != JsonValueKind.Array
            || opensEl.ValueKind != JsonValueKind.Array
            || highsEl.ValueKind != JsonValueKind.Array
            || lowsEl.ValueKind != JsonValueKind.Array
            || closesEl.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        var length = timesEl.GetArrayLength();
        if (length == 0 ||
            opensEl.GetArrayLength() != length ||
            highsEl.GetArrayLength() != length ||
            lowsEl.GetArrayLength() != length ||
            closesEl.GetArrayLength() != length)
        {
            return false;
        }

        var up = ReadStyleStringFromId(drawing, "upColor", stylesMap);
        var down = ReadStyleStringFromId(drawing, "downColor", stylesMap);
        var equal = ReadStyleStringFromId(drawing, "equalColor", stylesMap);
        var candleStyle = ReadStyleStringFromId(drawing, "candleStyle", stylesMap);
        var filled = ReadStyleDoubleFromId(drawing, "filled", 1, stylesMap) != 0;
        if (string.IsNullOrEmpty(up)) up = "Brush.DataRise";
        if (string.IsNullOrEmpty(down)) down = "Brush.DataFall";
        if (string.IsNullOrEmpty(equal)) equal = "Brush.Gray9";
        // Only the rectangle style is accepted for columnar series. Any other non-blank
        // candleStyle makes the method return false before anything is added, so no partial series
        // lands in the buckets.
        if (!string.IsNullOrWhiteSpace(candleStyle) &&
            !string.Equals(candleStyle, "rect", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(candleStyle))
        {
            candleStyle = "rect";
        }

        var added = false;
        for (var i = 0; i < length; i++)
        {
            var timeElement = timesEl[i];
            // Each time is looked up through NormalizeNumberKey so numeric JSON times match the
            // keys of timeIndexMap. An element that is unmapped, outside the visible range,
            // non-numeric or invalid is skipped on its own, and the rest of the series is still
            // processed.
            if (!timeIndexMap.TryGetValue(NormalizeNumberKey(timeElement), out var index) ||
                index < visibleStart || index >= visibleEnd ||
                !TryGetDouble(opensEl[i], out var open) ||
                !TryGetDouble(highsEl[i], out var high) ||
                !TryGetDouble(lowsEl[i], out var low) ||
                !TryGetDouble(closesEl[i], out var close) ||
                !IndicatorLine.IsValidValue(open) ||
                !IndicatorLine.IsValidValue(high) ||
                !IndicatorLine.IsValidValue(low) ||
                !IndicatorLine.IsValidValue(close))
            {
                continue;
            }

            AddCandleToBucket(
                candleBuckets,
                candleBucketOrder,
                new CandleItem(index, open, high, low, close, up, down, equal, candleStyle, filled));
            added = true;
        }

        return added;
    }

    /// <summary>
    /// Paints a list of candles using six geometries, one wick and one body geometry for each of
    /// up, down and equal. This gives at most nine DrawGeometry calls, whatever the candle count.
    /// Colours and fill are taken from the first candle only, so the list should be one bucket from
    /// AddCandleToBucket.
    /// </summary>
    private void DrawCandles(
        DrawingContext dc,
        List<CandleItem> candles,
        RenderMapping mapping,
        YAxis yAxis,
        Rect plotArea)
    {
        if (candles.Count == 0)
        {
            return;
        }

        var refWidth = ResolveBarWidth(mapping);
        // All bodies share one width, the slot width clamped to at least one pixel. Whether they
        // draw as rectangles is decided once for the whole list.
        var bodyWidth = Math.Max(1d, refWidth);
        var wideBody = ShouldUseBarRectangle(bodyWidth);

        var upWicks = new StreamGeometry();
        var downWicks = new StreamGeometry();
        var equalWicks = new StreamGeometry();
        var upBodies = new StreamGeometry();
        var downBodies = new StreamGeometry();
        var equalBodies = new StreamGeometry();
        var first = candles[0];
        var upColor = first.UpColorKey;
        var downColor = first.DownColorKey;
        var equalColor = first.EqualColorKey;
        var filled = first.Filled;
        using (var upWickContext = upWicks.Open())
        using (var downWickContext = downWicks.Open())
        using (var equalWickContext = equalWicks.Open())
        using (var upBodyContext = upBodies.Open())
        using (var downBodyContext = downBodies.Open())
        using (var equalBodyContext = equalBodies.Open())
        {
            foreach (var candle in candles)
            {
                var centerX = IndexToCenterX(candle.Index, mapping, plotArea);
                var highY = yAxis.PriceToY(candle.High) + plotArea.Top;
                var lowY = yAxis.PriceToY(candle.Low) + plotArea.Top;
                var openY = yAxis.PriceToY(candle.Open) + plotArea.Top;
                var closeY = yAxis.PriceToY(candle.Close) + plotArea.Top;
                var top = Math.Min(openY, closeY);
                var bottom = Math.Max(openY, closeY);
                // A body that is flatter than DojiMinBodyHeight, such as a candle whose open
                // equals its close, is stretched downwards from its top so it stays visible.
                if (bottom - top < DojiMinBodyHeight)
                {
                    bottom = top + DojiMinBodyHeight;
                }

                // The direction comes from close against open: a higher close is up, a lower close
                // is down, and an exact tie goes to the equal geometries.
                var (wickContext, bodyContext) = candle.Close > candle.Open
                    ? (upWickContext, upBodyContext)
                    : candle.Close < candle.Open
                        ? (downWickContext, downBodyContext)
                        : (equalWickContext, equalBodyContext);

                // Wick
                if (highY < top)
                {
                    wickContext.BeginFigure(new Point(centerX, highY), false);
                    wickContext.LineTo(new Point(centerX, top), true);
                    wickContext.EndFigure(false);
                }

                if (lowY > bottom)
                {
                    wickContext.BeginFigure(new Point(centerX, bottom), false);
                    wickContext.LineTo(new Point(centerX, lowY), true);
                    wickContext.EndFigure(false);
                }

                // Body
                var bodyLeft = centerX - (bodyWidth / 2);
                AppendBarFigure(bodyContext, bodyLeft, top, bodyWidth, bottom, wideBody);
            }
        }

        // The indices 0, 1 and 2 passed to ResolveBrush match the up, down and equal order, and
        // the same indices are used again for the body fills.
        var upPen = new Pen(ResolveBrush(upColor, 0), 1);
        var downPen = new Pen(ResolveBrush(downColor, 1), 1);
        var equalPen = new Pen(ResolveBrush(equalColor, 2), 1);
        dc.DrawGeometry(null, upPen, upWicks);
        dc.DrawGeometry(null, downPen, downWicks);
        dc.DrawGeometry(null, equalPen, equalWicks);

        // Bodies are filled without an outline only when they are wide and the bucket is filled.
        // Otherwise they are stroked with the same pens as the wicks, which leaves hollow or
        // hairline bodies.
        if (wideBody && filled)
        {
            dc.DrawGeometry(ResolveBrush(upColor, 0), null, upBodies);
            dc.DrawGeometry(ResolveBrush(downColor, 1), null, downBodies);
            dc.DrawGeometry(ResolveBrush(equalColor, 2), null, equalBodies);
        }
        else
        {
            dc.DrawGeometry(null, upPen, upBodies);
            dc.DrawGeometry(null, downPen, downBodies);
            dc.DrawGeometry(null, equalPen, equalBodies);
        }
    }
    /// <summary>
    /// Builds a label from a "label" or "icon" drawing. It is rejected when its shifted index lies
    /// outside the visible range, its price is invalid or zero, or no text can be resolved. The
    /// colour comes from "textColor", then "color", then the SAR circle override, and finally falls
    /// back to Brush.Gray9.
    /// </summary>
    private bool TryReadLabel(
        JsonElement drawing,
        Dictionary<string, int> timeIndexMap,
        int visibleStart,
        int visibleEnd,
        Dictionary<string, JsonElement> stylesMap,
        IReadOnlyDictionary<int, string> sarCircleColorBySourceId,
        out LabelItem lbl)
    {
        lbl = default;
        var offsetBars = RenderIrLabelPosition.ReadOffset(drawing);
        // Visibility is tested on index + offsetBars. For example, with index 98, offset 3 and
        // visibleEnd 100, the sum 101 is not below 100, so the label is dropped even though its
        // own bar is visible.
        if (!TryResolveDrawingIndex(drawing, timeIndexMap, out var index) ||
            !double.IsFinite(offsetBars) ||
            index + offsetBars < visibleStart ||
            index + offsetBars >= visibleEnd)
        {
            return false;
        }

        var price = ReadDouble(drawing, "y", double.NaN);
        if (!IndicatorLine.IsValidValue(price) || price == 0)
        {
            return false;
        }

        if (!TryResolveDiscreteObjectText(drawing, out var text))
        {
            return false;
        }

        var color = ReadStyleStringFromId(drawing, "textColor", stylesMap);
        if (string.IsNullOrWhiteSpace(color))
        {
            color = ReadStyleStringFromId(drawing, "color", stylesMap);
        }

        color = ResolveSarMainCircleColor(
            _activeIndicatorId,
            _activeIndicatorName,
            drawing,
            text,
            color,
            _activeLineColorKeys,
            sarCircleColorBySourceId);
        if (string.IsNullOrWhiteSpace(color))
        {
            color = "Brush.Gray9";
        }

        // A textSize missing from the style is read as -1, which ResolveLabelTextSize replaces
        // with the theme size.
        var textSize = ResolveLabelTextSize(ReadStyleDoubleFromId(drawing, "textSize", -1, stylesMap));
        var textAlign = NormalizeTextAlign(ReadStyleStringFromId(drawing, "textAlign", stylesMap));
        var textValign = NormalizeTextValign(ReadStyleStringFromId(drawing, "textValign", stylesMap));

        lbl = new LabelItem(index, offsetBars, price, text, color, textSize, textAlign, textValign);
        return true;
    }

    /// <summary>
    /// An icon drawing gets its text from the glyph catalog for its "icon" name. Any other drawing
    /// needs type "label" and a non-empty "text". For non-label types, text is still assigned but
    /// false is returned.
    /// </summary>
    internal static bool TryResolveDiscreteObjectText(JsonElement drawing, out string text)
    {
        var type = ReadString(drawing, "type");
        if (string.Equals(type, "icon", StringComparison.OrdinalIgnoreCase))
        {
            return IndicatorIconGlyphCatalog.TryResolve(ReadString(drawing, "icon"), out text);
        }

        text = ReadString(drawing, "text");
        return string.Equals(type, "label", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrEmpty(text);
    }

    /// <summary>
    /// For the SAR main indicator's circle glyphs only, it replaces a colour that is blank or equal
    /// to one of the active line colour keys with the colour assigned to the drawing's source id. A
    /// colour set to anything else is returned unchanged, as is the original colour when no source
    /// id or mapping entry is found.
    /// </summary>
    internal static string ResolveSarMainCircleColor(
        string indicatorId,
        string indicatorName,
        JsonElement drawing,
        string text,
        string? renderIrColor,
        IReadOnlyList<string> activeLineColorKeys,
        IReadOnlyDictionary<int, string> sarCircleColorBySourceId)
    {
        if (!IsSarMainIndicator(indicatorId, indicatorName) || text != "○" && text != "●")
        {
            return renderIrColor;
        }

        if (!IsSarCircleFallbackColor(renderIrColor, activeLineColorKeys))
        {
            return renderIrColor;
        }

        return TryReadDrawingSourceId(drawing, out var sourceId) &&
            sarCircleColorBySourceId is not null &&
            sarCircleColorBySourceId.TryGetValue(sourceId, out var sampleColor)
            ? sampleColor
            : renderIrColor;
    }

    private static bool IsSarMainIndicator(string indicatorId, string indicatorName)
    {
        return string.Equals(indicatorId, IndicatorIds.CandleMainSarIndicatorId, StringComparison.Ordinal) ||
            string.Equals(indicatorName, IndicatorKeys.CandleMainSarPack, StringComparison.Ordinal) ||
            string.Equals(indicatorName, "SAR主图", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns true when the key is blank or matches an active line colour, ignoring case. Such a
    /// colour counts as a fallback rather than a deliberate circle colour.
    /// </summary>
    private static bool IsSarCircleFallbackColor(string? colorKey, IReadOnlyList<string> activeLineColorKeys)
    {
        if (string.IsNullOrWhiteSpace(colorKey))
        {
            return true;
        }

        foreach (var lineColorKey in activeLineColorKeys)
        {
            if (string.Equals(colorKey, lineColorKey, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Collects the source ids of all circle-label drawings in sorted order and assigns "green" to
    /// the smallest and "red" to every other one. For example, ids {3, 7, 9} map to 3 → green, 7 →
    /// red, 9 → red.
    /// </summary>
    private static Dictionary<int, string> BuildSarCircleColorBySourceId(RenderIrState state)
    {
        var sourceIds = new SortedSet<int>();
        foreach (var drawing in state.ObjectsById.Values)
        {
            if (IsCircleLabelDrawing(drawing) && TryReadDrawingSourceId(drawing, out var sourceId))
            {
                sourceIds.Add(sourceId);
            }
        }

        var result = new Dictionary<int, string>();
        var seed = 0;
        foreach (var sourceId in sourceIds)
        {
            result[sourceId] = seed == 0 ? "green" : "red";
            seed++;
        }

        return result;
    }

    private static bool IsCircleLabelDrawing(JsonElement drawing)
    {
        return string.Equals(ReadString(drawing, "type"), "label", StringComparison.OrdinalIgnoreCase) &&
            (string.Equals(ReadString(drawing, "text"), "○", StringComparison.Ordinal) ||
             string.Equals(ReadString(drawing, "text"), "●", StringComparison.Ordinal));
    }

    /// <summary>
    /// Parses the integer between "draw:" and the next colon of "objectId", or of "id" when
    /// objectId is blank. For example, "draw:12:line" yields 12. It fails when there is no second
    /// colon, when the segment is empty, as in "draw::x", or when the segment is not an integer.
    /// </summary>
    internal static bool TryReadDrawingSourceId(JsonElement drawing, out int sourceId)
    {
        sourceId = 0;
        var objectId = ReadString(drawing, "objectId");
        if (string.IsNullOrWhiteSpace(objectId))
        {
            objectId = ReadString(drawing, "id");
        }

        if (!objectId.StartsWith("draw:", StringComparison.Ordinal))
        {
            return false;
        }

        // Five is the length of the "draw:" prefix, so parsing starts right after it.
        const int sourceStart = 5;
        var sourceEnd = objectId.IndexOf(':', sourceStart);
        if (sourceEnd <= sourceStart)
        {
            return false;
        }

        return int.TryParse(
            objectId.AsSpan(sourceStart, sourceEnd - sourceStart),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out sourceId);
    }

    /// <summary>
    /// The X position comes from mapping.IndexToCenterX when that is available, passing the bar
    /// width so the offset can be resolved. Otherwise it comes from the viewport's candle unit
    /// width, which then must not be null. Circle glyphs are drawn as ellipses, and all other text
    /// is laid out and drawn only if TryResolveLabelDrawPoint finds a position.
    /// </summary>
    private void DrawLabel(DrawingContext dc, LabelItem lbl, RenderMapping mapping, YAxis yAxis, Rect plotArea)
    {
        var cx = mapping.IndexToCenterX is not null
            ? RenderIrLabelPosition.ResolveMappedX(
                    lbl.Index,
                    lbl.OffsetBars,
                    mapping.IndexToCenterX,
                    mapping.DataCount,
                    mapping.GetBarWidth?.Invoke() ?? 0) +
              plotArea.Left
            : IndexToCenterX(lbl.Index, mapping, plotArea) +
              (lbl.OffsetBars * mapping.ViewPort!.CandleUnitWidth);
        if (!double.IsFinite(cx))
        {
            return;
        }
        var price = lbl.PriceValue;
        var cy = yAxis.PriceToY(price) + plotArea.Top;
        var color = ResolveObjectBrush(lbl.TextColorKey, 0);
        // A true result means the label was a circle glyph, even if it was not drawn for lack of
        // room. That stops the glyph from being drawn again as text.
        if (TryDrawCircleLabel(dc, lbl, color, cx, cy, plotArea))
        {
            return;
        }

        var text = FormattedTextHelpers.MakeFormattedText(
            lbl.Text,
            color,
            lbl.TextSize,
            _labelTypefaceCache.Resolve(Themes.Fonts.DefaultFontFamily));
        if (TryResolveLabelDrawPoint(cx, cy, new Size(text.Width, text.Height), lbl.TextAlign, lbl.TextValign, plotArea, out var drawPoint))
        {
            dc.DrawText(text, drawPoint);
        }
    }

    /// <summary>
    /// Draws "●" as a filled disc and "○" as a ring instead of rendering the characters. The circle
    /// is placed as if it were a text box of its own diameter.
    /// </summary>
    private static bool TryDrawCircleLabel(
        DrawingContext dc,
        LabelItem lbl,
        IBrush brush,
        double centerX,
        double yScreen,
        Rect plotArea)
    {
        if (lbl.Text != "○" && lbl.Text != "●")
        {
            return false;
        }

        // The radius scales with text size, with a floor of 2 px. A 12 px label gives a radius of
        // 4.2, a layout box of 8.4 × 8.4 and, for the ring, a pen width of max(1, 1.2) = 1.2.
        var radius = Math.Max(2d, lbl.TextSize * 0.35);
        if (!TryResolveLabelDrawPoint(
                centerX,
                yScreen,
                new Size(radius * 2, radius * 2),
                lbl.TextAlign,
                lbl.TextValign,
                plotArea,
                out var drawPoint))
        {
            // Returning true here suppresses the label entirely when the circle does not fit
            // horizontally.
            return true;
        }

        var circleCenterX = drawPoint.X + radius;
        var circleCenterY = drawPoint.Y + radius;
        if (lbl.Text == "●")
        {
            dc.DrawEllipse(brush, null, new Point(circleCenterX, circleCenterY), radius, radius);
        }
        else
        {
            var pen = new Pen(brush, Math.Max(1d, lbl.TextSize * 0.1));
            dc.DrawEllipse(null, pen, new Point(circleCenterX, circleCenterY), radius, radius);
        }

        return true;
    }

    /// <summary>
    /// "left" puts the text wholly to the left of the anchor and "right" wholly to its right;
    /// anything else centres it. For example, anchor 100 and width 40 give 60, 100 and 80.
    /// </summary>
    internal static double ResolveTextDrawX(double anchorX, double textWidth, string textAlign)
    {
        return textAlign switch
        {
            "left" => anchorX - textWidth,
            "right" => anchorX,
            _ => anchorX - (textWidth / 2d)
        };
    }

    internal static double ResolveLabelTextSize(double protocolTextSize)
    {
        var requested = double.IsFinite(protocolTextSize) && protocolTextSize > 0
            ? protocolTextSize
            : Themes.Fonts[FontKeys.IndicatorText];
        // The size is kept between LabelTextSizeMin and LabelTextSizeMax; a missing, zero or
        // negative size uses the theme's indicator text size.
        return System.Math.Clamp(requested, LabelTextSizeMin, LabelTextSizeMax);
    }

    /// <summary>
    /// Computes the top-left corner for a text box. It fails on non-finite or non-positive sizes
    /// and on an empty plot area, and it also fails when the box would cross the plot's left or
    /// right edge. Vertical overflow is clamped instead of rejected.
    /// </summary>
    internal static bool TryResolveLabelDrawPoint(
        double anchorX,
        double anchorY,
        Size textSize,
        string textAlign,
        string textValign,
        Rect plotArea,
        out Point drawPoint)
    {
        drawPoint = default;
        if (!double.IsFinite(anchorX) ||
            !double.IsFinite(anchorY) ||
            !double.IsFinite(textSize.Width) ||
            !double.IsFinite(textSize.Height) ||
            textSize.Width <= 0 || textSize.Height <= 0 ||
            plotArea.Width <= 0 || plotArea.Height <= 0)
        {
            return false;
        }

        var left = ResolveTextDrawX(anchorX, textSize.Width, textAlign);
        if (left < plotArea.Left || left + textSize.Width > plotArea.Right)
        {
            return false;
        }

        var halfHeight = textSize.Height / 2d;
        var top = textValign switch
        {
            "top" => anchorY - textSize.Height,
            "bottom" => anchorY,
            _ => anchorY - halfHeight
        };
        // The clamp tests half the height around top, not the full box. For example, with anchorY
        // 10, height 12 and middle alignment, top is 4; since 4 - 6 is below a plot top of 0, top
        // becomes 0.
        if (top - halfHeight < plotArea.Top)
        {
            top = plotArea.Top;
        }
        else if (top + halfHeight > plotArea.Bottom)
        {
            top = plotArea.Bottom - halfHeight;
        }

        drawPoint = new Point(left, top);
        // The final result also requires the top-left corner itself to lie inside the plot area.
        return plotArea.Contains(drawPoint);
    }

    /// <summary>
    /// Matches ignoring case and returns empty for unknown values, which ResolveTextDrawX treats
    /// the same as "center".
    /// </summary>
    internal static string NormalizeTextAlign(string value)
    {
        return value.ToLowerInvariant() switch
        {
            "left" => "left",
            "right" => "right",
            "center" => "center",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Unknown values become empty, which TryResolveLabelDrawPoint places exactly like "middle".
    /// </summary>
    internal static string NormalizeTextValign(string value)
    {
        return value.ToLowerInvariant() switch
        {
            "top" => "top",
            "middle" => "middle",
            "bottom" => "bottom",
            _ => string.Empty
        };
    }

    /// <summary>
    /// A trade marker has no price of its own. It takes the low and high of the bar at its index
    /// from mapping.GetBarPriceRange, so it is skipped when that delegate is absent, returns no
    /// range, or returns invalid values.
    /// </summary>
    private static bool TryReadTradeMarker(
        JsonElement drawing,
        Dictionary<string, int> timeIndexMap,
        int visibleStart,
        int visibleEnd,
        RenderMapping mapping,
        out TradeMarkerItem marker)
    {
        marker = default;
        if (mapping.GetBarPriceRange is null
            || !TryResolveDrawingIndex(drawing, timeIndexMap, out var index)
            || index < visibleStart || index >= visibleEnd
            || !TryResolveTradeAction(ReadString(drawing, "action"), out var isBuy, out var text)
            || mapping.GetBarPriceRange(index) is not (var low, var high)
            || !IndicatorLine.IsValidValue(low)
            || !IndicatorLine.IsValidValue(high))
        {
            return false;
        }

        marker = new TradeMarkerItem(index, low, high, isBuy, text);
        return true;
    }

    /// <summary>
    /// Maps the action codes to a buy flag and label text, ignoring case. The three codes starting
    /// with B are buys; the three starting with S and CLOSEOUT are not. CLOSEOUT is accepted with
    /// empty text, while any other code returns false.
    /// </summary>
    internal static bool TryResolveTradeAction(string? action, out bool isBuy, out string text)
    {
        if (string.Equals(action, "BK", StringComparison.OrdinalIgnoreCase))
        {
            isBuy = true;
            text = "多开";
            return true;
        }

        if (string.Equals(action, "BP", StringComparison.OrdinalIgnoreCase))
        {
            isBuy = true;
            text = "平空";
            return true;
        }

        if (string.Equals(action, "BPK", StringComparison.OrdinalIgnoreCase))
        {
            isBuy = true;
            text = "空反";
            return true;
        }

        if (string.Equals(action, "SK", StringComparison.OrdinalIgnoreCase))
        {
            isBuy = false;
            text = "空开";
            return true;
        }

        if (string.Equals(action, "SP", StringComparison.OrdinalIgnoreCase))
        {
            isBuy = false;
            text = "平多";
            return true;
        }

        if (string.Equals(action, "SPK", StringComparison.OrdinalIgnoreCase))
        {
            isBuy = false;
            text = "多反";
            return true;
        }

        if (string.Equals(action, "CLOSEOUT", StringComparison.OrdinalIgnoreCase))
        {
            isBuy = false;
            text = string.Empty;
            return true;
        }

        isBuy = false;
        text = string.Empty;
        return false;
    }
}
