/*
 * Packs an exchange code and two leg family codes into inline byte arrays. C# structs default to
 * sequential layout, so the declaration order of the private arrays fixes the native layout. The
 * string properties only convert and add no storage.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    /// <summary>
    /// 组合保证金套利参数查询请求
    /// </summary>
    public struct QrySPBMAddOnInterParameterField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;
        /// <summary>
        /// 交易所代码
        /// </summary>
        public string ExchangeId
        {
            get { return StringHelper.GetString(exchangeId); }
            // The length handed to ToBytes equals SizeConst. Change both together, since the
            // marshaler expects the array to hold exactly that many elements.
            set { exchangeId = StringHelper.ToBytes(value, 9); }
        }
        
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
        
        /// <summary>
        /// The second leg follows the first at offset 90, so the block totals 9 + 81 + 81 = 171
        /// bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] leg2ProdFamilyCode;
        /// <summary>
        /// 第二腿产品组代码
        /// </summary>
        public string Leg2ProdFamilyCode
        {
            get { return StringHelper.GetString(leg2ProdFamilyCode); }
            set { leg2ProdFamilyCode = StringHelper.ToBytes(value, 81); }
        }
    }
}
