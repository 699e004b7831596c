using GalvaRia.Model.Models;

namespace GalvaRia.Interface.TradeLines;

/// <summary>
/// 根据业务订单信息生成轻量级 K 线交易线的展示快照。
/// </summary>
/// <param name="OwnerId">交易线所属的源标识（订单号或策略ID）。</param>
/// <param name="Security">证券代码。</param>
/// <param name="Price">触发价格（如委托价或追踪止盈价）。</param>
public sealed record TradeOrderPreview(
    string OwnerId,
    string Security,
    double Price);
