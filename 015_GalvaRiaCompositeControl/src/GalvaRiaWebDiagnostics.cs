/*
 * Gates web bridge diagnostic logging behind a global switch and gives each scope its own counters
 * to cap how much it logs. TryEmit first caps the two bridge-response events at 8 each, then
 * classes the event as critical or ordinary and allows up to 64 of each. Allowed events produce
 * one info line. Refused or failed writes add to a drop count, which EmitDropped reports in a
 * single summary line. All counters use Interlocked, so one scope can be shared across threads.
 */
namespace GalvaRia.CompositeControl
{
    /// <summary>
    /// 网页 JS 桥接诊断日志出口。
    /// 开启后通过行情日志输出带作用域的诊断事件，并按事件类别限流。
    /// </summary>
    internal static class GalvaRiaWebDiagnostics
    {
        /// <summary>
        /// A settable static shared by every scope; turning it off stops both TryEmit and
        /// EmitDropped.
        /// </summary>
        public static bool IsEnabled { get; set; } = true;
        public static bool ShouldEmitDiagnosticLog()
        {
            return IsEnabled;
        }
        /// <summary>
        /// 诊断作用域。日志前缀格式：
        /// "GalvaRiaWebDiagnostics: scope=&lt;作用域&gt; event=&lt;名称&gt; &lt;键值&gt;"。
        /// 关键事件与普通事件分别限流，超出的条数在汇总事件中输出。
        /// </summary>
        internal sealed class Scope
        {
            /// <summary>
            /// The scope id printed in each line.
            /// </summary>
            private string cid;
            private int _events;
            private int _criticalEvents;
            private int _dropped;
            /// <summary>
            /// Advanced only by NextSequence and separate from the limit counters; the first call
            /// returns 1.
            /// </summary>
            private int _sequence;
            private int _bridgeResponseStarts;
            private int _bridgeResponseCompletions;
            public Scope(string scopeId)
            {
                cid = scopeId;
            }
            internal int NextSequence()
            {
                return System.Threading.Interlocked.Increment(ref _sequence);
            }
            internal bool TryEmit(string eventName, string fields)
            {
                if (!IsEnabled)
                {
                    return false;
                }
                var responseEvent = eventName == "bridge-response-start" || eventName == "bridge-response-complete";
                if (responseEvent)
                {
                    // Starts and completions are counted separately, so the ninth start is dropped
                    // while completions still pass.
                    var responseCount = eventName.EndsWith("-start", System.StringComparison.Ordinal)
                        ? System.Threading.Interlocked.Increment(ref _bridgeResponseStarts)
                        : System.Threading.Interlocked.Increment(ref _bridgeResponseCompletions);
                    // Response events that pass this cap also count toward the ordinary limit of
                    // 64 below, because they are not critical.
                    if (responseCount > 8)
                    {
                        System.Threading.Interlocked.Increment(ref _dropped);
                        return false;
                    }
                }
                // Besides the listed names, any event ending in "-invoke-start" or
                // "-invoke-complete" is critical unless it begins with "bridge-response-".
                var critical = eventName is "session-create" or "browser-attach" or "browser-detach" or "ensure-session"
                    or "session-dispose" or "browser-release" or "browser-dispose" or "adapter-created" or "rebind-complete"
                    or "ensure-session-skip" or "rebind-queued" or "reattached-notification"
                    or "browser-invoke-complete" or "browser-invoke-start" or "browser-health-invoke-start" or "browser-health-invoke-complete" or "navigation-start" or "rebind-start"
                    || ((eventName.EndsWith("-invoke-start", System.StringComparison.Ordinal)
                        || eventName.EndsWith("-invoke-complete", System.StringComparison.Ordinal))
                        && !eventName.StartsWith("bridge-response-", System.StringComparison.Ordinal));
                var count = critical
                    ? System.Threading.Interlocked.Increment(ref _criticalEvents)
                    : System.Threading.Interlocked.Increment(ref _events);
                // Counters keep rising past the cap and never reset, so the 65th critical event
                // and every later one is dropped for the scope's lifetime.
                if (count > 64)
                {
                    System.Threading.Interlocked.Increment(ref _dropped);
                    return false;
                }
                try
                {
                    GalvaRia.Logging.LogHelper.Quote.LogInfo($"GalvaRiaWebDiagnostics: scope={cid} event={eventName} {fields}");
                }
                catch
                {
                    // A logging exception counts as a drop, yet TryEmit still returns true.
                    System.Threading.Interlocked.Increment(ref _dropped);
                }
                return true;
            }
            internal void EmitDropped()
            {
                // Reports the running total without resetting it, so a second call logs the same
                // or a larger count.
                var dropped = System.Threading.Volatile.Read(ref _dropped);
                if (dropped <= 0 || !IsEnabled)
                {
                    return;
                }

                try
                {
                    GalvaRia.Logging.LogHelper.Quote.LogInfo($"GalvaRiaWebDiagnostics: scope={cid} event=limit-summary dropped={dropped}");
                }
                catch
                {
                }
            }
        }
    }
}
