/*
 * Stops the same security's data feed from being started twice, using a version counter and two
 * state flags. A caller takes a version from TryBeginStart, starts the feed, calls
 * MarkStartSucceeded on success and EndStart in every case. Each new start or Reset bumps the
 * version, so later calls from older in-flight requests are ignored.
 */
using GalvaRia.Model;
using System.Threading;

namespace GalvaRia.Business.Layout
{
    /// <summary>
    /// 证券行情启动竞态守卫：防止同一 Security 被多个调用点重复启动数据订阅
    /// </summary>
    public sealed class SecurityFeedStartGuard
    {
        /// <summary>
        /// Bumped by every accepted start and by Reset; written with Interlocked and read with
        /// Volatile so readers outside the lock see the latest value.
        /// </summary>
        private int _requestVersion;
        private readonly object _startGate = new object();
        private bool _isStartingCurrentSecurity;
        private bool _hasActiveCurrentSecurity;
        private Security _startingSecurity = Security.BadSecurity;
        private Security _activeSecurity = Security.BadSecurity;

        /// <summary>
        /// 判断请求是否仍然有效（防止过时请求覆盖）
        /// </summary>
        public bool IsRequestStillCurrent(int requestVersion, Security requestSecurity, Security currentSecurity)
        {
            return requestVersion == Volatile.Read(ref _requestVersion)
                && requestSecurity == currentSecurity
                && !Security.IsNullOrBad(requestSecurity);
        }

        /// <summary>
        /// 尝试开始传入证券的启动流程；如果该证券已在启动或已激活，返回 false
        /// </summary>
        public bool TryBeginStart(Security requestSecurity, out int requestVersion)
        {
            lock (_startGate)
            {
                // The same security is refused while it is starting or already active; a different
                // security is accepted and replaces both.
                if ((_isStartingCurrentSecurity && _startingSecurity == requestSecurity)
                    || (_hasActiveCurrentSecurity && _activeSecurity == requestSecurity))
                {
                    requestVersion = 0;
                    return false;
                }

                // Example: A takes version 1 and B then takes 2; A's later MarkStartSucceeded or
                // EndStart with 1 does nothing.
                requestVersion = Interlocked.Increment(ref _requestVersion);
                _isStartingCurrentSecurity = true;
                _startingSecurity = requestSecurity;
                // A new start clears the active security, so until it succeeds a repeat request
                // for the old one is accepted again.
                _hasActiveCurrentSecurity = false;
                _activeSecurity = Security.BadSecurity;
                return true;
            }
        }

        /// <summary>
        /// 标记证券数据已成功启动，可被快照更新等场景使用
        /// </summary>
        public void MarkStartSucceeded(int requestVersion, Security requestSecurity, Security currentSecurity)
        {
            // Also returns early when the security changed since the request, or is null or bad.
            if (!IsRequestStillCurrent(requestVersion, requestSecurity, currentSecurity))
                return;

            _hasActiveCurrentSecurity = true;
            _activeSecurity = requestSecurity;
            _isStartingCurrentSecurity = false;
            _startingSecurity = Security.BadSecurity;
        }

        /// <summary>
        /// 结束启动标记（无论成功或失败）
        /// </summary>
        public void EndStart(int requestVersion)
        {
            // Only the latest request may clear the starting state, so a stale EndStart cannot
            // cancel a newer start in progress.
            if (requestVersion == Volatile.Read(ref _requestVersion))
            {
                _isStartingCurrentSecurity = false;
                _startingSecurity = Security.BadSecurity;
            }
        }

        /// <summary>
        /// 重置守卫状态（用于完全清除）
        /// </summary>
        public void Reset()
        {
            Interlocked.Increment(ref _requestVersion);
            _isStartingCurrentSecurity = false;
            _hasActiveCurrentSecurity = false;
            _startingSecurity = Security.BadSecurity;
            _activeSecurity = Security.BadSecurity;
        }
    }
}
