/*
 * Serves two read-only queries over option quotes: an option chain for an underlying, and a
 * single-leg expiry payoff curve for one option contract. Each public method wraps a private core
 * method, rethrows cancellation, and turns any other exception into an "unavailable" envelope. The
 * core methods resolve the underlying through OptionSecurityCatalog, request quote fields from the
 * injected IQuoteDataCore, and read the replies through ReadNullable, ReadPositive and ReadString,
 * which skip absent or placeholder values. Results carry a status of complete, partial or
 * unavailable, plus lists of missing items and warnings.
 */
using GalvaRia.Logging;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using ModelSecurity = GalvaRia.Model.Security;

namespace GalvaRia.Business.AI.Capabilities;

/// <summary>
/// Read-only option chain and payoff capability.
/// </summary>
public sealed class OptionAnalysisPort : IOptionAnalysisPort
{
    /// <summary>
    /// Realtime fields requested for every chain row; CreateChainRow reads name, price, change,
    /// volume, position, call/put flag, strike and expiry from this reply.
    /// </summary>
    private static readonly List<QuoteField> ChainFields =
    [
        QuoteFields.security_name,
        QuoteFields.latest,
        QuoteFields.rise_percentage,
        QuoteFields.transaction_volume,
        QuoteFields.position,
        QuoteFields.option_callput_flag,
        QuoteFields.option_exercise_price,
        QuoteFields.option_expire_day
    ];

    /// <summary>
    /// Greek fields go through RequestOptionArg, separate from the realtime request, so a failure
    /// there only degrades the chain to partial instead of losing it.
    /// </summary>
    private static readonly List<QuoteField> GreekFields =
    [
        QuoteFields.implied_volatility,
        QuoteFields.delta,
        QuoteFields.gamma,
        QuoteFields.rho,
        QuoteFields.theta,
        QuoteFields.vega
    ];

    /// <summary>
    /// Holds the fallback price fields CalculatePayoffCoreAsync tries for the option price, plus
    /// the call/put flag and strike that override the code table.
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
    /// lowerlim and upperlim set the payoff curve's price range, but only when both are positive
    /// and upperlim is above lowerlim.
    /// </summary>
    private static readonly List<QuoteField> PayoffTargetFields =
    [
        QuoteFields.latest,
        QuoteFields.lowerlim,
        QuoteFields.upperlim
    ];

    private readonly IQuoteDataCore _quoteDataCore;

    public OptionAnalysisPort(IQuoteDataCore quoteDataCore)
    {
        _quoteDataCore = quoteDataCore;
    }

    /// <summary>
    /// Callers never see an exception except cancellation; every other failure is logged and
    /// returned as an unavailable envelope.
    /// </summary>
    public async Task<QuoteDataEnvelope<OptionChainSummary, OptionChainRowSnapshot>> GetChainAsync(
        ModelSecurity security,
        int limit,
        CancellationToken cancellationToken = default)
    {
        try
        {
            return await GetChainCoreAsync(security, limit, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the catch-all below does not turn cancellation into an unavailable
            // result.
            throw;
        }
        catch (Exception exp)
        {
            LogHelper.Quote.LogError($"[OptionAnalysisPort] 获取期权链失败: security={security}, error={exp}");
            return CreateUnavailableChain("期权链数据源暂不可用", "optionChainService");
        }
    }

    private async Task<QuoteDataEnvelope<OptionChainSummary, OptionChainRowSnapshot>> GetChainCoreAsync(
        ModelSecurity security,
        int limit,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (ModelSecurity.IsNullOrBad(security))
        {
            return CreateUnavailableChain("没有解析到有效的期权或标的合约", "security");
        }

        // When the input is itself an option, the chain is built for its underlying; any other
        // security is taken as the underlying directly.
        ModelSecurity targetSecurity = security.Market.IsOption() || security.Market.IsStockOption()
            ? await Options.OptionSecurityCatalog.GetTargetSecurityAsync(security).ConfigureAwait(false)
            : security;
        cancellationToken.ThrowIfCancellationRequested();
        if (ModelSecurity.IsNullOrBad(targetSecurity))
        {
            return CreateUnavailableChain("无法从期权合约解析标的合约", "targetSecurity");
        }

        List<ModelSecurity> options = await ResolveOptionsAsync(targetSecurity).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (options.Count == 0)
        {
            return CreateUnavailableChain("当前标的没有可用期权链", "optionChain");
        }

        // Row budget: limit 0 or negative becomes 200, 50 stays 50, and 1000 is capped at 500.
        int count = Math.Clamp(limit <= 0 ? 200 : limit, 1, 500);
        // Distinct runs before Take so that duplicate securities do not use up the row budget.
        List<ModelSecurity> selectedOptions = [.. options.Distinct().Take(count)];
        IRealTimeReplyData reply = await _quoteDataCore.RequestRealtimeV2(selectedOptions, ChainFields).ConfigureAwait(false);
        // Options absent from this map get no row; the shortfall is detected after the loop.
        Dictionary<ModelSecurity, Dictionary<QuoteField, object>> values = reply.data;
        cancellationToken.ThrowIfCancellationRequested();
        // Starts empty so that if the Greek request fails, the lookup in the loop finds nothing
        // and rows carry null Greeks.
        Dictionary<ModelSecurity, Dictionary<QuoteField, object>> greekValues = [];
        List<string> warnings = ["期权链行情来自当前客户端实时行情与 OptionArg 协议，未使用 Widget 状态作为数据源。"];
        List<string> missing = [];
        // Greeks are optional: a failed request adds "option-greeks" to missing and a warning,
        // then the chain continues with basic quotes.
        try
        {
            reply = await _quoteDataCore.RequestOptionArg(selectedOptions, GreekFields).ConfigureAwait(false);
            greekValues = reply.data;
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exp)
        {
            LogHelper.Quote.LogWarn($"[OptionAnalysisPort] OptionArg unavailable, count={selectedOptions.Count}, error={exp.Message}");
            warnings.Add("Greeks 暂不可用，已返回基础期权链。");
            missing.Add("option-greeks");
        }

        // The underlying's name is requested separately because the chain reply only covers the
        // options.
        IRealTimeReplyData detailReply = await _quoteDataCore.RequestRealtimeV2([targetSecurity], [QuoteFields.security_name]).ConfigureAwait(false);
        Dictionary<ModelSecurity, Dictionary<QuoteField, object>> details = detailReply.data;
        cancellationToken.ThrowIfCancellationRequested();
        List<OptionChainRowSnapshot> rows = [];
        foreach (ModelSecurity option in selectedOptions)
        {
            // Options without realtime quotes are skipped rather than emitted as empty rows.
            if (!values.TryGetValue(option, out Dictionary<QuoteField, object> fields))
                continue;
            CodeModel codeModel = CodeDBManager.GetCodeModel(option.Code.ToString(), option.Market);
            // greeks is null when the option has no Greek reply; ReadNullable returns null for a
            // null dictionary, so those columns stay null.
            greekValues.TryGetValue(option, out Dictionary<QuoteField, object> greeks);
            rows.Add(CreateChainRow(option, targetSecurity, codeModel, fields, greeks));
        }

        // Compares counts, not individual options: 10 selected with 8 Greek entries adds the
        // marker. The Contains check keeps "option-greeks" from being added twice when the request
        // already failed.
        if (greekValues.Count < selectedOptions.Count &&
            !missing.Contains("option-greeks", StringComparer.Ordinal))
        {
            missing.Add("option-greeks");
            warnings.Add("部分期权合约缺少 Greeks，已保留可用的基础报价。");
        }

        // Name fallback order: realtime name, then the code table name, then the bare code.
        string targetName = ReadString(details, targetSecurity, QuoteFields.security_name)
            ?? CodeDBManager.GetCodeModel(targetSecurity.Code.ToString(), targetSecurity.Market)?.Name
            ?? targetSecurity.Code.ToString();
        // These counts rely on ResolveOptionType returning exactly "call" or "put".
        int callCount = rows.Count(row => row.OptionType == "call");
        int putCount = rows.Count(row => row.OptionType == "put");
        // Blank expiries are dropped, duplicates differing only in case are merged, and the rest
        // are ordered as strings.
        string[] expireDates = rows
            .Select(row => row.ExpireDate)
            .Where(date => !string.IsNullOrWhiteSpace(date))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(date => date, StringComparer.OrdinalIgnoreCase)
            .ToArray()!;
        OptionChainSummary summary = new(
            targetSecurity.Code.ToString(),
            targetSecurity.Market.ToString(),
            targetName,
            rows.Count,
            callCount,
            putCount,
            expireDates);
        // Any option dropped for lack of realtime quotes marks the result partial.
        if (rows.Count != selectedOptions.Count)
        {
            missing.Add("部分期权实时行情");
        }

        string status = missing.Count == 0 ? "complete" : "partial";
        return new QuoteDataEnvelope<OptionChainSummary, OptionChainRowSnapshot>(
            new QuoteSecurityContext(targetSecurity.Code.ToString(), targetSecurity.Market.ToString(), targetName),
            DateTimeOffset.Now,
            status,
            "option-security-catalog+realtime+option-arg",
            summary,
            rows,
            missing,
            warnings);
    }

    /// <summary>
    /// Uses the same wrapper pattern as GetChainAsync: cancellation propagates, and other
    /// exceptions become an unavailable payoff envelope.
    /// </summary>
    public async Task<QuoteDataEnvelope<OptionPayoffSummary, OptionPayoffPoint>> CalculatePayoffAsync(
        ModelSecurity security,
        bool isBuy,
        double? underlyingPrice,
        int pointCount,
        CancellationToken cancellationToken = default)
    {
        try
        {
            return await CalculatePayoffCoreAsync(security, isBuy, underlyingPrice, pointCount, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exp)
        {
            LogHelper.Quote.LogError($"[OptionAnalysisPort] 计算期权收益失败: security={security}, error={exp}");
            return CreateUnavailablePayoff(security, "期权收益数据源暂不可用", "optionPayoffService");
        }
    }

    private async Task<QuoteDataEnvelope<OptionPayoffSummary, OptionPayoffPoint>> CalculatePayoffCoreAsync(
        ModelSecurity security,
        bool isBuy,
        double? underlyingPrice,
        int pointCount,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Only option markets are accepted; passing an underlying returns unavailable rather than
        // resolving its options.
        if (ModelSecurity.IsNullOrBad(security) ||
            (!security.Market.IsOption() && !security.Market.IsStockOption()))
        {
            return CreateUnavailablePayoff(security, "收益图只支持期权合约", "optionSecurity");
        }

        // A positive code-table strike is required up front even though a realtime strike is
        // preferred later; it guarantees a usable fallback.
        CodeModel codeModel = CodeDBManager.GetCodeModel(security.Code.ToString(), security.Market);
        if (codeModel == null || codeModel.ExecutePrice <= 0)
            return CreateUnavailablePayoff(security, "本地期权码表缺少行权价", "executePrice");

        ModelSecurity targetSecurity = await Options.OptionSecurityCatalog.GetTargetSecurityAsync(security).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // If the catalog cannot resolve the underlying, the code table's Subject is looked up and
        // a security is built from its MarketCode and the Subject code.
        if (ModelSecurity.IsNullOrBad(targetSecurity) && !string.IsNullOrWhiteSpace(codeModel.Subject))
        {
            CodeModel targetCode = CodeDBManager.GetCodeModelByCode(codeModel.Subject!);
            if (targetCode != null && !string.IsNullOrWhiteSpace(targetCode.MarketCode))
                targetSecurity = new ModelSecurity(targetCode.MarketCode!, codeModel.Subject!);
        }
        if (ModelSecurity.IsNullOrBad(targetSecurity))
        {
            return CreateUnavailablePayoff(security, "无法解析期权标的合约", "targetSecurity");
        }

        IRealTimeReplyData optionReply = await _quoteDataCore.RequestRealtimeV2(security, PayoffOptionFields).ConfigureAwait(false);
        IRealTimeReplyData targetReply = await _quoteDataCore.RequestRealtimeV2(targetSecurity, PayoffTargetFields).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // The option quote must contain this security. The underlying reply only has to exist,
        // because a caller-supplied underlyingPrice can replace its price.
        if (optionReply?.data is null || !optionReply.data.TryGetValue(security, out Dictionary<QuoteField, object> optionFields))
            return CreateUnavailablePayoff(security, "没有收到期权实时行情", "optionQuote");
        if (targetReply?.data is null)
            return CreateUnavailablePayoff(security, "没有收到期权标的实时行情", "targetQuote");

        // ReadNullable returns the first present, finite value, so fallback only happens when a
        // field is absent or a sentinel. A latest of 0 is returned as 0, which ReadPositive turns
        // into NaN without trying pre_settlement.
        double optionPrice = ReadPositive(optionFields,
            QuoteFields.latest,
            QuoteFields.pre_settlement,
            QuoteFields.close,
            QuoteFields.prev_close);
        // A caller-supplied underlyingPrice is used as given and skips the positivity test applied
        // to the quoted latest.
        double spotPrice = underlyingPrice ?? ReadPositive(
            targetReply.data.TryGetValue(targetSecurity, out Dictionary<QuoteField, object> targetFields) ? targetFields : null,
            QuoteFields.latest);
        if (double.IsNaN(optionPrice) || double.IsNaN(spotPrice))
        {
            return CreateUnavailablePayoff(security, "期权或标的缺少可用价格", "latest");
        }

        // The realtime strike wins; the code-table strike, already checked positive above, is the
        // fallback.
        double strikePrice = ReadPositive(optionFields, QuoteFields.option_exercise_price);
        if (double.IsNaN(strikePrice))
            strikePrice = codeModel.ExecutePrice;
        bool isCall = ResolveOptionType(codeModel, optionFields) == "call";
        // Payoff needs a multiplier and tick size. Without them the result is unavailable rather
        // than a curve on a guessed scale.
        if (!TryResolveTradingParameters(security, targetSecurity, out double priceStep, out double stepProfit))
        {
            return CreateUnavailablePayoff(security, "无法解析期权合约乘数和最小变动价位", "tradingParameters");
        }

        // Premium in money per contract; for example, 0.05 × 10000 = 500.
        double premium = optionPrice * stepProfit;
        // Point count: 0 or negative becomes 41, 5 is raised to 9, and 500 is capped at 201.
        int steps = Math.Clamp(pointCount <= 0 ? 41 : pointCount, 9, 201);
        double low = ReadPositive(targetReply.data.TryGetValue(targetSecurity, out Dictionary<QuoteField, object> targetQuote) ? targetQuote : null,
            QuoteFields.lowerlim);
        double high = ReadPositive(targetReply.data.TryGetValue(targetSecurity, out targetQuote) ? targetQuote : null,
            QuoteFields.upperlim);
        // Fallback range example: strike 3.0, spot 2.8, step 0.001 give margin max(0.6, 0.02) =
        // 0.6, low = max(0, 2.2) = 2.2, high = 3.6. The floor at zero keeps prices non-negative.
        if (double.IsNaN(low) || double.IsNaN(high) || high <= low)
        {
            double fallbackMargin = Math.Max(Math.Abs(strikePrice) * 0.2, priceStep * 20);
            low = Math.Max(0, Math.Min(spotPrice, strikePrice) - fallbackMargin);
            high = Math.Max(spotPrice, strikePrice) + fallbackMargin;
        }

        // Rounding digits come from the tick size, so 0.001 rounds profits to 3 places.
        int digits = ResolveDigits(priceStep);
        List<OptionPayoffPoint> points = new(steps);
        for (int i = 0; i < steps; i++)
        {
            // Evenly spaced prices with both ends included. i = 0 gives low and i = steps − 1
            // gives high; steps is at least 9, so the divisor is never zero.
            double price = low + (high - low) * i / (steps - 1);
            double profit = OptionPayoffMath.CalculateProfit(price, strikePrice, premium, stepProfit, isCall, isBuy, digits);
            points.Add(new OptionPayoffPoint(price, profit));
        }

        // Break-even may be null and is passed through as such.
        double? breakEven = OptionPayoffMath.CalculateBreakEven(strikePrice, premium, stepProfit, isCall, digits);
        OptionPayoffSummary summary = new(
            security.Code.ToString(),
            security.Market.ToString(),
            targetSecurity.Code.ToString(),
            targetSecurity.Market.ToString(),
            isCall ? "call" : "put",
            isBuy,
            strikePrice,
            optionPrice,
            premium,
            stepProfit,
            breakEven,
            points);
        // Reaching here means every input resolved, so missing is empty and the status is
        // complete.
        return new QuoteDataEnvelope<OptionPayoffSummary, OptionPayoffPoint>(
            new QuoteSecurityContext(security.Code.ToString(), security.Market.ToString(), codeModel.Name),
            DateTimeOffset.Now,
            "complete",
            "option-profit-formula+realtime",
            summary,
            points,
            Array.Empty<string>(),
            ["收益为单腿到期收益图的资金面代理计算，公式与客户端收益图一致；不代表组合保证金或实际成交盈亏。"]);
    }

    /// <summary>
    /// The catalog is queried with false first; the true variant is tried only when that returns no
    /// options.
    /// </summary>
    private static async Task<List<ModelSecurity>> ResolveOptionsAsync(ModelSecurity targetSecurity)
    {
        List<ModelSecurity> options = await Options.OptionSecurityCatalog.GetOptionsAsync(targetSecurity, false).ConfigureAwait(false);
        if (options.Count > 0)
            return options;
        return await Options.OptionSecurityCatalog.GetOptionsAsync(targetSecurity, true).ConfigureAwait(false);
    }

    private static OptionChainRowSnapshot CreateChainRow(
        ModelSecurity option,
        ModelSecurity target,
        CodeModel codeModel,
        IReadOnlyDictionary<QuoteField, object> values,
        IReadOnlyDictionary<QuoteField, object> greekValues)
    {
        string optionType = ResolveOptionType(codeModel, values);
        string name = ReadString(values, QuoteFields.security_name) ?? codeModel?.Name ?? option.Code.ToString();
        // Strike and expiry fall back to the code table when the realtime reply lacks them. Greek
        // columns are null when greekValues is null.
        return new OptionChainRowSnapshot(
            option,
            target,
            name,
            optionType,
            ReadNullable(values, QuoteFields.option_exercise_price) ?? codeModel?.ExecutePrice,
            ReadNullable(values, QuoteFields.latest),
            ReadNullable(values, QuoteFields.rise_percentage),
            ReadNullable(values, QuoteFields.transaction_volume),
            ReadNullable(values, QuoteFields.position),
            ReadString(values, QuoteFields.option_expire_day) ?? codeModel?.ExpiryDate,
            ReadNullable(greekValues, QuoteFields.implied_volatility),
            ReadNullable(greekValues, QuoteFields.delta),
            ReadNullable(greekValues, QuoteFields.gamma),
            ReadNullable(greekValues, QuoteFields.rho),
            ReadNullable(greekValues, QuoteFields.theta),
            ReadNullable(greekValues, QuoteFields.vega));
    }

    /// <summary>
    /// Resolves tick size and contract multiplier by checking, in order: the option's own market,
    /// then a fund, index or China futures underlying. The first match wins, and false means none
    /// applied.
    /// </summary>
    private static bool TryResolveTradingParameters(
        ModelSecurity optionSecurity,
        ModelSecurity targetSecurity,
        out double priceStep,
        out double stepProfit)
    {
        priceStep = 0;
        stepProfit = 0;
        if (optionSecurity.Market is Markets.SHANGFOption or Markets.SHENFOption)
        {
            priceStep = 0.001;
            stepProfit = 10000;
            return true;
        }
        if (!ModelSecurity.IsNullOrBad(targetSecurity) && targetSecurity.Market is Markets.ShanghaiFund or Markets.ShenzhenFund)
        {
            priceStep = 0.001;
            stepProfit = 10000;
            return true;
        }
        if (!ModelSecurity.IsNullOrBad(targetSecurity) && targetSecurity.Market is Markets.ShanghaiIndex or Markets.ShenzhenIndex)
        {
            priceStep = 0.01;
            stepProfit = 100;
            return true;
        }
        if (!ModelSecurity.IsNullOrBad(targetSecurity) && targetSecurity.Market.IsOnlyChinaFutures())
        {
            // The futures code is parsed with CFFEX as the exchange whatever the underlying's
            // market. Its variety code selects the VarietyInfo entry.
            Code_F futureCode = new Code_F(targetSecurity.Code.ToString(), Exchange_F.CFFEX);
            if (!string.IsNullOrWhiteSpace(futureCode.InstrumentId) &&
                VarietyManager.VarietyInfos.TryGetValue(futureCode.GetVarietyCode(), out VarietyInfo varietyInfo) &&
                varietyInfo.PriceStep > 0)
            {
                priceStep = varietyInfo.PriceStep;
                stepProfit = varietyInfo.BidUnit * varietyInfo.TradeUnit;
                // The multiplier is BidUnit × TradeUnit. A non-positive product returns false even
                // though priceStep has already been set.
                return stepProfit > 0;
            }
        }

        return false;
    }

    /// <summary>
    /// Counts decimal places of the tick: 0.001 becomes 0.01, 0.1, then 1, giving 3, and 0.2 gives
    /// 1. Steps of 0 or below, or 1 and above, give 0; the loop stops at 8 so a non-terminating
    /// fraction cannot loop forever.
    /// </summary>
    private static int ResolveDigits(double priceStep)
    {
        if (priceStep <= 0 || priceStep >= 1)
            return 0;
        int digits = 0;
        while (digits < 8 && Math.Abs(priceStep - Math.Round(priceStep)) > 1e-10)
        {
            priceStep *= 10;
            digits++;
        }
        return digits;
    }

    /// <summary>
    /// The quote flag takes precedence: C or 1 means call, P or 2 means put, in any letter case and
    /// after trimming. Otherwise the code table decides, and anything but OptionSide.Put, including
    /// a null codeModel, yields call.
    /// </summary>
    private static string ResolveOptionType(CodeModel codeModel, IReadOnlyDictionary<QuoteField, object> values)
    {
        string? raw = ReadString(values, QuoteFields.option_callput_flag)?.Trim();
        if (string.Equals(raw, "C", StringComparison.OrdinalIgnoreCase) || raw == "1")
            return "call";
        if (string.Equals(raw, "P", StringComparison.OrdinalIgnoreCase) || raw == "2")
            return "put";
        return codeModel?.OptionSide == OptionSide.Put ? "put" : "call";
    }

    /// <summary>
    /// NaN stands for "no usable positive value", and callers test it with double.IsNaN; zero and
    /// negative values also map to NaN.
    /// </summary>
    private static double ReadPositive(IReadOnlyDictionary<QuoteField, object>? values, params QuoteField[] fields)
    {
        double? value = ReadNullable(values, fields);
        return value is > 0 ? value.Value : double.NaN;
    }

    /// <summary>
    /// Tries fields in order and returns the first present value that converts to a finite double
    /// other than double.MinValue. Zero and negatives are returned as is; null means none qualified
    /// or the dictionary was null.
    /// </summary>
    private static double? ReadNullable(IReadOnlyDictionary<QuoteField, object>? values, params QuoteField[] fields)
    {
        if (values == null) return null;
        foreach (QuoteField field in fields)
        {
            if (!values.TryGetValue(field, out object raw) || raw == null)
                continue;
            double value = raw.ValueAsDouble();
            if (!double.IsNaN(value) && !double.IsInfinity(value) && value != double.MinValue)
                return value;
        }
        return null;
    }

    /// <summary>
    /// Blank text and "--" count as missing, so the next field or the caller's fallback is used.
    /// </summary>
    private static string? ReadString(IReadOnlyDictionary<QuoteField, object>? values, params QuoteField[] fields)
    {
        if (values == null) return null;
        foreach (QuoteField field in fields)
        {
            if (!values.TryGetValue(field, out object raw) || raw == null)
                continue;
            string text = raw.ValueAsString();
            if (!string.IsNullOrWhiteSpace(text) && text != "--")
                return text;
        }
        return null;
    }

    /// <summary>
    /// Overload for reply maps keyed by security; a security absent from the map yields null.
    /// </summary>
    private static string? ReadString(IReadOnlyDictionary<ModelSecurity, Dictionary<QuoteField, object>> values, ModelSecurity security, QuoteField field)
    {
        return values.TryGetValue(security, out Dictionary<QuoteField, object>? fields)
            ? ReadString(fields, field)
            : null;
    }

    /// <summary>
    /// Empty summary with zero counts. missing and warnings each hold the single reason passed in.
    /// </summary>
    private static QuoteDataEnvelope<OptionChainSummary, OptionChainRowSnapshot> CreateUnavailableChain(string warning, string missing)
    {
        OptionChainSummary summary = new(string.Empty, string.Empty, null, 0, 0, 0, Array.Empty<string>());
        return new QuoteDataEnvelope<OptionChainSummary, OptionChainRowSnapshot>(
            new QuoteSecurityContext(string.Empty, string.Empty, null),
            DateTimeOffset.Now,
            "unavailable",
            "option-security-catalog+realtime+option-arg",
            summary,
            Array.Empty<OptionChainRowSnapshot>(),
            [missing],
            [warning]);
    }

    /// <summary>
    /// security may be null here, since the wrapper's catch passes the caller's input through, so
    /// codes fall back to empty strings. isBuy is fixed to true and numeric fields to zero.
    /// </summary>
    private static QuoteDataEnvelope<OptionPayoffSummary, OptionPayoffPoint> CreateUnavailablePayoff(ModelSecurity security, string warning, string missing)
    {
        OptionPayoffSummary summary = new(
            security?.Code.ToString() ?? string.Empty,
            security?.Market.ToString() ?? string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            true,
            0,
            0,
            0,
            0,
            null,
            Array.Empty<OptionPayoffPoint>());
        return new QuoteDataEnvelope<OptionPayoffSummary, OptionPayoffPoint>(
            new QuoteSecurityContext(summary.OptionCode, summary.OptionMarket, null),
            DateTimeOffset.Now,
            "unavailable",
            "option-profit-formula+realtime",
            summary,
            Array.Empty<OptionPayoffPoint>(),
            [missing],
            [warning]);
    }
}
