/*
 * Renders one item in the multi-intraday header strip: the security's name, its latest price with
 * percent change, a close button and an optional trailing separator, laid out in four auto-sized
 * grid columns. The name and value text are coloured from the colour key supplied by the caller.
 * Pointer enter and exit events drive SetHovered, which shows the close button and a highlight
 * background. A close click raises CloseRequested with this bar and then runs the optional
 * callback. The owner refreshes the text through UpdateValue and UpdateDisplayName and uses
 * SetShowSeparator to toggle the separator.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using GalvaRia.Business;
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Model;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Chart
{
    /// <summary>
    /// 多重分时顶部标题栏，显示品种名、当前价格及涨跌幅。
    /// 鼠标悬停时显示关闭按钮，点击可关闭对应的叠加品种。
    /// </summary>
    public class OverlapTitleBar : Border
    {
        /// <summary>
        /// The minimum width keeps the value column from resizing as digits change, so the close
        /// button beside it does not shift between updates.
        /// </summary>
        private const double ValueTextMinWidth = 67;
        private const double CloseButtonSize = 12;

        private readonly TextBlock _nameText;
        private readonly TextBlock _valueText;
        private readonly FxButton _closeButton;
        private readonly Border _separator;
        /// <summary>
        /// This callback runs after CloseRequested, so event subscribers are notified first.
        /// </summary>
        private readonly Action? _onClose;
        /// <summary>
        /// Caches the hover state so that repeated enter or exit calls skip the restyling.
        /// </summary>
        private bool _isHovered;

        /// <summary>
        /// 关联的证券对象。
        /// </summary>
        public Security Security { get; }

        /// <summary>
        /// 品种颜色键，用于文字着色。
        /// </summary>
        public string ColorKey { get; }

        /// <summary>
        /// 关闭按钮被点击时触发，通知父容器移除对应品种的分时线。
        /// </summary>
        public event Action<OverlapTitleBar>? CloseRequested;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="security">关联的证券对象</param>
        /// <param name="colorKey">品种颜色键</param>
        /// <param name="onClose">关闭回调</param>
        public OverlapTitleBar(Security security, string colorKey, Action? onClose = null)
        {
            Security = security;
            ColorKey = colorKey;
            _onClose = onClose;

            // A transparent brush, unlike a null background, can be hit-tested in Avalonia, so the
            // whole bar receives pointer events even in its empty areas.
            Background = Brushes.Transparent;
            IsHitTestVisible = true;

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto"),
            };

            _nameText = new TextBlock
            {
                Text = ResolveSecurityTitle(security),
                FontWeight = FontWeight.Medium,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _nameText.SetMarginMetrics(
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginMd,
                ComponentMetricKeys.MarginNone);
            _nameText.SetFontSizeKey(FontKeys.Smallest);
            _nameText.Bind(
                TextBlock.LineHeightProperty,
                new DynamicResourceExtension(LineHeightKeys.Height15));
            _nameText.BindForegroundBrush(colorKey);
            Grid.SetColumn(_nameText, 0);
            grid.Children.Add(_nameText);

            _valueText = new TextBlock
            {
                MinWidth = ValueTextMinWidth,
                FontWeight = FontWeight.Medium,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _valueText.SetFontSizeKey(FontKeys.Smallest);
            _valueText.Bind(
                TextBlock.LineHeightProperty,
                new DynamicResourceExtension(LineHeightKeys.Height15));
            _valueText.BindForegroundBrush(colorKey);
            Grid.SetColumn(_valueText, 1);
            grid.Children.Add(_valueText);

            // The button starts at zero opacity with hit testing off, not collapsed, so its column
            // keeps its width and the layout does not jump on hover.
            _closeButton = new FxButton
            {
                Variant = GalvaRiaButtonVariant.TextPrimary,
                IconKey = FigmaIconKeys.CommonClose24,
                IconSize = CloseButtonSize,
                Width = CloseButtonSize,
                MinWidth = CloseButtonSize,
                MaxWidth = CloseButtonSize,
                Height = CloseButtonSize,
                MinHeight = CloseButtonSize,
                MaxHeight = CloseButtonSize,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0,
                IsHitTestVisible = false,
                UseHoverOverlay = false,
                IconFillColorKey = "Brush.White2",
                NormalBackground = Brushes.Transparent,
                HoverBackground = Brushes.Transparent,
                PressedBackground = Brushes.Transparent,
            };
            _closeButton.SetMarginMetrics(
                ComponentMetricKeys.MarginXs,
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginNone);
            _closeButton.Bind(FxButton.NormalForegroundProperty,
                new DynamicResourceExtension("Brush.White2"));
            _closeButton.Bind(FxButton.HoverForegroundProperty,
                new DynamicResourceExtension("Brush.White2"));
            _closeButton.Click += (_, e) =>
            {
                // Marking the click as handled stops it from bubbling to the parent controls.
                e.Handled = true;
                CloseRequested?.Invoke(this);
                _onClose?.Invoke();
            };
            Grid.SetColumn(_closeButton, 2);
            grid.Children.Add(_closeButton);

            PointerEntered += (_, _) => SetHovered(true);
            PointerExited += (_, _) => SetHovered(false);
            // The separator in the last column starts hidden. Because IsVisible removes it from
            // layout, a hidden separator takes no width.
            _separator = new Border
            {
                Width = 1,
                Height = 10,
                VerticalAlignment = VerticalAlignment.Center,
                IsVisible = false,
            };
            _separator.SetMarginMetrics(
                ComponentMetricKeys.MarginMd,
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginMd,
                ComponentMetricKeys.MarginNone);
            _separator.BindBackgroundBrush("Brush.White6");
            Grid.SetColumn(_separator, 3);
            grid.Children.Add(_separator);

            Child = grid;
        }

        /// <summary>
        /// 处理鼠标进入/离开，显示或隐藏关闭按钮及背景色遮罩。
        /// </summary>
        /// <param name="isHovered">是否处于悬停状态</param>
        public void SetHovered(bool isHovered)
        {
            // Repeated calls with the same state return early, so background resources are not
            // re-applied on every pointer event.
            if (_isHovered == isHovered)
            {
                return;
            }

            _isHovered = isHovered;

            if (isHovered)
            {
                this.SetBackgroundKey("Brush.White8");
            }
            else
            {
                // Resetting to transparent rather than null keeps the bar hit-testable after the
                // hover ends.
                Background = Brushes.Transparent;
            }

            // Opacity and hit testing change together, so a hidden button cannot be clicked.
            _closeButton.Opacity = isHovered ? 1 : 0;
            _closeButton.IsHitTestVisible = isHovered;
        }

        /// <summary>
        /// 控制分隔条的显示。
        /// </summary>
        /// <param name="showSeparator">是否显示分隔条</param>
        public void SetShowSeparator(bool showSeparator)
        {
            // This early return skips assigning the value when it has not changed.
            if (_separator.IsVisible == showSeparator)
            {
                return;
            }

            _separator.IsVisible = showSeparator;
        }

        private static string ResolveSecurityTitle(Security security)
        {
            return SecurityDisplayNameResolver.ResolveSecurityDisplayName(security);
        }

        public void UpdateDisplayName(string displayName)
        {
            // Blank or whitespace-only names are ignored and the current text is kept. Other names
            // are trimmed before they are shown.
            if (string.IsNullOrWhiteSpace(displayName))
            {
                return;
            }

            _nameText.Text = displayName.Trim();
        }

        /// <summary>
        /// 更新当前价格及涨跌幅的合并显示
        /// </summary>
        /// <param name="price">当前价格</param>
        /// <param name="changePercent">涨跌幅（百分比值，如 1.23 表示 +1.23%）</param>
        public void UpdateValue(double price, double changePercent)
        {
            // A price of zero or below clears the value text instead of showing a meaningless
            // figure.
            if (price <= 0)
            {
                _valueText.Text = string.Empty;
                return;
            }

            // Price formatting is passed to CodeDecimalHelper together with this bar's Security.
            var priceText = CodeDecimalHelper.FormatDisplayPrice(Security, price);
            // Zero and positive changes get an explicit plus sign. For example, 1.234 gives
            // "+1.23%", 0 gives "+0.00%" and -0.5 gives "-0.50%". The result is joined to the
            // price with a space, as in "12.34 +1.23%".
            var changeText = changePercent >= 0
                ? $"+{changePercent:F2}%"
                : $"{changePercent:F2}%";

            _valueText.Text = priceText + " " + changeText;
        }
    }
}
