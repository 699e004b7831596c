/*
 * Looks up and creates simulated-trading accounts over HTTP, reporting each outcome as a
 * ResultInfo<string>. The code is 0 with the account on success, usually -1 on failure, -2 when
 * the user has not entered the competition, or the server's own code when registration is refused.
 * GetMatchAccount reads the competition account list using a session cookie. GetAccount logs in
 * and falls back to RegisterAccount when login returns a nonzero code. Both account calls share
 * RequestAccountAsync, which posts the JSON request, logs failures and rethrows. GetMatchAccount
 * and GetAccount turn exceptions into -1 results carrying the message, while RegisterAccount
 * called directly lets them propagate.
 */
using GalvaRia.Business.Authentication;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Util;
using System.Runtime.CompilerServices;

namespace GalvaRia.Business;

public class SimulateTrade
{
    /// <summary>
    /// Branch ID sent in every account request.
    /// </summary>
    private const int SimulationBranchId = 1;

    /// <summary>
    /// Returns the user's competition account. A -652 code or an empty list yields -2 before any
    /// other nonzero code is reported. With matchID, the entry whose match_code equals it is used,
    /// giving an empty account with code 0 when none matches. Without matchID, the last entry is
    /// used.
    /// </summary>
    public static async Task<ResultInfo<string>> GetMatchAccount(string jalsavanUserID, string matchID = "")
    {
        try
        {
            if (string.IsNullOrWhiteSpace(jalsavanUserID))
            {
                return new ResultInfo<string>(-1, "星衡ID为空");
            }

            string url = HttpEndpoints.Resolve(UrlType.SimulateMatchAccountUrl);
            string response;
            // The request carries the cookie from CookieManager.ForceGetCookie; an empty response
            // body is reported as a connection failure.
            string? myCookie = await CookieManager.ForceGetCookie();
            response = await HttpHelper.GetStringAsync(url, "application/x-www-form-urlencoded", cookie: myCookie);
            if (string.IsNullOrEmpty(response))
            {
                return new ResultInfo<string>(-1, "连接失败,请检查代理");
            }
            SimulateTradeMatch? result = JsonHelper.DeserializeObjectByString<SimulateTradeMatch?>(response);
            if (result == null)
            {
                return new ResultInfo<string>(-1, "模拟大赛接口异常");
            }
            if (result.code == -652 || result.data == null || result.data.Count == 0)
            {
                return new ResultInfo<string>(-2, "用户未报名参加模拟大赛");
            }
            if (result.code != 0)
            {
                return new ResultInfo<string>(-1, result.msg);
            }

            if (!string.IsNullOrEmpty(matchID))
            {
                Match? match = result.data.Find(x => x.match_code == matchID);
                return new ResultInfo<string>(0, "OK", match == null ? "" : match.account);
            }
            else
            {
                // The list is non-empty here because of the earlier check, so Last does not throw.
                Match? match = result.data.Last();
                return new ResultInfo<string>(0, "OK", match == null ? "" : match.account);
            }


        }
        catch (Exception ex)
        {
            return new ResultInfo<string>(-1, ex.Message);
        }
    }

    /// <summary>
    /// Logs in first. Any nonzero login code triggers a registration attempt, whose result is
    /// returned as is. A null code, or a missing or blank usrid, gives -1.
    /// </summary>
    public static async Task<ResultInfo<string>> GetAccount(string jalsavanUserID)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(jalsavanUserID))
            {
                return new ResultInfo<string>(-1, "星衡ID为空");
            }

            AccountResponse? loginResult = await RequestAccountAsync(UrlType.GetMoNiAccountUrl, jalsavanUserID);
            if (loginResult?.code == null)
            {
                return new ResultInfo<string>(-1, "模拟交易账户接口异常");
            }

            if (loginResult.code != 0)
            {
                return await RegisterAccount(jalsavanUserID);
            }

            if (string.IsNullOrWhiteSpace(loginResult.data?.usrid))
            {
                return new ResultInfo<string>(-1, "模拟交易账户接口未返回资金账号");
            }

            return new ResultInfo<string>(0, "OK", loginResult.data.usrid);
        }
        catch (Exception ex)
        {
            return new ResultInfo<string>(-1, ex.Message);
        }
    }

    /// <summary>
    /// Creates the account. A refusal keeps the server's code and message, with a fixed message
    /// when msg is null. Exceptions from the request are not caught here.
    /// </summary>
    public static async Task<ResultInfo<string>> RegisterAccount(string jalsavanUserID)
    {
        if (string.IsNullOrWhiteSpace(jalsavanUserID))
        {
            return new ResultInfo<string>(-1, "星衡ID为空");
        }

        AccountResponse? registerResult = await RequestAccountAsync(UrlType.SimulateRegisterAccountUrl, jalsavanUserID);
        if (registerResult?.code == null)
        {
            return new ResultInfo<string>(-1, "模拟交易注册接口异常");
        }

        if (registerResult.code != 0)
        {
            return new ResultInfo<string>(registerResult.code.Value, registerResult.msg ?? "模拟交易注册失败");
        }

        if (string.IsNullOrWhiteSpace(registerResult.data?.usrid))
        {
            return new ResultInfo<string>(-1, "模拟交易注册接口未返回资金账号");
        }

        return new ResultInfo<string>(0, "OK", registerResult.data.usrid);
    }

    /// <summary>
    /// Posts the shared request body to the endpoint's resolved URL and returns whatever JsonHelper
    /// deserializes from the reply. Only the login and create-account endpoints are accepted; any
    /// other UrlType throws ArgumentOutOfRangeException before the request is sent and without
    /// logging.
    /// </summary>
    private static async Task<AccountResponse?> RequestAccountAsync(UrlType endpoint, string jalsavanUserID)
    {
        SimulateTradeRequest<string, string, int> request = new(jalsavanUserID, "2", SimulationBranchId);
        string pointName = endpoint switch
        {
            UrlType.GetMoNiAccountUrl => "login",
            UrlType.SimulateRegisterAccountUrl => "createAccount",
            _ => throw new ArgumentOutOfRangeException(nameof(endpoint)),
        };
        try
        {
            string body = JsonHelper.SerializeObjectByModelOrThrow(request);
            string response = await HttpHelper.PostStringAsync(HttpEndpoints.Resolve(endpoint), body);
            return JsonHelper.DeserializeObjectByString<AccountResponse>(response);
        }
        catch (HttpRequestFailedException ex)
        {
            // Logs the action, the HTTP status or "none", and the inner exception's type name, or
            // this exception's own when there is none; no message text or user ID is written.
            LogHelper.Trade.LogError($"[SimulateTrade] action={pointName} stage=http-failure status={ex.StatusCode?.ToString() ?? "none"} cause={ex.InnerException?.GetType().Name ?? ex.GetType().Name}");
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"[SimulateTrade] action={pointName} stage=request-failure cause={ex.GetType().Name}");
            throw;
        }
    }

    /// <summary>
    /// Body of the login and create-account requests: user ID, platform ("2") and branch ID. The
    /// server's JSON names are not known here; the lower-case names follow AccountResponse.
    /// </summary>
    private sealed record SimulateTradeRequest<TUser, TPlatform, TBranch>(TUser userid, TPlatform platform, TBranch branchid);

    /// <summary>
    /// The nullable code lets callers tell a missing code, reported as an interface error, from a
    /// server rejection.
    /// </summary>
    private class AccountResponse
    {
        public int? code { get; set; }

        public string? msg { get; set; }

        public Account? data { get; set; }
    }

    private class Account
    {
        public string? usrid { get; set; }
    }

    private class SimulateTradeMatch
    {
        public int code { get; set; }
        public string msg { get; set; }
        public List<Match> data { get; set; }
    }

    public class Match
    {
        public string match_code { get; set; }
        public string account { get; set; }
        public string title { get; set; }
        public string subtitle { get; set; }
        public string icon { get; set; }
        public string time { get; set; }
        public string count_id { get; set; }
        public string number { get; set; }
    }

    /// <summary>
    /// Always reports false.
    /// </summary>
    public static bool IsNewSimulateMatch()
    {
        return false;
    }

    public static void SimulateMatchClicked()
    {

    }
}
