using System;
using System.Linq;

namespace GalvaRia.QuoteCore.Protocols
{
    /// <summary>
    /// DataResponse object.
    /// </summary>
    public abstract class DataResponse
    {
        private DataRequest t_request;

        /// <summary>
        /// Get or set request object.
        /// </summary>
        /// <see cref="DataRequest"/>
        public DataRequest Request
        {
            get => t_request;
            set => t_request = value;
        }

        /// <summary>
        /// Never assigned, so the base IsBad is always false. Only an override can report true.
        /// </summary>
        private readonly bool m_is_bad = false;

        /// <summary>
        /// Get Formatted Protocol.
        /// </summary>
        /// <returns></returns>
        public virtual string AsProtocolString()
        {
            // The base returns an empty string.
            return string.Empty;
        }

        public virtual bool IsBad => m_is_bad;

        private int m_instance_id;

        public virtual int InstanceID
        {
            get => m_instance_id;
            set => m_instance_id = value;
        }

        private DateTime m_received_time;

        /// <summary>
        /// Holds DateTime.MinValue until set.
        /// </summary>
        public DateTime ReceiveTime
        {
            get => m_received_time;
            set => m_received_time = value;
        }

        public abstract void FromBinaryPack(BinaryPack binary_pack);

        public abstract BinaryPack ExportBinaryPack();

        /// <summary>
        /// Also always false. The base PushKey below is always null.
        /// </summary>
        private readonly bool m_is_push_response = false;
        
        public virtual bool IsPushResponse => m_is_push_response;

        private readonly DataPushKey m_key;
        
        public virtual DataPushKey PushKey => m_key;

        /// <summary>
        /// Reset request RawData.
        /// </summary>
        public virtual void Reset()
        {
        }

        private bool _isTimeOutResponse;

        /// <summary>
        /// Is a time-out response for signalizing client from server when process timeout.
        /// </summary>
        public bool IsTimeOutResponse
        {
            get => _isTimeOutResponse;
            set => _isTimeOutResponse = value;
        }
    }
}
