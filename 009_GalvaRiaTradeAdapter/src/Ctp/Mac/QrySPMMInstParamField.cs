/*
 * Wraps a single 81-byte instrument code buffer behind a string property converted by
 * StringHelper.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    /// <summary>
    /// 铂金期权合约参数查询
    /// </summary>
    public struct QrySPMMInstParamField
    {
        /// <summary>
        /// The only field, so the native block is exactly 81 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentId;
        /// <summary>
        /// 合约代码
        /// </summary>
        public string InstrumentId
        {
            get { return StringHelper.GetString(instrumentId); }
            set { instrumentId = StringHelper.ToBytes(value, 81); }
        }
    }
}
