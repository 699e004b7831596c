/*
 * Picks a starting security from a sequence. The first candidate that Security.IsGood accepts is
 * returned through the out parameter; otherwise the result is Security.BadSecurity with false.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Selection;

/// <summary>
/// 初始证券选择辅助方法。
/// </summary>
public static class InitialSecuritySourceHelper
{
    /// <summary>
    /// 取集合中第一个可用证券；集合为 null 或没有可用证券时返回 false 并给出 BadSecurity。
    /// </summary>
    public static bool TryGetFirstAvailableSecurity(IEnumerable<Security?>? securities, out Security security)
    {
        if (securities != null)
        {
            foreach (Security? candidate in securities)
            {
                // Enumeration stops at the first accepted candidate, so later items are never
                // read.
                if (Security.IsGood(candidate))
                {
                    security = candidate!;
                    return true;
                }
            }
        }

        security = Security.BadSecurity;
        return false;
    }
}
