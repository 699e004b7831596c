/*
 * Wraps one 41-byte product code buffer, exposed as a string through StringHelper.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    /// <summary>
    /// 产品级铂金参数查询
    /// </summary>
    public struct QrySPMMProductParamField
    {
        /// <summary>
        /// Sized at 41, unlike the 81-byte instrument buffers elsewhere.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        private byte[] productId;
        /// <summary>
        /// 铂金期权产品代码
        /// </summary>
        public string ProductId
        {
            get { return StringHelper.GetString(productId); }
            set { productId = StringHelper.ToBytes(value, 41); }
        }
    }
}
