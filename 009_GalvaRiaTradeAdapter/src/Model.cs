using System;
using GalvaRia.Model;

namespace GalvaRia.TradeAdapter
{
    /// <summary>
    /// 平锁仓订单结构
    /// </summary>
    public class CoverLockOrderArg
    {
        /// <summary>
        /// 合约编号，必传
        /// </summary>
        public string Symbol { get; set; }
        /// <summary>
        /// 交易所，必传
        /// </summary>
        public Exchange_F Exchange { get; set; }
        /// <summary>
        /// 数量
        /// </summary>
        public int Volume { get; set; }
        /// <summary>
        /// 类型，1为平仓类型，2为平锁类型
        /// </summary>
        public int LockType { get; set; }
    }

    /// <summary>
    /// Details of one authentication certificate; the user and device IDs are the ones it was
    /// issued for.
    /// </summary>
    public struct SMCertInfo
    {
        /// <summary>
        /// 证书号
        /// </summary>
        public string CertID;
        /// <summary>
        /// 认证码生效开始时间
        /// </summary>
        public DateTime CertStartTime { get; set; }
        /// <summary>
        /// 用于认证的用户代码
        /// </summary>
        public string UserID;
        /// <summary>
        /// 用于认证的设备号
        /// </summary>
        public string DeviceID;
        /// <summary>
        /// 认证码有效期
        /// </summary>
        public DateTime CertExpireTime;
        /// <summary>
        /// 证书是否处于有效期内
        /// </summary>
        public bool IsCurrent;
    }
}
