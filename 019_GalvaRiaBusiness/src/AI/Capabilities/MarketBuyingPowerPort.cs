/*
 * Estimates how many lots of each requested security an account's available funds can margin.
 * EstimateAsync resolves the trade account and loads its asset info. It then runs EstimateOneAsync
 * once per request, in order. Every request is measured against the same available balance, so the
 * estimates are independent of each other rather than cumulative. Each estimate resolves a price,
 * falling back to the latest quote, and asks the margin service for the margin on one lot. It then
 * divides the balance by that margin.
 */
using GalvaRia.Model;
using GalvaRia.Interface.Trade;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Quote;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Business.AI.Capabilities;

public sealed class MarketBuyingPowerPort : IMarketBuyingPowerPort
{
    private readonly ITrade _trade;
    private readonly ITradeCallerService _tradeCallerService;
    private readonly IMarginService _marginService;
    private readonly IQuoteDataCore _quoteDataCore;

    public MarketBuyingPowerPort(
        ITrade trade,
        ITradeCallerService tradeCallerService,
        IMarginService marginService,
        IQuoteDataCore quoteDataCore)
    {
        _trade = trade;
        _tradeCallerService = tradeCallerService;
        _marginService = marginService;
        _quoteDataCore = quoteDataCore;
    }

    /// <summary>
    /// Returns a failed snapshot only when no account can be resolved. Missing asset data does not
    /// fail; it yields zero available funds and therefore zero quantities. Cancellation is checked
    /// on entry and before each request.
    /// </summary>
    public async Task<MarketBuyingPowerSnapshot> EstimateAsync(string accountId, IReadOnlyList<MarketBuyingPowerRequest> requests,
                                                               string side, string hedgeFlag, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (TryGetTradeAccount(accountId, out var account, out var accountError) == false)
            return MarketBuyingPowerSnapshot.Fail("trade_account_unavailable", accountError);

        AssetInfo? asset = null;
        // The caller-service result is preferred. The asset data center is consulted when that
        // call reports an error or returns no data.
        var assetResult = await _tradeCallerService.GetAssestInfo(account!).ConfigureAwait(false);
        if (assetResult.IsError == false)
            asset = assetResult.Data;
        asset ??= _trade.AssetDataCenter.Get(account!);

        var available = asset?.Available ?? 0;
        var parsedSide = ParseOrderSide(side);
        var parsedHedgeFlag = ParseHedgeFlag(hedgeFlag);
        var estimates = new List<MarketBuyingPowerEstimate>();
        foreach (var item in requests)
        {
            cancellationToken.ThrowIfCancellationRequested();
            estimates.Add(await EstimateOneAsync(account!, item, available, parsedSide).ConfigureAwait(false));
        }

        return new MarketBuyingPowerSnapshot(
                                             true,
                                             null,
                                             null,
                                             account!.AccountID,
                                             available,
                                             parsedSide.GetEnumDescription(),
                                             parsedHedgeFlag.GetEnumDescription(),
                                             estimates);
    }

    private async Task<MarketBuyingPowerEstimate> EstimateOneAsync(BrokerAccount account, MarketBuyingPowerRequest request,
                                                                   double available, OrderSide side)
    {
        var price = request.Price;
        // A non-positive request price means no price was given, so the latest quote is fetched.
        // That lookup itself yields 0 on any miss.
        if (price <= 0)
            price = await ResolveLatestPriceAsync(request.Security).ConfigureAwait(false);

        // Without a usable price or instrument code, the estimate is all zeros rather than an
        // error.
        if (price <= 0)
            return new MarketBuyingPowerEstimate(request.Security, 0, 0, 0);

        var code = new ServiceBase.Instruments.Code_F(request.Security.Code.ToString(), request.Security.Market);
        if (code.IsBad)
            return new MarketBuyingPowerEstimate(request.Security, 0, 0, 0);

        // Margin is requested for a quantity of 1 at the resolved price and for the parsed side.
        var marginPerLot = await _marginService.GetMarginForSideAsync(account, code.InstrumentId, code.Exchange, price, 1, side)
                                               .ConfigureAwait(false);
        // Takes the floor of funds over per-lot margin. For example, 10000 available and 3000 per
        // lot give floor(3.33) = 3 lots and a total margin of 9000. A non-positive margin gives 0
        // lots.
        var maxQuantity = marginPerLot > 0 ? (int)Math.Floor(available / marginPerLot) : 0;
        return new MarketBuyingPowerEstimate(request.Security, marginPerLot, maxQuantity, marginPerLot * maxQuantity);
    }

    private bool TryGetTradeAccount(string accountId, out BrokerAccount? account, out string errorMessage)
    {
        account = null;
        // A null account list is treated as empty.
        var accounts = _trade.TradeCallerManagerService.GetAccounts() ?? new List<BrokerAccount>();
        // A non-blank id must match either AccountID or the unique account id, ignoring case. A
        // blank id falls back to the current account, then to the first listed one, and fails only
        // if both are missing.
        if (string.IsNullOrWhiteSpace(accountId) == false)
        {
            account = accounts.FirstOrDefault(item =>
                                                 string.Equals(item?.AccountID, accountId, StringComparison.OrdinalIgnoreCase) ||
                                                 string.Equals(item?.GetUniqueAccountID(), accountId, StringComparison.OrdinalIgnoreCase));
            if (account == null)
            {
                errorMessage = "未找到指定交易账号";
                return false;
            }
        }
        else
            account = _trade.TradeCallerManagerService.CurrentAccount ?? accounts.FirstOrDefault();

        if (account == null)
        {
            errorMessage = "当前没有可用交易账号";
            return false;
        }

        errorMessage = string.Empty;
        return true;
    }

    private async Task<double> ResolveLatestPriceAsync(Security security)
    {
        var res = await _quoteDataCore.RequestRealtimeV2(security, [QuoteFields.latest]).ConfigureAwait(false);
        // Returns 0 when there is no response, no entry for the security, or no latest value.
        if (res?.data is null || res.data.TryGetValue(security, out var values) == false)
            return 0;

        return GetDouble(values, QuoteFields.latest) ?? 0;
    }

    /// <summary>
    /// Only the listed sell words map to Sell. Null, empty or any other text defaults to Buy.
    /// </summary>
    private static OrderSide ParseOrderSide(string? value)
    {
        var normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
        return normalized switch
        {
            "sell" or "short" or "卖" or "卖出" => OrderSide.Sell,
            _ => OrderSide.Buy,
        };
    }

    /// <summary>
    /// Matching is trimmed and case-insensitive. Unrecognised or missing values default to
    /// Speculation.
    /// </summary>
    private static HedgeFlag ParseHedgeFlag(string? value)
    {
        var normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
        return normalized switch
        {
            "arbitrage" or "套利" => HedgeFlag.Arbitrage,
            "hedge" or "套保" => HedgeFlag.Hedge,
            "market_maker" or "marketmaker" or "做市商" => HedgeFlag.MarketMaker,
            _ => HedgeFlag.Speculation,
        };
    }

    /// <summary>
    /// Returns null for a missing or null entry, a NaN FieldValue, an unparsable string or any
    /// other type, so callers can apply their own default.
    /// </summary>
    private static double? GetDouble(Dictionary<QuoteField, object> values, QuoteField field)
    {
        if (values.TryGetValue(field, out var raw) == false || raw is null)
            return null;

        if (raw is FieldValue fieldValue)
        {
            var value = fieldValue.ValueAsDouble();
            return double.IsNaN(value) ? null : value;
        }

        // Strings are parsed with the current culture, as the double.TryParse overload without a
        // format provider does.
        return raw switch
        {
            double doubleValue => doubleValue,
            float floatValue => floatValue,
            int intValue => intValue,
            long longValue => longValue,
            string textValue when double.TryParse(textValue, out var value) => value,
            _ => null,
        };
    }
}
