/*
 * Calls the UGC key-value service over HTTP. QueryAsync fetches several modules of one business
 * type, and ModifyAsync writes field values to a single module at a given version. Each posts a
 * JSON body with a fixed from tag, a force-fetched cookie and a timeout value of 4000. Both check
 * the response the same way: it must be non-empty, parse as JSON, and carry a status_code that
 * parses to 0. Every failure, including thrown exceptions, becomes a ResultInfo with code -1 and a
 * message rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using GalvaRia.Business.Authentication;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Util;

namespace GalvaRia.Business.Ugc;

public static class UgcWebHelper
{

    /// <summary>
    /// 调用UGC查询接口
    /// </summary>
    /// <param name="bizType"></param>
    /// <param name="modules"></param>
    /// <returns></returns>
    public static async Task<ResultInfo<List<UgcKvRspModel>>> QueryAsync(string bizType, List<string> modules)
    {
        // Rejects an empty bizType, or a null or empty module list, before any network work.
        if (string.IsNullOrEmpty(bizType) || modules == null || modules.Count == 0)
        {
            return new(-1, "参数异常");
        }

        try
        {
            // bizType only shapes the resolved URL; the body carries just the from tag and the
            // module names.
            var url = HttpEndpoints.Resolve(UrlType.UgcKVQueryUrl, bizType);
            string cookie = await CookieManager.ForceGetCookie();
            var reqJsonNode = new JsonObject();

            reqJsonNode["from"] = "futures-macos";

            var modulesArray = new JsonArray();
            foreach (var module in modules)
            {
                modulesArray.Add(module);
            }

            reqJsonNode["modules"] = modulesArray;

            var reqJsonStr = reqJsonNode.ToJsonString();

            var rsp = await HttpHelper.PostStringAsync(
                url,
                reqJsonStr,
                contentType: "application/json",
                timeout: 4000,
                cookie: cookie);

            if (string.IsNullOrEmpty(rsp))
                return new ResultInfo<List<UgcKvRspModel>>(-1, "UGC响应内容为空");

            var rspJsonData = JsonHelper.ParseObject(rsp);
            if (rspJsonData == null)
                return new ResultInfo<List<UgcKvRspModel>>(-1, "UGC响应内容json序列化结果为空");

            // status_code is read as text, so numeric and string JSON values both work. If it is
            // missing, the call fails; any value other than 0 returns status_msg, or empty text,
            // as the message.
            var statusCode = rspJsonData["status_code"]?.ToString();
            if (string.IsNullOrEmpty(statusCode))
                return new ResultInfo<List<UgcKvRspModel>>(-1, "UGC无返回状态码");

            if (!int.TryParse(statusCode, out var statusCode0) || statusCode0 != 0)
            {
                var msg = rspJsonData["status_msg"]?.ToString();
                return new ResultInfo<List<UgcKvRspModel>>(-1, msg ?? "");
            }

            // 解析数据
            var dataKvModels = ParseQueryRsp(rsp);
            return new ResultInfo<List<UgcKvRspModel>>(0, "ok", dataKvModels);
        }
        catch (Exception ex)
        {
            // Exceptions from URL resolution, cookie retrieval, the request or parsing are logged
            // and reported as code -1.
            APMException.AddQuoteExceptionAndLocal(ex, "UgcWebHelper.QueryAsync");
            return new(-1, "请求接口异常");
        }
    }

    /// <summary>
    /// 调用UGC修改接口
    /// </summary>
    /// <param name="bizType"></param>
    /// <param name="module"></param>
    /// <param name="version"></param>
    /// <param name="fieldValues"></param>
    /// <returns></returns>
    public static async Task<ResultInfo<int>> ModifyAsync(string bizType, string module, int version,
        Dictionary<string, string> fieldValues)
    {
        // An empty field dictionary is rejected, so every modify request carries at least one
        // field.
        if (string.IsNullOrEmpty(bizType) || string.IsNullOrEmpty(module) || fieldValues == null ||
            fieldValues.Count == 0)
        {
            return new(-1, "参数异常", 0);
        }

        try
        {
            var url = HttpEndpoints.Resolve(UrlType.UgcKVModifyUrl, bizType);
            var cookie = await CookieManager.ForceGetCookie();
            var reqJsonNode = new JsonObject();

            reqJsonNode["from"] = "futures-macos";
            reqJsonNode["module"] = module;
            // The version is sent exactly as passed in; this method neither reads nor updates any
            // local version store.
            reqJsonNode["version"] = version;

            var fieldsArray = new JsonArray();
            // Each dictionary pair becomes one object with field and value keys, in dictionary
            // enumeration order.
            foreach (var fieldValue in fieldValues)
            {
                var jsonObject = new JsonObject();
                jsonObject["field"] = fieldValue.Key;
                jsonObject["value"] = fieldValue.Value;
                fieldsArray.Add(jsonObject);
            }

            reqJsonNode["fields"] = fieldsArray;

            var reqJsonStr = reqJsonNode.ToJsonString();

            var rsp = await HttpHelper.PostStringAsync(
                url,
                reqJsonStr,
                contentType: "application/json",
                timeout: 4000,
                cookie: cookie
            );


            if (string.IsNullOrEmpty(rsp))
                return new(-1, "UGC响应内容为空", 0);

            var rspJsonData = JsonHelper.ParseObject(rsp);
            if (rspJsonData == null)
                return new(-1, "UGC响应内容json序列化结果为空", 0);
            var statusCode = rspJsonData["status_code"]?.ToString();
            if (string.IsNullOrEmpty(statusCode))
                return new(-1, "UGC无返回状态码", 0);

            if (!int.TryParse(statusCode, out var statusCode0) || statusCode0 != 0)
            {
                var msg = rspJsonData["status_msg"]?.ToString();
                return new(-1, msg ?? "", 0);
            }

            // A success status still fails if data.version is missing or not an integer. Example:
            // data {"version": 7} returns code 0, "ok" and 7.
            var data = rspJsonData["data"]?["version"]?.ToString();
            if(string.IsNullOrEmpty(data) || !int.TryParse(data, out var newVersion))
                return new(-1, "UGC无返回版本号", 0);
            return new(0, "ok",newVersion);
        }
        catch (Exception ex)
        {
            APMException.AddQuoteExceptionAndLocal(ex, "UgcWebHelper.ModifyAsync");
            return new(-1, "请求接口异常", 0);
        }
    }

    /// <summary>
    /// 解析UGC请求的返回值
    /// </summary>
    /// <param name="rsp"></param>
    /// <returns></returns>
    private static List<UgcKvRspModel> ParseQueryRsp(string rsp)
    {
        // A missing data.modules gives an empty list. Entries that are null, or whose version does
        // not parse as an integer, are skipped. A missing module name or fields becomes empty
        // text, and fields stays as undecoded JSON text. Example:
        // {"module":"m","version":"3","fields":[]} yields one model with version 3.
        var ugcKvRspModels = new List<UgcKvRspModel>();
        var jsonModel = JsonHelper.ParseObject(rsp);
        var modules = jsonModel?["data"]?["modules"]?.AsArray();
        if (modules != null)
        {
            foreach (var x in modules)
            {
                if (x == null) continue;
                if (int.TryParse(x["version"]?.ToString(), out var version))
                {
                    var ugcKvRspModel = new UgcKvRspModel(x["module"]?.ToString() ?? "", x["fields"]?.ToString() ?? "",
                        version);
                    ugcKvRspModels.Add(ugcKvRspModel);
                }
            }
        }

        return ugcKvRspModels;
    }
}
