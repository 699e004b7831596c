/*
 * Stores an exchange code and a product family code in inline buffers marshaled as one 90-byte
 * native block. The string properties convert through StringHelper.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    /// <summary>
    /// 组合保证金品种内合约抵扣参数查询请求
    /// </summary>
    public struct QrySPBMIntraParameterField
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
        /// Starts at offset 9, directly after the exchange buffer, with no padding between them.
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
