/*
 * Stores two short codes in 4- and 5-byte inline buffers, a 9-byte native block, with string
 * properties over StringHelper.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    /// <summary>
    /// 查询转帐银行
    /// </summary>
    public struct QryTransferBankField
    {
        /// <summary>
        /// Offsets 0 through 3.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        private byte[] bankId;
        /// <summary>
        /// 银行代码
        /// </summary>
        public string BankId
        {
            get { return StringHelper.GetString(bankId); }
            set { bankId = StringHelper.ToBytes(value, 4); }
        }
        
        /// <summary>
        /// Offsets 4 through 8; its width of 5 differs from the 4-byte bank code.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        private byte[] bankBrchId;
        /// <summary>
        /// 银行分中心代码
        /// </summary>
        public string BankBrchId
        {
            get { return StringHelper.GetString(bankBrchId); }
            set { bankBrchId = StringHelper.ToBytes(value, 5); }
        }
        
    }
}
