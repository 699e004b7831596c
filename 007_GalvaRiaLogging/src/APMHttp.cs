/*
 * Builds JSON payloads for HTTP monitoring and posts them through APMImport.AddApmLog under module
 * pc-http, with one log type per outcome: count, successful time cost, error and timeout. Each
 * payload starts from CreateHttpBody's proxyVersion and url. The error and timeout paths also add
 * request details when a request message is given.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using GalvaRia.Util;
using GalvaRia.Logging;


namespace GalvaRia.Logging
{
    /// <summary>
    /// 性能监控类-HTTP部分
    /// </summary>
    public class APMHttp
    {
        static JsonObject CreateHttpBody(string url)
        {
            return new JsonObject
            {
                { "proxyVersion", "1.0" },
                { "url", url },
            };
        }

        /// <summary>
        /// Nothing is added for a null request. ContentLength falls back to 0 when there is no
        /// content or no known length, and KeepAlive is true unless ConnectionClose is explicitly
        /// true.
        /// </summary>
        static void AddHttpRequest(HttpRequestMessage? request, JsonObject json, int timeOut)
        {
            if (request != null)
            {
                json.Add("ContentLength", request.Content?.Headers.ContentLength ?? 0);
                json.Add("Host", request.RequestUri?.Host ?? string.Empty);
                json.Add("KeepAlive", !(request.Headers.ConnectionClose ?? false));
                json.Add("Method", request.Method.ToString() ?? string.Empty);
                json.Add("ProtocolVersion", request.Version.ToString());
                json.Add("RequestUri", request.RequestUri?.ToString() ?? string.Empty);
                json.Add("Timeout", timeOut);
                json.Add("UserAgent", request.Headers.UserAgent?.ToString() ?? string.Empty);
            }
        }

        public static void AddHttpCount(string url)
        {
            var json = CreateHttpBody(url);

            var extData = json.ToJsonString();

            APMImport.AddApmLog("pc-http", "apm_count", "Http", "Count", "0", extData);
        }

        /// <summary>
        /// Host is added here rather than in CreateHttpBody, because JsonObject.Add throws on a
        /// duplicate key.
        /// </summary>
        public static void AddHttpTimeCost(string url, int timeCost, string host, string bussiness, string subName = "", string extData = "")
        {
            JsonObject json = CreateHttpBody(url);

            json.Add("timeCost", timeCost);
            json.Add("Host", host);

            var data = json.ToJsonString();

            // extData is passed through unchanged as AddApmLog's extra field, separate from the
            // JSON built here.
            APMImport.AddApmLog("pc-http", "apm_http_ok", bussiness,subName, "0", data,extData);
        }


        public static void AddHttpErrorLog(string url, string errorCode, string errorMsg, HttpRequestMessage? webRequest, string bussiness , int timeOut)
        {
            var json = CreateHttpBody(url);
            json.Add("errMsg", errorMsg);
            AddHttpRequest(webRequest, json, timeOut);

            var extData = json.ToJsonString();

            // The caller's errorCode becomes part of the throttle key, so each code is limited
            // separately per window; timeouts use an empty code and share one key per business.
            APMImport.AddApmLog("pc-http", "apm_http_error_request", bussiness, "", errorCode, extData);
        }

        public static void AddHttpTimeout(string url, string errorMsg, HttpRequestMessage? webRequest, string bussiness, int timeOut)
        {
            var json = CreateHttpBody(url);
            json.Add("errMsg", errorMsg);
            AddHttpRequest(webRequest, json, timeOut);

            var extData = json.ToJsonString();

            APMImport.AddApmLog("pc-http", "apm_http_timeout", bussiness, "", "", extData);
        }
    }
}
