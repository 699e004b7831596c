/*
 * Carries broker, investor, trading day, account and currency values as five inline byte buffers
 * totaling 50 bytes. The trading day is held as text like the codes, not as a date type. Every
 * property converts through StringHelper, and declaration order defines the native layout.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    /// <summary>
    /// 查询投资者结算结果
    /// </summary>
    public struct QrySettlementInfoField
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
        /// The 9-byte day buffer sits between the investor and account buffers at offsets 24
        /// through 32. A value longer than the buffer cannot fit the declared size.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] tradingDay;
        /// <summary>
        /// 交易日
        /// </summary>
        public string TradingDay
        {
            get { return StringHelper.GetString(tradingDay); }
            set { tradingDay = StringHelper.ToBytes(value, 9); }
        }
        
        /// <summary>
        /// Offsets 33 through 45.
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
        /// Ends the block at offsets 46 through 49.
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
