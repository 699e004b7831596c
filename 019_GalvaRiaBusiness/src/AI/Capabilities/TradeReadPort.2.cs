/*
 * Answers read-only trade queries for one broker account: asset summary, positions, orders, fills,
 * and a pre-trade check of an order draft. Each public method first picks the account through
 * TryGetTradeAccount, then asks the trade gateway service and, when that call reports an error or
 * returns no data, falls back to the matching data center held by the trade aggregate. Rows are
 * filtered, ordered and projected into anonymous objects, and a one-line text summary plus the
 * structured payload go into CapabilityResult.Ok. Account or lookup problems return
 * CapabilityResult.Fail with a code and message, while order-check risks become warnings instead.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Capabilities.Trade;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.Util;

namespace GalvaRia.Business.AI.Capabilities;

/// <summary>
/// 交易读操作端口实现，封装账户、仓位、委托和成交查询。
/// </summary>
public sealed class TradeReadPort : ITradeReadPort
{
    /// <summary>
    /// Supplies the account list and current account, plus the asset, position, order and fill data
    /// centers that every query falls back to.
    /// </summary>
    private readonly ITrade _trade;
    /// <summary>
    /// Queried first for live account data; its errors are not reported to the caller, they only
    /// switch the method to the _trade data centers.
    /// </summary>
    private readonly ITradeCallerService _tradeCallerService;
    private readonly IMarginService _marginService;
    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IMarketRealtimeQuotePort _marketRealtimeQuotePort;

    /// <summary>
    /// 初始化交易读操作端口。
    /// </summary>
    /// <param name="trade">交易聚合服务。</param>
    /// <param name="tradeCallerService">交易网关服务。</param>
    /// <param name="marginService">保证金服务。</param>
    /// <param name="securityResolverPort">证券解析端口。</param>
    /// <param name="marketRealtimeQuotePort">行情快照端口。</param>
    public TradeReadPort(ITrade trade,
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

    /// <summary>
    /// Returns equity, available funds and margin figures, plus a risk degree computed as margin
    /// over equity in percent.
    /// </summary>
    public async Task<CapabilityResult> GetAssetSummaryAsync(GetAssetSummaryCapabilityRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (!TryGetTradeAccount(request.AccountId, out BrokerAccount? account, out string errorMessage))
            return CapabilityResult.Fail("trade_account_unavailable", errorMessage);

        AssetInfo? asset = null;
        // The gateway call takes no token, so cancellation is only checked again after it returns.
        ResultInfo<AssetInfo> result = await _tradeCallerService.GetAssestInfo(account!).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (!result.IsError)
            asset = result.Data;

        // Reached with null when the gateway reported an error or returned no data; the cached
        // asset is then used, and only if both are missing does the method fail.
        asset ??= _trade.AssetDataCenter.Get(account!);
        if (asset is null)
            return CapabilityResult.Fail("asset_unavailable", "未能获取账户资金信息");

        // Risk degree is margin divided by equity times 100, e.g. margin 25,000 on equity 100,000
        // gives 25; zero or negative equity yields 0 instead of a division.
        double riskDegree = asset.CurrentBalance > 0d ? asset.Margin / asset.CurrentBalance * 100d : 0d;
        string message = $"{account!.AccountID} | 权益:{FormatNumber(asset.CurrentBalance, 2)} | 可用:{FormatNumber(asset.Available, 2)} | 保证金:{FormatNumber(asset.Margin, 2)} | 风险度:{FormatNumber(riskDegree, 2)}%";
        return CapabilityResult.Ok(message, new
        {
            accountId = account.AccountID,
            equity = asset.CurrentBalance,
            available = asset.Available,
            withdrawable = asset.Withdraw,
            margin = asset.Margin,
            frozenMargin = asset.FrozenMargin,
            frozenBalance = asset.FrozenBalance,
            commission = asset.Commission,
            closeProfit = asset.CloseProfit,
            dropIncome = asset.DropIncome,
            marketValue = asset.MarketValue,
            riskDegree,
            currency = asset.Currency.ToString(),
        });
    }

    /// <summary>
    /// Lists positions for the account, optionally narrowed to one symbol, with per-row
    /// availability and totals over the narrowed set.
    /// </summary>
    public async Task<CapabilityResult> GetPositionSummaryAsync(GetPositionSummaryCapabilityRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!TryGetTradeAccount(request.AccountId, out BrokerAccount? account, out string errorMessage))
            return CapabilityResult.Fail("trade_account_unavailable", errorMessage);

        ResultInfo<System.Collections.Generic.List<PositionInfo>> result = await _tradeCallerService.GetPositionInfo(account!, true).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // The gateway list is used only when the call succeeded and returned data; otherwise the
        // cached positions for the account are used.
        System.Collections.Generic.List<PositionInfo> positions = !result.IsError && result.Data is not null
            ? result.Data
            : _trade.PositionDataCenter.Get(account!);

        // A blank symbol means no filter; otherwise matching ignores case, and the new list
        // replaces the old one so counts and totals below cover only the matching symbol.
        if (!string.IsNullOrWhiteSpace(request.Symbol))
        {
            positions = positions.Where(item => string.Equals(item.Symbol, request.Symbol, System.StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // Rows are ordered by absolute floating profit so the largest swings come first, e.g. -500
        // is listed before +300; no row limit is applied here.
        var rows = positions
            .OrderByDescending(item => System.Math.Abs(item.DropIncomeFloat))
            .Select(item => new
            {
                accountId = item.BrokerAccount?.AccountID ?? account!.AccountID,
                symbol = item.Symbol,
                exchange = item.Exchange.ToString(),
                side = item.PosSide.GetEnumDescription(),
                position = item.Position,
                frozen = item.Frozen,
                available = System.Math.Max(0, item.Position - item.Frozen),
                todayPosition = item.TodayPositon,
                todayAvailable = item.TodayEnablePosition,
                holdAvgPrice = item.HoldAvgPrice,
                openAvgPrice = item.OpenAvgPrice,
                margin = item.Margin,
                marketValue = item.MarketValue,
                floatProfit = item.DropIncomeFloat,
                realProfit = item.DropIncome,
                hedgeFlag = item.HedgeFlag.GetEnumDescription(),
                productClass = item.ProductClass.GetEnumDescription(),
            })
            .ToArray();

        // Totals sum every position left after the symbol filter, using the same list as the rows.
        int totalVolume = positions.Sum(item => item.Position);
        double totalFloat = positions.Sum(item => item.DropIncomeFloat);
        string message = $"{account!.AccountID} 持仓{positions.Count}条 | 总手数:{totalVolume} | 浮盈:{FormatSigned(totalFloat, 2)}";
        return CapabilityResult.Ok(message, new
        {
            accountId = account.AccountID,
            count = positions.Count,
            totalVolume,
            totalFloat,
            positions = rows,
        });
    }

    /// <summary>
    /// Lists orders for the account, filtered by symbol and status, newest first and capped at
    /// MaxCount rows.
    /// </summary>
    public async Task<CapabilityResult> GetOrdersAsync(GetOrdersCapabilityRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!TryGetTradeAccount(request.AccountId, out BrokerAccount? account, out string errorMessage))
            return CapabilityResult.Fail("trade_account_unavailable", errorMessage);

        ResultInfo<System.Collections.Generic.List<OrderInfo>> result = await _tradeCallerService.GetOrderInfo(account!).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        System.Collections.Generic.List<OrderInfo> orders = !result.IsError && result.Data is not null
            ? result.Data
            : _trade.OrderDataCenter.Get(account!);

        if (!string.IsNullOrWhiteSpace(request.Symbol))
        {
            orders = orders.Where(item => string.Equals(item.Symbol, request.Symbol, System.StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // The status filter runs after the symbol filter; count and openCount below still cover
        // every matching order, while only the rows are capped.
        orders = FilterOrdersByStatus(orders, request.Status).ToList();
        var rows = orders
            .OrderByDescending(item => item.OrderTime)
            .Take(System.Math.Max(1, request.MaxCount))
            .Select(item => new
            {
                accountId = item.BrokerAccount?.AccountID ?? account!.AccountID,
                orderId = item.OrderID,
                symbol = item.Symbol,
                exchange = item.Exchange.ToString(),
                side = item.OrderSide.GetEnumDescription(),
                offset = item.Offset.GetEnumDescription(),
                quantity = item.Quantity,
                filled = item.Filled,
                remaining = System.Math.Max(0, item.Quantity - item.Filled),
                price = item.Price,
                orderType = item.OrderType.GetEnumDescription(),
                status = item.Status.GetEnumDescription(),
                orderTime = item.OrderTime,
                note = item.Note,
            })
            .ToArray();

        // Counts open orders across the whole filtered list, not just the rows returned.
        int openCount = orders.Count(item => item.IsOpen());
        string message = $"{account!.AccountID} 委托{orders.Count}条 | 可撤/未完:{openCount}";

        return CapabilityResult.Ok(message, new
        {
            accountId = account.AccountID,
            count = orders.Count,
            openCount,
            orders = rows,
        });
    }

    /// <summary>
    /// Lists fills for the account, optionally for one symbol, newest first, with volume, fee and
    /// close-profit totals.
    /// </summary>
    public async Task<CapabilityResult> GetTransactionsAsync(GetTransactionsCapabilityRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!TryGetTradeAccount(request.AccountId, out BrokerAccount? account, out string errorMessage))
            return CapabilityResult.Fail("trade_account_unavailable", errorMessage);

        ResultInfo<System.Collections.Generic.List<TransactionInfo>> result = await _tradeCallerService.GetTransactionInfo(account!).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // Same fallback rule as the other queries: gateway data on success with a non-null list,
        // otherwise the cached fills.
        System.Collections.Generic.List<TransactionInfo> transactions = !result.IsError && result.Data is not null
            ? result.Data
            : _trade.TransactionDataCenter.Get(account!);

        if (!string.IsNullOrWhiteSpace(request.Symbol))
        {
            transactions = transactions.Where(item => string.Equals(item.Symbol, request.Symbol, System.StringComparison.OrdinalIgnoreCase)).ToList();
        }

        var rows = transactions
            .OrderByDescending(item => item.ExecutionTime)
            .Take(System.Math.Max(1, request.MaxCount))
            .Select(item => new
            {
                accountId = item.BrokerAccount?.AccountID ?? account!.AccountID,
                executionId = item.ExecutionID,
                orderId = item.OrderID,
                symbol = item.Symbol,
                exchange = item.Exchange.ToString(),
                side = item.OrderSide.GetEnumDescription(),
                offset = item.Offset.GetEnumDescription(),
                quantity = item.Volume,
                price = item.Price,
                fee = item.Fee,
                closeProfit = item.CloseProfit,
                executionTime = item.ExecutionTime,
                hedgeFlag = item.HedgeFlag.GetEnumDescription(),
            })
            .ToArray();

        int totalVolume = transactions.Sum(item => item.Volume);
        double totalFee = transactions.Sum(item => item.Fee);
        double totalCloseProfit = transactions.Sum(item => item.CloseProfit);
        string message = $"{account!.AccountID} 成交{transactions.Count}条 | 成交量:{totalVolume} | 手续费:{FormatNumber(totalFee, 2)} | 平仓盈亏:{FormatSigned(totalCloseProfit, 2)}";

        return CapabilityResult.Ok(message, new
        {
            accountId = account.AccountID,
            count = transactions.Count,
            totalVolume,
            totalFee,
            totalCloseProfit,
            transactions = rows,
        });
    }

    /// <summary>
    /// Checks an order draft without placing it: resolves the contract, fills in a missing price,
    /// estimates margin for opening orders and counts closable volume for closing orders. Risks are
    /// gathered as warnings and still return Ok with valid false; only an unusable account, an
    /// unresolved security or an unconvertible contract returns Fail.
    /// </summary>
    public async Task<CapabilityResult> ValidateOrderAsync(ValidateOrderCapabilityRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!TryGetTradeAccount(request.AccountId, out BrokerAccount? account, out string errorMessage))
            return CapabilityResult.Fail("trade_account_unavailable", errorMessage);

        SecurityResolveResult resolved = await _securityResolverPort.ResolveAsync(new SecurityResolveRequest(request.Keyword, request.Code, request.Market, true), cancellationToken).ConfigureAwait(false);
        if (!resolved.Success || GalvaRia.Model.Security.IsNullOrBad(resolved.Security))
            return CapabilityResult.Fail("security_not_found", "没有找到可校验的目标合约");

        // The resolved security is turned into an instrument id and exchange, which the margin
        // call and position matching below both need.
        Code_F code = new Code_F(resolved.Security!.Code.ToString(), resolved.Security.Market);
        if (code.IsBad)
            return CapabilityResult.Fail("contract_invalid", "目标合约无法转换为交易合约");

        // Unrecognized text falls back to Buy, Open and Speculation, so a blank draft is checked
        // as a speculative opening buy.
        OrderSide side = ParseOrderSide(request.Side);
        Offset offset = ParseOffset(request.Offset);
        HedgeFlag hedgeFlag = ParseHedgeFlag(request.HedgeFlag);
        // Quantities of zero or less are treated as one lot.
        int quantity = System.Math.Max(1, request.Quantity);
        double price = request.Price;
        var warnings = new System.Collections.Generic.List<string>();

        // A price of zero or less means the latest quote is looked up; if that is also missing,
        // margin estimation is skipped with a warning, but the closable check still runs.
        if (price <= 0d)
        {
            price = await ResolveLatestPriceAsync(resolved.Security!, cancellationToken).ConfigureAwait(false);
            if (price <= 0d)
                warnings.Add("未能获取有效最新价，保证金估算可能不可用。");
        }

        AssetInfo? asset = null;
        ResultInfo<AssetInfo> assetResult = await _tradeCallerService.GetAssestInfo(account!).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (!assetResult.IsError)
            asset = assetResult.Data;

        asset ??= _trade.AssetDataCenter.Get(account!);
        // With no asset data available counts as 0, and the shortfall warning below is suppressed
        // because it needs a known asset.
        double available = asset?.Available ?? 0d;
        double requiredMargin = 0d;
        // Margin is estimated only for opening orders with a positive price; closing orders keep
        // requiredMargin at 0.
        if (offset == Offset.Open && price > 0d)
        {
            requiredMargin = await _marginService.GetMarginForSideAsync(account!, code.InstrumentId, code.Exchange, price, quantity, side).ConfigureAwait(false);
            if (requiredMargin <= 0d)
                warnings.Add("保证金估算返回 0，可能是交易柜台或合约资料暂不可用。");
            else if (asset is not null && requiredMargin > available)
                warnings.Add("可用资金不足以覆盖估算保证金。");
        }

        int closableVolume = 0;
        if (offset != Offset.Open)
        {
            // A buy closes short positions and a sell closes long ones, so the matching side is
            // the opposite of the order side.
            PosSide requiredSide = side == OrderSide.Buy ? PosSide.Short : PosSide.Long;
            // Closable volume comes from the cached positions only, summing position minus frozen
            // per row with a floor of 0, e.g. 5 held with 2 frozen gives 3, so a 4-lot close warns
            // with 3.
            closableVolume = _trade.PositionDataCenter.Get(account!)
                .Where(item => string.Equals(item.Symbol, code.InstrumentId, System.StringComparison.OrdinalIgnoreCase)
                               && item.Exchange == code.Exchange
                               && item.PosSide == requiredSide)
                .Sum(item => System.Math.Max(0, item.Position - item.Frozen));
            if (closableVolume < quantity)
                warnings.Add($"可平持仓不足，当前可平 {closableVolume} 手。");
        }

        // The draft is valid only when no warning was added; the hedge flag is echoed back but
        // takes part in no check.
        bool valid = warnings.Count == 0;
        string message = $"{(valid ? "订单草稿校验通过" : "订单草稿存在风险")} | {code.InstrumentId} {side.GetEnumDescription()}{offset.GetEnumDescription()} {quantity}手 @ {FormatNumber(price, 4)}";
        return CapabilityResult.Ok(message, new
        {
            valid,
            warnings,
            account = account!.AccountID,
            securityCode = resolved.Security.Code.ToString(),
            market = resolved.Security.Market.ToString(),
            instrumentId = code.InstrumentId,
            exchange = code.Exchange.ToString(),
            side = side.GetEnumDescription(),
            offset = offset.GetEnumDescription(),
            quantity,
            price,
            requiredMargin,
            available,
            closableVolume,
            hedgeFlag = hedgeFlag.GetEnumDescription(),
        });
    }

    /// <summary>
    /// Builds one snapshot key from the security's code and market, asks the quote port, and
    /// returns the first snapshot's latest price, or 0 when no snapshot comes back; callers treat 0
    /// or less as no price.
    /// </summary>
    private async Task<double> ResolveLatestPriceAsync(GalvaRia.Model.Security security, CancellationToken cancellationToken)
    {
        var snapshotKey = new GalvaRia.Interface.Capabilities.Ports.MarketSecuritySnapshot(
            security,
            security.Code.ToString(),
            security.Market.ToString(),
            security.Code.ToString(),
            string.Empty,
            string.Empty,
            string.Empty,
            false);
        GalvaRia.Interface.Capabilities.Ports.MarketRealtimeSnapshot[] snapshots = await _marketRealtimeQuotePort.GetSnapshotsAsync(new[] { snapshotKey }, cancellationToken).ConfigureAwait(false);
        return snapshots.FirstOrDefault()?.Latest ?? 0d;
    }

    /// <summary>
    /// Resolves the account to act on: a given id must match an account's AccountID or unique id,
    /// ignoring case, and an unmatched id fails instead of falling back. A blank id takes the
    /// current account, then the first listed one. A null account list counts as empty, and
    /// errorMessage is empty on success.
    /// </summary>
    private bool TryGetTradeAccount(string? accountId, out BrokerAccount? account, out string errorMessage)
    {
        account = null;
        System.Collections.Generic.List<BrokerAccount> accounts = _trade.TradeCallerManagerService.GetAccounts() ?? new System.Collections.Generic.List<BrokerAccount>();
        if (!string.IsNullOrWhiteSpace(accountId))
        {
            account = accounts.FirstOrDefault(item =>
                string.Equals(item?.AccountID, accountId, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(item?.GetUniqueAccountID(), accountId, System.StringComparison.OrdinalIgnoreCase));
            if (account is null)
            {
                errorMessage = "未找到指定交易账号";
                return false;
            }
        }
        else
        {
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

    /// <summary>
    /// Narrows orders by a status keyword accepted in English or Chinese after trimming and
    /// lowercasing; null means all. "filled" also keeps partially filled orders, "failed" keeps
    /// rejected and error orders, and any unknown keyword returns the orders unfiltered.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<OrderInfo> FilterOrdersByStatus(System.Collections.Generic.IEnumerable<OrderInfo> orders, string? status)
    {
        string normalized = (status ?? "all").Trim().ToLowerInvariant();
        return normalized switch
        {
            "open" or "active" or "可撤" or "未完成" => orders.Where(item => item.IsOpen()),
            "cancelled" or "canceled" or "已撤" => orders.Where(item => item.Status == OrderStatus.Cancelled),
            "filled" or "成交" or "已成" => orders.Where(item => item.Status == OrderStatus.Filled || item.Status == OrderStatus.PartialFilled),
            "failed" or "rejected" or "拒绝" or "失败" => orders.Where(item => item.Status == OrderStatus.Rejected || item.Status == OrderStatus.Error),
            _ => orders,
        };
    }

    /// <summary>
    /// Formats with a fixed number of decimals in the invariant culture, so the separator is always
    /// a dot and no grouping is added, e.g. 1234.5 with 2 decimals gives 1234.50; null gives "--".
    /// </summary>
    private static string FormatNumber(double? value, int decimals)
    {
        if (!value.HasValue)
            return "--";
        return value.Value.ToString($"F{decimals}", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Like FormatNumber but always shows a sign, with zero shown as positive, e.g. -12.3 gives
    /// -12.30 and 0 gives +0.00.
    /// </summary>
    private static string FormatSigned(double? value, int decimals)
    {
        if (!value.HasValue)
            return "--";
        string formatted = System.Math.Abs(value.Value).ToString($"F{decimals}", System.Globalization.CultureInfo.InvariantCulture);
        return value.Value >= 0 ? $"+{formatted}" : $"-{formatted}";
    }

    /// <summary>
    /// Only the listed sell words give Sell; null, blank or any other text gives Buy.
    /// </summary>
    private static OrderSide ParseOrderSide(string? value)
    {
        string normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
        if (normalized is "sell" or "short" or "卖" or "卖出")
            return OrderSide.Sell;
        return OrderSide.Buy;
    }

    /// <summary>
    /// Matching runs on the lowercased text, so "CloseToday" and "close_today" both match; anything
    /// unrecognized, including a misspelled close, is treated as Open.
    /// </summary>
    private static Offset ParseOffset(string? value)
    {
        string normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
        return normalized switch
        {
            "close" or "平" or "平仓" => Offset.Close,
            "closetoday" or "close_today" or "平今" => Offset.CloseToday,
            "closeyesterday" or "close_yesterday" or "平昨" => Offset.CloseYesterday,
            _ => Offset.Open,
        };
    }

    /// <summary>
    /// Unrecognized or missing values give Speculation; matching ignores case and surrounding
    /// spaces.
    /// </summary>
    private static HedgeFlag ParseHedgeFlag(string? value)
    {
        string normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
        return normalized switch
        {
            "arbitrage" or "套利" => HedgeFlag.Arbitrage,
            "hedge" or "套保" => HedgeFlag.Hedge,
            "marketmaker" or "market_maker" or "做市商" => HedgeFlag.MarketMaker,
            _ => HedgeFlag.Speculation,
        };
    }
}
