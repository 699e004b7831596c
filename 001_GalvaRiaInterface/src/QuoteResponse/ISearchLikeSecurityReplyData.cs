/*
 * Fuzzy security search reply given as a plain list of securities.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

public interface ISearchLikeSecurityReplyData
{
    List<Security> securities { get; }
}
