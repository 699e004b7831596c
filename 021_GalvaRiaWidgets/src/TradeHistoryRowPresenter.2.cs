/*
 * Builds one trade-history row once, as a bordered five-column grid (time, price, count with a
 * trailing icon slot, bid and extra), and then reuses those controls. ApplyLayout sizes and shows
 * the columns, Apply swaps in a new TradeHistoryRowDisplay by changing only text and brushes, and
 * SetSelected or RefreshThemeBrushes recolour the row. The row's position comes in separately:
 * through SetRowIndex, whose value the pointer handler reports back to the owner, and through
 * UpdateAutomationMetadata, which rebuilds the accessible name from the current display. The last
 * display and the selection are kept in fields, so brush and automation refreshes need no new
 * data.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;
using GalvaRia.Widgets.TradeHistory;
using System;
using System.Linq;

namespace GalvaRia.Widgets
{
    /// <summary>
    /// TradeHistory 单行视图封装。
    /// 目标：
    /// 1. 统一单行控件与样式初始化。
    /// 2. RealizedRows 更新时仅修改文本与颜色属性，不重建 Visual Tree。
    /// 3. 保持与当前列布局（时间/成交价/现手/增减仓/买卖）一致。
    /// </summary>
    internal sealed class TradeHistoryRowPresenter
    {
        /// <summary>
        /// 对外暴露行根节点。
        /// </summary>
        public Border Root => _root;

        private readonly Border _root;
        private readonly Grid _grid;
        private readonly FxTextBlock _timeText;
        private readonly FxTextBlock _priceText;
        private readonly FxTextBlock _countText;
        private readonly Image _countIcon;
        /// <summary>
        /// This owner callback receives the row index stored by SetRowIndex when the row is
        /// pressed.
        /// </summary>
        private readonly Action<int> _pressedHandler;
        private readonly Grid _countHost;
        private readonly FxTextBlock _bidText;
        private readonly FxTextBlock _extraText;
        /// <summary>
        /// The owner sets this through SetRowIndex, and presses report whatever value it holds.
        /// </summary>
        private int _rowIndex;
        private bool _isSelected;
        /// <summary>
        /// This is the last applied display, and RefreshThemeBrushes and the automation builders
        /// read from it.
        /// </summary>
        private TradeHistoryRowDisplay _display;

        public TradeHistoryRowPresenter(Action<int> pressedHandler)
        {
            _pressedHandler = pressedHandler;
            _display = TradeHistoryRowDisplay.Empty;

            _root = new FxBorder
            {
                ClipToBounds = true
            };

            _grid = new FxGrid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ColumnSpacing = 8,
            };
            // These five Auto columns are placeholders, and ApplyLayout replaces their widths.
            for (int i = 0; i < 5; i++)
            {
                _grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Auto));
            }

            _timeText = CreateCellText(HorizontalAlignment.Left, TextAlignment.Left, usePrivoVex: true, fontWeight: FontWeight.Normal);
            _priceText = CreateCellText(HorizontalAlignment.Stretch, TextAlignment.Center, usePrivoVex: true, fontWeight: FontWeight.Normal);
            _countText = CreateCellText(HorizontalAlignment.Stretch, TextAlignment.Center, usePrivoVex: true, fontWeight: FontWeight.Normal);
            _bidText = CreateCellText(HorizontalAlignment.Stretch, TextAlignment.Center, usePrivoVex: true, fontWeight: FontWeight.Normal);
            _extraText = CreateCellText(HorizontalAlignment.Stretch, TextAlignment.Center, usePrivoVex: false, fontWeight: FontWeight.Medium);
            // The icon starts hidden, and Apply hides it again and clears its source on every
            // call.
            _countIcon = new FxImage
            {
                Width = 12,
                Height = 12,
                IsVisible = false,
                Margin = new Avalonia.Thickness(2, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The count text takes the star column, and the icon sits after it in the Auto column.
            _countHost = new FxGrid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Avalonia.Thickness(0),
            };
            _countHost.Children.Add(_countText);
            _countHost.Children.Add(_countIcon);
            Grid.SetColumn(_countIcon, 1);

            _grid.Children.Add(_timeText);
            _grid.Children.Add(_priceText);
            _grid.Children.Add(_countHost);
            _grid.Children.Add(_bidText);
            _grid.Children.Add(_extraText);

            Grid.SetColumn(_priceText, 1);
            Grid.SetColumn(_countHost, 2);
            Grid.SetColumn(_bidText, 3);
            Grid.SetColumn(_extraText, 4);
            _root.Child = _grid;

            GalvaRiaAutomation.SetControl(_root, "成交记录", "成交明细列表行", AutomationControlType.ListItem);
            _root.PointerPressed += Root_PointerPressed;

            // Paints the initial brushes from the Empty display's keys and sets the unselected
            // background.
            SetSelected(false);
        }

        internal static GridLength ResolveColumnWidth(
            TradeHistoryColumnLayout layout,
            int index)
        {
            // Hidden columns collapse to zero width whatever their configured width is.
            if (!layout.IsVisible(index))
            {
                return new GridLength(0);
            }

            // Price, count and bid (indexes 1 to 3) share the leftover space equally, while time
            // and extra use the layout's fixed width. For example, with index 0 visible and
            // GetWidth(0) returning 60, the time column is 60 wide.
            return index is >= 1 and <= 3
                ? new GridLength(1, GridUnitType.Star)
                : new GridLength(layout.GetWidth(index));
        }

        // 应用列配置
        public void ApplyLayout(TradeHistoryColumnLayout layout, double rowHeight)
        {
            _root.Height = rowHeight;

            for (int i = 0; i < _grid.ColumnDefinitions.Count; i++)
            {
                _grid.ColumnDefinitions[i].Width = ResolveColumnWidth(layout, i);
            }

            _grid.ColumnSpacing = 8;

            // Visibility mirrors the widths above, so hidden cells take no part in layout or
            // rendering.
            _timeText.IsVisible = layout.IsVisible(0);
            _priceText.IsVisible = layout.IsVisible(1);
            _countHost.IsVisible = layout.IsVisible(2);
            _bidText.IsVisible = layout.IsVisible(3);
            _extraText.IsVisible = layout.IsVisible(4);
        }

        /// <summary>
        /// 应用真实行状态（仅文本 + 颜色）.
        /// </summary>
        public void Apply(TradeHistoryRowDisplay display)
        {
            _display = display;

            _timeText.Text = display.TimeText;
            _priceText.Text = display.PriceText;
            _countText.Text = display.CountText;
            _bidText.Text = display.BidText;
            _extraText.Text = display.ExtraText;
            // Brushes are recomputed from the new display's keys while the current selection
            // background is kept.
            RefreshThemeBrushes();
            // Clearing the icon keeps a reused row from showing an icon left over from an earlier
            // display.
            _countIcon.IsVisible = false;
            _countIcon.Source = null;
        }

        public void UpdateAutomationMetadata(int rowIndex, int totalRows)
        {
            // Rows holding the Empty display get no name or help text, and SetRaw is applied
            // instead.
            if (_display == TradeHistoryRowDisplay.Empty)
            {
                GalvaRiaAutomation.SetRaw(_root);
                return;
            }

            GalvaRiaAutomation.SetControl(
                _root,
                BuildAutomationName(rowIndex),
                BuildAutomationHelpText(totalRows),
                AutomationControlType.ListItem);
        }

        /// <summary>
        /// 仅刷新颜色资源，不触发文本重建（样式切换/选中时使用）。
        /// </summary>
        public void RefreshThemeBrushes()
        {
            // Each call looks the keys up again in Themes.Brushes, so running this again picks up
            // brushes from a newly applied theme.
            _timeText.Foreground = ColorKeyConverter.GetBrush(_display.TimeBrushKey);
            _priceText.Foreground = ColorKeyConverter.GetBrush(_display.PriceBrushKey);
            _countText.Foreground = ColorKeyConverter.GetBrush(_display.CountBrushKey);
            _bidText.Foreground = ColorKeyConverter.GetBrush(_display.BidBrushKey);
            _extraText.Foreground = ColorKeyConverter.GetBrush(_display.ExtraBrushKey);
            _root.Background = GetRowBackground();
        }

        public void SetSelected(bool isSelected)
        {
            // Selection only affects the background, but all brushes are refreshed together.
            _isSelected = isSelected;
            RefreshThemeBrushes();
        }

        public void SetRowIndex(int rowIndex)
        {
            _rowIndex = rowIndex;
        }

        private void Root_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Passes the stored index rather than anything taken from the event arguments.
            _pressedHandler(_rowIndex);
        }

        private string BuildAutomationName(int rowIndex)
        {
            // Rows are numbered from one for listeners, so rowIndex 0 reads as row 1.
            string row = $"第 {rowIndex + 1} 条成交";
            string[] parts =
            [
                row,
                BuildAutomationPart("时间", _display.TimeText),
                BuildAutomationPart("成交价", _display.PriceText),
                BuildAutomationPart("现手", _display.CountText),
                BuildAutomationPart("增仓或买卖笔数", _display.BidText),
                BuildAutomationPart("开平", _display.ExtraText),
            ];
            // Empty parts are dropped so that a blank cell adds no label, and the remaining parts
            // are joined with a full-width comma.
            return string.Join("，", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
        }

        private string BuildAutomationHelpText(int totalRows)
        {
            // The selection prefix appears only for the selected row.
            string selected = _isSelected ? "当前选中，" : string.Empty;
            return $"{selected}共 {totalRows} 条可见成交记录";
        }

        private static string BuildAutomationPart(string label, string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : $"{label} {value}";
        }

        private FxTextBlock CreateCellText(
            HorizontalAlignment horizontalAlignment,
            TextAlignment textAlignment,
            bool usePrivoVex,
            FontWeight fontWeight)
        {
            var textBlock = new FxTextBlock
            {
                FontWeight = fontWeight,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = horizontalAlignment,
                TextAlignment = textAlignment,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Avalonia.Thickness(0),
                LineHeight = Themes.Fonts[LineHeightKeys.Height18]
            };
            textBlock.SetFontSizeKey(FontKeys.Smaller);
            if (usePrivoVex)
            {
                // When usePrivoVex is set, the numeric font family is bound as a dynamic resource,
                // so it follows resource changes.
                textBlock.Bind(TextBlock.FontFamilyProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(FxComponentThemeTokens.FontFamilyKey("avalonia.text.number", "FontFamily")));
            }
            // This sets the starting foreground key, and RefreshThemeBrushes later sets Foreground
            // directly from the display's keys.
            textBlock.SetForegroundKey("Brush.TextPrimary");
            return textBlock;
        }

        private Avalonia.Media.IBrush GetRowBackground()
        {
            // Selected rows use the hover surface brush, and other rows use the secondary surface
            // brush.
            return _isSelected ? Themes.Brushes["Brush.SurfaceHover"] : Themes.Brushes["Brush.SurfaceSecondary"];
        }
    }
}
