/*
 * Tries to open a security's report for a date, passing failure text through error.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Quote;

public interface IStockFinancialReportLauncher
{
    bool TryOpen(Security security, DateOnly reportDate, out string? error);
}
