/*
 * Builds read-only option data for an AI capability port: an option chain for an underlying, and a
 * single-leg expiry payoff curve for one option contract. Each public method wraps a private core
 * method. Cancellation is rethrown, while any other exception is logged and turned into an
 * "unavailable" envelope. Both paths resolve the underlying through OptionSecurityCatalog, pull
 * quotes through the injected quote core, and fall back to the local code table when quote fields
 * are missing. The only state they share is that quote core and the static field lists. The Read*
 * helpers turn raw quote values into numbers or strings, or into null or NaN when a value is
 * missing.
 */
using GalvaRia.Business.Options;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.AI.Capabilities;

/// <summary>
///     期权专家的只读客户端数据适配器。
/// </summary>
public sealed class OptionAnalysisPort : IOptionAnalysisPort
{
    /// <summary>
    /// Upper bound on contracts requested for one chain. It applies both when the caller passes
    /// zero or a negative count and when the caller asks for more.
    /// </summary>
    private const int MaximumBoundedChainContracts = 5000;

    /// <summary>
    /// Per-contract realtime fields for chain rows; CreateChainRow and ResolveOptionType read
    /// exactly these keys.
    /// </summary>
    private static readonly List<QuoteField> ChainFields =
    [
        QuoteFields.security_name, QuoteFields.latest, QuoteFields.rise_percentage, QuoteFields.transaction_volume,
        QuoteFields.position, QuoteFields.option_callput_flag, QuoteFields.option_exercise_price,
        QuoteFields.option_expire_day
    ];

    /// <summary>
    /// Greek fields are fetched by a separate OptionArg request, so a failure there can still leave
    /// a basic chain.
    /// </summary>
    private static readonly List<QuoteField> GreekFields =
    [
        QuoteFields.implied_volatility, QuoteFields.delta, QuoteFields.gamma, QuoteFields.rho,
        QuoteFields.theta, QuoteFields.vega
    ];

    /// <summary>
    /// latest, pre_settlement, close and prev_close are listed here because ReadPositive tries them
    /// in that order to find the premium.
    /// </summary>
    private static readonly List<QuoteField> PayoffOptionFields =
    [
        QuoteFields.security_name,
        QuoteFields.latest,
        QuoteFields.pre_settlement,
        QuoteFields.close,
        QuoteFields.prev_close,
        QuoteFields.option_callput_flag,
        QuoteFields.option_exercise_price,
        QuoteFields.option_expire_day,
        QuoteFields.option_exercise_day
    ];

    /// <summary>
    /// latest gives the market price when the caller supplies none; lowerlim and upperlim, when
    /// both are positive and ordered, bound the payoff price axis.
    /// </summary>
    private static readonly List<QuoteField> PayoffTargetFields =
    [
        QuoteFields.latest, QuoteFields.lowerlim, QuoteFields.upperlim
    ];

    private readonly IQuoteDataCore _quoteDataCore;

    public OptionAnalysisPort(IQuoteDataCore quoteDataCore)
    {
        _quoteDataCore = quoteDataCore;
    }

    /// <summary>
    /// Accepts either an option contract or an underlying; maxContracts &lt;= 0 means every
    /// distinct contract up to MaximumBoundedChainContracts.
    /// </summary>
    public async Task<QuoteDataEnvelope<OptionChainSummary, OptionChainRowSnapshot>> GetChainAsync(
        Security security, int maxContracts, CancellationToken cancellationToken = default)
    {
        try
        {
            return await GetChainCoreAsync(security, maxContracts, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so a cancelled call is not reported as an unavailable data source.
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[OptionAnalysisPort] 获取期权链失败: security={security}, error={ex}");
            return CreateUnavailableChain("期权链数据源暂不可用", "optionChainService");
        }
    }

    private async Task<QuoteDataEnvelope<OptionChainSummary, OptionChainRowSnapshot>> GetChainCoreAsync(
        Security security, int maxContracts, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (Security.IsNullOrBad(security))
        {
            return CreateUnavailableChain("没有解析到有效的期权或标的合约", nameof(security));
        }

        // An option contract is mapped to its underlying; any other security is treated as the
        // underlying itself.
        var targetSecurity = security.Market.IsOption() || security.Market.IsStockOption()
            ? await OptionSecurityCatalog.GetTargetSecurityAsync(security).ConfigureAwait(false)
            : security;
        cancellationToken.ThrowIfCancellationRequested();
        if (Security.IsNullOrBad(targetSecurity))
        {
            return CreateUnavailableChain("无法从期权合约解析标的合约", nameof(targetSecurity));
        }

        var options = await ResolveOptionsAsync(targetSecurity).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (options.Count == 0)
        {
            return CreateUnavailableChain("当前标的没有可用期权链", "optionChain");
        }

        // Duplicates are removed first so the catalog total, the request and the truncation check
        // all count each contract once.
        var distinctOptions = options.Distinct().ToList();
        // For example, 7200 contracts with maxContracts 0 gives 5000, maxContracts 20 gives 20,
        // and maxContracts 9000 gives 5000. Take then keeps the catalog's order.
        var requestedContractCount = maxContracts <= 0
            ? Math.Min(distinctOptions.Count, MaximumBoundedChainContracts)
            : Math.Clamp(maxContracts, 1, MaximumBoundedChainContracts);
        var selectedOptions = distinctOptions.Take(requestedContractCount).ToList();
        // Truncation alone makes the final status "partial", even when every requested contract
        // returns data.
        var scanTruncated = selectedOptions.Count < distinctOptions.Count;

        var values = (await _quoteDataCore.RequestRealtimeV2(selectedOptions, ChainFields)
            .ConfigureAwait(false)).data;
        cancellationToken.ThrowIfCancellationRequested();
        // Starts empty so that, if the OptionArg request fails, the lookups below find nothing and
        // rows carry null Greeks.
        Dictionary<Security, Dictionary<QuoteField, object?>> greekValues = [];
        var warnings = new List<string>
        {
            "期权链行情来自当前客户端实时行情与 OptionArg 协议，未使用 Widget 状态作为数据源。"
        };
        if (scanTruncated)
        {
            warnings.Add($"期权目录共有 {distinctOptions.Count} 个合约，本次受扫描上限约束只请求了 {selectedOptions.Count} 个。");
        }

        var missing = new List<string>();
        // Only the Greeks request is degraded to a warning here; a failing realtime request above
        // reaches the outer handler and yields an unavailable chain.
        try
        {
            greekValues = (await _quoteDataCore.RequestOptionArg(selectedOptions, GreekFields)
                .ConfigureAwait(false)).data;
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[OptionAnalysisPort] OptionArg unavailable, count={selectedOptions.Count}, error={ex.Message}");
            warnings.Add("Greeks 暂不可用，已返回基础期权链。");
            missing.Add("option-greeks");
        }

        // The underlying's display name comes from its own realtime request.
        var targetValues = (await _quoteDataCore.RequestRealtimeV2([targetSecurity], [QuoteFields.security_name])
            .ConfigureAwait(false)).data;
        cancellationToken.ThrowIfCancellationRequested();

        var rows = new List<OptionChainRowSnapshot>();
        foreach (var option in selectedOptions)
        {
            // Contracts with no realtime frame produce no row; the shortfall is recorded as
            // missing further down.
            if (!values.TryGetValue(option, out var optionValues))
            {
                continue;
            }

            var codeModel = CodeDBManager.GetCodeModel(option.Code.ToString()!, option.Market);
            // optionGreeks stays null when absent, and ReadNullable then returns null for every
            // Greek.
            greekValues.TryGetValue(option, out var optionGreeks);
            rows.Add(CreateChainRow(option, targetSecurity, codeModel, optionValues, optionGreeks));
        }

        // Covers partial Greeks. When the whole request failed, greekValues is empty and the
        // marker is already present, so the Contains check stops a second entry and a second
        // warning.
        if (greekValues.Count < selectedOptions.Count && !missing.Contains("option-greeks", StringComparer.Ordinal))
        {
            missing.Add("option-greeks");
            warnings.Add("部分期权合约缺少 Greeks，已保留可用的基础报价。");
        }

        // Name priority: quoted security_name, then the code-table name, then the raw code.
        var targetName = ReadString(targetValues, targetSecurity, QuoteFields.security_name)
                         ?? CodeDBManager.GetCodeModel(targetSecurity.Code.ToString()!, targetSecurity.Market)?.Name
                         ?? targetSecurity.Code.ToString()!;
        var callCount = rows.Count(row => row.OptionType == "call");
        var putCount = rows.Count(row => row.OptionType == "put");
        // Blank expiry strings are dropped, and dedup ignores case. Ordering is lexical, so it is
        // chronological only for date formats that sort as text.
        var expireDates = rows
            .Select(row => row.ExpireDate)
            .Where(date => !string.IsNullOrWhiteSpace(date))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(date => date, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Records three counts: distinct contracts in the catalog, contracts requested, and rows
        // actually built.
        var summary = new OptionChainSummary(targetSecurity.Code.ToString()!, targetSecurity.Market.ToString(),
            targetName, distinctOptions.Count, selectedOptions.Count, rows.Count, callCount, putCount, expireDates);
        if (rows.Count != selectedOptions.Count)
        {
            missing.Add("部分期权实时行情");
        }

        // "complete" requires no missing markers and no truncation; anything else is "partial".
        var status = missing.Count == 0 && !scanTruncated ? "complete" : "partial";

        return new QuoteDataEnvelope<OptionChainSummary, OptionChainRowSnapshot>(
            new QuoteSecurityContext(targetSecurity.Code.ToString()!, targetSecurity.Market.ToString(), targetName),
            DateTimeOffset.Now, status, "option-security-catalog+realtime+option-arg", summary, rows, missing, warnings);
    }

    /// <summary>
    /// isBuy selects the long or short side; underlyingPrice, when given, replaces the quoted
    /// underlying price; pointCount sets how many curve points are drawn.
    /// </summary>
    public async Task<QuoteDataEnvelope<OptionPayoffSummary, OptionPayoffPoint>> CalculatePayoffAsync(
        Security security, bool isBuy, double? underlyingPrice, int pointCount, CancellationToken cancellationToken = default)
    {
        try
        {
            return await CalculatePayoffCoreAsync(security, isBuy, underlyingPrice, pointCount, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[OptionAnalysisPort] 计算期权收益失败: security={security}, error={ex}");
            return CreateUnavailablePayoff(security, "期权收益数据源暂不可用", "optionPayoffService");
        }
    }

    private async Task<QuoteDataEnvelope<OptionPayoffSummary, OptionPayoffPoint>> CalculatePayoffCoreAsync(
        Security security, bool isBuy, double? underlyingPrice, int pointCount, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // && binds tighter than ||, so this rejects a bad security or one whose market is neither
        // an option nor a stock option.
        if (Security.IsNullOrBad(security) || !security.Market.IsOption() && !security.Market.IsStockOption())
        {
            return CreateUnavailablePayoff(security, "收益图只支持期权合约", "optionSecurity");
        }

        var codeModel = CodeDBManager.GetCodeModel(security.Code.ToString()!, security.Market);
        // A positive code-table strike is required up front; a quoted strike may still replace it
        // below.
        if (codeModel == null || codeModel.ExecutePrice <= 0)
        {
            return CreateUnavailablePayoff(security, "本地期权码表缺少行权价", "executePrice");
        }

        var targetSecurity = await OptionSecurityCatalog.GetTargetSecurityAsync(security).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // When the catalog cannot resolve the underlying, the code model's Subject code is looked
        // up to rebuild it from its market code.
        if (Security.IsNullOrBad(targetSecurity) && !string.IsNullOrWhiteSpace(codeModel.Subject))
        {
            var targetCodeModel = CodeDBManager.GetCodeModelByCode(codeModel.Subject);
            if (targetCodeModel != null && !string.IsNullOrWhiteSpace(targetCodeModel.MarketCode))
            {
                targetSecurity = new Security(targetCodeModel.MarketCode, codeModel.Subject);
            }
        }

        if (Security.IsNullOrBad(targetSecurity))
        {
            return CreateUnavailablePayoff(security, "无法解析期权标的合约", "targetSecurity");
        }

        // Both requests are unguarded, so a throw from either goes to the outer handler.
        var optionReply = await _quoteDataCore.RequestRealtimeV2(security, PayoffOptionFields).ConfigureAwait(false);
        var targetReply = await _quoteDataCore.RequestRealtimeV2(targetSecurity, PayoffTargetFields)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // Fails when there is no reply, no data map, or no frame for this contract.
        if (optionReply?.data is not { } optionValuesByCode
            || !optionValuesByCode.TryGetValue(security, out var optionValues))
        {
            return CreateUnavailablePayoff(security, "没有收到期权实时行情", "optionQuote");
        }

        if (targetReply?.data is not { } targetValuesByCode)
        {
            return CreateUnavailablePayoff(security, "没有收到期权标的实时行情", "targetQuote");
        }

        // The premium is the first positive value among the fields in this order; NaN means none
        // qualified.
        var optionPrice = ReadPositive(optionValues,
            QuoteFields.latest, QuoteFields.pre_settlement, QuoteFields.close, QuoteFields.prev_close);
        // The caller's price is used exactly as passed; only when it is null is the underlying's
        // quoted latest read.
        var marketPrice = underlyingPrice
                          ?? ReadPositive(targetValuesByCode.TryGetValue(targetSecurity, out var targetValues)
                                  ? targetValues
                                  : null,
                              QuoteFields.latest);
        if (double.IsNaN(optionPrice) || double.IsNaN(marketPrice))
        {
            return CreateUnavailablePayoff(security, "期权或标的缺少可用价格", "latest");
        }

        // The quoted strike wins; the code-table strike, already checked positive, is the
        // fallback.
        var executePrice = ReadPositive(optionValues, QuoteFields.option_exercise_price);
        if (double.IsNaN(executePrice))
        {
            executePrice = codeModel.ExecutePrice;
        }

        var isCall = ResolveOptionType(codeModel, optionValues) == "call";
        // Without a known multiplier the curve is refused rather than drawn on a wrong scale.
        if (!TryResolveTradingParameters(security, targetSecurity, out var priceStep, out var stepProfit))
        {
            return CreateUnavailablePayoff(security, "无法解析期权合约乘数和最小变动价位", "tradingParameters");
        }

        // Premium in money per contract. For example, a price of 0.0523 with a multiplier of 10000
        // gives 523.
        var premiumCost = optionPrice * stepProfit;
        // Zero or negative gives 41 points, 5 becomes 9, and 500 becomes 201; the minimum of 9
        // keeps count - 1 nonzero in the loop.
        var count = Math.Clamp(pointCount <= 0 ? 41 : pointCount, 9, 201);
        var rangeLow = ReadPositive(targetValuesByCode.TryGetValue(targetSecurity, out var targetFrame) ? targetFrame : null,
            QuoteFields.lowerlim);
        var rangeHigh = ReadPositive(targetValuesByCode.TryGetValue(targetSecurity, out targetFrame) ? targetFrame : null,
            QuoteFields.upperlim);
        // Fallback range. For example, strike 3.0, market 2.8 and step 0.001 give halfWidth =
        // max(0.6, 0.02) = 0.6, so the range is 2.2 to 3.6, with the low end floored at 0.
        if (double.IsNaN(rangeLow) || double.IsNaN(rangeHigh) || rangeHigh <= rangeLow)
        {
            var halfWidth = Math.Max(Math.Abs(executePrice) * 0.2, priceStep * 20);
            rangeLow = Math.Max(0, Math.Min(marketPrice, executePrice) - halfWidth);
            rangeHigh = Math.Max(marketPrice, executePrice) + halfWidth;
        }

        var digits = ResolveDigits(priceStep);
        var points = new List<OptionPayoffPoint>(count);
        for (var i = 0; i < count; i++)
        {
            // Evenly spaced points that include both ends. For example, 2.2 to 3.6 with 41 points
            // advances 0.035 per point.
            var price = rangeLow + (rangeHigh - rangeLow) * i / (count - 1);
            points.Add(new OptionPayoffPoint(
                price,
                OptionPayoffMath.CalculateProfit(price, executePrice, premiumCost, stepProfit, isCall, isBuy, digits)));
        }

        var breakEven = OptionPayoffMath.CalculateBreakEven(executePrice, premiumCost, stepProfit, isCall, digits);
        var summary = new OptionPayoffSummary(
            security.Code.ToString()!,
            security.Market.ToString(),
            targetSecurity.Code.ToString()!,
            targetSecurity.Market.ToString(),
            isCall ? "call" : "put",
            isBuy,
            executePrice,
            optionPrice,
            premiumCost,
            stepProfit,
            breakEven,
            points);

        // The success path always reports "complete" with nothing missing; the fixed warning
        // states that the curve is a single-leg expiry estimate.
        return new QuoteDataEnvelope<OptionPayoffSummary, OptionPayoffPoint>(
            new QuoteSecurityContext(security.Code.ToString()!, security.Market.ToString(), codeModel.Name),
            DateTimeOffset.Now,
            "complete",
            "option-profit-formula+realtime",
            summary,
            points,
            [],
            ["收益为单腿到期收益图的资金面代理计算，公式与客户端收益图一致；不代表组合保证金或实际成交盈亏。"]);
    }

    /// <summary>
    /// Asks the catalog with the flag false first, and repeats with it true only when the first
    /// call returns nothing.
    /// </summary>
    private static async Task<List<Security>> ResolveOptionsAsync(Security targetSecurity)
    {
        var options = await OptionSecurityCatalog.GetOptionsAsync(targetSecurity, false).ConfigureAwait(false);
        if (options.Count == 0)
        {
            options = await OptionSecurityCatalog.GetOptionsAsync(targetSecurity, true).ConfigureAwait(false);
        }

        return options;
    }

    /// <summary>
    /// Quote values take priority; the code model supplies the name, strike and expiry when the
    /// quote lacks them; Greeks come from the separate map, which may be null.
    /// </summary>
    private static OptionChainRowSnapshot CreateChainRow(Security option, Security target, CodeModel? codeModel,
        IReadOnlyDictionary<QuoteField, object?> values, IReadOnlyDictionary<QuoteField, object?>? greekValues)
    {
        var optionType = ResolveOptionType(codeModel, values);

        var name = ReadString(values, QuoteFields.security_name) ?? codeModel?.Name ?? option.Code.ToString()!;
        return new OptionChainRowSnapshot(option, target, name, optionType,
            ReadNullable(values, QuoteFields.option_exercise_price) ?? codeModel?.ExecutePrice,
            ReadNullable(values, QuoteFields.latest), ReadNullable(values, QuoteFields.rise_percentage),
            ReadNullable(values, QuoteFields.transaction_volume), ReadNullable(values, QuoteFields.position),
            ReadString(values, QuoteFields.option_expire_day) ?? codeModel?.ExpiryDate,
            ReadNullable(greekValues, QuoteFields.implied_volatility), ReadNullable(greekValues, QuoteFields.delta),
            ReadNullable(greekValues, QuoteFields.gamma), ReadNullable(greekValues, QuoteFields.rho),
            ReadNullable(greekValues, QuoteFields.theta), ReadNullable(greekValues, QuoteFields.vega));
    }

    /// <summary>
    /// priceStep is the minimum tick and stepProfit is the contract multiplier. Checks run in
    /// order: the option's own market, then a fund or index underlying, then a China futures
    /// underlying. Both values are 0 when the method returns false.
    /// </summary>
    private static bool TryResolveTradingParameters(Security optionSecurity, Security targetSecurity,
        out double priceStep, out double stepProfit)
    {
        priceStep = 0;
        stepProfit = 0;
        if (optionSecurity.Market == Markets.SHANGFOption || optionSecurity.Market == Markets.SHENFOption)
        {
            // 上证和深证 ETF 期权均为 10000 份合约、0.001 元最小变动价位。
            priceStep = 0.001;
            stepProfit = 10000;
            return true;
        }

        if (!Security.IsNullOrBad(targetSecurity))
        {
            // Options on fund underlyings get the same tick and multiplier as the ETF option
            // markets above.
            if (targetSecurity.Market == Markets.ShanghaiFund || targetSecurity.Market == Markets.ShenzhenFund)
            {
                priceStep = 0.001;
                stepProfit = 10000;
                return true;
            }

            // Index options use a 0.01 tick and a multiplier of 100.
            if (targetSecurity.Market == Markets.ShanghaiIndex || targetSecurity.Market == Markets.ShenzhenIndex)
            {
                priceStep = 0.01;
                stepProfit = 100;
                return true;
            }
        }

        if (!Security.IsNullOrBad(targetSecurity) && targetSecurity.Market.IsOnlyChinaFutures())
        {
            // The variety code parsed from the underlying's futures code is the key into
            // VarietyManager.
            var futuresCode = new Code_F(targetSecurity.Code.ToString()!, Exchange_F.NONE);
            if (!string.IsNullOrWhiteSpace(futuresCode.InstrumentId)
                && VarietyManager.VarietyInfos.TryGetValue(futuresCode.GetVarietyCode(), out var variety)
                && variety.PriceStep > 0)
            {
                priceStep = variety.PriceStep;
                // The multiplier is BidUnit times TradeUnit; a product of zero makes the method
                // return false.
                stepProfit = variety.BidUnit * variety.TradeUnit;
                return stepProfit > 0;
            }
        }

        // 缺少品种步长时禁用收益图，不能把权利金直接当作盈亏乘数。
        return false;
    }

    /// <summary>
    /// Counts the decimal places in a tick size. For example, 0.001 gives 3, 0.25 gives 2, and
    /// ticks of 1 or more, or ticks &lt;= 0, give 0. The loop stops at 8 places, and the 1e-10
    /// tolerance absorbs binary rounding such as 0.001 * 10.
    /// </summary>
    private static int ResolveDigits(double priceStep)
    {
        if (priceStep <= 0 || priceStep >= 1)
        {
            return 0;
        }

        var digits = 0;
        var value = priceStep;
        while (digits < 8 && Math.Abs(value - Math.Round(value)) > 1e-10)
        {
            value *= 10;
            digits++;
        }

        return digits;
    }

    /// <summary>
    /// "C" or "1" means call and "P" or "2" means put, compared after trimming and ignoring case
    /// for letters. Otherwise the code model decides, and a missing model or any side other than
    /// Put yields "call", so the result is never null.
    /// </summary>
    private static string? ResolveOptionType(CodeModel? codeModel, IReadOnlyDictionary<QuoteField, object?> values)
    {
        var rawType = ReadString(values, QuoteFields.option_callput_flag)?.Trim();
        if (string.Equals(rawType, "C", StringComparison.OrdinalIgnoreCase) || rawType == "1")
        {
            return "call";
        }

        if (string.Equals(rawType, "P", StringComparison.OrdinalIgnoreCase) || rawType == "2")
        {
            return "put";
        }

        return codeModel?.OptionSide == OptionSide.Put ? "put" : "call";
    }

    /// <summary>
    /// Turns missing, zero or negative values into NaN, which callers test with double.IsNaN.
    /// </summary>
    private static double ReadPositive(IReadOnlyDictionary<QuoteField, object?>? values, params QuoteField[] fields)
    {
        var value = ReadNullable(values, fields);
        return value is > 0 ? value.Value : double.NaN;
    }

    /// <summary>
    /// Returns the first field, in argument order, whose value converts to a finite number other
    /// than double.MinValue; a null map gives null.
    /// </summary>
    private static double? ReadNullable(IReadOnlyDictionary<QuoteField, object?>? values, params QuoteField[] fields)
    {
        if (values == null)
        {
            return null;
        }

        foreach (var field in fields)
        {
            if (values.TryGetValue(field, out var value) && value != null)
            {
                var number = value.ValueAsDouble();
                if (!double.IsNaN(number) && !double.IsInfinity(number) && number != double.MinValue)
                {
                    return number;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Skips null, blank and "--" values and returns the first usable text in field order.
    /// </summary>
    private static string? ReadString(IReadOnlyDictionary<QuoteField, object?>? values, params QuoteField[] fields)
    {
        if (values == null)
        {
            return null;
        }

        foreach (var field in fields)
        {
            if (values.TryGetValue(field, out var value) && value != null)
            {
                var text = value.ValueAsString();
                if (!string.IsNullOrWhiteSpace(text) && text != "--")
                {
                    return text;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Reads one field for one security from a per-security reply map, giving null when the
    /// security has no frame.
    /// </summary>
    private static string? ReadString(IReadOnlyDictionary<Security, Dictionary<QuoteField, object?>> values,
        Security security, QuoteField field)
    {
        return values.TryGetValue(security, out var frame) ? ReadString(frame, [field]) : null;
    }

    /// <summary>
    /// Empty context and summary with status "unavailable"; the lists hold a single missing marker
    /// and a single warning.
    /// </summary>
    private static QuoteDataEnvelope<OptionChainSummary, OptionChainRowSnapshot> CreateUnavailableChain(
        string warning, string missing)
    {
        var summary = new OptionChainSummary(string.Empty, string.Empty, null, 0, 0, 0, 0, 0, []);
        return new QuoteDataEnvelope<OptionChainSummary, OptionChainRowSnapshot>(
            new QuoteSecurityContext(string.Empty, string.Empty, null), DateTimeOffset.Now, "unavailable",
            "option-security-catalog+realtime+option-arg", summary, [], [missing], [warning]);
    }

    /// <summary>
    /// security may be null, in which case codes are empty strings; numeric fields are zero,
    /// break-even is null, and the point list is empty.
    /// </summary>
    private static QuoteDataEnvelope<OptionPayoffSummary, OptionPayoffPoint> CreateUnavailablePayoff(
        Security? security, string warning, string missing)
    {
        var summary = new OptionPayoffSummary(security?.Code.ToString() ?? string.Empty,
            security?.Market.ToString() ?? string.Empty, string.Empty, string.Empty, string.Empty, true, 0, 0, 0, 0,
            null, []);
        return new QuoteDataEnvelope<OptionPayoffSummary, OptionPayoffPoint>(
            new QuoteSecurityContext(summary.OptionCode, summary.OptionMarket, null), DateTimeOffset.Now,
            "unavailable", "option-profit-formula+realtime", summary, [], [missing], [warning]);
    }
}
