/*
 * Keeps news items de-duplicated and sorted newest first. Each added item gets an identity key,
 * and items whose key is already present are skipped. The rest are placed by a binary search on
 * publish time. Each placement is reported as an index and item pair so a view can mirror the
 * insertions.
 */
using System.Collections.Generic;

namespace GalvaRia.Widgets.News;

internal sealed class NewsCollection
{
    private readonly List<NewsItem> _items = [];
    private readonly HashSet<string> _identitySet = new(StringComparer.Ordinal);

    public IReadOnlyList<NewsItem> Items => _items;

    public int Count => _items.Count;

    public void Clear()
    {
        _items.Clear();
        _identitySet.Clear();
    }

    public List<NewsInsertResult> ReplaceRange(IEnumerable<NewsItem> items)
    {
        Clear();
        return AddRange(items);
    }

    public List<NewsInsertResult> AddRange(IEnumerable<NewsItem> items)
    {
        List<NewsInsertResult> inserted = [];

        foreach (NewsItem item in items)
        {
            string identity = BuildIdentity(item);
            // Duplicates are skipped, including repeats within the same batch; Clear empties this
            // set, so ReplaceRange starts with no known identities.
            if (!_identitySet.Add(identity))
                continue;

            int insertIndex = FindInsertIndex(item.PublishTime);
            _items.Insert(insertIndex, item);
            // The reported indexes hold only when applied in the returned order, since each insert
            // shifts the positions after it.
            inserted.Add(new NewsInsertResult(insertIndex, item));
        }

        return inserted;
    }

    /// <summary>
    /// Finds the first index whose item is strictly older, so equal times go after existing ones:
    /// for times 10, 8, 5 and a new 8, middle 1 (8 not older) moves left to 2, then middle 2 (5
    /// older) sets right to 2, giving index 2.
    /// </summary>
    private int FindInsertIndex(DateTime publishTime)
    {
        int left = 0;
        int right = _items.Count;

        while (left < right)
        {
            int middle = left + (right - left) / 2;
            if (_items[middle].PublishTime < publishTime)
                right = middle;
            else
                left = middle + 1;
        }

        return left;
    }

    /// <summary>
    /// Uses the id first, then the URL, then title plus publish ticks; the prefixes keep keys of
    /// different kinds from colliding.
    /// </summary>
    private static string BuildIdentity(NewsItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.Id))
            return $"id:{item.Id}";

        if (!string.IsNullOrWhiteSpace(item.Url))
            return $"url:{item.Url}";

        return $"title:{item.Title}|time:{item.PublishTime.Ticks}";
    }
}
