/*
 * Builds the chart base settings panel and keeps it in sync with the shared ChartDisplaySettings
 * instance. The constructor creates the switches, combo box and two line-style previews, lays them
 * out, then calls LoadFromSettings to copy stored values into the controls and the backing style
 * fields. Any switch change or line-style edit calls ApplySettings, which writes every value back
 * and saves. The _isLoading flag stops that write-back while values are being loaded.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using GalvaRia.CompositeControl.Settings.Chart;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using Avalonia;

namespace GalvaRia.CompositeControl.Settings.Sections.Chart;

internal sealed class ChartBaseSettingsContent : UserControl
{
    /// <summary>
    /// Fixed sizes in device-independent pixels, passed to SettingsControlFactory for rows,
    /// dividers and switches.
    /// </summary>
    private const double SettingRowHeight = 24;
    private const double DividerHeight = 1;
    private const double SwitchWidth = 26;
    private const double SwitchHeight = 16;

    private readonly FxSwitch _crosshairSwitch;
    private readonly FxSwitch _lastPriceLineSwitch;
    private readonly FxSwitch _trendGridSwitch;
    private readonly FxSwitch _trendZoomMemorySwitch;
    private readonly FxSwitch _candleZoomMemorySwitch;
    private readonly FxComboBox _crosshairDataDisplayModeCombo;
    private readonly Control _crosshairPreview;
    private readonly Control _lastPriceLinePreview;
    /// <summary>
    /// True only while LoadFromSettings runs, so callbacks fired by setting IsChecked there do not
    /// save half-loaded values.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Given a value in LoadFromSettings, which the constructor calls before the control can be
    /// shown, so the preview getters should not see null.
    /// </summary>
    private string _crosshairBrushKey = null!;
    private double _crosshairOpacity;
    private double _crosshairLineWidth;
    private DrawingDashStyle _crosshairDashStyle;
    private string _lastPriceBrushKey = null!;
    private double _lastPriceOpacity;
    private double _lastPriceLineWidth;
    private DrawingDashStyle _lastPriceDashStyle;

    public ChartBaseSettingsContent()
    {
        _crosshairSwitch = CreateSwitch();
        _lastPriceLineSwitch = CreateSwitch();
        _trendGridSwitch = CreateSwitch();
        _trendZoomMemorySwitch = CreateSwitch();
        _candleZoomMemorySwitch = CreateSwitch();
        // The combo box has a single entry and is preselected so it never shows an empty
        // selection.
        _crosshairDataDisplayModeCombo = SettingsControlFactory.CreatePrimaryComboBox(new[] { "Text" }, null, 136);
        _crosshairDataDisplayModeCombo.SelectedIndex = 0;
        // The getters read the fields each time they are called, so later assignments in
        // LoadFromSettings reach the preview. The setter stores all four parts of the edited
        // style, then saves them through ApplySettings.
        _crosshairPreview = SettingsControlFactory.CreateLineStyleSettingItem(
            () => _crosshairBrushKey,
            () => _crosshairOpacity,
            () => _crosshairLineWidth,
            () => _crosshairDashStyle,
            value =>
            {
                _crosshairBrushKey = value.BrushKey;
                _crosshairOpacity = value.Opacity;
                _crosshairLineWidth = value.Width;
                _crosshairDashStyle = value.DashStyle;
                ApplySettings();
            });
        _lastPriceLinePreview = SettingsControlFactory.CreateLineStyleSettingItem(
            () => _lastPriceBrushKey,
            () => _lastPriceOpacity,
            () => _lastPriceLineWidth,
            () => _lastPriceDashStyle,
            value =>
            {
                _lastPriceBrushKey = value.BrushKey;
                _lastPriceOpacity = value.Opacity;
                _lastPriceLineWidth = value.Width;
                _lastPriceDashStyle = value.DashStyle;
                ApplySettings();
            });

        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        // The body is built after all controls exist, because BuildBaseBody places those field
        // instances into rows.
        Content = BuildBaseBody();
        // Loading runs last so the switches and previews it writes to already exist.
        LoadFromSettings();
    }

    private Control BuildBaseBody()
    {
        var panel = new FxStackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        panel.SetSpacingMetric(ComponentMetricKeys.MarginLg);
        // Rows appear top to bottom in the order they are added, with dividers separating the
        // groups.
        panel.Children.Add(CreateSettingRow("十字线", _crosshairSwitch));
        panel.Children.Add(CreateCrosshairStyleRow());
        panel.Children.Add(CreateSettingRow("十字线数据显示方式", _crosshairDataDisplayModeCombo));
        panel.Children.Add(CreateDivider());
        panel.Children.Add(CreateSettingRow("显示最新价线", _lastPriceLineSwitch));
        panel.Children.Add(CreateSettingRow("最新价线样式", _lastPriceLinePreview));
        panel.Children.Add(CreateDivider());
        panel.Children.Add(CreateSettingRow("分时图缩放记忆", _trendZoomMemorySwitch));
        panel.Children.Add(CreateDivider());
        panel.Children.Add(CreateSettingRow("K线图缩放记忆", _candleZoomMemorySwitch));
        panel.Children.Add(CreateDivider());
        panel.Children.Add(CreateSettingRow("走势图横向和纵向分割线显示", _trendGridSwitch));

        var border = new FxBorder
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        border.SetBackgroundKey("Brush.SurfaceQuinary");
        border.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        border.SetPaddingMetrics(
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingLg);
        border.Child = panel;
        return border;
    }

    private FxSwitch CreateSwitch()
    {
        return SettingsControlFactory.CreateSwitch(SwitchWidth, SwitchHeight, ApplySettings);
    }

    private Control CreateCrosshairStyleRow()
    {
        return CreateSettingRow("十字线样式设置", _crosshairPreview);
    }

    private static Control CreateSettingRow(string title, Control option)
    {
        return SettingsControlFactory.CreateSettingRow(title, option, SettingRowHeight);
    }

    private static Control CreateDivider()
    {
        return SettingsControlFactory.CreateDivider(DividerHeight);
    }

    /// <summary>
    /// Copies stored values into the switches and style fields under the _isLoading guard, so no
    /// save happens during the copy.
    /// </summary>
    private void LoadFromSettings()
    {
        _isLoading = true;
        try
        {
            var settings = ChartDisplaySettings.Instance;
            _crosshairSwitch.IsChecked = settings.ShowCrosshair;
            _lastPriceLineSwitch.IsChecked = settings.ShowLastPriceLine;
            // One switch stands for both grid directions and shows as on only when both are on.
            // For example, horizontal true with vertical false shows off, and the next
            // ApplySettings then writes false to both.
            _trendGridSwitch.IsChecked = settings.ShowTrendHorizontalGridLines && settings.ShowTrendVerticalGridLines;
            _trendZoomMemorySwitch.IsChecked = settings.EnableTrendZoomMemory;
            _candleZoomMemorySwitch.IsChecked = settings.EnableCandleZoomMemory;
            _crosshairBrushKey = settings.CrosshairBrushKey;
            _crosshairOpacity = settings.CrosshairOpacity;
            _crosshairLineWidth = settings.CrosshairLineWidth;
            _crosshairDashStyle = settings.CrosshairDashStyle;
            // Redraws the preview so it shows the style fields just loaded.
            _crosshairPreview.InvalidateVisual();
            // A null, empty or whitespace-only stored key falls back to "Brush.Cyan5", so the
            // preview always has a brush key.
            _lastPriceBrushKey = string.IsNullOrWhiteSpace(settings.LastPriceLineColorKey)
                ? "Brush.Cyan5"
                : settings.LastPriceLineColorKey;
            _lastPriceOpacity = settings.LastPriceLineOpacity;
            _lastPriceLineWidth = settings.LastPriceLineWidth;
            _lastPriceDashStyle = settings.LastPriceLineDashStyle;
            _lastPriceLinePreview.InvalidateVisual();
        }
        finally
        {
            // Cleared in finally so an exception while loading cannot leave saving switched off
            // for good.
            _isLoading = false;
        }
    }

    /// <summary>
    /// Writes the full state of the panel on every change, not only the value that changed, then
    /// saves.
    /// </summary>
    private void ApplySettings()
    {
        if (_isLoading)
        {
            return;
        }

        var settings = ChartDisplaySettings.Instance;
        // An unset (null) IsChecked is stored as false.
        settings.ShowCrosshair = _crosshairSwitch.IsChecked ?? false;
        settings.CrosshairBrushKey = _crosshairBrushKey;
        settings.CrosshairOpacity = _crosshairOpacity;
        settings.CrosshairLineWidth = _crosshairLineWidth;
        settings.CrosshairDashStyle = _crosshairDashStyle;
        settings.ShowLastPriceLine = _lastPriceLineSwitch.IsChecked ?? false;
        settings.LastPriceLineColorKey = _lastPriceBrushKey;
        settings.LastPriceLineOpacity = _lastPriceOpacity;
        settings.LastPriceLineWidth = _lastPriceLineWidth;
        settings.LastPriceLineDashStyle = _lastPriceDashStyle;
        // The same value goes to both grid directions, matching the AND used when loading.
        var gridEnabled = _trendGridSwitch.IsChecked ?? false;
        settings.ShowTrendHorizontalGridLines = gridEnabled;
        settings.ShowTrendVerticalGridLines = gridEnabled;
        settings.EnableTrendZoomMemory = _trendZoomMemorySwitch.IsChecked ?? false;
        settings.EnableCandleZoomMemory = _candleZoomMemorySwitch.IsChecked ?? false;
        // Saved once after all values are assigned, so one change leads to one save.
        settings.Save();
    }
}
