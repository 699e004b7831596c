/*
 * An observable news list that swaps in all of its items at once and raises a single Reset
 * notification instead of one per item.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace GalvaRia.Widgets.News;

/// <summary>
/// 资讯展示集合，支持以单次重置通知批量替换全部资讯，以便统一刷新 UI。
/// </summary>
internal sealed class NewsDisplayCollection : ObservableCollection<NewsDisplayItem>
{
    /// <summary>将列表替换为给定项（单次重置通知）。</summary>
    public void ReplaceAll(IEnumerable<NewsDisplayItem> items)
    {
        CheckReentrancy();
        // Writing to the protected Items list raises no per-item events. The three notifications
        // below are the only ones sent.
        Items.Clear();
        foreach (var item in items)
        {
            Items.Add(item);
        }
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(
            NotifyCollectionChangedAction.Reset));
    }
}
