/*
 * Draws a capital-flow chart in one of two modes fixed at construction. The first is four rows of
 * net amounts with bars growing left or right from the centre line. The second is a ring of eight
 * outflow and inflow slices with percent labels in side columns. SetData stores the breakdown and,
 * in ring mode, flattens it into _ringAmounts and rebuilds labels; Render then draws only from
 * that cached state. RefreshTheme runs on theme changes and on attach: it re-measures row height,
 * reloads palette brushes and the typeface, and resizes the control. Pointer events record the
 * position and map it to a hovered slice, which is enlarged while the others are dimmed and a
 * popover shows its amount and share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Automation;
using Avalonia.Markup.Xaml.Styling;
using GalvaRia.Business.MarketClassification;
using GalvaRia.Model;
using GalvaRia.UI;
using static GalvaRia.UI.Themes;

namespace GalvaRia.Widgets.StockAnalysis;

internal sealed partial class StockCapitalFlowChart : Control
{
	private readonly bool _ring;
	private readonly ResourceInclude _ringPalette;
	CapitalFlowBreakdown _data;
	/// <summary>
	/// One brush per ring slice, indexed like _ringAmounts and filled from SegmentBrushKeys; an
	/// entry stays null when the palette lacks that key.
	/// </summary>
	readonly IBrush[] _segmentBrushes = new IBrush[8];
	/// <summary>
	/// Percent text per slice, null for zero-amount slices or when there is no ring to draw.
	/// </summary>
	readonly FormattedText[] _ringLabels = new FormattedText[8];
	Typeface _ringTypeface = new(Fonts.DefaultFontFamily);
	/// <summary>
	/// Width reserved for a side label column: the widest label plus padding, never less than
	/// RingLabelEdge. It feeds RingScale, so wider labels shrink the ring.
	/// </summary>
	double _ringLabelEdge = RingLabelEdge;
	/// <summary>
	/// Radii below are in unscaled units and are multiplied by RingScale before use.
	/// </summary>
	const double RingHeight = 192;
	const double RingGuideStartRadius = 63;
	const double RingGuideElbowRadius = 74;
	const double RingLabelPreferredRadius = 80;
	const double RingGuideMinimumRun = 16;
	const double RingLabelEdge = 40;
	const double RingLabelPadding = 8;
	const double RingLabelRowGap = 4;
	const double RingGuideLabelGap = 5;
	const double RingGuideElbowTaper = 0.25;
	double _netRowHeight = 20;
	double[] _ringAmounts = Array.Empty<double>();
	double _ringTotal;
	/// <summary>
	/// Last pointer position in control coordinates, null when the pointer is not over the ring.
	/// </summary>
	Point? _ringPointer;
	/// <summary>
	/// Index into _ringAmounts of the slice under the pointer, or -1.
	/// </summary>
	int _hoveredSegment = -1;
	readonly FxPopover _ringPopover;
	readonly FxTextBlock _ringDetails;

	internal StockCapitalFlowChart(bool ring)
	{
		_ring = ring;
		if(ring)
		{
			MaxWidth = 400;
			_ringPalette = new ResourceInclude(new Uri("avares://GalvaRia.Widgets/"))
			{
				Source = new Uri("avares://GalvaRia.Widgets/StockAnalysis/StockCapitalFlowPalette.axaml")
			};
		}
		// Provisional height; RefreshTheme recomputes it once theme metrics are known.
		Height = ring ? RingHeight : 84;
		ClipToBounds = true;
		if(ring)
		{
			_ringDetails = new FxTextBlock { TextWrapping = TextWrapping.NoWrap };
			_ringDetails.SetFontSizeKey(FontKeys.Smaller);
			_ringDetails.SetForegroundKey("Brush.TextPrimary");
			_ringPopover = new FxPopover
			{
				PlacementTarget = this,
				Placement = PlacementMode.Pointer,
				HorizontalOffset = 8,
				VerticalOffset = 8,
				ShouldUseOverlayLayer = true,
				FocusBodyOnOpen = false,
				RestoreFocusOnClose = false,
				TrapFocus = false,
				CloseOnLightDismiss = false,
				IsDismissButtonVisible = false,
				PopoverContent = _ringDetails
			};
			// Keeps the popover body from taking pointer input while it sits near the pointer.
			if(_ringPopover.Child is not null)
			{
				_ringPopover.Child.IsHitTestVisible = false;
			}
			((ISetLogicalParent)_ringPopover).SetParent(this);
			// Closes the popover and drops hover state when the chart leaves the visual tree.
			DetachedFromVisualTree += (_, _) => ClearRingHover();
		}
		this.BindThemeTokens(RefreshTheme);
		AttachedToVisualTree += (_, _) => RefreshTheme();
	}

	private void RefreshTheme()
	{
		// Row height is the larger of 20 scaled by the font scale and the label height plus 2,
		// rounded up; for example, scale 1.25 gives 25 and an 18-high label gives 20, so rows are
		// 25.
		_netRowHeight = Math.Max(Math.Ceiling(20 * ThemeManager.Current.FontScale), Math.Ceiling(Label("净特大单", "Brush.TextSecondary").Height + 2));
		if(!_ring)
		{
			// Four rows plus the 2-pixel top and bottom margins used by DrawNet, e.g. 25 * 4 + 4 =
			// 104.
			Height = _netRowHeight * 4 + 4;
		}
		UpdateRingResources();
		if(_ring)
		{
			var rowHeight = RingText("0%", null).Height;
			// Tall enough for all eight labels stacked in one column with gaps; with 15-high rows
			// that is 16 + 120 + 28 = 164, so the 192 minimum wins.
			Height = Math.Max(RingHeight,
				Math.Ceiling(RingGuideMinimumRun + SegmentBrushKeys.Length * rowHeight + (SegmentBrushKeys.Length - 1) * RingLabelRowGap));
			UpdateRingLabels();
		}
		ClearRingHover();
		InvalidateVisual();
	}

	internal void SetData(CapitalFlowBreakdown data)
	{
		_data = data;
		var txt = string.Join("\n", data.Categories.Select(c =>
			$"{c.Name}：流入 {Money(c.Inflow)} 万元 / 流出 {Money(c.Outflow)} 万元"));
		if(_ring)
		{
			// A ring is built only from exactly four categories whose inflow and outflow are all
			// finite and non-negative; otherwise the amounts are empty and DrawRing shows the
			// placeholder. Order is outflows 0..3 followed by inflows 3..0, so index 7 is category
			// 0's inflow.
			_ringAmounts = data.Categories.Count == CategoryNames.Length && data.Categories.All(c =>
				c.Inflow is { } inflow && double.IsFinite(inflow) && inflow >= 0
				&& c.Outflow is { } outflow && double.IsFinite(outflow) && outflow >= 0)
				? [..data.Categories.Select(c => c.Outflow!.Value), ..data.Categories.Reverse().Select(c => c.Inflow!.Value)]
				: Array.Empty<double>();
			_ringTotal = _ringAmounts.Sum();
			UpdateRingLabels();
			// Forced so an open popover picks up the new amounts even when the pointer stays on
			// the same slice.
			UpdateRingHover(force: true);
		}
		else
		{
			// Net mode uses a plain tooltip; ring mode shows per-slice details in the popover
			// instead.
			ToolTip.SetTip(this, txt);
		}
		AutomationProperties.SetName(this, _ring ? "资金占比" : "净单流向");
		AutomationProperties.SetHelpText(this, txt);
		InvalidateVisual();
	}

	protected override void OnPointerEntered(PointerEventArgs e)
	{
		base.OnPointerEntered(e);
		if(!_ring) { return; }
		_ringPointer = e.GetPosition(this);
		UpdateRingHover(false);
	}
	protected override void OnPointerMoved(PointerEventArgs e)
	{
		base.OnPointerMoved(e);
		if(!_ring) { return; }
		_ringPointer = e.GetPosition(this);
		UpdateRingHover(false);
	}
	protected override void OnPointerExited(PointerEventArgs e)
	{
		base.OnPointerExited(e);
		ClearRingHover();
	}
	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		// A size change moves the centre and the scale, so the recorded hover no longer matches
		// the drawing.
		if(change.Property == BoundsProperty)
		{
			ClearRingHover();
		}
	}
	private void ClearRingHover()
	{
		if(!_ring) { return; }
		_ringPointer = null;
		_hoveredSegment = -1;
		if(_ringPopover is not null)
		{
			_ringPopover.IsOpen = false;
		}
		InvalidateVisual();
	}
	private void UpdateRingHover(bool force = false)
	{
		var hovered = -1;
		if(_ringPointer is { } pointer && _ringTotal > 0 && double.IsFinite(_ringTotal))
		{
			Vector delta = pointer - RingCenter;
			// While any slice is hovered the hit radius grows by the hover expansion, matching the
			// enlarged slice drawn by DrawRing.
			var expansion = _hoveredSegment >= 0 ? RingHoverExpansion : 0;
			var outerRadius = RingOuterRadius + expansion;
			if(delta.Length >= RingInnerRadius && delta.Length <= outerRadius)
			{
				// Angle is measured clockwise from twelve o'clock in [0, Tau), matching DrawRing's
				// start at -PI/2: a pointer straight above the centre gives Atan2 = -PI/2, hence
				// 0; one to the right gives PI/2.
				var angle = (Math.Atan2(delta.Y, delta.X) + Math.PI / 2 + Math.Tau) % Math.Tau;
				double start = 0;
				for(var i = 0; i < _ringAmounts.Length; i++)
				{
					// Cumulative end angle of slice i. Zero-amount slices add nothing and are
					// skipped by the test below.
					start += _ringAmounts[i] / _ringTotal * Math.Tau;
					if(_ringAmounts[i] > 0 && angle < start)
					{
						hovered = i;
						break;
					}
				}
			}
		}
		// Unless forced, nothing is redrawn while the pointer stays over the same slice or over
		// none.
		if(!force && hovered == _hoveredSegment) { return; }
		if(_ringPopover is null || _ringDetails is null) { return; }
		if(hovered != _hoveredSegment)
		{
			// When the slice changes, the popover is closed here and reopened below rather than
			// left open.
			_ringPopover.IsOpen = false;
		}
		_hoveredSegment = hovered;
		if(hovered < 0 || _data is null)
		{
			_ringPopover.IsOpen = false;
			InvalidateVisual();
			return;
		}
		var category = _data.Categories[RingCategoryIndex(hovered)];
		// Indices below four are outflow slices and the rest are inflow slices, which selects the
		// header suffix.
		_ringPopover.HeaderText = category.Name + (hovered < CategoryNames.Length ? "流出" : "流入");
		_ringDetails.Text = $"金额：{Money(_ringAmounts[hovered])} 万元\n占比：{RingPercent(_ringAmounts[hovered] / _ringTotal)}";
		_ringPopover.IsOpen = true;
		InvalidateVisual();
	}
	private static int RingCategoryIndex(int index)
	{
		// Maps a slice index to its category: 0..3 map to themselves and 4..7 map to 3..0, e.g. 8
		// - 1 - 6 = 1.
		return index < CategoryNames.Length ? index : SegmentBrushKeys.Length - 1 - index;
	}
	private void UpdateRingResources()
	{
		if(_ringPalette is null)
		{
			return;
		}
		for(var i = 0; i < _segmentBrushes.Length; i++)
		{
			_segmentBrushes[i] = _ringPalette.TryGetResource(SegmentBrushKeys[i], ActualThemeVariant, out var value) ? value as IBrush : null;
		}
		if(_ringPalette.TryGetResource("StockCapitalFlow.LabelFontFamily",
			ActualThemeVariant, out var fontValue)
			&& fontValue is FontFamily fontFamily)
		{
			// The palette font is paired with the medium weight from the Fonts table.
			_ringTypeface = new Typeface(fontFamily,
				weight: (FontWeight)(int)Fonts[FontWeightKeys.Medium]);
		}
	}
	IBrush RingGuideBrush(int index)
	{
		// Outflow labels and guides use the first slice brush; inflow ones use the last.
		return index < CategoryNames.Length ? _segmentBrushes[0] : _segmentBrushes[^1];
	}
	FormattedText RingText(string text, IBrush brush)
	{
		return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
			_ringTypeface, Fonts[FontKeys.Smaller], brush);
	}
	private void UpdateRingLabels()
	{
		_ringLabelEdge = RingLabelEdge;
		var hasRing = _ringTotal > 0 && double.IsFinite(_ringTotal);
		for(var i = 0; i < _ringLabels.Length; i++)
		{
			var label = hasRing && _ringAmounts[i] > 0 ? RingText(RingPercent(_ringAmounts[i] / _ringTotal), RingGuideBrush(i)) : null;
			_ringLabels[i] = label;
			if(label is not null)
			{
				// The widest label sets the column width used by RingScale.
				_ringLabelEdge = Math.Max(_ringLabelEdge, label.Width + RingLabelPadding);
			}
		}
	}
	/// <summary>
	/// Takes guides mirrored to run toward +x and sorted top to bottom, so each guide must stay
	/// above every later one. A guide whose elbow leg points back toward the centre would cross the
	/// ring. Each pair is compared at the shared start x and at both elbow x values; any inversion
	/// means straight lines would cross.
	/// </summary>
	private static bool CanDrawStraightGuides(ReadOnlySpan<RingGuide> guides)
	{
		for(var i = 0; i < guides.Length; i++)
		{
			var guide = guides[i];
			var dir = guide.Elbow - guide.Anchor;
			if(guide.Anchor.X * dir.X + guide.Anchor.Y * dir.Y < -1e-7)
			{
				return false;
			}
			for(var j = i + 1; j < guides.Length; j++)
			{
				var other = guides[j];
				var minX = Math.Max(guide.Anchor.X, other.Anchor.X);
				var left = Math.Max(minX, guide.Elbow.X);
				var right = Math.Max(minX, other.Elbow.X);
				if(guide.YAt(minX) > other.YAt(minX) || guide.YAt(left) > other.YAt(left) || guide.YAt(right) > other.YAt(right))
				{
					return false;
				}
			}
		}
		return true;
	}
	private static void DrawRoutedRingGuide(
		DrawingContext context, Pen pen, Point center, double direction, double radius,
		double width, double angle, Point anchor, Point end)
	{
		// Outer x of the path at height y, starting on the octagon boundary and moving outward as
		// progress goes from 0 to 1. The extra offset is larger near the corners, where the
		// boundary lies further inside the radius.
		double GuideX(double y, double progress)
		{
			var boundary = GuideBoundaryX(radius, y);
			var embedding = width + (radius - boundary) * 0.75;
			return center.X + direction * (boundary + embedding * progress);
		}
		var cos = Math.Cos(angle);
		var sin = Math.Sin(angle);
		// Distance along the slice ray to the octagon edge traced by GuideBoundaryX: on the edge
		// next to the horizontal axis x + slope * |y| = radius, so t = radius / (cos + |sin| *
		// slope) when cos dominates; turnY is that point's height.
		var turnY = radius / (Math.Max(cos, Math.Abs(sin)) + Math.Min(cos, Math.Abs(sin)) * GuideCornerSlope) * sin;
		var relativeEnd = end.Y - center.Y;
		var straightRun = relativeEnd - turnY;
		var cornerEnd = new Point(
			center.X + GuideBoundaryX(radius, turnY) * direction,
			center.Y + turnY);
		// Heights of the octagon vertices; the path passes through those lying strictly between
		// turnY and the label height, in travel order.
		ReadOnlySpan<double> orderedWaypoints =
		[
			-radius,
			-radius * GuideCornerRatio,
			0,
			radius * GuideCornerRatio,
			radius,
		];
		var geometry = new StreamGeometry();
		using(var ctx = geometry.Open())
		{
			var previousY = turnY;
			var previousProgress = 0.0;
			var previousX = GuideX(turnY, previousProgress);
			ctx.BeginFigure(anchor, false);
			ctx.LineTo(cornerEnd);
			for(var index = 0; index <= orderedWaypoints.Length; index++)
			{
				var isLast = index == orderedWaypoints.Length;
				var candidateY = isLast
					? relativeEnd
					: straightRun > 0
						? orderedWaypoints[index]
						: orderedWaypoints[^(index + 1)];
				if(!isLast && (candidateY <= Math.Min(turnY, relativeEnd) || candidateY >= Math.Max(turnY, relativeEnd)))
				{
					continue;
				}
				// Fraction of the vertical run covered so far; the final point at the label height
				// uses 1.
				var progress = isLast ? 1 : (candidateY - turnY) / straightRun;
				var x = GuideX(candidateY, progress);
				var controlY = (previousY + candidateY) / 2;
				var controlProgress = (previousProgress + progress) / 2;
				// A quadratic Bezier at t = 0.5 lies at (P0 + 2C + P2) / 4, so this control point
				// makes the curve pass through GuideX at the midpoint height.
				var controlX = 2 * GuideX(controlY, controlProgress) - (previousX + x) / 2;
				ctx.QuadraticBezierTo(new Point(controlX, center.Y + controlY), new Point(x, center.Y + candidateY));
				previousX = x;
				previousY = candidateY;
				previousProgress = progress;
			}
			ctx.LineTo(end);
			ctx.EndFigure(false);
		}
		context.DrawGeometry(null, pen, geometry);
	}
	private static double GuideBoundaryX(double radius, double y)
	{
		var absoluteY = Math.Abs(y);
		// Inner boundary is a regular octagon inscribed in the circle: x = radius at y = 0, x = 0
		// at |y| = radius, and both lines meet at |y| = radius * GuideCornerRatio.
		return Math.Max(0,
			Math.Min(radius - absoluteY * GuideCornerSlope, (radius - absoluteY) / GuideCornerSlope));
	}
	private static Point RingPoint(Point center, double radius, double angle)
	{
		return new Point(
			center.X + radius * Math.Cos(angle),
			center.Y + radius * Math.Sin(angle));
	}
	private static string RingPercent(double ratio)
	{
		// Nonzero shares under 0.1% would round to 0, so they get a marker instead; otherwise one
		// optional decimal, e.g. 0.1234 gives 12.3% and 0.5 gives 50%.
		if(ratio > 0 && ratio < 0.001)
		{
			return "<0.1%";
		}
		return (ratio * 100).ToString("0.#", CultureInfo.InvariantCulture) + "%";
	}
	public override void Render(DrawingContext context)
	{
		base.Render(context);
		// A transparent fill over the whole bounds lets pointer events reach the control between
		// the drawn shapes.
		context.DrawRectangle(Brush("Brush.Transparent"), null, new Rect(Bounds.Size));
		if(_ring)
		{
			DrawRing(context);
			return;
		}
		DrawNet(context);
	}
	static IBrush Brush(string key)
	{
		return ResourceMap.FindResourceAs<IBrush>(key);
	}
	private void DrawNet(DrawingContext context)
	{
		var mid = Bounds.Width / 2;
		// 160 pixels are kept for the name on the left and the value on the right; the remaining
		// width is split between the two bar halves, with at least 2 each.
		var maxHalf = Math.Max(2, (Bounds.Width - 160) / 2);
		var maxNet = _data?.Categories.Select(c => Math.Abs(c.NetInflow ?? 0)).DefaultIfEmpty().Max() ?? 0;
		context.DrawLine(new Pen(Brush("Brush.Divider08"), 1, null, PenLineCap.Flat, PenLineJoin.Miter, 10), new Point(mid, 2), new Point(mid, Bounds.Height - 2));
		for(var i = 0; i < 4; i++)
		{
			// Rows missing from the data still draw the default category name and a placeholder
			// value.
			var c = _data?.Categories.ElementAtOrDefault(i);
			var net = c?.NetInflow;
			var y = 2 + i * _netRowHeight;
			var label = Label("净" + (c?.Name ?? CategoryNames[i]), "Brush.TextSecondary");
			context.DrawText(label, new Point(8, y + (_netRowHeight - label.Height) / 2));
			var color = net > 0 ? "Brush.DataRise" : net < 0 ? "Brush.DataFall" : "Brush.TextSecondary";
			var netContent = net switch
			{
				{ } value => $"{(value > 0 ? "+" : string.Empty)}{Money(value)}",
				_ => "--"
			};
			var val = Label(netContent, Brush(color), true);
			context.DrawText(val, new Point(Math.Max(0, Bounds.Width - 8 - val.Width), y + (_netRowHeight - val.Height) / 2));
			if(net is { } value2 && value2 != 0 && maxNet > 0)
			{
				// Bar length is proportional to |net| / the largest |net|, clamped to [2,
				// maxHalf]: width 360 gives maxHalf 100, so net -2.5e6 against a maximum of 5e6
				// draws 50 pixels left of the centre.
				var length = Math.Clamp(maxHalf * Math.Abs(value2) / maxNet, 2, maxHalf);
				context.DrawRectangle(Brush(color), null, new Rect(value2 >= 0 ? mid : mid - length, y + (_netRowHeight - 10) / 2, length, 10));
			}
		}
	}
	private void DrawRing(DrawingContext context)
	{
		var center = RingCenter;
		if(_ringTotal <= 0 || !double.IsFinite(_ringTotal))
		{
			// With no valid total, a grey ring is stroked at the mid radius with a pen as wide as
			// the ring, and the placeholder text is centred inside it.
			context.DrawEllipse(null, new Pen(Brush("Brush.Divider08"), RingOuterRadius - RingInnerRadius),
				center, (RingOuterRadius + RingInnerRadius) / 2, (RingOuterRadius + RingInnerRadius) / 2);
			var empty = Label("--", "Brush.TextSecondary");
			context.DrawText(empty, new Point(center.X - empty.Width / 2, center.Y - empty.Height / 2));
			return;
		}
		var start = -Math.PI / 2;
		var guides = new List<(int Index, double Angle, FormattedText Label)>();
		for(var i = 0; i < _ringAmounts.Length; i++)
		{
			var sweep = _ringAmounts[i] / _ringTotal * Math.Tau;
			if(sweep <= 0)
			{
				continue;
			}
			if(_ringLabels[i] is { } label)
			{
				guides.Add((i, start + sweep / 2, label));
			}
			var end = start + sweep;
			var expansion = i == _hoveredSegment ? RingHoverExpansion : 0;
			var outer = RingOuterRadius + expansion;
			var inner = RingInnerRadius;
			var geometry = new StreamGeometry();
			using(var ctx = geometry.Open())
			{
				// Each arc is split at the slice midpoint, so every piece spans at most half a
				// turn and isLargeArc can stay false.
				ctx.BeginFigure(RingPoint(center, outer, start), true);
				ctx.ArcTo(RingPoint(center, outer, start + sweep / 2), new Size(outer, outer), 0,
					false, SweepDirection.Clockwise);
				ctx.ArcTo(RingPoint(center, outer, end), new Size(outer, outer), 0,
					false, SweepDirection.Clockwise);
				ctx.LineTo(RingPoint(center, inner, end));
				ctx.ArcTo(RingPoint(center, inner, start + sweep / 2), new Size(inner, inner), 0,
					false, SweepDirection.CounterClockwise);
				ctx.ArcTo(RingPoint(center, inner, start), new Size(inner, inner), 0,
					false, SweepDirection.CounterClockwise);
				ctx.EndFigure(true);
			}
			using(context.PushOpacity(_hoveredSegment >= 0 && i != _hoveredSegment ? 0.5 : 1))
			{
				context.DrawGeometry(_segmentBrushes[i], null, geometry);
			}
			start = end;
		}
		DrawRingLabels(context, center, guides, false);
		DrawRingLabels(context, center, guides, true);
		// The hovered slice's category and percent are written inside the hole, each only if it
		// fits with 4 pixels of margin on both sides.
		if(_hoveredSegment >= 0 && _data is not null && _ringLabels[_hoveredSegment] is { } percentLabel)
		{
			var category = _data.Categories[RingCategoryIndex(_hoveredSegment)];
			var categoryLabel = Label(category.Name, "Brush.TextSecondary");
			if(categoryLabel.Width <= RingInnerRadius * 2 - 8)
			{
				context.DrawText(categoryLabel, new Point(center.X - categoryLabel.Width / 2, center.Y - categoryLabel.Height - 2));
			}
			if(percentLabel.Width <= RingInnerRadius * 2 - 8)
			{
				context.DrawText(percentLabel, new Point(center.X - percentLabel.Width / 2, center.Y + 2));
			}
		}
	}
	/// <summary>
	/// Draws the percent labels of one side of the ring in the label column, stacked top to bottom
	/// without overlap, each joined to its segment by a guide: straight when no two guides cross,
	/// otherwise routed around the ring.
	/// </summary>
	private void DrawRingLabels(DrawingContext context, Point center,
		List<(int Index, double Angle, FormattedText Label)> guides, bool rightSide)
	{
		// Labels with cos >= 0 go to the right column, so a label exactly at top or bottom goes
		// right. Sorting by sine puts them in screen order from top to bottom.
		var side = guides
			.Where(g => Math.Cos(g.Angle) >= 0 == rightSide)
			.OrderBy(g => Math.Sin(g.Angle))
			.ToList();
		if(side.Count == 0)
		{
			return;
		}
		var direction = rightSide ? 1.0 : -1.0;
		var labelRadius = RingLabelPreferredRadius * RingScale;
		var labelYs = new double[side.Count];
		var previousBottom = double.NegativeInfinity;
		for(var i = 0; i < side.Count; i++)
		{
			var height = side[i].Label.Height;
			// Each label is centred at the height where its slice would cross labelRadius, but is
			// pushed down to clear the previous label by the row gap. For example, 14-high labels
			// preferred at centres 100 and 105 end up at 100 and 118.
			var top = Math.Max(center.Y + labelRadius * Math.Sin(side[i].Angle) - height / 2, previousBottom + RingLabelRowGap);
			top = Math.Max(0, top);
			labelYs[i] = top + height / 2;
			previousBottom = top + height;
		}
		// Labels pushed past the bottom edge are moved back up, keeping their order and gaps.
		var overflow = previousBottom - Bounds.Height;
		if(overflow > 0)
		{
			for(var i = 0; i < labelYs.Length; i++)
			{
				labelYs[i] = Math.Max(side[i].Label.Height / 2, labelYs[i] - overflow);
			}
		}
		var startRadius = RingGuideStartRadius * RingScale;
		var elbowRadius = RingGuideElbowRadius * RingScale;
		var ends = new Point[side.Count];
		Span<RingGuide> relativeGuides = new RingGuide[side.Count];
		for(var i = 0; i < side.Count; i++)
		{
			var label = side[i].Label;
			// Labels sit at the control's outer edges with half the padding; guides stop
			// RingGuideLabelGap short of the text.
			var labelX = rightSide ? Bounds.Width - label.Width - RingLabelPadding / 2 : RingLabelPadding / 2;
			var endX = rightSide ? labelX - RingGuideLabelGap : labelX + label.Width + RingGuideLabelGap;
			ends[i] = new Point(endX, labelYs[i]);
			var anchor = RingPoint(center, startRadius, side[i].Angle) - center;
			var elbow = RingPoint(center, elbowRadius, side[i].Angle) - center;
			// Compared in ring-relative coordinates, mirrored so both sides run to +x.
			relativeGuides[i] = new RingGuide(
				new Point(anchor.X * direction, anchor.Y),
				new Point(elbow.X * direction, labelYs[i] - center.Y));
			context.DrawText(label, new Point(labelX, labelYs[i] - label.Height / 2));
		}
		// Chosen once per side: if any pair would cross, every guide on that side is routed.
		var straight = CanDrawStraightGuides(relativeGuides);
		for(var i = 0; i < side.Count; i++)
		{
			var pen = new Pen(RingGuideBrush(side[i].Index), 1);
			var anchor = RingPoint(center, startRadius, side[i].Angle);
			if(straight)
			{
				// Straight guides go radially out to the elbow radius's x at the label's height,
				// then horizontally to the label.
				var elbow = new Point(RingPoint(center, elbowRadius, side[i].Angle).X, ends[i].Y);
				context.DrawLine(pen, anchor, elbow);
				context.DrawLine(pen, elbow, ends[i]);
			}
			else
			{
				DrawRoutedRingGuide(context, pen, center, direction, elbowRadius, pen.Thickness,
					side[i].Angle, anchor, ends[i]);
			}
		}
	}
	private readonly record struct RingGuide(Point Anchor, Point Elbow)
	{
		internal double YAt(double x)
		{
			// Height along the anchor-to-elbow leg at x; past the elbow the fraction is capped at
			// 1, giving the horizontal run at the elbow's height.
			return Anchor.Y + (Elbow.Y - Anchor.Y) * Math.Min(1, (x - Anchor.X) / (Elbow.X - Anchor.X));
		}
	}
	double RingScale => Bounds.Width > 0
		? Math.Clamp(Bounds.Width / 2 - _ringLabelEdge - RingGuideLabelGap - 1, 1, RingGuideElbowRadius) / RingGuideElbowRadius
		: 1;
	double RingOuterRadius => 54 * RingScale;
	double RingInnerRadius => 32 * RingScale;
	double RingHoverExpansion => 4 * RingScale;
	Point RingCenter => new(Bounds.Width / 2, Bounds.Height / 2 - 2);
	static readonly double GuideCornerRatio = Math.Sqrt(0.5);
	/// <summary>
	/// Tangent of 22.5 degrees, the slope of the octagon edges used for routed guides.
	/// </summary>
	static readonly double GuideCornerSlope = Math.Sqrt(2) - 1;
	static readonly string[] SegmentBrushKeys =
	[
		"StockCapitalFlow.Green600", "StockCapitalFlow.Green700", "StockCapitalFlow.Green800",
		"StockCapitalFlow.Green900", "StockCapitalFlow.Red900", "StockCapitalFlow.Red800",
		"StockCapitalFlow.Red700", "StockCapitalFlow.Red600"
	];
	static readonly string[] CategoryNames = ["特大单", "大单", "中单", "小单"];
	static string Money(double? value)
	{
		// Amounts are divided by 10000 and shown with up to two decimals in invariant format, e.g.
		// 123456 gives 12.35; null gives the placeholder.
		return value is not { } amount ? "--" : (amount / 10000).ToString("0.##", CultureInfo.InvariantCulture);
	}
	static FormattedText Label(string text, string color) => Label(text, Brush(color));

	static FormattedText Label(string text, IBrush brush, bool numeric = false)
	{
		// Numeric labels use the theme's number font when it resolves and fall back to the default
		// family.
		return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
			new Typeface(numeric
				? ResourceMap.FindResourceAs<FontFamily>(FxComponentThemeTokens.FontFamilyKey("avalonia.text.number", "FontFamily")) ?? Fonts.DefaultFontFamily
				: Fonts.DefaultFontFamily), Fonts[FontKeys.Smaller], brush);
	}
}
