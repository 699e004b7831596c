/*
 * Shows a summary of a price-volume snapshot: the latest price, volume and volume ratio as text,
 * plus a card with buy and sell volumes and their percentages for the row nearest the latest
 * price, also drawn as a split bar. The layout is built once in the constructor around text blocks
 * held in fields. Every Snapshot assignment rewrites their texts through UpdateView, and the
 * control keeps no other state.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using GalvaRia.UI;

namespace GalvaRia.Widgets
{
    /// <summary>
    /// 价格成交量面板底部的汇总信息组件。
    /// </summary>
    internal sealed class PriceVolumeSummaryControl : ContentControl
    {
        private readonly FxTextBlock _latestPriceValue;
        private readonly FxTextBlock _latestVolumeValue;
        private readonly FxTextBlock _volumeRatioValue;
        private readonly SplitBarView _splitBar;
        private readonly FxTextBlock _buySummaryText;
        private readonly FxTextBlock _sellSummaryText;
        private readonly FxBorder _volumeCard;
        private PriceVolumeDistributionSnapshot _snapshot = PriceVolumeDistributionSnapshot.Empty(Model.Security.BadSecurity);

        /// <summary>
        /// 价格成交量快照。
        /// </summary>
        public PriceVolumeDistributionSnapshot Snapshot
        {
            get => _snapshot;
            set
            {
                _snapshot = value;
                // Every assignment, even of the same snapshot, rewrites all texts.
                UpdateView();
            }
        }

        /// <summary>
        /// 创建价格成交量汇总组件。
        /// </summary>
        public PriceVolumeSummaryControl()
        {
            _latestPriceValue = CreateValueText("Brush.TextPrimary");
            _latestVolumeValue = CreateValueText("Brush.TextPrimary");
            _volumeRatioValue = CreateValueText("Brush.TextPrimary");
            _splitBar = new SplitBarView(5d, 3d, false);
            _buySummaryText = CreateSummaryText("Brush.TextPrimary");
            _sellSummaryText = CreateSummaryText("Brush.TextPrimary");
            // The card and text blocks must exist before BuildLayout, which places them and styles
            // the card.
            _volumeCard = new FxBorder();
            Content = BuildLayout();
        }

        private Control BuildLayout()
        {
            var rootPanel = new FxStackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Spacing = 8
            };
            rootPanel.Children.Add(BuildInfoRow("最新成交价", _latestPriceValue));
            rootPanel.Children.Add(BuildInfoRow("成交量", _latestVolumeValue));
            var volumeSummaryGrid = new FxGrid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*")
            };
            // The sell text sits in the right column, right-aligned, mirroring the buy text on the
            // left.
            _sellSummaryText.HorizontalAlignment = HorizontalAlignment.Right;
            _sellSummaryText.TextAlignment = TextAlignment.Right;
            Grid.SetColumn(_sellSummaryText, 1);
            volumeSummaryGrid.Children.Add(_buySummaryText);
            volumeSummaryGrid.Children.Add(_sellSummaryText);
            var volumeCardPanel = new FxStackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 6
            };
            volumeCardPanel.Children.Add(volumeSummaryGrid);
            volumeCardPanel.Children.Add(_splitBar);
            _volumeCard.Padding = new Thickness(8);
            _volumeCard.SetBackgroundKey("Brush.SurfaceQuaternary");
            _volumeCard.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
            _volumeCard.Child = volumeCardPanel;
            rootPanel.Children.Add(_volumeCard);
            rootPanel.Children.Add(BuildInfoRow("成交占比", _volumeRatioValue));
            return rootPanel;
        }

        private void UpdateView()
        {
            // The three top values come from the snapshot's summary strings; the volume gets the 手
            // unit appended.
            _latestPriceValue.Text = _snapshot.Summary.LatestPriceText;
            _latestPriceValue.SetForegroundKey("Brush.TextPrimary");
            _latestVolumeValue.Text = $"{_snapshot.Summary.LatestVolumeText}手";
            _volumeRatioValue.Text = _snapshot.Summary.LatestVolumeRatioText;
            PriceVolumeRow latestRow = ResolveLatestRow();
            // No latest row or a non-positive directional total shows an empty split bar and "--"
            // placeholders instead of dividing.
            if (latestRow == null || latestRow.TotalDirectionalVolume <= 0d)
            {
                _splitBar.Update(0d, 0d, "Brush.DataFall", "Brush.DataRise");
                _buySummaryText.Text = "多方成交 --";
                _sellSummaryText.Text = "-- 空方成交";
                return;
            }

            // Percentages of the row's directional total, e.g. buy 40 and sell 60 of a total of
            // 100 give 40.0% and 60.0%.
            double buyRatio = latestRow.BuyVolume / latestRow.TotalDirectionalVolume * 100d;
            double sellRatio = latestRow.SellVolume / latestRow.TotalDirectionalVolume * 100d;
            _splitBar.Update(buyRatio, sellRatio, "Brush.DataFall", "Brush.DataRise");
            _buySummaryText.Text = $"多方成交 {latestRow.BuyVolume:F0}手 ({buyRatio:F1}%)";
            _sellSummaryText.Text = $"{latestRow.SellVolume:F0}手 ({sellRatio:F1}%) 空方成交";
        }

        private PriceVolumeRow ResolveLatestRow()
        {
            // A NaN latest price or no rows yields no row.
            if (double.IsNaN(_snapshot.LatestPrice) || _snapshot.Rows.Count == 0)
            {
                return null;
            }
            // Picks the row whose price is closest to LatestPrice; the sort is stable, so among
            // equally close rows the first in Rows order wins.
            return _snapshot.Rows.OrderBy(row => Math.Abs(row.Price - _snapshot.LatestPrice)).FirstOrDefault();
        }

        private static Control BuildInfoRow(string label, FxTextBlock value)
        {
            // The label fills the star column and the value takes its natural width at the right
            // edge.
            var grid = new FxGrid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            var labelText = new FxTextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center
            };
            labelText.SetForegroundKey("Brush.TextTertiary");
            labelText.SetFontSizeKey(FontKeys.Smaller);
            labelText.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension(LineHeightKeys.Height18));
            // Sets the column on the caller's text block itself, which is then parented to this
            // grid.
            Grid.SetColumn(value, 1);
            grid.Children.Add(labelText);
            grid.Children.Add(value);
            return grid;
        }

        private static FxTextBlock CreateValueText(string brushKey)
        {
            var text = new FxTextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            text.SetForegroundKey(brushKey);
            text.SetFontSizeKey(FontKeys.Smaller);
            text.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension(LineHeightKeys.Height18));
            // Value text uses the financial font; text from CreateSummaryText keeps the default
            // family.
            text.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension(FontKeys.JALSAVANJinRongTi));
            return text;
        }

        private static FxTextBlock CreateSummaryText(string brushKey)
        {
            var text = new FxTextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            text.SetForegroundKey(brushKey);
            text.SetFontSizeKey(FontKeys.Smaller);
            text.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension(LineHeightKeys.Height18));
            return text;
        }
    }
}
