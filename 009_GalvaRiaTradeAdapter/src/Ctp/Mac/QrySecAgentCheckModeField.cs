/*
 * Holds broker and investor codes as an 11-byte and a 13-byte buffer, 24 bytes in all, each
 * exposed as a string via StringHelper.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    /// <summary>
    /// 查询二级代理商资金校验模式
    /// </summary>
    public struct QrySecAgentCheckModeField
    {
        /// <summary>
        /// First field, at offsets 0 through 10.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;
        /// <summary>
        /// 经纪公司代码
        /// </summary>
        public string BrokerId
        {
            get { return StringHelper.GetString(brokerId); }
            set { brokerId = StringHelper.ToBytes(value, 11); }
        }
        
        /// <summary>
        /// Follows at offset 11 with no padding.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] investorId;
        /// <summary>
        /// 投资者代码
        /// </summary>
        public string InvestorId
        {
            get { return StringHelper.GetString(investorId); }
            set { investorId = StringHelper.ToBytes(value, 13); }
        }
        
    }
}
