/*
 * Abstract request holding string parameters, a status object and a semaphore that starts at zero
 * with a maximum of one, so a waiter blocks until a response releases it; subclasses define the
 * binary encoding.
 */
using System.Collections.Generic;
using System.Threading;

namespace GalvaRia.QuoteCore.Protocols
{
    public abstract class DataRequest : IRequest
    {
        public abstract BinaryPack ToBinaryPack();

        public virtual int InstanceID { get; set; }

        public virtual string RequestString { get; set; }
        public string JsonString { get; set; }

        public IDictionary<string, string> Parameters { get; } = new Dictionary<string, string>();

        public RequestStatus Status { get; } = new RequestStatus();

        public SemaphoreSlim ResponsedEvent { get; } = new SemaphoreSlim(0, 1);

    }
}
