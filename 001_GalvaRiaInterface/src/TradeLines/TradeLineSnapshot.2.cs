using GalvaRia.Model.Models;

namespace GalvaRia.Interface.TradeLines;

/// <summary>
/// 表达P0交易线首版稳定可见字段的最小Avalonia快照，隔离真实订单、错误和采集来源差异。
/// </summary>
/// <remarks>
/// 构造该快照只做值演算，不访问账户客户端，也不会发起下单、撤单或交易线管理请求。
/// </remarks>
public sealed record TradeLineSnapshot(
    TradeLineKind Kind,
    string Security,
    double Price,
    string AccountKey = "",
    int Quantity = 0,
    string DirectionText = "",
    double? ProfitLoss = null,
    string InstanceKey = "",
    DateTime ModifiedAt = default,
    DateTime CreatedAt = default,
    bool IsSimulatedAccount = false,
    bool? TriggerRising = null,    // 仅条件单使用,指示当前是上涨还是下跌
    string ExecutionStyleText = "",
    string ActionText = "");
