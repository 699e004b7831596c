/*
 * Keeps an in-memory cache of cloud overrides for chart indicators and syncs it with a remote
 * service over cookie-authenticated HTTP. Each override holds parameter and line-style JSON split
 * into period slices, with "ALL" as the shared slice. Save, remove, full refresh and single-meta
 * refresh run one at a time under an async gate, while a plain lock guards the dictionary so
 * ApplyToModel and push deletions can use it without that gate. Saves post a "periods" document
 * with an expected version and retry once on a version conflict. ApplyToModel merges cached values
 * into a copy of an indicator model, preferring the requested period over "ALL".
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using GalvaRia.Business.Authentication;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Util;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 指标扩展参数云端同步服务
/// </summary>
/// <remarks>
/// 负责在本地内存中维护云端返回的指标推荐参数与图表线型配置。
/// </remarks>
internal sealed class IndicatorCloudParameterSyncService
{
    /// <summary>
    /// Passed as the timeout of every HTTP call made here; the name gives it in milliseconds.
    /// </summary>
    private const int RequestTimeoutMs = 4000;
    /// <summary>
    /// Sent as sub_type in the meta block of every save request.
    /// </summary>
    private const string IndicatorSubTypeFutures = "FUTURES";

    /// <summary>
    /// Guards _overridesByIndicatorId and is held only for short synchronous sections, never across
    /// an await.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Lets only one network operation run at a time. Every method that waits on it releases it in
    /// a finally block, so a thrown exception or cancellation never leaves it held.
    /// </summary>
    private readonly SemaphoreSlim _parameterOperationGate = new(1, 1);
    /// <summary>
    /// Keyed by indicator id (the service's biz_key) with ordinal comparison, so ids that differ
    /// only in case are separate entries.
    /// </summary>
    private readonly Dictionary<string, ParameterOverride> _overridesByIndicatorId = new(StringComparer.Ordinal);

    /// <summary>
    /// 获取共享实例。
    /// </summary>
    public static IndicatorCloudParameterSyncService Shared { get; } = new IndicatorCloudParameterSyncService();

    /// <summary>
    /// 删除当前客户端指定指标的扩展参数。
    /// </summary>
    internal async Task<bool> RemoveAsync(
        string indicatorId,
        CancellationToken cancellationToken)
    {
        // 删除契约使用 metaId，
        // 因此必须按 bizKey 重新解析当前指标对应的 metaId，
        // 获取当前可见的 meta:all 列表，并删除该列表中匹配的 metaIds。

        await _parameterOperationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The cookie is fetched again on each call; if it is blank no request is sent and the
            // method reports failure.
            var cookie = await GalvaRia.Business.Authentication.CookieManager.ForceGetCookie().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(cookie))
            {
                return false;
            }

            // Deletion works on meta ids rather than indicator ids, so the visible metas are
            // listed first to find which ones belong to this indicator.
            var requestUri = HttpEndpoints.Resolve(UrlType.IndicatorExtrasListMetaUrl);
            var response = await HttpHelper.GetStringAsync(
                    requestUri,
                    "application/x-www-form-urlencoded",
                    timeout: RequestTimeoutMs,
                    encoding: null,
                    cookie: cookie)
                .ConfigureAwait(false);
            // The token is not passed to HttpHelper, so cancellation is only noticed after the
            // request has finished.
            cancellationToken.ThrowIfCancellationRequested();

            // If the listing fails, nothing is deleted and the cached override stays in place.
            if (!IsSuccessfulResetResponse(response))
            {
                return false;
            }

            // Every meta whose biz_key matches is deleted, not just the first; blank ids are
            // dropped and repeats collapsed. For example, metas (m1,A), (m2,A), (m1,A), ("",A) for
            // indicator A give ids [m1, m2].
            var metaIds = ParseMetas(response)
                .Where(meta => string.Equals(meta.IndicatorId, indicatorId, StringComparison.Ordinal))
                .Select(meta => meta.MetaId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // When no meta matches, no delete is sent, but the cached entry is still dropped and
            // the method returns true.
            if (metaIds.Length > 0)
            {
                // x_client tags the change with this client's id; HandlePushAsync uses that id to
                // ignore pushes caused by this client.
                var resetRequest = new
                {
                    ids = metaIds,
                    x_client = IndicatorCloudClientIdentity.CurrentId
                };
                var resetUri = HttpEndpoints.Resolve(UrlType.IndicatorExtrasDeleteBatchUrl);
                response = await HttpHelper.PostStringAsync(
                        resetUri,
                        JsonHelper.SerializeObjectByModel(resetRequest),
                        "application/json",
                        timeout: RequestTimeoutMs,
                        encoding: null,
                        cookie: cookie)
                    .ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                // A failed delete leaves the cache untouched, so ApplyToModel keeps applying the
                // old values.
                if (!IsSuccessfulResetResponse(response))
                {
                    return false;
                }
            }

            // The cache entry is removed only after the remote side has confirmed, so local and
            // remote state do not drift when a call fails.
            lock (_gate)
            {
                _overridesByIndicatorId.Remove(indicatorId);
            }

            return true;
        }
        finally
        {
            _parameterOperationGate.Release();
        }
    }

    /// <summary>
    /// HTTP 成功且业务状态码为 0 时视为删除成功。
    /// </summary>
    internal static bool IsSuccessfulResetResponse(string response)
    {
        // 直接重置响应的 data 可以为 null；这不影响操作成功判定。
        return IsSuccessfulResponse(response);
    }

    /// <summary>
    /// 判断云端响应是否表示业务成功。
    /// </summary>
    private static bool IsSuccessfulResponse(string response)
    {
        // status_code is read as trimmed text, so both the number 0 and the string "0" count as
        // success. Unparseable input or any other code gives false. Unlike
        // TryReadSaveResponseStatus, a data node is not required.
        var json = JsonHelper.ParseObject(response);
        return json != null &&
               ReadString(json, "status_code") == "0";
    }

    /// <summary>
    /// 保存当前客户端对指标扩展参数的修改。
    /// </summary>
    public Task<bool> SaveAsync(
        string indicatorId,
        string periodKey,
        string paramsJson,
        string lineStylesJson,
        bool applyToAllPeriods,
        CancellationToken cancellationToken = default)
    {
        // An ordinary save merges the new slice with the cached slices (see BuildSaveData) and may
        // retry once on a version conflict.
        return SaveCoreAsync(
            indicatorId,
            periodKey,
            paramsJson,
            lineStylesJson,
            applyToAllPeriods,
            replaceExistingLineStyles: false,
            cancellationToken);
    }

    /// <summary>
    /// 根据当前配置中心的线型配置全量替换本客户端管理的线型参数。
    /// </summary>
    internal Task<bool> ReplaceLineStylesAsync(
        string indicatorId,
        string lineStylesJson,
        CancellationToken cancellationToken)
    {
        // 这个“清空后重建”操作复用完整 save 链路，将旧 periods 替换为当前配置
        // 中每个已有切片的 params + 本次解析得到的 lineStyles，从而删除旧 meta 中的旧线型节点。
        return SaveCoreAsync(
            indicatorId,
            periodKey: "ALL",
            paramsJson: "[]",
            lineStylesJson: lineStylesJson,
            applyToAllPeriods: true,
            replaceExistingLineStyles: true,
            cancellationToken);
    }

    /// <summary>
    /// Shared by SaveAsync and ReplaceLineStylesAsync. It builds the periods document from the
    /// cached override, posts it with the cached version, retries once on conflict, and on success
    /// caches exactly the document it sent under the returned meta id and version.
    /// </summary>
    private async Task<bool> SaveCoreAsync(
        string indicatorId,
        string periodKey,
        string paramsJson,
        string lineStylesJson,
        bool applyToAllPeriods,
        bool replaceExistingLineStyles,
        CancellationToken cancellationToken)
    {
        // Logs the raw inputs before any validation, so rejected calls still leave a trace.
        LogHelper.Quote.LogInfo(
            $"[IndicatorCloudParameterSyncService] 保存入口: indicator={indicatorId}, " +
            $"period={periodKey}, applyToAll={applyToAllPeriods}, replaceLineStyles={replaceExistingLineStyles}, " +
            $"params={paramsJson}, lineStyles={lineStylesJson}");

        // Checked before waiting on the gate, so an invalid call never blocks behind another
        // operation.
        if (string.IsNullOrWhiteSpace(indicatorId))
        {
            LogHelper.Quote.LogWarn("[IndicatorCloudParameterSyncService] 保存跳过: indicator 为空");
            return false;
        }

        await _parameterOperationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var cookie = await GalvaRia.Business.Authentication.CookieManager.ForceGetCookie().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(cookie))
            {
                LogHelper.Quote.LogWarn("[IndicatorCloudParameterSyncService] 保存跳过: cookie 为空, indicator=" + indicatorId);
                return false;
            }

            // The override is copied out under the lock; the cached object is only read
            // afterwards, never changed.
            ParameterMeta? existingMeta = null;
            ParameterOverride? existingOverride = null;
            lock (_gate)
            {
                if (_overridesByIndicatorId.TryGetValue(indicatorId, out var cached))
                {
                    existingOverride = cached;
                    // The meta id and version come only from the cache. With no cached entry, the
                    // save is sent as a new meta with version 1.
                    existingMeta = new ParameterMeta(cached.MetaId, indicatorId, cached.Version);
                }
            }

            // A rebuild with nothing cached has no slices to rewrite, so it counts as a successful
            // no-op.
            if (replaceExistingLineStyles && existingOverride == null)
            {
                LogHelper.Quote.LogInfo($"[IndicatorCloudParameterSyncService] 保存跳过: 没有已有扩展参数可重建线型, indicator={indicatorId}");
                return true;
            }

            var meta = existingMeta ?? new ParameterMeta(string.Empty, indicatorId, 1);
            // Applying to all periods always targets "ALL" and ignores periodKey; otherwise the
            // trimmed key is used, and a blank key is rejected below.
            var targetPeriodKey = applyToAllPeriods
                ? "ALL"
                : periodKey.Trim();
            if (string.IsNullOrWhiteSpace(targetPeriodKey))
            {
                LogHelper.Quote.LogWarn("[IndicatorCloudParameterSyncService] 保存跳过: period 为空, indicator=" + indicatorId);
                return false;
            }

            // Same test as the baseline branch in BuildSaveData. The local indicator model is
            // loaded only when that branch will seed an "ALL" slice from it.
            var needBaseline = !replaceExistingLineStyles &&
                               !applyToAllPeriods &&
                               targetPeriodKey != "ALL" &&
                               (existingOverride == null || !existingOverride.Periods.ContainsKey("ALL"));
            var localModel = needBaseline
                ? IndicatorConfig.GetIndicatorById(indicatorId)
                : null;

            // The document is built once, before the loop, so a conflict retry sends identical
            // data with only the version changed.
            var data = replaceExistingLineStyles
                ? BuildRebuiltLineStyleData(existingOverride!, lineStylesJson)
                : BuildSaveData(
                    existingOverride,
                    targetPeriodKey,
                    paramsJson,
                    lineStylesJson,
                    applyToAllPeriods,
                    localModel?.Params ?? string.Empty,
                    localModel?.LineStyles ?? string.Empty);

            // A cached version of 0 or below is sent as 1.
            var version = meta.Version > 0 ? meta.Version : 1;
            JsonObject? response = null;
            // At most two attempts: the original request and one retry after a version conflict.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                // data is sent as a JSON string inside the body, not as a nested object, and
                // meta_id is sent as null when no meta id is known.
                var requestBody = JsonHelper.SerializeObjectByModel(new
                {
                    meta = new
                    {
                        biz_ns = "indicatorextras",
                        biz_key = indicatorId,
                        env = "DEFAULT",
                        meta_id = string.IsNullOrWhiteSpace(meta.MetaId) ? null : meta.MetaId,
                        sub_type = IndicatorSubTypeFutures,
                        version = version,
                        format = "json",
                        schema_version = "1.0.0"
                    },
                    data = data.ToJsonString(),
                    x_client = IndicatorCloudClientIdentity.CurrentId
                });

                LogHelper.Quote.LogInfo(
                    $"[IndicatorCloudParameterSyncService] 发起 save 请求: indicator={indicatorId}, " +
                    $"period={targetPeriodKey}, attempt={attempt}, body={requestBody}");

                var requestUri = HttpEndpoints.Resolve(UrlType.IndicatorExtrasSaveUrl);
                var result = await HttpHelper.PostStringAsync(
                        requestUri,
                        requestBody,
                        "application/json",
                        timeout: RequestTimeoutMs,
                        encoding: null,
                        cookie: cookie)
                    .ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();

                response = JsonHelper.ParseObject(result);
                // A response without a numeric status_code or without a data object ends the save
                // at once, with no retry.
                if (!TryReadSaveResponseStatus(response, out var attemptStatus))
                {
                    LogHelper.Quote.LogWarn(
                        $"[IndicatorCloudParameterSyncService] 保存响应无效: indicator={indicatorId}, " +
                        $"period={targetPeriodKey}, attempt={attempt}, 缺少有效的 status_code 或 data");
                    return false;
                }

                LogHelper.Quote.LogInfo(
                    $"[IndicatorCloudParameterSyncService] save 响应: indicator={indicatorId}, " +
                    $"period={targetPeriodKey}, attempt={attempt}, statusCode={attemptStatus}");

                // Status 0 is success; the loop stops and the stored response is used below.
                if (attemptStatus == 0)
                {
                    break;
                }

                var conflictVersion = response == null ? 0 : ReadSaveResponseVersion(response["data"]);
                // A retry happens only for a normal save that gets status -2002 on its first
                // attempt and whose response reports a positive version. For example, version 1 is
                // rejected with -2002 and data.metadata.version 5, so the second attempt sends
                // version 5; any failure on that attempt returns false.
                if (replaceExistingLineStyles || attemptStatus != -2002 || conflictVersion <= 0 || attempt != 0)
                {
                    LogHelper.Quote.LogWarn(
                        $"[IndicatorCloudParameterSyncService] 保存指标扩展参数失败: indicator={indicatorId}, " +
                        $"statusCode={attemptStatus}");
                    return false;
                }

                version = conflictVersion;
            }

            // Confirms the final stored response is a success before the cache is touched.
            if (response == null ||
                !TryReadSaveResponseStatus(response, out var statusCode) ||
                statusCode != 0)
            {
                return false;
            }

            // The meta id and version from the response are preferred; a blank id or a version of
            // 0 falls back to what was sent.
            var metaId = ReadSaveResponseMetaId(response["data"]);
            var savedVersion = ReadSaveResponseVersion(response["data"]);

            // The cache is rebuilt from the document this client sent, not fetched again, so it
            // matches the saved slices without another request.
            var savedOverride = BuildOverrideFromSaveData(
                indicatorId,
                string.IsNullOrWhiteSpace(metaId)
                    ? meta.MetaId
                    : metaId,
                savedVersion > 0 ? savedVersion : version,
                data);

            lock (_gate)
            {
                _overridesByIndicatorId[indicatorId] = savedOverride;
            }

            LogHelper.Quote.LogInfo(
                $"[IndicatorCloudParameterSyncService] 指标扩展参数已保存: indicator={indicatorId}, " +
                $"period={targetPeriodKey}, version={savedOverride.Version}");

            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller sees it instead of a false result.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, including a parse or HTTP error, is logged and reported as false
            // with the cache unchanged.
            LogHelper.Quote.LogWarn("[IndicatorCloudParameterSyncService] 保存指标扩展参数异常: indicator=" + indicatorId + ", error=" + ex.Message);
            return false;
        }
        finally
        {
            _parameterOperationGate.Release();
        }
    }

    /// <summary>
    /// 从云端刷新当前品种下所有指标的扩展参数。
    /// </summary>
    public async Task<IReadOnlyList<string>> RefreshAllAsync(CancellationToken cancellationToken = default)
    {
        await _parameterOperationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A missing cookie or a failed request returns an empty list and keeps the current
            // cache. A successful empty answer clears the cache instead.
            var cookie = await GalvaRia.Business.Authentication.CookieManager.ForceGetCookie().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(cookie))
            {
                return Array.Empty<string>();
            }

            // Refreshing takes two calls: list the visible metas, then fetch their details in one
            // find_batch request.
            var metasUri = HttpEndpoints.Resolve(UrlType.IndicatorExtrasListMetaUrl);
            var response = await HttpHelper.GetStringAsync(
                    metasUri,
                    "application/x-www-form-urlencoded",
                    timeout: RequestTimeoutMs,
                    encoding: null,
                    cookie: cookie)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            if (!IsSuccessfulResponse(response))
            {
                return Array.Empty<string>();
            }

            var metas = ParseMetas(response);
            // A successful listing with no metas means nothing is stored remotely, so the cache is
            // cleared. Every indicator that was cached is reported as changed.
            if (metas.Count == 0)
            {
                return ReplaceAll(Array.Empty<KeyValuePair<string, ParameterOverride>>());
            }

            // Each meta id becomes a find_items key with value 0; a repeated id appears only once.
            var findItems = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var meta in metas)
            {
                if (!string.IsNullOrWhiteSpace(meta.MetaId))
                {
                    findItems[meta.MetaId] = 0;
                }
            }

            // Metas exist but none has a meta id, so there is nothing to fetch and the cache is
            // cleared as for an empty listing.
            if (findItems.Count == 0)
            {
                return ReplaceAll(Array.Empty<KeyValuePair<string, ParameterOverride>>());
            }

            var findBatch = JsonHelper.SerializeObjectByModel(new
            {
                find_items = findItems
            });
            LogHelper.Quote.LogInfo("[IndicatorCloudParameterSyncService] find_batch 请求: scope=all, body=" + findBatch);

            var detailUri = HttpEndpoints.Resolve(UrlType.IndicatorExtrasFindBatchUrl);
            response = await HttpHelper.PostStringAsync(
                    detailUri,
                    findBatch,
                    "application/json",
                    timeout: RequestTimeoutMs,
                    encoding: null,
                    cookie: cookie)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            LogHelper.Quote.LogInfo("[IndicatorCloudParameterSyncService] find_batch 响应: scope=all, response=" + response);

            // A failed detail request keeps the existing cache rather than clearing it.
            if (!IsSuccessfulResponse(response))
            {
                return Array.Empty<string>();
            }

            // The listed metas let ParseDetails fill in a biz_key or version that a detail item
            // leaves out.
            var updates = ParseDetails(response, metas.Where(meta => !string.IsNullOrWhiteSpace(meta.MetaId)).ToList());
            if (updates.Count == 0)
            {
                return ReplaceAll(Array.Empty<KeyValuePair<string, ParameterOverride>>());
            }

            return ReplaceAll(updates);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn("[IndicatorCloudParameterSyncService] 刷新指标扩展参数失败: " + ex.Message);
            return Array.Empty<string>();
        }
        finally
        {
            _parameterOperationGate.Release();
        }
    }

    /// <summary>
    /// Replaces the cache as a whole and returns every id that was cached before or after. For
    /// example, with {A,B} cached and {B,C} refreshed, it returns A, B and C in no set order. This
    /// lets callers redraw indicators whose overrides disappeared.
    /// </summary>
    private IReadOnlyList<string> ReplaceAll(IEnumerable<KeyValuePair<string, ParameterOverride>> refreshed)
    {
        lock (_gate)
        {
            var changedIndicatorIds = new HashSet<string>(_overridesByIndicatorId.Keys, StringComparer.Ordinal);
            _overridesByIndicatorId.Clear();
            foreach (var (indicatorId, parameterOverride) in refreshed)
            {
                _overridesByIndicatorId[indicatorId] = parameterOverride;
                changedIndicatorIds.Add(indicatorId);
            }

            return changedIndicatorIds.ToArray();
        }
    }

    /// <summary>
    /// 根据推送中的 meta_id 刷新单个云端远端指标。
    /// </summary>
    public async Task<IReadOnlyList<string>> RefreshForMetaAsync(
        string metaId,
        CancellationToken cancellationToken = default)
    {
        // A blank meta id returns at once, before waiting on the gate.
        if (string.IsNullOrWhiteSpace(metaId))
        {
            return Array.Empty<string>();
        }

        var normalizedMetaId = metaId.Trim();
        await _parameterOperationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Without a cookie nothing is fetched and the cache is left as is.
            var cookie = await GalvaRia.Business.Authentication.CookieManager.ForceGetCookie().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(cookie))
            {
                return Array.Empty<string>();
            }

            // 这里只更新推送标识对应的当前客户端缓存。不维护旧 meta 映射，
            // 也不在普通刷新接口中清空其他无关指标的本地覆盖。
            var findBatch = JsonHelper.SerializeObjectByModel(new
            {
                find_items = new Dictionary<string, int>(StringComparer.Ordinal)
                {
                    [normalizedMetaId] = 0
                }
            });
            LogHelper.Quote.LogInfo(
                $"[IndicatorCloudParameterSyncService] find_batch 请求: scope=meta, meta_id={normalizedMetaId}, body={findBatch}");

            // Only this meta is fetched, so entries for other metas are left in place, unlike
            // RefreshAllAsync.
            var uri = HttpEndpoints.Resolve(UrlType.IndicatorExtrasFindBatchUrl);
            var response = await HttpHelper.PostStringAsync(
                    uri,
                    findBatch,
                    "application/json",
                    timeout: RequestTimeoutMs,
                    encoding: null,
                    cookie: cookie)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            LogHelper.Quote.LogInfo(
                $"[IndicatorCloudParameterSyncService] find_batch 响应: scope=meta, meta_id={normalizedMetaId}, response={response}");

            // 该接口以 meta_id 查询；品种与周期只存在于返回详情中。
            string knownIndicatorId;
            // Finds the indicator currently cached under this meta id. ParseDetails can then use
            // it when the returned item has no biz_key; it stays empty if no entry matches.
            lock (_gate)
            {
                knownIndicatorId = _overridesByIndicatorId
                                       .Values
                                       .Where(value => string.Equals(
                                           value.MetaId,
                                           normalizedMetaId,
                                           StringComparison.Ordinal))
                                       .Select(value => value.IndicatorId)
                                       .FirstOrDefault()
                                   ?? string.Empty;
            }

            // The response status is not checked; a response without a parsable data list gives no
            // updates and leads to the early return below. With a single meta, ParseDetails also
            // uses this id for items that lack a meta_id.
            var updates = ParseDetails(
                response,
                [new ParameterMeta(normalizedMetaId, knownIndicatorId, 0)]);
            // With no usable details, the cache is left unchanged and no indicator is reported.
            if (updates.Count == 0)
            {
                LogHelper.Quote.LogWarn("[IndicatorCloudParameterSyncService] 推送指标详情为空: meta_id=" + normalizedMetaId);
                return Array.Empty<string>();
            }

            // Every entry under this meta id is removed before the fresh details are added. If the
            // meta moved from indicator A to B, A's stale override is dropped, and both A and B
            // are reported as changed.
            var changedIndicatorIds = new HashSet<string>(StringComparer.Ordinal);
            lock (_gate)
            {
                foreach (var item in _overridesByIndicatorId.ToArray())
                {
                    var (indicatorId, parameterOverride) = item;
                    if (!string.Equals(parameterOverride.MetaId, normalizedMetaId, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    _overridesByIndicatorId.Remove(indicatorId);
                    changedIndicatorIds.Add(indicatorId);
                }

                foreach (var (indicatorId, parameterOverride) in updates)
                {
                    _overridesByIndicatorId[indicatorId] = parameterOverride;
                    changedIndicatorIds.Add(indicatorId);
                }
            }

            LogHelper.Quote.LogInfo(
                "[IndicatorCloudParameterSyncService] 推送指标详情已同步: " +
                $"meta_id={normalizedMetaId}, indicators={string.Join(',', changedIndicatorIds)}");
            return changedIndicatorIds.ToArray();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn(
                "[IndicatorCloudParameterSyncService] 同步推送指标详情失败: " +
                $"meta_id={normalizedMetaId}, error={ex.Message}");
            return Array.Empty<string>();
        }
        finally
        {
            _parameterOperationGate.Release();
        }
    }

    /// <summary>
    /// 处理 Hub 层传来的文本负载，更新当前内存中的指标推荐参数。
    /// </summary>
    public async Task<IReadOnlyList<string>> HandlePushAsync(string payload, CancellationToken cancellationToken = default)
    {
        // Payloads that do not parse are ignored.
        if (!IndicatorCloudPushPayloadParser.TryParseCustom(payload, out var notification)) return Array.Empty<string>();

        // A push carrying this client's own id (compared ignoring case) is an echo of its own
        // change and is skipped. A blank client id is never treated as this client.
        if (!string.IsNullOrWhiteSpace(notification.ClientId) && string.Equals(notification.ClientId,IndicatorCloudClientIdentity.CurrentId,StringComparison.OrdinalIgnoreCase)) return Array.Empty<string>();
        // Version -1 marks a deleted meta. Matching cached entries are dropped locally under the
        // lock only, with no request and without the operation gate, and the meta id is compared
        // untrimmed.
        if (notification.Version == -1)
        {
            var changed=new List<string>();
            lock(_gate)
                foreach(var item in _overridesByIndicatorId.ToArray())
                    if(string.Equals(item.Value.MetaId, notification.MetaId, StringComparison.Ordinal)){_overridesByIndicatorId.Remove(item.Key);changed.Add(item.Key);}
            return changed;
        }
        // Any other version fetches the current details for that meta.
        return await RefreshForMetaAsync(notification.MetaId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 将当前覆盖项应用到模型上并返回应用后的新模型，不修改原始模型。
    /// </summary>
    /// <param name="model">原始指标模型。</param>
    /// <param name="periodKey">请求时的内部周期标识。</param>
    /// <returns>
    /// <para>若无覆盖项或非云端同步指标，返回原始模型引用（不创建副本）。</para>
    /// <para>若有覆盖项，返回浅拷贝后的新模型，Params 和 LineStyles 被覆盖，其他属性保持原值。</para>
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="model"/> 为空。</exception>
    public IndicatorModel ApplyToModel(IndicatorModel model, string periodKey)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Only models with IsCloudSync equal to 1 take overrides; others come back as the same
        // reference.
        if (model.IsCloudSync != 1)
        {
            return model;
        }

        ParameterOverride? parameterOverride;
        lock (_gate)
        {
            if (!_overridesByIndicatorId.TryGetValue(model.IndicatorId, out parameterOverride))
            {
                return model;
            }
        }

        // A blank period falls back to "ALL". Period keys match ignoring case because of the
        // Periods comparer.
        var normalizedPeriod = string.IsNullOrWhiteSpace(periodKey) ? "ALL" : periodKey.Trim();
        parameterOverride.Periods.TryGetValue(normalizedPeriod, out var specificPeriod);
        parameterOverride.Periods.TryGetValue("ALL", out var allPeriod);

        // Parameters and line styles pick their slice separately, and the specific slice wins only
        // when its array is non-empty. For example, a "5m" slice with empty params but line
        // styles, plus an "ALL" slice with params, gives params from "ALL" and line styles from
        // "5m".
        var paramOverride = HasArrayValues(specificPeriod?.ParamsJson)
            ? specificPeriod
            : HasArrayValues(allPeriod?.ParamsJson)
                ? allPeriod
                : null;
        var lineStyleOverride = HasArrayValues(specificPeriod?.LineStylesJson)
            ? specificPeriod
            : HasArrayValues(allPeriod?.LineStylesJson)
                ? allPeriod
                : null;

        if (paramOverride == null && lineStyleOverride == null)
        {
            return model;
        }

        // Changes go to a shallow copy; the parameter list is parsed from model.Params into new
        // objects, so the original's Params string is not changed.
        var updated = model.ShallowCopy();
        var backendParams = IndicatorParamModel.ParseFromJson(model.Params);
        var cloudParams = IndicatorParamModel.ParseFromJson(paramOverride?.ParamsJson ?? string.Empty);
        // With no cloud parameters, Params keeps the value copied from the model.
        if (cloudParams.Count > 0)
        {
            // Names match ignoring case. Two cloud entries whose names differ only in case make
            // ToDictionary throw.
            var cloudByName = cloudParams
                .Where(item => !string.IsNullOrWhiteSpace(item.ParamName))
                .ToDictionary(item => item.ParamName, item => item, StringComparer.OrdinalIgnoreCase);
            foreach (var backendParam in backendParams)
            {
                if (!cloudByName.TryGetValue(backendParam.ParamName, out var cloudParam))
                {
                    // 云端未包含的本地参数保持自身默认值。
                    continue;
                }

                // 选定参数名的取值完全来自云端；只覆盖取值，其余展示属性仍用
                // 本地已加载的指标模型，不添加区间/枚举/步长或其他自定义字段。
                backendParam.DefaultValue = cloudParam.DefaultValue;
                // The current value is overwritten too, so a cloud default replaces whatever value
                // the model held.
                backendParam.CurrentValue = cloudParam.DefaultValue;
            }

            // If the model had no parameters to merge into, the cloud JSON for the chosen slice is
            // used as it stands.
            updated.Params = backendParams.Count > 0
                ? JsonHelper.SerializeObjectByModel(backendParams)
                : paramOverride?.ParamsJson ?? string.Empty;
        }

        if (lineStyleOverride != null)
        {
            // Line styles are replaced as a whole string, not merged item by item.
            updated.LineStyles = lineStyleOverride.LineStylesJson;
        }

        return updated;
    }

    private static IReadOnlyList<ParameterMeta> ParseMetas(string response)
    {
        // data may be an object or a JSON string containing one, so it is unwrapped first. The
        // array may be data itself or sit under "list" or "metas".
        var data = UnwrapNestedJson(JsonHelper.ParseObject(response)?["data"]);
        var metasArray = GetArray(data, "list", "metas");
        if (metasArray == null)
        {
            return Array.Empty<ParameterMeta>();
        }

        var result = new List<ParameterMeta>();
        foreach (var node in metasArray)
        {
            if (node is not JsonObject item)
            {
                continue;
            }

            var metaId = ReadString(item, "meta_id", "metaId");
            var bizKey = ReadString(item, "biz_key", "id", "indicator_id");
            // Entries without a biz_key (or its alternate names) are dropped. A blank meta_id is
            // kept, and callers filter it where needed.
            if (string.IsNullOrWhiteSpace(bizKey))
            {
                continue;
            }

            // A missing or non-integer version becomes 0.
            result.Add(new ParameterMeta(metaId, bizKey, ReadInt(item, "version")));
        }

        return result;
    }

    private static Dictionary<string, ParameterOverride> ParseDetails(string response, IReadOnlyList<ParameterMeta> metas)
    {
        var data = UnwrapNestedJson(JsonHelper.ParseObject(response)?["data"]);
        var itemsArray = GetArray(data, "list", "items");
        if (itemsArray == null)
        {
            return new Dictionary<string, ParameterOverride>();
        }

        // Maps listed meta ids to their metas, so gaps in a detail item can be filled from the
        // listing; a later repeat of an id replaces the earlier one.
        var metaByMetaId = new Dictionary<string, ParameterMeta>(StringComparer.Ordinal);
        foreach (var meta in metas)
        {
            if (!string.IsNullOrWhiteSpace(meta.MetaId))
            {
                metaByMetaId[meta.MetaId] = meta;
            }
        }

        var result = new Dictionary<string, ParameterOverride>(StringComparer.Ordinal);
        foreach (var node in itemsArray)
        {
            if (node is not JsonObject item)
            {
                continue;
            }

            // The meta fields may sit in a nested "meta" node, which may itself be a JSON string,
            // or directly on the item.
            var metaObject = UnwrapNestedJson(item["meta"]) as JsonObject ?? item;
            var metaId = ReadString(metaObject, "meta_id", "metaId");
            // With exactly one requested meta, an item without a meta_id is taken to be that meta.
            if (string.IsNullOrWhiteSpace(metaId) && metas.Count == 1)
            {
                metaId = metas[0].MetaId;
            }

            var bizKey = ReadString(metaObject, "biz_key", "id", "indicator_id");
            if (string.IsNullOrWhiteSpace(bizKey) && metaByMetaId.TryGetValue(metaId, out var meta))
            {
                bizKey = meta.IndicatorId;
            }

            // Items whose indicator still cannot be found are skipped.
            if (string.IsNullOrWhiteSpace(bizKey))
            {
                continue;
            }

            // Slices are looked up in data.periods, then item.periods, and finally data itself is
            // treated as the period map. So {"data":{"ALL":{...}}} is read the same as
            // {"data":{"periods":{"ALL":{...}}}}.
            var dataObject = UnwrapNestedJson(item["data"]) as JsonObject;
            var periodsObject = dataObject?["periods"] as JsonObject ??
                                item["periods"] as JsonObject ??
                                dataObject;
            if (periodsObject == null)
            {
                continue;
            }

            // A version of 0 or below falls back to the listed version for this meta, if there is
            // one.
            var version = ReadInt(metaObject, "version");
            if (version <= 0 && metaByMetaId.TryGetValue(metaId, out var knownMeta))
            {
                version = knownMeta.Version;
            }

            var indicatorOverride = new ParameterOverride(bizKey, metaId, version);
            foreach (var (period, periodNode) in periodsObject)
            {
                if (periodNode is not JsonObject periodObject)
                {
                    continue;
                }

                // Arrays are stored as raw JSON text; a missing array is stored as an empty
                // string, which ApplyToModel treats as no value.
                var paramsArray = periodObject["params"] as JsonArray;
                var lineStylesArray = periodObject["line_styles"] as JsonArray ?? periodObject["lineStyles"] as JsonArray;
                indicatorOverride.Periods[period] = new PeriodOverride(
                    paramsArray?.ToJsonString() ?? string.Empty,
                    lineStylesArray?.ToJsonString() ?? string.Empty);
            }

            // Items with no usable slice are not returned. A later item with the same biz_key
            // replaces an earlier one.
            if (indicatorOverride.Periods.Count > 0)
            {
                result[bizKey] = indicatorOverride;
            }
        }

        return result;
    }

    /// <summary>
    /// Objects, arrays and null come back unchanged. A value node is parsed from its text, and if
    /// that yields a string it is parsed once more. The text {"a":1} becomes an object, and "[1]"
    /// (quotes included) becomes an array. Text that does not parse gives null.
    /// </summary>
    private static JsonNode? UnwrapNestedJson(JsonNode? node)
    {
        if (node is not JsonValue value)
        {
            return node;
        }

        var parsed = TryParseNode(node.ToString());
        return parsed is JsonValue parsedValue && parsedValue.TryGetValue<string>(out var nested) && !string.IsNullOrWhiteSpace(nested)
            ? TryParseNode(nested)
            : parsed;
    }

    /// <summary>
    /// An array is accepted as it stands; for an object, the first named child that is an array, or
    /// a JSON string holding one, is returned.
    /// </summary>
    private static JsonArray? GetArray(JsonNode? node, params string[] childNames)
    {
        if (node is JsonArray array)
        {
            return array;
        }

        if (node is not JsonObject json)
        {
            return null;
        }

        foreach (var childName in childNames)
        {
            if (UnwrapNestedJson(json[childName]) is JsonArray childArray)
            {
                return childArray;
            }
        }

        return null;
    }

    private static JsonNode? TryParseNode(string json)
    {
        try
        {
            // Blank or malformed text gives null instead of throwing, so callers can chain the
            // result with pattern checks.
            return string.IsNullOrWhiteSpace(json) ? null : JsonNode.Parse(json);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static string ReadString(JsonObject json, params string[] names)
    {
        foreach (var name in names)
        {
            // Names are tried in order, and the first non-blank trimmed value wins. An object or
            // array node yields its JSON text.
            var value = json[name]?.ToString()?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return string.Empty;
    }

    private static int ReadInt(JsonObject json, string name)
    {
        // Any text that is not a whole number, such as "1.5" or an empty string, reads as 0.
        return int.TryParse(ReadString(json, name), out var value) ? value : 0;
    }

    private static JsonObject BuildSaveData(
        ParameterOverride? existingOverride,
        string targetPeriodKey,
        string paramsJson,
        string lineStylesJson,
        bool applyToAllPeriods,
        string baselineParamsJson,
        string baselineLineStylesJson)
    {
        // Builds the {"periods":{...}} document for an ordinary save; BuildOverrideFromSaveData
        // later turns the same document into the cached entry.
        var periods = new JsonObject();

        // 默认栏参数属于“所有周期”的共享切片。保存单个周期时，若本指标尚无
        // ALL 覆盖，则用当前内存模型的参数和线型创建一个基线 ALL 切片，
        // 避免其他周期退回指标默认值。
        if (!applyToAllPeriods && targetPeriodKey != "ALL" &&
            (existingOverride == null || !existingOverride.Periods.ContainsKey("ALL")))
        {
            // The seeded "ALL" slice uses the local model's parameters when it has any, and
            // otherwise the parameters being saved. Line styles follow the same rule.
            var requestedAllParamsJson = ParseArrayOrEmpty(baselineParamsJson).Count > 0
                ? baselineParamsJson
                : paramsJson;
            var allLineStylesJson = ParseArrayOrEmpty(baselineLineStylesJson).Count > 0
                ? baselineLineStylesJson
                : lineStylesJson;
            periods["ALL"] = BuildPeriodNode(requestedAllParamsJson, allLineStylesJson);
        }

        // Some backends treat the ALL period as a full slice and drop
        // unrelated ALL,* slices when a specific period is saved.
        // Preserve existing period data explicitly when saving a specific period.
        if (!applyToAllPeriods && targetPeriodKey != "ALL" && existingOverride != null)
        {
            // "ALL" is copied first so it comes first in the document. The cached copy of the
            // target period is also copied here and then overwritten below.
            foreach (var (period, items) in existingOverride.Periods.OrderBy(item => item.Key == "ALL" ? 0 : 1))
            {
                periods[period] = BuildPeriodNode(items.ParamsJson, items.LineStylesJson);
            }
        }

        // The requested slice is written last and wins. For example, with {ALL, 5m} cached, saving
        // 15m sends ALL, 5m and 15m. When applying to all periods, only the "ALL" slice is sent.
        periods[applyToAllPeriods ? "ALL" : targetPeriodKey] = BuildPeriodNode(paramsJson, lineStylesJson);
        return new JsonObject { ["periods"] = periods };
    }

    private static bool HasArrayValues(string? json)
    {
        var array = JsonHelper.ParseArray(json);
        // True only for a parsed JSON array with at least one element.
        return array is { Count: > 0 };
    }

    private static JsonObject BuildRebuiltLineStyleData(
        ParameterOverride existingOverride,
        string lineStylesJson)
    {
        var periods = new JsonObject();

        // 清空线型意味着无论当前查看周期是什么，都要重写当前 meta 中每个已有切片的 line_styles 节点。
        // 保留每个周期原有参数，只重写该周期的线型。
        foreach (var (period, parameter) in existingOverride.Periods)
        {
            // Every cached slice keeps its own parameters but receives the same new line styles.
            // For example, slices ALL and 5m with lineStylesJson [x] become ALL{params_ALL,[x]}
            // and 5m{params_5m,[x]}.
            periods[period] = BuildPeriodNode(parameter.ParamsJson, lineStylesJson);
        }

        return new JsonObject { ["periods"] = periods };
    }

    private static JsonObject BuildPeriodNode(string paramsJson, string lineStylesJson)
    {
        // 后端契约要求每个周期切片的参数始终为数组。
        return new JsonObject
        {
            ["params"] = NormalizeParamsForCloud(paramsJson),
            ["line_styles"] = ParseArrayOrEmpty(lineStylesJson)
        };
    }

    private static JsonArray NormalizeParamsForCloud(string json)
    {
        var source = ParseArrayOrEmpty(json);
        var normalized = new JsonArray();
        foreach (var node in source)
        {
            if (node is not JsonObject item)
            {
                continue;
            }

            // param_name or paramName is accepted, and entries without a name are dropped.
            var paramName = ReadString(item, "param_name", "paramName");
            if (string.IsNullOrWhiteSpace(paramName))
            {
                continue;
            }

            // default or Default is accepted; a missing default is sent as 0.0. The value is
            // cloned because a JsonNode can belong to only one parent, and this one belongs to the
            // source array.
            var defaultValue = item["default"] ?? item["Default"];
            normalized.Add(new JsonObject
            {
                ["param_name"] = paramName,
                ["default"] = defaultValue?.DeepClone() ?? System.Text.Json.Nodes.JsonValue.Create(0d)
            });
        }

        return normalized;
    }

    private static JsonArray ParseArrayOrEmpty(string? json)
    {
        // Accepts an array, a JSON string containing one, or an object with an "ALL" array. For
        // example, {"ALL":[1]} gives [1]. That array is cloned to detach it from its parent;
        // anything else gives an empty array.
        var parsed = UnwrapNestedJson(TryParseNode(json));
        if (parsed is JsonArray array)
        {
            return array;
        }

        return parsed is JsonObject objectNode && objectNode["ALL"] is JsonArray allArray
            ? (JsonArray)allArray.DeepClone()
            : new JsonArray();
    }

    private static ParameterOverride BuildOverrideFromSaveData(string indicatorId, string metaId, int version, JsonObject data)
    {
        var indicatorOverride = new ParameterOverride(indicatorId, metaId, version);
        // Stores each slice in the same string form ParseDetails uses, so entries from a save and
        // from a refresh look alike to ApplyToModel.
        if (data["periods"] is not JsonObject periodsObject)
        {
            return indicatorOverride;
        }

        foreach (var (period, node) in periodsObject)
        {
            if (node is not JsonObject periodObject)
            {
                continue;
            }

            indicatorOverride.Periods[period] = new PeriodOverride(
                periodObject["params"]?.ToJsonString() ?? string.Empty,
                periodObject["line_styles"]?.ToJsonString() ?? string.Empty);
        }

        return indicatorOverride;
    }

    internal static bool TryReadSaveResponseStatus(JsonObject? response, out int statusCode)
    {
        statusCode = -1;
        // Valid only when status_code is a whole number (as a number or as numeric text) and data
        // is an object, possibly encoded as a JSON string. Otherwise it returns false with the
        // status at -1.
        if (response?["status_code"] is not JsonValue statusNode ||
            !int.TryParse(statusNode.ToString(), out var parsedStatus) ||
            UnwrapNestedJson(response["data"]) is not JsonObject)
        {
            return false;
        }

        statusCode = parsedStatus;
        return true;
    }

    private static string ReadSaveResponseMetaId(JsonNode? dataNode)
    {
        // create / append 响应的 meta_id 位于 metadata 节点；
        // 旧的 meta 节点仍作为兼容分支支持。
        if (UnwrapNestedJson(dataNode) is not JsonObject dataObject)
        {
            return string.Empty;
        }

        // The "metadata" node is checked before "meta"; with neither, the id is empty and
        // SaveCoreAsync falls back to the id it sent.
        var metadata = UnwrapNestedJson(dataObject["metadata"]) as JsonObject ??
                       UnwrapNestedJson(dataObject["meta"]) as JsonObject;
        if (metadata != null)
        {
            return ReadString(metadata, "meta_id", "metaId");
        }

        return string.Empty;
    }

    private static int ReadSaveResponseVersion(JsonNode? dataNode)
    {
        if (UnwrapNestedJson(dataNode) is not JsonObject dataObject)
        {
            return 0;
        }

        // Uses the same lookup as ReadSaveResponseMetaId; 0 means no version was found, and both
        // conflict handling and caching treat 0 as absent.
        var metadata = UnwrapNestedJson(dataObject["metadata"]) as JsonObject ??
                       UnwrapNestedJson(dataObject["meta"]) as JsonObject;
        if (metadata != null)
        {
            return ReadInt(metadata, "version");
        }

        return 0;
    }

    /// <summary>
    /// MetaId may be empty and Version 0 when the listing or the caller did not know them.
    /// </summary>
    private sealed record ParameterMeta(string MetaId, string IndicatorId, int Version);

    private sealed class ParameterOverride(string indicatorId, string metaId, int version)
    {
        public string IndicatorId { get; } = indicatorId;

        public string MetaId { get; } = metaId;

        public int Version { get; } = version;

        /// <summary>
        /// Keys match ignoring case, so "all" and "ALL" are one slice. The dictionary is filled
        /// before the override enters the cache and only read afterwards, which lets ApplyToModel
        /// read it outside the lock.
        /// </summary>
        public Dictionary<string, PeriodOverride> Periods { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Either string is empty when that array was missing in the source.
    /// </summary>
    private sealed record PeriodOverride(string ParamsJson, string LineStylesJson);
}
