/*
 * Converts a graffiti drawing's anchors to and from a path string kept in its extra attributes,
 * together with a unit width, a unit height and a flip flag. PrepareForPersistence keeps the
 * stored attributes when they still decode to the current anchors, and otherwise encodes new ones.
 * TryDecode parses the path with Avalonia's PathGeometry and maps each point back to an anchor
 * relative to the first protocol anchor. Where the first and last protocol anchors give usable
 * spans, it calibrates the scales from them, and it restores those end anchors exactly. Equality
 * checks use a relative tolerance of 1e-9.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Persistence
{
    /// <summary>
    /// 涂鸦（Graffiti）的显式路径协议工具。
    /// </summary>
    internal static class GraffitiPathProtocolCodec
    {
        internal const string PathAttribute = "GraffitiPath";
        internal const string XUnitWidthAttribute = "XUintW";
        internal const string YUnitHeightAttribute = "YUnitH";
        internal const string InitialFlipAttribute = "IsFlip";
        /// <summary>
        /// TryEncode always writes "1" here because the path X values are raw distance offsets.
        /// </summary>
        private const string NormalizedXUnitWidthValue = "1";
        private const string NormalizedFlipValue = "0";
        /// <summary>
        /// This serves as both the smallest span trusted for calibration and the relative tolerance
        /// in AreClose.
        /// </summary>
        private const double MinimumCalibratableSpan = 0.000000001;

        /// <summary>
        /// Requires a non-blank path, two unit values that parse as finite positive
        /// invariant-culture numbers, and a flip value of exactly "0" or "1". The path syntax is
        /// not checked here.
        /// </summary>
        internal static bool HasRequiredProtocolAttributes(IReadOnlyDictionary<string, string> attributes)
        {
            return attributes.TryGetValue(PathAttribute, out var pathData) &&
                !string.IsNullOrWhiteSpace(pathData) &&
                TryGetPositiveUnit(attributes, XUnitWidthAttribute, out _) &&
                TryGetPositiveUnit(attributes, YUnitHeightAttribute, out _) &&
                attributes.TryGetValue(InitialFlipAttribute, out var flip) &&
                (flip == NormalizedFlipValue || flip == "1");
        }

        /// <summary>
        /// Returns false for non-graffiti items and for unit heights that are non-finite, zero or
        /// negative. On success, item.ExtraAttributes holds all four protocol entries; this method
        /// modifies the item's dictionary in place.
        /// </summary>
        internal static bool PrepareForPersistence(
            DrawingItem item,
            double normalizedYUnitHeight,
            bool initiallyFlipped)
        {
            if (item.ToolType != DrawingToolType.Graffiti ||
                !double.IsFinite(normalizedYUnitHeight) ||
                normalizedYUnitHeight <= 0.0)
            {
                return false;
            }

            // Existing attributes are kept only when decoding them against the current first and
            // last anchors reproduces every anchor, so a drawing that has been edited gets
            // re-encoded.
            if (HasRequiredProtocolAttributes(item.ExtraAttributes) &&
                MatchesCurrentGeometry(item.ExtraAttributes, item.KeyPoints))
            {
                // Here the stored path already equals the anchor offsets, so only the unit height
                // is replaced with the caller's value and the path is left unchanged.
                if (IsLegacyNormalizedDataPath(item.ExtraAttributes, item.KeyPoints))
                {
                    item.ExtraAttributes[YUnitHeightAttribute] = normalizedYUnitHeight
                        .ToString("R", CultureInfo.InvariantCulture);
                }
                return true;
            }

            // If encoding fails, the existing attributes stay as they were and the caller gets
            // false.
            if (!TryEncode(item.KeyPoints, normalizedYUnitHeight, initiallyFlipped,
                out var pathData, out var xUnitWidth, out var yUnitHeight, out var initialFlip))
            {
                return false;
            }

            item.ExtraAttributes[PathAttribute] = pathData;
            item.ExtraAttributes[XUnitWidthAttribute] = xUnitWidth;
            item.ExtraAttributes[YUnitHeightAttribute] = yUnitHeight;
            item.ExtraAttributes[InitialFlipAttribute] = initialFlip;
            return true;
        }

        /// <summary>
        /// Items with two or fewer anchors never count as matching, so they are always re-encoded.
        /// Distances must be equal exactly, while prices only need to fall within the tolerance.
        /// </summary>
        private static bool MatchesCurrentGeometry(
            IReadOnlyDictionary<string, string> attributes,
            IReadOnlyList<DrawingAnchor> anchors)
        {
            if (anchors.Count <= 2 ||
                !TryDecode(attributes, new[] { anchors[0], anchors[anchors.Count - 1] }, out var decoded) ||
                decoded.Count != anchors.Count)
            {
                return false;
            }

            for (var i = 0; i < anchors.Count; i++)
            {
                if (decoded[i].Distance != anchors[i].Distance ||
                    !AreClose(decoded[i].Price, anchors[i].Price))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The path starts at M0,0, and each later anchor adds "L x,y" relative to the first
        /// anchor. Y is the price offset, negated unless the drawing is flipped. For example,
        /// anchors (10, 100) and (13, 98) without flip give "M0,0L3,2", and with flip give
        /// "M0,0L3,-2".
        /// </summary>
        private static bool TryEncode(
            IReadOnlyList<DrawingAnchor> anchors,
            double normalizedYUnitHeight,
            bool initiallyFlipped,
            out string pathData,
            out string xUnitWidth,
            out string yUnitHeight,
            out string initialFlip)
        {
            pathData = string.Empty;
            xUnitWidth = NormalizedXUnitWidthValue;
            yUnitHeight = normalizedYUnitHeight.ToString("R", CultureInfo.InvariantCulture);
            initialFlip = initiallyFlipped ? "1" : "0";

            // Needs at least two anchors, all with finite prices. A non-finite price anywhere
            // aborts the encode and leaves pathData empty.
            if (anchors.Count < 2 || !IsFiniteAnchor(anchors[0]))
            {
                return false;
            }

            var first = anchors[0];
            // This is only a capacity estimate of about 20 characters per anchor.
            var builder = new StringBuilder(Math.Max(32, anchors.Count * 20));
            builder.Append("M0,0");
            for (var i = 1; i < anchors.Count; i++)
            {
                var anchor = anchors[i];
                if (!IsFiniteAnchor(anchor))
                {
                    return false;
                }

                var x = anchor.Distance - first.Distance;
                var y = initiallyFlipped ? anchor.Price - first.Price : first.Price - anchor.Price;
                builder.Append('L');
                AppendInvariant(builder, x);
                builder.Append(',');
                AppendInvariant(builder, y);
            }

            pathData = builder.ToString();
            return true;
        }

        /// <summary>
        /// Recognises stored attributes whose two units are both 1 and whose flip is "0", with path
        /// points equal to the unflipped offsets that TryEncode would write for these anchors.
        /// </summary>
        private static bool IsLegacyNormalizedDataPath(
            IReadOnlyDictionary<string, string> attributes,
            IReadOnlyList<DrawingAnchor> anchors)
        {
            if (anchors.Count < 2 ||
                !TryGetPositiveUnit(attributes, XUnitWidthAttribute, out var xUnitWidth) ||
                !TryGetPositiveUnit(attributes, YUnitHeightAttribute, out var yUnitHeight) ||
                !AreClose(xUnitWidth, 1.0) ||
                !AreClose(yUnitHeight, 1.0) ||
                !attributes.TryGetValue(InitialFlipAttribute, out var flip) ||
                flip != NormalizedFlipValue ||
                !attributes.TryGetValue(PathAttribute, out var pathData) ||
                !TryReadLinePath(pathData, out var points) ||
                points.Count != anchors.Count)
            {
                return false;
            }

            var first = anchors[0];
            var firstPoint = points[0];
            if (!AreClose(firstPoint.X, 0.0) || !AreClose(firstPoint.Y, 0.0))
            {
                return false;
            }

            for (var i = 0; i < anchors.Count; i++)
            {
                var anchor = anchors[i];
                var point = points[i];
                if (!IsFiniteAnchor(anchor) ||
                    !AreClose(point.X, anchor.Distance - first.Distance) ||
                    !AreClose(point.Y, first.Price - anchor.Price))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// protocolAnchors[0] is the origin. Without calibration, distance scales by 1/unitWidth
        /// and price by ±1/unitHeight, with a positive sign only when flip is "1". For example,
        /// with unitHeight 2 and flip "0", a point 4 above the path start gives the origin price
        /// minus 2.
        /// </summary>
        internal static bool TryDecode(
            IReadOnlyDictionary<string, string> attributes,
            IReadOnlyList<DrawingAnchor> protocolAnchors,
            out List<DrawingAnchor> anchors)
        {
            anchors = new List<DrawingAnchor>();
            if (protocolAnchors.Count == 0 ||
                !IsFiniteAnchor(protocolAnchors[0]) ||
                !HasRequiredProtocolAttributes(attributes) ||
                !attributes.TryGetValue(PathAttribute, out var pathData) ||
                !TryGetPositiveUnit(attributes, XUnitWidthAttribute, out var unitWidth) ||
                !TryGetPositiveUnit(attributes, YUnitHeightAttribute, out var unitHeight))
            {
                return false;
            }

            if (!TryReadLinePath(pathData, out var points))
            {
                return false;
            }

            var protocolAnchor = protocolAnchors[0];
            var pathStart = points[0];
            var pathEnd = points[points.Count - 1];
            var flip = attributes.TryGetValue(InitialFlipAttribute, out var flipValue) &&
                string.Equals(flipValue, "1", StringComparison.Ordinal)
                ? 1.0
                : -1.0;

            var distanceScale = 1.0 / unitWidth;
            var priceScale = flip / unitHeight;
            // Each axis is calibrated on its own, and only when both its path span and its
            // protocol span exceed 1e-9. For example, if the path X runs from 0 to 6 and the
            // protocol distances from 10 to 22, distanceScale is 2, so a point at x=3 maps to
            // distance 16.
            if (protocolAnchors.Count > 1 && IsFiniteAnchor(protocolAnchors[protocolAnchors.Count - 1]))
            {
                var protocolEnd = protocolAnchors[protocolAnchors.Count - 1];
                var pathDistanceDelta = pathEnd.X - pathStart.X;
                var protocolDistanceDelta = protocolEnd.Distance - protocolAnchor.Distance;
                if (Math.Abs(pathDistanceDelta) > MinimumCalibratableSpan &&
                    Math.Abs(protocolDistanceDelta) > MinimumCalibratableSpan)
                {
                    distanceScale = protocolDistanceDelta / pathDistanceDelta;
                }

                var pathPriceDelta = pathEnd.Y - pathStart.Y;
                var protocolPriceDelta = protocolEnd.Price - protocolAnchor.Price;
                if (Math.Abs(pathPriceDelta) > MinimumCalibratableSpan &&
                    Math.Abs(protocolPriceDelta) > MinimumCalibratableSpan)
                {
                    priceScale = protocolPriceDelta / pathPriceDelta;
                }
            }

            anchors = new List<DrawingAnchor>(points.Count);
            foreach (var point in points)
            {
                var distance = protocolAnchor.Distance + (point.X - pathStart.X) * distanceScale;
                var price = protocolAnchor.Price + (point.Y - pathStart.Y) * priceScale;
                // Distances outside the int range are rejected before the cast, and any failure
                // returns an empty list. Rounding is away from zero, so 2.5 becomes 3 and -2.5
                // becomes -3. Decoded points get DateTime.MinValue and a NaN open price.
                if (!double.IsFinite(distance) ||
                    distance < int.MinValue ||
                    distance > int.MaxValue ||
                    !double.IsFinite(price))
                {
                    anchors = new List<DrawingAnchor>();
                    return false;
                }
                anchors.Add(new DrawingAnchor((int)Math.Round(distance, MidpointRounding.AwayFromZero),
                    DateTime.MinValue, price, double.NaN));
            }

            // 逐点比例出现极小浮点误差时仍精确恢复协议原始关键点。
            anchors[0] = CloneAnchor(protocolAnchors[0]);
            // With a single protocol anchor, only the first decoded point is replaced.
            // TryReadLinePath guarantees at least two points, so the last index never equals the
            // first.
            if (protocolAnchors.Count > 1)
            {
                anchors[anchors.Count - 1] = CloneAnchor(protocolAnchors[protocolAnchors.Count - 1]);
            }
            return true;
        }

        /// <summary>
        /// Accepts exactly one figure made only of line and polyline segments, with the start point
        /// counted. It needs at least two points, all finite. Curves, multiple figures and the
        /// listed parse exceptions make it return false; other exception types still propagate.
        /// </summary>
        private static bool TryReadLinePath(string pathData, out List<Point> points)
        {
            points = new List<Point>();
            PathGeometry geometry;
            try
            {
                geometry = PathGeometry.Parse(pathData);
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidOperationException)
            {
                return false;
            }

            if (geometry.Figures == null || geometry.Figures.Count != 1)
            {
                return false;
            }

            var figure = geometry.Figures[0];
            points.Add(figure.StartPoint);
            if (figure.Segments == null)
            {
                return false;
            }
            foreach (var segment in figure.Segments)
            {
                if (segment is LineSegment line)
                {
                    points.Add(line.Point);
                }
                else if (segment is PolyLineSegment polyLine)
                {
                    points.AddRange(polyLine.Points);
                }
                else
                {
                    return false;
                }
            }

            if (points.Count < 2)
            {
                return false;
            }
            foreach (var point in points)
            {
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// NaN, infinity, zero and negative values are all rejected. The out value may already be
        /// set even when the method returns false.
        /// </summary>
        private static bool TryGetPositiveUnit(
            IReadOnlyDictionary<string, string> attributes,
            string key,
            out double value)
        {
            value = 0.0;
            return attributes.TryGetValue(key, out var raw) &&
                double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                double.IsFinite(value) && value > 0.0;
        }

        private static bool IsFiniteAnchor(DrawingAnchor anchor)
        {
            return double.IsFinite(anchor.Price);
        }

        /// <summary>
        /// The scale never drops below 1, so magnitudes under 1 are compared absolutely against
        /// 1e-9. For example, 1000 and 1000.0000005 differ by 5e-7, which is within 1e-6, so they
        /// count as close.
        /// </summary>
        private static bool AreClose(double left, double right)
        {
            var scale = Math.Max(1.0, Math.Max(Math.Abs(left), Math.Abs(right)));
            return Math.Abs(left - right) <= scale * MinimumCalibratableSpan;
        }

        /// <summary>
        /// Copies distance, real time, price, open price, display time and each ExtraProperty entry
        /// into the clone's own ExtraProperty. Mutating the decoded anchor's dictionary therefore
        /// does not touch the source's entries.
        /// </summary>
        private static DrawingAnchor CloneAnchor(DrawingAnchor source)
        {
            var clone = new DrawingAnchor(source.Distance, source.RealTime, source.Price, source.OpenPrice)
            {
                CurrentDisplayTime = source.CurrentDisplayTime
            };
            foreach (var property in source.ExtraProperty)
            {
                clone.ExtraProperty[property.Key] = property.Value;
            }
            return clone;
        }

        private static void AppendInvariant(StringBuilder builder, double value)
        {
            // 避免把 -0 作为持久化协议值写出。
            var normalized = value == 0.0 ? 0.0 : value;
            // The "R" round-trip format with invariant culture lets TryReadLinePath parse back the
            // same double.
            builder.Append(normalized.ToString("R", CultureInfo.InvariantCulture));
        }
    }
}
