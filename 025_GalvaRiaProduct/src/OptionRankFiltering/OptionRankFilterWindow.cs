/*
 * Shows a dialog where the user picks which exchanges and which option kinds (call "C", put "P")
 * to include, with checkboxes seeded from the initial config. The constructor builds the content
 * once, and each checkbox is stored in one of two dictionaries keyed by id; the reset and confirm
 * handlers both read those dictionaries. Confirm builds a new config from the checked boxes, sets
 * IsConfirmed and closes the window. Cancel, or any other close, leaves IsConfirmed false and
 * Result at the default config, so only IsConfirmed shows whether Result holds the user's choice.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.Product.OptionRankFiltering;

public sealed class OptionRankFilterWindow : GalvaRiaWindow
{
    /// <summary>
    /// Keyed by exchange id rather than display name, because CollectResult turns these keys
    /// directly into the selected exchange list.
    /// </summary>
    private readonly Dictionary<string, global::Avalonia.Controls.CheckBox> _exchangeBoxes = new();
    /// <summary>
    /// Holds only the keys "C" and "P", added in BuildContent.
    /// </summary>
    private readonly Dictionary<string, global::Avalonia.Controls.CheckBox> _optionKindBoxes = new();

    /// <summary>
    /// Set to true only by the confirm handler; it stays false when the window is closed any other
    /// way.
    /// </summary>
    public bool IsConfirmed { get; private set; }

    /// <summary>
    /// Starts as the default config and is replaced only when the user confirms.
    /// </summary>
    public OptionRankFilterConfig Result { get; private set; } = OptionRankFilterConfig.CreateDefault();

    public OptionRankFilterWindow(OptionRankFilterConfig initial)
        : base(title: "筛选")
    {
        TitleAlignment = GalvaRiaWindowTitleAlignment.Center;
        ShowMinimizeButton = false;
        ShowMaximizeButton = false;
        WindowStartupLocation = global::Avalonia.Controls.WindowStartupLocation.CenterOwner;
        SetWindowBackgroundKey("Brush.SurfaceTertiary");
        WindowContent = BuildContent(initial);
    }

    private global::Avalonia.Controls.Control BuildContent(OptionRankFilterConfig initial)
    {
        var exchanges = new (string Id, string Name)[]{
            ("SHFE", "上期所"), ("ZCEX", "郑商所"), ("DCEX", "大商所"), ("UCFS", "上能源"),
            ("GZFE", "广期所"), ("CFFE", "中金所"), ("SSE", "上交所"), ("SZSE", "深交所")
        };

        var root = new StackPanel();
        root.SetSpacingMetric(ComponentMetricKeys.GapMd);

        var exchangeTitle = new FxTextBlock { Text = "交易所", FontWeight = FontWeight.SemiBold };
        exchangeTitle.SetFontSizeKey(FontKeys.Normal);
        exchangeTitle.SetForegroundKey("Brush.TextPrimary");
        root.Children.Add(exchangeTitle);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        grid.SetMarginMetrics(ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginXs, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginNone);

        // Lays the eight exchanges out four per row: column is i % 4 and row is i / 4. For
        // example, index 5 (CFFE) lands in column 1, row 1, matching the two rows defined above.
        for (int i = 0; i < exchanges.Length; i++)
        {
            var (id, name) = exchanges[i];
            var cb = new FxCheckBox
            {
                Content = name,
                IsChecked = initial.SelectedExchanges?.Contains(id) ?? true,
                Margin = new Thickness(0, 2, 8, 2)
            };
            Grid.SetColumn(cb, i % 4);
            Grid.SetRow(cb, i / 4);
            grid.Children.Add(cb);
            _exchangeBoxes[id] = cb;
        }
        root.Children.Add(grid);

        var optionTypeTitle = new FxTextBlock { Text = "期权类型", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 12, 0, 0) };
        optionTypeTitle.SetFontSizeKey(FontKeys.Normal);
        optionTypeTitle.SetForegroundKey("Brush.TextPrimary");
        optionTypeTitle.SetMarginMetrics(ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginLg, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginNone);
        root.Children.Add(optionTypeTitle);

        var kindPanel = new StackPanel { Orientation = Orientation.Horizontal };
        kindPanel.SetSpacingMetric(ComponentMetricKeys.GapLg);
        kindPanel.SetMarginMetrics(ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginXs, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginNone);
        // Uses the same null rule as the exchanges: with no kind list, both boxes start checked.
        var cCall = new FxCheckBox { Content = "认购期权", IsChecked = initial.SelectedOptionKinds?.Contains("C") ?? true };
        var cPut = new FxCheckBox { Content = "认沽期权", IsChecked = initial.SelectedOptionKinds?.Contains("P") ?? true };
        _optionKindBoxes["C"] = cCall;
        _optionKindBoxes["P"] = cPut;
        kindPanel.Children.Add(cCall);
        kindPanel.Children.Add(cPut);
        root.Children.Add(kindPanel);

        var btnReset = new FxButton
        {
            Content = "恢复默认",
            Variant = GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Small,
            Width = 88,
            Height = 32
        };
        // Reset only re-checks the boxes. It leaves Result unchanged and keeps the window open.
        btnReset.Click += (_, _) => ApplyDefault();

        var btnCancel = new FxButton
        {
            Content = "取消",
            Variant = GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Small,
            Width = 88,
            Height = 32
        };
        btnCancel.Click += (_, _) => { IsConfirmed = false; Close(); };
        var btnOk = new FxButton
        {
            Content = "确认",
            Variant = GalvaRiaButtonVariant.Primary,
            Size = GalvaRiaControlSize.Small,
            Width = 96,
            Height = 32
        };
        // Result and IsConfirmed are both set before Close, so the caller reads final values once
        // the dialog returns.
        btnOk.Click += (_, _) =>
        {
            Result = CollectResult();
            IsConfirmed = true;
            Close();
        };

        // Reset goes in column 0 and the button panel in column 3. The star column between them
        // pushes that panel to the right edge, and column 2 holds nothing.
        var footerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto")
        };
        footerGrid.SetMarginMetrics(ComponentMetricKeys.MarginLg, ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginLg, ComponentMetricKeys.MarginLg);
        Grid.SetColumn(btnReset, 0);
        footerGrid.Children.Add(btnReset);
        var footerButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right };
        footerButtons.SetSpacingMetric(ComponentMetricKeys.GapMd);
        footerButtons.Children.Add(btnCancel);
        footerButtons.Children.Add(btnOk);
        Grid.SetColumn(footerButtons, 3);
        footerGrid.Children.Add(footerButtons);

        var border = new Border { BorderThickness = new Thickness(1), Child = root };
        border.SetMarginMetrics(ComponentMetricKeys.MarginLg, ComponentMetricKeys.MarginLg, ComponentMetricKeys.MarginLg, ComponentMetricKeys.MarginNone);
        border.SetPaddingMetrics(ComponentMetricKeys.GapLg, ComponentMetricKeys.MarginLg, ComponentMetricKeys.GapLg, ComponentMetricKeys.MarginLg);
        border.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        border.SetBorderBrushKey("Brush.Border12");
        border.SetBackgroundKey("Brush.SurfaceTertiary");

        // The star row gives the bordered content the remaining height, while the footer keeps its
        // natural height.
        var dialogRoot = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        dialogRoot.SetBackgroundKey("Brush.SurfaceTertiary");
        Grid.SetRow(border, 0);
        Grid.SetRow(footerGrid, 1);
        dialogRoot.Children.Add(border);
        dialogRoot.Children.Add(footerGrid);
        return dialogRoot;
    }

    /// <summary>
    /// Checks each id from the shared key lists that has a box here; ids without a matching box are
    /// skipped.
    /// </summary>
    private void ApplyDefault()
    {
        foreach (var id in OptionRankFilterKeys.AllExchanges)
        {
            if (_exchangeBoxes.TryGetValue(id, out var cb))
                cb.IsChecked = true;
        }
        foreach (var k in OptionRankFilterKeys.AllOptionKinds)
        {
            if (_optionKindBoxes.TryGetValue(k, out var cb))
                cb.IsChecked = true;
        }
    }

    /// <summary>
    /// IsChecked == true counts an indeterminate (null) box as unchecked. Exchanges with nothing
    /// checked yield an empty list, but option kinds get the fallback below.
    /// </summary>
    private OptionRankFilterConfig CollectResult()
    {
        var r = new OptionRankFilterConfig
        {
            SelectedExchanges = _exchangeBoxes.Where(kv => kv.Value.IsChecked == true).Select(kv => kv.Key).ToList(),
            SelectedOptionKinds = _optionKindBoxes.Where(kv => kv.Value.IsChecked == true).Select(kv => kv.Key).ToList()
        };

        // An empty kind selection is widened to every kind. For example, unchecking both call and
        // put yields a copy of AllOptionKinds, not an empty list.
        if (r.SelectedOptionKinds.Count == 0)
            r.SelectedOptionKinds = new List<string>(OptionRankFilterKeys.AllOptionKinds);

        return r;
    }
}
