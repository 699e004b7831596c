/*
 * Builds the three condition-order sign-up GET requests (status query, sign submission and session
 * bind) from one user identity and device id, and maps each JSON reply into a result.
 * ConditionSignUser carries the identity values that go into every URL, ConditionSignResponse is
 * the reply envelope and ConditionSignStatus is its payload. Each public call escapes its values,
 * resolves the endpoint and sends it through one shared request helper. A missing reply becomes a
 * -1 result with a fixed message; otherwise the server's errorcode and errormsg are passed through
 * unchanged.
 */
using System;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Util;

namespace GalvaRia.TradeCenter.ConditionOrders
{
    /// <summary>
    /// 签约报文中的用户身份：用户号与登录名来自客户端登录会话，交易账号来自委托账户。
    /// </summary>
    internal sealed class ConditionSignUser
    {
        /// <summary>
        /// Together with CounterId, this holds the counter's external codes, not the internal
        /// company and counter ids; the gateway fills both.
        /// </summary>
        public string CompanyId { get; init; } = string.Empty;

        public string CounterId { get; init; } = string.Empty;

        public string UserId { get; init; } = string.Empty;

        public string UserAccount { get; init; } = string.Empty;

        public string TradeAccount { get; init; } = string.Empty;
    }

    /// <summary>
    /// 签约状态查询返回的结果段；只声明本模块需要判断的字段，未知字段由 JSON 反序列化安全忽略。
    /// </summary>
    internal sealed class ConditionSignStatus
    {
        [JsonPropertyName("sign")]
        public bool Sign { get; set; }

        [JsonPropertyName("bind")]
        public bool Bind { get; set; }

        [JsonPropertyName("signCondition")]
        public bool SignCondition { get; set; }

        [JsonPropertyName("userid")]
        public string UserId { get; set; } = string.Empty;

        [JsonPropertyName("useraccount")]
        public string UserAccount { get; set; } = string.Empty;
    }

    /// <summary>
    /// 条件单签约接口的返回外壳：errorcode 表示结果，result 在错误时缺省。
    /// </summary>
    internal sealed class ConditionSignResponse
    {
        [JsonPropertyName("errorcode")]
        public int ErrorCode { get; set; }

        [JsonPropertyName("errormsg")]
        public string ErrorMsg { get; set; } = string.Empty;

        /// <summary>
        /// Stays null when the reply carries no result; GetStatusAsync passes that null on, and the
        /// sign service treats a null payload as a failed query.
        /// </summary>
        [JsonPropertyName("result")]
        public ConditionSignStatus? Result { get; set; }
    }

    /// <list type="number">
    /// <item>
    /// 三个条件单签约接口的唯一 HTTP 入口：统一拼装共用的查询参数、GET 调用并把报文解析为 internal 模型。
    /// </item>
    /// </list>
    internal sealed class ConditionSignApi
    {
        private readonly ConditionSignUser _user;

        private readonly string _deviceId;

        public ConditionSignApi(ConditionSignUser user, string deviceId)
        {
            _user = user;
            // A null device id is sent as an empty value rather than failing.
            _deviceId = deviceId ?? string.Empty;
        }

        /// <summary>
        /// 查询用户签约状态；仅用于判断当前登录会话是否仍需签约，不会改变服务端或本地簿记。
        /// </summary>
        public async Task<ResultInfo<ConditionSignStatus>> GetStatusAsync()
        {
            // User id, trade account, company code and counter code are escaped and handed to
            // Resolve in this order.
            var response = await RequestAsync(HttpEndpoints.Resolve(UrlType.UrlConditionSignStatus, Escape(_user.UserId), Escape(_user.TradeAccount), Escape(_user.CompanyId), Escape(_user.CounterId)),
                "GetStatusAsync").ConfigureAwait(false);
            if (response == null)
                return new ResultInfo<ConditionSignStatus>(-1, "请求用户签约信息查询接口失败", null);
            return new ResultInfo<ConditionSignStatus>(response.ErrorCode, response.ErrorMsg, response.Result);
        }

        /// <summary>
        /// 提交签约。设备信息取自本机 MAC，答案与测评区间由风险测评弹窗提供。
        /// </summary>
        public async Task<ResultInfo> SignAsync(string answer, int intervalTime)
        {
            // intervalTime goes to Resolve as a number and is not escaped.
            var response = await RequestAsync(HttpEndpoints.Resolve(UrlType.UrlConditionSignSubmit, Escape(_user.UserId), Escape(_user.TradeAccount), Escape(_user.CompanyId), Escape(_user.CounterId), Escape(answer), Escape(_deviceId), intervalTime),
                "SignAsync").ConfigureAwait(false);
            if (response == null)
                return new ResultInfo(-1, "请求用户签约接口失败");
            return new ResultInfo(response.ErrorCode, response.ErrorMsg);
        }

        /// <summary>
        /// 把签约绑定到当前登录会话。设备信息取自本机 MAC。
        /// </summary>
        public async Task<ResultInfo> BindAsync()
        {
            // Bind is the only call that also sends the login name (UserAccount), placed second
            // after the user id.
            var response = await RequestAsync(HttpEndpoints.Resolve(UrlType.UrlConditionSignBind, Escape(_user.UserId), Escape(_user.UserAccount), Escape(_user.TradeAccount), Escape(_user.CompanyId), Escape(_user.CounterId), Escape(_deviceId)),
                "BindAsync").ConfigureAwait(false);
            if (response == null)
                return new ResultInfo(-1, "请求用户绑定接口失败");
            return new ResultInfo(response.ErrorCode, response.ErrorMsg);
        }

        /// <summary>
        /// GET 后反序列化报文；传输异常在此统一转为日志，由调用方收敛为一个统一失败。
        /// </summary>
        private static async Task<ConditionSignResponse?> RequestAsync(string url, string operation)
        {
            try
            {
                // A thrown deserialisation error lands in the general catch below; a null from the
                // deserializer reaches callers as the same "request failed" result as a transport
                // error.
                var text = await HttpHelper.GetStringAsync(url, "application/x-www-form-urlencoded", 4000).ConfigureAwait(false);
                return JsonHelper.DeserializeObjectByString<ConditionSignResponse>(text);
            }
            catch (HttpRequestFailedException ex)
            {
                // Only the operation name and the HTTP status code are logged, or 无 when the
                // exception has no status; the URL with its account values is not written.
                LogHelper.Trade.LogError($"条件单签约接口 {operation} 请求失败，状态码 {(ex.StatusCode.HasValue ? ((int)ex.StatusCode.Value).ToString() : "无")}");
                return null;
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, not its message.
                LogHelper.Trade.LogError($"条件单签约接口 {operation} 异常：{ex.GetType().Name}");
                return null;
            }
        }

        /// <summary>
        /// Null and empty both become an empty string; anything else is percent-encoded, so a value
        /// such as "a&amp;b" cannot split into extra query parameters.
        /// </summary>
        private static string Escape(string value) => string.IsNullOrEmpty(value) ? string.Empty : Uri.EscapeDataString(value);
    }
}
