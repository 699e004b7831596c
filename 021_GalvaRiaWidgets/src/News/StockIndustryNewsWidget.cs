/*
 * Shows two info lists side by side, industry news and industry research reports, for the industry
 * a chosen security belongs to. Setting a security resolves its industry index through the
 * industry service, and both lists are then pointed at that index on the UI thread. Each new
 * security cancels the resolution still pending, so only the latest result is ever applied. Data
 * feed start and stop, market initialization and disposal are forwarded to both lists.
 */
using System;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.Widgets.News;

/// <summary>
/// 行业资讯: news and research reports of the security's main industry, in two columns. A new
/// security is resolved to its industry index first, and both lists follow that index.
/// </summary>
internal sealed class StockIndustryNewsWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver
{
    private readonly StockIndustryService _industryService = new(ServiceLocator.GetService<IQuoteDataCore>());
    private readonly StockInformationList _news = new(InfoType.industry_info, research: false);
    private readonly StockInformationList _research = new(InfoType.industry_research_report, research: true);
    private Security _security = Security.BadSecurity;
    /// <summary>
    /// Belongs to the resolution that is currently pending; each new security replaces it, and
    /// disposal cancels it.
    /// </summary>
    private CancellationTokenSource? _resolveCts;
    private bool _disposed;

    public StockIndustryNewsWidget()
    {
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        Grid.SetColumn(_research, 1);
        root.Children.Add(_news);
        root.Children.Add(_research);
        Content = root;
    }

    public Security security
    {
        get => _security;
        set
        {
            // Setting the same security again does not start a new resolution, and nothing happens
            // after disposal.
            if (_disposed || _security == value)
            {
                return;
            }

            _security = value;
            ResolveIndustry(value);
        }
    }

    public override void StartDataFeed()
    {
        _news.StartDataFeed();
        _research.StartDataFeed();
    }

    public override void StopDataFeed()
    {
        _news.StopDataFeed();
        _research.StopDataFeed();
    }

    public override void MarketInitial(string market)
    {
        _news.MarketInitial(market);
        _research.MarketInitial(market);
    }

    public override void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Cancelling first makes a pending resolution see the cancellation and skip posting its
        // result.
        _resolveCts?.Cancel();
        _resolveCts?.Dispose();
        _news.Dispose();
        _research.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// As an async void method, it catches its own exceptions. A bad security, a null industry or a
    /// failed lookup all leave industryIndex as BadSecurity, and that is still pushed to both
    /// lists.
    /// </summary>
    private async void ResolveIndustry(Security security)
    {
        // Cancelling the previous source is what makes an older run that is still awaiting drop
        // its result.
        _resolveCts?.Cancel();
        _resolveCts?.Dispose();
        var cts = new CancellationTokenSource();
        _resolveCts = cts;
        Security industryIndex = Security.BadSecurity;
        if (!Security.IsNullOrBad(security))
        {
            try
            {
                var industry = await _industryService.ResolveAsync(security, cts.Token);
                industryIndex = industry?.Index ?? Security.BadSecurity;
            }
            catch (OperationCanceledException)
            {
                // Cancellation means a newer security or disposal has taken over, so nothing is
                // posted.
                return;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogWarn($"[StockIndustryNewsWidget] 所属行业查询失败: {ex.Message}");
            }
        }

        // A newer security or disposal makes this result stale.
        if (cts.IsCancellationRequested || _disposed)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            // Checked again because another security or disposal can arrive between Post and the
            // moment this callback runs.
            if (cts.IsCancellationRequested || _disposed)
            {
                return;
            }

            _news.security = industryIndex;
            _research.security = industryIndex;
        });
    }
}
