/*
 * Fills the capital-flow section with data, from a one-time snapshot and then from push updates,
 * both merged into _fundValues. Pushed fields take precedence, so a snapshot that finishes late
 * cannot overwrite them. Push callbacks copy their data and post it to the UI thread. There the
 * update is dropped if _feedVersion changed because StopSubscriptions ran, or if the selection is
 * no longer active. ApplyFunds turns the merged values into a breakdown and writes it to the
 * charts and cells.
 */
using Avalonia.Threading;
using GalvaRia.Business.Layout;
using GalvaRia.Business.MarketClassification;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using System.Globalization;

namespace GalvaRia.Widgets.StockAnalysis;

public sealed partial class StockFundsWidget
{
    public StockFundsWidget() : this(ServiceLocator.GetService<IQuoteDataCore>())
    {
    }

    private readonly IQuoteDataCore _quote;
    private readonly WidgetFeedScope _feeds;
    private long _feedVersion;

    internal StockFundsWidget(IQuoteDataCore quote)
    {
        _quote = quote;
        _feeds = new WidgetFeedScope(this);
        InitializeWidget();
    }

    protected override async Task LoadAsync(Security selected, CancellationTokenSource request)
    {
        // Cleared before the await, so only pushes that arrive during this load shield their
        // fields from the snapshot.
        _fundPushFields.Clear();
        var data = await _quote.RequestFinancialSnapshotV2(selected, FundFields).WaitAsync(request.Token);
        // Drops the result if the selection or the request changed while waiting.
        if (!IsCurrent(selected, request))
            return;

        if (data?.AsSecurityDic().TryGetValue(selected, out var fields) != true)
        {
            ShowAnalysisStatus("暂无资金数据", true);
            return;
        }

        foreach (var pair in fields)
        {
            if (!_fundPushFields.Contains(pair.Key))
                _fundValues[pair.Key] = pair.Value;
        }

        ApplyFunds(_fundValues);
    }

    /// <summary>
    /// A running subscription is kept as is, which prevents duplicate feeds.
    /// </summary>
    protected override void StartSubscriptions()
    {
        if (_feeds.ActiveCount > 0)
            return;

        try
        {
            var selected = _security;
            // Captured so that updates posted before a later StopSubscriptions can be recognised
            // and ignored.
            var version = _feedVersion;
            const string patternKey = "stock:capital-flow";
            var job = _quote.SubscribeCapitalFlowV2(selected, FundFields);
            _ = _feeds.TryRegisterPushJob(patternKey, selected, job, (_, data) =>
            {
                try
                {
                    if (data.IsBad || !data.AsSecurityDic().TryGetValue(selected, out var fields))
                        return;

                    // Copied before posting, so the UI thread does not read the push payload
                    // later.
                    var values = new Dictionary<QuoteField, object?>(fields);
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (_feedVersion != version || !IsActive(selected))
                            return;

                        _fundPushFields.UnionWith(values.Keys);
                        foreach (var pair in values)
                            _fundValues[pair.Key] = pair.Value;

                        ApplyFunds(_fundValues);
                    });
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogError($"[StockFundsWidget] 资金推送读取失败: {ex}");
                }
            });
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[StockFundsWidget] 资金推送启动失败: {ex}");
        }
    }

    protected override void StopSubscriptions()
    {
        // Incrementing the version makes any update already posted from the old feed drop itself.
        _feedVersion++;
        _fundValues.Clear();
        _fundPushFields.Clear();
        _feeds.StopAll();
    }

    protected override void DisposeSubscriptions() => _feeds.Dispose();

    private void ApplyFunds(Dictionary<QuoteField, object?> fields)
    {
        var breakdown = CapitalFlowBreakdownBuilder.Build(fields);
        _fundNetChart?.SetData(breakdown);
        _fundRingChart?.SetData(breakdown);
        // Clears the status as soon as any category has an inflow or an outflow.
        ShowAnalysisStatus(breakdown.Categories.Any(category => category.Inflow is not null || category.Outflow is not null)
            ? string.Empty
            : "暂无资金数据");

        List<double?> values =
        [
            breakdown.MainInflow,
            breakdown.MainOutflow,
            breakdown.MainNetInflow,
            .. breakdown.Categories.SelectMany(category => new[] { category.Inflow, category.Outflow })
        ];

        foreach (var cell in _fundCells)
        {
            var value = values[cell.Index];
            // Raw values are divided by 10000 for display. For example, 123456789 becomes
            // "12345.68", and a null shows "--".
            cell.Text.Text = value is { } value10k ? (value10k / 10000).ToString("0.##", CultureInfo.InvariantCulture) : "--";
            cell.Text.SetForegroundKey(value is not { } number
                ? "Brush.TextSecondary"
                : cell.ChangeForeground ?? (number > 0 ? "Brush.DataRise" : number < 0 ? "Brush.DataFall" : "Brush.TextPrimary"));
        }
    }

}
