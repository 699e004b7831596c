/*
 * Defines the mark service the shell binds to: per-security number and color marks, sorting by
 * mark, and async setters and clearing.
 */
using GalvaRia.Model;
using GalvaRia.Model.QuoteMark;

namespace GalvaRia.Interface.QuoteMark;

/// <summary>
/// 行情标记替代的核心服务接口，保证壳层绑定和排序一致性。
/// </summary>
public interface IQuoteMarkService
{
    QuoteMarkModel GetMark(Security security);
    int GetNumberMark(Security security);
    int GetColorMark(Security security);
    bool HasAnyMark();
    bool HasAnyMark(Security security);
    List<Security> SortByMark(IEnumerable<Security> securities);
    /// <summary>
    /// markIndex is an int?, so null is an accepted value; each call applies to a whole collection
    /// of securities.
    /// </summary>
    Task SetNumberMarkAsync(IEnumerable<Security> securities, int? markIndex);
    Task SetColorMarkAsync(IEnumerable<Security> securities, int? markIndex);
    Task ClearMarkAsync(IEnumerable<Security> securities);
    event Action<Security>? QuoteMarkChanged;
    /// <summary>
    /// Unlike QuoteMarkChanged, this event carries no security, so handlers have to re-read marks
    /// through GetMark.
    /// </summary>
    event Action? QuoteMarksReloaded;
}
