/*
 * Observable list for the news view that swaps its whole contents with a single Reset notification
 * instead of one event per item.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace GalvaRia.Widgets.News;

internal sealed class NewsDisplayCollection : ObservableCollection<NewsDisplayItem>
{
    /// <summary>
    /// 一次上限资讯列表只广播一次 Reset，避免 ListBox 在 20+ 条文本项上逐条测量。
    /// </summary>
    public void ReplaceAll(IEnumerable<NewsDisplayItem> items)
    {
        // Throws if called from within a CollectionChanged handler, as other ObservableCollection
        // edits do.
        CheckReentrancy();
        Items.Clear();
        foreach (NewsDisplayItem item in items)
        {
            Items.Add(item);
        }

        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        // "Item[]" is the indexer name that bindings listen to.
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
