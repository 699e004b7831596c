/*
 * Base for outgoing requests, holding parameters, a status and a SemaphoreSlim that starts
 * unsignalled with a maximum count of 1, so a second Release before a Wait throws
 * SemaphoreFullException. Subclasses supply ToBinaryPack and may map RequestString and InstanceID
 * onto Parameters.
 */
using System.Collections.Generic;
using System.Threading;

namespace GalvaRia.QuoteCore.Protocols
{
    /// <summary>
    /// DataRequester's requests.
    /// </summary>
    public abstract class DataRequest : IRequest
    {
        public abstract BinaryPack ToBinaryPack();

        public IDictionary<string, string> Parameters { get; } = new Dictionary<string, string>();

        public RequestStatus Status { get; } = new RequestStatus();

        public virtual int InstanceID { get; set; } = 0;

        public SemaphoreSlim ResponsedEvent { get; } = new SemaphoreSlim(0, 1);

        private string m_requestString;

        public virtual string RequestString
        {
            get => m_requestString;
            set => m_requestString = value;
        }

        private string _jsonString;

        public string JsonString
        {
            get => _jsonString;
            set => _jsonString = value;
        }
    }
}
