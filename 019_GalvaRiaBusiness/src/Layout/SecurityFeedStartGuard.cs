/*
 * Lets many callers try to start the feed for a security while only one start goes ahead.
 * TryBeginStart admits a request and stamps it with a new version; the caller then passes that
 * version to IsRequestStillCurrent, MarkStartSucceeded and EndStart, which act only while no newer
 * request or Reset has moved the counter.
 */
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using System.Threading;

namespace GalvaRia.Business.Layout;

/// <summary>
/// 看行情/新闻等数据窗口首次 OnSecurityChanged 与按固定频率定时器补发时，
/// 会有多条路径在「极短间隔内」调用到同一只证券的 StartFeed，若只做「已启动则跳过」
/// 仍可能并发进入 StartFeed。用「改证券置版本 → 激活/补发只接受当前版本」收口，
/// 同一只票只会有一次实际 StartFeed。
/// </summary>
public sealed class SecurityFeedStartGuard
{
    /// <summary>
    /// Increased by each admitted request and by Reset; a request is current only while it holds
    /// the latest value.
    /// </summary>
    private int _requestVersion;
    private readonly object _startGate = new object();
    private bool _isStartingCurrentSecurity;
    private bool _hasActiveCurrentSecurity;
    private Security _startingSecurity = Security.BadSecurity;
    private Security _activeSecurity = Security.BadSecurity;

    /// <summary>
    /// 证券变化/激活时调用：应该对「最后一次请求」生效，其余线程上一拍写入的请求时版本号会被判定过期。
    /// 实际是否拿到新 StartFeed，由补发定时器里调用 <see cref="IsRequestStillCurrent"/> 再定。
    /// </summary>
    public bool TryBeginStart(Security requestSecurity, out int requestVersion)
    {
        lock (_startGate)
        {
            // A repeat request for the security already starting or already active is refused; its
            // version 0 is already stale, because admitting that start increased the counter.
            if ((_isStartingCurrentSecurity && _startingSecurity == requestSecurity) ||
                (_hasActiveCurrentSecurity && _activeSecurity == requestSecurity))
            {
                requestVersion = 0;
                return false;
            }

            requestVersion = Interlocked.Increment(ref _requestVersion);
            _isStartingCurrentSecurity = true;
            _startingSecurity = requestSecurity;
            _hasActiveCurrentSecurity = false;
            _activeSecurity = Security.BadSecurity;
            return true;
        }
    }

    public bool IsRequestStillCurrent(int requestVersion, Security requestSecurity, Security currentSecurity)
    {
        // A request for BadSecurity is never current, and a request also goes stale when the
        // window's security has moved on, even if no newer version was issued.
        return requestVersion == Volatile.Read(ref _requestVersion) &&
               requestSecurity == currentSecurity &&
               !Security.IsNullOrBad(requestSecurity);
    }

    public void MarkStartSucceeded(int requestVersion, Security requestSecurity, Security currentSecurity)
    {
        if (!IsRequestStillCurrent(requestVersion, requestSecurity, currentSecurity))
        {
            return;
        }

        _hasActiveCurrentSecurity = true;
        _activeSecurity = requestSecurity;
        _isStartingCurrentSecurity = false;
        _startingSecurity = Security.BadSecurity;
    }

    public void EndStart(int requestVersion)
    {
        // Only the latest request clears the starting flag, so a stale attempt finishing late
        // cannot lift a newer request's duplicate check.
        if (requestVersion == Volatile.Read(ref _requestVersion))
        {
            _isStartingCurrentSecurity = false;
            _startingSecurity = Security.BadSecurity;
        }
    }

    /// <summary>容器失活/销毁时清空，确保下次激活会重新启动，且不被上一段里残留的「已启动」标记挡住。</summary>
    public void Reset()
    {
        Interlocked.Increment(ref _requestVersion);
        _isStartingCurrentSecurity = false;
        _hasActiveCurrentSecurity = false;
        _startingSecurity = Security.BadSecurity;
        _activeSecurity = Security.BadSecurity;
    }
}
