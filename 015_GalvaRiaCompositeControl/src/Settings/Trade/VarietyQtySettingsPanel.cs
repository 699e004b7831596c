/*
 * Edits per-variety default order quantities for futures, options and arbitrage in a two-column
 * picker. The constructor copies the settings' three maps into private working dictionaries. A
 * class button calls RefreshExchanges, which rebuilds the exchange list for that class and then
 * calls RefreshVarieties, which builds one stepper row per variety of the chosen exchange. Each
 * stepper writes through SetQuantity into the working map of the class that was current when the
 * row was built. Nothing reaches the settings object until Save copies the maps back, and
 * RestoreDefaults only empties the working copies.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.Business.TradeSettings;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.CompositeControl.Settings.Trade;

/// <summary>
/// 品种默认手数面板：上方选品种类别（期货/期权/套利），左侧选交易所，右侧逐品种设置默认手数。
/// Edits are kept in working copies of the three maps and written back only by Save.
/// </summary>
internal sealed class VarietyQtySettingsPanel : UserControl
{
    /// <summary>
    /// Range used both by the steppers and by the clamp in SetQuantity.
    /// </summary>
    internal const int MinQuantity = 1;
    internal const int MaxQuantity = 9999;

    /// <summary>
    /// Kept only so Save can assign the copied maps back to it.
    /// </summary>
    private readonly TradeDefaultQuantitySettings _settings;
    /// <summary>
    /// Working copies keyed by variety code; CopyMap gives them the comparer of the source map, so
    /// lookups match codes the way the settings map does.
    /// </summary>
    private readonly Dictionary<string, int> _futures;
    private readonly Dictionary<string, int> _options;
    private readonly Dictionary<string, int> _arbitrage;
    /// <summary>
    /// Kept so a click can uncheck every other button in the same group.
    /// </summary>
    private readonly List<FxToggleButton> _classButtons = new();
    private readonly List<FxToggleButton> _exchangeButtons = new();
    private readonly StackPanel _exchangeList = new() { Spacing = 4 };
    private readonly StackPanel _varietyRows = new() { Spacing = 6 };
    /// <summary>
    /// Each host switches between its list or rows and an empty-state panel.
    /// </summary>
    private readonly ContentControl _varietyHost = new();
    private readonly ContentControl _exchangeHost = new();
    /// <summary>
    /// Current selections; RefreshExchanges replaces _currentExchange with the first exchange
    /// offered when the previous one is not available for the new class.
    /// </summary>
    private ProductClass _currentClass = ProductClass.Futures;
    private Exchange_F _currentExchange = Exchange_F.NONE;

    public VarietyQtySettingsPanel(TradeDefaultQuantitySettings settings)
    {
        ThemeMetricAutoBinder.EnableFor(this);
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // The maps must be copied before RefreshExchanges runs, because it reads them through
        // GetMap; it then fills both columns for the Futures class.
        _futures = CopyMap(settings.FuturesVarietyDefaultQty);
        _options = CopyMap(settings.OptionsVarietyDefaultQty);
        _arbitrage = CopyMap(settings.ArbitrageVarietyDefaultQty);
        Content = BuildContent();
        RefreshExchanges();
    }

    /// <summary>All varieties go back to the default of one lot (the maps become empty).</summary>
    public void RestoreDefaults()
    {
        // Clearing is enough, because a missing entry is shown as the default quantity; only the
        // variety rows are rebuilt, since the exchange list does not depend on quantities.
        _futures.Clear();
        _options.Clear();
        _arbitrage.Clear();
        RefreshVarieties();
    }

    public void Save()
    {
        // Fresh copies, so edits made after Save do not reach the settings object until the next
        // Save.
        _settings.FuturesVarietyDefaultQty = CopyMap(_futures);
        _settings.OptionsVarietyDefaultQty = CopyMap(_options);
        _settings.ArbitrageVarietyDefaultQty = CopyMap(_arbitrage);
    }

    /// <summary>
    /// Same routing as TradeDefaultQuantitySettings.TryGetVarietyDefaultQuantity: options and
    /// stock options share one map; other classes have none.
    /// </summary>
    internal Dictionary<string, int>? GetMap(ProductClass productClass) => productClass switch
    {
        ProductClass.Futures => _futures,
        ProductClass.Option or ProductClass.StockOption => _options,
        ProductClass.Arbitrage => _arbitrage,
        _ => null
    };

    /// <summary>
    /// Stores a clamped quantity; the default of one lot is stored as "no entry" so the saved file
    /// only lists varieties that differ from the default.
    /// </summary>
    internal static void SetQuantity(Dictionary<string, int> map, string varietyCode, int quantity)
    {
        // Example: 0 becomes 1 and 12000 becomes 9999. A value equal to the default removes the
        // key instead of storing it.
        int value = Math.Clamp(quantity, MinQuantity, MaxQuantity);
        if (value == TradeDefaultQuantitySettings.DefaultOrderQuantity)
            map.Remove(varietyCode);
        else
            map[varietyCode] = value;
    }

    private static Dictionary<string, int> CopyMap(Dictionary<string, int>? source)
    {
        // Entries with a zero or negative quantity are dropped. A null source gives an empty map
        // that uses the default comparer.
        return source is null
            ? new Dictionary<string, int>()
            : new Dictionary<string, int>(source.Where(p => p.Value > 0), source.Comparer);
    }

    private Control BuildContent()
    {
        var classBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Avalonia.Thickness(0, 0, 0, 12) };
        // Only three buttons are offered. The Option button also covers stock-option varieties,
        // because both classes share the _options map.
        foreach (var (text, productClass) in new[] { ("期货", ProductClass.Futures), ("期权", ProductClass.Option), ("套利", ProductClass.Arbitrage) })
        {
            var button = CreateToggle(text, productClass);
            button.IsChecked = productClass == _currentClass;
            button.Click += (_, _) =>
            {
                _currentClass = productClass;
                foreach (var b in _classButtons)
                    b.IsChecked = ReferenceEquals(b, button);
                RefreshExchanges();
            };
            _classButtons.Add(button);
            classBar.Children.Add(button);
        }

        var exchangeScroll = new FxScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = _exchangeHost
        };
        var varietyScroll = new FxScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = _varietyHost
        };

        // The exchange column is a fixed 120 pixels and the variety column takes the rest; each
        // column scrolls vertically on its own.
        var body = new FxGrid { ColumnDefinitions = new ColumnDefinitions("120,*"), ColumnSpacing = 12 };
        Grid.SetColumn(exchangeScroll, 0);
        Grid.SetColumn(varietyScroll, 1);
        body.Children.Add(exchangeScroll);
        body.Children.Add(varietyScroll);

        var root = new FxGrid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetRow(classBar, 0);
        Grid.SetRow(body, 1);
        root.Children.Add(classBar);
        root.Children.Add(body);
        return root;
    }

    private static FxToggleButton CreateToggle(string text, object tag)
    {
        var button = new FxToggleButton
        {
            Variant = FxToggleButtonVariant.CheckToggle,
            Content = text,
            Tag = tag,
            MinWidth = 64,
            Height = 24,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        button.SetFontSizeKey(FontKeys.Normal);
        return button;
    }

    private IEnumerable<KeyValuePair<string, VarietyInfo>> VarietiesOfCurrentClass()
    {
        // A variety is listed when its class maps to the same working dictionary as the current
        // class, compared by reference. Null entries and varieties whose class has no map are
        // skipped.
        return VarietyManager.VarietyInfos
            .Where(p => p.Value is not null && GetMap(p.Value.ProductClass) is not null
                        && ReferenceEquals(GetMap(p.Value.ProductClass), GetMap(_currentClass)));
    }

    private void RefreshExchanges()
    {
        _exchangeButtons.Clear();
        _exchangeList.Children.Clear();
        // Distinct exchanges, sorted by enum value.
        var exchanges = VarietiesOfCurrentClass().Select(p => p.Value.Market).Distinct().OrderBy(m => m).ToList();
        if (exchanges.Count == 0)
        {
            _currentExchange = Exchange_F.NONE;
            _exchangeHost.Content = new GalvaRiaEmptyStatePanel("暂无交易所");
            // The variety side is still rebuilt; with no varieties for this class it shows its
            // empty-state message.
            RefreshVarieties();
            return;
        }

        // Keeps the previous exchange when the new class offers it, otherwise falls back to the
        // first one.
        if (!exchanges.Contains(_currentExchange))
            _currentExchange = exchanges[0];
        foreach (var exchange in exchanges)
        {
            var button = CreateToggle(GetExchangeDisplayName(exchange), exchange);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.IsChecked = exchange == _currentExchange;
            button.Click += (_, _) =>
            {
                _currentExchange = exchange;
                foreach (var b in _exchangeButtons)
                    b.IsChecked = ReferenceEquals(b, button);
                RefreshVarieties();
            };
            _exchangeButtons.Add(button);
            _exchangeList.Children.Add(button);
        }
        _exchangeHost.Content = _exchangeList;
        RefreshVarieties();
    }

    private void RefreshVarieties()
    {
        _varietyRows.Children.Clear();
        // Rows are rebuilt from scratch on every call, and each stepper captures the map that is
        // current at build time.
        var map = GetMap(_currentClass);
        var varieties = VarietiesOfCurrentClass()
            .Where(p => p.Value.Market == _currentExchange)
            .OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Empty when the class has no map or the exchange has no varieties, for example while
        // VarietyManager holds no varieties yet.
        if (map is null || varieties.Count == 0)
        {
            _varietyHost.Content = new GalvaRiaEmptyStatePanel("暂无品种数据，请先登录行情。");
            return;
        }

        foreach (var (code, info) in varieties)
        {
            // Missing keys and non-positive values are shown as the default quantity.
            int current = map.TryGetValue(code, out int qty) && qty > 0 ? qty : TradeDefaultQuantitySettings.DefaultOrderQuantity;
            var label = new FxTextBlock
            {
                Text = string.IsNullOrWhiteSpace(info.Name) ? code : $"{info.Name}（{code}）",
                VerticalAlignment = VerticalAlignment.Center
            };
            label.SetFontSizeKey(FontKeys.Normal);
            var stepper = new FxNumericStepper
            {
                Minimum = MinQuantity,
                Maximum = MaxQuantity,
                Step = 1,
                DecimalPlaces = 0,
                Value = current,
                Width = 120
            };
            string key = code;
            // The stepper value is rounded to a whole number; SetQuantity then clamps it and drops
            // the entry if it equals the default.
            stepper.ValueChanged += (_, e) => SetQuantity(map, key, (int)Math.Round(e.NewValue));

            var row = new FxGrid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            Grid.SetColumn(label, 0);
            Grid.SetColumn(stepper, 1);
            row.Children.Add(label);
            row.Children.Add(stepper);
            _varietyRows.Children.Add(row);
        }
        _varietyHost.Content = _varietyRows;
    }

    /// <summary>
    /// Exchanges without a short Chinese name are shown by their enum name.
    /// </summary>
    private static string GetExchangeDisplayName(Exchange_F exchange) => exchange switch
    {
        Exchange_F.SHFE => "上期所",
        Exchange_F.DCE => "大商所",
        Exchange_F.CZCE => "郑商所",
        Exchange_F.CFFEX => "中金所",
        Exchange_F.INE => "上期能源",
        Exchange_F.GFEX => "广期所",
        Exchange_F.SSE => "上交所",
        Exchange_F.SZSE => "深交所",
        _ => exchange.ToString()
    };
}
