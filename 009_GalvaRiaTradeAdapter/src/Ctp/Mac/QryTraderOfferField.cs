/*
 * Holds exchange, participant and trader codes in buffers of 9, 11 and 21 bytes, which marshal as
 * a contiguous 41-byte block. Each buffer is read and written as a string through StringHelper.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    /// <summary>
    /// 查询交易所交易员报盘机
    /// </summary>
    public struct QryTraderOfferField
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
        /// Offsets 9 through 19.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] participantId;
        /// <summary>
        /// 会员代码
        /// </summary>
        public string ParticipantId
        {
            get { return StringHelper.GetString(participantId); }
            set { participantId = StringHelper.ToBytes(value, 11); }
        }
        
        /// <summary>
        /// The widest buffer here, at offsets 20 through 40.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] traderId;
        /// <summary>
        /// 交易所交易员代码
        /// </summary>
        public string TraderId
        {
            get { return StringHelper.GetString(traderId); }
            // The length of 21 matches SizeConst so the array fits the marshaled slot.
            set { traderId = StringHelper.ToBytes(value, 21); }
        }
        
    }
}
