/*
 * Packs broker, investor, exchange, client and investment-unit codes plus one raw type byte into
 * sequential fields totaling 62 bytes. The five buffers go through StringHelper, while
 * ClientIdType is a plain byte. Native offsets follow strictly from declaration order.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    /// <summary>
    /// 查询交易编码
    /// </summary>
    public struct QryTradingCodeField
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
        /// Offsets 24 through 32.
        /// </summary>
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
        /// Offsets 33 through 43. It shares the 11-byte width of brokerId, so a swap would not show
        /// up in sizes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] clientId;
        /// <summary>
        /// 客户代码
        /// </summary>
        public string ClientId
        {
            get { return StringHelper.GetString(clientId); }
            set { clientId = StringHelper.ToBytes(value, 11); }
        }
        
        /// <summary>
        /// One byte at offset 44, with no padding since every field here is byte-aligned.
        /// </summary>
        public byte ClientIdType;
        
        /// <summary>
        /// Offsets 45 through 61, the last 17 bytes of the block.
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
