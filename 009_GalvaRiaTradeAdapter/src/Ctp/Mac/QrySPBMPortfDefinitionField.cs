/*
 * Mixes two byte buffers with a plain int, so marshaling inserts alignment padding around the int.
 * The strings go through StringHelper, while the int is exposed directly.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    /// <summary>
    /// 组合保证金套餐定义查询请求
    /// </summary>
    public struct QrySPBMPortfDefinitionField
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
        /// Under default packing the int aligns to 4. It lands at offset 12 after 3 padding bytes,
        /// prodFamilyCode starts at 16, and the 97 used bytes round up to a 100-byte struct.
        /// </summary>
        public int PortfolioDefId;
        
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
