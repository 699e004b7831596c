using System.Threading.Tasks;
using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// 持仓方面的 操作
/// </summary>
public interface IPositionService
{
    /// <summary>
    /// 品种一键平仓
    /// </summary>
    /// <param name="symbol">品种</param>
    /// <param name="account">交易账户</param>
    /// <param name="hedgeFlag">套保标志</param>
    Task<ResultInfo> CloseBySymbolAsync(string symbol, BrokerAccount account, HedgeFlag hedgeFlag = HedgeFlag.Speculation);

    /// <summary>
    /// 平仓
    /// </summary>
    /// <param name="position">持仓信息</param>
    /// <param name="percent">平仓百分比 1 = 全平</param>
    /// <param name="orderType">委托类型</param>
    /// <param name="price">委托价 不传或者价格小于0 认定为 缺省值</param>
    Task<ResultInfo> ClosePositionAsync(PositionInfo position, double percent, OrderType orderType, double price = double.NaN);

    /// <summary>
    /// 上期所平仓接口
    /// </summary>
    /// <param name="position">持仓</param>
    /// <param name="orderType">委托类型</param>
    /// <param name="price">委托价 不传或者价格小于0 认定为 缺省值</param>
    Task<ResultInfo> CloseSHFEPositionAsync(PositionInfo position, OrderType orderType, double price = double.NaN);

}
