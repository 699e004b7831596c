/*
 * Holds one static callback for push responses. Assigning null installs a no-op, so
 * CachePushResponse can be invoked without a null check.
 */
using System;
using System.Timers;

namespace GalvaRia.QuoteCore.Protocols
{
    internal static class ProtocolPushDispatcher
    {
        private static Action<DataResponse> _cachePushResponse = _ => { };

        public static Action<DataResponse> CachePushResponse
        {
            get { return _cachePushResponse; }
            set
            {
                if (value == null)
                    value = _ => { };
                _cachePushResponse = value;
            }
        }
    }
}
