/*
 * Wraps the two UGC HTTP calls. QueryAsync posts a list of module names for a business type and
 * turns the reply's data.modules array into UgcKvRspModel items. ModifyAsync posts field/value
 * pairs for one module along with a version, and returns the server's new version. Both fetch a
 * cookie, send JSON and check status_code, and they turn every failure, thrown exceptions
 * included, into a ResultInfo with status -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using GalvaRia.Http;
using GalvaRia.Model;
using GalvaRia.Util;
using GalvaRia.Logging;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Ugc;

namespace GalvaRia.Business.Ugc
{
    public static class UgcWebHelper
    {
        /// <summary>
        /// UGC查询
        /// - 返回值说明：
        /// - ResultInfo.Status==0时，message返回模块列表UgcKvRspModel[]
        /// </summary>
        /// <param name="bizType"></param>
        /// <param name="modules"></param>
        /// <returns></returns>
        public static async Task<ResultInfo<List<UgcKvRspModel>>> QueryAsync(string bizType, List<string> modules)
        {
            // Null or empty arguments are rejected with status -1 before any network call is made.
            if (string.IsNullOrEmpty(bizType) || modules == null || !modules.Any())
            {
                return new ResultInfo<List<UgcKvRspModel>>(-1, "参数异常", null);
            }
            try
            {
                // The business type goes into the endpoint address, while the module names go in
                // the body.
                string url = HttpEndpoints.Resolve(UrlType.UgcV4Query, bizType);
                string cookie = await CookieManager.ForceGetCookie();
                var jsonObj = new JsonObject();
                jsonObj["from"] = "futures-macos";
                var moduleArray = new JsonArray();
                foreach (var module in modules)
                {
                    moduleArray.Add(module);
                }
                jsonObj["modules"] = moduleArray;
                string jsonString = jsonObj.ToJsonString();
                // Body example for modules ["trade_setting","contract_list"]:
                // {"from":"futures-macos","modules":["trade_setting","contract_list"]}.
                var rspString = await HttpHelper.PostStringAsync(url, jsonString, "application/json", 4000, cookie: cookie);
                if (string.IsNullOrEmpty(rspString))
                {
                    return new ResultInfo<List<UgcKvRspModel>>(-1, "UGC响应内容为空", null);
                }

                var rspObj = JsonHelper.ParseObject(rspString);
                if (rspObj == null)
                {
                    return new ResultInfo<List<UgcKvRspModel>>(-1, "UGC响应内容json序列化结果为空", null);
                }
                // ToString reads status_code whether it is a JSON number or a string, and a
                // missing key yields the no-status-code failure.
                var statusCode = rspObj["status_code"]?.ToString();
                if (string.IsNullOrEmpty(statusCode))
                {
                    return new ResultInfo<List<UgcKvRspModel>>(-1, "UGC无返回状态码", null);
                }
                // A non-numeric or non-zero status_code counts as a failure, and its status_msg
                // becomes the message, or an empty string when status_msg is absent.
                if (!int.TryParse(statusCode, out int retCode) || retCode != 0)
                {
                    string retMsg = rspObj["status_msg"]?.ToString();
                    return new ResultInfo<List<UgcKvRspModel>>(-1, retMsg ?? "", null);
                }
                // ParseQueryRsp parses the reply text again. A successful call can still return an
                // empty list when data.modules is absent.
                var modList = ParseQueryRsp(rspString);
                return new ResultInfo<List<UgcKvRspModel>>(0, "ok", modList);
            }
            catch (Exception ex)
            {
                // Exceptions from the cookie fetch, the request or parsing all land here, are
                // reported, and become status -1.
                APMException.AddQuoteExceptionAndLocal(ex, "UgcWebHelper.QueryAsync", "");
                return new ResultInfo<List<UgcKvRspModel>>(-1, "请求接口异常", null);
            }
        }

        /// <summary>
        /// UGC修改
        /// - 返回值说明：
        /// - ResultInfo.Status==0时，message返回模块最新的版本Version
        /// </summary>
        /// <param name="bizType"></param>
        /// <param name="module"></param>
        /// <param name="version"></param>
        /// <param name="fieldValues"></param>
        /// <returns></returns>
        public static async Task<ResultInfo<int>> ModifyAsync(string bizType, string module,
                                                        int version, Dictionary<string, string> fieldValues)
        {
            if (string.IsNullOrEmpty(bizType) || string.IsNullOrEmpty(module)
                || fieldValues == null || !fieldValues.Any())
            {
                return new ResultInfo<int>(-1, "参数异常", 0);
            }
            try
            {
                string url = HttpEndpoints.Resolve(UrlType.UgcV4Modify, bizType);
                string cookie = await CookieManager.ForceGetCookie();
                var jsonObj = new JsonObject();
                jsonObj["from"] = "futures-macos";
                jsonObj["module"] = module;
                // The version sent is the one the caller passes. Body example:
                // {"from":"futures-macos","module":"trade_setting","version":3,"fields":[{"field":"k","value":"v"}]}.
                jsonObj["version"] = version;
                var filedArray = new JsonArray();
                // Each dictionary entry becomes one {field, value} object, and because dictionary
                // keys are unique, no field is sent twice.
                foreach (var pair in fieldValues)
                {
                    var item = new JsonObject();
                    item["field"] = pair.Key;
                    item["value"] = pair.Value;
                    filedArray.Add(item);
                }
                jsonObj["fields"] = filedArray;
                string jsonString = jsonObj.ToJsonString();
                var rspString = await HttpHelper.PostStringAsync(url, jsonString, "application/json", 4000, cookie: cookie);
                if (string.IsNullOrEmpty(rspString))
                {
                    return new ResultInfo<int>(-1, "UGC响应内容为空", 0);
                }

                var rspObj = JsonHelper.ParseObject(rspString);
                if (rspObj == null)
                {
                    return new ResultInfo<int>(-1, "UGC响应内容json序列化结果为空", 0);
                }
                var statusCode = rspObj["status_code"]?.ToString();
                if (string.IsNullOrEmpty(statusCode))
                {
                    return new ResultInfo<int>(-1, "UGC无返回状态码", 0);
                }
                if (!int.TryParse(statusCode, out int retCode) || retCode != 0)
                {
                    string retMsg = rspObj["status_msg"]?.ToString();
                    return new ResultInfo<int>(-1, retMsg ?? "", 0);
                }
                // Success also requires data.version to parse as an integer; otherwise the result
                // is status -1 even though the server reported code 0.
                var verString = rspObj["data"]?["version"]?.ToString();
                if (string.IsNullOrEmpty(verString) || !int.TryParse(verString, out int retVersion))
                {
                    return new ResultInfo<int>(-1, "UGC无返回版本号", 0);
                }
                return new ResultInfo<int>(0, "ok", retVersion);
            }
            catch (Exception ex)
            {
                APMException.AddQuoteExceptionAndLocal(ex, "UgcWebHelper.ModifyAsync", "");
                return new ResultInfo<int>(-1, "请求接口异常", 0);
            }
        }

        /// <summary>
        /// Builds one UgcKvRspModel per entry in data.modules. Entries that are null, or whose
        /// version does not parse as an integer, are skipped, and a missing module name or fields
        /// node becomes an empty string.
        /// </summary>
        private static List<UgcKvRspModel> ParseQueryRsp(string rsp)
        {
            List<UgcKvRspModel> modList = new List<UgcKvRspModel>();
            var rspObj = JsonHelper.ParseObject(rsp);
            var dataArray = rspObj?["data"]?["modules"]?.AsArray();
            if (dataArray != null)
            {
                foreach (JsonNode? dataObj in dataArray)
                {
                    if (dataObj == null) continue;
                    int version = 0;
                    if (int.TryParse(dataObj["version"]?.ToString(), out version))
                    {
                        string module = dataObj["module"]?.ToString() ?? "";
                        // The fields node is kept as its ToString text rather than parsed, leaving
                        // its interpretation to the caller.
                        var fields = dataObj["fields"]?.ToString() ?? "";
                        UgcKvRspModel item = new UgcKvRspModel(module, fields, version);
                        modList.Add(item);
                    }
                }
            }
            return modList;
        }
    }
}
