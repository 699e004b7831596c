/*
 * Scripted table operations addressed by code, market and field names. Each Try method reports
 * whether the action applied.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.SecurityPaintGrid;

public interface IQuoteTableActions
{
    int ScrollPages(int pages);
    bool TryNavigateRow(string code, string market, bool focus);
    bool TrySortColumn(string field, bool ascending);
    bool TrySetColumnWidth(string field, int width);
}
