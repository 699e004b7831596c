/*
 * Loads every member security of a sector through a caller-supplied paged quote request, and
 * offers ordering and text filtering for that member list. LoadAsync reads the total from a first
 * reply and keeps requesting from the current offset until the offset reaches that total. It
 * throws InvalidOperationException when a page fails, is empty, changes the total or adds nothing
 * new.
 */
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Product.Pages;

internal static class HushenjingSectorMembers
{
    internal static async Task<List<Security>> LoadAsync(
        Func<int, int, QuoteField, SortOrder, Task<ISortedCollectionData?>> request,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The first call passes offset 0 and count 0; its total drives the loop below.
        ISortedCollectionData? related = await request(
                0, 0, QuoteFields.full_code, SortOrder.Ascending)
            .WaitAsync(token);
        token.ThrowIfCancellationRequested();
        // IsBad != false also catches a null reply.
        if (related?.IsBad != false) throw new InvalidOperationException("板块成分请求失败");
        List<Security>? first = related.securities;
        if (first is null || first.Count <= 0)
        {
            if (related.total > 0) throw new InvalidOperationException("板块成分未完整返回");
            return [];
        }
        List<Security> members = first.Distinct().ToList();
        int offset = first.Count;
        // Example: with a total of 120 and 50 on the first page, the next request is offset 50,
        // count 70; the offset advances by page size even when entries were duplicates.
        while (offset < related.total)
        {
            token.ThrowIfCancellationRequested();
            ISortedCollectionData? page = await request(
                    offset, related.total - offset, QuoteFields.full_code, SortOrder.Ascending)
                .WaitAsync(token);
            token.ThrowIfCancellationRequested();
            if (page?.IsBad != false || page.securities is not { Count: > 0 } securities)
                throw new InvalidOperationException("板块成分未完整返回");
            if (page.total != related.total) throw new InvalidOperationException("板块成分分页总数已变化");
            int before = members.Count;
            members = members.Concat(securities).Distinct().ToList();
            // Without this check, a page that repeats known securities would loop forever.
            if (members.Count == before) throw new InvalidOperationException("板块成分分页未前进");
            offset += securities.Count;
        }
        // Duplicates can leave fewer distinct members than the reported total.
        if (related.total > members.Count) throw new InvalidOperationException("板块成分数量不完整");
        token.ThrowIfCancellationRequested();
        return members;
    }

    /// <summary>
    /// Missing or non-finite changes sort last, and ties keep input order.
    /// </summary>
    internal static List<Security> OrderByChange(
        IEnumerable<Security> members,
        IReadOnlyDictionary<Security, double> changes)
        => members.OrderByDescending(security =>
                changes.TryGetValue(security, out double value) && double.IsFinite(value)
                    ? value : double.NegativeInfinity)
            .ToList();

    /// <summary>
    /// Empty text keeps every member; unnamed members can match only by code.
    /// </summary>
    internal static List<Security> Filter(
        IEnumerable<Security> members,
        IReadOnlyDictionary<Security, string> names,
        string text)
        => members.Where(security => text.Length == 0
                || security.Code.ToString().Contains(text, StringComparison.OrdinalIgnoreCase)
                || names.TryGetValue(security, out string? name) && name.Contains(
                    text, StringComparison.OrdinalIgnoreCase))
            .ToList();
}
