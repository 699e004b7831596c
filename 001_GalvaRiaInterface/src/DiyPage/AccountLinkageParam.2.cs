namespace GalvaRia.Interface.DiyPage
{
    /// <summary>
    /// 账户联动参数
    /// </summary>
    public class AccountLinkageParam:DiyGroupLinkageParam
    {
        /// <summary>
        /// 账户ID
        /// </summary>
        public string AccountId { get; set; } = string.Empty;
        /// <summary>
        /// 交易组ID
        /// </summary>
        public string TradeGroupID { get; set; } = string.Empty;
    }
}
