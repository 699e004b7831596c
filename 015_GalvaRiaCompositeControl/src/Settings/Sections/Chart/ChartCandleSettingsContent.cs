/*
 * Builds a settings card that edits the chart's candle display through the shared
 * ChartDisplaySettings.Instance. The constructor creates a display-type combo box and six
 * switches, lays them out, then LoadFromSettings copies the stored values into them while
 * _isLoading makes ApplySettings return early, so loading does not write back. User edits go
 * through ApplySettings, which copies every control into the settings and saves. Changing the
 * display type also clears and refills a style panel whose color rows depend on the type. Each
 * color selector writes straight into the per-type CandleStyleSetting and saves, unless the
 * loading or rebuilding flag is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using GalvaRia.CompositeControl.Settings.Chart;
using GalvaRia.UI;
using GalvaRia.Interface.Chart;

namespace GalvaRia.CompositeControl.Settings.Sections.Chart;

/// <summary>
/// K线设置内容面板，控制K线样式、网格线、倒计时等显示选项。
/// </summary>
internal sealed class ChartCandleSettingsContent : UserControl
{
    /// <summary>
    /// Height shared by switch rows and color rows so both kinds of row line up.
    /// </summary>
    private const double SettingRowHeight = 26;
    private const double DividerHeight = 1;
    private const double SwitchWidth = 26;
    private const double SwitchHeight = 16;
    /// <summary>
    /// Resource key bound as the line height of every compact caption and label.
    /// </summary>
    private static readonly string CompactColorSelectorSizeKey = LineHeightKeys.Height15;
    /// <summary>
    /// Fixed pixel width of the column that separates the up pair from the down pair in a pair row.
    /// </summary>
    private const double CompactColorGap = 8;

    private readonly FxComboBox _candleTypeCombo;
    private readonly FxSwitch _horizontalGridSwitch;
    private readonly FxSwitch _verticalGridSwitch;
    private readonly FxSwitch _tradingDayDividerSwitch;
    private readonly FxSwitch _countdownSwitch;
    private readonly FxSwitch _limitUpLineSwitch;
    private readonly FxSwitch _limitDownLineSwitch;
    private readonly FxStackPanel _styleSettingsPanel;
    /// <summary>
    /// True while LoadFromSettings fills the controls; ApplySettings and the color callbacks return
    /// early so values set by code are not written back and saved.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Guards RebuildStyleSettingsPanel against nesting, and makes color callbacks ignore events
    /// raised while selectors are being created.
    /// </summary>
    private bool _isRebuildingStyleControls;

    // 构造函数
    public ChartCandleSettingsContent()
    {
        // Each option carries the enum as Value; SelectComboBoxValue, ApplySettings and
        // GetSelectedCandleType all match on it, and Label is only for display.
        _candleTypeCombo = CreateStyleComboBox(
        [
            new ComboOption(CandleDisplayType.Candle, "普通K线图"),
            new ComboOption(CandleDisplayType.Solid, "实心K线图"),
            new ComboOption(CandleDisplayType.American, "美国线图"),
            new ComboOption(CandleDisplayType.Average, "平均K线图"),
            new ComboOption(CandleDisplayType.Tower, "宝塔线图"),
            new ComboOption(CandleDisplayType.BaseLine, "基线图"),
            new ComboOption(CandleDisplayType.AreaMap, "面积图"),
            new ComboOption(CandleDisplayType.CloseLine, "线形图")
        ]);
        _horizontalGridSwitch = CreateSwitch();
        _verticalGridSwitch = CreateSwitch();
        _tradingDayDividerSwitch = CreateSwitch();
        _countdownSwitch = CreateSwitch();
        _limitUpLineSwitch = CreateSwitch();
        _limitDownLineSwitch = CreateSwitch();
        _styleSettingsPanel = new FxStackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
        _styleSettingsPanel.SetSpacingMetric(ComponentMetricKeys.MarginLg);

        // Order matters: ApplySettings stores the new type first, then the panel is rebuilt for
        // the selected type. During loading ApplySettings does nothing, but this rebuild still
        // runs.
        _candleTypeCombo.SelectionChanged += (_, _) =>
        {
            ApplySettings();
            RebuildStyleSettingsPanel(GetSelectedCandleType());
        };

        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        // The body only places controls already created above; LoadFromSettings then gives them
        // their stored values.
        Content = BuildBody();
        LoadFromSettings();
    }

    // 构建内容主体
    private Control BuildBody()
    {
        // Layout from top to bottom: type row, the type-specific style panel, then six switch
        // rows, each after a divider.
        var card = new FxBorder
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        card.SetBackgroundKey("Brush.SurfaceQuinary");
        card.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        card.SetPaddingMetrics(ComponentMetricKeys.PaddingLg, ComponentMetricKeys.PaddingLg, ComponentMetricKeys.PaddingLg, ComponentMetricKeys.PaddingLg);

        var panel = new FxStackPanel { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        panel.SetSpacingMetric(ComponentMetricKeys.MarginLg);
        panel.Children.Add(CreateSettingRow("K线类型", _candleTypeCombo));
        panel.Children.Add(_styleSettingsPanel);
        panel.Children.Add(CreateDivider());
        panel.Children.Add(CreateSettingRow("水平分割线", _horizontalGridSwitch));
        panel.Children.Add(CreateDivider());
        panel.Children.Add(CreateSettingRow("垂直分割线", _verticalGridSwitch));
        panel.Children.Add(CreateDivider());
        panel.Children.Add(CreateSettingRow("分钟线按交易日分割（加粗线）", _tradingDayDividerSwitch));
        panel.Children.Add(CreateDivider());
        panel.Children.Add(CreateSettingRow("K线倒计时", _countdownSwitch));
        panel.Children.Add(CreateDivider());
        panel.Children.Add(CreateSettingRow("显示涨停线", _limitUpLineSwitch));
        panel.Children.Add(CreateDivider());
        panel.Children.Add(CreateSettingRow("显示跌停线", _limitDownLineSwitch));
        card.Child = panel;
        return card;
    }

    // 创建通用设置开关
    private FxSwitch CreateSwitch()
    {
        // Every switch uses ApplySettings as its callback, so toggling any one of them rewrites
        // all fields this panel owns and saves.
        return SettingsControlFactory.CreateSwitch(SwitchWidth, SwitchHeight, ApplySettings);
    }

    private static FxComboBox CreateStyleComboBox(IEnumerable<ComboOption> itemsSource)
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

    // 从设置加载显示状态
    private void LoadFromSettings()
    {
        // The finally block clears the flag even if a settings getter or control setter throws, so
        // later edits are not suppressed for good.
        _isLoading = true;
        try
        {
            var settings = ChartDisplaySettings.Instance;
            // Changing the selected index raises SelectionChanged, which rebuilds the style panel;
            // its ApplySettings call returns early because _isLoading is set.
            SelectComboBoxValue(_candleTypeCombo, settings.CurrentCandleDisplayType);
            _horizontalGridSwitch.IsChecked = settings.ShowCandleHorizontalGridLines;
            _verticalGridSwitch.IsChecked = settings.ShowCandleVerticalGridLines;
            _tradingDayDividerSwitch.IsChecked = settings.ShowCandleTradingDayDivider;
            _countdownSwitch.IsChecked = settings.ShowCandleCountdown;
            _limitUpLineSwitch.IsChecked = settings.ShowLimitUpLine;
            _limitDownLineSwitch.IsChecked = settings.ShowLimitDownLine;
            // Rebuilt explicitly because SelectionChanged does not fire when the stored type is
            // already selected or matches no option.
            RebuildStyleSettingsPanel(settings.CurrentCandleDisplayType);
        }
        finally
        {
            _isLoading = false;
        }
    }

    // 将界面状态写入设置
    private void ApplySettings()
    {
        if (_isLoading)
            return;

        var settings = ChartDisplaySettings.Instance;
        // The type is written only when the selected item is a ComboOption with a
        // CandleDisplayType; with no selection the stored type is kept.
        if (_candleTypeCombo.SelectedItem is ComboOption { Value: CandleDisplayType candleType })
            settings.CurrentCandleDisplayType = candleType;
        // Comparing with true maps an unset (null) IsChecked to false.
        settings.ShowCandleHorizontalGridLines = _horizontalGridSwitch.IsChecked == true;
        settings.ShowCandleVerticalGridLines = _verticalGridSwitch.IsChecked == true;
        settings.ShowCandleTradingDayDivider = _tradingDayDividerSwitch.IsChecked == true;
        settings.ShowCandleCountdown = _countdownSwitch.IsChecked == true;
        settings.ShowLimitUpLine = _limitUpLineSwitch.IsChecked == true;
        settings.ShowLimitDownLine = _limitDownLineSwitch.IsChecked == true;
        // Saves on every single change; nothing is batched.
        settings.Save();
    }

    // 读取当前选中的K线类型
    private CandleDisplayType GetSelectedCandleType()
    {
        // Falls back to the stored type when nothing is selected, so the rebuild always gets a
        // valid type.
        return _candleTypeCombo.SelectedItem is ComboOption { Value: CandleDisplayType candleType }
            ? candleType
            : ChartDisplaySettings.Instance.CurrentCandleDisplayType;
    }

    // 按当前K线类型重建样式设置面板
    private void RebuildStyleSettingsPanel(CandleDisplayType type)
    {
        // A nested call during a rebuild is dropped instead of clearing the panel halfway through.
        if (_isRebuildingStyleControls)
            return;

        _isRebuildingStyleControls = true;
        try
        {
            // Old rows are discarded; each new row's setter lambdas capture the setting object
            // fetched next.
            _styleSettingsPanel.Children.Clear();
            // May add a new, empty entry to CandleStyles; it is stored only when a later Save
            // runs.
            var setting = GetOrCreateStyleSetting(type);
            switch (type)
            {
                case CandleDisplayType.Candle:
                    // Normal candles get body, border and wick rows, with the up-body selector
                    // disabled.
                    AppendBodyBorderWickRows(setting, enableBodyUp: false, includeWick: true);
                    break;
                case CandleDisplayType.Solid:
                case CandleDisplayType.Average:
                    // Solid and average candles get all three rows with every selector enabled.
                    AppendBodyBorderWickRows(setting, enableBodyUp: true, includeWick: true);
                    break;
                case CandleDisplayType.Tower:
                    // Tower gets only body and border rows, with the up-body selector disabled.
                    AppendBodyBorderWickRows(setting, enableBodyUp: false, includeWick: false);
                    break;
                case CandleDisplayType.American:
                    // One pair edits both border and wick for each direction, so the two always
                    // receive the same value.
                    AppendStyleRow(CreateStyleColorPairRow(
                        "线条",
                        GetConfiguredStyleColor(setting.BorderUpColor, "Brush.DataRise"),
                        value => { setting.BorderUpColor = value; setting.WickUpColor = value; },
                        GetConfiguredStyleColor(setting.BorderDownColor, "Brush.DataFall"),
                        value => { setting.BorderDownColor = value; setting.WickDownColor = value; },
                        upLabel: "涨",
                        downLabel: "跌"));
                    break;
                case CandleDisplayType.AreaMap:
                    // Line and fill both show the trend-line brush when unset but are stored
                    // separately.
                    AppendStyleRow(CreateStyleColorRow(
                        "线条",
                        GetConfiguredStyleColor(setting.LineColor, "Brush.DataTrendLine"),
                        value => setting.LineColor = value));
                    AppendStyleRow(CreateStyleColorRow(
                        "填充",
                        GetConfiguredStyleColor(setting.AreaFillColor, "Brush.DataTrendLine"),
                        value => setting.AreaFillColor = value));
                    break;
                case CandleDisplayType.CloseLine:
                    AppendStyleRow(CreateStyleColorRow(
                        "线条",
                        GetConfiguredStyleColor(setting.LineColor, "Brush.DataTrendLine"),
                        value => setting.LineColor = value));
                    break;
                case CandleDisplayType.BaseLine:
                    // Baseline gets three rows: top and bottom line colors, top and bottom fill
                    // colors, and a single reference-line color.
                    AppendStyleRow(CreateStyleColorPairRow(
                        "线条",
                        GetConfiguredStyleColor(setting.BaseLineTopLineColor, "Brush.DataRise"),
                        value => setting.BaseLineTopLineColor = value,
                        GetConfiguredStyleColor(setting.BaseLineBottomLineColor, "Brush.DataFall"),
                        value => setting.BaseLineBottomLineColor = value,
                        upLabel: "上",
                        downLabel: "下"));
                    AppendStyleRow(CreateStyleColorPairRow(
                        "填充",
                        GetConfiguredStyleColor(setting.BaseLineTopFillColor, "Brush.DataRise"),
                        value => setting.BaseLineTopFillColor = value,
                        GetConfiguredStyleColor(setting.BaseLineBottomFillColor, "Brush.DataFall"),
                        value => setting.BaseLineBottomFillColor = value,
                        upLabel: "上",
                        downLabel: "下"));
                    AppendStyleRow(CreateStyleColorRow(
                        "基准线",
                        GetConfiguredStyleColor(setting.BaseLineReferenceColor, "Brush.TextTertiary"),
                        value => setting.BaseLineReferenceColor = value));
                    break;
            }
        }
        finally
        {
            _isRebuildingStyleControls = false;
        }
    }

    /// <summary>
    /// Adds body and border rows, plus a wick row when includeWick is true. Example: Tower passes
    /// false and false and gets two rows whose up-body selector is disabled.
    /// </summary>
    private void AppendBodyBorderWickRows(CandleStyleSetting setting, bool enableBodyUp, bool includeWick)
    {
        AppendStyleRow(CreateStyleColorPairRow(
            "实体",
            enableBodyUp ? GetConfiguredStyleColor(setting.BodyUpColor, "Brush.DataRise") : null,
            value => setting.BodyUpColor = value,
            GetConfiguredStyleColor(setting.BodyDownColor, "Brush.DataFall"),
            value => setting.BodyDownColor = value,
            upEnabled: enableBodyUp,
            upLabel: "涨",
            downLabel: "跌"));
        AppendStyleRow(CreateStyleColorPairRow(
            "边框",
            GetConfiguredStyleColor(setting.BorderUpColor, "Brush.DataRise"),
            value => setting.BorderUpColor = value,
            GetConfiguredStyleColor(setting.BorderDownColor, "Brush.DataFall"),
            value => setting.BorderDownColor = value,
            upLabel: "涨",
            downLabel: "跌"));
        // Returning here leaves the wick row out; the wick colors stay as stored.
        if (!includeWick)
            return;

        AppendStyleRow(CreateStyleColorPairRow(
            "影线",
            GetConfiguredStyleColor(setting.WickUpColor, "Brush.DataRise"),
            value => setting.WickUpColor = value,
            GetConfiguredStyleColor(setting.WickDownColor, "Brush.DataFall"),
            value => setting.WickDownColor = value,
            upLabel: "涨",
            downLabel: "跌"));
    }

    // 添加样式设置行
    private void AppendStyleRow(Control row)
    {
        _styleSettingsPanel.Children.Add(row);
    }

    /// <summary>
    /// Grid columns: caption (star), up label, up selector, fixed gap, down label, down selector;
    /// the indexes 1, 2, 4 and 5 below depend on this order.
    /// </summary>
    private Control CreateStyleColorPairRow(
        string title,
        string? upColorKey,
        Action<string> setUpColor,
        string downColorKey,
        Action<string> setDownColor,
        bool upEnabled = true,
        bool downEnabled = true,
        string upLabel = "涨",
        string downLabel = "跌")
    {
        var row = new FxGrid
        {
            Height = SettingRowHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ColumnDefinitions =
            {
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(1, GridUnitType.Auto),
                new ColumnDefinition(1, GridUnitType.Auto),
                new ColumnDefinition(CompactColorGap, GridUnitType.Pixel),
                new ColumnDefinition(1, GridUnitType.Auto),
                new ColumnDefinition(1, GridUnitType.Auto)
            }
        };

        // The caption is greyed only when both sides are disabled.
        var captionBlock = CreateCompactText(
            title,
            upEnabled || downEnabled ? "Brush.TextPrimary" : "Brush.TextDisable");
        Grid.SetColumn(captionBlock, 0);
        row.Children.Add(captionBlock);

        AddPairLabel(row, upLabel, 1, upEnabled);
        AddPairSelector(row, CreateStyleColorSelector(upColorKey, setUpColor, upEnabled), 2);
        AddPairLabel(row, downLabel, 4, downEnabled);
        AddPairSelector(row, CreateStyleColorSelector(downColorKey, setDownColor, downEnabled), 5);
        return row;
    }

    // 创建样式颜色行
    private Control CreateStyleColorRow(string title, string colorKey, Action<string> setColor, bool isEnabled = true)
    {
        var row = new FxGrid
        {
            Height = SettingRowHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ColumnDefinitions =
            {
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(1, GridUnitType.Auto)
            }
        };

        var captionBlock = CreateCompactText(title, isEnabled ? "Brush.TextPrimary" : "Brush.TextDisable");
        Grid.SetColumn(captionBlock, 0);
        row.Children.Add(captionBlock);
        AddPairSelector(row, CreateStyleColorSelector(colorKey, setColor, isEnabled), 1);
        return row;
    }

    // 创建紧凑样式文本控件
    private static FxTextBlock CreateCompactText(string text, string foregroundKey)
    {
        var block = new FxTextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        };
        block.SetFontSizeKey(FontKeys.Smallest);
        // A dynamic resource binding, so the line height follows later changes to that resource.
        block.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension(CompactColorSelectorSizeKey));
        block.SetForegroundKey(foregroundKey);
        return block;
    }

    // 添加紧凑样式标签
    private static void AddPairLabel(Grid row, string text, int column, bool isEnabled = true)
    {
        var block = CreateCompactText(
            text,
            isEnabled ? "Brush.TextSecondary" : "Brush.TextDisable");
        // A 4 pixel right margin separates each label from its selector.
        block.Margin = new Thickness(0, 0, 4, 0);
        Grid.SetColumn(block, column);
        row.Children.Add(block);
    }

    // 添加样式颜色选择器
    private static void AddPairSelector(Grid row, Control selector, int column)
    {
        // Alignment is set here as well, so a selector built elsewhere still sits right and
        // centered.
        selector.HorizontalAlignment = HorizontalAlignment.Right;
        selector.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(selector, column);
        row.Children.Add(selector);
    }

    // 创建样式颜色选择器
    private Control CreateStyleColorSelector(string? colorKey, Action<string> setColor, bool isEnabled = true)
    {
        // These locals are captured by the getter lambdas, so after a pick the selector reads back
        // the updated color and opacity.
        string selectedColor = GetOpaqueColor(colorKey);
        double selectedOpacity = GetColorOpacity(colorKey);
        var selector = SettingsControlFactory.CreateDrawingColorOpacitySettingItem(
            () => selectedColor,
            () => selectedOpacity,
            (color, opacity) =>
            {
                // Events raised while loading or rebuilding, and blank colors, are ignored so
                // nothing is stored.
                if (_isLoading || _isRebuildingStyleControls || string.IsNullOrWhiteSpace(color))
                    return;

                selectedColor = GetOpaqueColor(color);
                // Opacity is clamped to 0..1; for example 1.2 becomes 1 and -0.1 becomes 0.
                selectedOpacity = Math.Clamp(opacity, 0, 1);
                // Color and opacity are combined into one string and handed to the row's setter,
                // which writes it into the CandleStyleSetting.
                setColor(ApplyColorOpacity(selectedColor, selectedOpacity));
                // Saves directly instead of through ApplySettings, so the switch and type fields
                // are not rewritten.
                ChartDisplaySettings.Instance.Save();
            });
        selector.HorizontalAlignment = HorizontalAlignment.Right;
        selector.VerticalAlignment = VerticalAlignment.Center;
        selector.IsEnabled = isEnabled;
        // A disabled selector is shown at 0.55 opacity as well as being disabled.
        selector.Opacity = isEnabled ? 1 : 0.55;
        return selector;
    }

    private static double GetColorOpacity(string? colorKey) =>
        ChartSettingsColorConverter.GetColorOpacity(colorKey);

    private static string? GetOpaqueColor(string? colorKeyOrHex) =>
        ChartSettingsColorConverter.GetOpaqueColor(colorKeyOrHex);

    private static string? ApplyColorOpacity(string colorKeyOrHex, double opacity) =>
        ChartSettingsColorConverter.ApplyColorOpacity(colorKeyOrHex, opacity, preserveOpaqueColorKey: true);

    /// <summary>
    /// Null or empty means unset; for example an empty BorderUpColor yields "Brush.DataRise".
    /// </summary>
    private static string? GetConfiguredStyleColor(string? configuredColor, string defaultColor)
    {
        return string.IsNullOrEmpty(configuredColor) ? defaultColor : configuredColor;
    }

    // 获取或创建样式设置
    private static CandleStyleSetting GetOrCreateStyleSetting(CandleDisplayType type)
    {
        var settings = ChartDisplaySettings.Instance;
        // Creates the entry on first use, so every display type has an object the setter lambdas
        // can write into.
        if (!settings.CandleStyles.TryGetValue(type, out var setting))
        {
            setting = new CandleStyleSetting();
            settings.CandleStyles[type] = setting;
        }

        return setting;
    }

    // 按值选中下拉框项
    private static void SelectComboBoxValue(ComboBox comboBox, object value)
    {
        // If ItemsSource is not enumerable, the selection is left unchanged.
        if (comboBox.ItemsSource is not IEnumerable items)
            return;

        int index = 0;
        // The index counts every item, including any that are not ComboOption, so it matches the
        // position in ItemsSource; if no value matches, the selection stays as it was.
        foreach (var item in items)
        {
            // Object.Equals compares the boxed enum values by value, not by reference.
            if (item is ComboOption option && Equals(option.Value, value))
            {
                comboBox.SelectedIndex = index;
                return;
            }

            index++;
        }
    }

    // 定义下拉框选项
    private sealed record ComboOption(object Value, string Label)
    {
        /// <summary>
        /// The combo box shows Label because items are rendered through ToString.
        /// </summary>
        public override string ToString() => Label;
    }
}
