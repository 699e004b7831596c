using GalvaRia.Model;

namespace GalvaRia.Interface.TradeLines;

/// <summary>
/// Each group chooses one effective account whose trade lines are drawn on the chart.
/// </summary>
public interface ITradeLineAccountScope
{
    /// <summary>
    /// 分组选择发生变动
    /// </summary>
    event Action<string>? Changed;

    /// <summary>
    /// 设置分组账户
    /// </summary>
    /// <param name="groupId"></param>
    /// <param name="account"></param>
    void SetGroupAccount(string groupId, BrokerAccount account);

    /// <summary>
    /// 清空分组账户交易线
    /// </summary>
    /// <param name="groupId"></param>
    void ClearGroup(string groupId);

    /// <summary>
    /// 获取分组账户
    /// </summary>
    /// <param name="groupId"></param>
    /// <returns></returns>
    string GetEffectiveAccountKey(string groupId);
}
