/*
 * Runs the paged news queries for the controller. A reload or load-more sets a busy flag, swaps in
 * a fresh cancellation source that cancels the earlier one, and publishes a loading state. It then
 * awaits the service and either replaces or appends items. Only the request whose source is still
 * current clears the busy flags at the end, so a cancelled older request cannot end the loading
 * state of a newer one.
 */
using System.Threading;

namespace GalvaRia.Widgets.News;

internal sealed partial class NewsController
{
    /// <summary>
    /// Source for the request in flight, or null when there is none; it is replaced per request and
    /// is cancelled and disposed on security change, stop or dispose.
    /// </summary>
    private System.Threading.CancellationTokenSource? _requestCts;

    private bool _canLoadMore;

    private bool _isStarted;

    private bool _isReloading;

    private bool _isLoadingMore;

    private bool _isDisposed;

    /// <summary>
    /// 负责新闻分页、异步取消和并发刷新，页面只消费结果集合和状态。
    /// </summary>
    private async Task QueryPageAsync(bool isLoadMore)
    {
        if (_isDisposed || !_isStarted)
            return;

        if (isLoadMore)
        {
            // Load-more is refused while any query is running, so pages are fetched one at a time.
            if (_isReloading || _isLoadingMore || GalvaRia.Model.Security.IsNullOrBad(_security))
                return;

            _isLoadingMore = true;
        }
        else
        {
            if (_isReloading || _isLoadingMore)
                return;

            // With no valid security, reload clears the list at once without calling the service.
            if (GalvaRia.Model.Security.IsNullOrBad(_security))
            {
                _canLoadMore = false;
                Publish(replaceItems: true, []);
                return;
            }

            _page = 1;
            _isReloading = true;
        }

        CancellationTokenSource requestCts = ReplaceRequestCts();
        // _page holds the last page loaded, so load-more asks for the next one, while reload
        // always asks for page 1.
        int requestedPage = isLoadMore ? _page + 1 : 1;
        // Publishes the new busy flags so the view shows loading and hides load-more before the
        // await.
        Publish(replaceItems: false, []);

        try
        {
            NewsPageResult result = await _newsService.QueryAsync(_security, requestedPage, PageSize, requestCts.Token);

            // A request replaced or cancelled during the await drops its result.
            if (requestCts.IsCancellationRequested || _isDisposed)
                return;

            if (isLoadMore && result.IsSuccess)
            {
                // The page number advances only on success, so a failed load-more asks for the
                // same page again.
                _page = requestedPage;
            }

            ApplyResult(result, replaceItems: !isLoadMore);
        }
        catch (OperationCanceledException)
        {
            // 快速切合约、离开页面或面板关闭都会主动取消旧任务，取消结果不再作为错误状态展示。
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogError($"[NewsController] QueryPageAsync failed, security={_security}, page={requestedPage}, loadMore={isLoadMore}, error={exception}");
            ApplyResult(NewsPageResult.Failure("资讯加载失败。"), replaceItems: !isLoadMore);
        }
        finally
        {
            // When Stop or SetSecurity has nulled or replaced the source, those callers reset the
            // flags themselves.
            if (ReferenceEquals(_requestCts, requestCts))
            {
                _isReloading = false;
                _isLoadingMore = false;
                Publish(replaceItems: false, []);
            }
        }
    }

    /// <summary>
    /// The busy flags are still set here, so this publish reports load-more as off; the publish in
    /// the finally block turns it back on from _canLoadMore.
    /// </summary>
    private void ApplyResult(NewsPageResult result, bool replaceItems)
    {
        IReadOnlyList<NewsInsertResult> inserted = [];
        if (result.IsSuccess)
        {
            _canLoadMore = result.CanLoadMore;
            inserted = replaceItems
                ? _items.ReplaceRange(result.Items)
                : _items.AddRange(result.Items);
        }
        else
        {
            _canLoadMore = false;
        }

        Publish(replaceItems, inserted, result.IsSuccess ? null : result.ErrorMessage ?? "资讯加载失败。", result.IsSuccess ? result.CanLoadMore : false);
    }

    private CancellationTokenSource ReplaceRequestCts()
    {
        CancelPendingRequest();
        _requestCts = new CancellationTokenSource();
        return _requestCts;
    }

    private void CancelPendingRequest()
    {
        // The field is cleared before cancelling, and the source is disposed even if a
        // cancellation callback throws.
        CancellationTokenSource? cts = _requestCts;
        _requestCts = null;
        if (cts is null)
            return;

        try
        {
            cts.Cancel();
        }
        finally
        {
            cts.Dispose();
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_isDisposed, this);
    }
}
