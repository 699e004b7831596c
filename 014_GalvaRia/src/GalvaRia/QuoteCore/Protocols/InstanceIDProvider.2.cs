/*
 * Gives out increasing instance IDs through Interlocked, so concurrent callers never receive the
 * same value between resets. After startup or Reset, the first GetNext returns 1.
 */
using System.Threading;

namespace GalvaRia.QuoteCore.Protocols
{
	public static class InstanceIDProvider
	{
		private static int instance_id = 0;

		public static int ConstantAuthPackInstanceID { get; } = int.MaxValue;

		public static int Current => instance_id; // 返回最近一次分配的 instance_id

		public static void Reset()
		{
			Interlocked.Exchange(ref instance_id, 0);
		}

		public static int GetNext()
		{
			return Interlocked.Increment(ref instance_id);
		}
	}
}
