/*
 * Carries an exchange code, an instrument code and a product family code as fixed-length byte
 * buffers. The string properties read and write those buffers through StringHelper, so callers
 * never touch the raw arrays.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    /// <summary>
    /// 组合保证金期货合约参数查询请求
    /// </summary>
    public struct QrySPBMFutureParameterField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;
        /// <summary>
        /// 交易所代码
        /// </summary>
        public string ExchangeId
        {
            get { return StringHelper.GetString(exchangeId); }
            set { exchangeId = StringHelper.ToBytes(value, 9); }
        }
        
        /// <summary>
        /// Occupies native offsets 9 through 89.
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
        
        /// <summary>
        /// Occupies offsets 90 through 170, so the marshaled struct is 171 bytes. Swapping this
        /// field with instrumentId would silently exchange the two values on the native side.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] prodFamilyCode;
        /// <summary>
        /// 产品组代码
        /// </summary>
        public string ProdFamilyCode
        {
            get { return StringHelper.GetString(prodFamilyCode); }
            set { prodFamilyCode = StringHelper.ToBytes(value, 81); }
        }
    }
}
