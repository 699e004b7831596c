/*
 * Draws the big-order distribution as a ring of arc segments, one for each snapshot bucket with a
 * positive percent, and reports which segment the pointer is over. Each Render recomputes the
 * centre and radius from the bounds, rebuilds the segment layouts and stores them in
 * _segmentLayouts. The pointer handlers hit-test against those stored layouts, so hover detection
 * uses the geometry of the latest render. A hover change records the index and requests a redraw
 * that tints that segment, and every pointer move or exit raises HoverStateChanged.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.Widgets
{
    /// <summary>
    /// 大单资金分布环形图。
    /// </summary>
    internal sealed class BigOrderDonutChart : Control
    {
        /// <summary>
        /// Degrees with 0 pointing right and positive turning clockwise, because screen Y grows
        /// downward; -124 places the first segment's start in the upper left.
        /// </summary>
        private const double StartAngle = -124;
        /// <summary>
        /// Subtracted from each segment's share of 360 degrees, so a 25% bucket draws 85.5 degrees
        /// followed by a 4.5-degree gap.
        /// </summary>
        private const double SegmentGapAngle = 4.5;
        private const double BigSegmentThickness = 32;
        private const double SmallSegmentThickness = 24;
        private const double MinRadius = 48;

        /// <summary>
        /// Carries the hovered bucket and the pointer position relative to this control, or null
        /// when no segment is under the pointer.
        /// </summary>
        public event Action<BigOrderDonutHoverState?>? HoverStateChanged;

        BigOrderWindowSnapshot _snapshot;
        /// <summary>
        /// Setting a snapshot only schedules a redraw; the layouts used for hit testing are rebuilt
        /// at the next Render.
        /// </summary>
        public BigOrderWindowSnapshot Snapshot
        {
            get => _snapshot;
            set
            {
                _snapshot = value;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Layouts from the latest Render in drawing order, read by both DrawSegments and
        /// HitTestSegment.
        /// </summary>
        IReadOnlyList<DonutSegmentLayout> _segmentLayouts;
        /// <summary>
        /// Index into _segmentLayouts of the hovered segment, or -1 for none.
        /// </summary>
        int _hoveredSegmentIndex;

        public BigOrderDonutChart()
        {
            _snapshot = BigOrderWindowSnapshot.Empty(0);
            _segmentLayouts = Array.Empty<DonutSegmentLayout>();
            _hoveredSegmentIndex = -1;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;

            this.BindThemeTokens(InvalidateVisual);
            PointerMoved += OnPointerMoved;
            PointerExited += OnPointerExited;
        }

        public override void Render(DrawingContext context)
        {
            base.Render(context);

            var rect = Bounds;
            if (rect.Width <= 1 || rect.Height <= 1) return;

            var center = rect.Center;
            // Radius of the thick ring's centre line: half the shorter side minus half the thick
            // band and a 12 margin, floored at MinRadius. For example, a 300 by 200 control gives
            // 100 - 16 - 12 = 72, so the thick band spans 56 to 88.
            var maxRadius = Math.Max(
                MinRadius,
                Math.Min(rect.Width, rect.Height) / 2 - BigSegmentThickness / 2 - 12);

            _segmentLayouts = BuildSegmentLayouts(center, maxRadius);
            DrawSegments(context);
        }

        void DrawSegments(DrawingContext context)
        {
            if (_segmentLayouts.Count == 0)
                return;

            for (var index = 0; index < _segmentLayouts.Count; index++)
            {
                var layout = _segmentLayouts[index];
                // Segments are filled without an outline; the hover brush is painted on top of the
                // bucket fill of the same geometry.
                context.DrawGeometry(Themes.Brushes[layout.Bucket.BrushKey], null, layout.Geometry);
                if (index == _hoveredSegmentIndex)
                    context.DrawGeometry(Themes.Brushes["Brush.SurfaceHover"], null, layout.Geometry);
            }
        }

        /// <summary>
        /// Keeps the angles, radius and thickness a segment was built with, so hit testing can
        /// repeat the same math without inspecting the geometry.
        /// </summary>
        readonly record struct DonutSegmentLayout(
            BigOrderBucket Bucket,
            StreamGeometry Geometry,
            Point Center,
            double StartAngle,
            double SweepAngle,
            double CenterRadius,
            double Thickness);

        IReadOnlyList<DonutSegmentLayout> BuildSegmentLayouts(Point center, double radius)
        {
            // Buckets at zero or below get neither a segment nor a gap. Percent is on a 0 to 100
            // scale.
            var segments = _snapshot.Buckets.Where(bucket => bucket.Percent > 0).ToList();
            if (segments.Count == 0) return Array.Empty<DonutSegmentLayout>();

            var layouts = new List<DonutSegmentLayout>(segments.Count);
            var currentAngle = StartAngle;

            foreach (var segment in segments)
            {
                // 25% gives 90 - 4.5 = 85.5 degrees; 1% would give -0.9, so the 2-degree floor
                // keeps tiny buckets visible.
                var sweep = Math.Max(2, segment.Percent / 100.0 * 360.0 - SegmentGapAngle);
                var thickness = GetSegmentThickness(segment);
                // Moves thin segments outward so all segments share the outer edge. Thick ones
                // span radius ±16, thin ones radius + 4 ±12, and both end at radius + 16.
                var centerRadius = radius + (BigSegmentThickness - thickness) / 2;
                var geometry = CreateRingGeometry(center, centerRadius, thickness, currentAngle, sweep);
                layouts.Add(new DonutSegmentLayout(segment, geometry, center, currentAngle, sweep, centerRadius, thickness));

                currentAngle += sweep + SegmentGapAngle;
            }

            return layouts;
        }

        void OnPointerMoved(object? sender, PointerEventArgs e)
        {
            var position = e.GetPosition(this);
            var hitIndex = HitTestSegment(position);
            // The chart redraws only when the hovered segment changes, but the event below fires
            // on every move so listeners can follow the pointer.
            if (_hoveredSegmentIndex != hitIndex)
            {
                _hoveredSegmentIndex = hitIndex;
                InvalidateVisual();
            }

            HoverStateChanged?.Invoke(
                hitIndex >= 0
                    ? new BigOrderDonutHoverState(_segmentLayouts[hitIndex].Bucket, position)
                    : null);
        }

        void OnPointerExited(object? sender, PointerEventArgs e)
        {
            if (_hoveredSegmentIndex >= 0)
            {
                _hoveredSegmentIndex = -1;
                InvalidateVisual();
            }

            HoverStateChanged?.Invoke(null);
        }

        /// <summary>
        /// Returns the index of the first layout containing the point, or -1.
        /// </summary>
        int HitTestSegment(Point point)
        {
            if (_segmentLayouts.Count == 0)
                return -1;

            for (var index = 0; index < _segmentLayouts.Count; index++)
            {
                if (IsPointInsideSegment(_segmentLayouts[index], point))
                    return index;
            }

            return -1;
        }

        static bool IsPointInsideSegment(DonutSegmentLayout layout, Point point)
        {
            var deltaX = point.X - layout.Center.X;
            var deltaY = point.Y - layout.Center.Y;
            var distance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
            // The band is widened by 2 pixels on each side to make it easier to hit. The inner
            // limit keeps the 12-pixel floor used when drawing.
            var outerRadius = layout.CenterRadius + layout.Thickness / 2 + 2;
            var innerRadius = Math.Max(12, layout.CenterRadius - layout.Thickness / 2 - 2);

            if (distance < innerRadius || distance > outerRadius)
                return false;

            // Atan2 with Y pointing down gives the same clockwise degrees as Polar. The pointer
            // angle and both ends are mapped into 0 to 360 before comparing.
            var angle = NormalizeAngle(Math.Atan2(deltaY, deltaX) * 180 / Math.PI);
            var start = NormalizeAngle(layout.StartAngle);
            var end = NormalizeAngle(layout.StartAngle + layout.SweepAngle);

            // A segment crossing 0 degrees has a normalized end below its start, for example start
            // 300 and end 20, so the angle must then be past the start or before the end.
            if (start <= end)
                return angle >= start && angle <= end;

            return angle >= start || angle <= end;
        }

        static double NormalizeAngle(double angle)
        {
            // C# % keeps the dividend's sign, so -38.5 stays -38.5 and is shifted to 321.5.
            var normalized = angle % 360;
            return normalized < 0 ? normalized + 360 : normalized;
        }

        static double GetSegmentThickness(BigOrderBucket bucket)
        {
            // Ordinal substring match on the bucket title picks the thick ring.
            return bucket.Title.Contains("大单", StringComparison.Ordinal)
                ? BigSegmentThickness
                : SmallSegmentThickness;
        }

        static StreamGeometry CreateRingGeometry(
            Point center,
            double centerRadius,
            double thickness,
            double startAngle,
            double sweepAngle)
        {
            // The outline is traced along the outer arc forward, then a straight edge inward, then
            // the inner arc backward, and closed into one filled band. The inner radius never
            // drops below 12.
            var outerRadius = centerRadius + thickness / 2;
            var innerRadius = Math.Max(12, centerRadius - thickness / 2);
            var geometry = new StreamGeometry();

            using var ctx = geometry.Open();
            var outerStart = Polar(center, outerRadius, startAngle);
            ctx.BeginFigure(outerStart, true);
            AppendArc(ctx, center, outerRadius, startAngle, sweepAngle);
            var innerStart = Polar(center, innerRadius, startAngle + sweepAngle);
            ctx.LineTo(innerStart, true);
            AppendArc(ctx, center, innerRadius, startAngle + sweepAngle, -sweepAngle);
            ctx.EndFigure(true);

            return geometry;
        }

        static StreamGeometry CreateArcGeometry(Point center, double radius, double startAngle, double sweepAngle)
        {
            var geometry = new StreamGeometry();
            using var ctx = geometry.Open();
            var start = Polar(center, radius, startAngle);
            ctx.BeginFigure(start, false);
            AppendArc(ctx, center, radius, startAngle, sweepAngle);
            return geometry;
        }

        static void AppendArc(StreamGeometryContext ctx, Point center, double radius, double startAngle, double sweepAngle)
        {
            // Arcs become straight steps of at most 4 degrees, with at least 12 steps: 85.5
            // degrees gives ceil(21.375) = 22. Points start at i = 1 because the caller has
            // already placed the arc's first point.
            var steps = Math.Max(12, (int)Math.Ceiling(Math.Abs(sweepAngle) / 4));
            for (var i = 1; i <= steps; i++)
            {
                var angle = startAngle + sweepAngle * i / steps;
                ctx.LineTo(Polar(center, radius, angle), true);
            }
        }

        static Point Polar(Point center, double radius, double angle)
        {
            var radians = angle * Math.PI / 180;
            return new Point(
                center.X + Math.Cos(radians) * radius,
                center.Y + Math.Sin(radians) * radius);
        }

        static IBrush CreateOpacityBrush(string brushKey, double opacity)
        {
            if (Themes.Brushes[brushKey] is ISolidColorBrush solidBrush)
                return new SolidColorBrush(solidBrush.Color, opacity);

            return Themes.Brushes[brushKey];
        }
    }
}
