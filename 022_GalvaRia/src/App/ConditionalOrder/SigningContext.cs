namespace App.ConditionalOrder
{
    /// <summary>
    /// 签约公共参数
    /// </summary>
    internal sealed class SigningContext
    {
        #region 属性
        /// <summary>券商编号</summary>
        public string CompanyId { get; init; } = string.Empty;

        /// <summary>柜台编号</summary>
        public string CounterId { get; init; } = string.Empty;

        /// <summary>系统用户编号（由当前登录凭据获取）</summary>
        public string UserId { get; init; } = string.Empty;

        /// <summary>系统用户账号（由当前登录凭据获取）</summary>
        public string UserAccount { get; init; } = string.Empty;

        /// <summary>交易账号</summary>
        public string TradeAccount { get; init; } = string.Empty;
        #endregion

    }
}
