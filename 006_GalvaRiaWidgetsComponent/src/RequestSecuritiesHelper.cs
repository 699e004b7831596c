/*
 * Chooses which local securities a paint grid shows. When the columns are sortable and a sort
 * field is set outside the provider's local sort fields, a sorted set is requested and its reply,
 * via HandleSortedCollectionReplayData, also sets the scrollbar maximum to the reply's total.
 * Otherwise a page is cut from the unsorted list.
 */
using GalvaRia.Business.SecurityRequests;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Logging;
using GalvaRia.Model;

namespace GalvaRia.Widgets.Component;

internal static class RequestSecuritiesHelper
{
    internal static async Task<List<GalvaRia.Model.Security>> SetDisplaySecuritiesFromLocalAsync(
        ISecurityGrid securityGrid,
        IPaintGridOuterDataProvider dataProvider,
        SortArgs gridSortArgs)
    {
        if (securityGrid.LocalSecurities != null && securityGrid.LocalSecurities.Count > 0)
        {
            // Grids that don't implement ISecurityGridViewInterface count as unsortable, and a
            // FieldID of 0 also keeps the plain page.
            if (((securityGrid as ISecurityGridViewInterface)?.ColumnSortable ?? false) &&
                dataProvider.SortField.FieldID != 0 &&
                    !dataProvider.LocalSortFields.Contains(dataProvider.SortField))
            {
                return HandleSortedCollectionReplayData(
                        securityGrid,
                        await BlockSecurityRequestManager.GetSortLocalSecurities(securityGrid.LocalSecurities, gridSortArgs)
                    );
            }
            // Clamps the page so GetRange stays in bounds: with 10 local securities, begin 8 and
            // count 5, it takes min(2, 5) = 2 items. A begin past Count gives an empty page.
            return securityGrid.LocalSecurities.GetRange(
                            Math.Min(gridSortArgs.begin, securityGrid.LocalSecurities.Count),
                                Math.Max(0, Math.Min(securityGrid.LocalSecurities.Count - gridSortArgs.begin, gridSortArgs.count))
                        );
        }
        // A null or empty local list yields a warning and an empty result.
        LogHelper.Quote.LogWarn($"Show Local Securities error, count is zero!");
        return [];
    }

    internal static List<GalvaRia.Model.Security> HandleSortedCollectionReplayData(
        ISecurityGrid securityGrid,
        ISortedCollectionData replyData)
    {
        // A zero total or a null list returns empty and leaves the scrollbar untouched.
        if (replyData.total > 0 && replyData.securities != null)
        {
            (securityGrid as ISecurityGridScrollBar)
                ?.SetScrollbarMaxValue(replyData.total, false);
            return replyData.securities;
        }

        return [];
    }
}
