/*
 * Provides account analysis for real trading accounts. It checks gray-scale support, signs and
 * verifies the service agreement, builds the encrypted web context, and synchronizes historical
 * settlement statements to the server. SynchronizeAsync drives the main path: it takes a
 * per-account lock, checks server and local agreement state, and derives a date range. It queries
 * each trading day's statement newest first, converts it through the Lua `parseWithText` function
 * and SettlementPayloadParser, and merges the result into an encrypted local cache. It then
 * uploads a Snappy-compressed, KC9-encrypted payload and polls until the server finishes
 * calculating. The static lock and gray-scale dictionaries are shared across all instances, while
 * the lazily fetched RSA public key belongs to one instance.
 */
using System.IO;
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Http;
using GalvaRia.Interface.AccountAnalysis;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.Kc9Routing;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using NLua;
using Snappier;

namespace GalvaRia.Business.AccountAnalysis;

/// <summary>
/// Every public method calls TryGetIdentity before any network request. When the account is not
/// eligible, it returns false, null or a failed result instead of going further.
/// </summary>
public sealed class AccountAnalysisService : IAccountAnalysisService
{
    /// <summary>
    /// Floor for the synchronization start date. ResolveAuthorizationStartDate raises earlier
    /// server start times to this day, and ResolveSynchronizationStartDate uses it when the server
    /// start time cannot be parsed.
    /// </summary>
    private static readonly DateOnly MinimumSupportedDate = new(2021, 1, 1);
    /// <summary>
    /// BuildRequestDatesAsync keeps only this many of the most recent candidate dates, so one
    /// synchronization never queries more than 300 settlement statements.
    /// </summary>
    private const int MaxRequestDays = 300;
    /// <summary>
    /// Upper bound on GetSettlementInfo calls per trading day inside GetSettlementWithRetryAsync.
    /// </summary>
    private const int SettlementRetryCount = 3;
    /// <summary>
    /// Requests taking at least this long are logged even when they succeed, so slow counters show
    /// up in the trace.
    /// </summary>
    private const int SlowSettlementRequestMilliseconds = 1000;
    /// <summary>
    /// Sent both in the web context and as `terminal` in the upload form.
    /// </summary>
    private const string Terminal = "10";
    /// <summary>
    /// Sent as `enversion` in the upload form only.
    /// </summary>
    private const string EnvironmentVersion = "version_futures_1";
    /// <summary>
    /// Static, so every service instance serializes synchronization of the same Account-Qsid-Wtid
    /// key on one SemaphoreSlim(1, 1).
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> AccountLocks = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by Qsid-Wtid only, so all accounts on the same pair share one answer. Only parsed
    /// server answers are stored, so failed checks are retried on the next call.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> GrayCache = new(StringComparer.Ordinal);
    private readonly IAuthenticationService _authenticationService;
    /// <summary>
    /// Base64 public key fetched on first use by EncryptParameterAsync and reused for every later
    /// encryption by this instance.
    /// </summary>
    private string? _rsaPublicKey;

    public AccountAnalysisService(IAuthenticationService authenticationService)
    {
        _authenticationService = authenticationService ?? throw new ArgumentNullException(nameof(authenticationService));
    }

    /// <summary>
    /// Returns the cached answer when present. Otherwise it posts the plain company and counter ids
    /// and caches the server's `data.option` flag. Any failure yields false.
    /// </summary>
    public async Task<bool> IsSupportedAsync(ITradeCaller caller)
    {
        if (!TryGetIdentity(caller, out AccountIdentity? identity))
            return false;

        string cacheKey = $"{identity!.Qsid}-{identity.Wtid}";
        if (GrayCache.TryGetValue(cacheKey, out bool supported))
            return supported;

        try
        {
            JsonObject body = new()
            {
                ["company_id"] = identity.Qsid,
                ["counter_id"] = identity.Wtid,
                ["platform"] = "pc"
            };
            JsonObject? response = await PostJsonAsync(UrlType.AccountAnalysisGrayScale, body)
                .ConfigureAwait(false);
            // Needs `code` "0" and an `option` that bool.TryParse accepts ("true"/"false" in any
            // case). Anything else returns false without touching GrayCache.
            if (response?["code"]?.ToString() != "0" ||
                !bool.TryParse(response["data"]?["option"]?.ToString(), out bool gray))
            {
                return false;
            }
            GrayCache[cacheKey] = gray;
            return gray;
        }
        catch (Exception ex)
        {
            // Network or parse exceptions are logged and reported as unsupported, and the cache is
            // left untouched.
            LogHelper.Trade.LogError($"AccountAnalysis gray scale request failed: {ex}");
            return false;
        }
    }

    /// <summary>
    /// True only when the server reports the agreement signed and the local agreement.json also has
    /// Accepted set. A failed permission request gives false.
    /// </summary>
    public async Task<bool> IsAgreementSignedAsync(ITradeCaller caller)
    {
        using OperationTiming timing = new("agreement");
        if (!TryGetIdentity(caller, out AccountIdentity? identity))
            return false;
        timing.StartStage("authorization");
        AccountAuthorizationState? state = await GetAuthorizationStateAsync(identity!).ConfigureAwait(false);
        // The local file is written only by a successful SignAgreementAsync under the same storage
        // identity, so a server-side signature alone is not enough.
        return state?.AgreementSigned == true && LoadLocalAgreementState(identity!).Accepted;
    }

    /// <summary>
    /// Posts the RSA-encrypted identity to the sign endpoint and, on `code` "0", records acceptance
    /// locally. Exceptions, including an unavailable RSA key, become a failed result.
    /// </summary>
    public async Task<AccountAnalysisOperationResult> SignAgreementAsync(ITradeCaller caller)
    {
        if (!TryGetIdentity(caller, out AccountIdentity? identity))
            return new AccountAnalysisOperationResult(false, "当前账户不支持账户分析");

        try
        {
            JsonObject body = await BuildEncryptedIdentityBodyAsync(identity!).ConfigureAwait(false);
            JsonObject? response = await PostJsonAsync(UrlType.AccountAnalysisSignPermission, body)
                .ConfigureAwait(false);
            bool success = response?["code"]?.ToString() == "0";
            if (success)
            {
                // This is the marker LoadLocalAgreementState reads back. Without it,
                // IsAgreementSignedAsync and SynchronizeAsync keep treating the agreement as
                // unsigned.
                JsonHelper.SaveJsonFile(new AccountAgreementState { Accepted = true },
                    GetAgreementStatePath(identity!));
            }
            // On failure the server's `msg` is preferred, with a generic failure text when it is
            // absent.
            return new AccountAnalysisOperationResult(
                success,
                success ? "签署成功" : response?["msg"]?.ToString() ?? "签署失败");
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"AccountAnalysis sign failed: {ex}");
            return new AccountAnalysisOperationResult(false, "服务协议签署失败，请稍后重试");
        }
    }

    /// <summary>
    /// Builds the values the H5 page needs. Unlike SignAgreementAsync it has no catch, so an RSA
    /// key or HTTP exception propagates to the caller.
    /// </summary>
    public async Task<AccountAnalysisWebContext?> CreateWebContextAsync(ITradeCaller caller)
    {
        using OperationTiming timing = new("web-context");
        if (!TryGetIdentity(caller, out AccountIdentity? identity))
            return null;

        timing.StartStage("encrypt-context");
        // Encrypted one after another. The first call may also fetch the RSA key, which then
        // serves the second.
        string encryptedUserId = await EncryptParameterAsync(identity!.UserId).ConfigureAwait(false);
        string encryptedAccount = await EncryptParameterAsync(identity.Account).ConfigureAwait(false);
        timing.StartStage("authorization-and-first-upload");
        // Both tasks are started before awaiting so the permission and first-upload requests
        // overlap. Each builds its own encrypted identity body.
        Task<AccountAuthorizationState?> authorizationTask = GetAuthorizationStateAsync(identity);
        Task<FirstUploadState?> firstUploadTask = GetFirstUploadStateAsync(identity);
        await Task.WhenAll(authorizationTask, firstUploadTask).ConfigureAwait(false);
        AccountAuthorizationState? authorization = await authorizationTask.ConfigureAwait(false);
        FirstUploadState? firstUpload = await firstUploadTask.ConfigureAwait(false);
        string? firstUploadDate = NormalizeFirstUploadDate(firstUpload?.StartDate);
        // All four pieces are required. An empty fund_key or a start_date in neither accepted
        // format makes the whole context null.
        if (authorization == null || firstUpload is null || firstUploadDate == null ||
            string.IsNullOrWhiteSpace(firstUpload.FundKey))
        {
            LogHelper.Trade.LogWarn("AccountAnalysis web context is incomplete after synchronization.");
            return null;
        }
        timing.StartStage("trading-day");
        // Only used as the fallback when the authorization start time cannot be parsed.
        DateOnly endDate = await ResolveSynchronizationEndDateAsync(caller).ConfigureAwait(false);
        // For example, StartTime "20240315" produces client end date 2024-03-14, sent as
        // "2024-03-14".
        DateOnly clientEndDate = ResolveWebEndDate(authorization.StartTime, endDate);
        return new AccountAnalysisWebContext(
            encryptedUserId,
            encryptedAccount,
            identity.Qsid,
            identity.Wtid,
            ApplicationHelper.GetExeVersion(),
            Terminal,
            firstUpload.FundKey,
            firstUploadDate,
            clientEndDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Returns a result carrying a message, the number of requested dates and the number of parsed
    /// days. Cancellation during the lock wait propagates, because that await is outside the try.
    /// Later cancellation becomes a "cancelled" result.
    /// </summary>
    public async Task<AccountAnalysisSyncResult> SynchronizeAsync(
        ITradeCaller caller,
        IProgress<AccountAnalysisSyncProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        using OperationTiming timing = new("synchronize");
        // Reported before the identity check, so the UI shows activity even for accounts that are
        // rejected at once.
        progress?.Report(new AccountAnalysisSyncProgress(0, 0, "正在检查历史数据同步状态…"));
        if (!TryGetIdentity(caller, out AccountIdentity? identity))
            return new AccountAnalysisSyncResult(false, "当前账户或柜台不支持账户分析", 0, 0);

        timing.StartStage("support");
        // Re-runs TryGetIdentity internally and may be answered from GrayCache without a request.
        if (!await IsSupportedAsync(caller).ConfigureAwait(false))
            return new AccountAnalysisSyncResult(false, "当前期商暂未开放历史转账查询", 0, 0);

        // The lock is acquired before the try, so the finally block releases it only after a
        // successful wait.
        SemaphoreSlim accountLock = AccountLocks.GetOrAdd(identity!.CacheKey, _ => new SemaphoreSlim(1, 1));
        timing.StartStage("account-lock");
        await accountLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        AccountAnalysisCacheState? cache = null;
        // Set while parsed days exist only in memory, so the finally block can persist partial
        // progress after an error or cancellation.
        bool cacheDirty = false;
        try
        {
            timing.StartStage("authorization");
            AccountAuthorizationState? state = await GetAuthorizationStateAsync(identity).ConfigureAwait(false);
            if (state == null)
                return new AccountAnalysisSyncResult(false, "获取账户分析权限失败，请稍后重试", 0, 0);
            // The same two-sided check as IsAgreementSignedAsync: the server flag and the local
            // acceptance file.
            if (!state.AgreementSigned || !LoadLocalAgreementState(identity).Accepted)
                return new AccountAnalysisSyncResult(false, "账户分析服务协议尚未签署", 0, 0);

            timing.StartStage("investor-metadata");
            // The later of the clamped authorization start and the account open date reported by
            // the counter.
            DateOnly startDate = await ResolveSynchronizationStartDateAsync(caller, state.StartTime)
                .ConfigureAwait(false);
            timing.StartStage("trading-day");
            DateOnly endDate = await ResolveSynchronizationEndDateAsync(caller).ConfigureAwait(false);
            timing.StartStage("cache-load");
            cache = LoadCache(identity);
            // For example, a start of 2024-03-01 with an end of 2024-02-29 means nothing is
            // pending, and the run ends before the calendar or Lua are touched.
            bool pendingDates = startDate <= endDate;
            LogHelper.Trade.LogInfo(
                $"AccountAnalysis incremental range: trace={timing.TraceId}, start={startDate:yyyyMMdd}, end={endDate:yyyyMMdd}, pending={pendingDates}, cachedDays={cache.Days.Count}");
            if (!pendingDates)
            {
                progress?.Report(new AccountAnalysisSyncProgress(0, 0, "历史结算数据已是最新"));
                return new AccountAnalysisSyncResult(true, "历史结算数据已是最新", 0, 0);
            }

            timing.StartStage("trade-calendar");
            progress?.Report(new AccountAnalysisSyncProgress(0, 0, "正在查询待同步交易日…"));
            List<DateOnly> requestDates = await BuildRequestDatesAsync(startDate, endDate, cancellationToken)
                .ConfigureAwait(false);
            // Reached when the range holds no trading days, for example a range that covers only a
            // weekend or only calendar holidays.
            if (requestDates.Count == 0)
            {
                progress?.Report(new AccountAnalysisSyncProgress(0, 0, "历史结算数据已是最新"));
                return new AccountAnalysisSyncResult(true, "历史结算数据已是最新", 0, 0);
            }
            // requestDates is sorted newest first, so [^1] is the oldest and [0] the newest. For
            // [0314, 0313, 0312] the upload covers 0312 to 0314 even if some of those days were
            // skipped.
            DateOnly uploadStartDate = requestDates[^1];
            DateOnly uploadEndDate = requestDates[0];
            timing.StartStage("lua-script-prepare");
            progress?.Report(new AccountAnalysisSyncProgress(0, 0, "正在准备结算数据解析…"));
            // The path is resolved once per run. The script is then loaded into a fresh
            // interpreter below.
            string scriptPath = await LuaScriptProvider.GetScriptPathAsync(cancellationToken).ConfigureAwait(false);
            int parsedDays = 0;
            int completed = 0;

            timing.StartStage("lua-initialize");
            using Lua lua = new(true);
            // Strings passed between .NET and Lua use UTF-8, matching the text returned by the
            // counter.
            lua.State.Encoding = Encoding.UTF8;
            lua.DoFile(scriptPath);
            LuaFunction parseFunction = lua.GetFunction("parseWithText")
                                        ?? throw new InvalidOperationException("账户分析 Lua 缺少 parseWithText 函数");
            // Set when the counter answers a requested day with an earlier statement. Later
            // (older) requests at or after that date are then skipped.
            DateOnly? realSettlementDate = null;
            // Seeded from the cache and extended with each parsed statement date, so a day already
            // stored under its real date is not queried again.
            HashSet<string> cachedDates = cache.Days.Select(day => day.Date).ToHashSet(StringComparer.Ordinal);
            double settlementMs = 0;
            double parseMs = 0;
            int queriedDays = 0;
            int skippedDays = 0;
            int emptyDays = 0;
            timing.StartStage("settlement-query-parse");
            foreach (DateOnly date in requestDates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                completed++;
                string requestedDate = date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                // 若已知真实结算日，跳过所有晚于真实结算日的请求。
                if (realSettlementDate.HasValue && date >= realSettlementDate.Value || cachedDates.Contains(requestedDate))
                {
                    skippedDays++;
                    progress?.Report(new AccountAnalysisSyncProgress(completed, requestDates.Count, "使用本地结算缓存"));
                    continue;
                }

                long queryStarted = Stopwatch.GetTimestamp();
                // Reports completed - 1 because the current day is not finished yet. The later
                // report for this day uses completed.
                progress?.Report(new AccountAnalysisSyncProgress(completed - 1, requestDates.Count, "正在查询历史结算单"));
                ResultInfo<string> response = await GetSettlementWithRetryAsync(
                    caller, date, timing.TraceId, cancellationToken).ConfigureAwait(false);
                settlementMs += Stopwatch.GetElapsedTime(queryStarted).TotalMilliseconds;
                queriedDays++;
                // A single failed date aborts the run. The finally block still saves any days
                // parsed before it.
                if (response.IsError)
                {
                    LogHelper.Trade.LogWarn($"AccountAnalysis settlement request failed after retry: date={requestedDate}, error={response.ErrorNo}");
                    return new AccountAnalysisSyncResult(false, "柜台结算单查询失败，请稍后重试", requestDates.Count, parsedDays);
                }
                // Empty text, including the counter code that GetSettlementWithRetryAsync maps to
                // an empty success, adds nothing to the cache. A later run therefore requests the
                // same day again.
                if (string.IsNullOrWhiteSpace(response.Data))
                {
                    emptyDays++;
                    progress?.Report(new AccountAnalysisSyncProgress(completed, requestDates.Count, "该交易日无可用结算单"));
                    continue;
                }

                long parseStarted = Stopwatch.GetTimestamp();
                // `parseWithText` receives the raw statement, the numeric counter id from
                // GetLuaCounterId and the Wtid. Its first return value is taken as text, or an
                // empty string when it returns nothing.
                string threeTable = parseFunction.Call(response!.Data!, GetLuaCounterId(caller.CounterType), identity!.Wtid)
                    ?.FirstOrDefault()?.ToString() ?? string.Empty;
                ParsedSettlementDay? parsed = SettlementPayloadParser.Parse(
                    threeTable, caller.CounterType);
                if (parsed != null)
                {
                    // Stored under parsed.Date, the statement's own date, which may be earlier
                    // than the requested date.
                    cache.Upsert(ToCacheDay(parsed));
                    cachedDates.Add(parsed.Date);
                    cacheDirty = true;
                    parsedDays++;
                    // 柜台可能对空交易日继续返回最近一个非空结算单。请求日期可以跳过，
                    // 但资金曲线的真实结算日期必须保留返回记录的日期。
                    if (DateOnly.TryParseExact(parsed.Date, "yyyyMMdd", CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out DateOnly parsedDate) && parsedDate < date)
                    {
                        realSettlementDate = parsedDate;
                    }
                }
                // Covers the Lua call, the payload parse and the cache upsert for this day.
                parseMs += Stopwatch.GetElapsedTime(parseStarted).TotalMilliseconds;
                progress?.Report(new AccountAnalysisSyncProgress(completed, requestDates.Count, "正在同步历史结算单"));
            }

            LogHelper.Trade.LogInfo(
                $"AccountAnalysis.SettlementTiming: trace={timing.TraceId}, requestedDays={requestDates.Count}, " +
                $"queriedDays={queriedDays}, skippedDays={skippedDays}, emptyDays={emptyDays}, " +
                $"parsedDays={parsedDays}, queryWithRetryMs={settlementMs:F1}, parseMs={parseMs:F1}");
            timing.StartStage("cache-save");
            // Saved before uploading, so an upload or calculation failure does not lose parsed
            // days. The flag is cleared so the finally block does not save a second time.
            SaveCache(identity, cache);
            cacheDirty = false;
            timing.StartStage("build-payload");
            // The payload takes every cached day inside the upload range, including days stored by
            // earlier runs, not only those parsed now.
            JsonObject? payload = BuildUploadPayload(identity, cache, uploadStartDate, uploadEndDate);
            if (payload == null)
                return new AccountAnalysisSyncResult(true, "当前日期范围没有可上报的结算数据", requestDates.Count, parsedDays);

            timing.StartStage("upload");
            progress?.Report(new AccountAnalysisSyncProgress(0, 0, "正在上传历史结算数据…"));
            bool uploaded = await UploadAsync(identity, payload).ConfigureAwait(false);
            LogHelper.Trade.LogInfo($"AccountAnalysis.UploadResult: trace={timing.TraceId}, success={uploaded}");
            if (!uploaded)
                return new AccountAnalysisSyncResult(false, "账户分析数据上报失败", requestDates.Count, parsedDays);

            timing.StartStage("calculation");
            progress?.Report(new AccountAnalysisSyncProgress(0, 0, "等待服务端计算…"));
            // Polls until the server's calculation covers uploadEndDate, or until the poller stops
            // or the token is cancelled.
            bool calculated = await WaitForCalculationAsync(identity, uploadEndDate, timing.TraceId, cancellationToken)
                .ConfigureAwait(false);
            LogHelper.Trade.LogInfo($"AccountAnalysis.SyncResult: trace={timing.TraceId}, success={calculated}");
            return new AccountAnalysisSyncResult(
                calculated,
                calculated ? "历史结算数据同步完成" : "数据已上报，但分析计算尚未完成",
                requestDates.Count,
                parsedDays);
        }
        catch (OperationCanceledException)
        {
            LogHelper.Trade.LogInfo($"AccountAnalysis.SyncResult: trace={timing.TraceId}, cancelled=True");
            return new AccountAnalysisSyncResult(false, "同步已取消", 0, 0);
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError(
                $"AccountAnalysis synchronization failed: trace={timing.TraceId}, errorType={ex.GetType().Name}, message={ex.Message}, stack={ex.StackTrace}");
            return new AccountAnalysisSyncResult(false, "历史结算数据同步失败，请稍后重试", 0, 0);
        }
        finally
        {
            // Saves only when new days are still unsaved. A save failure here is logged rather
            // than thrown, so the lock release below still runs.
            if (cacheDirty && cache != null)
            {
                try
                {
                    // 中途取消或异常后保存已通过 Lua 校验的结算快照，下一次只补缺失部分。
                    timing.StartStage("partial-cache-save");
                    SaveCache(identity, cache);
                }
                catch (Exception ex)
                {
                    LogHelper.Trade.LogError($"AccountAnalysis partial cache save failed: {ex}");
                }
            }
            // Runs on every path after a successful WaitAsync, including early returns inside the
            // try.
            accountLock.Release();
        }
    }

    /// <summary>
    /// Makes up to SettlementRetryCount calls. TradingDay is the date as an integer, for example
    /// 2024-03-15 becomes 20240315.
    /// </summary>
    private async Task<ResultInfo<string>> GetSettlementWithRetryAsync(
        ITradeCaller caller,
        DateOnly date,
        string traceId,
        CancellationToken cancellationToken)
    {
        ResultInfo<string> last = new(-1, "结算单查询失败");
        for (int attempt = 0; attempt < SettlementRetryCount; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            long queryStarted = Stopwatch.GetTimestamp();
            last = await caller.GetSettlementInfo(new GetSettlementInfoArg
            {
                TradingDay = int.Parse(date.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                    CultureInfo.InvariantCulture)
            }).ConfigureAwait(false);
            double requestMs = Stopwatch.GetElapsedTime(queryStarted).TotalMilliseconds;
            // Failed or slow attempts are logged with their attempt number so retries can be
            // traced under the same trace id.
            if (last.IsError || requestMs >= SlowSettlementRequestMilliseconds)
            {
                LogHelper.Trade.LogInfo(
                    $"AccountAnalysis.SettlementRequest: trace={traceId}, date={date:yyyyMMdd}, attempt={attempt + 1}, requestMs={requestMs:F1}, error={last.ErrorNo}");
            }
            // A success is returned as is. ErrorNo -5 is turned into a non-error empty result,
            // which SynchronizeAsync counts as an empty day instead of aborting.
            if (!last.IsError || last.ErrorNo == -5)
                return last.ErrorNo == -5 ? new ResultInfo<string>(0, "skip", string.Empty) : last;
            // For ErrorNo -3 or -4 the loop waits two seconds before the next attempt. Other
            // errors are retried at once.
            if (last.ErrorNo is -3 or -4)
            {
                LogHelper.Trade.LogInfo($"AccountAnalysis.SettlementRetryWait: trace={traceId}, attempt={attempt + 1}, plannedWaitMs=2000");
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
            }
        }
        // After every attempt has failed, the last error is returned and SynchronizeAsync ends the
        // run with a failure.
        return last;
    }

    /// <summary>
    /// Returns null unless `code` is "0". Absent fields become empty strings, which
    /// CreateWebContextAsync rejects.
    /// </summary>
    private async Task<FirstUploadState?> GetFirstUploadStateAsync(AccountIdentity identity)
    {
        JsonObject body = await BuildEncryptedIdentityBodyAsync(identity).ConfigureAwait(false);
        JsonObject? response = await PostJsonAsync(UrlType.AccountAnalysisFirstUploadDate, body).ConfigureAwait(false);
        if (response?["code"]?.ToString() != "0")
            return null;
        return new FirstUploadState(
            response["data"]?["start_date"]?.ToString() ?? string.Empty,
            response["data"]?["fund_key"]?.ToString() ?? string.Empty);
    }

    /// <summary>
    /// AgreementSigned is true only when `data.agreement` parses as the integer 1. StartTime keeps
    /// the raw string, which later parsers expect in yyyyMMdd form.
    /// </summary>
    private async Task<AccountAuthorizationState?> GetAuthorizationStateAsync(AccountIdentity identity)
    {
        JsonObject body = await BuildEncryptedIdentityBodyAsync(identity).ConfigureAwait(false);
        JsonObject? response = await PostJsonAsync(UrlType.AccountAnalysisPermission, body)
            .ConfigureAwait(false);
        if (response?["code"]?.ToString() != "0")
            return null;
        return new AccountAuthorizationState(
            int.TryParse(response["data"]?["agreement"]?.ToString(), out int agreement) && agreement == 1,
            response["data"]?["starttime"]?.ToString() ?? string.Empty);
    }

    /// <summary>
    /// The pipeline is: JSON without line breaks, URL-encoded, UTF-8 bytes, Snappy-compressed,
    /// Base64, KC9 AesEncrypt with key slot 4, then URL-encoded again into `wtdata`.
    /// </summary>
    private async Task<bool> UploadAsync(AccountIdentity identity, JsonObject payload)
    {
        string json = WebUtility.UrlEncode(payload.ToJsonString(JsonHelper.DefaultSerializerOptions)
            .Replace("\r", string.Empty, StringComparison.Ordinal)
            .Replace("\n", string.Empty, StringComparison.Ordinal));
        byte[] compressed = Snappy.CompressToArray(Encoding.UTF8.GetBytes(json));
        string encrypted = Kc9Router.AesEncrypt(4, Convert.ToBase64String(compressed));
        // An empty string is how AesEncrypt signals failure here. The KC9 error code is logged and
        // the upload is reported as failed.
        if (string.IsNullOrWhiteSpace(encrypted))
        {
            LogHelper.Trade.LogError($"AccountAnalysis KC9 encryption failed: error={Kc9Router.LastErrorCode}");
            return false;
        }

        // Unlike the JSON endpoints, identity values go here in plain form. `jobid` is a fresh
        // GUID per upload.
        var form = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["userid"] = identity.UserId,
            ["zjzh"] = identity.Account,
            ["qsid"] = identity.Qsid,
            ["wtid"] = identity.Wtid,
            ["terminal"] = Terminal,
            ["enversion"] = EnvironmentVersion,
            ["snappy"] = "1",
            ["wtdata"] = WebUtility.UrlEncode(encrypted),
            ["ret_encode_type"] = "json",
            ["jobid"] = Guid.NewGuid().ToString("D")
        };
        // Pairs are joined with ";" and end with a trailing ";", for example
        // "userid=u;zjzh=a;…;jobid=g;". Only `wtdata` is URL-encoded. The timeout is 30 seconds.
        string postData = string.Join(";", form.Select(pair => $"{pair.Key}={pair.Value}")) + ";";
        string raw = await HttpHelper.PostStringAsync(
            HttpEndpoints.Resolve(UrlType.AccountAnalysisUpload),
            postData,
            "application/x-www-form-urlencoded",
            30000).ConfigureAwait(false);
        JsonObject? response = JsonHelper.ParseObject(raw);
        // Success requires `ret_code` "0". Any other or unparseable response counts as a failed
        // upload.
        return response?["ret_code"]?.ToString() == "0";
    }

    /// <summary>
    /// Hands scheduling to AccountAnalysisCalculationPoller and supplies a probe and a delay
    /// callback. Both closures share `attempt` and `waitMs` so each probe log can show the
    /// preceding wait.
    /// </summary>
    private Task<bool> WaitForCalculationAsync(
        AccountIdentity identity,
        DateOnly uploadedThrough,
        string traceId,
        CancellationToken cancellationToken)
    {
        int attempt = 0;
        double waitMs = 0;
        return AccountAnalysisCalculationPoller.WaitAsync(
                uploadedThrough,
                async token =>
                {
                    // Each probe first re-reads authorization to get the current StartTime, then
                    // requests the calculation status with a new encrypted body.
                    long authStarted = Stopwatch.GetTimestamp();
                    AccountAuthorizationState? authorization = await GetAuthorizationStateAsync(identity)
                        .ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    double authMs = Stopwatch.GetElapsedTime(authStarted).TotalMilliseconds;
                    long requestStarted = Stopwatch.GetTimestamp();
                    JsonObject body = await BuildEncryptedIdentityBodyAsync(identity).ConfigureAwait(false);
                    JsonObject? response = await PostJsonAsync(
                            UrlType.AccountAnalysisCalculateStatus,
                            body)
                        .ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    string code = response?["code"]?.ToString() ?? string.Empty;
                    string status = response?["data"]?["status"]?.ToString() ?? string.Empty;
                    // A response code other than "0" counts as Failed, whatever the status field
                    // says.
                    AccountAnalysisCalculationState state = code == "0"
                        ? ParseCalculationStatus(status)
                        : AccountAnalysisCalculationState.Failed;
                    double requestMs = Stopwatch.GetElapsedTime(requestStarted).TotalMilliseconds;
                    var observation = new AccountAnalysisCalculationObservation(state, authorization?.StartTime);
                    // Computed only for the log line. The poller makes its own decision from the
                    // returned observation.
                    bool batchComplete = authorization?.AgreementSigned == true &&
                                         AccountAnalysisCalculationPoller.IsCurrentBatchComplete(
                                             observation,
                                             uploadedThrough);
                    LogHelper.Trade.LogInfo(
                        $"AccountAnalysis calculation status: trace={traceId}, attempt={attempt}, responseOk={code == "0"}, state={state}, " +
                        $"waitMs={waitMs:F1}, requestMs={requestMs:F1}, cursorRequestMs={authMs:F1}, batchComplete={batchComplete}");
                    // When the agreement is not confirmed signed, or authorization failed, the
                    // StartTime is withheld by returning a null cursor.
                    return authorization?.AgreementSigned == true ? observation : new AccountAnalysisCalculationObservation(state, null);
                },
                async (interval, token) =>
                {
                    // Incremented before waiting, so the first probe logs attempt 0 and later
                    // probes log the number of waits so far.
                    attempt++;
                    LogHelper.Trade.LogInfo(
                        $"AccountAnalysis.CalculationWait: trace={traceId}, attempt={attempt}, plannedWaitMs={interval.TotalMilliseconds:F0}");
                    long waitStarted = Stopwatch.GetTimestamp();
                    await Task.Delay(interval, token).ConfigureAwait(false);
                    // Holds the measured length of the latest delay, which the next probe logs.
                    waitMs = Stopwatch.GetElapsedTime(waitStarted).TotalMilliseconds;
                },
                cancellationToken);
    }

    /// <summary>
    /// NumberStyles.Number accepts surrounding whitespace and decimals, so "0" or "0.0" means
    /// Success and "1" means Calculating. Any other number, empty text or non-numeric text means
    /// Failed.
    /// </summary>
    internal static AccountAnalysisCalculationState ParseCalculationStatus(string status)
    {
        if (!double.TryParse(status, NumberStyles.Number, CultureInfo.InvariantCulture, out double value))
            return AccountAnalysisCalculationState.Failed;
        return value switch
        {
            0 => AccountAnalysisCalculationState.Success,
            1 => AccountAnalysisCalculationState.Calculating,
            _ => AccountAnalysisCalculationState.Failed
        };
    }

    /// <summary>
    /// Keeps cached days whose yyyyMMdd date lies in the inclusive range and drops unparseable
    /// dates. Ordinal order on fixed-width yyyyMMdd equals chronological order. Returns null when
    /// no day qualifies.
    /// </summary>
    private static JsonObject? BuildUploadPayload(
        AccountIdentity identity,
        AccountAnalysisCacheState cache,
        DateOnly startDate,
        DateOnly endDate)
    {
        var days = cache.Days
            .Where(day => DateOnly.TryParseExact(
                              day.Date,
                              "yyyyMMdd",
                              CultureInfo.InvariantCulture,
                              DateTimeStyles.None,
                              out DateOnly date) &&
                          date >= startDate && date <= endDate)
            .OrderBy(day => day.Date, StringComparer.Ordinal)
            .ToList();
        if (days.Count == 0) return null;
        var payload = new JsonObject
        {
            ["account"] = identity.Account,
            ["usrid"] = identity.UserId,
            ["startdate"] = startDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
            ["enddate"] = endDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
            ["qsid"] = identity.Qsid,
            ["wtid"] = identity.Wtid,
            ["name"] = days[0].AccountName,
            ["currency"] = days[0].Currency,
            ["mtm_list"] = BuildMtmList(days)
        };
        // Each of the five keys becomes one flat array of rows from all days in date order. Days
        // without a section add nothing, so every key is present even when its array is empty.
        foreach (string key in new[] { "zjmx", "yhzh_info", "yhcs_info", "yhpc_info", "cjjl" })
        {
            JsonArray rows = new();
            foreach (Dictionary<string, string> row in days.SelectMany(day =>
                                                           day.Sections.GetValueOrDefault(key) ??
                                                           new List<Dictionary<string, string>>()))
            {
                rows.Add(JsonSerializerNode(row));
            }
            payload[key] = rows;
        }
        return payload;
    }

    /// <summary>
    /// Run-length groups consecutive list entries with an equal MarkToMarket. For example, 0301=A,
    /// 0302=A, 0303=B yields {0301–0302, A} and {0303–0303, B}. An A that returns later starts a
    /// new group.
    /// </summary>
    private static JsonArray BuildMtmList(IReadOnlyList<AccountAnalysisCacheDay> days)
    {
        JsonArray result = new();
        int start = 0;
        while (start < days.Count)
        {
            int end = start;
            while (end + 1 < days.Count &&
                   days[end + 1].MarkToMarket == days[start].MarkToMarket) end++;
            result.Add(new JsonObject
            {
                ["startdate"] = days[start].Date,
                ["enddate"] = days[end].Date,
                ["mtm"] = days[start].MarkToMarket
            });
            start = end + 1;
        }
        return result;
    }

    /// <summary>
    /// Copies each string pair into a new JsonObject, so rows in the payload do not share nodes
    /// with the cache.
    /// </summary>
    private static JsonObject JsonSerializerNode(IReadOnlyDictionary<string, string> values)
    {
        var node = new JsonObject();
        foreach ((string key, string value) in values) node[key] = value;
        return node;
    }

    /// <summary>
    /// userid and account are RSA-encrypted on every call. PKCS#1 v1.5 padding is randomized, so
    /// each body carries different ciphertext. qsid, wtid and the version are plain.
    /// </summary>
    private async Task<JsonObject> BuildEncryptedIdentityBodyAsync(AccountIdentity identity)
    {
        return new JsonObject
        {
            ["userid"] = await EncryptParameterAsync(identity.UserId).ConfigureAwait(false),
            ["account"] = await EncryptParameterAsync(identity.Account).ConfigureAwait(false),
            ["qsid"] = identity.Qsid,
            ["wtid"] = identity.Wtid,
            ["version"] = ApplicationHelper.GetExeVersion()
        };
    }

    /// <summary>
    /// Fetches the key once per instance. If no usable key comes back, the key stays unset and
    /// InvalidOperationException is thrown, so the next call tries the fetch again.
    /// </summary>
    private async Task<string> EncryptParameterAsync(string value)
    {
        if (string.IsNullOrWhiteSpace(_rsaPublicKey))
        {
            string raw = await HttpHelper.GetStringAsync(
                HttpEndpoints.Resolve(UrlType.AccountAnalysisRsaKey),
                "application/x-www-form-urlencoded",
                10000).ConfigureAwait(false);
            JsonObject? response = JsonHelper.ParseObject(raw);
            _rsaPublicKey = response?["code"]?.ToString() == "0"
                ? response["data"]?.ToString()
                : null;
        }
        if (string.IsNullOrWhiteSpace(_rsaPublicKey))
            throw new InvalidOperationException("账户分析 RSA 公钥不可用");
        using RSA rsa = RSA.Create();
        // The key is Base64 DER SubjectPublicKeyInfo. With PKCS#1 v1.5 the plaintext is limited to
        // the key size minus 11 bytes, for example 245 bytes with a 2048-bit key.
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(_rsaPublicKey), out _);
        byte[] encrypted = rsa.Encrypt(Encoding.UTF8.GetBytes(value), RSAEncryptionPadding.Pkcs1);
        return Convert.ToBase64String(encrypted);
    }

    /// <summary>
    /// Posts JSON with a 15 second timeout. Callers treat a null or non-"0" `code` response as
    /// failure through their null-conditional chains.
    /// </summary>
    private static async Task<JsonObject?> PostJsonAsync(UrlType urlType, JsonObject body)
    {
        string raw = await HttpHelper.PostStringAsync(
            HttpEndpoints.Resolve(urlType),
            body.ToJsonString(JsonHelper.DefaultSerializerOptions),
            "application/json",
            15000).ConfigureAwait(false);
        return JsonHelper.ParseObject(raw);
    }

    /// <summary>
    /// Rejects null callers, IsMoNi accounts, no signed-in user id, counters that cannot be
    /// resolved, counter types outside the five listed, blank OutCompanyID, OutCounterID or
    /// AccountID, and an unresolved storage identity.
    /// </summary>
    private bool TryGetIdentity(ITradeCaller? caller, out AccountIdentity? identity)
    {
        identity = null;
        BrokerAccount? account = caller?.BrokerAccount;
        if (account == null || CompanyCollection.IsMoNi(account) || string.IsNullOrWhiteSpace(_authenticationService.UserId)) return false;
        Counter? counter = CompanyCollection.GetCounter(account);
        if (counter == null ||
            caller!.CounterType is not (CounterType.Tongenju or CounterType.Commodity or CounterType.Financial or CounterType.FullyIntegrated or CounterType.TongLianHui) ||
            string.IsNullOrWhiteSpace(counter.OutCompanyID) || string.IsNullOrWhiteSpace(counter.OutCounterID) ||
            string.IsNullOrWhiteSpace(account.AccountID) ||
            !CurrentUserStorageIdentity.TryResolve(out string storageIdentity)) return false;
        // OutCompanyID becomes Qsid and OutCounterID becomes Wtid. Every request and cache path
        // below uses these.
        identity = new AccountIdentity(
            _authenticationService.UserId,
            storageIdentity,
            account.AccountID,
            counter.OutCompanyID,
            counter.OutCounterID);
        return true;
    }

    /// <summary>
    /// Null for text not in yyyyMMdd form. Otherwise dates on or before MinimumSupportedDate are
    /// raised to it: "20200601" gives 2021-01-01, while "20240315" stays 2024-03-15.
    /// </summary>
    internal static DateOnly? ResolveAuthorizationStartDate(string? serverStartTime)
    {
        if (!DateOnly.TryParseExact(serverStartTime, "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateOnly authorizationStart))
        {
            return null;
        }

        return authorizationStart > MinimumSupportedDate ? authorizationStart : MinimumSupportedDate;
    }

    /// <summary>
    /// Investor metadata is optional. When the caller does not provide it, reports an error or
    /// throws, only the server start time is used.
    /// </summary>
    private static async Task<DateOnly> ResolveSynchronizationStartDateAsync(
        ITradeCaller caller,
        string? serverStartTime)
    {
        DateTime? openDate = null;
        if (caller is ITradeAccountMetadataProvider metadataProvider)
        {
            try
            {
                ResultInfo<InvestorInfo> result = await metadataProvider.GetInvestorInfo().ConfigureAwait(false);
                if (!result.IsError && result.Data != null && result.Data.OpenDate != DateTime.MinValue)
                    openDate = result.Data.OpenDate;
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogWarn($"AccountAnalysis investor metadata fallback: {ex.Message}");
            }
        }

        return ResolveSynchronizationStartDate(serverStartTime, openDate);
    }

    /// <summary>
    /// For example, server "20220101" with open date 2023-05-10 starts at 2023-05-10. An open date
    /// of 2021-06-01 leaves 2022-01-01.
    /// </summary>
    internal static DateOnly ResolveSynchronizationStartDate(string? serverStartTime, DateTime? openDate)
    {
        DateOnly start = ResolveAuthorizationStartDate(serverStartTime) ?? MinimumSupportedDate;
        if (openDate.HasValue && openDate.Value != DateTime.MinValue)
        {
            DateOnly accountStart = DateOnly.FromDateTime(openDate.Value);
            if (accountStart > start) start = accountStart;
        }
        return start;
    }

    /// <summary>
    /// Prefers the counter's login trading day and falls back to server time when it is unavailable
    /// or throws.
    /// </summary>
    private static async Task<DateOnly> ResolveSynchronizationEndDateAsync(ITradeCaller caller)
    {
        DateTime? tradingDay = null;
        if (caller is ITradeAccountMetadataProvider metadataProvider)
        {
            try
            {
                ResultInfo<TradeLoginInfo> result = await metadataProvider.GetTradeLoginInfo().ConfigureAwait(false);
                if (!result.IsError && result.Data != null && result.Data.TradingDay != DateTime.MinValue)
                    tradingDay = result.Data.TradingDay;
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogWarn($"AccountAnalysis trading-day metadata fallback: {ex.Message}");
            }
        }

        // 结算单日期代表结算日。查询最近一次结算时，交易日 T 对应结算单日期 T-1。
        return ResolveSynchronizationEndDate(DateTimeService.ServerTime, tradingDay);
    }

    /// <summary>
    /// Trading day 2024-03-15 gives end date 2024-03-14. Without a trading day, server time on
    /// 2024-03-15 gives the same result. A Monday gives a Sunday, which the weekday fallback in
    /// BuildRequestDatesAsync never queries.
    /// </summary>
    internal static DateOnly ResolveSynchronizationEndDate(DateTime serverTime, DateTime? tradingDay)
    {
        DateTime latestTradingDay = tradingDay.HasValue && tradingDay.Value != DateTime.MinValue
            ? tradingDay.Value
            : serverTime;
        return DateOnly.FromDateTime(latestTradingDay.Date.AddDays(-1));
    }

    /// <summary>
    /// 期商授权起始日是服务端上传的业务起点。客户端请求结束日为起始日的前一天。
    /// 时间无法解析时保留当前交易日作为备用结束日，避免阻塞网页打开。
    /// </summary>
    internal static DateOnly ResolveWebEndDate(string? serverStartTime, DateOnly fallbackEndDate)
    {
        // For example, "20240101" gives 2023-12-31 whatever the fallback is. Only unparseable text
        // uses fallbackEndDate.
        return DateOnly.TryParseExact(serverStartTime, "yyyyMMdd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out DateOnly startDate) ? startDate.AddDays(-1) : fallbackEndDate;
    }

    /// <summary>客户端 H5 当前需要 yyyy-MM-dd；兼容旧版的 yyyyMMdd 返回格式。</summary>
    internal static string? NormalizeFirstUploadDate(string? serverDate)
    {
        // The dashed format is tried first. Both "2024-03-15" and "20240315" produce "2024-03-15",
        // and anything else returns null, which makes CreateWebContextAsync return null.
        foreach (string format in new[] { "yyyy-MM-dd", "yyyyMMdd" })
        {
            if (DateOnly.TryParseExact(serverDate, format, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateOnly date))
            {
                return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
        }
        return null;
    }

    /// <summary>
    /// Requests the trade calendar month by month from the start month to the end month. If any
    /// month fails or is malformed, the whole calendar is dropped and weekdays are used for the
    /// entire range.
    /// </summary>
    private static async Task<List<DateOnly>> BuildRequestDatesAsync(
        DateOnly startDate,
        DateOnly endDate,
        CancellationToken cancellationToken)
    {
        HashSet<DateOnly> serverDates = new();
        // Both bounds are moved to the first of their month. For 2024-01-20 to 2024-03-05, the
        // January, February and March calendars are requested.
        DateOnly month = new(startDate.Year, startDate.Month, 1);
        DateOnly lastMonth = new(endDate.Year, endDate.Month, 1);
        bool calendarAvailable = true;
        for (; month <= lastMonth; month = month.AddMonths(1))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                string endpoint = HttpEndpoints.Resolve(UrlType.TradeCalendarUrl,
                    month.Year,
                    month.Month.ToString("00", CultureInfo.InvariantCulture));
                string raw = await HttpHelper.GetStringAsync(
                    endpoint,
                    "application/x-www-form-urlencoded",
                    5000).ConfigureAwait(false);
                JsonObject? response = JsonHelper.ParseObject(raw);
                // Needs `errorcode` "0". `result` is itself JSON text holding an array of day
                // numbers and is parsed a second time.
                JsonArray? days = response?["errorcode"]?.ToString() == "0"
                    ? JsonHelper.ParseArray(response["result"]?.ToString())
                    : null;
                if (days == null)
                {
                    calendarAvailable = false;
                    break;
                }
                foreach (JsonNode? node in days)
                {
                    // Entries that are not integers, or fall outside the month's real length, are
                    // ignored.
                    if (int.TryParse(node?.ToString(), out int day) && day >= 1 &&
                        day <= DateTime.DaysInMonth(month.Year, month.Month))
                    {
                        serverDates.Add(new DateOnly(month.Year, month.Month, day));
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogWarn($"AccountAnalysis trade calendar fallback: month={month:yyyyMM}, error={ex.Message}");
                calendarAvailable = false;
                break;
            }
        }

        // Calendar months are whole, so their dates are trimmed to the exact range. The weekday
        // fallback has no holiday knowledge, and holidays then produce empty-statement queries.
        var dates = calendarAvailable
            ? serverDates.Where(date => date >= startDate && date <= endDate)
            : EnumerateWeekdays(startDate, endDate);
        // Newest first. When more than MaxRequestDays dates qualify, the oldest are dropped, for
        // example 400 weekdays keep only the latest 300.
        return dates.OrderByDescending(date => date).Take(MaxRequestDays).ToList();
    }

    /// <summary>
    /// Lazily yields every Monday-to-Friday date between the two bounds, inclusive, and yields
    /// nothing when the start is after the end.
    /// </summary>
    private static IEnumerable<DateOnly> EnumerateWeekdays(DateOnly startDate, DateOnly endDate)
    {
        for (DateOnly date = startDate; date <= endDate; date = date.AddDays(1))
        {
            if (date.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday)) yield return date;
        }
    }

    /// <summary>
    /// Maps the counter type to the numeric id `parseWithText` receives. Tongenju and any unlisted
    /// type use 1.
    /// </summary>
    private static int GetLuaCounterId(CounterType type) => type switch
    {
        CounterType.Commodity => 2,
        CounterType.Financial => 3,
        CounterType.TongLianHui => 5,
        CounterType.FullyIntegrated => 6,
        _ => 1
    };
    /// <summary>
    /// A missing file gives a fresh, unsaved state. A bad envelope, a failed decryption or an
    /// unreadable payload resets the file to an empty cache, and earlier cached days are lost.
    /// </summary>
    private AccountAnalysisCacheState LoadCache(AccountIdentity identity)
    {
        string path = GetCachePath(identity);
        if (!File.Exists(path)) return new AccountAnalysisCacheState();
        AccountAnalysisCacheEnvelope? envelope = JsonHelper.ReadJsonFileData<AccountAnalysisCacheEnvelope>(path, out bool success);
        // The envelope must have Version 1 and a non-blank Payload, or the cache is reset.
        if (!success || envelope?.Version != 1 || string.IsNullOrWhiteSpace(envelope.Payload))
            return ResetInvalidCache(identity, "invalid envelope");
        // Key slot 5, matching SaveCache. The plaintext is expected as "<guid>\n<json>".
        string decrypted = Kc9Router.AesDecrypt(5, envelope.Payload);
        int separator = decrypted.IndexOf('\n');
        // Rejects text with no newline, a newline at position 0, or nothing after the newline.
        // Decryption failure is treated the same way.
        if (separator <= 0 || separator == decrypted.Length - 1)
            return ResetInvalidCache(identity, $"decrypt error={Kc9Router.LastErrorCode}");
        // Only the text after the first newline is the cache JSON. The GUID prefix is discarded.
        return JsonHelper.DeserializeObjectByString<AccountAnalysisCacheState>(
            decrypted[(separator + 1)..]) ?? ResetInvalidCache(identity, "invalid payload");
    }

    /// <summary>
    /// A missing or unreadable file yields a new AccountAgreementState rather than an error.
    /// </summary>
    private static AccountAgreementState LoadLocalAgreementState(AccountIdentity identity)
    {
        string path = GetAgreementStatePath(identity);
        return JsonHelper.ReadJsonFileData<AccountAgreementState>(path, out _) ?? new AccountAgreementState();
    }

    /// <summary>
    /// One agreement.json per storage identity, so a single acceptance covers every account stored
    /// under that identity.
    /// </summary>
    private static string GetAgreementStatePath(AccountIdentity identity) =>
        Path.Combine(AppPaths.GetAccountAnalysisCacheDir(identity.StorageIdentity), "agreement.json");

    /// <summary>
    /// Prefixes a random 32-hex-digit GUID and a newline before the JSON, so identical caches
    /// encrypt from different plaintext. An empty ciphertext throws, which SynchronizeAsync
    /// catches.
    /// </summary>
    private static void SaveCache(AccountIdentity identity, AccountAnalysisCacheState cache)
    {
        string json = JsonHelper.SerializeObjectByModelOrThrow(cache);
        string payload = $"{Guid.NewGuid():N}\n{json}";
        string encrypted = Kc9Router.AesEncrypt(5, payload);
        if (string.IsNullOrWhiteSpace(encrypted))
        {
            throw new InvalidOperationException(
                $"账户分析缓存加密失败，KC9 error={Kc9Router.LastErrorCode}");
        }
        JsonHelper.SaveJsonFile(new AccountAnalysisCacheEnvelope { Payload = encrypted }, GetCachePath(identity));
    }

    /// <summary>
    /// Overwrites the file with an empty cache. If that save throws, the exception leaves
    /// LoadCache.
    /// </summary>
    private AccountAnalysisCacheState ResetInvalidCache(AccountIdentity identity, string reason)
    {
        LogHelper.Trade.LogWarn($"AccountAnalysis local cache reset: {reason}");
        AccountAnalysisCacheState cache = new();
        SaveCache(identity, cache);
        return cache;
    }

    /// <summary>
    /// The file name is the lowercase SHA-256 hex of Account-Qsid-Wtid, which is 64 characters plus
    /// ".json", so the account id does not appear in the path.
    /// </summary>
    private static string GetCachePath(AccountIdentity identity)
    {
        string fileName = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity.CacheKey))).ToLowerInvariant();
        return Path.Combine(AppPaths.GetAccountAnalysisCacheDir(identity.StorageIdentity), fileName + ".json");
    }

    /// <summary>
    /// Array entries that are not JSON objects are dropped, null values become empty strings, and
    /// all other values are kept as their JSON text.
    /// </summary>
    private static AccountAnalysisCacheDay ToCacheDay(ParsedSettlementDay day)
    {
        var sections = new Dictionary<string, List<Dictionary<string, string>>>(StringComparer.Ordinal);
        foreach ((string key, JsonArray value) in day.Sections)
        {
            sections[key] = value.OfType<JsonObject>().Select(row => row.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value?.ToString() ?? string.Empty,
                    StringComparer.Ordinal))
                .ToList();
        }
        return new AccountAnalysisCacheDay
        {
            Date = day.Date,
            AccountName = day.AccountName,
            Currency = day.Currency,
            MarkToMarket = day.MarkToMarket,
            Sections = sections
        };
    }

    /// <summary>
    /// Writes begin, stage-exit and exit log lines sharing one TraceId. Each StartStage closes the
    /// previous stage, and Dispose closes the last one.
    /// </summary>
    private sealed class OperationTiming : IDisposable
    {
        private readonly string _operation;
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private string _stage = "identity";
        /// <summary>
        /// Starts at 0, so the initial "identity" stage is measured from construction.
        /// </summary>
        private long _stageStartedMs;

        /// <summary>
        /// A 32-character hex id, also passed into the settlement and calculation logs so one run's
        /// lines can be correlated.
        /// </summary>
        internal string TraceId { get; } = Guid.NewGuid().ToString("N");

        internal OperationTiming(string operation)
        {
            _operation = operation;
            LogHelper.Trade.LogInfo($"AccountAnalysis.Timing: trace={TraceId}, operation={_operation}, event=begin, stage={_stage}");
        }

        internal void StartStage(string stage)
        {
            WriteStageExit();
            _stage = stage;
            _stageStartedMs = _stopwatch.ElapsedMilliseconds;
            LogHelper.Trade.LogInfo($"AccountAnalysis.Timing: trace={TraceId}, operation={_operation}, event=begin, stage={_stage}");
        }

        /// <summary>
        /// Called through `using` in the public methods, so the final stage and the total are
        /// logged on every return and exception path.
        /// </summary>
        public void Dispose()
        {
            WriteStageExit();
            LogHelper.Trade.LogInfo(
                $"AccountAnalysis.Timing: trace={TraceId}, operation={_operation}, event=exit, totalMs={_stopwatch.ElapsedMilliseconds}");
        }

        private void WriteStageExit()
        {
            long totalMs = _stopwatch.ElapsedMilliseconds;
            LogHelper.Trade.LogInfo(
                $"AccountAnalysis.Timing: trace={TraceId}, operation={_operation}, event=stage-exit, " +
                $"stage={_stage}, stageMs={totalMs - _stageStartedMs}, totalMs={totalMs}");
        }
    }

    /// <summary>
    /// CacheKey leaves out UserId and StorageIdentity. StorageIdentity selects the directory, and
    /// CacheKey names the lock and the cache file.
    /// </summary>
    private sealed record AccountIdentity(string UserId, string StorageIdentity, string Account, string Qsid, string Wtid)
    {
        internal string CacheKey => $"{Account}-{Qsid}-{Wtid}";
    }
    /// <summary>
    /// StartTime keeps the server's raw text, parsed later as yyyyMMdd by
    /// ResolveAuthorizationStartDate and ResolveWebEndDate.
    /// </summary>
    private sealed record AccountAuthorizationState(bool AgreementSigned, string StartTime);
    /// <summary>
    /// StartDate keeps the server's raw text, which NormalizeFirstUploadDate converts to
    /// yyyy-MM-dd.
    /// </summary>
    private sealed record FirstUploadState(string StartDate, string FundKey);
}
