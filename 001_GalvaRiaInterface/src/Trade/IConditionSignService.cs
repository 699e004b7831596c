/*
 * Checks signing before a stop or condition order for a given scene and account and reports the
 * result as ResultInfo.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

public interface IConditionSignService
{
    /// <summary>
    /// 下单/止损单下单前门控。已签在础得本地覚書需再次签署时通过；未签/弹窗取消/签署失败时给出错误码。
    /// </summary>
    Task<ResultInfo> EnsureSignedAsync(ConditionSignScene scene, BrokerAccount account);

    /// <summary>
    /// 清除缓存，强制下次下单前重新获取覚書页面信息。
    /// </summary>
    void ResetCache();
}
