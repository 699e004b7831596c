/*
 * Extension that says whether a user has level-2 futures quotes for a market. It is true only when
 * the market belongs to one of four level-2 groups and the matching permission flag is set.
 */
using GalvaRia.Model;
using GalvaRia.Interface.Auth;

namespace GalvaRia.ServiceBase.MarketData;

/// <summary>
/// 规则：
/// 对市场权限的判断，原则是不要因权限判断导致后续业务无权限可用
/// 故未设置相应权限时则不按无权限处理
/// 增加新权限时需要对应规则以免带到后续使用
/// </summary>
public static class UserPermissionMarketExtensions
{
    /// <summary>
    /// 判断用户是否具有Lv2行情权限
    /// </summary>
    /// <param name="userPermission">授权对象</param>
    /// <param name="market">市场</param>
    /// <returns>返回true时，表示拥有Lv2权限，否则属于无Lv2权限或者无权限</returns>
    public static bool HasFuturesLevel2Permission(this IUserPermission userPermission, Market market)
    {
        // Each market group is paired with its own flag. A market outside all four groups returns
        // false whatever flags are set.
        return (market.IsDaLianFutureLevel2Market() && userPermission.IsDLFutureLevel2)
            || (market.IsZhengZhouFutureLevel2Market() && userPermission.IsZZFutureLevel2)
            || (market.IsGuangZhouFutureLevel2Market() && userPermission.IsGZFutureLevel2)
            || (market.IsIndexFutureLevel2Market() && userPermission.IsIndexFutureLevel2);
    }
}
