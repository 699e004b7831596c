/*
 * Holds exchange, instrument and product family codes as fixed-size buffers totaling 171 bytes.
 * This is the same layout as QrySPBMFutureParameterField, with string properties that convert
 * through StringHelper.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    /// <summary>
    /// 组合保证金期权合约参数查询请求
    /// </summary>
    public struct QrySPBMOptionParameterField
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
        /// Occupies native offsets 9 through 89, ahead of the family code.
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
        /// The last field, occupying offsets 90 through 170.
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
