namespace GalvaRia.Interface.Trade;

/// <summary>
/// 委托单变化上报接口
/// </summary>
public interface ITradeOrderReportReporter
{
    /// <summary>
    /// 上报委托单变化
    /// </summary>
    /// <param name="tradeAccountSuffix">交易账户后四位</param>
    /// <param name="contractCode">合约代码</param>
    /// <param name="contractType">合约类型</param>
    void ReportOrderChanged(string tradeAccountSuffix, string contractCode, string contractType);
}
