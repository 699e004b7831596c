/*
 * Calls the conditional-order signing endpoints over HTTP GET to query signing status, to sign and
 * to bind a trade account. Each public method builds a URL with HttpEndpoints.Resolve from the
 * stored SigningContext fields and MAC, percent-encoding every string through EncodeParam, then
 * hands it to RequestAsync. RequestAsync fetches the body and deserializes it into SignResponse.
 * It returns null on any exception, and the caller turns that null into a ResultInfo with code -1
 * and a fixed message. Otherwise the server's error code and message pass through unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Tasks;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Util;

namespace App.ConditionalOrder
{
    /// <summary>
    /// 条件单签约接口客户端
    /// </summary>
    internal sealed class SigningClient
    {
        #region 字段
        /// <summary>
        /// Read by every public method; its fields supply the user, account, company and counter
        /// arguments of each URL.
        /// </summary>
        private readonly SigningContext _context;
        private readonly string _mac;
        #endregion

        #region 构造函数
        /// <summary>
        /// 初始化签约接口客户端
        /// </summary>
        /// <param name="context">签约公共参数</param>
        /// <param name="mac">本机 MAC 地址</param>
        public SigningClient(SigningContext context, string mac)
        {
            _context = context;
            // A null MAC is stored as empty, which EncodeParam would also produce, so a missing
            // MAC always reaches the URL as an empty argument.
            _mac = mac ?? string.Empty;
        }
        #endregion

        #region 公共方法

        /// <summary>
        /// 查询用户签约状态
        /// </summary>
        /// <returns>签约状态结果</returns>
        public async Task<ResultInfo<SignStatus?>> GetStatusAsync()
        {
            // Strings are escaped before Resolve sees them, so reserved characters in an id cannot
            // break the URL; for example "a b&c" is passed as "a%20b%26c".
            string url = HttpEndpoints.Resolve(
                UrlType.UrlConditionSignStatus,
                EncodeParam(_context.UserId),
                EncodeParam(_context.TradeAccount),
                EncodeParam(_context.CompanyId),
                EncodeParam(_context.CounterId));

            var response = await RequestAsync(url, "GetStatusAsync").ConfigureAwait(false);

            // Null means the request or parsing threw, or deserialization yielded nothing; both
            // are reported the same way with code -1.
            if (response == null)
            {
                return new ResultInfo<SignStatus?>(-1, "请求用户签约信息查询接口失败", null);
            }

            // Result is passed on as received and can be null even when the call itself succeeded.
            return new ResultInfo<SignStatus?>(response.ErrorCode, response.ErrorMsg, response.Result);
        }

        /// <summary>
        /// 用户签约
        /// </summary>
        /// <param name="mail">邮箱（可为空）</param>
        /// <param name="authType">认证类型</param>
        /// <returns>签约结果</returns>
        public async Task<ResultInfo> SignAsync(string? mail, int authType)
        {
            // A null or empty mail becomes an empty argument; authType is an int and is passed to
            // Resolve without encoding.
            string url = HttpEndpoints.Resolve(
                UrlType.UrlConditionSignSubmit,
                EncodeParam(_context.UserId),
                EncodeParam(_context.TradeAccount),
                EncodeParam(_context.CompanyId),
                EncodeParam(_context.CounterId),
                EncodeParam(mail),
                EncodeParam(_mac),
                authType);

            var response = await RequestAsync(url, "SignAsync").ConfigureAwait(false);

            if (response == null)
            {
                return new ResultInfo(-1, "请求用户签约接口失败");
            }

            return new ResultInfo(response.ErrorCode, response.ErrorMsg);
        }

        /// <summary>
        /// 用户绑定交易账户
        /// </summary>
        /// <returns>绑定结果</returns>
        public async Task<ResultInfo> BindAsync()
        {
            // Of the three requests, only the bind request sends UserAccount.
            string url = HttpEndpoints.Resolve(
                UrlType.UrlConditionSignBind,
                EncodeParam(_context.UserId),
                EncodeParam(_context.UserAccount),
                EncodeParam(_context.TradeAccount),
                EncodeParam(_context.CompanyId),
                EncodeParam(_context.CounterId),
                EncodeParam(_mac));

            var response = await RequestAsync(url, "BindAsync").ConfigureAwait(false);

            if (response == null)
            {
                return new ResultInfo(-1, "请求用户绑定接口失败");
            }

            return new ResultInfo(response.ErrorCode, response.ErrorMsg);
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// 执行 GET 请求并解析响应内容
        /// </summary>
        /// <param name="url">请求地址</param>
        /// <param name="operation">操作名称（用于错误日志）</param>
        /// <returns>响应内容，失败时返回 null</returns>
        private static async Task<SignResponse?> RequestAsync(string url, string operation)
        {
            try
            {
                // Every request is a GET with this content type and the value 4000, and the whole
                // body is read as one string before parsing.
                string content = await HttpHelper.GetStringAsync(url, "application/x-www-form-urlencoded", 4000).ConfigureAwait(false);
                return JsonHelper.DeserializeObjectByString<SignResponse>(content);
            }
            catch (HttpRequestFailedException ex)
            {
                // The status code is logged when the exception carries one, otherwise the text
                // "无"; the URL is not logged.
                LogHelper.Trade.LogError($"条件单签约接口 {operation} 请求失败，状态码 {(ex.StatusCode.HasValue ? ((int)ex.StatusCode.Value).ToString() : "无")}");
                return null;
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, not its message, so the log holds no URL
                // or account data.
                LogHelper.Trade.LogError($"条件单签约接口 {operation} 异常：{ex.GetType().Name}");
                return null;
            }
        }

        /// <summary>
        /// 对单个参数执行 URL 百分号编码，null 或空串统一编码为空串
        /// </summary>
        /// <param name="value">原始参数值</param>
        /// <returns>编码后的字符串</returns>
        private static string EncodeParam(string? value)
        {
            // Null and empty both map to empty; any other value goes through Uri.EscapeDataString,
            // so a space becomes %20.
            return string.IsNullOrEmpty(value) ? string.Empty : Uri.EscapeDataString(value);
        }
        #endregion

    }
}
