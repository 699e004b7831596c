/*
 * Implements a long/short profit-and-loss chart tool: an entry anchor, a width anchor and two
 * price lines, one above and one below the entry. The mouse handlers fill KeyPoints[0] with the
 * entry and KeyPoints[1] with a width anchor pinned to the entry price. They write the line prices
 * into the item's TwoConfig, along with each line's distance counted in price steps. Render,
 * HitTest and GetExtraHandles each rebuild one screen layout through TryBuildLayout. The drag
 * methods change only stored prices or anchors, so every reader sees an edit on its next call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

// 多空线绘制的共享逻辑。
internal static class ProfitLossLineRenderHelper
{
    /// <summary>
    /// Default distance between entry and each line, counted in price steps, used when the pointer
    /// gives no distance and when old data lacks a value.
    /// </summary>
    private const double DefaultProtocolScale = 5;
    /// <summary>
    /// Pixel width of a new drawing to the right of the entry, before clamping to the plot area.
    /// </summary>
    private const double DefaultScreenWidth = 350;
    /// <summary>
    /// If clamping leaves less than this many pixels to the right of the entry, the width anchor is
    /// placed this far to the left instead.
    /// </summary>
    private const double MinimumScreenWidth = 5;
    private const double DefaultLabelFontSize = 10;
    /// <summary>
    /// Screen and price values computed once per call by TryBuildLayout. First is the profit line
    /// and Second is the loss line, which is normally above and below the entry respectively.
    /// </summary>
    private readonly record struct ProfitLossLayout(double EntryX, double EntryY, double EntryPrice, double FirstY, double FirstPrice, double SecondY, double SecondPrice, double Left, double Right, MultiLineItem? FirstLine, MultiLineItem? SecondLine, string PriceFormat);

    public static bool OnMouseDown(DrawingToolContext ctx, IDrawingProjection? proj, Point screenPoint)
    {
        // Without a pending item or a projection there is nothing to place, so the event is left
        // for other handlers.
        if (ctx.PendingItem == null || proj == null) return false;

        // Clamping before Unproject keeps every anchor inside the visible price and time range.
        var clampedPoint = ClampToPlotArea(screenPoint, proj.PlotArea);
        var anchor = proj.Unproject(clampedPoint);

        // First click: the entry is placed and the lines get their default distance. Passing the
        // same anchor twice makes the distance zero, which SyncPriceLinesFromPointer replaces with
        // five price steps.
        if (ctx.State != DrawingToolState.Drawing || ctx.PendingItem.KeyPoints.Count == 0)
        {
            ctx.PendingItem.KeyPoints.Add(anchor);
            SyncPriceLinesFromPointer(
                ctx.PendingItem,
                anchor,
                anchor,
                ResolvePriceIncrement(proj.DataProvider?.CurrentSecurity));
            // The width anchor is created at once, so the item already has the two key points the
            // layout needs while the pointer moves.
            SetDefaultWidthAnchor(ctx.PendingItem, anchor, clampedPoint, proj);
            ctx.PlacedAnchorCount = 1;
            ctx.State = DrawingToolState.Drawing;
            return true;
        }

        // Second click: the entry stays fixed and only the line distance is taken from the
        // pointer, after which the item is finished and selected.
        var entryAnchor = ctx.PendingItem.KeyPoints[0];

        SyncPriceLinesFromPointer(
            ctx.PendingItem,
            entryAnchor,
            anchor,
            ResolvePriceIncrement(proj.DataProvider?.CurrentSecurity));
        ctx.PlacedAnchorCount = 2;
        ctx.PendingItem.IsSelected = true;
        ctx.State = DrawingToolState.OverAndSelected;
        return true;
    }

    public static bool OnMouseMove(DrawingToolContext ctx, IDrawingProjection? proj, Point screenPoint)
    {
        // Only live while drawing after the first click; otherwise the move belongs to other
        // handlers.
        if (ctx.State != DrawingToolState.Drawing || ctx.PendingItem == null || ctx.PendingItem.KeyPoints.Count == 0 || proj == null) 
            return false;

        var anchor = proj.Unproject(ClampToPlotArea(screenPoint, proj.PlotArea));
        var entryAnchor = ctx.PendingItem.KeyPoints[0];
        
        // Both lines follow the pointer's vertical distance from the entry. With entry 100,
        // pointer at 103 and step 0.5, profit becomes 103, loss 97 and both values 6.
        SyncPriceLinesFromPointer(
            ctx.PendingItem,
            entryAnchor,
            anchor,
            ResolvePriceIncrement(proj.DataProvider?.CurrentSecurity));
        return true;
    }
    public static void Render(DrawingContext dc, DrawingItem item, IDrawingProjection? proj, string firstContent, string secondContent)
    {
        // Items with fewer than two key points draw nothing.
        if (!TryBuildLayout(item, proj, out var layout))
            return;

        var labelBrushKeys = ResolveLabelBackgroundBrushKeys(item);
        // The shaded bands go first, so the three lines and labels are painted on top of them.
        DrawBackground(
            dc,
            item,
            layout.FirstLine,
            layout.Left,
            layout.Right,
            layout.FirstY,
            layout.EntryY);
        DrawBackground(
            dc,
            item,
            layout.SecondLine,
            layout.Left,
            layout.Right,
            layout.SecondY,
            layout.EntryY);

        var outlinePen = DrawingToolHelper.CreatePen(item.Style);
        dc.DrawLine(outlinePen, new Point(layout.Left, layout.FirstY), new Point(layout.Right, layout.FirstY));
        dc.DrawLine(outlinePen, new Point(layout.Left, layout.EntryY), new Point(layout.Right, layout.EntryY));
        dc.DrawLine(outlinePen, new Point(layout.Left, layout.SecondY), new Point(layout.Right, layout.SecondY));

        // Lines are always drawn; the labels are drawn only when the item's mark is shown.
        if (!DrawingToolHelper.ShouldShowMark(item)) return;

        DrawLabel(
            dc,
            item,
            layout.FirstLine,
            firstContent,
            layout.FirstPrice,
            layout.EntryPrice,
            layout.FirstY,
            layout.EntryY,
            layout.Left,
            layout.Right,
            layout.PriceFormat,
            labelBrushKeys.FirstBrushKey);
        DrawEntryLabel(
            dc,
            item,
            layout,
            labelBrushKeys.EntryBrushKey);
        DrawLabel(
            dc,
            item,
            layout.SecondLine,
            secondContent,
            layout.SecondPrice,
            layout.EntryPrice,
            layout.SecondY,
            layout.EntryY,
            layout.Left,
            layout.Right,
            layout.PriceFormat,
            labelBrushKeys.SecondBrushKey);
    }

    /// <summary>
    /// A point hits when it lies within the horizontal span, widened by tolerance, and is within
    /// tolerance of the entry line or either price line.
    /// </summary>
    public static bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection? proj)
    {
        if (!TryBuildLayout(item, proj, out var layout))
            return false;
        if (pt.X < layout.Left - tolerance || pt.X > layout.Right + tolerance)
            return false;

        return Math.Abs(pt.Y - layout.EntryY) <= tolerance
            || Math.Abs(pt.Y - layout.FirstY) <= tolerance
            || Math.Abs(pt.Y - layout.SecondY) <= tolerance;
    }

    /// <summary>
    /// Handles sit at the entry's x on each visible line. A hidden line shifts the next handle's
    /// index down, which DragExtraHandle mirrors.
    /// </summary>
    public static IReadOnlyList<Point>? GetExtraHandles(DrawingItem item, IDrawingProjection? proj)
    {
        if (!TryBuildLayout(item, proj, out var layout))
            return null;

        var handles = new List<Point>(2);
        // A null line counts as visible, matching how DrawBackground and DrawLabel treat it.
        if (layout.FirstLine?.IsVisible != false)
            handles.Add(new Point(layout.EntryX, layout.FirstY));
        if (layout.SecondLine?.IsVisible != false)
            handles.Add(new Point(layout.EntryX, layout.SecondY));
        return handles;
    }

    public static void DragExtraHandle(DrawingItem item, int handleIndex, Point screenPos, IDrawingProjection? proj)
    {
        if (item.KeyPoints.Count < 2)
            return;

        var anchor = proj!.Unproject(screenPos);

        // A projection outside the data can give a non-finite price; the drag is then ignored.
        if (!double.IsFinite(anchor.Price))
            return;

        var profitVisible = item.TwoConfig?.ProfitLine?.IsVisible != false;
        var lossVisible = item.TwoConfig?.LossLine?.IsVisible != false;
        var priceStep = ResolvePriceIncrement(proj.DataProvider?.CurrentSecurity);

        var entryPrice = item.KeyPoints[0].Price;
        // The profit handle cannot go below the entry: Math.Max clamps it, so the line sits on the
        // entry at worst.
        if (handleIndex == 0
            && profitVisible
            && item.TwoConfig?.ProfitLine != null)
        {
            UpdateConfiguredLineFromEntry(
                item.TwoConfig.ProfitLine,
                Math.Max(anchor.Price, entryPrice),
                entryPrice,
                priceStep);
            return;
        }

        // The loss handle is index 1 when the profit handle exists and index 0 when it is hidden,
        // the same order GetExtraHandles produces.
        if (handleIndex == (profitVisible ? 1 : 0)
            && lossVisible
            && item.TwoConfig?.LossLine != null)
        {
            UpdateConfiguredLineFromEntry(
                item.TwoConfig.LossLine,
                Math.Min(anchor.Price, entryPrice),
                entryPrice,
                priceStep);
        }
    }

    /// <summary>
    /// Moves an anchor to a candidate and reports whether it was accepted. Index 1 moves the width
    /// anchor; index 0 moves the entry, but only between the two line prices.
    /// </summary>
    internal static bool TryDragAnchor(
        DrawingItem item,
        int anchorIndex,
        DrawingAnchor candidate,
        IDrawingProjection projection)
    {
        if (item.KeyPoints.Count < 2 || !double.IsFinite(candidate.Price))
            return false;

        var entry = item.KeyPoints[0];
        if (anchorIndex == 1)
        {
            // The width anchor keeps the entry's price, so only its time and position change.
            SetWidthAnchor(item, candidate, entry);
            return true;
        }

        if (anchorIndex != 0)
            return false;

        var profitLine = item.TwoConfig?.ProfitLine;
        var lossLine = item.TwoConfig?.LossLine;
        var priceStep = ResolvePriceIncrement(projection.DataProvider?.CurrentSecurity);
        // Line prices are resolved before the entry moves, so they stay fixed in absolute price.
        var profitPrice = ResolveConfiguredPrice(entry.Price, profitLine, priceStep, true);
        var lossPrice = ResolveConfiguredPrice(entry.Price, lossLine, priceStep, false);
        var lowerPrice = Math.Min(profitPrice, lossPrice);
        var upperPrice = Math.Max(profitPrice, lossPrice);
        // An entry outside the line range is refused, keeping profit at or above entry and loss at
        // or below it.
        if (candidate.Price < lowerPrice || candidate.Price > upperPrice)
            return false;

        var width = item.KeyPoints[1];
        item.KeyPoints[0] = candidate;
        // The saved width anchor is rebuilt with the new entry price, keeping KeyPoints[1] level
        // with KeyPoints[0].
        SetWidthAnchor(item, width, candidate);
        // Only the step counts change here. With profit 106, loss 97, step 1 and a new entry of
        // 102, the values become 4 and 5.
        UpdateConfiguredLineFromEntry(profitLine, profitPrice, candidate.Price, priceStep);
        UpdateConfiguredLineFromEntry(lossLine, lossPrice, candidate.Price, priceStep);
        return true;
    }

    /// <summary>
    /// Stores the absolute price and its distance from the entry in price steps. A null line is
    /// skipped.
    /// </summary>
    private static void UpdateConfiguredLineFromEntry(
        MultiLineItem? line,
        double linePrice,
        double entryPrice,
        double priceStep)
    {
        if (line == null)
            return;

        var distance = Math.Abs(linePrice - entryPrice);
        line.Price = linePrice;
        line.Value = distance / NormalizePriceStep(priceStep);
    }

    /// <summary>
    /// Places both lines symmetrically about the entry and creates TwoConfig first if the item has
    /// none.
    /// </summary>
    private static void SyncPriceLinesFromPointer(
        DrawingItem item,
        DrawingAnchor entryAnchor,
        DrawingAnchor rawAnchor,
        double priceStep)
    {
        var config = EnsureTwoConfig(item);
        var difference = Math.Abs(rawAnchor.Price - entryAnchor.Price);
        // A near-zero pointer distance would collapse the lines onto the entry. Five steps are
        // used instead, for example 2.5 with step 0.5.
        if (difference < 0.00000001)
            difference = NormalizePriceStep(priceStep) * DefaultProtocolScale;

        // The null-forgiving operators rely on EnsureTwoConfig building both lines when it creates
        // the config.
        config.ProfitLine!.Price = entryAnchor.Price + difference;
        config.LossLine!.Price = entryAnchor.Price - difference;
        var scale = difference / NormalizePriceStep(priceStep);
        config.ProfitLine.Value = scale;
        config.LossLine.Value = scale;
    }

    /// <summary>
    /// Creates the config on first use. For BearProfitLine the upper (profit) and lower (loss)
    /// lines swap labels and brushes, so the upper line is shown green with the stop label.
    /// </summary>
    private static TwoConfig EnsureTwoConfig(DrawingItem item)
    {
        if (item.TwoConfig != null)
            return item.TwoConfig;

        item.TwoConfig = new TwoConfig
        {
            IsPercentMode = true,
            ShowText = true,
            ProfitLine = item.ToolType == DrawingToolType.BearProfitLine ? BuildLine(1, "Brush.Green6", "止损") : BuildLine(1, "Brush.Red6", "止盈"),
            LossLine = item.ToolType == DrawingToolType.BearProfitLine ? BuildLine(2, "Brush.Red6", "止盈") : BuildLine(2, "Brush.Green6", "止损")
        };
        // The attribute flags are written together with the config's percent-mode and show-text
        // values.
        item.ExtraAttributes["IsPercentMode"] = "1";
        item.ExtraAttributes["MarkShow"] = "1";
        return item.TwoConfig;
    }

    private static MultiLineItem BuildLine(int index, string brushKey, string label)
        => new()
        {
            Index = index,
            Value = DefaultProtocolScale,
            IsVisible = true,
            BrushKey = brushKey,
            Opacity = 0.15,
            Label = label
        };

    /// <summary>
    /// Builds the width anchor from the raw anchor's time data but the entry's price. It also
    /// copies extra properties and trims KeyPoints to exactly two entries.
    /// </summary>
    private static void SetWidthAnchor(DrawingItem item, DrawingAnchor rawAnchor, DrawingAnchor entryAnchor)
    {
        var anchor = new DrawingAnchor(
            rawAnchor.Distance,
            rawAnchor.RealTime,
            entryAnchor.Price,
            entryAnchor.OpenPrice)
        {
            CurrentDisplayTime = rawAnchor.CurrentDisplayTime
        };
        foreach (var pair in rawAnchor.ExtraProperty)
            anchor.ExtraProperty[pair.Key] = pair.Value;

        if (item.KeyPoints.Count == 1)
            item.KeyPoints.Add(anchor);
        else
            item.KeyPoints[1] = anchor;

        if (item.KeyPoints.Count > 2)
            item.KeyPoints.RemoveRange(2, item.KeyPoints.Count - 2);
    }

    /// <summary>
    /// Clamps the default right edge to the plot area. If fewer than 5 pixels remain, as with an
    /// entry at x 998 and a right edge at 1000, the anchor goes to x 993 instead.
    /// </summary>
    private static void SetDefaultWidthAnchor(DrawingItem item, DrawingAnchor entryAnchor, Point entryPoint, IDrawingProjection projection)
    {
        var plotArea = projection.PlotArea;
        var desiredWidthPoint = new Point(entryPoint.X + DefaultScreenWidth, entryPoint.Y);
        var width = ClampToPlotArea(desiredWidthPoint, plotArea);
        if (width.X - entryPoint.X < MinimumScreenWidth)
            width = new Point(Math.Max(plotArea.Left, entryPoint.X - MinimumScreenWidth), entryPoint.Y);

        SetWidthAnchor(item, projection.Unproject(width), entryAnchor);
    }

    private static Point ClampToPlotArea(Point point, Rect plotArea)
    {
        var x = Math.Clamp(point.X, plotArea.Left, plotArea.Right);
        var y = Math.Clamp(point.Y, plotArea.Top, plotArea.Bottom);
        return new Point(x, y);
    }


    /// <summary>
    /// Projects both anchors and both line prices to screen coordinates. Returns false when the
    /// item has fewer than two key points.
    /// </summary>
    private static bool TryBuildLayout(
        DrawingItem item,
        IDrawingProjection? proj,
        out ProfitLossLayout layout)
    {
        layout = default;
        if (item.KeyPoints.Count < 2)
            return false;

        var anchor0 = item.KeyPoints[0];
        var anchor1 = item.KeyPoints[1];

        var p0 = proj!.Project(anchor0);
        var p1 = proj.Project(anchor1);

        var profitLine = item.TwoConfig?.ProfitLine;
        var lossLine = item.TwoConfig?.LossLine;
        var priceStep = ResolvePriceIncrement(proj.DataProvider?.CurrentSecurity);
        // Explicit line prices win; otherwise the price is derived from the stored step count.
        var profitPrice = ResolveConfiguredPrice(anchor0.Price, profitLine, priceStep, true);
        var lossPrice = ResolveConfiguredPrice(anchor0.Price, lossLine, priceStep, false);
        var firstY = ProjectY(proj, anchor0, profitPrice);
        var secondY = ProjectY(proj, anchor0, lossPrice);

        // Min and max let the width anchor lie on either side of the entry; the helper may widen
        // or trim the span to the plot area.
        var (left, right) = ResolveHorizontalSpan(item, proj.PlotArea, Math.Min(p0.X, p1.X), Math.Max(p0.X, p1.X));

        layout = new ProfitLossLayout(
            p0.X,
            p0.Y,
            anchor0.Price,
            firstY,
            profitPrice,
            secondY,
            lossPrice,
            left,
            right,
            profitLine,
            lossLine,
            ResolvePriceFormat(anchor0.Price, profitPrice, lossPrice));
        return true;
    }

    internal static (double Left, double Right) ResolveHorizontalSpan(
        DrawingItem item,
        Avalonia.Rect plotArea,
        double anchorLeft,
        double anchorRight)
        => DrawingToolHelper.ResolveHorizontalSpan(item, plotArea, anchorLeft, anchorRight);

    /// <summary>
    /// Example: with no stored price, Value 5 and step 0.2, the distance is 1.0, so an upper line
    /// at entry 100 sits at 101.
    /// </summary>
    internal static double ResolveConfiguredPrice(
        double entryPrice,
        MultiLineItem? line,
        double priceStep,
        bool isUpperLine)
    {
        // 兼容旧存档：旧协议未写 price，只能按 Value × priceStep 回退。
        if (line?.Price is double explicitPrice && double.IsFinite(explicitPrice))
            return explicitPrice;

        // A missing line falls back to the default five steps; Math.Abs keeps a negative value
        // from flipping the side.
        var distance = Math.Abs(line?.Value ?? DefaultProtocolScale) * NormalizePriceStep(priceStep);
        return isUpperLine ? entryPrice + distance : entryPrice - distance;
    }

    /// <summary>
    /// Returns 1.0 for a missing or bad security. It then tries the variety's positive, finite
    /// price step, and finally falls back to one unit of the market's last decimal digit, e.g. 0.01
    /// for two digits.
    /// </summary>
    internal static double ResolvePriceIncrement(Security? security)
    {
        if (security == null || Security.IsNullOrBad(security))
            return 1.0;

        var code = new Code_F(security.Code.ToString(), security.Market);
        if (VarietyManager.VarietyInfos.TryGetValue(code.GetVarietyCode(), out var info)
            && double.IsFinite(info.PriceStep)
            && info.PriceStep > 0)
        {
            return info.PriceStep;
        }

        var digits = MarketEx.Info(security.Market).DecimalDigits;
        return Math.Pow(10, -digits);
    }

    /// <summary>
    /// Guards every division by the step, so a zero or NaN step cannot make the values infinite.
    /// </summary>
    private static double NormalizePriceStep(double priceStep)
        => double.IsFinite(priceStep) && priceStep > 0 ? priceStep : 1.0;

    /// <summary>
    /// Reuses the basis anchor's time fields so that only the price changes the projected y.
    /// </summary>
    private static double ProjectY(IDrawingProjection proj, DrawingAnchor basis, double price)
    {
        var anchor = new DrawingAnchor(basis.Distance, basis.RealTime, price, basis.OpenPrice);
        return proj.Project(anchor).Y;
    }

    /// <summary>
    /// Uses two decimals when every price rounds cleanly to two, otherwise four. For example,
    /// 100.25 gives F2 while 100.125 gives F4.
    /// </summary>
    private static string ResolvePriceFormat(params double[] prices)
    {
        var digits = 0;
        foreach (var price in prices)
        {
            var rounded = Math.Round(price, 2);
            digits = Math.Max(digits, Math.Abs(price - rounded) < 0.0000001 ? 2 : 4);
        }

        return "F" + digits.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Shades the band between a line and the entry. A null line uses the style's background brush;
    /// a hidden line draws nothing.
    /// </summary>
    private static void DrawBackground(DrawingContext dc, DrawingItem item, MultiLineItem? line, double left, double right, double lineY, double entryY)
    {
        if (line?.IsVisible == false) return;
        
        var backBrush = line is null
            ? DrawingToolHelper.GetBackgroundBrush(item.Style)
            : DrawingToolHelper.CreateLegacyFillBrush(item.Style, line);

        var rect = new Rect(left, Math.Min(lineY, entryY), right - left, Math.Abs(lineY - entryY));
        dc.DrawRectangle(backBrush, null, rect);
    }

    private static void DrawLabel(
        DrawingContext dc,
        DrawingItem item,
        MultiLineItem? line,
        string content,
        double price,
        double entryPrice,
        double y,
        double entryY,
        double left,
        double right,
        string priceFormat,
        string backgroundBrushKey)
    {
        if (line?.IsVisible == false) return;

        // Percent is measured against the entry price. An entry near zero shows "--" instead of
        // dividing by it.
        var diff = Math.Abs(price - entryPrice);
        var pct = Math.Abs(entryPrice) > 0.00000001
            ? (diff / Math.Abs(entryPrice) * 100).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "%"
            : "--";
        // Example: content plus 106 against entry 100 with format F2 reads "content:106.00(6.00,
        // 6.00%)".
        var text = $"{content}:{price.ToString(priceFormat, System.Globalization.CultureInfo.InvariantCulture)}" +
                   $"({diff.ToString(priceFormat, System.Globalization.CultureInfo.InvariantCulture)}, {pct})";

        // Labels for lines above the entry sit above the line; others sit below it.
        DrawTextBlock(
            dc,
            item,
            text,
            y,
            left,
            right,
            backgroundBrushKey,
            y < entryY ? -1 : 1);
    }

    private static void DrawEntryLabel(
        DrawingContext dc,
        DrawingItem item,
        ProfitLossLayout layout,
        string backgroundBrushKey)
    {
        // The first distance is the upper line's and the second the lower line's;
        // ResolveRiskRewardRatioText decides which one is the reward.
        var firstDifference = Math.Abs(layout.FirstPrice - layout.EntryPrice);
        var secondDifference = Math.Abs(layout.EntryPrice - layout.SecondPrice);
        var ratio = ResolveRiskRewardRatioText(item.ToolType, firstDifference, secondDifference);
        var text = "开仓:" + layout.EntryPrice.ToString(layout.PriceFormat, System.Globalization.CultureInfo.InvariantCulture)
                   + ",风险回报比:" + ratio;
        DrawTextBlock(
            dc,
            item,
            text,
            layout.EntryY,
            layout.Left,
            layout.Right,
            backgroundBrushKey,
            0);
    }

    /// <summary>
    /// Measures the text, places its box with ResolveTextBlockBounds and paints a rounded
    /// background behind it. The 4 and 3 pixel text offsets match the box padding.
    /// </summary>
    private static void DrawTextBlock(
        DrawingContext dc,
        DrawingItem item,
        string text,
        double y,
        double left,
        double right,
        string brushKey,
        int verticalKind)
    {
        var formattedText = DrawingToolHelper.CreateFormattedText(
            item,
            text,
            DrawingToolHelper.ResolveFontSize(item, DefaultLabelFontSize),
            GalvaRia.UI.Themes.Brushes["Brush.TextPrimary"]);

        var bounds = ResolveTextBlockBounds(
            new Size(formattedText.Width, formattedText.Height),
            y,
            left,
            right,
            verticalKind);
        dc.DrawRectangle(
            GalvaRia.UI.Themes.Brushes[brushKey],
            null,
            new RoundedRect(bounds, new CornerRadius(3)));
        dc.DrawText(formattedText, new Point(bounds.X + 4, bounds.Y + 3));
    }

    /// <summary>
    /// Centers the box horizontally on the span. With text width 80 over span 0 to 200, x is 56 and
    /// the box is 88 wide.
    /// </summary>
    internal static Rect ResolveTextBlockBounds(
        Size textSize,
        double y,
        double left,
        double right,
        int verticalKind)
    {
        var x = left + ((right - left) / 2) - (textSize.Width / 2) - 4;
        // A negative kind puts the box's bottom 5 pixels above y; zero centers it 2 pixels above
        // y; a positive kind puts its top 5 pixels below y.
        var blockY = verticalKind switch
        {
            < 0 => y - textSize.Height - 11,
            0 => y - (textSize.Height / 2) - 5,
            _ => y + 5
        };
        return new Rect(
            new Point(x, blockY),
            new Size(textSize.Width + 8, textSize.Height + 6));
    }

    /// <summary>
    /// The upper and lower label colours swap for BearProfitLine, matching the line order set up in
    /// EnsureTwoConfig.
    /// </summary>
    internal static (string FirstBrushKey, string EntryBrushKey, string SecondBrushKey) ResolveLabelBackgroundBrushKeys(DrawingItem item)
        => item.ToolType == DrawingToolType.BearProfitLine
            ? ("Brush.DataFall", "Brush.VisualizationPrimary", "Brush.DataRise")
            : ("Brush.DataRise", "Brush.VisualizationPrimary", "Brush.DataFall");

    internal static string ResolveRiskRewardRatioText(
        DrawingToolType toolType,
        double firstDifference,
        double secondDifference)
    {
        // For BearProfitLine the lower distance is the reward. For a long tool, distances 6 above
        // and 3 below give "2.00".
        var profitDifference = toolType == DrawingToolType.BearProfitLine ? secondDifference : firstDifference;
        var lossDifference = toolType == DrawingToolType.BearProfitLine ? firstDifference : secondDifference;
        // A drawing with both lines on the entry shows "1.00" instead of "--".
        if (profitDifference == 0 && lossDifference == 0)
        {
            profitDifference = 1;
            lossDifference = 1;
        }

        return lossDifference == 0
            ? "--"
            : Math.Abs(profitDifference / lossDifference)
                .ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string ResolveLineBrushKey(DrawingItem item, MultiLineItem? line)
    {
        // A line's own brush key wins; otherwise the style's line colour is used.
        if (!string.IsNullOrWhiteSpace(line?.BrushKey))
            return line.BrushKey;

        return item.Style.LineColor;
    }
}
