using System.Text.Json.Serialization;

namespace App.ConditionalOrder
{
    /// <summary>
    /// 签约接口通用响应结构
    /// </summary>
    internal sealed class SignResponse
    {
        #region 属性
        /// <summary>错误码</summary>
        [JsonPropertyName("errorcode")]
        public int ErrorCode { get; set; }

        /// <summary>错误信息</summary>
        [JsonPropertyName("errormsg")]
        public string ErrorMsg { get; set; } = string.Empty;

        /// <summary>业务结果</summary>
        [JsonPropertyName("result")]
        public SignStatus? Result { get; set; }
        #endregion

    }
}
