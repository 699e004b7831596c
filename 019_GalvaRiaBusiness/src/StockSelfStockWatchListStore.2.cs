/*
 * Keeps the signed-in account's stock self-stock watch list in step with a remote service, and
 * keeps a per-account copy in memory and in a JSON file as a fallback. Downloads and uploads both
 * resolve the current credential, encode a query as GBK, post it through the Kc9 router and decode
 * the reply. The reply is read as key/value pairs whose retcode must be 0. A successful download
 * writes the filtered list to the shared static cache and to disk. A failed or throwing download
 * returns that cached list instead when it has at least one entry.
 */
using GalvaRia.Interface.Auth;
using GalvaRia.Logging;
using GalvaRia.Http;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Kc9Routing;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using GalvaRia.Interface.WatchList;
using GalvaRia.Business.Paths;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;

namespace GalvaRia.Business;

/// <summary>
/// Registrable store for the current account's stock self-stock watch list.
/// </summary>
internal sealed class StockSelfStockWatchListStore : IWatchListStore
{
    /// <summary>
    /// JSON shape of the on-disk snapshot; the stored account is compared against the requested one
    /// on load, so a file moved between account folders is ignored.
    /// </summary>
    private sealed class StockSelfStockWatchListCacheFile
    {
        public string Account { get; set; } = string.Empty;

        public List<StockSelfStockWatchListSecurityItem> Items { get; set; } = [];
    }

    /// <summary>
    /// Market and code are stored as their text forms and re-parsed with Market.Parse when loaded.
    /// </summary>
    private sealed record StockSelfStockWatchListSecurityItem(string Market, string Code);

    /// <summary>
    /// In-memory snapshot; Securities is the list saved after a successful download, or the list
    /// rebuilt from the file.
    /// </summary>
    private sealed record StockSelfStockWatchListCacheEntry(string Account, IReadOnlyList<Security> Securities);

    /// <summary>
    /// Combined with the per-account directory from AppPaths, so each account has its own file.
    /// </summary>
    private const string StockSelfStockWatchListCacheFileName = "stock-selfstock-watchlist-cache.json";
    /// <summary>
    /// Static, so all instances in the process share one cache; keys ignore case, matching the
    /// case-insensitive account check in LoadSnapshot.
    /// </summary>
    private static readonly Dictionary<string, StockSelfStockWatchListCacheEntry> _cacheByAccount = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards only _cacheByAccount; file reads and writes happen outside this lock.
    /// </summary>
    private static readonly object CacheSync = new();

    /// <summary>
    /// Gets the current account's self-stock list type.
    /// </summary>
    public WatchListType WatchListType => WatchListType.Self;

    /// <summary>
    /// Gets a value indicating whether the current account's self-stock list can accept mutations.
    /// </summary>
    public bool CanMutate => true;

    /// <summary>
    /// Downloads the current account's self-stock watch list.
    /// </summary>
    /// <returns>The latest self-stock watch-list snapshot.</returns>
    public async Task<WatchListStoreSnapshot> DownloadAsync()
    {
        // With no usable account there is nothing to key the cache on, so no fallback is tried
        // here.
        if (!TryGetCurrentCredential(out AuthenticationCredential credential))
        {
            return WatchListStoreSnapshot.Failure(WatchListQueryStatus.AccessDenied, "当前账号不可用");
        }

        try
        {
            string queryString = Kc9Router.BuildSelfStockGetQueryString(credential.Account, credential.Pword);
            string response = await PostSelfStockRequestAsync(credential, queryString);

            // An empty reply from PostSelfStockRequestAsync also lands here as a failed
            // ProtocolError result.
            WatchListQueryResult result = ParseResponse(response);
            if (!result.IsSuccess)
            {
                // An empty cached list counts as no fallback, so the service's failure status and
                // message are returned instead.
                if (TryGetCachedSnapshot(credential.Account, out StockSelfStockWatchListCacheEntry? cachedEntry) && cachedEntry.Securities.Count > 0)
                {
                    LogHelper.Quote.LogWarn($"[StockSelfStockWatchListStore] 查询返回失败，回退本地快照: account={credential.Account}, cacheCount={cachedEntry.Securities.Count}");
                    return WatchListStoreSnapshot.Success(cachedEntry.Securities);
                }

                return WatchListStoreSnapshot.Failure(result.Status, result.ErrorMessage);
            }

            // Futures self-list entries are dropped before saving, so the cache and the result
            // hold only stock entries.
            List<Security> securities = result.Securities
                .Where(security => !security.Market.IsFuturesSelf())
                .ToList();

            // An empty successful result is still saved and overwrites older cached data; later
            // fallbacks then return the failure, because they skip empty entries.
            SaveSnapshot(credential.Account, securities);

            return WatchListStoreSnapshot.Success(securities);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("[StockSelfStockWatchListStore] DownloadAsync failed: " + ex);
            // Same fallback rule as the non-success branch, but the failure status reported is
            // NetworkError for any exception.
            if (TryGetCachedSnapshot(credential.Account, out StockSelfStockWatchListCacheEntry? cachedEntry) && cachedEntry.Securities.Count > 0)
            {
                LogHelper.Quote.LogWarn($"[StockSelfStockWatchListStore] 异常，回退本地快照: account={credential.Account}, cacheCount={cachedEntry.Securities.Count}");
                return WatchListStoreSnapshot.Success(cachedEntry.Securities);
            }

            return WatchListStoreSnapshot.Failure(WatchListQueryStatus.NetworkError, ex.Message);
        }
    }

    /// <summary>
    /// Uploads the current account's self-stock watch list.
    /// </summary>
    /// <param name="snapshot">The remote snapshot observed before the local change.</param>
    /// <param name="securities">The desired local security list.</param>
    /// <returns>The upload result.</returns>
    public async Task<WatchListStoreUploadResult> UploadAsync(WatchListStoreSnapshot snapshot, IReadOnlyList<Security> securities)
    {
        if (!TryGetCurrentCredential(out AuthenticationCredential credential))
        {
            return WatchListStoreUploadResult.Failure("当前账号不可用");
        }

        // Bad securities and futures entries are removed and duplicates collapsed, so the full
        // desired list is sent; an empty list sends empty code and market segments.
        List<Security> uploadSecurities = securities
            .Where(security => Security.IsGood(security) && !security.Market.IsFuturesSelf())
            .Distinct()
            .ToList();

        try
        {
            (string securityCodeStr, string securityMarketStr) = BuildSelfStockSegments(uploadSecurities);
            string queryString = Kc9Router.BuildSelfStockPutQueryString(credential.Account, credential.Pword, securityCodeStr, securityMarketStr);
            string response = await PostSelfStockRequestAsync(credential, queryString);

            // Only a retcode of 0 counts as success; an empty or unparsable reply is reported as a
            // failure.
            return IsSuccessfulWriteResponse(response)
                ? WatchListStoreUploadResult.Success()
                : WatchListStoreUploadResult.Failure("自选写回返回失败");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("[StockSelfStockWatchListStore] UploadAsync failed: " + ex);
            return WatchListStoreUploadResult.Failure(ex.Message);
        }
    }

    /// <summary>
    /// Tries to create a write lock key for the current account's self-stock list.
    /// </summary>
    public bool TryGetWriteLockKey(out string lockKey, out string? errorMessage)
    {
        if (!TryGetCurrentCredential(out AuthenticationCredential credential))
        {
            lockKey = string.Empty;
            errorMessage = "当前账号不可用";
            return false;
        }

        // For example, account "abc" gives "Self:abc", because WatchListType is Self and the
        // account was already trimmed in TryGetCurrentCredential.
        lockKey = $"{WatchListType}:{credential.Account}";
        errorMessage = null;
        return true;
    }

    /// <summary>
    /// Fails when no authentication service is registered, when it reports no credential, or when
    /// the account is blank; on success the account is trimmed so cache keys and lock keys match
    /// across calls.
    /// </summary>
    private bool TryGetCurrentCredential(out AuthenticationCredential credential)
    {
        IAuthenticationService? authenticationService = ServiceLocator.TryGetService<IAuthenticationService>();
        if (authenticationService is null ||
            !authenticationService.TryGetCurrentCredential(out credential) ||
            string.IsNullOrWhiteSpace(credential.Account))
        {
            // The out value is reset so callers never see a partially filled credential after a
            // false return.
            credential = default;
            return false;
        }

        credential = credential with { Account = credential.Account.Trim() };
        return true;
    }

    private static async Task<string> PostSelfStockRequestAsync(AuthenticationCredential credential, string queryString)
    {
        // The query text is GBK-encoded before the router wraps it into the request body; the
        // reply is decoded with the same encoding below.
        byte[] rawBody = Kc9Router.BuildSelfStockRequestBody(EncodingHelper.GbkEncoding.GetBytes(queryString));

        string responseBase64 = await HttpHelper.PostBytesAsync(
            HttpEndpoints.Resolve(UrlType.SignedOperationStockSelfService),
            rawBody,
            "application/x-www-form-urlencoded");

        // Returns an empty string rather than throwing, so each caller's own empty-reply handling
        // decides the outcome.
        if (string.IsNullOrEmpty(responseBase64))
        {
            LogHelper.Quote.LogWarn("[StockSelfStockWatchListStore] Empty self stock response, account=" + credential.Account);
            return string.Empty;
        }

        // The router turns the base64 reply back into bytes before it is read as GBK text.
        byte[] responseOriginal = Kc9Router.DecodeSelfStockResponse(responseBase64);
        return EncodingHelper.GbkEncoding.GetString(responseOriginal);
    }

    /// <summary>
    /// Codes and markets are joined into two "|" lists in the same order, so the nth code pairs
    /// with the nth market; ParseResponse relies on this order when splitting the query reply.
    /// </summary>
    private static (string SecurityCodeStr, string SecurityMarketStr) BuildSelfStockSegments(IEnumerable<Security> fullList)
    {
        List<Security> objList = fullList
            .Where(Security.IsGood)
            .Distinct()
            .ToList();
        string securityCodeStr = string.Join("|", objList.Select(security => security.Code.ToString()));
        string securityMarketStr = string.Join("|", objList.Select(security =>
            {
                var info = MarketEx.Info(security.Market);
                // A market with no old ID, or one whose first character Market.IsNewMarket
                // accepts, is sent by name; any other market is sent as its numeric old ID.
                if (info.OldID == 0 || Market.IsNewMarket((byte)security.Market.ToString()[0]))
                {
                    return security.Market.ToString();
                }

                return info.OldID.ToString();
            }));

        return (securityCodeStr, securityMarketStr);
    }

    /// <summary>
    /// Inverse of the market segment: blank gives BadMarket, and a value that fits in a short is
    /// treated as an old ID, so text such as "12" takes that branch.
    /// </summary>
    private static Market ParseMarket(string marketStr)
    {
        if (string.IsNullOrWhiteSpace(marketStr))
        {
            return Market.BadMarket;
        }

        if (short.TryParse(marketStr, out short oldMarket))
        {
            return MarketEx.ParseFromOldID(oldMarket);
        }

        // Only numbers above the short range reach this test, for example 40000 (0x9C40), whose
        // masked bits are non-zero. Its bytes, in platform order, are then read as ASCII market
        // text with trailing NULs trimmed.
        if (uint.TryParse(marketStr, out uint codeValue) && (codeValue & 0x00FFFF00) != 0)
        {
            return Market.Parse(Encoding.ASCII.GetString(BitConverter.GetBytes(codeValue)).TrimEnd('\0'));
        }

        // Anything that is not numeric is parsed directly as a market name.
        return Market.Parse(marketStr);
    }

    private static bool IsSuccessfulWriteResponse(string response)
    {
        if (string.IsNullOrWhiteSpace(response))
        {
            return false;
        }

        try
        {
            // A missing or non-numeric retcode counts as failure, and so does any exception thrown
            // by the parser.
            Dictionary<string, string> pairs = TextHelper.ParseKeyValuePairs(response, true);
            return pairs.TryGetValue("retcode", out string? retcode) &&
                   int.TryParse(retcode, out int ret) && ret == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Every exception is turned into a ProtocolError result, so DownloadAsync only sees a result
    /// and never a throw from here.
    /// </summary>
    private static WatchListQueryResult ParseResponse(string response)
    {
        try
        {
            if (string.IsNullOrEmpty(response))
            {
                return WatchListQueryResult.Failure(WatchListQueryStatus.ProtocolError, "自选查询返回为空");
            }

            Dictionary<string, string> pairs = TextHelper.ParseKeyValuePairs(response, true);
            if (!pairs.TryGetValue("retcode", out string? retcodeStr) ||
                !int.TryParse(retcodeStr, out int retcode) ||
                retcode != 0)
            {
                return WatchListQueryResult.Failure(WatchListQueryStatus.ProtocolError, "自选查询 retcode 非 0");
            }

            // A success retcode with no SelfStock value means the list is empty, not that the
            // query failed.
            if (!pairs.TryGetValue("SelfStock", out string? selfStockRaw) ||
                string.IsNullOrEmpty(selfStockRaw))
            {
                return WatchListQueryResult.Success([]);
            }

            // The value is split on commas or spaces: the first piece is the "|" code list and the
            // second, when present, is the matching market list.
            string[] segments = selfStockRaw.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0)
            {
                return WatchListQueryResult.Success([]);
            }

            var list = new List<Security>();
            var codes = segments[0].Split('|', StringSplitOptions.RemoveEmptyEntries);
            var markets = segments.Length > 1
                ? segments[1].Split('|', StringSplitOptions.RemoveEmptyEntries)
                : Array.Empty<string>();

            // Codes drive the loop. A code with no market at its index gets an empty market
            // string, which ParseMarket turns into BadMarket. Pairs that Security.IsNullOrBad
            // rejects are skipped.
            for (int i = 0; i < codes.Length; i++)
            {
                var market = ParseMarket(i < markets.Length ? markets[i] : string.Empty);
                var security = new Security(market, codes[i]);
                if (!Security.IsNullOrBad(security))
                {
                    list.Add(security);
                }
            }

            return WatchListQueryResult.Success(list);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("[StockSelfStockWatchListStore] ParseResponse failed: " + ex);
            return WatchListQueryResult.Failure(WatchListQueryStatus.ProtocolError, ex.Message);
        }
    }

    /// <summary>
    /// Looks in memory first. On a miss it loads from disk and stores what it found, so later calls
    /// skip the file.
    /// </summary>
    private static bool TryGetCachedSnapshot(string account, [NotNullWhen(true)] out StockSelfStockWatchListCacheEntry? cache)
    {
        lock (CacheSync)
        {
            if (_cacheByAccount.TryGetValue(account, out cache!))
            {
                return true;
            }
        }

        // Loading happens outside the lock so file I/O does not block other cache users; if two
        // callers miss at once, both load and the later write stands.
        cache = LoadSnapshot(account);
        if (cache is null)
        {
            return false;
        }

        lock (CacheSync)
        {
            _cacheByAccount[account] = cache;
        }

        return true;
    }

    private static StockSelfStockWatchListCacheEntry? LoadSnapshot(string account)
    {
        try
        {
            string path = GetCachePath(account);
            if (!File.Exists(path))
            {
                return null;
            }

            // Returns null for a missing file, an unreadable file, or a file written for a
            // different account, and logs read or parse exceptions instead of throwing.
            StockSelfStockWatchListCacheFile? file = JsonHelper.DeserializeObjectByString<StockSelfStockWatchListCacheFile>(File.ReadAllText(path));
            if (file is null || !string.Equals(file.Account, account, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var securities = new List<Security>(file.Items.Count);
            foreach (StockSelfStockWatchListSecurityItem item in file.Items)
            {
                // Items with a blank code or market are skipped rather than parsed.
                if (string.IsNullOrWhiteSpace(item.Code) || string.IsNullOrWhiteSpace(item.Market))
                {
                    continue;
                }

                var security = new Security(Market.Parse(item.Market), item.Code);
                if (!Security.IsNullOrBad(security))
                {
                    securities.Add(security);
                }
            }

            return new StockSelfStockWatchListCacheEntry(file.Account, securities);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn("[StockSelfStockWatchListStore] 加载本地快照失败: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Updates memory before disk, so a failed write leaves the in-memory copy current for this
    /// process.
    /// </summary>
    private static void SaveSnapshot(string account, IReadOnlyList<Security> securities)
    {
        // Copies the list so that later changes to the caller's collection do not reach the cache.
        var entry = new StockSelfStockWatchListCacheEntry(account, securities.ToList());
        lock (CacheSync)
        {
            _cacheByAccount[account] = entry;
        }

        PersistSnapshot(entry);
    }

    /// <summary>
    /// Write errors are logged and swallowed; the download that called this still reports success.
    /// </summary>
    private static void PersistSnapshot(StockSelfStockWatchListCacheEntry entry)
    {
        try
        {
            string path = GetCachePath(entry.Account);
            // Creates the per-account folder on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            var file = new StockSelfStockWatchListCacheFile
            {
                Account = entry.Account,
                Items = entry.Securities
                    .Select(item => new StockSelfStockWatchListSecurityItem(item.Market.ToString(), item.Code.ToString()))
                    .ToList()
            };

            File.WriteAllText(path, JsonHelper.SerializeObjectByModel(file));
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn("[StockSelfStockWatchListStore] 写入本地快照失败: " + ex.Message);
        }
    }

    private static string GetCachePath(string account)
        => Path.Combine(AppPaths.GetStockSecurityListDir(account), StockSelfStockWatchListCacheFileName);

}

/// <summary>
/// Self-stock store result model.
/// </summary>
/// <param name="Status">The result status.</param>
/// <param name="Securities">The watch-list securities.</param>
/// <param name="Version">The optional remote version.</param>
/// <param name="ErrorMessage">The optional error message.</param>
internal sealed record WatchListStoreSnapshot(
    WatchListQueryStatus Status,
    IReadOnlyList<Security> Securities,
    long Version = 0,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Gets a value indicating whether the snapshot succeeded.
    /// </summary>
    public bool IsSuccess => Status == WatchListQueryStatus.Success;

    /// <summary>
    /// Converts the snapshot to a query result.
    /// </summary>
    /// <returns>The equivalent query result.</returns>
    public WatchListQueryResult ToQueryResult()
    {
        // A failed snapshot maps to a failed query result with the same status and message. The
        // Version value is never carried into the query result.
        if (!IsSuccess)
        {
            return WatchListQueryResult.Failure(Status, ErrorMessage);
        }

        return WatchListQueryResult.Success(Securities);
    }

    /// <summary>
    /// Creates a successful snapshot.
    /// </summary>
    /// <param name="securities">The watch-list securities.</param>
    /// <param name="version">The optional remote version.</param>
    /// <returns>The successful snapshot.</returns>
    public static WatchListStoreSnapshot Success(IReadOnlyList<Security> securities, long version = 0)
    {
        return new WatchListStoreSnapshot(WatchListQueryStatus.Success, securities, version);
    }

    /// <summary>
    /// Creates a failed snapshot.
    /// </summary>
    /// <param name="status">The failure status.</param>
    /// <param name="errorMessage">The optional error message.</param>
    /// <returns>The failed snapshot.</returns>
    public static WatchListStoreSnapshot Failure(WatchListQueryStatus status, string? errorMessage)
    {
        // Failures always carry an empty list and version 0, so callers can read Securities
        // without a null check.
        return new WatchListStoreSnapshot(status, Array.Empty<Security>(), 0, errorMessage);
    }
}
