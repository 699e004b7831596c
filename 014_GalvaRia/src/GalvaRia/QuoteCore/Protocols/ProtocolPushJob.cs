/*
 * Links a DataSubscription to the IDataSession that runs its pushes. Stop drops user_data and then
 * asks the session, when there is one, to stop this job.
 */
using System;

namespace GalvaRia.QuoteCore.Protocols
{
    public class ProtocolPushJob
    {
        /// <summary>
        /// User data for job.
        /// </summary>
        public Object user_data;

        private DataSubscription m_subscription;

        public DataSubscription Subscription
        {
            get { return m_subscription; }
            set { m_subscription = value; }
        }

        private IDataSession m_session;

        public IDataSession Session
        {
            get { return m_session; }
            set { m_session = value; }
        }

        private bool m_is_bad = false;

        public bool IsBad
        {
            get { return m_is_bad; }
            set { m_is_bad = value; }
        }

        /// <summary>
        /// Empty in this class; a subclass can override it to handle a pushed DataResponse.
        /// </summary>
        public virtual void RaisePushedEvent(DataResponse dataResponse) { }

        public virtual void Stop()
        {
            this.user_data = null;
            m_session?.StopPushJob(this);
        }
    }
}
