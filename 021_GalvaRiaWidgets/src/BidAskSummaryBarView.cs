/*
 * Draws a thin bar split between a buy share and a sell share, filled with the rise and fall theme
 * brushes. Update stores both values, clamped at zero, and asks for a repaint. Render sizes each
 * half by its ratio to the bar width, then draws either two rectangles with rounded outer corners
 * or, when ShowAngledSeparator is set, two slanted polygons built by CreatePolygon.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.CompositeControl;
using GalvaRia.Model;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using System;
using System.Linq;

namespace GalvaRia.Widgets;

internal sealed class BidAskSummaryBarView : Control
{
    public double BuyPercent { get; private set; }

    public double SellPercent { get; private set; }

    private bool _showAngledSeparator;

    /// <summary>
    /// When true the two halves meet at a slanted gap instead of a straight edge.
    /// </summary>
    public bool ShowAngledSeparator
    {
        get => _showAngledSeparator;
        set
        {
            _showAngledSeparator = value;
            InvalidateVisual();
        }
    }

    public BidAskSummaryBarView()
    {
        Height = 6;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Center;
        // Render looks up brushes by key on every paint, so passing InvalidateVisual to the theme
        // binding is enough to redraw with new token values.
        this.BindThemeTokens(InvalidateVisual);
    }

    public void Update(double buyPercent, double sellPercent)
    {
        BuyPercent = Math.Max(0, buyPercent);
        SellPercent = Math.Max(0, sellPercent);
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        if (Bounds.Width <= 1 || Bounds.Height <= 1)
        {
            return;
        }

        // Percents are not assumed to sum to 100; the bar splits by their ratio. When both are zero
        // the bar is empty and draws nothing; the floor of 1 keeps the division defined.
        if (BuyPercent + SellPercent <= 0)
        {
            return;
        }

        var total = Math.Max(1d, BuyPercent + SellPercent);
        var buyWidth = Bounds.Width * BuyPercent / total;
        // Sell takes whatever width buy leaves, so the halves always fill the bar exactly; width
        // 100 with percents 60 and 40 gives buy 60 and sell 40.
        var sellWidth = Math.Max(0, Bounds.Width - buyWidth);
        var buyRect = new Rect(0, 0, buyWidth, Bounds.Height);
        var sellRect = new Rect(buyWidth, 0, sellWidth, Bounds.Height);

        if (_showAngledSeparator)
        {
            const double gap = 2;
            // Each inner edge leans by half the bar height, and the halves sit 2 apart. For width
            // 100, height 6 and buyWidth 60, buy's edge runs from 62 at the top to 56 at the
            // bottom, and sell's from 64 to 58. Clamping to 0 and to the width keeps the points
            // inside the bar when one side is tiny.
            var slant = Bounds.Height / 2;
            var height = Bounds.Height;
            var buyEnd = buyWidth - gap / 2;
            var sellStart = buyWidth + gap / 2;
            if (BuyPercent > 0)
                context.DrawGeometry(Themes.Brushes["Brush.DataRise"], null, CreatePolygon(
                    new Point(0, 0), new Point(Math.Max(0, buyEnd + slant), 0),
                    new Point(Math.Max(0, buyEnd - slant), height), new Point(0, height)));
            if (SellPercent > 0)
                context.DrawGeometry(Themes.Brushes["Brush.DataFall"], null, CreatePolygon(
                    new Point(Math.Min(Bounds.Width, sellStart + slant), 0), new Point(Bounds.Width, 0),
                    new Point(Bounds.Width, height), new Point(Math.Min(Bounds.Width, sellStart - slant), height)));
            return;
        }

        // Buy rounds only its left corners and sell only its right ones, so the two halves read as
        // one rounded strip.
        context.DrawRectangle(Themes.Brushes["Brush.DataRise"], null, new RoundedRect(buyRect, 2, 0, 0, 2));
        context.DrawRectangle(Themes.Brushes["Brush.DataFall"], null, new RoundedRect(sellRect, 0, 2, 2, 0));
    }

    private static StreamGeometry CreatePolygon(params Point[] points)
    {
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // Builds a filled, closed figure through the points in order. It needs at least one
            // point.
            ctx.BeginFigure(points[0], true);
            for (var i = 1; i < points.Length; i++)
                ctx.LineTo(points[i]);
            ctx.EndFigure(true);
        }
        return geometry;
    }
}
