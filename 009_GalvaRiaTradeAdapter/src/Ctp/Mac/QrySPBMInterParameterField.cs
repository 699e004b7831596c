/*
 * Mirrors the two-leg shape of QrySPBMAddOnInterParameterField byte for byte: an exchange buffer
 * followed by two family-code buffers. Each buffer is exposed as a string converted by
 * StringHelper.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    /// <summary>
    /// 组合保证金跨品种相关性参数查询请求
    /// </summary>
    public struct QrySPBMInterParameterField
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
        /// Leg one comes first; both legs are 81 bytes, so reordering them would go unnoticed at
        /// compile time yet swap the legs natively.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] leg1ProdFamilyCode;
        /// <summary>
        /// 第一腿产品组代码
        /// </summary>
        public string Leg1ProdFamilyCode
        {
            get { return StringHelper.GetString(leg1ProdFamilyCode); }
            set { leg1ProdFamilyCode = StringHelper.ToBytes(value, 81); }
        }
        
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] leg2ProdFamilyCode;
        /// <summary>
        /// 第二腿产品组代码
        /// </summary>
        public string Leg2ProdFamilyCode
        {
            get { return StringHelper.GetString(leg2ProdFamilyCode); }
            // The setter replaces the whole array with what ToBytes returns, sized to the 81
            // declared by SizeConst.
            set { leg2ProdFamilyCode = StringHelper.ToBytes(value, 81); }
        }
    }
}
