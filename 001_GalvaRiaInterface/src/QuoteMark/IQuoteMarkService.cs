/*
 * Keeps a number mark and a colour mark for each security. Callers can read the marks, sort
 * securities by them, and set or clear them in bulk asynchronously. One event fires for a single
 * security's change and another for a full reload.
 */
using GalvaRia.Model;
using GalvaRia.Model.QuoteMark;

namespace GalvaRia.Interface.QuoteMark;

public interface IQuoteMarkService
{
    GalvaRia.Model.QuoteMark.QuoteMarkModel GetMark(Security security);
    Int32 GetNumberMark(Security security);
    Int32 GetColorMark(Security security);
    Boolean HasAnyMark();
    Boolean HasAnyMark(Security security);
    List<Security> SortByMark(IEnumerable<Security> securities);
    Task SetNumberMarkAsync(IEnumerable<Security> securities, Int32? markIndex);
    Task SetColorMarkAsync(IEnumerable<Security> securities, Int32? markIndex);
    Task ClearMarkAsync(IEnumerable<Security> securities);
    event Action<Security>? QuoteMarkChanged;
    event Action? QuoteMarksReloaded;
}
