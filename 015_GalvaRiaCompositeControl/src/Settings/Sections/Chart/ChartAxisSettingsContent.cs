/*
 * Shows the chart axis settings as a rounded panel of five labelled rows: three combo boxes for
 * the trend coordinate type, the K-line coordinate type and the K-line axis position, plus two
 * switches for flipping the main chart and sub-chart axes. All five controls are bound to the
 * shared ChartDisplaySettings.Instance. The constructor builds the controls, wires every change to
 * ApplySettings, lays out the rows and then loads the current values. The loading is guarded by
 * _isLoading so that it writes nothing back. After that, each user change copies all five values
 * into the settings and saves them at once.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.CompositeControl.Settings.Chart;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Settings.Sections.Chart;

internal sealed class ChartAxisSettingsContent : UserControl
{
    private const double SettingRowHeight = 24;
    private const double DividerHeight = 1;
    private const double SwitchWidth = 26;
    private const double SwitchHeight = 16;

    /// <summary>
    /// Each combo holds ComboOption items whose Value is the boxed enum member that is written back
    /// to settings, so the casts in ApplySettings depend on each combo holding only options of its
    /// own enum type.
    /// </summary>
    private readonly FxComboBox _trendCoordCombo;
    private readonly FxComboBox _klineCoordCombo;
    private readonly FxComboBox _klineAxisPositionCombo;
    private readonly FxSwitch _klineAxisFlippedSwitch;
    private readonly FxSwitch _subChartFlippedSwitch;
    /// <summary>
    /// True only while LoadFromSettings is pushing stored values into the controls. ApplySettings
    /// checks it so that selection events raised by that loading do not save anything.
    /// </summary>
    private bool _isLoading;

    public ChartAxisSettingsContent()
    {
        _trendCoordCombo = CreateStyleComboBox(new ComboOption[]
        {
            new ComboOption(TrendCoordType.Ordinary, "普通"),
            new ComboOption(TrendCoordType.LimitUp, "涨跌停"),
            new ComboOption(TrendCoordType.Full, "满占")
        });

        _klineCoordCombo = CreateStyleComboBox(new ComboOption[]
        {
            new ComboOption(YAxisCoordinateType.Ordinary, "普通"),
            new ComboOption(YAxisCoordinateType.Percent, "百分比"),
            new ComboOption(YAxisCoordinateType.Logarithmic, "对数")
        });

        _klineAxisPositionCombo = CreateStyleComboBox(new ComboOption[]
        {
            new ComboOption(AxisPosition.DoubleSide, "双侧"),
            new ComboOption(AxisPosition.Left, "左侧"),
            new ComboOption(AxisPosition.Right, "右侧"),
            new ComboOption(AxisPosition.Hide, "不显示")
        });

        _klineAxisFlippedSwitch = CreateSwitch();
        _subChartFlippedSwitch = CreateSwitch();

        // The switches get their ApplySettings callback through CreateSwitch instead of an event
        // subscription.
        _trendCoordCombo.SelectionChanged += (_, _) => ApplySettings();
        _klineCoordCombo.SelectionChanged += (_, _) => ApplySettings();
        _klineAxisPositionCombo.SelectionChanged += (_, _) => ApplySettings();

        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        Content = BuildBody();
        // This must run after all controls exist and are wired, because it sets their selections
        // and checked states.
        LoadFromSettings();
    }

    private Control BuildBody()
    {
        var settingsPanel = new FxBorder
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        settingsPanel.SetBackgroundKey("Brush.SurfaceQuinary");
        settingsPanel.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        settingsPanel.SetPaddingMetrics(
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingLg);

        var group = new FxStackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        group.SetSpacingMetric(ComponentMetricKeys.MarginLg);

        group.Children.Add(CreateSettingRow("分时坐标类型", _trendCoordCombo));
        group.Children.Add(CreateDivider());
        group.Children.Add(CreateSettingRow("K线坐标类型", _klineCoordCombo));
        group.Children.Add(CreateDivider());
        group.Children.Add(CreateSettingRow("K线纵坐标轴", _klineAxisPositionCombo));
        group.Children.Add(CreateDivider());
        group.Children.Add(CreateSettingRow("K线主图坐标翻转", _klineAxisFlippedSwitch));
        group.Children.Add(CreateDivider());
        group.Children.Add(CreateSettingRow("副图坐标翻转（同步主图翻转）", _subChartFlippedSwitch));

        settingsPanel.Child = group;
        return settingsPanel;
    }

    private FxSwitch CreateSwitch()
    {
        return SettingsControlFactory.CreateSwitch(SwitchWidth, SwitchHeight, ApplySettings);
    }

    private static FxComboBox CreateStyleComboBox(System.Collections.IEnumerable itemsSource)
    {
        return SettingsControlFactory.CreatePrimaryComboBox(itemsSource, null, 136);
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
    /// The flag is reset in finally, so an exception during loading cannot leave ApplySettings
    /// disabled. Without the flag, selecting the first combo would call ApplySettings while the
    /// switches still read false. That would overwrite KLineAxisFlipped and SubChartAxisFlipped
    /// with false and save before their real values were loaded.
    /// </summary>
    private void LoadFromSettings()
    {
        _isLoading = true;
        try
        {
            var settings = ChartDisplaySettings.Instance;
            SelectComboBoxValue(_trendCoordCombo, settings.TrendCoordType);
            SelectComboBoxValue(_klineCoordCombo, settings.KLineCoordType);
            SelectComboBoxValue(_klineAxisPositionCombo, settings.KLineAxisPosition);
            _klineAxisFlippedSwitch.IsChecked = settings.KLineAxisFlipped;
            _subChartFlippedSwitch.IsChecked = settings.SubChartAxisFlipped;
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// Writes every control's value, not only the one that changed, then saves after each change. A
    /// combo with no selected item leaves its setting untouched, while a switch whose IsChecked is
    /// null or false stores false.
    /// </summary>
    private void ApplySettings()
    {
        if (_isLoading)
        {
            return;
        }

        var settings = ChartDisplaySettings.Instance;

        if (_trendCoordCombo.SelectedItem is ComboOption trendOption)
        {
            settings.TrendCoordType = (TrendCoordType)trendOption.Value;
        }

        if (_klineCoordCombo.SelectedItem is ComboOption klineCoordOption)
        {
            settings.KLineCoordType = (YAxisCoordinateType)klineCoordOption.Value;
        }

        if (_klineAxisPositionCombo.SelectedItem is ComboOption axisPositionOption)
        {
            settings.KLineAxisPosition = (AxisPosition)axisPositionOption.Value;
        }

        settings.KLineAxisFlipped = _klineAxisFlippedSwitch.IsChecked == true;
        settings.SubChartAxisFlipped = _subChartFlippedSwitch.IsChecked == true;
        settings.Save();
    }

    /// <summary>
    /// Finds the item by a linear scan and selects its position. Equals on boxed enums matches only
    /// the same enum type and member. The index counts every item, including non-ComboOption ones,
    /// so it stays aligned with the ItemsSource order. If the source is null or nothing matches,
    /// the current selection is kept.
    /// </summary>
    private static void SelectComboBoxValue(ComboBox comboBox, object value)
    {
        var items = comboBox.ItemsSource;
        if (items == null)
        {
            return;
        }

        var index = 0;
        foreach (var item in items)
        {
            if (item is ComboOption option && Equals(option.Value, value))
            {
                comboBox.SelectedIndex = index;
                break;
            }

            index++;
        }
    }

    /// <summary>
    /// ToString returns the label, so a combo without an item template shows the label while Value
    /// carries the enum.
    /// </summary>
    private sealed record ComboOption(object Value, string Label)
    {
        public override string ToString() => Label;
    }
}
