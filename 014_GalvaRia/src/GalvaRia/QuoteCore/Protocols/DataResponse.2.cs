/*
 * Abstract response filled from a received BinaryPack and exportable back to one. IsBad and
 * IsPushResponse are get-only virtual auto-properties, so they stay false, and PushKey stays null,
 * unless a subclass overrides them; by default AsProtocolString returns empty and Reset does
 * nothing.
 */
using System;

namespace GalvaRia.QuoteCore.Protocols
{
    public abstract class DataResponse
    {
        public DataRequest Request { get; set; }

        public virtual bool IsBad { get; }

        public virtual int InstanceID { get; set; }

        public DateTime ReceiveTime { get; set; }

        public virtual bool IsPushResponse { get; }

        public virtual DataPushKey PushKey { get; }

        public bool IsTimeOutResponse { get; set; }

        public abstract void FromBinaryPack(BinaryPack binary_pack);

        public abstract BinaryPack ExportBinaryPack();

        public virtual string AsProtocolString()
        {
            return string.Empty;
        }

        public virtual void Reset()
        {
        }
    }
}
