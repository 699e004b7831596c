/*
 * Binds the news feed to one security and drives its lifecycle. Changing security cancels any
 * query, clears the items and publishes an empty list, then reloads if started. Start begins
 * loading. Stop cancels work but keeps the current items. A market initial event for the bound
 * security's main market triggers a reload. After Dispose, later calls throw or do nothing.
 */
using GalvaRia.Business;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase;

namespace GalvaRia.Widgets.News;

/// <summary>
/// 资讯控制器负责合约绑定、分页状态、加载、并发隔离和空状态判断。
/// </summary>
internal sealed partial class NewsController(INewsService newsService) : IDisposable
{
    private const int PageSize = 20;

    private readonly INewsService _newsService = newsService ?? throw new ArgumentNullException(nameof(newsService));

    private readonly NewsCollection _items = new();

    private Security _security = Security.BadSecurity;

    /// <summary>
    /// Last page loaded successfully; reset to 1 on reload or security change.
    /// </summary>
    private int _page = 1;

    public Security Security => _security;

    public void SetSecurity(Security security)
    {
        ThrowIfDisposed();
        if (_security == security)
            return;

        _security = security;
        _page = 1;
        CancelPendingRequest();
        // Flags are reset here because the cancelled query's finally block no longer matches the
        // current source and leaves them alone.
        _isReloading = false;
        _isLoadingMore = false;
        _canLoadMore = false;
        _items.Clear();
        Publish(replaceItems: true, []);

        if (_isStarted)
            _ = ReloadAsync();
    }

    public void Start()
    {
        ThrowIfDisposed();
        if (_isStarted)
            return;

        _isStarted = true;
        _ = ReloadAsync();
    }

    public void Stop()
    {
        if (_isDisposed)
            return;

        _isStarted = false;
        CancelPendingRequest();
        _isReloading = false;
        _isLoadingMore = false;
        _canLoadMore = false;
        Publish(replaceItems: false, []);
    }

    public void OnMarketInitial(string market)
    {
        if (!_isStarted || GalvaRia.Model.Security.IsNullOrBad(_security))
            return;

        // Only a market event matching the bound security's main market reloads the feed.
        if (_security.Market.IsMatchMainMarketName(market))
            _ = ReloadAsync();
    }

    public Task ReloadAsync() => QueryPageAsync(isLoadMore: false);

    public Task LoadMoreAsync() => QueryPageAsync(isLoadMore: true);

    public void Dispose()
    {
        if (_isDisposed)
            return;

        _isDisposed = true;
        CancelPendingRequest();
        // Dropping subscribers means updates already posted to the UI thread invoke nothing.
        StateChanged = null;
        GC.SuppressFinalize(this);
    }
}
