/*
 * Lays out broker, investor, account and currency codes in four consecutive byte buffers of 11,
 * 13, 13 and 4 bytes, 41 in total. The string properties wrap each buffer through StringHelper,
 * and field order fixes the native layout.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    /// <summary>
    /// 查询结算信息确认
    /// </summary>
    public struct QrySettlementInfoConfirmField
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
        /// Offsets 11 through 23; it has the same 13-byte width as accountId.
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
        /// Offsets 24 through 36. Swapping this field with investorId would compile but exchange
        /// the two values natively.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] accountId;
        /// <summary>
        /// 投资者帐号
        /// </summary>
        public string AccountId
        {
            get { return StringHelper.GetString(accountId); }
            set { accountId = StringHelper.ToBytes(value, 13); }
        }
        
        /// <summary>
        /// The final 4 bytes, offsets 37 through 40.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        private byte[] currencyId;
        /// <summary>
        /// 币种
        /// </summary>
        public string CurrencyId
        {
            get { return StringHelper.GetString(currencyId); }
            set { currencyId = StringHelper.ToBytes(value, 4); }
        }
        
    }
}
