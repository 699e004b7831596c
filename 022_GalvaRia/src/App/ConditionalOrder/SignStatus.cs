using System.Text.Json.Serialization;

namespace App.ConditionalOrder
{
    /// <summary>
    /// 签约状态查询结果
    /// </summary>
    internal sealed class SignStatus
    {
        #region 属性
        /// <summary>用户是否已签约</summary>
        [JsonPropertyName("sign")]
        public bool Sign { get; set; }

        /// <summary>用户是否已绑定交易账户</summary>
        [JsonPropertyName("bind")]
        public bool Bind { get; set; }

        /// <summary>用户编号</summary>
        [JsonPropertyName("userid")]
        public string UserId { get; set; } = string.Empty;

        /// <summary>用户账号</summary>
        [JsonPropertyName("useraccount")]
        public string UserAccount { get; set; } = string.Empty;

        /// <summary>条件单签约标志</summary>
        [JsonPropertyName("signCondition")]
        public bool SignCondition { get; set; }
        #endregion
    }
}
