/*
 * Packs broker, user, account and currency codes into four consecutive byte buffers forming a
 * 44-byte native block. Each is read and written as a string through StringHelper, and the native
 * side depends on the declaration order.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    /// <summary>
    /// 查询二级代理操作员银期权限
    /// </summary>
    public struct QrySecAgentACIDMapField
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
        /// At 16 bytes this buffer is wider than the 13-byte account and investor buffers. It spans
        /// offsets 11 through 26.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] userId;
        /// <summary>
        /// 用户代码
        /// </summary>
        public string UserId
        {
            get { return StringHelper.GetString(userId); }
            set { userId = StringHelper.ToBytes(value, 16); }
        }
        
        /// <summary>
        /// Offsets 27 through 39.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] accountId;
        /// <summary>
        /// 资金账户
        /// </summary>
        public string AccountId
        {
            get { return StringHelper.GetString(accountId); }
            set { accountId = StringHelper.ToBytes(value, 13); }
        }
        
        /// <summary>
        /// The smallest buffer at 4 bytes, ending the block at offset 43.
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
