/*
 * Reports an order change by account suffix, contract code and contract type strings.
 */
namespace GalvaRia.Interface.Trade;

public interface ITradeOrderReportReporter
{
    void ReportOrderChanged(string tradeAccountSuffix, string contractCode, string contractType);
}
