/*
 * Fetches futures reference data from web endpoints and falls back to a local SQLite backup. Each
 * getter takes a response from the cache or the web and checks it with ValidFuturesResponse. A
 * valid response is written to FuturesDataBackupManager; otherwise an APM error is logged and the
 * cache is read again. The JSON "data" field of the chosen response is then deserialized,
 * decrypted first for company details. Failures at any step return null or default instead of
 * throwing.
 */
using GalvaRia.Logging;
using GalvaRia.Http;
using GalvaRia.ServiceBase.Kc9Routing;
using GalvaRia.Model.Models;
using GalvaRia.Util;

namespace GalvaRia.ServiceBase.FuturesWeb;

public static class FuturesWebDataHelper
{
    public static async Task<List<ServerCompany>> GetFuturesCompaniesAsync(string url, bool isGetFromWebFirst,
        string remoteVersion)
    {
        try
        {
            //从本地获取
            string response = null;
            // When isGetFromWebFirst is false, the cache is read first and the web is asked only
            // if the cached response fails validation.
            if (!isGetFromWebFirst)
            {
                response = await FuturesDataBackupManager.Instance
                    .QueryAsync(FuturesDataType.COMPANIESDETAIL.ToString())
                    .ConfigureAwait(false);
            }

            //本地无数据或者isGetFromWebFirst 从接口获取
            if (isGetFromWebFirst || !ValidFuturesResponse(response))
            {
                response = await GetFuturesDataFromWebAsync(url).ConfigureAwait(false);
            }

            // Web 响应通过校验则更新缓存，否则回退读取本地缓存
            if (ValidFuturesResponse(response))
            {
                // A response read from the cache also lands here and is written back unchanged,
                // because this branch does not check where the response came from. remoteVersion
                // is stored in COMPANYVERSION either way.
                await FuturesDataBackupManager.Instance
                    .UpdateDataAsync(FuturesDataType.COMPANIESDETAIL.ToString(), response);
                await FuturesDataBackupManager.Instance.UpdateDataAsync(FuturesDataType.COMPANYVERSION.ToString(),
                    remoteVersion);
            }
            else
            {
                // Reached when the web response is invalid (in cache-first mode, after the cache
                // has already failed); the cache is then read once more.
                APMException.AddErrorLog("FuturesWebRequestFailed", FuturesDataType.COMPANIESDETAIL.ToString(), "",
                    FuturesDataType.COMPANIESDETAIL.GetEnumDescription() ?? "");
                response = await FuturesDataBackupManager.Instance
                    .QueryAsync(FuturesDataType.COMPANIESDETAIL.ToString())
                    .ConfigureAwait(false);
                if (!ValidFuturesResponse(response))
                {
                    LogHelper.Trade.LogError($"GetFuturesDataAsync:Get COMPANIESDETAIL cache failed");
                    return null;
                }

                LogHelper.Trade.LogInfo($"GetFuturesDataAsync:Get COMPANIESDETAIL cache success");
            }

            var result = JsonHelper.ParseObject(response);
            // A missing or empty data field returns null, even when the code was "0".
            var resultDataStr = result?["data"]?.ToString();
            if (string.IsNullOrEmpty(resultDataStr))
            {
                LogHelper.Trade.LogError("GetFuturesDataAsync:Get COMPANIESDETAIL failed, response missing data field");
                return null;
            }

            // Company details are decrypted with Kc9Router.AesDecrypt before being deserialized
            // into the list.
            resultDataStr = Kc9Router.AesDecrypt(3, resultDataStr);
            return JsonHelper.DeserializeObjectByString<List<ServerCompany>>(resultDataStr);
        }
        catch (Exception ex)
        {
            APMException.AddTradeExceptionAndLocal(ex, "FuturesWebDataHelper.GetFuturesDataAsync.COMPANIESDETAIL", ex.ToString()??"");
            return null;
        }
    }
    
    public static async Task<T> GetFuturesDataAsync<T>(string url, FuturesDataType dataType, bool isGetFromWebFirst = true)
    {
        try
        {
            //从本地获取
            string response = null;
            if (!isGetFromWebFirst)
            {
                response = await FuturesDataBackupManager.Instance.QueryAsync(dataType.ToString()).ConfigureAwait(false);
            }

            //本地无数据或者isGetFromWebFirst 从接口获取
            if (isGetFromWebFirst || !ValidFuturesResponse(response, FuturesDataType.COMPANIESDETAIL))
            {
                // Validation here is passed COMPANIESDETAIL whatever dataType is.
                // ValidFuturesResponse checks only the code field, so the argument has no effect.
                response = await GetFuturesDataFromWebAsync(url).ConfigureAwait(false);
            }

            // Web 响应通过校验则更新缓存，否则回退读取本地缓存
            if (ValidFuturesResponse(response, FuturesDataType.COMPANIESDETAIL))
            {
                await FuturesDataBackupManager.Instance.UpdateDataAsync(dataType.ToString(), response);
            }
            else
            {
                APMException.AddErrorLog("FuturesWebRequestFailed", dataType.ToString(), "", dataType.GetEnumDescription() ?? "");
                response = await FuturesDataBackupManager.Instance.QueryAsync(dataType.ToString()).ConfigureAwait(false);
                if (!ValidFuturesResponse(response, FuturesDataType.COMPANIESDETAIL))
                {
                    LogHelper.Trade.LogError($"GetFuturesDataAsync:Get {dataType} cache failed");
                    return default(T);
                }

                LogHelper.Trade.LogInfo($"GetFuturesDataAsync:Get {dataType} cache success");
            }

            var result = JsonHelper.ParseObject(response);
            var resultDataStr = result?["data"]?.ToString();
            if (string.IsNullOrEmpty(resultDataStr))
            {
                LogHelper.Trade.LogError($"GetFuturesDataAsync:Get {dataType} failed, response missing data field");
                return default(T);
            }
            
            // Unlike the company getter, the data field is deserialized directly, without
            // decryption.
            return JsonHelper.DeserializeObjectByString<T>(resultDataStr);
        }
        catch (Exception ex)
        {
            APMException.AddTradeExceptionAndLocal(ex, $"FuturesWebDataHelper.GetFuturesDataAsync.{dataType}", ex.ToString()??"");
            return default(T);
        }
    }

    /// <summary>
    /// Reads only the cache, never the web. It decrypts the data field only for COMPANIESDETAIL,
    /// matching what the public getters return for each type.
    /// </summary>
    private static async Task<T> GetFuturesDataAsyncDebugMode<T>(FuturesDataType dataType)
    {
        var response = await FuturesDataBackupManager.Instance.QueryAsync(dataType.ToString()).ConfigureAwait(false);
        if (!ValidFuturesResponse(response, FuturesDataType.COMPANIESDETAIL))
        {
            return default(T);
        }

        var result = JsonHelper.ParseObject(response);
        var resultDataStr = result?["data"]?.ToString();
        if (string.IsNullOrEmpty(resultDataStr))
        {
            return default(T);
        }

        if (dataType == FuturesDataType.COMPANIESDETAIL)
        {
            resultDataStr = Kc9Router.AesDecrypt(3, resultDataStr);
        }
        return JsonHelper.DeserializeObjectByString<T>(resultDataStr);
    }
    public static async Task<string> GetFuturesDataAsStringAsync(string url, FuturesDataType dataType,
        Func<string, FuturesDataType, bool> validFunc = null)
    {
        try
        {
            // Without a custom validator the default code check is used; the delegate receives
            // both the response and dataType.
            validFunc ??= ValidFuturesResponse;
            var response = await GetFuturesDataFromWebAsync(url).ConfigureAwait(false);
            var isValid = false;
            try
            {
                // A validator that throws is logged and treated as a failed check, which sends the
                // call to the cache fallback.
                isValid = validFunc.Invoke(response, dataType);
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "FuturesWebDataHelper.GetFuturesDataAsStringAsync.ValidFuturesResponse", ex.ToString()??"");
            }
            
            // validFunc 验证通过则更新缓存，否则回退读取本地缓存
            if (isValid)
            {
                await FuturesDataBackupManager.Instance.UpdateDataAsync(dataType.ToString(), response);
            }
            else
            {
                APMException.AddErrorLog("FuturesWebRequestFailed", dataType.ToString(), "", dataType.GetEnumDescription() ?? "");
                response = await FuturesDataBackupManager.Instance.QueryAsync(dataType.ToString())
                    .ConfigureAwait(false);
                // This second validation is outside the inner try, so an exception here reaches
                // the outer catch and returns null.
                if (!validFunc.Invoke(response, dataType))
                {
                    LogHelper.Trade.LogError($"FuturesDataAsString:Get {dataType} cache failed");
                    return null;
                }

                LogHelper.Trade.LogInfo($"FuturesDataAsString:Get {dataType} cache success");
            }

            // Returns the raw response text rather than its data field, with no decryption.
            return response;
        }
        catch (Exception ex)
        {
            APMException.AddTradeExceptionAndLocal(ex, $"FuturesWebDataHelper.GetFuturesDataAsStringAsync.{dataType}", ex.ToString()??"");
            return null;
        }
    }

    public static async Task<string> GetFuturesVersionAsync()
    {
        try
        {
            // Never reads or writes the cache; null tells callers that no remote version is known.
            var response = await GetFuturesDataFromWebAsync(HttpEndpoints.Resolve(UrlType.UrlVersion))
                .ConfigureAwait(false);
            // response 非法时返回 null
            if (!ValidFuturesResponse(response, FuturesDataType.COMPANYVERSION))
            {
                return null;
            }

            var result = JsonHelper.ParseObject(response);
            // The version is the data field converted to text.
            return result?["data"]?.ToString();
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"FuturesVersion:Get failed, {ex}");
            return null;
        }
    }

    private static async Task<string> GetFuturesDataFromWebAsync(string url)
    {
        try
        {
            // Any HTTP exception is logged and becomes null, which every caller's validation
            // treats as an invalid response.
            return await HttpHelper.GetStringAsync(url, "application/x-www-form-urlencoded", 3000).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"Get {url} failed, {ex}");
            return null;
        }
    }

    /// <summary>
    /// Valid means a non-empty string that parses to JSON with a code field converting to "0"; a
    /// code of 1, a missing code or unparseable text fails. dataType is not read, so every data
    /// type is judged the same way.
    /// </summary>
    private static bool ValidFuturesResponse(string response, FuturesDataType dataType = FuturesDataType.COMPANIESDETAIL)
    {

        try
        {
            if (string.IsNullOrEmpty(response))
            {
                return false;
            }

            var result = JsonHelper.ParseObject(response);
            if (result is null)
            {
                return false;
            }

            // 仅校验返回码成功
            var code = result["code"]?.ToString();
            if (code != "0")
            {
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError(ex.ToString());
            return false;
        }
    }
}
