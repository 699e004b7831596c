/*
 * Holds an exchange code and a product family code as inline byte arrays for native marshaling,
 * with string properties that convert through StringHelper.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    /// <summary>
    /// 规则内参数 查询请求
    /// </summary>
    public struct QryRULEIntraParameterField
    {
        /// <summary>
        /// As the first field it occupies native offsets 0 to 8.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;
        /// <summary>
        /// 交易所
        /// </summary>
        public string ExchangeId
        {
            get { return StringHelper.GetString(exchangeId); }
            set { exchangeId = StringHelper.ToBytes(value, 9); }
        }
        
        /// <summary>
        /// Byte arrays need no alignment, so these 81 bytes start right at offset 9, giving a
        /// 90-byte block.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] prodFamilyCode;
        /// <summary>
        /// 产品组
        /// </summary>
        public string ProdFamilyCode
        {
            get { return StringHelper.GetString(prodFamilyCode); }
            set { prodFamilyCode = StringHelper.ToBytes(value, 81); }
        }
    }
}
