/*
 * Combines four string-backed byte buffers with one raw byte field. StringHelper converts the
 * strings, while the byte is set directly. All fields are single-byte aligned, so the native block
 * is a packed 42 bytes.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    /// <summary>
    /// 查询资金账户
    /// </summary>
    public struct QryTradingAccountField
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
        /// Offsets 24 through 27.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        private byte[] currencyId;
        /// <summary>
        /// 币种代码
        /// </summary>
        public string CurrencyId
        {
            get { return StringHelper.GetString(currencyId); }
            set { currencyId = StringHelper.ToBytes(value, 4); }
        }
        
        /// <summary>
        /// A single raw byte at offset 28 with no conversion; callers write the value as is.
        /// </summary>
        public byte BizType;
        
        /// <summary>
        /// Starts at offset 29, right after BizType, and ends at 41.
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
        
    }
}
