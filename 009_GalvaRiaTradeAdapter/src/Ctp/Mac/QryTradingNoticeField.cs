/*
 * Holds broker, investor and investment-unit codes as 11-, 13- and 17-byte buffers marshaled as 41
 * contiguous bytes. Each buffer is exposed as a string converted by StringHelper.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    /// <summary>
    /// 查询投资者交易提示
    /// </summary>
    public struct QryTradingNoticeField
    {
        /// <summary>
        /// Offsets 0 through 10.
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
        /// Offsets 11 through 23.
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
        
        /// <summary>
        /// Offsets 24 through 40; ToBytes receives 17 to match SizeConst.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] investUnitId;
        /// <summary>
        /// 投资单元代码
        /// </summary>
        public string InvestUnitId
        {
            get { return StringHelper.GetString(investUnitId); }
            set { investUnitId = StringHelper.ToBytes(value, 17); }
        }
        
    }
}
