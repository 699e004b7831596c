/*
 * Combines a stored online flag, an offline latch and the caller's connection state under one
 * lock.
 */
namespace GalvaRia.FenvoTix.Desktop.AI.Dsh
{
    /// <summary>行情是否在线的单一事实源。</summary>
    internal sealed class DshQuoteOnlineGate
    {
        private readonly object _sync;
        private bool _isOnline;
        private bool _offlineLatched;
        public DshQuoteOnlineGate(bool initiallyConnected)
        {
            _sync = new object();
            _isOnline = initiallyConnected;
        }

        internal bool IsOnline(bool isQuoteConnected)
        {
            // After SetOffline, this reports false even when isQuoteConnected is true, until
            // SetOnline clears the latch; otherwise either flag is enough.
            lock (_sync) { return !_offlineLatched && (_isOnline || isQuoteConnected); }
        }

        internal void SetOnline()
        {
            lock (_sync) { _isOnline = true; _offlineLatched = false; }
        }

        internal void SetOffline()
        {
            lock (_sync) { _isOnline = false; _offlineLatched = true; }
        }
    }
}
