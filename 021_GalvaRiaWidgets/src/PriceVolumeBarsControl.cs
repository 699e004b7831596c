/*
 * Draws a price-volume distribution as one horizontal row per price level. Each row stacks a sell
 * segment and a buy segment from a shared left edge, with a price label to its left and a "最新"
 * badge on the row nearest the latest price. The outer panel sizes itself from the row count and
 * hosts a private render surface whose Render calls back into DrawChart, so every redraw goes
 * through InvalidateChart. Setting Snapshot recomputes the latest-row index, remeasures, redraws
 * and replays the last hover point. Hover state lives in _hoveredRow and _lastHoverPoint and is
 * reported through HoverChanged and HoverMoved, while BuildTooltipContent supplies the card for a
 * hovered row.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Model;
using GalvaRia.UI;

namespace GalvaRia.Widgets
{
    /// <summary>
    /// 价格成交量面板中的横向条形图组件。
    /// </summary>
    internal sealed class PriceVolumeBarsControl : Panel
    {
        private const double RowHorizontalPadding = 8d;
        private const double LatestBadgeWidth = 22d;
        private const double LatestBadgeGap = 4d;
        private const double PriceAxisWidth = 40d;
        private const double PriceGap = 8d;
        private const double RightInset = 8d;
        private const double VerticalPadding = 4d;
        /// <summary>
        /// Vertical distance between row tops; each row's hover fill is this tall, and HitTestRow
        /// divides by it to find the row under the pointer.
        /// </summary>
        private const double RowPitch = 24d;
        /// <summary>
        /// Bar and badge height; DrawBar and DrawLatestBadge both start their rectangle 6 above the
        /// row's y, which centers this height on it.
        /// </summary>
        private const double BarHeight = 12d;
        /// <summary>
        /// Height reported by MeasureOverride when the snapshot has no rows.
        /// </summary>
        private const double EmptyHeight = 160d;
        private const double TooltipDotSize = 4d;

        private readonly PriceVolumeBarsRenderSurface _renderSurface;
        /// <summary>
        /// Starts from an empty snapshot for a placeholder security until Snapshot is set.
        /// </summary>
        private PriceVolumeDistributionSnapshot _snapshot = PriceVolumeDistributionSnapshot.Empty(Security.BadSecurity);
        /// <summary>
        /// Row under the pointer, compared by reference to decide whether HoverChanged must fire
        /// and which row gets the hover fill and focus brushes.
        /// </summary>
        private PriceVolumeRow _hoveredRow;
        /// <summary>
        /// Last pointer position, kept so a new snapshot can hit-test it again; _hasHoverPoint says
        /// whether it is still valid.
        /// </summary>
        private Point _lastHoverPoint;
        private bool _hasHoverPoint;
        /// <summary>
        /// Index into the price-descending order used by DrawChart, or -1 when no row is marked as
        /// latest.
        /// </summary>
        private int _latestRowIndex = -1;

        /// <summary>
        /// 行 Hover 变更事件。
        /// </summary>
        public event Action<PriceVolumeRow, Point> HoverChanged;

        /// <summary>
        /// Hover 移动事件。
        /// </summary>
        public event Action<Point> HoverMoved;

        /// <summary>
        /// 价格成交量快照。
        /// </summary>
        public PriceVolumeDistributionSnapshot Snapshot
        {
            get => _snapshot;
            set
            {
                _snapshot = value;
                // Runs before the redraw is requested, so DrawChart sees the index for the new
                // rows.
                _latestRowIndex = ResolveLatestRowIndex();
                InvalidateMeasure();
                InvalidateChart();
                if (_hasHoverPoint)
                {
                    // Forcing notification re-sends HoverChanged even when the hit row is the same
                    // reference, so listeners get the row again after the data changed.
                    UpdateHover(_lastHoverPoint, true);
                }
                else
                {
                    // Without a pointer, listeners still receive a null row with a default point,
                    // so the previous snapshot's row is no longer reported.
                    _hoveredRow = null;
                    HoverChanged?.Invoke(null, default);
                }
            }
        }

        /// <summary>
        /// 创建价格成交量柱状图组件。
        /// </summary>
        public PriceVolumeBarsControl()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Top;
            ClipToBounds = true;
            _renderSurface = new PriceVolumeBarsRenderSurface(this);
            Children.Add(_renderSurface);
            this.BindThemeTokens(InvalidateChart);
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // Clears the pointer state so a snapshot set while detached does not replay a stale
            // point, and reports no hovered row; no redraw is requested here.
            _hoveredRow = null;
            _hasHoverPoint = false;
            HoverChanged?.Invoke(null, default);
            base.OnDetachedFromVisualTree(e);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // An unbounded available width falls back to 320.
            double width = double.IsInfinity(availableSize.Width) ? 320d : availableSize.Width;
            // Height is two paddings plus one pitch per row, e.g. 5 rows give 4 * 2 + 5 * 24 =
            // 128; no rows give 160.
            double height = _snapshot.Rows.Count == 0 ? EmptyHeight : VerticalPadding * 2 + _snapshot.Rows.Count * RowPitch;
            Size desired = new Size(width, Math.Max(1d, height));
            // The render surface is measured with the same size and arranged over the whole final
            // rect, so its Bounds match the panel's.
            _renderSurface.Measure(desired);
            return desired;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _renderSurface.Arrange(new Rect(finalSize));
            return finalSize;
        }

        /// <summary>
        /// 根据指针位置更新 Hover 状态。
        /// </summary>
        public void UpdateHover(Point point)
        {
            // Public calls do not force notification: HoverChanged fires only when the hit row
            // changes, otherwise HoverMoved.
            UpdateHover(point, false);
        }

        /// <summary>
        /// 清除 Hover 状态。
        /// </summary>
        public void ClearHover()
        {
            // Unlike OnDetachedFromVisualTree, this also redraws so the hover fill disappears.
            _hoveredRow = null;
            _hasHoverPoint = false;
            HoverChanged?.Invoke(null, default);
            InvalidateChart();
        }

        /// <summary>
        /// 构建当前 Hover 行对应的悬浮卡内容。
        /// </summary>
        public Control BuildTooltipContent(PriceVolumeRow row)
        {
            // Ratios are percentages of the row's directional total, and a total of zero or less
            // gives 0 instead of dividing; e.g. buy 30 and sell 70 of a total of 100 give 30.0%
            // and 70.0%.
            double totalVolume = row.TotalDirectionalVolume;
            double buyRatio = totalVolume <= 0d ? 0d : row.BuyVolume / totalVolume * 100d;
            double sellRatio = totalVolume <= 0d ? 0d : row.SellVolume / totalVolume * 100d;
            // Passing false means a NaN price or reference price colors the dot with the tertiary
            // brush, never the latest-row primary one.
            string priceBrushKey = ResolvePriceBrushKey(row.Price, false);
            var content = new FxStackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 4
            };
            var priceRow = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = TooltipDotSize
            };
            var priceDot = new FxBorder
            {
                Width = TooltipDotSize,
                Height = TooltipDotSize,
                VerticalAlignment = VerticalAlignment.Center,
                CornerRadius = new CornerRadius(2)
            };
            priceDot.SetBackgroundKey(priceBrushKey);
            var priceValue = new FxTextBlock
            {
                Text = $"成交价 {CodeDecimalHelper.FormatDisplayPrice(_snapshot.Security, row.Price)}",
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeight.Medium
            };
            priceValue.SetForegroundKey("Brush.TextActive");
            priceValue.SetFontSizeKey(FontKeys.Smallest);
            priceValue.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension(LineHeightKeys.Height15));
            priceRow.Children.Add(priceDot);
            priceRow.Children.Add(priceValue);
            content.Children.Add(priceRow);
            // Volumes are shown rounded to whole numbers and ratios to one decimal place.
            content.Children.Add(BuildTooltipDetailRow("成交量", $"{row.TransactionVolume:F0}"));
            content.Children.Add(BuildTooltipDetailRow("多方成交", $"{row.BuyVolume:F0}"));
            content.Children.Add(BuildTooltipDetailRow("多方占比", $"{buyRatio:F1}%"));
            content.Children.Add(BuildTooltipDetailRow("空方成交", $"{row.SellVolume:F0}"));
            content.Children.Add(BuildTooltipDetailRow("空方占比", $"{sellRatio:F1}%"));
            return content;
        }

        private void UpdateHover(Point point, bool forceNotify)
        {
            // The point is stored before hit-testing so a later Snapshot assignment can replay it.
            _lastHoverPoint = point;
            _hasHoverPoint = true;
            PriceVolumeRow hoveredRow = HitTestRow(point);
            if (forceNotify || !ReferenceEquals(hoveredRow, _hoveredRow))
            {
                _hoveredRow = hoveredRow;
                HoverChanged?.Invoke(hoveredRow, point);
                InvalidateChart();
                return;
            }
            // Same non-null row: only the position changed, which is reported through HoverMoved
            // without a redraw; staying on no row raises nothing.
            if (hoveredRow != null)
            {
                HoverMoved?.Invoke(point);
            }
        }

        private PriceVolumeRow HitTestRow(Point point)
        {
            // Points left or right of the control or inside the top padding hit nothing; points
            // below the last row are rejected by the range check that follows.
            if (point.X < 0 || point.X > Bounds.Width || point.Y < VerticalPadding)
            {
                return null;
            }
            // Example: y = 30 gives floor((30 - 4) / 24) = 1, the second row from the top.
            var rowIndex = (int)Math.Floor((point.Y - VerticalPadding) / RowPitch);
            // Rows are read from the end, so with 5 rows the top visual row is Rows[4] and
            // rowIndex 1 gives Rows[3]; a rowIndex of Count or more turns negative and returns
            // null.
            var rowFromBottom = _snapshot.Rows.Count - 1 - rowIndex;
            if (rowFromBottom < 0 || rowFromBottom >= _snapshot.Rows.Count)
            {
                return null;
            }
            return _snapshot.Rows[rowFromBottom];
        }

        private int ResolveLatestRowIndex()
        {
            // A NaN latest price or no rows means no badge and no latest-row focus brushes.
            if (double.IsNaN(_snapshot.LatestPrice) || _snapshot.Rows.Count == 0)
            {
                return -1;
            }
            // Uses the same descending order as DrawChart, so the returned index lines up with its
            // loop counter.
            var orderedRows = _snapshot.Rows.OrderByDescending(row => row.Price).ToList();
            var closestIndex = -1;
            var closestDistance = double.MaxValue;
            for (var i = 0; i < orderedRows.Count; i++)
            {
                double distance = Math.Abs(orderedRows[i].Price - _snapshot.LatestPrice);
                // Strict less-than keeps the first of equally close rows, the higher price; e.g.
                // prices 10.2, 10.1, 10.0 with latest 10.14 have distances 0.06, 0.04, 0.14, so
                // index 1 is chosen.
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closestIndex = i;
                }
            }
            return closestIndex;
        }

        private void DrawChart(DrawingContext context, Rect chartRect)
        {
            // Nothing is drawn for an empty snapshot, though MeasureOverride still reserves 160.
            if (_snapshot.Rows.Count == 0)
            {
                return;
            }
            // The highest price is drawn in the top row.
            var orderedRows = _snapshot.Rows.OrderByDescending(row => row.Price).ToList();
            // Left edge of the bars; price labels are right-aligned 4 units before it and the
            // badge sits at x 8 in this gutter.
            const double chartLeft = 82d;
            // Bars share the width between chartLeft and the right inset, clamped to at least 1.
            double chartWidth = Math.Max(1d, chartRect.Width - chartLeft - RightInset);
            // The floor of 1 avoids dividing by zero when MaxVolume is zero or negative.
            double maxVolume = Math.Max(1d, _snapshot.MaxVolume);
            for (var i = 0; i < orderedRows.Count; i++)
            {
                PriceVolumeRow row = orderedRows[i];
                // y is the vertical center of row i, e.g. i = 0 gives 4 + 12 = 16, so the bar
                // spans 10 to 22 and the hover fill 4 to 28.
                double y = chartRect.Top + VerticalPadding + i * RowPitch + BarHeight;
                bool isLatestRow = i == _latestRowIndex;
                if (ReferenceEquals(row, _hoveredRow))
                {
                    // The hover fill spans the full width and exactly one pitch, starting 12 above
                    // the center.
                    var hoverRect = new Rect(0, y - BarHeight, chartRect.Width, RowPitch);
                    context.DrawRectangle(Themes.Brushes["Brush.SurfaceHover"], null, new RoundedRect(hoverRect, 4d, 4d), default);
                }
                DrawPriceLabel(context, row.Price, y, isLatestRow);
                if (isLatestRow)
                {
                    DrawLatestBadge(context, 8d, y);
                }
                // Segment lengths scale against MaxVolume, e.g. MaxVolume 200 and chartWidth 300
                // turn sell 50 into 75 and buy 100 into 150.
                double sellWidth = row.SellVolume / maxVolume * chartWidth;
                double buyWidth = row.BuyVolume / maxVolume * chartWidth;

                // The latest row and the hovered row use the "3" brush variants, all other rows
                // the "4" variants.
                bool focusState = isLatestRow || ReferenceEquals(row, _hoveredRow);
                string sellRowBrushKey = focusState ? "Brush.Emerald3" : "Brush.Emerald4";
                string buyRowBrushKey = focusState ? "Brush.Crimson3" : "Brush.Crimson4";
                if (row.SellVolume > 0)
                {
                    // A side with no volume is skipped, a drawn segment is at least 1 wide, and it
                    // is rounded at both ends when the other side is empty.
                    DrawBar(context, chartLeft, y, Math.Max(1d, sellWidth), Themes.Brushes[sellRowBrushKey], row.BuyVolume <= 0, true);
                }
                if (row.BuyVolume > 0)
                {
                    // The buy segment starts after the unclamped sell width plus a 1-unit gap when
                    // both sides exist; with the numbers above it starts at 82 + 75 + 1 = 158.
                    DrawBar(context, chartLeft + sellWidth + (row.SellVolume > 0 && row.BuyVolume > 0 ? 1d : 0d), y, Math.Max(1d, buyWidth), Themes.Brushes[buyRowBrushKey], row.SellVolume <= 0, false);
                }
            }
        }

        private void DrawPriceLabel(DrawingContext context, double price, double y, bool isLatestRow)
        {
            string brushKey = ResolvePriceBrushKey(price, isLatestRow);
            FormattedText text = PriceVolumeDrawingHelper.CreateText(CodeDecimalHelper.FormatDisplayPrice(_snapshot.Security, price), Themes.Brushes[brushKey], FontKeys.Smaller, true);
            // The label's right edge sits 4 before the bar edge at 82, and the label is centered
            // vertically on y.
            double x = 82 - 4 - text.Width;
            context.DrawText(text, new Point(x, y - text.Height / 2d));
        }

        private static void DrawBar(DrawingContext context, double x, double y, double width, IBrush brush, bool fullyRounded, bool roundLeft)
        {
            // Starting 6 above y centers the 12-high bar on the row.
            var rect = new Rect(x, y - 6d, width, BarHeight);
            if (fullyRounded)
            {
                context.DrawRectangle(brush, null, new RoundedRect(rect, 2d, 2d), default);
                return;
            }
            // When both segments exist, only sell's outer left corners and buy's outer right
            // corners are rounded; RoundedRect takes its corners as topLeft, topRight,
            // bottomRight, bottomLeft, so the radius fields are passed in that order.
            CornerRadius radius = roundLeft ? new CornerRadius(2, 0, 0, 2) : new CornerRadius(0, 2, 2, 0);
            context.DrawRectangle(brush, null, new RoundedRect(rect, radius.TopLeft, radius.TopRight, radius.BottomRight, radius.BottomLeft), default);
        }

        private static void DrawLatestBadge(DrawingContext context, double x, double y)
        {
            FormattedText badge = PriceVolumeDrawingHelper.CreateText("最新", Themes.Brushes["Brush.TextOnColor"], FontKeys.Xxs, fontWeight: FontWeight.Medium);
            var rect = new Rect(x, y - 6d, LatestBadgeWidth, BarHeight);
            context.DrawRectangle(Themes.Brushes["Brush.BrandPrimary"], null, new RoundedRect(rect, 2d, 2d), default);
            // Centers the badge text inside its rectangle.
            context.DrawText(badge, new Point(rect.Left + (rect.Width - badge.Width) / 2d, rect.Top + (rect.Height - badge.Height) / 2d));
        }

        private string ResolvePriceBrushKey(double price, bool isLatestRow)
        {
            // Without a comparable reference price, only the latest row gets the primary text
            // brush.
            if (double.IsNaN(price) || double.IsNaN(_snapshot.ReferencePrice))
            {
                return isLatestRow ? "Brush.TextPrimary" : "Brush.TextTertiary";
            }
            // A price above the reference uses the rise brush, below it the fall brush, and equal
            // to it the tertiary brush.
            if (price > _snapshot.ReferencePrice)
            {
                return "Brush.DataRise";
            }
            return price < _snapshot.ReferencePrice ? "Brush.DataFall" : "Brush.TextTertiary";
        }

        private void InvalidateChart()
        {
            // Only the render surface repaints; layout is left untouched.
            _renderSurface.InvalidateVisual();
        }

        private static Control BuildTooltipDetailRow(string label, string value)
        {
            // Fixed 15 high, with the label in an Auto column and the value right-aligned in the
            // star column using the financial font.
            var grid = new FxGrid
            {
                Height = 15d,
                ColumnDefinitions = new ColumnDefinitions("Auto,*")
            };
            var labelText = new FxTextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center
            };
            labelText.SetForegroundKey("Brush.TextPrimary");
            labelText.SetFontSizeKey(FontKeys.Smaller);
            labelText.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension(LineHeightKeys.Height18));
            var valueText = new FxTextBlock
            {
                Text = value,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Right
            };
            valueText.SetForegroundKey("Brush.TextPrimary");
            valueText.SetFontSizeKey(FontKeys.Smaller);
            valueText.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension(LineHeightKeys.Height18));
            valueText.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension(FontKeys.JALSAVANJinRongTi));
            grid.Children.Add(labelText);
            Grid.SetColumn(valueText, 1);
            grid.Children.Add(valueText);
            return grid;
        }

        /// <summary>
        /// 负责接收指针事件的渲染表面。
        /// </summary>
        private sealed class PriceVolumeBarsRenderSurface : Control
        {
            /// <summary>
            /// The surface holds no drawing state of its own and delegates all drawing to its
            /// owner.
            /// </summary>
            private readonly PriceVolumeBarsControl _owner;

            public PriceVolumeBarsRenderSurface(PriceVolumeBarsControl owner)
            {
                _owner = owner;
                IsHitTestVisible = true;
            }

            public override void Render(DrawingContext context)
            {
                base.Render(context);
                Rect bounds = Bounds;
                // Skips drawing when either dimension is 1 or less, e.g. before the first arrange.
                if (bounds.Width <= 1 || bounds.Height <= 1)
                {
                    return;
                }
                _owner.DrawChart(context, bounds);
            }
        }
    }
}
