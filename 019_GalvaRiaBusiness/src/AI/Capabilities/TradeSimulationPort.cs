/*
 * Simulates placing an order without sending one. It resolves the trading account and stops unless
 * that account's counter is a simulation counter. It then resolves the target security and fills
 * in a missing price from a realtime quote. Opening orders are checked for margin against
 * available funds, and closing orders for enough closable position. Problems found along the way
 * become warnings rather than failures. The result carries a generated order number, a one-line
 * summary and a structured payload.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Capabilities.Trade;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.Util;
using System.Globalization;

namespace GalvaRia.Business.AI.Capabilities;

public sealed class TradeSimulationPort : ITradeSimulationPort
{
    /// <summary>
    /// Supplies the account list, the counter type, the cached asset and position data used as
    /// fallbacks, and position data for close checks.
    /// </summary>
    private readonly ITrade _trade;
    private readonly ITradeCallerService _tradeCallerService;
    private readonly IMarginService _marginService;
    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IMarketRealtimeQuotePort _marketRealtimeQuotePort;

    public TradeSimulationPort(
        ITrade trade,
        ITradeCallerService tradeCallerService,
        IMarginService marginService,
        ISecurityResolverPort securityResolverPort,
        IMarketRealtimeQuotePort marketRealtimeQuotePort)
    {
        _trade = trade;
        _tradeCallerService = tradeCallerService;
        _marginService = marginService;
        _securityResolverPort = securityResolverPort;
        _marketRealtimeQuotePort = marketRealtimeQuotePort;
    }

    public async Task<CapabilityResult> PlaceSimulatedOrderAsync(
        PlaceSimulatedOrderCapabilityRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Picks the account named in the request, or a default one; errorMessage explains why none
        // could be found.
        if (!TryGetTradeAccount(request.AccountId, out var account, out var errorMessage))
        {
            return CapabilityResult.Fail("trade_account_unavailable", errorMessage);
        }
        // Orders for any account whose counter is not a simulation counter are refused here,
        // before any security lookup.
        if (_trade.TradeCallerManagerService.GetCounterType(account) != CounterType.Simulation)
        {
            return CapabilityResult.Fail("real_trade_ai_order_not_supported", "实盘目前不支持下单");
        }

        var resolve = await _securityResolverPort.ResolveAsync(
            new SecurityResolveRequest(request.Keyword, request.Code, request.Market, AllowCurrentSecurityFallback: true),
            cancellationToken).ConfigureAwait(false);

        if (!resolve.Success || Security.IsNullOrBad(resolve.Security))
        {
            return CapabilityResult.Fail("security_not_found", "没有找到可模拟下单的目标合约");
        }

        // Converts the resolved security into a trading contract; IsBad means it has no usable
        // instrument or exchange.
        var code = new Code_F(resolve.Security.Code.ToString(), resolve.Security.Market);
        if (code.IsBad)
        {
            return CapabilityResult.Fail("contract_invalid", "目标合约无法转换为交易合约");
        }

        var side = ParseOrderSide(request.Side);
        var offset = ParseOffset(request.Offset);
        var hedgeFlag = ParseHedgeFlag(request.HedgeFlag);
        // A zero or negative quantity is clamped to one lot, so -3 becomes 1.
        var quantity = Math.Max(1, request.Quantity);
        var price = request.Price;
        var warnings = new List<string>();

        // A price of zero or less counts as not given and is replaced by the latest quote. If that
        // also yields zero, margin estimation is skipped below.
        if (price <= 0d)
        {
            price = await ResolveLatestPriceAsync(resolve.Security, cancellationToken).ConfigureAwait(false);
            if (price <= 0d)
            {
                warnings.Add("未能获取有效最新价，保证金估算可能不可用。");
            }
        }

        AssetInfo? asset = null;
        // Tries a live asset query first. An error or a null result falls back to the cached asset
        // for the account.
        var assetResult = await _tradeCallerService.GetAssestInfo(account).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (!assetResult.IsError)
        {
            asset = assetResult.Data;
        }
        asset ??= _trade.AssetDataCenter.Get(account);

        // Available funds default to zero without an asset. The shortfall warning therefore also
        // requires a non-null asset, so missing data is not reported as insufficient funds.
        var available = asset?.Available ?? 0d;
        var margin = 0d;
        // Margin is only estimated for opening orders with a positive price; for closing orders it
        // stays zero.
        if (offset == Offset.Open && price > 0d)
        {
            margin = await _marginService.GetMarginForSideAsync(
                account,
                code.InstrumentId,
                code.Exchange,
                price,
                quantity,
                side).ConfigureAwait(false);
            if (margin <= 0d)
            {
                warnings.Add("保证金估算返回 0，可能是交易柜台或合约资料暂不可用。");
            }
            else if (asset != null && margin > available)
            {
                warnings.Add("可用资金不足以覆盖估算保证金，实盘下此单会被拒绝。");
            }
        }

        if (offset != Offset.Open)
        {
            // A buy that closes acts on short positions and a sell acts on long ones.
            var requiredSide = side == OrderSide.Buy ? PosSide.Short : PosSide.Long;
            // Sums closable lots across matching records, with the symbol compared
            // case-insensitively. Each record counts position minus frozen, floored at zero. For
            // example, 5 held with 2 frozen plus 3 held with 4 frozen gives 3 + 0 = 3.
            var positionQty = _trade.PositionDataCenter.Get(account)
                .Where(item => string.Equals(item.Symbol, code.InstrumentId, StringComparison.OrdinalIgnoreCase)
                    && item.Exchange == code.Exchange
                    && item.PosSide == requiredSide)
                .Sum(item => Math.Max(0, item.Position - item.Frozen));
            if (positionQty < quantity)
            {
                warnings.Add($"可平持仓不足（当前可平 {positionQty} 手），实盘下此单会被拒绝。");
            }
        }

        // The number is "SIM-" plus a local timestamp plus the first six hex digits of a new GUID,
        // uppercased. It is only reported back and not stored.
        var fakeOrderId = "SIM-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
            + "-" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();

        // The verdict reflects only whether any warning was collected; warnings never turn the
        // result into a failure.
        var verdict = warnings.Count == 0 ? "模拟下单成功" : "模拟下单（存在风险提示）";
        var noteSuffix = string.IsNullOrWhiteSpace(request.Note) ? string.Empty : "  备注：" + request.Note;
        // Price is always a value here, so an unresolved price prints as 0.0000 rather than "--".
        var summary =
            $"[模拟] {code.InstrumentId} {side.GetEnumDescription()}{offset.GetEnumDescription()} {quantity}手 @ {FormatNumber(price, 4)}  模拟单号：{fakeOrderId}{noteSuffix}";

        return CapabilityResult.Ok(summary, new
        {
            verdict,
            fakeOrderId,
            accountId = account.AccountID,
            instrumentId = code.InstrumentId,
            exchange = code.Exchange.ToString(),
            side = side.GetEnumDescription(),
            offset = offset.GetEnumDescription(),
            quantity,
            price,
            estimatedMargin = margin,
            accountAvailable = available,
            warnings,
            hedgeFlag = hedgeFlag.GetEnumDescription(),
            note = request.Note ?? string.Empty,
            simulatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
        });
    }

    private async Task<double> ResolveLatestPriceAsync(Security security, CancellationToken cancellationToken)
    {
        // Builds a minimal snapshot from the security alone, reusing its code for two fields and
        // leaving the rest empty, so the quote port can look it up.
        var snapshot = new MarketSecuritySnapshot(
            security,
            security.Code.ToString(),
            security.Market.ToString(),
            security.Code.ToString(),
            string.Empty,
            string.Empty,
            string.Empty,
            false);
        var snapshots = await _marketRealtimeQuotePort
            .GetSnapshotsAsync([snapshot], cancellationToken)
            .ConfigureAwait(false);
        // Returns zero when no snapshot comes back or its latest price is null.
        return snapshots.FirstOrDefault()?.Latest ?? 0d;
    }

    private bool TryGetTradeAccount(string? accountId, out BrokerAccount? account, out string errorMessage)
    {
        account = null;
        // A null account list is treated as empty.
        var accounts = _trade.TradeCallerManagerService.GetAccounts()
            ?? new List<BrokerAccount>();

        if (!string.IsNullOrWhiteSpace(accountId))
        {
            // Matches the given id against either the plain account id or the unique account id,
            // ignoring case.
            account = accounts.FirstOrDefault(item =>
                string.Equals(item?.AccountID, accountId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(item?.GetUniqueAccountID(), accountId, StringComparison.OrdinalIgnoreCase));
            if (account == null)
            {
                errorMessage = "未找到指定交易账号";
                return false;
            }
        }
        else
        {
            // Without an id, the current account is used, then the first listed account.
            account = _trade.TradeCallerManagerService.CurrentAccount
                ?? accounts.FirstOrDefault();
        }

        if (account == null)
        {
            errorMessage = "当前没有可用交易账号";
            return false;
        }

        errorMessage = string.Empty;
        return true;
    }

    private static string FormatNumber(double? value, int decimals)
        => value.HasValue ? value.Value.ToString($"F{decimals}", CultureInfo.InvariantCulture) : "--";

    private static OrderSide ParseOrderSide(string? value)
    {
        var text = value?.Trim().ToLowerInvariant() ?? string.Empty;
        // Anything not recognised as a sell word, including null or empty, becomes a buy.
        return text is "sell" or "short" or "卖" or "卖出" ? OrderSide.Sell : OrderSide.Buy;
    }

    private static Offset ParseOffset(string? value)
    {
        var text = value?.Trim().ToLowerInvariant() ?? string.Empty;
        // Unknown or empty text defaults to an opening order, which then takes the margin path
        // rather than the position check.
        return text switch
        {
            "close" or "平" or "平仓" => Offset.Close,
            "平今" or "closetoday" or "close_today" => Offset.CloseToday,
            "平昨" or "closeyesterday" or "close_yesterday" => Offset.CloseYesterday,
            _ => Offset.Open
        };
    }

    private static HedgeFlag ParseHedgeFlag(string? value)
    {
        var text = value?.Trim().ToLowerInvariant() ?? string.Empty;
        // Unrecognised or empty text falls back to speculation.
        return text switch
        {
            "arbitrage" or "套利" => HedgeFlag.Arbitrage,
            "套保" or "hedge" => HedgeFlag.Hedge,
            "marketmaker" or "market_maker" or "做市商" => HedgeFlag.MarketMaker,
            _ => HedgeFlag.Speculation
        };
    }
}
