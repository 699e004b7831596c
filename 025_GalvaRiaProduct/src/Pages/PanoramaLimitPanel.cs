/*
 * Shows a trading day's limit-up, broken-limit, limit-down and consecutive-limit stock lists in
 * one tabbed section. Refresh downloads all four pools at once through the cancellable request and
 * caches the ones that arrive, and RenderPool builds the selected tab from that cache only.
 * Switching tabs re-renders from the cache without downloading again. The ladder tab groups names
 * into wrapped buttons by streak length, and the other tabs use a four-column list whose third and
 * fourth columns depend on the tab; Row builds each list row. Every opened stock is passed to the
 * host callback together with its whole list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using GalvaRia.Model;
using GalvaRia.UI;

namespace GalvaRia.Product.Pages;
/// <summary>涨跌停榜单（先下载，悬停查看）。</summary>
internal sealed class PanoramaLimitPanel : UserControl, System.IDisposable
{
    /// <summary>
    /// Maps each tab label to the pool key passed to AStockPanoramaData.PoolAsync; the same labels
    /// are the keys of _pools and the choices in _tabs.
    /// </summary>
    private static readonly Dictionary<string, string> Strategies = new()
    {
        ["涨停"] = "limit_up_pool",
        ["炸板"] = "open_limit_up_pool",
        ["跌停"] = "limit_down_pool",
        ["连板梯队"] = "connect_limit_pool"
    };
    private readonly PanoramaRequest _request;
    /// <summary>
    /// Host callback that opens a stock, given the stock, a context label and the list it came
    /// from, so the host can step through neighbours.
    /// </summary>
    private readonly System.Action<Security, string, IReadOnlyList<Security>> _open;
    /// <summary>
    /// Date of the last Refresh, also reused by the retry action and the Meta tooltip.
    /// </summary>
    private System.DateTime _date;
    private readonly PanoramaSection _section = new("", null);
    private readonly PanoramaChoices _tabs = new("涨跌停榜单", ["涨停", "炸板", "跌停", "连板梯队"], "涨停");
    /// <summary>
    /// Holds only the pools that downloaded without error, so a missing key means that pool failed
    /// or has not loaded yet.
    /// </summary>
    private readonly Dictionary<string, PanoramaLimitPool> _pools = new();
    internal PanoramaLimitPanel(System.Func<bool> active, System.Action<Security, string, IReadOnlyList<Security>> open)
    {
        _open = open;
        _request = new(active);
        _section.Extra.Content = _tabs;
        // A tab change only re-renders from _pools and triggers no download.
        _tabs.Changed += _ => RenderPool();
        _section.Body.Content = PanoramaUi.Empty("正在读取涨跌停榜单…");
        Content = _section;
    }
    internal void Refresh(System.DateTime date)
    {
        // A new date drops cached pools and count labels so figures from the previous day never
        // show beside the new date. A repeat of the same date keeps the current content visible
        // while it reloads.
        if (_date != date)
        {
            _pools.Clear();
            _section.Meta.Text = "";
            _section.Body.Content = PanoramaUi.Empty("正在读取涨跌停榜单…");
            foreach (string label in Strategies.Keys) _tabs.SetLabel(label, label);
        }
        _date = date;
        _request.Start(async token =>
        {
            // Fetches all four pools in parallel. Each fetch catches its own errors and returns a
            // null pool, so one failing list still lets the others show. Cancellation is rethrown
            // only when this token asked for it.
            var pools = await Task.WhenAll(Strategies.Select(async pair =>
            {
                try
                {
                    return (label: pair.Key, pool: await AStockPanoramaData.PoolAsync(pair.Value, date, token));
                }
                catch (System.OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (System.Exception ex)
                {
                    global::GalvaRia.Logging.LogHelper.Quote.LogWarn($"[AStockPanorama] {pair.Key}榜单: {ex.GetType().Name}");
                    return (label: pair.Key, pool: (PanoramaLimitPool?)null);
                }
            }));
            // Skips applying results when the request was cancelled, so an outdated download
            // cannot overwrite a newer one.
            if (token.IsCancellationRequested) return;
            _pools.Clear();
            foreach ((string label, var pool) in pools)
            {
                if (pool is not null) _pools[label] = pool;
                // Tabs show their total, for example "涨停 42", or "--" when that pool failed. The
                // ladder tab keeps its plain label.
                _tabs.SetLabel(label, label == "连板梯队" ? label : $"{label} {pool?.Total.ToString() ?? "--"}");
            }
            RenderPool();
        }, () =>
        {
            _pools.Clear();
            RenderPool();
        });
    }
    private void RenderPool()
    {
        _section.Meta.Text = "";
        ToolTip.SetTip(_section.Meta, null);
        // No cached pool for the selected tab gives a message whose action retries the download
        // for the same date.
        if (!_pools.TryGetValue(_tabs.Selected, out PanoramaLimitPool? pool))
        {
            _section.Body.Content = PanoramaUi.Empty("该榜单暂不可用", () => Refresh(_date));
            return;
        }
        _section.Meta.Text = $"共{pool.Total}只";
        ToolTip.SetTip(_section.Meta, $"{_date:yyyy-MM-dd} · 默认不含ST。涨跌分布与涨停榜单统计范围不同，数量可能不同。");
        if (pool.Stocks.Count == 0) { _section.Body.Content = PanoramaUi.Empty($"该交易日暂无{_tabs.Selected}个股"); return; }
        string tab = _tabs.Selected;
        var body = new FxDockPanel();
        if (tab == "连板梯队")
        {
            var groups = new FxStackPanel { Spacing = 10, Margin = new Avalonia.Thickness(12, 4, 12, 12) };
            // Groups are ordered by ContinueCount from high to low, so the longest streaks come
            // first.
            foreach (var group in pool.Stocks.GroupBy(stock => stock.ContinueCount).OrderByDescending(group => group.Key))
            {
                // Holds every stock in the pool, not just this group, so opening a name lets the
                // host page through the whole ladder.
                var securities = pool.Stocks.Select(item => item.Security).ToArray();
                var row = new FxGrid { ColumnDefinitions = new("56,*"), ColumnSpacing = 10 };
                // Streak label: 3 gives "3连板", 1 gives "首板", and 0 or less gives "--".
                FxTextBlock label = PanoramaUi.Text(group.Key > 1 ? $"{group.Key}连板" : group.Key == 1 ? "首板" : "--", bold: true);
                label.VerticalAlignment = VerticalAlignment.Top;
                label.Margin = new Avalonia.Thickness(0, 3, 0, 0);
                row.Children.Add(label);
                var cells = new FxWrapPanel { ItemSpacing = 6, LineSpacing = 6 };
                foreach (PanoramaLimitStock stock in group)
                {
                    FxButton cell = PanoramaUi.Button(stock.Name, () => _open(stock.Security, "连板梯队", securities));
                    cell.Padding = new Avalonia.Thickness(9, 0);
                    cell.Bind(FxButton.NormalBackgroundProperty, new DynamicResourceExtension("Brush.SurfaceQuaternaryTrans"));
                    cell.BindThemeTokens(() => cell.CornerRadius = new Avalonia.CornerRadius(ComponentMetricKeys.RadiusSm.EvaluateMetricExpression()));
                    cell.HorizontalAlignment = HorizontalAlignment.Left;
                    cells.Children.Add(cell);
                }
                Grid.SetColumn(cells, 1);
                row.Children.Add(cells);
                groups.Children.Add(row);
            }
            body.Children.Add(new FxScrollViewer { Content = groups, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, IsScrollChainingEnabled = false });
        }
        else
        {
            (string[] headers, bool[] right) = tab switch
            {
                "炸板" => (new[]{"名称", "涨幅", "开板次数", "首次"}, new[]{false, true, true, true}),
                "跌停" => (new[]{"名称", "涨幅", "首次", "最后"}, new[]{false, true, true, true}),
                _ => (new[]{"名称", "涨幅", "连板", "原因"}, new[]{false, true, true, false})
            };
            // Uses the same column widths as Row, so the header lines up with the list rows.
            var head = new FxGrid { ColumnDefinitions = new("*,62,88,1.15*"), Margin = new Avalonia.Thickness(12, 0, 12, 0), Height = 26 };
            head.SetColumnSpacingMetric(ComponentMetricKeys.GapSm);
            for (int i = 0; i < headers.Length; i++)
            {
                var cell = PanoramaUi.Text(headers[i], FontKeys.Micro, "Brush.TextTertiary");
                cell.HorizontalAlignment = right[i] ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                Grid.SetColumn(cell, i); head.Children.Add(cell);
            }
            DockPanel.SetDock(head, Dock.Top); body.Children.Add(head);
            var list = new FxListBox
            {
                ItemsSource = pool.Stocks, BorderThickness = new Avalonia.Thickness(0), Padding = new Avalonia.Thickness(4, 0),
                ItemTemplate = new FuncDataTemplate<PanoramaLimitStock>((stock, _) => stock is null ? null : Row(stock, tab), false)
            };
            // Opens the selected row, labelling the context with the tab name plus "榜单" and
            // passing all stocks of the pool. It does nothing when no row is selected.
            void Open()
            {
                if (list.SelectedItem is PanoramaLimitStock selected)
                    _open(selected.Security, _tabs.Selected + "榜单", pool.Stocks.Select(item => item.Security).ToArray());
            }
            ScrollViewer.SetIsScrollChainingEnabled(list, false);
            // Forces every item to a 32-pixel height, so rows stay even whatever their content.
            list.Styles.Add(new Style(selector => selector.OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty, new Avalonia.Thickness(8, 0)),
                    new Setter(Avalonia.Layout.Layoutable.MinHeightProperty, 32.0),
                    new Setter(Avalonia.Layout.Layoutable.HeightProperty, 32.0)
                }
            });
            list.DoubleTapped += (_, _) => Open();
            // Registered for the tunnelling phase, so Enter reaches this handler before the list's
            // own key handling; marking it handled stops it going further.
            list.AddHandler(InputElement.KeyDownEvent, (_, e) => { if (e.Key == Key.Enter) { Open(); e.Handled = true; } }, RoutingStrategies.Tunnel);
            body.Children.Add(list);
        }
        _section.Body.Content = body;
    }
    /// <summary>
    /// Builds one list row. Columns 0 and 1 are always the name and the coloured percent change;
    /// columns 2 and 3 show open count and first time for 炸板, first and last time for 跌停, and
    /// otherwise a streak badge with time and the reason.
    /// </summary>
    private static Avalonia.Controls.Control Row(PanoramaLimitStock stock, string tab)
    {
        var row = new FxGrid { ColumnDefinitions = new("*,62,88,1.15*"), MinHeight = 31, HorizontalAlignment = HorizontalAlignment.Stretch };
        row.SetColumnSpacingMetric(ComponentMetricKeys.GapSm);
        FxTextBlock name = PanoramaUi.Text(stock.Name, FontKeys.Small);
        name.FontWeight = FontWeight.Medium;
        row.Children.Add(name);
        FxTextBlock percent = PanoramaUi.Number(PanoramaUi.Percent(stock.Percent), FontKeys.Smaller);
        percent.SetForegroundKey(PanoramaUi.Direction(stock.Percent));
        percent.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(percent, 1); row.Children.Add(percent);
        if (tab == "炸板")
        {
            FxTextBlock opens = PanoramaUi.Number(stock.OpenCount?.ToString() ?? "--", FontKeys.Smaller);
            opens.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(opens, 2); row.Children.Add(opens);
            AddTime(row, stock.Time, 3);
        }
        else if (tab == "跌停")
        {
            AddTime(row, stock.Time, 2); AddTime(row, stock.LastTime, 3);
        }
        else
        {
            FxTextBlock streak = PanoramaUi.Text(stock.Streak.Length > 0 ? stock.Streak : "--", FontKeys.Micro, "Brush.TextSecondary");
            // Only multi-day streaks such as "2连板" get the rise colour. An empty streak or "首板"
            // keeps the neutral badge.
            bool marked = stock.Streak.Length > 0 && stock.Streak != "首板";
            if (marked) streak.SetForegroundKey("Brush.DataRise");
            var badge = new FxBorder { Child = streak, Height = 18, Padding = new Avalonia.Thickness(6, 0), VerticalAlignment = VerticalAlignment.Center };
            badge.SetBackgroundKey(marked ? "Brush.DataRise10" : "Brush.SurfaceQuaternaryTrans");
            badge.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
            var days = new FxStackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            days.Children.Add(badge);
            days.Children.Add(PanoramaUi.Number(stock.Time, FontKeys.Micro));
            Grid.SetColumn(days, 2); row.Children.Add(days);
            FxTextBlock reason = PanoramaUi.Text(stock.Reason.Length > 0 ? stock.Reason : "--", FontKeys.Smaller, "Brush.TextSecondary");
            Grid.SetColumn(reason, 3); row.Children.Add(reason);
        }
        // The tooltip repeats the row's fields in one line, so text cut off in the narrow columns
        // can still be read.
        string hint = tab switch
        {
            "炸板" => $"{stock.Name} · 开板{stock.OpenCount?.ToString() ?? "--"}次 · {stock.Time}",
            "跌停" => $"{stock.Name} · {stock.Time} - {stock.LastTime}",
            _ => $"{stock.Name} · {stock.Reason} · {stock.Streak} · {stock.Time}"
        };
        ToolTip.SetTip(row, hint);
        // The bottom-only border draws a divider under each row.
        FxBorder outer = new() { Child = row, BorderThickness = new Avalonia.Thickness(0, 0, 0, 1) };
        outer.SetBorderBrushKey("Brush.Divider04");
        return outer;
    }
    /// <summary>
    /// Adds a right-aligned, muted time cell at the given column of the row.
    /// </summary>
    private static void AddTime(FxGrid row, string value, int column)
    {
        FxTextBlock cell = PanoramaUi.Number(value, FontKeys.Micro); cell.SetForegroundKey("Brush.TextTertiary");
        cell.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(cell, column); row.Children.Add(cell);
    }
    /// <summary>
    /// Cancels the running download. The cancellation check after the await then keeps its results
    /// from being applied.
    /// </summary>
    internal void Stop() => _request.Cancel();
    public void Dispose() => _request.Dispose();
}
