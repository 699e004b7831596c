/*
 * Packs broker, account, bank and currency codes into buffers of 11, 13, 4 and 4 bytes, 32 in
 * total. String properties convert each one through StringHelper, and declaration order sets the
 * native offsets.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    /// <summary>
    /// 查询转帐流水
    /// </summary>
    public struct QryTransferSerialField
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
        /// Offsets 24 through 27. It has the same width as currencyId, so reordering the two would
        /// swap their values without any size error.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        private byte[] bankId;
        /// <summary>
        /// 银行编码
        /// </summary>
        public string BankId
        {
            get { return StringHelper.GetString(bankId); }
            set { bankId = StringHelper.ToBytes(value, 4); }
        }
        
        /// <summary>
        /// Offsets 28 through 31.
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
