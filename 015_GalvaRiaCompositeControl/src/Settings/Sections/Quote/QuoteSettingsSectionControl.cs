/*
 * Builds the quote settings card, with two labeled dropdown rows: one for how rise/fall is
 * calculated and one for how far the quote grid scrolls per mouse-wheel step. Each dropdown starts
 * on the value stored in ChartDisplaySettings.Instance, and falls back to its first option when
 * nothing matches. Picking a rise/fall mode goes through IRiseFallModeService.ApplyMode. Picking a
 * scroll mode writes the setting and calls Save. Both handlers store a message and brush in
 * fields, and RefreshStatus copies them onto a status line that shows only when the message is
 * non-blank, which happens only after a failure.
 */
using System;
using System.Linq;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.CompositeControl.Settings.Chart;
using GalvaRia.Interface.Quote;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Model.Models;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Settings.Sections.Quote;

internal sealed class QuoteSettingsSectionControl : UserControl
{
    private const double SettingRowHeight = 24;
    private const double DividerHeight = 1;

    // 相关UI组件声明
    private TextBlock _statusText = null!;
    private FxComboBox _riseFallModeComboBox = null!;
    private FxComboBox _gridScrollModeComboBox = null!;

    // 相关业务组件声明
    private readonly IRiseFallModeService _riseFallModeService = ServiceLocator.GetService<IRiseFallModeService>();

    // 当前状态消息。
    private string _statusMessage = string.Empty;
    /// <summary>
    /// Starts as the secondary brush. It switches to the error brush when a handler fails and goes
    /// back to secondary after the next success.
    /// </summary>
    private IBrush _statusColor = SystemSettingsUi.SecondaryTextBrush;

    /// <summary>
    /// Order matters: index 0 is the fallback whenever the stored mode matches no entry.
    /// </summary>
    private static readonly RiseFallModeOption[] RiseFallModeOptions =
    {
        new(RiseFallModeType.SettlementPrice, "结算价计算"),
        new(RiseFallModeType.ClosingPrice, "收盘价计算"),
        new(RiseFallModeType.OpenPrice, "开盘价计算")
    };

    private static readonly GridScrollModeOption[] GridScrollModeOptions =
    {
        new(QuoteGridScrollMode.OnePage, "一页"),
        new(QuoteGridScrollMode.ThreeRows, "三行")
    };

    public QuoteSettingsSectionControl()
    {
        // 承载区只作为主题资源上下文，整页背景交给独立面板卡片。
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        // BuildContent assigns the combo box and status text fields, so they are only usable after
        // this line runs.
        Content = BuildContent();
    }

    private Control BuildContent()
    {
        var sectionPanel = new FxBorder
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        BorderExtension.SetBackgroundKey(sectionPanel, "Brush.SurfaceQuinary");
        ThemeMetricExtension.SetCornerRadiusMetric(sectionPanel, ComponentMetricKeys.RadiusMd);
        ThemeMetricExtension.SetPaddingMetrics(
            sectionPanel,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingLg);

        var panel = new FxStackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        ThemeMetricExtension.SetSpacingMetric(panel, ComponentMetricKeys.MarginLg);

        _riseFallModeComboBox = SettingsControlFactory.CreatePrimaryComboBox(
            RiseFallModeOptions,
            GetSelectedRiseFallModeOption(),
            172);
        // The handler is attached after the factory has set the initial selection, so a selection
        // change raised during creation never reaches it.
        _riseFallModeComboBox.SelectionChanged += OnRiseFallModeSelectionChanged;

        var riseFallRow = CreateSettingRow(
            "涨跌幅计算方式",
            _riseFallModeComboBox);
        panel.Children.Add(riseFallRow);
        // A divider goes only between the two rows. None follows the scroll-mode row.
        panel.Children.Add(CreateDivider());

        _gridScrollModeComboBox = SettingsControlFactory.CreatePrimaryComboBox(
            GridScrollModeOptions,
            GetSelectedGridScrollModeOption(),
            172);
        _gridScrollModeComboBox.SelectionChanged += OnGridScrollModeSelectionChanged;

        var gridScrollRow = CreateSettingRow(
            "列表滚轮滑动",
            _gridScrollModeComboBox);
        panel.Children.Add(gridScrollRow);

        // 状态消息占位
        _statusText = new FxTextBlock
        {
            Foreground = _statusColor,
            TextWrapping = TextWrapping.Wrap,
            IsVisible = !string.IsNullOrWhiteSpace(_statusMessage),
            Text = _statusMessage,
            Margin = new Avalonia.Thickness(0, 10, 0, 0)
        };
        TextBlockExtension.SetFontSizeKey(_statusText, FontKeys.Smallest);
        panel.Children.Add(_statusText);

        sectionPanel.Child = panel;
        return sectionPanel;
    }

    private RiseFallModeOption GetSelectedRiseFallModeOption()
    {
        // The records are reference types, so FirstOrDefault yields null when no option matches
        // and ?? then picks the first entry.
        return RiseFallModeOptions.FirstOrDefault(option =>
                   option.Mode == ChartDisplaySettings.Instance.RiseFallMode)
               ?? RiseFallModeOptions[0];
    }

    private GridScrollModeOption GetSelectedGridScrollModeOption()
    {
        var currentMode = ChartDisplaySettings.Instance.QuoteGridScrollMode;
        return GridScrollModeOptions.FirstOrDefault(option => option.Mode == currentMode)
               ?? GridScrollModeOptions[0];
    }

    private void OnRiseFallModeSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The type pattern rejects a null selection, for example a cleared box, and any item that
        // is not an option. The ?. guards against a call before the field is assigned.
        if (_riseFallModeComboBox?.SelectedItem is not RiseFallModeOption option)
            return;

        try
        {
            _riseFallModeService.ApplyMode(option.Mode, true);
            _statusColor = SystemSettingsUi.SecondaryTextBrush;
            _statusMessage = string.Empty;
        }
        catch (Exception ex)
        {
            // The message is the failure prefix followed by the exception text. RefreshStatus then
            // makes it visible.
            _statusColor = GalvaRia.UI.Themes.Brushes["Brush.StatusError100"];
            _statusMessage = "设置失败：" + ex.Message;
        }

        RefreshStatus();
    }

    private void OnGridScrollModeSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_gridScrollModeComboBox?.SelectedItem is not GridScrollModeOption option)
            return;

        try
        {
            var settings = ChartDisplaySettings.Instance;
            // The mode is assigned before Save. If Save throws, the in-memory setting already
            // holds the new mode, and only the status line reports the failure.
            settings.QuoteGridScrollMode = option.Mode;
            settings.Save();
            _statusColor = SystemSettingsUi.SecondaryTextBrush;
            _statusMessage = string.Empty;
        }
        catch (Exception ex)
        {
            _statusColor = GalvaRia.UI.Themes.Brushes["Brush.StatusError100"];
            _statusMessage = "设置失败：" + ex.Message;
        }

        RefreshStatus();
    }

    private static Control CreateSettingRow(string title, Control option)
    {
        var grid = new FxGrid
        {
            Height = SettingRowHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // The star column takes all remaining width for the label. The auto column sizes to the
        // option, which keeps the option on the right edge.
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Auto));

        var label = new FxTextBlock
        {
            Text = title,
            VerticalAlignment = VerticalAlignment.Center
        };
        TextBlockExtension.SetFontSizeKey(label, FontKeys.Smallest);
        TextBlockExtension.SetForegroundKey(label, "Brush.TextPrimary");
        Grid.SetColumn(label, 0);
        grid.Children.Add(label);

        // This changes the passed control's alignment and grid column, so the caller should pass a
        // control that is not placed anywhere else.
        option.HorizontalAlignment = HorizontalAlignment.Right;
        option.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(option, 1);
        grid.Children.Add(option);
        return grid;
    }

    private static Control CreateDivider()
    {
        return SettingsControlFactory.CreateDivider(DividerHeight);
    }

    private void RefreshStatus()
    {
        // Returns early if called before BuildContent has created the status text block.
        if (_statusText == null) return;
        _statusText.Foreground = _statusColor;
        _statusText.Text = _statusMessage;
        // Visibility follows the message, so a success, which sets an empty message, hides a
        // previously shown error.
        _statusText.IsVisible = !string.IsNullOrWhiteSpace(_statusMessage);
    }

    private sealed record RiseFallModeOption(RiseFallModeType Mode, string Label)
    {
        /// <summary>
        /// ToString returns Label, so wherever an option is turned into text it shows the
        /// human-readable name instead of the record's default rendering.
        /// </summary>
        public override string ToString() => Label;
    }

    private sealed record GridScrollModeOption(QuoteGridScrollMode Mode, string Label)
    {
        /// <summary>
        /// Same as above: the scroll option displays its Label text.
        /// </summary>
        public override string ToString() => Label;
    }
}
