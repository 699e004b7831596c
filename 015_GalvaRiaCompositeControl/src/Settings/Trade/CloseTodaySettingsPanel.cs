/*
 * Builds a grid of check toggles, one per distinct futures product code from the SHFE and INE
 * markets, and writes the checked codes back into the close-today priority settings. The
 * constructor builds the content once, from VarietyManager and the saved priority list.
 * RestoreDefaults checks every toggle. Save rewrites PriorityVarieties from the toggles'
 * lower-case Tag values. When the scroll viewer is resized, the button widths are recomputed so
 * that the five columns share the available width.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using GalvaRia.Business.TradeSettings;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.CompositeControl.Settings.Trade;

// 优先平今品种选择面板（Tag=type小写，IsChecked 反映勾选状态）
internal sealed class CloseTodaySettingsPanel : UserControl
{
    /// <summary>
    /// Sets how many buttons go in each row. Grid placement (index / ColumnCount, index %
    /// ColumnCount) and the width split on resize both use this value.
    /// </summary>
    private const int ColumnCount = 5;
    /// <summary>
    /// Width each button has before the first resize. It is also the fallback width when the scroll
    /// viewer reports zero width.
    /// </summary>
    private const double VarietyButtonBaseWidth = 68;
    private const double VarietyButtonHeight = 24;

    private readonly CloseTodayPrioritySettings _settings;
    /// <summary>
    /// Only BuildContent fills this list. It stays empty when no products are loaded, and Save
    /// reads an empty list as "nothing was edited".
    /// </summary>
    private readonly List<FxToggleButton> _toggleButtons = new List<FxToggleButton>();

    public CloseTodaySettingsPanel(CloseTodayPrioritySettings settings)
    {
        ThemeMetricAutoBinder.EnableFor(this);
        _settings = settings;
        // BuildContent is called only here, so products loaded after construction appear only in a
        // newly created panel.
        Content = BuildContent();
    }

    /// <summary>
    /// Matches the state built for an empty saved list. Nothing reaches the settings until Save
    /// runs.
    /// </summary>
    public void RestoreDefaults()
    {
        foreach (var button in _toggleButtons)
            button.IsChecked = true;
    }

    public void Save()
    {
        // Enabled is set on every save, even when no toggles exist and the list is left unchanged.
        _settings.Enabled = true;
        // With no toggles built nothing was edited, so the saved list is kept.
        if (_toggleButtons.Count == 0)
            return;
        // The list is cleared and rebuilt from the toggles. As a result, unchecked codes are
        // dropped, and so are saved codes that match no product currently shown.
        _settings.PriorityVarieties.Clear();
        foreach (var button in _toggleButtons)
        {
            // A null IsChecked counts as unchecked.
            if (!button.IsChecked.GetValueOrDefault())
                continue;
            if (button.Tag is string productCode)
                _settings.PriorityVarieties.Add(productCode);
        }
    }

    private Control BuildContent()
    {
        _toggleButtons.Clear();
        // Sorting by market and then by type comes before GroupBy, which keeps first-occurrence
        // order. Case variants such as "cu" and "CU" therefore collapse to the first one in that
        // order.
        var varieties = VarietyManager.VarietyInfos.Values
            .Where(v => v.Market == Exchange_F.SHFE || v.Market == Exchange_F.INE)
            .Where(v => v.ProductClass == ProductClass.Futures)
            .OrderBy(v => v.Market)
            .ThenBy(v => v.Type)
            .GroupBy(v => v.Type.ToLower())
            .Select(g => g.First())
            .ToList();

        // With no products loaded, only the empty-state text is shown and no toggles exist, so
        // Save keeps the saved list.
        if (varieties.Count == 0)
            return CreateScrollHost(new GalvaRiaEmptyStatePanel("暂无品种数据，请先登录行情"));

        // For example, 12 products give 12 / 5 = 2.4, which rounds up to 3 rows.
        var rowCount = (int)Math.Ceiling(varieties.Count / (double)ColumnCount);
        var grid = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions(string.Join(",", Enumerable.Repeat("Auto", ColumnCount))),
            RowDefinitions = new RowDefinitions(string.Join(",", Enumerable.Repeat("Auto", rowCount))),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top
        };
        ThemeMetricExtension.SetRowSpacingMetric(grid, ComponentMetricKeys.PaddingMd);
        ThemeMetricExtension.SetColumnSpacingMetric(grid, ComponentMetricKeys.PaddingMd);

        var priorities = new HashSet<string>(
            _settings.PriorityVarieties.Select(v => v.ToLower()),
            StringComparer.OrdinalIgnoreCase);
        // An empty saved list means every toggle starts checked.
        var defaultSelected = priorities.Count == 0;

        for (var index = 0; index < varieties.Count; index++)
        {
            var variety = varieties[index];
            // The lower-case code is stored in Tag, so Save always writes lower-case codes.
            var code = variety.Type.ToLower();
            var label = string.IsNullOrEmpty(variety.Name) ? variety.Type.ToUpper() : variety.Name;
            var toggleButton = new FxToggleButton
            {
                Variant = FxToggleButtonVariant.CheckToggle,
                Content = label,
                Tag = code,
                IsChecked = defaultSelected || priorities.Contains(code),
                Width = VarietyButtonBaseWidth,
                Height = VarietyButtonHeight,
                MinWidth = 0,
                MinHeight = VarietyButtonHeight,
                Padding = new Avalonia.Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
                FontWeight = Avalonia.Media.FontWeight.Normal
            };
            toggleButton.SetFontSizeKey(FontKeys.Normal);
            // For example, index 7 goes to row 7 / 5 = 1, column 7 % 5 = 2.
            Grid.SetRow(toggleButton, index / ColumnCount);
            Grid.SetColumn(toggleButton, index % ColumnCount);
            grid.Children.Add(toggleButton);
            _toggleButtons.Add(toggleButton);
        }

        // The grid is passed twice: once as the scrolled content and once so the resize handler
        // can resize its buttons.
        return CreateScrollHost(grid, grid);
    }

    private static FxBorder CreateScrollHost(Control content, Grid? buttonGrid = null)
    {
        var scrollViewer = new FxScrollViewer
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = content
        };
        scrollViewer.SetBackgroundKey("Brush.Transparent");
        // The handler is attached only for the button grid. The empty-state panel keeps its own
        // layout.
        if (buttonGrid is not null)
            scrollViewer.SizeChanged += (_, _) => UpdateButtonGridColumnSpacing(scrollViewer, buttonGrid);

        return new FxBorder
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            BorderThickness = new Avalonia.Thickness(0),
            Child = scrollViewer
        };
    }

    private static void UpdateButtonGridColumnSpacing(FxScrollViewer scrollViewer, Grid buttonGrid)
    {
        // With a width of 300 and a spacing that evaluates to 8, each button gets (300 − 8 × 4) /
        // 5 = 53.6.
        var availableWidth = Math.Max(0, scrollViewer.Bounds.Width);
        var columnSpacing = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.PaddingMd);
        var width = availableWidth > 0
            ? Math.Max(0, (availableWidth - columnSpacing * (ColumnCount - 1)) / ColumnCount)
            : VarietyButtonBaseWidth;

        // The spacing applied here is the same value subtracted above, so the five columns plus
        // the four gaps fill the width.
        buttonGrid.ColumnSpacing = columnSpacing;
        foreach (var child in buttonGrid.Children)
        {
            if (child is not Control control)
                continue;
            control.Width = width;
            // MinWidth follows Width so the button is not laid out narrower than its computed
            // share.
            control.MinWidth = width;
        }
    }
}
