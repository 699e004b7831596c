/*
 * Returns true only when the market falls in one of four futures Level2 groups and the user holds
 * that group's flag.
 */
using GalvaRia.Interface.Auth;
using GalvaRia.Model;

namespace GalvaRia.ServiceBase.MarketData;

/// <summary>
/// 用户权限扩展方法：按市场判断期货Level2权限
/// </summary>
public static class UserPermissionMarketExtensions
{
    /// <summary>
    /// 根据市场类型判断是否具备期货Level2权限
    /// </summary>
    public static bool HasFuturesLevel2Permission(this IUserPermission userPermission, Market market)
    {
        // Checks stop at the first matching pair; every other case reaches false.
        if (market.IsDaLianFutureLevel2Market() && userPermission.IsDLFutureLevel2)
            return true;

        if (market.IsZhengZhouFutureLevel2Market() && userPermission.IsZZFutureLevel2)
            return true;

        if (market.IsGuangZhouFutureLevel2Market() && userPermission.IsGZFutureLevel2)
            return true;

        if (market.IsIndexFutureLevel2Market() && userPermission.IsIndexFutureLevel2)
            return true;

        return false;
    }
}
