/*
 * Issues instance ids from one process-wide counter through Interlocked, so concurrent GetNext
 * calls each get the result of their own increment; the first id after Reset is 1, and
 * ConstantAuthPackInstanceID is a fixed separate value.
 */
using System;
using System.Threading;

namespace GalvaRia.QuoteCore.Protocols
{
    public static class InstanceIDProvider
    {
        private static Int32 nCurrent = 0;

        //2^31-1
        private static readonly Int32 nConstantAuthPackInstanceID = 0x7FFFFFFF;

        public static Int32 Current => nCurrent;

        public static Int32 ConstantAuthPackInstanceID => nConstantAuthPackInstanceID;

        public static void Reset()
        {
            Interlocked.Exchange(ref nCurrent, 0);
        }

        public static Int32 GetNext()
        {
            return Interlocked.Increment(ref nCurrent);
        }
    }
}
