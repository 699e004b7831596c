/*
 * Loads one security's news page by page through INewsService and keeps the results in
 * NewsCollection. NewsCollection holds items newest first, skips duplicates by an identity string
 * and reports where each new item was inserted. NewsController keeps the started, reloading and
 * loading-more flags, one CancellationTokenSource for the request in flight, and a security
 * version counter. Each state change ends in Publish, which posts a NewsViewUpdate to the Avalonia
 * UI thread. That update is dropped if the controller was disposed or the version changed
 * meanwhile. No query runs until Start has been called. After that, SetSecurity resets the list
 * and reloads.
 */
using GalvaRia.Model;

namespace GalvaRia.Widgets.News;

/// <summary>
/// 资讯分页临时集合。
/// 按发布时间从新到旧维护列表顺序，并通过多字段身份保证资讯项唯一；
/// 本集合仅用于分页临时存储，不参与界面或组件持久化配置。
/// </summary>
internal sealed class NewsCollection
{
    /// <summary>当前资讯项列表，按发布时间从新到旧排序。</summary>
    public IReadOnlyList<NewsItem> Items => _items;

    /// <summary>当前资讯项数量。</summary>
    public int Count => _items.Count;

    /// <summary>清空所有资讯项和唯一性索引。</summary>
    public void Clear()
    {
        // The list and the identity set are cleared together. Otherwise identities of removed
        // items would keep blocking those items from being added again.
        _items.Clear();
        _identitySet.Clear();
    }

    /// <summary>用首轮分页结果按顺序替换当前资讯；重复项按首次出现保留。</summary>
    public List<NewsInsertResult> ReplaceRange(IEnumerable<NewsItem> items)
    {
        // Clearing first means nothing from earlier pages counts as a duplicate. Only repeats
        // within the new batch are skipped.
        Clear();
        return AddRange(items);
    }

    /// <summary>
    /// 批量添加资讯项。
    /// 跳过与已有资讯项身份重复的项，并按发布时间顺序插入有序位置。
    /// </summary>
    public List<NewsInsertResult> AddRange(IEnumerable<NewsItem> items)
    {
        var insertedItems = new List<NewsInsertResult>();

        // The identity set fills as the loop runs, so a repeat inside the same batch is also
        // skipped and the first occurrence wins.
        foreach (var item in items)
        {
            var identity = BuildIdentity(item);

            if (!_identitySet.Add(identity))
            {
                continue;
            }

            // Each index is computed against the list as it stands at that moment. A later, newer
            // item in the same batch can shift an earlier one down. Replaying the results in order
            // reproduces the final list.
            var insertIndex = FindInsertIndex(item.PublishTime);
            _items.Insert(insertIndex, item);
            insertedItems.Add(new NewsInsertResult(insertIndex, item));
        }

        return insertedItems;
    }

    /// <summary>
    /// 查找资讯项应插入的索引位置。
    /// 列表按时间倒序排列，并兼容相等时间的情况。
    /// </summary>
    private int FindInsertIndex(DateTime publishTime)
    {
        // This is an upper-bound binary search. The new item goes after every item whose time is
        // equal or newer. An empty list returns 0. For example, with times [10:05, 10:00, 10:00,
        // 9:55] and a new item at 10:00: mid=2 is not older, so left=3. Then mid=3 is older, so
        // right=3. The result is index 3, after both equal items.
        var left = 0;
        var right = _items.Count;

        while (left < right)
        {
            // Written as left + (right - left) / 2 so the midpoint cannot overflow.
            var middleIndex = left + (right - left) / 2;

            if (_items[middleIndex].PublishTime < publishTime)
            {
                right = middleIndex;
            }
            else
            {
                left = middleIndex + 1;
            }
        }

        return left;
    }

    /// <summary>
    /// 构建资讯项身份标识。
    /// 优先使用资讯 ID，其次使用 URL，最后使用标题与发布时间的组合。
    /// </summary>
    private static string BuildIdentity(NewsItem item)
    {
        // A whitespace-only id or URL counts as missing. The "id:" and "url:" prefixes keep an id
        // and a URL with the same text from matching each other.
        if (!string.IsNullOrWhiteSpace(item.Id))
        {
            return "id:" + item.Id;
        }

        if (!string.IsNullOrWhiteSpace(item.Url))
        {
            return "url:" + item.Url;
        }

        // Items without an id or URL that share a title and the exact same publish time are
        // treated as one item.
        return $"title:{item.Title}|time:{item.PublishTime.Ticks}";
    }

    /// <summary>资讯项列表，顺序为发布时间从新到旧。</summary>
    private readonly List<NewsItem> _items = [];

    /// <summary>资讯唯一性索引，用于快速判断资讯项是否已经存在。</summary>
    private readonly HashSet<string> _identitySet = new(StringComparer.Ordinal);
}

/// <summary>在资讯集合中的插入结果。</summary>
internal sealed record NewsInsertResult(
    int Index,
    NewsItem Item
);

/// <summary>管理单个品种资讯的重载、停止、市场初始化补载和滚动加载的生命周期。</summary>
internal sealed class NewsController : IDisposable
{
    /// <summary>
    /// Each request, whether first page or load-more, asks for this many items.
    /// </summary>
    private const int PageSize = 20;
    private readonly INewsService _newsService;

    /// <summary>通知界面状态变更的事件。    </summary>
    public event Action<NewsViewUpdate>? StateChanged;

    private readonly NewsCollection _items = new();

    /// <summary>当前使用的证券品种。          </summary>
    public Security Security => _security;
    /// <summary>
    /// Starts as BadSecurity. Until a real security is set, a reload only publishes the prompt to
    /// pick a contract.
    /// </summary>
    private Security _security = Security.BadSecurity;

    /// <summary>
    /// The last page loaded successfully. A load-more asks for _page + 1.
    /// </summary>
    private int _page = 1;
    private CancellationTokenSource? _requestCts;
    /// <summary>
    /// The continuation from the last accepted page. It is sent back only on load-more requests.
    /// </summary>
    private NewsContinuation? _continuation;
    private bool _canLoadMore;
    private bool _isStarted;
    private bool _isReloading;
    private bool _isLoadingMore;
    private bool _isDisposed;

    private string? _errorMessage;

    /// <summary>当前搜索条件下的错误提示信息。</summary>
    public string? ErrorMessage => _errorMessage;
    /// <summary>
    /// Records whether the last failure was a load-more, so RetryAsync repeats the same kind of
    /// request.
    /// </summary>
    private bool _retryLoadMore;
    /// <summary>
    /// Bumped by SetSecurity and Stop. Publish captures it, and the posted callback drops updates
    /// queued before a bump.
    /// </summary>
    private int _securityVersion;

    /// <summary>初始化资讯服务。</summary>
    public NewsController(INewsService newsService)
    {
        _newsService = newsService ?? throw new ArgumentNullException(nameof(newsService));
    }

    /// <summary>重试上次失败的请求。</summary>
    public Task RetryAsync() => QueryPageAsync(_retryLoadMore);

    /// <summary>切换品种，清空既有列表并按需刷新。</summary>
    public void SetSecurity(Security security)
    {
        ThrowIfDisposed();

        // Setting the same security again does nothing and does not reload.
        if (_security == security)
        {
            return;
        }
        _securityVersion++;

        _errorMessage = null;
        _security = security;
        _page = 1;
        _continuation = null;
        // Cancelling clears _requestCts. An in-flight request for the old security then fails its
        // reference check after the await and is discarded.
        CancelPendingRequest();
        // The flags are reset here because the cancelled request's finally block skips them once
        // its token source is no longer current.
        _isReloading = false;
        _isLoadingMore = false;
        _canLoadMore = false;
        _items.Clear();

        // With replaceItems set, the UI receives an empty copy and resets its list.
        Publish(replaceItems: true);

        if (_isStarted)
        {
            // Fire and forget. QueryPageAsync catches its own failures.
            _ = ReloadAsync();
        }
    }

    /// <summary>启动加载。                    </summary>
    public void Start()
    {
        ThrowIfDisposed();

        if (_isStarted)
        {
            return;
        }

        _isStarted = true;
        _ = ReloadAsync();
    }

    /// <summary>阻止加载并取消尚在进行的请求。</summary>
    public void Stop()
    {
        if (_isDisposed)
        {
            return;
        }

        // The version bump drops updates already queued. The Publish that follows posts the
        // stopped state under the new version.
        _securityVersion++;
        _isStarted = false;
        CancelPendingRequest();
        _isReloading = false;
        _isLoadingMore = false;

        Publish();
    }

    /// <summary>市场就绪后为当前品种重新加载首页并替换现有列表。  </summary>
    public void OnMarketInitial(string market)
    {
        // Ignored while stopped or without a valid security.
        if (!_isStarted || Security.IsNullOrBad(_security))
        {
            return;
        }

        if (_security.Market.IsMatchMainMarketName(market))
        {
            // replaceExisting forces the result to replace a non-empty list. If any request is
            // already running, QueryPageAsync returns at once and this refresh is dropped, not
            // queued.
            _ = QueryPageAsync(isLoadMore: false, replaceExisting: true);
        }
    }

    /// <summary>重新从第一页加载，不进入加载更多状态。</summary>
    public Task ReloadAsync() => QueryPageAsync(isLoadMore: false);

    /// <summary>加载下一页资讯。</summary>
    public Task LoadMoreAsync() => QueryPageAsync(isLoadMore: true);

    /// <summary>取消进行中的请求并释放资源。  </summary>
    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        CancelPendingRequest();
        StateChanged = null;

        GC.SuppressFinalize(this);
    }

    /// <summary>提交首屏、刷新或追加请求并在结束后统一发布状态。</summary>
    private async Task QueryPageAsync(bool isLoadMore, bool replaceExisting = false)
    {
        // Every entry point goes through this check, so nothing is requested before Start or after
        // Stop or Dispose.
        if (_isDisposed || !_isStarted)
        {
            return;
        }

        if (isLoadMore)
        {
            // A load-more is refused while any request runs, when the last page reported no more
            // items, or without a valid security.
            if (_isReloading || _isLoadingMore || !_canLoadMore || Security.IsNullOrBad(_security))
            {
                return;
            }
            _isLoadingMore = true;
        }
        else
        {
            // A reload is also refused while a load-more runs. It is not queued for later.
            if (_isReloading || _isLoadingMore)
            {
                return;
            }

            // With no valid security there is nothing to request. Paging is switched off and an
            // empty replacement is published.
            if (Security.IsNullOrBad(_security))
            {
                _canLoadMore = false;
                Publish(replaceItems: true);
                return;
            }

            _isReloading = true;
        }

        _errorMessage = null;
        // The guards above mean no request is normally in flight here. The new source becomes the
        // identity this request checks against later.
        var requestCts = ReplaceRequestCts();
        // 追加页码仅在请求成功后提交。
        var requestedPage = isLoadMore ? _page + 1 : 1;
        // Published before the await so the UI shows the loading state, for example "资讯加载中..."
        // when the list is empty.
        Publish();

        try
        {
            // ConfigureAwait(true) resumes on the captured synchronization context before the
            // controller's fields are touched.
            var result = await _newsService.QueryAsync(
                _security,
                requestedPage,
                PageSize,
                requestCts.Token,
                continuation: isLoadMore ? _continuation : null).ConfigureAwait(true);

            // The result is stale if its token was cancelled, the controller was disposed, or
            // another request has replaced _requestCts. It is discarded without changing state.
            if (requestCts.IsCancellationRequested || _isDisposed || !ReferenceEquals(_requestCts, requestCts))
            {
                return;
            }

            // The page number advances only on a successful load-more. A failure keeps _page, so a
            // retry asks for the same page.
            if (result.IsSuccess && isLoadMore)
            {
                _page = requestedPage;
            }
            ApplyResult(result, isLoadMore, replaceExisting);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Logging.LogHelper.Quote.LogError($"[NewsController] QueryPageAsync failed, security={_security}, page={requestedPage}, loadMore={isLoadMore}, error={exception}");
            // The same staleness test applies before a failure is reported.
            if (!requestCts.IsCancellationRequested && !_isDisposed && ReferenceEquals(_requestCts, requestCts))
            {
                ApplyResult(NewsPageResult.Failure("资讯加载失败。"), isLoadMore, replaceExisting);
            }
        }
        finally
        {
            // Only the request that is still current clears the busy flags and publishes. A
            // superseded request leaves them to the request that replaced it.
            if (ReferenceEquals(_requestCts, requestCts))
            {
                _isReloading = false;
                _isLoadingMore = false;
                Publish();
            }
        }
    }

    /// <summary>
    /// 将当前的查询结果合并到临时列表中。
    /// 要求替换或列表为空时，替换现有列表。
    /// </summary>
    private void ApplyResult(NewsPageResult result, bool isLoadMore, bool replaceExisting)
    {
        IReadOnlyList<NewsInsertResult> insertedItems = [];
        var replaceItems = false;

        // On failure the list, page and continuation stay as they were. Only the error text and
        // the retry kind change.
        if (result.IsSuccess)
        {
            _errorMessage = null;
            if (isLoadMore)
            {
                // A load-more takes its continuation and its more-items flag from the page just
                // received.
                _continuation = result.Continuation;
                _canLoadMore = result.CanLoadMore;
                insertedItems = _items.AddRange(result.Items);
            }
            else if (replaceExisting || _items.Count == 0)
            {
                // A forced replace, or a first load into an empty list, resets to page 1. It marks
                // replaceItems so the UI rebuilds its whole list.
                _continuation = result.Continuation;
                _canLoadMore = result.CanLoadMore;
                _page = 1;
                insertedItems = _items.ReplaceRange(result.Items);
                replaceItems = true;
            }
            else
            {
                // A refresh into a non-empty list merges page 1 into what is loaded. Paging state
                // is adopted only while still on page 1. For example, after pages 1–3 are loaded
                // (_page=3), a refresh adds any new items and the next load-more still asks for
                // page 4.
                if (_page == 1)
                {
                    _continuation = result.Continuation;
                    _canLoadMore = result.CanLoadMore;
                }
                insertedItems = _items.AddRange(result.Items);
            }
        }
        else
        {
            _retryLoadMore = isLoadMore;
            // 分页请求失败只影响追加动作；已加载资讯仍可继续展示。
            _errorMessage = isLoadMore
                ? "加载失败，可重试。"
                : _items.Count > 0 ? "刷新失败，可重试。" : "资讯加载失败，可重试。";
        }

        Publish(replaceItems, insertedItems);
    }

    /// <summary>在 UI 线程将最新的临时列表和界面状态发送给界面。</summary>
    private void Publish(
        bool replaceItems = false,
        IReadOnlyList<NewsInsertResult>? insertedItems = null)
    {
        var state = BuildState();
        var securityVersion = _securityVersion;
        // A replace sends a copy of the list. Otherwise the collection's live view is passed, so
        // the handler sees the list as it stands when it runs.
        IReadOnlyList<NewsItem> items = replaceItems
            ? new List<NewsItem>(_items.Items)
            : _items.Items;

        // The state and version are captured before posting. The callback compares the captured
        // version with the current one.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (!_isDisposed && securityVersion == _securityVersion)
            {
                StateChanged?.Invoke(new NewsViewUpdate(
                    state,
                    replaceItems,
                    items,
                    insertedItems ?? []));
            }
        }, Avalonia.Threading.DispatcherPriority.Render);
    }

    /// <summary>根据当前参数、数据和请求状态生成界面状态。</summary>
    private NewsViewState BuildState()
    {
        var hasItems = _items.Count > 0;

        return new NewsViewState(
            _errorMessage ?? GetDefaultStatusMessage(hasItems),
            CanLoadMore: _isStarted && _canLoadMore && !_isReloading && !_isLoadingMore,
            HasItems: hasItems
        );
    }

    /// <summary>根据当前所处的状态计算默认状态文本。</summary>
    private string GetDefaultStatusMessage(bool hasItems)
    {
        // The checks run in order: an invalid security shows its prompt first. During a load-more
        // no text is shown. During a reload text appears only when the list is empty.
        if (Security.IsNullOrBad(_security))
        {
            return "请选择合约。";
        }

        if (_isLoadingMore)
        {
            return string.Empty;
        }

        if (_isReloading)
        {
            return hasItems ? string.Empty : "资讯加载中...";
        }

        return hasItems ? string.Empty : "暂无资讯。";
    }

    /// <summary>
    /// 取消当前未完成的资讯查询并创建新的取消令牌源。
    /// 返回新的取消令牌源，供本次资讯查询使用。
    /// </summary>
    private CancellationTokenSource ReplaceRequestCts()
    {
        CancelPendingRequest();

        _requestCts = new CancellationTokenSource();
        return _requestCts;
    }

    /// <summary>取消当前未完成的资讯查询。</summary>
    private void CancelPendingRequest()
    {
        var requestCts = _requestCts;
        // _requestCts is cleared before cancelling, so the in-flight request's reference checks
        // fail even if cancellation is not observed.
        _requestCts = null;

        if (requestCts is null)
        {
            return;
        }

        try
        {
            requestCts.Cancel();
        }
        finally
        {
            requestCts.Dispose();
        }
    }

    /// <summary>已释放后继续调用视为编程错误，立即暴露。 </summary>
    private void ThrowIfDisposed()
    {
        // Throws ObjectDisposedException when called after Dispose. Stop instead returns quietly.
        ObjectDisposedException.ThrowIf(_isDisposed, this);
    }
}
