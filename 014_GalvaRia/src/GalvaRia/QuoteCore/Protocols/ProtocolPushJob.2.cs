/*
 * Base for a push job tied to a subscription and session. RaisePushedEvent does nothing unless
 * overridden; Stop clears user_data, then asks the session, if set, to stop this job.
 */
namespace GalvaRia.QuoteCore.Protocols
{
    public class ProtocolPushJob
    {
        public DataSubscription Subscription { get; set; }

        public IDataSession Session { get; set; }

        public bool IsBad { get; set; }
        public object user_data; // For User Extension

        public virtual void RaisePushedEvent(DataResponse dataResponse)
        {
        }

        public virtual void Stop()
        {
            user_data = null;
            Session?.StopPushJob(this);
        }
    }
}
