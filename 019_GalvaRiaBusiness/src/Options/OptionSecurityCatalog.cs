using System.Collections.Concurrent;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;

namespace GalvaRia.Business.Options;

/// <summary>
/// Option contracts and their underlyings, read from the local code table: an option's underlying
/// is the contract its CodeModel.Subject names, and an option counts as serial when its Code_F
/// says so. The option list per underlying is built once and kept; a build that finds no option
/// (code table not loaded yet) is not kept, so the next call builds again.
/// </summary>
public static class OptionSecurityCatalog
{
    private static readonly Market ShangNengYuanOptionMarket = Market.Parse("ShangNengYuan_XuNi");
    private static readonly ConcurrentDictionary<Security, OptionSecurityMetadata> MetadataCache = new();
    private static readonly object IndexLock = new();
    private static Task<IReadOnlyList<OptionSecurityMetadata>>? _indexTask;

    public static Task PrewarmAsync() => GetIndexAsync();

    /// <summary>
    /// Options on the virtual Shanghai energy exchange are listed in SHOption; they are told apart
    /// by their variety's exchange. Every other security keeps its own market.
    /// </summary>
    public static Market ResolveExchangeFilterMarket(Security security)
    {
        if (Security.IsNullOrBad(security))
        {
            return Market.BadMarket;
        }

        return security.Market == Markets.SHOption &&
               QuerySupport.GetExchange_F(security.Code.ToString(), security.Market) == Exchange_F.INE
            ? ShangNengYuanOptionMarket
            : security.Market;
    }

    public static bool TryGetOptionMetadata(Security security, out OptionSecurityMetadata metadata)
    {
        metadata = null!;
        if (Security.IsNullOrBad(security))
        {
            return false;
        }

        if (MetadataCache.TryGetValue(security, out var cached))
        {
            metadata = cached;
            return true;
        }

        var codeModel = CodeDBManager.GetCodeModel(security.Code.ToString(), security.Market);
        if (codeModel is null || codeModel.ProductClass is not (ProductClass.Option or ProductClass.StockOption))
        {
            return false;
        }

        metadata = MetadataCache.GetOrAdd(security, _ => CreateMetadata(security, codeModel));
        return true;
    }

    public static Task<Security> GetTargetSecurityAsync(Security option) =>
        Task.Run(() => TryGetOptionMetadata(option, out var metadata) ? metadata.TargetSecurity : Security.BadSecurity);

    /// <summary>
    /// Every input appears once in the map; an option whose underlying is unknown maps to BadSecurity.
    /// </summary>
    public static Task<Dictionary<Security, Security>> GetTargetSecurityMapAsync(IEnumerable<Security> options) =>
        Task.Run(() =>
        {
            var map = new Dictionary<Security, Security>();
            foreach (var option in options)
            {
                if (option is not null && !map.ContainsKey(option))
                {
                    map[option] = TryGetOptionMetadata(option, out var metadata) ? metadata.TargetSecurity : Security.BadSecurity;
                }
            }

            return map;
        });

    /// <summary>
    /// The regular (isSerial false) or serial options on one underlying, in code order.
    /// </summary>
    public static async Task<List<Security>> GetOptionsAsync(Security targetSecurity, bool isSerial)
    {
        if (Security.IsNullOrBad(targetSecurity))
        {
            return [];
        }

        var index = await GetIndexAsync().ConfigureAwait(false);
        return index
            .Where(item => item.IsSerial == isSerial && item.TargetSecurity.Equals(targetSecurity))
            .Select(item => item.OptionSecurity)
            .OrderBy(item => item.Code.ToString(), StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// One month model per underlying of a futures option kind and per serial flag, ordered by
    /// underlying code with the regular options first. An underlying belongs to the kind when its
    /// variety letters equal futures_code and, for an option-market kind, the option is listed in
    /// that market; otherwise the underlying's market or the option's filter market is the kind's.
    /// </summary>
    public static async Task<List<OptionTargetMonthModel>> GetTargetMonthModelsAsync(OptionKind kind, Market kindMarket)
    {
        ArgumentNullException.ThrowIfNull(kind);
        var varietyCode = (kind.futures_code ?? string.Empty).Trim();
        if (varietyCode.Length == 0)
        {
            return [];
        }

        var index = await GetIndexAsync().ConfigureAwait(false);
        return index
            .Where(item => string.Equals(GetVarietyLetters(item.TargetSecurity.Code.ToString()), varietyCode, StringComparison.OrdinalIgnoreCase))
            .Where(item => kindMarket.IsOption()
                ? item.OptionSecurity.Market == kindMarket
                : item.TargetSecurity.Market == kindMarket || item.FilterMarket == kindMarket)
            .Select(item => (item.TargetSecurity, item.IsSerial))
            .Distinct()
            .OrderBy(item => item.TargetSecurity.Code.ToString(), StringComparer.Ordinal)
            .ThenBy(item => item.IsSerial)
            .Select(item => new OptionTargetMonthModel(item.TargetSecurity, item.IsSerial))
            .ToList();
    }

    /// <summary>
    /// Writes the quote server's stocklink.ini, as it is sent, to the option-T config folder. A blank
    /// reply leaves the saved copy as it was.
    /// </summary>
    public static async Task SaveLatestServerStockLinkCacheAsync(CancellationToken cancellationToken)
    {
        var quoteCore = ServiceLocator.TryGetService<IQuoteDataCore>();
        if (quoteCore is null)
        {
            return;
        }

        var reply = await quoteCore.RequestStockLinkV2().WaitAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(reply?.data))
        {
            LogHelper.Quote.LogWarn("[OptionSecurityCatalog] stocklink reply is empty; cache kept");
            return;
        }

        await File.WriteAllTextAsync(AppPaths.GetOptionTStockLinkPath(), reply.data, cancellationToken).ConfigureAwait(false);
    }

    private static Task<IReadOnlyList<OptionSecurityMetadata>> GetIndexAsync()
    {
        lock (IndexLock)
        {
            if (_indexTask is null || _indexTask.IsFaulted || _indexTask.IsCanceled ||
                (_indexTask.IsCompletedSuccessfully && _indexTask.Result.Count == 0))
            {
                _indexTask = Task.Run(BuildIndex);
            }

            return _indexTask;
        }
    }

    private static IReadOnlyList<OptionSecurityMetadata> BuildIndex()
    {
        var result = new List<OptionSecurityMetadata>();
        foreach (var codeModel in CodeDBManager.GetCodeModelsByProductClass(ProductClass.Option)
                     .Concat(CodeDBManager.GetCodeModelsByProductClass(ProductClass.StockOption)))
        {
            if (string.IsNullOrEmpty(codeModel?.Code) || string.IsNullOrEmpty(codeModel.MarketCode))
            {
                continue;
            }

            var option = new Security(codeModel.MarketCode, new Code(codeModel.Code));
            if (Security.IsNullOrBad(option))
            {
                continue;
            }

            var metadata = MetadataCache.GetOrAdd(option, _ => CreateMetadata(option, codeModel));
            if (Security.IsGood(metadata.TargetSecurity))
            {
                result.Add(metadata);
            }
        }

        return result;
    }

    private static OptionSecurityMetadata CreateMetadata(Security option, CodeModel codeModel)
    {
        return new OptionSecurityMetadata
        {
            OptionSecurity = option,
            TargetSecurity = ResolveTarget(codeModel),
            FilterMarket = ResolveExchangeFilterMarket(option),
            OptionKind = codeModel.OptionSide switch
            {
                OptionSide.Call => "C",
                OptionSide.Put => "P",
                _ => string.Empty
            },
            IsSerial = new Code_F(codeModel.Code, option.Market).IsSerial()
        };
    }

    /// <summary>
    /// The underlying is the Subject code in the market the code table lists it under.
    /// </summary>
    private static Security ResolveTarget(CodeModel codeModel)
    {
        if (string.IsNullOrWhiteSpace(codeModel.Subject))
        {
            return Security.BadSecurity;
        }

        var targetModel = CodeDBManager.GetCodeModelByCode(codeModel.Subject);
        return targetModel is null || string.IsNullOrWhiteSpace(targetModel.MarketCode)
            ? Security.BadSecurity
            : new Security(targetModel.MarketCode, new Code(codeModel.Subject));
    }

    private static string GetVarietyLetters(string code) => new(code.TakeWhile(char.IsLetter).ToArray());
}
