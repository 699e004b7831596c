using GalvaRia.Logging;
using GalvaRia.Model;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace GalvaRia.TradeCenter.ConditionOrders;

/// <summary>内部条件单签约网关。</summary>
internal interface IConditionSignGateway
{
    /// <summary>获取用于调用条件单接口的用户视图。</summary>
    ConditionSignUser ResolveUser(BrokerAccount account);

    /// <summary>当前条件单签约用户号，可能为 null。</summary>
    string? CurrentUserId { get; }

    /// <summary>查询签约状态。</summary>
    Task<ResultInfo<ConditionSignStatus>> GetStatusAsync(ConditionSignUser user);

    /// <summary>确认签约。</summary>
    Task<ResultInfo> SignAsync(ConditionSignUser user, string answer, int intervalTime);

    /// <summary>绑定/解绑签约。</summary>
    Task<ResultInfo> BindAsync(ConditionSignUser user);
}
