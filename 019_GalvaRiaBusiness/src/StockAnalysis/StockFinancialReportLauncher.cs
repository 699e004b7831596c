using GalvaRia.Interface.Quote;
using GalvaRia.Model;

namespace GalvaRia.Business.StockAnalysis;

/// <summary>
/// Opens the illustrated financial report of one stock for one report date. No page address for
/// that report is defined in the client, so every call fails with the reason, and the widget shows
/// its "open failed" state.
/// </summary>
public sealed class StockFinancialReportLauncher : IStockFinancialReportLauncher
{
    public bool TryOpen(Security security, DateOnly reportDate, out string? error)
    {
        if (Security.IsNullOrBad(security))
        {
            error = "证券无效";
            return false;
        }

        error = $"财报图解页面地址未配置：{security} {reportDate:yyyy-MM-dd}";
        return false;
    }
}
