/*
 * Shows industry main-fund net flows as a diverging bar chart, with a today or five-day period
 * choice. Refresh stores the trade date and calls Reload. Reload fetches rows through
 * PanoramaMarketSource.FlowAsync and builds one line per industry: a clickable name, a bar growing
 * left or right from a zero line, and the amount in hundred-millions. Clicking a name passes that
 * industry plus all listed industries to the open callback.
 */
using GalvaRia.Interface.Quote;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using Avalonia.Controls;
using Avalonia.Layout;

namespace GalvaRia.Product.Pages;

internal sealed class PanoramaFlowPanel : UserControl, IDisposable
{
    private readonly PanoramaRequest _request;
    private readonly Action<Security, string, IReadOnlyList<Security>> _open;
    private readonly PanoramaSection _section = new("行业资金流向", "行业主力资金净额，单位为亿元。5日为含当前交易日在内最近5个交易日的净额合计；缺失不作零处理。");
    private readonly PanoramaChoices _period = new("行业资金周期", ["今日", "5日"], "今日", true);
    /// <summary>
    /// Stays default until the first Refresh. Until then Reload, and therefore a period change,
    /// does nothing.
    /// </summary>
    private DateTime _date;
    internal PanoramaFlowPanel(Func<bool> active, Action<Security, string, IReadOnlyList<Security>> open)
    {
        _open = open; _request = new(active); _section.Actions.Children.Add(_period); _section.Body.Content = PanoramaUi.Empty("正在读取行业资金…");
        _period.Changed += _ => Reload(); Content = _section;
    }
    internal void Refresh(DateTime date) { _date = date; Reload(); }
    private void Reload()
    {
        if (_date == default) return;
        _request.Start(async token =>
        {
            var service = ServiceLocator.TryGetService<IQuoteDataCore>() ?? throw new InvalidOperationException("行情服务未连接");
            var rows = await PanoramaMarketSource.FlowAsync(service, _period.Selected == "5日", _date, token);
            if (token.IsCancellationRequested) return;
            _section.Meta.Text = "亿元";
            if (rows.Count == 0) { _section.Body.Content = PanoramaUi.Empty("暂无完整行业资金数据"); return; }
            // The rows alternate between fixed 19-pixel lines and star spacers, for example
            // "19,*,19,*,19" for three items. MinHeight keeps at least 2 pixels per spacer: 3
            // items give 3*19 + 2*2 = 61.
            var grid = new FxGrid { Margin = new Avalonia.Thickness(12, 2, 12, 12), MinHeight = rows.Count * 21 - 2, RowDefinitions = new RowDefinitions(string.Join(",*,", Enumerable.Repeat("19", rows.Count))) };
            // Bars are scaled against the largest absolute value, so the biggest flow spans a full
            // half of the chart.
            var max = rows.Max(f => Math.Abs(f.Value.Value));
            var row = 0;
            foreach (var item in rows)
            {
                var value = item.Value.Value;
                var line = new FxGrid { ColumnDefinitions = new ColumnDefinitions("70,*,*,58"), Height = 19 };
                // The click passes the clicked industry, the section title and every row's
                // security, in display order.
                var label = PanoramaUi.ActionSurface(PanoramaUi.Text(item.Name, FontKeys.Smaller, "Brush.TextSecondary"), item.Name, () => _open(item.Security, "行业资金流向", [.. rows.Select(i => i.Security)]), out _); label.Height = 19; ToolTip.SetTip(label, item.Name);
                line.Children.Add(label);
                var zero = new FxBorder { BorderThickness = new Avalonia.Thickness(0, 0, 1, 0) }; zero.SetBorderBrushKey("Brush.Border12"); Grid.SetColumn(zero, 1); line.Children.Add(zero);
                // A max of zero gives width 0, which avoids dividing by zero.
                var width = max > 0 ? Math.Abs(value) / max : 0;
                var progress = new FxGrid { Height = 10, VerticalAlignment = VerticalAlignment.Center };
                var positive = value > 0;
                // Column 1 is the negative half, and its right border is the zero line; column 2
                // is the positive half. For max 5e8 and value -2e8, width is 0.4, so the
                // sub-columns are 0.6* and 0.4*. The bar sits in the right one, growing leftward
                // from zero. A positive value puts the bar in the left sub-column of column 2
                // instead. A zero value goes to the negative side with a zero-width bar.
                progress.ColumnDefinitions.Add(new ColumnDefinition(new Avalonia.Controls.GridLength(positive ? width : 1 - width, Avalonia.Controls.GridUnitType.Star)));
                progress.ColumnDefinitions.Add(new ColumnDefinition(new Avalonia.Controls.GridLength(positive ? 1 - width : width, Avalonia.Controls.GridUnitType.Star)));
                var bar = new FxBorder(); bar.SetBackgroundKey(PanoramaUi.Direction(value)); bar.SetCornerRadiusMetric(ComponentMetricKeys.RadiusXs);
                Grid.SetColumn(bar, positive ? 0 : 1); progress.Children.Add(bar); Grid.SetColumn(progress, positive ? 2 : 1); line.Children.Add(progress);
                // Divides by 100,000,000 and keeps one decimal with an explicit sign. For example,
                // 123,000,000 shows as "+1.2".
                var amount = PanoramaUi.Number((value / 100_000_000).ToString("+0.0;-0.0;0.0"), FontKeys.Smaller); amount.SetForegroundKey(PanoramaUi.Direction(value)); amount.HorizontalAlignment = HorizontalAlignment.Right; amount.FontWeight = Avalonia.Media.FontWeight.Medium; Grid.SetColumn(amount, 3); line.Children.Add(amount);
                // Advances by 2 so that each line lands on a fixed row and skips the spacer
                // between lines.
                Grid.SetRow(line, row); row += 2; grid.Children.Add(line);
            }
            _section.Body.Content = grid;
        }, () => { _section.Meta.Text = "读取失败"; _section.Body.Content = PanoramaUi.Empty("行业资金暂不可用", Reload); });
    }
    internal void Stop() => _request.Cancel();
    public void Dispose() => _request.Dispose();
}
