/*
 * Stores broker and agent account codes as 11- and 13-byte inline arrays marshaled as one 24-byte
 * block. String properties convert through StringHelper.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    /// <summary>
    /// 查询二级代理商信息
    /// </summary>
    public struct QrySecAgentTradeInfoField
    {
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
        /// Offsets 11 through 23.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] brokerSecAgentId;
        /// <summary>
        /// 境外中介机构资金帐号
        /// </summary>
        public string BrokerSecAgentId
        {
            get { return StringHelper.GetString(brokerSecAgentId); }
            // The length of 13 must stay equal to SizeConst above.
            set { brokerSecAgentId = StringHelper.ToBytes(value, 13); }
        }
        
    }
}
