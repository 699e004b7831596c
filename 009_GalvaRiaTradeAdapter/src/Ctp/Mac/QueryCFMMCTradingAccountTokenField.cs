/*
 * Holds broker, investor and investment-unit codes in 11-, 13- and 17-byte buffers, 41 bytes in
 * all. The properties here spell ID in capitals, unlike the Id spelling in the other files, and
 * callers must use these exact names.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    /// <summary>
    /// 签约投资者请求
    /// </summary>
    public struct QueryCFMMCTradingAccountTokenField
    {
        /// <summary>
        /// Offsets 0 through 10.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerID;
        /// <summary>
        /// 经纪公司代码
        /// </summary>
        public string BrokerID
        {
            get { return StringHelper.GetString(brokerID); }
            set { brokerID = StringHelper.ToBytes(value, 11); }
        }
        
        /// <summary>
        /// Offsets 11 through 23.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] investorID;
        /// <summary>
        ///投资者代码
        /// </summary>
        public string InvestorID
        {
            get { return StringHelper.GetString(investorID); }
            set { investorID = StringHelper.ToBytes(value, 13); }
        }
        
        /// <summary>
        /// Offsets 24 through 40; ToBytes is passed 17, the same as SizeConst.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] investUnitID;
        /// <summary>
        /// 投资单元代码
        /// </summary>
        public string InvestUnitID
        {
            get { return StringHelper.GetString(investUnitID); }
            set { investUnitID = StringHelper.ToBytes(value, 17); }
        }
    }
}
