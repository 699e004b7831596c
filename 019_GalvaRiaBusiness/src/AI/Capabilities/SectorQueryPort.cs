/*
 * Answers sector questions over market data. It lists sector categories for a futures-industry
 * taxonomy and three stock directory taxonomies, pages through the constituents of one sector,
 * reports which sectors a security belongs to, and fetches price-to-book ratios for stock
 * industries. Category lists come through ListCategoriesByTaxonomyAsync, which caches each
 * taxonomy for ten minutes in instance state, and the constituent and valuation queries build on
 * those lists. Futures data comes from FuturesIndustryClassService, and stock data comes from
 * IQuoteDataCore and BlockSecurityRequestManager. Remote calls are wrapped so that a failure is
 * logged and yields an empty result rather than an exception, while cancellation is checked
 * between steps.
 */
using GalvaRia.Business.SecurityRequests;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using System.Collections.Concurrent;
using System.Globalization;

namespace GalvaRia.Business.AI.Capabilities;

/// <summary>
/// Holds a per-instance category cache, so one instance should be reused for the cache to have any
/// effect.
/// </summary>
public sealed class SectorQueryPort(IQuoteDataCore quoteDataCore) : ISectorQueryPort
{
    private readonly IQuoteDataCore _quoteDataCore = quoteDataCore;
    /// <summary>
    /// Keyed by canonical taxonomy name and matched without regard to case; each entry stores the
    /// fetch time with the list. An empty list from a failed fetch is cached as well and is only
    /// retried after the entry expires.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime Time, IReadOnlyList<SectorCategorySnapshot> Data)> _categoryCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Maps each stock taxonomy key to the directory block whose securities are the sector index
    /// securities. A taxonomy missing from this map and not equal to "futuresIndustry" is treated
    /// as unknown.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Block> DirectoryBlocks = new Dictionary<string, Block>(StringComparer.OrdinalIgnoreCase)
    {
        ["stockIndustry"] = Blocks.hy_index_bk,
        ["stockConcept"] = Blocks.gn_index_bk,
        ["stockRegion"] = Blocks.dy_index_bk
    };

    /// <summary>
    /// Merges the categories of every resolved taxonomy in the order ResolveTaxonomies gives. A
    /// null or blank taxonomy means all four, and an unrecognized taxonomy yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<SectorCategorySnapshot>> ListCategoriesAsync(
        string? taxonomy,
        string? keyword,
        CancellationToken cancellationToken = default)
    {
        var taxonomies = ResolveTaxonomies(taxonomy);
        var result = new List<SectorCategorySnapshot>();
        foreach (var item in taxonomies)
        {
            cancellationToken.ThrowIfCancellationRequested();
            result.AddRange(await ListCategoriesByTaxonomyAsync(item, cancellationToken).ConfigureAwait(false));
        }

        // The keyword is a case-insensitive substring filter applied after merging. For example,
        // "oil" keeps both "Oil" and "Crude Oil".
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            var trimmed = keyword.Trim();
            result = result.Where(item => item.Name.Contains(trimmed, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        return result;
    }

    /// <summary>
    /// Returns the total number of distinct industry index securities alongside only those that
    /// came back with a positive price-to-book ratio. The returned list can therefore be shorter
    /// than the count.
    /// </summary>
    public async Task<SectorValuationCollectionSnapshot> GetStockIndustryValuationsAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var categories = await ListCategoriesByTaxonomyAsync("stockIndustry", cancellationToken).ConfigureAwait(false);
        // Categories sharing an index security collapse to the first one, so each security is
        // requested once and maps back to a single category name.
        var categoriesBySecurity = categories
            .Where(item => item.IndexSecurity != null && !Security.IsNullOrBad(item.IndexSecurity))
            .GroupBy(item => item.IndexSecurity!.ToString(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Skips the remote call entirely when no category has a usable index security.
        if (categoriesBySecurity.Count == 0)
        {
            return new SectorValuationCollectionSnapshot(0, Array.Empty<SectorValuationSnapshot>());
        }

        try
        {
            var response = await _quoteDataCore.RequestRealtimeV2(
                    categoriesBySecurity.Values.Select(item => item.IndexSecurity!).ToArray(),
                    [QuoteFields.price_to_book_ratio])
                .ConfigureAwait(false);
            // Cancellation is only observed after the realtime request completes, because the
            // request itself takes no token.
            cancellationToken.ThrowIfCancellationRequested();

            var result = new List<SectorValuationSnapshot>();
            foreach (var (security, values) in response.data)
            {
                // Ignores securities in the response that do not map back to a requested category.
                if (!categoriesBySecurity.TryGetValue(security.ToString(), out var category))
                {
                    continue;
                }

                // Zero, negative, NaN, infinite and unparseable ratios are all dropped here.
                var pb = ReadPositiveDouble(values, QuoteFields.price_to_book_ratio);
                if (!pb.HasValue)
                {
                    continue;
                }

                result.Add(new SectorValuationSnapshot(security, category.Name, pb.Value));
            }

            return new SectorValuationCollectionSnapshot(categoriesBySecurity.Count, result);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[{nameof(SectorQueryPort)}] stock industry valuations unavailable, count={categoriesBySecurity.Count}, error={ex}");
            // On failure the category count is still reported, so callers can tell "no data" apart
            // from "no categories".
            return new SectorValuationCollectionSnapshot(categoriesBySecurity.Count, Array.Empty<SectorValuationSnapshot>());
        }
    }

    /// <summary>
    /// Resolves the sector name to a single category, collects its member securities, removes
    /// duplicates, and returns one page together with the total count before paging. Futures
    /// industries are collapsed to main contracts, while stock sectors go through the index or
    /// block lookup.
    /// </summary>
    public async Task<SectorConstituentPageSnapshot> GetConstituentsAsync(
        string sectorName,
        string? taxonomy,
        int offset,
        int pageSize,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sectorName))
        {
            return new SectorConstituentPageSnapshot(0, Array.Empty<MarketSecuritySnapshot>());
        }

        var resolvedCategory = await ResolveCategoryAsync(sectorName.Trim(), taxonomy, cancellationToken).ConfigureAwait(false);
        if (resolvedCategory == null)
        {
            return new SectorConstituentPageSnapshot(0, Array.Empty<MarketSecuritySnapshot>());
        }

        List<Security> securities;
        // The ordinal comparison works because ResolveTaxonomies and NormalizeTaxonomy always
        // produce the exact spelling "futuresIndustry".
        if (string.Equals(resolvedCategory.Taxonomy, "futuresIndustry", StringComparison.Ordinal))
        {
            // 期货行业成分股折叠为"每个品种只取主力合约"的列表。
            var rawSecurities = await SafeGetFuturesIndustrySecuritiesAsync(resolvedCategory.Name).ConfigureAwait(false);
            securities = CollapseToMainContracts(rawSecurities);
        }
        else
        {
            securities = await ResolveBlockConstituentsAsync(resolvedCategory, cancellationToken).ConfigureAwait(false);
        }

        if (securities.Count == 0)
        {
            return new SectorConstituentPageSnapshot(0, Array.Empty<MarketSecuritySnapshot>());
        }

        // Removes duplicates by the security's string form, ignoring case, and drops securities
        // for which the factory returns null. The total count is taken after this step.
        var allSnapshots = securities
            .GroupBy(item => item.ToString(), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Select(MarketSecuritySnapshotFactory.Create)
            .Where(item => item != null)
            .Cast<MarketSecuritySnapshot>()
            .ToList();

        // Clamps the paging inputs. For example, offset -5 with pageSize 0 becomes skip 0 and take
        // 1, so the first item is returned.
        var skip = Math.Max(0, offset);
        var take = Math.Max(1, pageSize);
        var pageSnapshots = allSnapshots.Skip(skip).Take(take).ToList();
        // Names are filled only for the current page, which keeps the extra realtime request
        // small.
        var enriched = await FillMissingNamesAsync(pageSnapshots).ConfigureAwait(false);
        return new SectorConstituentPageSnapshot(allSnapshots.Count, enriched);
    }

    /// <summary>
    /// 当证券名称缺失（原样等于证券编码）时，对这些证券请求一次实时快照，
    /// 用真实证券名称覆写名称字段。
    /// </summary>
    private async Task<List<MarketSecuritySnapshot>> FillMissingNamesAsync(List<MarketSecuritySnapshot> snapshots)
    {
        // A snapshot whose Name is exactly the security code string, compared ordinally, is
        // treated as having no name.
        var unresolved = snapshots
            .Where(item => string.Equals(item.Name, item.Security.Code.ToString(), StringComparison.Ordinal))
            .Select(item => item.Security)
            .ToList();
        if (unresolved.Count == 0)
        {
            return snapshots;
        }

        // Issues one realtime request for all unnamed securities. An empty result leaves the
        // snapshots unchanged.
        var resolved = await RequestSecurityNamesAsync(unresolved).ConfigureAwait(false);
        if (resolved.Count == 0)
        {
            return snapshots;
        }

        // Replaces entries in place in the caller's list by copying the records with a new Name,
        // and returns the same list instance.
        for (var index = 0; index < snapshots.Count; index++)
        {
            if (resolved.TryGetValue(snapshots[index].Security, out var resolvedName) && !string.IsNullOrWhiteSpace(resolvedName))
            {
                snapshots[index] = snapshots[index] with { Name = resolvedName };
            }
        }

        return snapshots;
    }

    /// <summary>
    /// First looks for an exact name match, ignoring case. Otherwise it accepts a substring match
    /// only when exactly one category contains the name. For example, "Ban" matching both "Bank"
    /// and "Banking" returns null rather than guessing.
    /// </summary>
    private async Task<SectorCategorySnapshot?> ResolveCategoryAsync(string sectorName, string? taxonomy, CancellationToken cancellationToken)
    {
        // This goes through ListCategoriesAsync, so an unknown taxonomy yields no categories and
        // therefore no match.
        var categories = await ListCategoriesAsync(taxonomy, null, cancellationToken).ConfigureAwait(false);
        var exactMatch = categories.FirstOrDefault(item => string.Equals(item.Name, sectorName, StringComparison.OrdinalIgnoreCase));
        if (exactMatch != null)
        {
            return exactMatch;
        }

        var fuzzyMatches = categories.Where(item => item.Name.Contains(sectorName, StringComparison.OrdinalIgnoreCase)).ToList();
        return fuzzyMatches.Count == 1 ? fuzzyMatches[0] : null;
    }

    /// <summary>
    /// 期货行业成分股折叠：每个品种只保留主力合约，避免"原油"行业成分股出现 CL2406/CL2412/... 多个合约。
    /// 若折叠后为空，则回退到原始列表（至少有数据）。
    /// </summary>
    private static List<Security> CollapseToMainContracts(List<Security> securities)
    {
        // Keeps the first main contract of each variety. Securities whose code has no variety are
        // held aside but are not added to the result.
        var mainContracts = new List<Security>();
        var seenVarieties = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unvarietyBound = new List<Security>();
        foreach (var sec in securities)
        {
            var variety = FuturesKindTypeClass.GetMainContractTypeStr(sec.Code.ToString());
            if (string.IsNullOrWhiteSpace(variety))
            {
                unvarietyBound.Add(sec);
                continue;
            }

            // Non-main contracts are skipped before the variety is marked as seen, so a later main
            // contract of the same variety can still be chosen.
            if (!MainContractClass.Getinstance().IsMainContract(sec))
            {
                continue;
            }

            if (seenVarieties.Add(variety))
            {
                mainContracts.Add(sec);
            }
        }

        if (mainContracts.Count > 0)
        {
            return mainContracts;
        }

        // When no main contract is found, the uncollapsed input list is returned instead.
        return securities.Count > 0 ? securities : unvarietyBound;
    }

    /// <summary>
    /// Lists futures industries first, labelled "futuresIndustry", and then block names with a null
    /// taxonomy. Deduplication is ordinal across both sources, so a block name equal to a futures
    /// industry name keeps the futures label.
    /// </summary>
    public async Task<IReadOnlyList<SectorMembershipSnapshot>> GetMembershipAsync(Security security, CancellationToken cancellationToken = default)
    {
        // A null or bad security returns an empty list without making any remote call.
        if (Security.IsNullOrBad(security))
        {
            return Array.Empty<SectorMembershipSnapshot>();
        }

        var result = new List<SectorMembershipSnapshot>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        var futuresIndustries = await ResolveFuturesIndustryNamesAsync(security).ConfigureAwait(false);
        foreach (var item in futuresIndustries)
        {
            if (seen.Add(item))
            {
                result.Add(new SectorMembershipSnapshot("futuresIndustry", item));
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        var blockNames = await RequestSecurityBlockNamesAsync(security).ConfigureAwait(false);
        foreach (var item in blockNames)
        {
            if (seen.Add(item))
            {
                result.Add(new SectorMembershipSnapshot(null, item));
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the list of canonical taxonomy names to query. Input is trimmed and matched without
    /// regard to case, so " StockConcept " becomes ["stockConcept"].
    /// </summary>
    private static IReadOnlyList<string> ResolveTaxonomies(string? taxonomy)
    {
        if (string.IsNullOrWhiteSpace(taxonomy))
        {
            return ["futuresIndustry", "stockIndustry", "stockConcept", "stockRegion"];
        }

        var value = taxonomy.Trim();
        if (string.Equals(value, "futuresIndustry", StringComparison.OrdinalIgnoreCase)
            || DirectoryBlocks.ContainsKey(value))
        {
            return [NormalizeTaxonomy(value)];
        }

        return Array.Empty<string>();
    }

    /// <summary>
    /// Maps any casing back to the exact key spelling, because later code compares
    /// "futuresIndustry" ordinally and uses the canonical name as the category's taxonomy.
    /// </summary>
    private static string NormalizeTaxonomy(string taxonomy)
        => string.Equals(taxonomy, "futuresIndustry", StringComparison.OrdinalIgnoreCase)
            ? "futuresIndustry"
            : DirectoryBlocks.Keys.FirstOrDefault(key => string.Equals(key, taxonomy, StringComparison.OrdinalIgnoreCase)) ?? taxonomy;

    /// <summary>
    /// Serves a cached list while it is younger than CacheTtl, measured with DateTime.Now;
    /// otherwise it fetches the list and overwrites the entry with a fresh timestamp.
    /// </summary>
    private async Task<IReadOnlyList<SectorCategorySnapshot>> ListCategoriesByTaxonomyAsync(string taxonomy, CancellationToken cancellationToken)
    {
        if (_categoryCache.TryGetValue(taxonomy, out var cached) && DateTime.Now - cached.Time < CacheTtl)
        {
            return cached.Data;
        }

        IReadOnlyList<SectorCategorySnapshot> result;
        if (string.Equals(taxonomy, "futuresIndustry", StringComparison.Ordinal))
        {
            result = await ListFuturesIndustryCategoriesAsync().ConfigureAwait(false);
        }
        else
        {
            result = await ListBlockDirectoryCategoriesAsync(taxonomy, cancellationToken).ConfigureAwait(false);
        }

        _categoryCache[taxonomy] = (DateTime.Now, result);
        return result;
    }

    /// <summary>
    /// Builds one category per industry from the industry-to-varieties dictionary. Any failure is
    /// logged and produces an empty list.
    /// </summary>
    private static async Task<IReadOnlyList<SectorCategorySnapshot>> ListFuturesIndustryCategoriesAsync()
    {
        try
        {
            var varieties = await GalvaRia.Business.MarketClassification.FuturesIndustryClassService.Instance
                .GetIndustryVarietyDicAsync()
                .ConfigureAwait(false);
            // MemberCount is the number of varieties in the industry, and VarietyCodes lists their codes.
            return varieties
                .Select(pair => new SectorCategorySnapshot(
                    "futuresIndustry",
                    pair.Key,
                    BlockId: null,
                    VarietyCodes: pair.Value,
                    MemberCount: pair.Value.Count))
                .ToList();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[{nameof(SectorQueryPort)}] futures industry categories unavailable: {ex}");
            return Array.Empty<SectorCategorySnapshot>();
        }
    }

    /// <summary>
    /// Reads the directory block's securities as index securities and names each one via a realtime
    /// request. Index securities without a non-blank name are left out.
    /// </summary>
    private async Task<IReadOnlyList<SectorCategorySnapshot>> ListBlockDirectoryCategoriesAsync(string taxonomy, CancellationToken cancellationToken)
    {
        if (!DirectoryBlocks.TryGetValue(taxonomy, out var directoryBlock))
        {
            return Array.Empty<SectorCategorySnapshot>();
        }

        var indexSecurities = await RequestBlockSecuritiesAsync(directoryBlock).ConfigureAwait(false);
        if (indexSecurities.Count == 0)
        {
            return Array.Empty<SectorCategorySnapshot>();
        }

        cancellationToken.ThrowIfCancellationRequested();
        var names = await RequestSecurityNamesAsync(indexSecurities).ConfigureAwait(false);
        var result = new List<SectorCategorySnapshot>();
        foreach (var indexSecurity in indexSecurities)
        {
            if (!names.TryGetValue(indexSecurity, out var name) || string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            result.Add(new SectorCategorySnapshot(taxonomy, name, BlockId: null, VarietyCodes: Array.Empty<string>(), MemberCount: null, IndexSecurity: indexSecurity));
        }

        return result;
    }

    /// <summary>
    /// Wraps the futures service call so that a failure gives an empty list, which
    /// GetConstituentsAsync then reports as zero constituents.
    /// </summary>
    private static async Task<List<Security>> SafeGetFuturesIndustrySecuritiesAsync(string industryName)
    {
        try
        {
            return await GalvaRia.Business.MarketClassification.FuturesIndustryClassService.Instance
                .GetIndustrySecuritiesAsync(industryName)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[{nameof(SectorQueryPort)}] futures industry securities unavailable, industry={industryName}, error={ex}");
            return [];
        }
    }

    /// <summary>
    /// 解析证券所属的期货行业名称集合：通过 FuturesIndustryClassService 的
    /// "行业-品种"映射表反查该证券所属品种对应的行业。
    /// </summary>
    private static async Task<IReadOnlyList<string>> ResolveFuturesIndustryNamesAsync(Security security)
    {
        // Reverse lookup: takes the security code's variety and returns every industry whose
        // variety list contains it, ignoring case. A code with no variety yields nothing.
        try
        {
            var varietyIndustryMap = await GalvaRia.Business.MarketClassification.FuturesIndustryClassService.Instance
                .GetIndustryVarietyDicAsync()
                .ConfigureAwait(false);
            var variety = FuturesKindTypeClass.GetMainContractTypeStr(security.Code.ToString());
            if (string.IsNullOrWhiteSpace(variety))
            {
                return Array.Empty<string>();
            }

            return varietyIndustryMap
                .Where(pair => pair.Value.Any(code => string.Equals(code, variety, StringComparison.OrdinalIgnoreCase)))
                .Select(pair => pair.Key)
                .ToList();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[{nameof(SectorQueryPort)}] futures industry membership unavailable, security={security}, error={ex}");
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Prefers the related securities of the category's index security. If that is unavailable or
    /// empty, it falls back to looking up a block id by the category name and then reading that
    /// block's securities.
    /// </summary>
    private async Task<List<Security>> ResolveBlockConstituentsAsync(SectorCategorySnapshot category, CancellationToken cancellationToken)
    {
        if (category.IndexSecurity != null && !Security.IsNullOrBad(category.IndexSecurity))
        {
            var related = await RequestRelatedSecuritiesAsync(category.IndexSecurity).ConfigureAwait(false);
            if (related.Count > 0)
            {
                return related;
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Cancellation is checked before this fallback because it needs two more remote calls.
        var blockId = await RequestBlockIdAsync(category.Name).ConfigureAwait(false);
        if (blockId == null)
        {
            return [];
        }

        return await RequestBlockSecuritiesAsync(new Block(blockId.Value, category.Name)).ConfigureAwait(false);
    }

    private async Task<List<Security>> RequestRelatedSecuritiesAsync(Security indexSecurity)
    {
        try
        {
            var result = await _quoteDataCore.RequestRelatedSecuritiesV2(indexSecurity, 0, 0, QuoteFields.full_code, SortOrder.None).ConfigureAwait(false);
            return result?.securities ?? [];
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[{nameof(SectorQueryPort)}] block constituents unavailable, index={indexSecurity}, error={ex}");
            return [];
        }
    }

    /// <summary>
    /// Takes the first ';'-separated entry, then its first ','-separated field, and parses that as
    /// the id. For example, "123,Name;456,Other" yields 123, while a zero, blank or non-numeric
    /// field yields null.
    /// </summary>
    private async Task<int?> RequestBlockIdAsync(string blockName)
    {
        try
        {
            var response = await _quoteDataCore.RequestBlockIDV2(blockName).ConfigureAwait(false);
            if (response is null || response.IsBad)
            {
                return null;
            }

            var raw = response.AsString();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            var firstBlock = raw.Split(';', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            var firstField = (firstBlock ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            return int.TryParse(firstField?.Trim() ?? string.Empty, out var id) && id != 0 ? id : null;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[{nameof(SectorQueryPort)}] block id unavailable, blockName={blockName}, error={ex}");
            return null;
        }
    }

    /// <summary>
    /// Requests the block's securities with the sort arguments shown. A null response or an
    /// exception gives an empty list.
    /// </summary>
    private static async Task<List<Security>> RequestBlockSecuritiesAsync(Block block)
    {
        try
        {
            var result = await BlockSecurityRequestManager.GetSortSecuritiesByBlockid(
                    block,
                    new SortArgs(0, 0, SortOrder.None, QuoteFields.security_name),
                    null)
                .ConfigureAwait(false);
            return result?.securities ?? [];
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[{nameof(SectorQueryPort)}] block securities unavailable, blockId={block.id}, error={ex}");
            return [];
        }
    }

    /// <summary>
    /// Maps each security to its non-blank realtime name. If an exception occurs, the entries
    /// collected before it are kept and returned.
    /// </summary>
    private async Task<Dictionary<Security, string>> RequestSecurityNamesAsync(IReadOnlyList<Security> securities)
    {
        var result = new Dictionary<Security, string>();
        try
        {
            var snapshot = await _quoteDataCore.RequestRealtimeV2(securities, [QuoteFields.security_name]).ConfigureAwait(false);
            foreach (var (security, values) in snapshot.data)
            {
                if (values.TryGetValue(QuoteFields.security_name, out var raw) && raw != null)
                {
                    // FieldValue instances are read through ValueAsString; other objects fall back
                    // to ToString.
                    var text = raw is GalvaRia.Model.FieldValue fv ? fv.ValueAsString() : raw.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        result[security] = text;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[{nameof(SectorQueryPort)}] security names unavailable, count={securities.Count}, error={ex}");
        }

        return result;
    }

    /// <summary>
    /// Accepts typed field values, common numeric types, and strings parsed with the invariant
    /// culture. Only finite values greater than zero are returned, so "1.5" gives 1.5 while "0",
    /// "-2" and "abc" give null.
    /// </summary>
    private static double? ReadPositiveDouble(IReadOnlyDictionary<QuoteField, object> values, QuoteField field)
    {
        if (!values.TryGetValue(field, out var raw) || raw == null)
        {
            return null;
        }

        var parsed = raw switch
        {
            GalvaRia.Model.FieldValue typed => typed.ValueAsDouble(),
            double value => value,
            float value => value,
            decimal value => (double)value,
            int value => value,
            long value => value,
            string text when double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) => value,
            _ => (double?)null
        };

        return parsed.HasValue && parsed.Value > 0 && !double.IsNaN(parsed.Value) && !double.IsInfinity(parsed.Value)
            ? parsed
            : null;
    }

    /// <summary>
    /// 单只证券的板块归属：解析服务端返回的板块条目，取每条中的板块名称。
    /// </summary>
    private async Task<IReadOnlyList<string>> RequestSecurityBlockNamesAsync(Security security)
    {
        // Each ';'-separated entry contributes its second ','-separated field, trimmed. For
        // example, "1,Banks;2,Finance" yields ["Banks", "Finance"], and entries with fewer than
        // two fields or a blank second field are skipped.
        try
        {
            var response = await _quoteDataCore.RequestSecurityBlockNamesV2(security).ConfigureAwait(false);
            if (response is null || response.IsBad)
            {
                return Array.Empty<string>();
            }

            var raw = response.AsString();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return Array.Empty<string>();
            }

            var names = new List<string>();
            foreach (var blockItem in raw.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var fields = blockItem.Split(',');
                if (fields.Length > 1 && !string.IsNullOrWhiteSpace(fields[1]))
                {
                    names.Add(fields[1].Trim());
                }
            }

            return names;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[{nameof(SectorQueryPort)}] security block names unavailable, security={security}, error={ex}");
            return Array.Empty<string>();
        }
    }

}
