/*
 * Lays out exchange, broker and investor codes as three consecutive byte buffers of 9, 11 and 13
 * bytes. The native block totals 33 bytes, and each buffer is reached through a string property
 * backed by StringHelper.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    /// <summary>
    /// 投资者新型组合保证金系数查询请求
    /// </summary>
    public struct QrySPBMInvestorPortfDefField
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
        /// Occupies offsets 9 through 19.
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
        /// Occupies offsets 20 through 32.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] investorId;
        /// <summary>
        /// 投资者代码
        /// </summary>
        public string InvestorId
        {
            get { return StringHelper.GetString(investorId); }
            // Passes 13 to ToBytes to match SizeConst; a mismatch would break marshaling.
            set { investorId = StringHelper.ToBytes(value, 13); }
        }
    }
}
