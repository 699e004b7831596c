/*
 * Lists the funds that hold the selected stock. The list is loaded once per selection through the
 * stock analysis service. _loaded drives NeedsRefresh: BuildRows and ResetLoadedState clear it,
 * and only a completed, still-current LoadAsync sets it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Quote;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;

namespace GalvaRia.Widgets.StockAnalysis;

/// <summary>持股基金分区小部件模块。</summary>
public sealed class StockHoldingFundsModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.StockHoldingFunds;

    public override Widget CreateWidget() => new StockHoldingFundsWidget();
}

/// <summary>持股基金分区：列出持有该股的基金及其涨跌幅、规模占比与持股变动。</summary>
public sealed class StockHoldingFundsWidget : StockAnalysisWidgetBase
{
    private readonly IStockAnalysisService _analysis;
    private bool _loaded;

    public StockHoldingFundsWidget()
        : this(ServiceLocator.GetService<IStockAnalysisService>())
    {
    }

    internal StockHoldingFundsWidget(IStockAnalysisService analysis)
    {
        _analysis = analysis;
        InitializeWidget();
    }

    /// <summary>
    /// The list is fetched again only while no load has completed.
    /// </summary>
    protected override bool NeedsRefresh => !_loaded;

    protected override void ResetLoadedState() => _loaded = false;

    protected override void BuildRows()
    {
        _loaded = false;
        AddAnalysisStatus();
    }

    protected override async Task LoadAsync(Security selected, CancellationTokenSource request)
    {
        var holdings = await _analysis.GetHoldingFundsAsync(selected, request.Token);
        // Results for a selection or request that is no longer current are discarded, and _loaded
        // stays false.
        if (!IsCurrent(selected, request))
            return;

        // Rebuilds the rows from scratch. The status element is removed here and has to be added
        // again at the end.
        _rows.Children.Clear();
        // An empty list shows a message instead of a count.
        _rows.Children.Add(Text(holdings.Count == 0 ? "暂无持股基金数据" : $"持股基金：{holdings.Count} 只", "Brush.TextSecondary"));
        foreach (var holding in holdings)
        {
            var row = new FxStackPanel { Margin = new Thickness(8, 4), Spacing = 2 };
            var headline = Text($"{holding.Name}  {holding.Code}（{(holding.ExchangeTraded ? "场内" : "场外")}）", "Brush.TextPrimary");
            headline.TextWrapping = TextWrapping.Wrap;
            row.Children.Add(headline);
            var detail = Text($"涨跌幅 {AnalysisPercent(holding.ChangePercent)}  占基金规模 {AnalysisPercent(holding.FundScalePercent)}  持股变动 {AnalysisPercent(holding.HoldingChangePercent)}", "Brush.TextSecondary");
            detail.TextWrapping = TextWrapping.Wrap;
            row.Children.Add(detail);
            _rows.Children.Add(row);
        }

        // Re-adds the status element that the clear removed, then empties it.
        AddAnalysisStatus();
        ShowAnalysisStatus(string.Empty);
        _loaded = true;
    }
}
