/*
 * Edits the trend chart options held in ChartDisplaySettings.Instance: four switches and one
 * color-with-opacity picker. The constructor fills the controls once, with _isLoading set so that
 * any callback fired during filling does not write back. After that, every switch change or color
 * pick calls ApplySettings, which writes all values and saves. The stored color is a hex that may
 * include alpha. It is split into an opaque color and an opacity for the picker, and recombined on
 * save.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using GalvaRia.CompositeControl.Settings.Chart;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Settings.Sections.Chart
{
    internal sealed class ChartTrendSettingsContent : UserControl
    {
        private const double SettingRowHeight = 26;
        private const double DividerHeight = 1;
        private const double SwitchWidth = 26;
        private const double SwitchHeight = 16;

        private readonly FxSwitch _averageLineSwitch;
        private readonly FxSwitch _horizontalGridSwitch;
        private readonly FxSwitch _verticalGridSwitch;
        private readonly Control _trendLinePicker;
        private readonly FxSwitch _preCloseLineSwitch;
        private bool _isLoading;
        /// <summary>
        /// The trend color is written only if the setting already held a color or the user picked
        /// one. Toggling a switch therefore does not store a default color.
        /// </summary>
        private bool _isTrendColorTouched;
        private string _trendLineColorKey;
        private double _trendLineOpacity;

        public ChartTrendSettingsContent()
        {
            _averageLineSwitch = CreateSwitch();
            _horizontalGridSwitch = CreateSwitch();
            _verticalGridSwitch = CreateSwitch();
            _preCloseLineSwitch = CreateSwitch();
            // The picker reads the two fields through getters, so it always reflects the most
            // recent pick or load.
            _trendLinePicker = SettingsControlFactory.CreateDrawingColorOpacitySettingItem(
                () => _trendLineColorKey,
                () => _trendLineOpacity,
                (color, opacity) => OnTrendColorPicked(color, opacity));

            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch;
            Content = BuildBody();
            // Must run after the switches and the picker exist, because it sets their state
            // directly.
            LoadFromSettings();
        }

        private Control BuildBody()
        {
            var root = new FxBorder
            {
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch
            };
            root.SetBackgroundKey("Brush.SurfaceQuinary");
            root.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
            root.SetPaddingMetrics(
                ComponentMetricKeys.PaddingLg,
                ComponentMetricKeys.PaddingLg,
                ComponentMetricKeys.PaddingLg,
                ComponentMetricKeys.PaddingLg);

            var stack = new FxStackPanel
            {
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch
            };
            stack.SetSpacingMetric(ComponentMetricKeys.MarginLg);
            stack.Children.Add(CreateSettingRow("显示均价线", _averageLineSwitch));
            stack.Children.Add(CreateDivider());
            stack.Children.Add(CreateSettingRow("水平分割线", _horizontalGridSwitch));
            stack.Children.Add(CreateDivider());
            stack.Children.Add(CreateSettingRow("垂直分割线", _verticalGridSwitch));
            stack.Children.Add(CreateDivider());
            stack.Children.Add(CreateSettingRow("分时线颜色", _trendLinePicker));
            stack.Children.Add(CreateDivider());
            stack.Children.Add(CreateSettingRow("显示昨收线", _preCloseLineSwitch));
            root.Child = stack;
            return root;
        }

        private FxSwitch CreateSwitch() => SettingsControlFactory.CreateSwitch(SwitchWidth, SwitchHeight, ApplySettings);

        private static Control CreateSettingRow(string title, Control option) => SettingsControlFactory.CreateSettingRow(title, option, SettingRowHeight);

        private static Control CreateDivider() => SettingsControlFactory.CreateDivider(DividerHeight);

        private void LoadFromSettings()
        {
            _isLoading = true;
            try
            {
                var settings = ChartDisplaySettings.Instance;
                _averageLineSwitch.IsChecked = settings.ShowAveragePriceLine;
                _horizontalGridSwitch.IsChecked = settings.ShowTrendHorizontalGridLines;
                _verticalGridSwitch.IsChecked = settings.ShowTrendVerticalGridLines;
                // "#80FF0000" loads as key "#FF0000" with opacity ≈ 0.502. A null setting loads as
                // "Brush.DataTrendLine" with opacity 1 and leaves the color untouched.
                _trendLineColorKey = GetOpaqueColor(settings.TrendLineColorHex) ?? "Brush.DataTrendLine";
                _trendLineOpacity = GetColorOpacity(settings.TrendLineColorHex);
                _isTrendColorTouched = !string.IsNullOrEmpty(settings.TrendLineColorHex);
                _preCloseLineSwitch.IsChecked = settings.ShowPreCloseLine;
            }
            finally
            {
                _isLoading = false;
            }
        }

        private void OnTrendColorPicked(string color, double opacity)
        {
            // Picks that arrive while loading, or that carry a blank color, are ignored. This
            // leaves the stored color as it was.
            if (_isLoading || string.IsNullOrWhiteSpace(color))
            {
                return;
            }

            _trendLineColorKey = color!;
            _trendLineOpacity = Math.Clamp(opacity, 0, 1);
            _isTrendColorTouched = true;
            ApplySettings();
        }

        private static double GetColorOpacity(string? colorKeyOrHex)
        {
            return ChartSettingsColorConverter.GetColorOpacity(colorKeyOrHex);
        }

        private static string? GetOpaqueColor(string? colorKeyOrHex)
        {
            return ChartSettingsColorConverter.GetOpaqueColor(colorKeyOrHex);
        }

        private static string ApplyColorOpacity(string colorKeyOrHex, double opacity)
        {
            // Passing false means any opacity below 1 produces an ARGB hex, even when the alpha
            // rounds to 255. At opacity 1 the key or hex is stored unchanged.
            return ChartSettingsColorConverter.ApplyColorOpacity(colorKeyOrHex, opacity, false);
        }

        private void ApplySettings()
        {
            if (_isLoading)
            {
                return;
            }

            var settings = ChartDisplaySettings.Instance;
            settings.ShowAveragePriceLine = _averageLineSwitch.IsChecked == true;
            settings.ShowTrendHorizontalGridLines = _horizontalGridSwitch.IsChecked == true;
            settings.ShowTrendVerticalGridLines = _verticalGridSwitch.IsChecked == true;
            if (_isTrendColorTouched)
            {
                // The same combined color is written to both the trend line and the trend area.
                // For example, "Brush.DataTrendLine" at 0.5 is resolved to an eight-digit hex.
                var trendColor = _trendLineColorKey is null ? null : ApplyColorOpacity(_trendLineColorKey, _trendLineOpacity);
                settings.TrendLineColorHex = trendColor;
                settings.TrendAreaColor = trendColor;
            }
            settings.ShowPreCloseLine = _preCloseLineSwitch.IsChecked == true;
            // Saves after every change, so each switch toggle or color pick is persisted
            // immediately.
            settings.Save();
        }
    }
}
