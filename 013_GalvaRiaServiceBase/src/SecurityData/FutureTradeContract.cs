namespace GalvaRia.ServiceBase.SecurityData;

/// <summary>
/// 交易合约信息，WebFuturesPlatformQuotesUrl 返回的 data 项
/// </summary>
public class FutureTradeContract
{
    /// <summary>
    /// 合约代码；郑商所合约读入后改为交易代码
    /// </summary>
    public string ContractCode { get; set; } = string.Empty;

    /// <summary>
    /// 交易所代码，如 CZCE
    /// </summary>
    public string MarketCode { get; set; } = string.Empty;
}
