/*
 * Turns controller state into view updates. Each publish computes the status snapshot immediately
 * and posts the StateChanged call to the Avalonia UI thread at render priority. The item list sent
 * with it is the live collection, read when the posted call runs.
 */
using Avalonia.Threading;

namespace GalvaRia.Widgets.News;

internal sealed partial class NewsController
{
    /// <summary>事件回调统一回到 UI 线程消费：后台线程只组装不可变快照。</summary>
    public event Action<NewsViewUpdate>? StateChanged;

    private void Publish(
        bool replaceItems,
        IReadOnlyList<NewsInsertResult> insertedItems,
        string? statusOverride = null,
        bool? canLoadMoreOverride = null)
    {
        NewsViewState state = BuildState(statusOverride, canLoadMoreOverride);
        // 快照在任意线程构建即可；只有事件投递到 Avalonia 渲染优先级，避免重复订阅显示旧状态。
        Dispatcher.UIThread.Post(
            () => StateChanged?.Invoke(new NewsViewUpdate(state, replaceItems, _items.Items, insertedItems)),
            DispatcherPriority.Render);
    }

    private NewsViewState BuildState(string? statusOverride, bool? canLoadMoreOverride)
    {
        bool hasItems = _items.Count > 0;
        string statusMessage = statusOverride ?? GetDefaultStatusMessage(hasItems);
        bool effectiveCanLoadMore = canLoadMoreOverride ?? _canLoadMore;
        return new NewsViewState(
            statusMessage,
            effectiveCanLoadMore && !_isReloading && !_isLoadingMore,
            hasItems);
    }

    private string GetDefaultStatusMessage(bool hasItems)
    {
        // Checks run in order: no valid security, then load-more (no text), then reload, whose
        // text depends on whether items are already shown.
        if (GalvaRia.Model.Security.IsNullOrBad(_security))
            return "请选择合约。";

        if (_isLoadingMore)
            return string.Empty;

        if (_isReloading)
            return hasItems ? "刷新资讯中..." : "资讯加载中...";

        return !hasItems ? "暂无资讯。" : string.Empty;
    }
}
