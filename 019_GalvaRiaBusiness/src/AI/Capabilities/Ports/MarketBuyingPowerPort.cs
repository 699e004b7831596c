/*
 * Estimates, for one trade account, how many whole lots of each requested security the account's
 * available funds would cover at one lot's margin. EstimateAsync first resolves the account with
 * TryGetTradeAccount, reads the available funds once and parses the side and hedge-flag text. It
 * then runs EstimateOneAsync for each request in order, which falls back to
 * ResolveLatestPriceAsync when no price is given and asks the margin service for a single lot's
 * margin. Every request is measured against the same available amount, so the estimates are
 * independent, not cumulative.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Business.AI.Capabilities.Ports;

/// <summary>
/// 市场最大购买量端口：仅估算标的可买数量，不创建、发送或缓存订单。
/// </summary>
public sealed class MarketBuyingPowerPort : IMarketBuyingPowerPort
{
    private readonly ITrade _trade;
    private readonly ITradeCallerService _tradeCallerService;
    private readonly IMarginService _marginService;
    private readonly IQuoteDataCore _quoteDataCore;

    public MarketBuyingPowerPort(ITrade trade, ITradeCallerService tradeCallerService, IMarginService marginService, IQuoteDataCore quoteDataCore)
    {
        _trade = trade;
        _tradeCallerService = tradeCallerService;
        _marginService = marginService;
        _quoteDataCore = quoteDataCore;
    }

    public async Task<MarketBuyingPowerSnapshot> EstimateAsync(string? accountId, IReadOnlyList<MarketBuyingPowerRequest> requests, string side, string hedgeFlag, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!TryGetTradeAccount(accountId, out var account, out var errorMessage))
        {
            return MarketBuyingPowerSnapshot.Fail("trade_account_unavailable", errorMessage);
        }

        AssetInfo? asset = null;
        // Asset info from the caller service is preferred. On an error reply or null data, the
        // locally held asset data for the account is used, and when neither exists the available
        // amount counts as zero.
        var result = await _tradeCallerService.GetAssestInfo(account).ConfigureAwait(false);
        if (!result.IsError)
        {
            asset = result.Data;
        }
        asset ??= _trade.AssetDataCenter.Get(account);
        double available = asset?.Available ?? 0;
        // Side and hedge flag fall back to a default when the text is unrecognized. The hedge flag
        // appears only as a description in the returned snapshot and is not passed to the margin
        // call.
        OrderSide parsedSide = ParseOrderSide(side);
        HedgeFlag parsedHedgeFlag = ParseHedgeFlag(hedgeFlag);
        var estimates = new List<MarketBuyingPowerEstimate>();
        foreach (var request in requests)
        {
            cancellationToken.ThrowIfCancellationRequested();
            estimates.Add(await EstimateOneAsync(account, request, available, parsedSide).ConfigureAwait(false));
        }
        return new MarketBuyingPowerSnapshot(true, null, null, account.AccountID, available, parsedSide.GetEnumDescription(), parsedHedgeFlag.GetEnumDescription(), estimates);
    }

    private async Task<MarketBuyingPowerEstimate> EstimateOneAsync(BrokerAccount account, MarketBuyingPowerRequest request, double available, OrderSide side)
    {
        double price = request.Price;
        // A zero or negative request price means the latest quote is used instead.
        if (price <= 0)
        {
            price = await ResolveLatestPriceAsync(request.Security).ConfigureAwait(false);
        }
        // With no usable price, or with a code that Code_F marks bad below, the estimate is all
        // zeros rather than a failure.
        if (price <= 0)
        {
            return new MarketBuyingPowerEstimate(request.Security, 0, 0, 0);
        }

        var code = new Code_F(request.Security.Code.ToString(), request.Security.Market);
        if (code.IsBad)
        {
            return new MarketBuyingPowerEstimate(request.Security, 0, 0, 0);
        }

        double perLot = await _marginService.GetMarginForSideAsync(account, code.InstrumentId, code.Exchange, price, 1, side).ConfigureAwait(false);
        // Only whole lots count. Available 100000 with perLot 12000 gives floor(8.33) = 8 lots and
        // a total margin of 96000. A non-positive margin yields 0 lots.
        int volume = perLot > 0 ? (int)Math.Floor(available / perLot) : 0;
        return new MarketBuyingPowerEstimate(request.Security, perLot, volume, perLot * volume);
    }

    private bool TryGetTradeAccount(string? accountId, out BrokerAccount? account, out string errorMessage)
    {
        account = null;
        var accounts = _trade.TradeCallerManagerService.GetAccounts() ?? new List<BrokerAccount>();
        // An explicit id must match either AccountID or the unique account id, ignoring case. If
        // none matches, the call fails even when a current account exists.
        if (!string.IsNullOrWhiteSpace(accountId))
        {
            account = accounts.FirstOrDefault(item => string.Equals(item?.AccountID, accountId, StringComparison.OrdinalIgnoreCase) || string.Equals(item?.GetUniqueAccountID(), accountId, StringComparison.OrdinalIgnoreCase));
            if (account is null)
            {
                errorMessage = "未找到指定交易账号";
                return false;
            }
        }
        else
        {
            // Without an id, the current account is used first, then the first listed account.
            account = _trade.TradeCallerManagerService.CurrentAccount ?? accounts.FirstOrDefault();
        }

        if (account is null)
        {
            errorMessage = "当前没有可用交易账号";
            return false;
        }

        errorMessage = string.Empty;
        return true;
    }

    private async Task<double> ResolveLatestPriceAsync(Security security)
    {
        var reply = await _quoteDataCore.RequestRealtimeV2(security, new[] { QuoteFields.latest }).ConfigureAwait(false);
        // Zero is returned when the reply, its data or this security's entry is missing, and
        // EstimateOneAsync treats that as no price.
        if (reply?.data is null || !reply.data.TryGetValue(security, out var values))
        {
            return 0;
        }
        return GetDouble(values, QuoteFields.latest) ?? 0;
    }

    private static OrderSide ParseOrderSide(string? value)
    {
        string normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
        // Any other text, including null or empty, is treated as a buy.
        return normalized is "sell" or "short" or "卖" or "卖出" ? OrderSide.Sell : OrderSide.Buy;
    }

    private static HedgeFlag ParseHedgeFlag(string? value)
    {
        string normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
        return normalized switch
        {
            "arbitrage" or "套利" => HedgeFlag.Arbitrage,
            "hedge" or "套保" => HedgeFlag.Hedge,
            "marketmaker" or "market_maker" or "做市商" => HedgeFlag.MarketMaker,
            _ => HedgeFlag.Speculation
        };
    }

    private static double? GetDouble(Dictionary<QuoteField, object?> values, QuoteField field)
    {
        if (!values.TryGetValue(field, out var raw) || raw is null)
        {
            return null;
        }
        // A FieldValue that reads as NaN counts as missing. Boxed numbers are widened to double,
        // and strings are parsed with the current culture. Any other type gives null.
        if (raw is FieldValue fieldValue)
        {
            double parsed = fieldValue.ValueAsDouble();
            return double.IsNaN(parsed) ? null : parsed;
        }
        return raw switch
        {
            double d => d,
            float f => f,
            int i => i,
            long l => l,
            string s when double.TryParse(s, out double d) => d,
            _ => null
        };
    }
}
