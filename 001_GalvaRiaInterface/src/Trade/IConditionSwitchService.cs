using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// 覚書信服务情报的启用判定服务。
/// 提供条件单 / 反向条件单 / 反建一条 / 期权 / 移动平均先物 / 自动止损下单的能力判定。
/// 不作映射，单纯取布尔。
/// </summary>
public interface IConditionSwitchService
{
    /// <summary>
    /// 默认覚書信服务 结果格式：数组，内容为条件名。
    /// 按账户平台映射到 CompanyId 后调用覚書服务，未注册账号仅返回 null（不抛出异常）。
    /// </summary>
    Task<ResultInfo<List<string>>> SupportCondition(string companyId, Counter counter, BrokerAccount account);

    /// <summary>
    /// 是否支持条件单（覚書位图, ConditionBmp[0]==0x31 时为 true）。
    /// </summary>
    bool SupportCondiOrder(BrokerAccount account);

    /// <summary>
    /// 是否可用止损单（Condition）。默认与 SupportCondiOrder 一致，若未来出现差异可在此改造。
    /// </summary>
    bool CanUseStopOrder(BrokerAccount account);

    /// <summary>
    /// 是否支持反向条件单（Condition, ConditionBmp[1]==0x31）。
    /// </summary>
    bool SupportReverseCondiOrder(BrokerAccount account);

    /// <summary>
    /// 是否支持反建一条（Condition, ConditionBmp[23]==0x31）。
    /// </summary>
    bool SupportReposition(BrokerAccount account);

    /// <summary>
    /// 是否支持期权（Condition, ConditionBmp[27]==0x31）。
    /// </summary>
    bool SupportOption(BrokerAccount account);

    /// <summary>
    /// 是否支持系列期权（Condition, ConditionBmp[28]==0x31）。
    /// </summary>
    bool SupportSerialOption(BrokerAccount account);

    /// <summary>
    /// 是否支持移动平均先物（Condition, ConditionBmp[22]==0x31）。
    /// </summary>
    bool SupportMaFutures(BrokerAccount account);

    /// <summary>
    /// 是否支持自动止损下单（Condition, ConditionBmp[51]==0x31）。
    /// </summary>
    bool SupportAutoStop(BrokerAccount account);

    /// <summary>
    /// 根据 Condition 总闸 + Zzz 单字符索引判定单条新规条件开关。
    /// 条件不成立不隐藏，只返回 false，由 Condition 总闸决定是否展示。
    /// </summary>
    bool SupportCreate(BrokerAccount account, ICodeF code);

    /// <summary>
    /// 获取当前由条件请求服务管理的交易账户。
    /// </summary>
    IReadOnlyList<BrokerAccount> GetSupportCondiOrders();

    /// <summary>
    /// 移除管理指定交易账户。
    /// </summary>
    void RemoveAccount(BrokerAccount account);
}
