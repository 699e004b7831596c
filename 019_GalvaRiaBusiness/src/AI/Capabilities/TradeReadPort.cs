/*
 * Answers read-only trade queries for one broker account: asset summary, positions, orders and
 * fills, plus a pre-trade check of a draft order. Each query picks an account, asks the trade
 * caller service for current data, and returns a one-line summary together with a structured
 * payload. The asset, position and order queries also record when each origin query last
 * succeeded, in a shared map keyed by state kind and account. If a later origin query fails,
 * cached data is used only when the caller asked for last-known data and a success time exists for
 * that key. Their payloads and metadata carry a SHA-256 revision of the payload content.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using GalvaRia.Business.AI.Capabilities;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Capabilities.Trade;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.Util;

namespace GalvaRia.Business.AI.Capabilities;

/// <summary>
/// Holds no per-request state; the only mutable field is the success-time map, which lives as long
/// as this instance.
/// </summary>
public sealed class TradeReadPort : ITradeReadPort
{
    private readonly ITrade _trade;
    private readonly ITradeCallerService _tradeCallerService;
    private readonly IMarginService _marginService;
    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IMarketRealtimeQuotePort _marketRealtimeQuotePort;
    /// <summary>
    /// Maps a key from BuildObservationKey to the Unix millisecond time of the last successful
    /// origin query. Entries are only ever written after a successful query, so a missing key means
    /// this instance has not yet confirmed that state for that account.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _lastSuccessfulObservationMs = new(StringComparer.Ordinal);


    public TradeReadPort(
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

    /// <summary>
    /// Queries live funds first. On failure it returns cached funds only when FreshnessMode allows
    /// last-known data and a success time was recorded; otherwise it returns a failure that carries
    /// the unavailable refresh outcome.
    /// </summary>
    public async Task<CapabilityResult> GetAssetSummaryAsync(GetAssetSummaryCapabilityRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!TryGetTradeAccount(request.AccountId, out var account, out var errorMessage))
        {
            return CapabilityResult.Fail("trade_account_unavailable", errorMessage);
        }

        // The clock is read before the await, so the recorded time marks when the refresh started
        // rather than when it finished.
        var observedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        GalvaRia.Model.AssetInfo? asset = null;
        var assetResult = await _tradeCallerService.GetAssestInfo(account).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (!assetResult.IsError)
        {
            asset = assetResult.Data;
        }
        // Success needs both a non-error result and non-null data; an error-free empty result
        // counts as a failure and takes the cache path.
        var originSucceeded = !assetResult.IsError && asset != null;
        var observationKey = BuildObservationKey("portfolio.assets", account);
        if (originSucceeded)
        {
            _lastSuccessfulObservationMs[observationKey] = observedAtMs;
        }
        else
        {
            // Strict is the default: a null, empty or unrecognised FreshnessMode refuses the
            // cache.
            if (!IsLastKnownAllowed(request.FreshnessMode))
            {
                return CapabilityResult.Fail("fresh_state_unavailable", "实时资金刷新失败；未使用本地缓存冒充当前状态。", new { refresh = CreateUnavailableOutcome(observationKey) });
            }
            asset = _trade.AssetDataCenter.Get(account);
            // On a hit, TryGetValue replaces observedAtMs with the last success time, so the
            // response and its expiry are dated to that older observation instead of now.
            if (!_lastSuccessfulObservationMs.TryGetValue(observationKey, out observedAtMs))
            {
                return CapabilityResult.Fail("state_cache_unattributed", "本地资金缓存缺少可验证的观测时间，拒绝返回。", new { refresh = CreateUnavailableOutcome(observationKey) });
            }
        }

        // Reached on the cache path when the data center has nothing for the account.
        if (asset == null)
        {
            return CapabilityResult.Fail("asset_unavailable", "未能获取账户资金信息");
        }

        // Risk ratio is margin as a percentage of equity, e.g. margin 30000 on equity 120000 gives
        // 25. A zero or negative balance reports 0 rather than dividing by it.
        var riskRatio = asset.CurrentBalance > 0 ? asset.Margin / asset.CurrentBalance * 100d : 0d;
        var summary = $"{account.AccountID} | 权益:{FormatNumber(asset.CurrentBalance, 2)} | 可用:{FormatNumber(asset.Available, 2)} | 保证金:{FormatNumber(asset.Margin, 2)} | 风险度:{FormatNumber(riskRatio, 2)}%";
        var refreshOutcome = CreateRefreshOutcome(originSucceeded, observedAtMs);
        var payload = new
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
            positionProfit = asset.DropIncome,
            marketValue = asset.MarketValue,
            riskRatio,
            currency = asset.Currency.ToString(),
            refresh = refreshOutcome
        };
        // The hash is taken while Revision is still empty. Setting it afterwards changes the same
        // object the payload references, so the returned payload shows a revision computed without
        // itself.
        refreshOutcome.Revision = ComputeRevision(payload);
        // Fresh data is declared valid for 5000 ms after the observation time.
        var metadata = CreateContextMetadata("portfolio.assets", account, originSucceeded, observedAtMs, refreshOutcome.Revision, 5000);
        return CapabilityResult.Ok(summary, payload, metadata);
    }

    /// <summary>
    /// Follows the same fresh-or-attributed-cache rules as the asset summary. Here the success time
    /// is checked before the cache is read, so a key with no recorded time never touches the data
    /// center.
    /// </summary>
    public async Task<CapabilityResult> GetPositionSummaryAsync(GetPositionSummaryCapabilityRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!TryGetTradeAccount(request.AccountId, out var account, out var errorMessage))
        {
            return CapabilityResult.Fail("trade_account_unavailable", errorMessage);
        }

        var observedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var positionResult = await _tradeCallerService.GetPositionInfo(account, true).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        var originSucceeded = !positionResult.IsError && positionResult.Data != null;
        var observationKey = BuildObservationKey("portfolio.positions", account);
        List<GalvaRia.Model.PositionInfo> positions;
        if (originSucceeded)
        {
            positions = positionResult.Data!;
            _lastSuccessfulObservationMs[observationKey] = observedAtMs;
        }
        else
        {
            if (!IsLastKnownAllowed(request.FreshnessMode))
            {
                return CapabilityResult.Fail("fresh_state_unavailable", "实时持仓刷新失败；未使用本地缓存冒充当前状态。", new { refresh = CreateUnavailableOutcome(observationKey) });
            }
            if (!_lastSuccessfulObservationMs.TryGetValue(observationKey, out observedAtMs))
            {
                return CapabilityResult.Fail("state_cache_unattributed", "本地持仓缓存缺少可验证的观测时间，拒绝返回。", new { refresh = CreateUnavailableOutcome(observationKey) });
            }
            positions = _trade.PositionDataCenter.Get(account);
        }
        // The symbol filter runs after the source is chosen and before totals are taken. The
        // count, total lots and floating profit therefore describe only the matching symbol.
        if (!string.IsNullOrWhiteSpace(request.Symbol))
        {
            positions = positions.Where(item => string.Equals(item.Symbol, request.Symbol, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // Rows are sorted by the size of floating profit, so a -500 loss is listed before a +200
        // gain. This result is not paged; every matching position is returned.
        var rows = positions
            .OrderByDescending(item => Math.Abs(item.DropIncomeFloat))
            .Select(item => new
            {
                accountId = item.BrokerAccount?.AccountID ?? account.AccountID,
                symbol = item.Symbol,
                exchange = item.Exchange.ToString(),
                posSide = item.PosSide.GetEnumDescription(),
                position = item.Position,
                frozen = item.Frozen,
                available = Math.Max(0, item.Position - item.Frozen),
                todayPosition = item.TodayPositon,
                todayEnable = item.TodayEnablePosition,
                holdAvgPrice = item.HoldAvgPrice,
                openAvgPrice = item.OpenAvgPrice,
                margin = item.Margin,
                marketValue = item.MarketValue,
                positionProfit = item.DropIncomeFloat,
                closeProfit = item.DropIncome,
                hedgeFlag = item.HedgeFlag.GetEnumDescription(),
                productClass = item.ProductClass.GetEnumDescription()
            })
            .ToArray();
        // Summed over the filtered list, so long and short lots add together into one total.
        var totalPosition = positions.Sum(item => item.Position);
        var totalFloatProfit = positions.Sum(item => item.DropIncomeFloat);
        var summary = $"{account.AccountID} 持仓{positions.Count}条 | 总手数:{totalPosition} | 浮盈:{FormatSigned(totalFloatProfit, 2)}";
        var refreshOutcome = CreateRefreshOutcome(originSucceeded, observedAtMs);
        var payload = new
        {
            accountId = account.AccountID,
            totalCount = positions.Count,
            totalPosition,
            totalFloatProfit,
            rows,
            refresh = refreshOutcome
        };
        refreshOutcome.Revision = ComputeRevision(payload);
        var metadata = CreateContextMetadata("portfolio.positions", account, originSucceeded, observedAtMs, refreshOutcome.Revision, 5000);
        return CapabilityResult.Ok(summary, payload, metadata);
    }

    /// <summary>
    /// Applies the same freshness rules to orders, then filters by symbol and status, and returns
    /// one page sorted newest first.
    /// </summary>
    public async Task<CapabilityResult> GetOrdersAsync(GetOrdersCapabilityRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!TryGetTradeAccount(request.AccountId, out var account, out var errorMessage))
        {
            return CapabilityResult.Fail("trade_account_unavailable", errorMessage);
        }

        var observedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var orderResult = await _tradeCallerService.GetOrderInfo(account).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        var originSucceeded = !orderResult.IsError && orderResult.Data != null;
        var observationKey = BuildObservationKey("trade.open_orders", account);
        List<GalvaRia.Model.OrderInfo> orders;
        if (originSucceeded)
        {
            orders = orderResult.Data!;
            _lastSuccessfulObservationMs[observationKey] = observedAtMs;
        }
        else
        {
            if (!IsLastKnownAllowed(request.FreshnessMode))
            {
                return CapabilityResult.Fail("fresh_state_unavailable", "实时委托刷新失败；未使用本地缓存冒充当前状态。", new { refresh = CreateUnavailableOutcome(observationKey) });
            }
            if (!_lastSuccessfulObservationMs.TryGetValue(observationKey, out observedAtMs))
            {
                return CapabilityResult.Fail("state_cache_unattributed", "本地委托缓存缺少可验证的观测时间，拒绝返回。", new { refresh = CreateUnavailableOutcome(observationKey) });
            }
            orders = _trade.OrderDataCenter.Get(account);
        }
        if (!string.IsNullOrWhiteSpace(request.Symbol))
        {
            orders = orders.Where(item => string.Equals(item.Symbol, request.Symbol, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // Counts, openCount and paging all use the list after both filters, not the raw list.
        orders = FilterOrdersByStatus(orders, request.Status).ToList();
        // Page is clamped to 1..10000 and size to 1..100. For example, page 3 with size 20 skips
        // 40 rows, and a requested size of 0 becomes 1.
        var page = Math.Clamp(request.Page, 1, 10000);
        var pageSize = Math.Clamp(request.PageSize, 1, 100);
        var skip = (page - 1) * pageSize;
        // The OrderID tie-break, compared as an ordinal string, gives orders with equal times a
        // fixed order, so consecutive pages neither repeat nor skip rows.
        var rows = orders
            .OrderByDescending(item => item.OrderTime)
            .ThenBy(item => Convert.ToString(item.OrderID, CultureInfo.InvariantCulture), StringComparer.Ordinal)
            .Skip(skip)
            .Take(pageSize)
            .Select(item => new
            {
                accountId = item.BrokerAccount?.AccountID ?? account.AccountID,
                orderId = item.OrderID,
                symbol = item.Symbol,
                exchange = item.Exchange.ToString(),
                side = item.OrderSide.GetEnumDescription(),
                offset = item.Offset.GetEnumDescription(),
                quantity = item.Quantity,
                filled = item.Filled,
                remaining = Math.Max(0, item.Quantity - item.Filled),
                price = item.Price,
                orderType = item.OrderType.GetEnumDescription(),
                status = item.Status.GetEnumDescription(),
                orderTime = item.OrderTime,
                note = item.Note
            })
            .ToArray();
        // The same has-more test drives the flag, the next_page hint and the next page number,
        // passed positionally. With 45 orders, page 2 of 20 ends at 40 < 45, so page 3 is offered.
        // Page 3 ends at 45, so nothing further is offered.
        var collection = new CapabilityCollectionInfo(orders.Count, rows.Length, skip + rows.Length < orders.Count, skip + rows.Length < orders.Count ? new[] { "next_page" } : Array.Empty<string>(), page, pageSize, skip + rows.Length < orders.Count ? page + 1 : null);
        // Counted over the whole filtered list, not the current page.
        var openCount = orders.Count(item => item.IsOpen());
        var summary = $"{account.AccountID} 委托{orders.Count}条 | 可撤/未完:{openCount}";
        var refreshOutcome = CreateRefreshOutcome(originSucceeded, observedAtMs);
        var payload = new
        {
            accountId = account.AccountID,
            totalCount = orders.Count,
            openCount,
            collection,
            rows,
            refresh = refreshOutcome
        };
        refreshOutcome.Revision = ComputeRevision(payload);
        var metadata = CreateContextMetadata("trade.open_orders", account, originSucceeded, observedAtMs, refreshOutcome.Revision, 5000);
        return CapabilityResult.Ok(summary, payload, metadata);
    }

    /// <summary>
    /// Unlike the other queries, this ignores freshness. A failed or null origin result silently
    /// falls back to the local transaction data center, and the result carries no refresh outcome,
    /// revision or context metadata.
    /// </summary>
    public async Task<CapabilityResult> GetTransactionsAsync(GetTransactionsCapabilityRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!TryGetTradeAccount(request.AccountId, out var account, out var errorMessage))
        {
            return CapabilityResult.Fail("trade_account_unavailable", errorMessage);
        }

        var transactionResult = await _tradeCallerService.GetTransactionInfo(account).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // When origin data is used it is the service's own list, and the symbol filter below
        // replaces it with a new list rather than changing it.
        var transactions = !transactionResult.IsError && transactionResult.Data != null
            ? transactionResult.Data
            : _trade.TransactionDataCenter.Get(account);
        if (!string.IsNullOrWhiteSpace(request.Symbol))
        {
            transactions = transactions.Where(item => string.Equals(item.Symbol, request.Symbol, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        var page = Math.Clamp(request.Page, 1, 10000);
        var pageSize = Math.Clamp(request.PageSize, 1, 100);
        var skip = (page - 1) * pageSize;
        var rows = transactions
            .OrderByDescending(item => item.ExecutionTime)
            .ThenBy(item => Convert.ToString(item.ExecutionID, CultureInfo.InvariantCulture), StringComparer.Ordinal)
            .Skip(skip)
            .Take(pageSize)
            .Select(item => new
            {
                accountId = item.BrokerAccount?.AccountID ?? account.AccountID,
                executionId = item.ExecutionID,
                orderId = item.OrderID,
                symbol = item.Symbol,
                exchange = item.Exchange.ToString(),
                side = item.OrderSide.GetEnumDescription(),
                offset = item.Offset.GetEnumDescription(),
                volume = item.Volume,
                price = item.Price,
                fee = item.Fee,
                closeProfit = item.CloseProfit,
                executionTime = item.ExecutionTime,
                hedgeFlag = item.HedgeFlag.GetEnumDescription()
            })
            .ToArray();
        var collection = new CapabilityCollectionInfo(transactions.Count, rows.Length, skip + rows.Length < transactions.Count, skip + rows.Length < transactions.Count ? new[] { "next_page" } : Array.Empty<string>(), page, pageSize, skip + rows.Length < transactions.Count ? page + 1 : null);
        // Totals cover every filtered transaction, not only the returned page.
        var totalVolume = transactions.Sum(item => item.Volume);
        var totalFee = transactions.Sum(item => item.Fee);
        var totalCloseProfit = transactions.Sum(item => item.CloseProfit);
        var summary = $"{account.AccountID} 成交{transactions.Count}条 | 成交量:{totalVolume} | 手续费:{FormatNumber(totalFee, 2)} | 平仓盈亏:{FormatSigned(totalCloseProfit, 2)}";
        return CapabilityResult.Ok(summary, new
        {
            accountId = account.AccountID,
            totalCount = transactions.Count,
            totalVolume,
            totalFee,
            totalCloseProfit,
            collection,
            rows
        });
    }

    /// <summary>
    /// Checks a draft order without placing it. The request is turned into an exchange contract,
    /// side, offset and hedge flag; the method then estimates margin for opens or checks closable
    /// quantity for closes. Any problem is added as a warning, and the result is still returned as
    /// Ok.
    /// </summary>
    public async Task<CapabilityResult> ValidateOrderAsync(ValidateOrderCapabilityRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!TryGetTradeAccount(request.AccountId, out var account, out var errorMessage))
        {
            return CapabilityResult.Fail("trade_account_unavailable", errorMessage);
        }

        var resolved = await _securityResolverPort.ResolveAsync(new SecurityResolveRequest(request.Keyword, request.Code, request.Market, true), cancellationToken).ConfigureAwait(false);
        if (!resolved.Success || GalvaRia.Model.Security.IsNullOrBad(resolved.Security))
        {
            return CapabilityResult.Fail("security_not_found", "没有找到可校验的目标合约");
        }

        // The resolved security is converted into a trading code. An IsBad conversion stops here
        // because neither the margin nor the position lookup can use it.
        var code = new Code_F(resolved.Security.Code.ToString(), resolved.Security.Market);
        if (code.IsBad)
        {
            return CapabilityResult.Fail("contract_invalid", "目标合约无法转换为交易合约");
        }

        // Unrecognised or missing text does not fail here; it falls back to Buy, Open and
        // Speculation.
        var side = ParseOrderSide(request.Side);
        var offset = ParseOffset(request.Offset);
        var hedgeFlag = ParseHedgeFlag(request.HedgeFlag);
        // A zero or negative quantity is treated as one lot.
        var quantity = Math.Max(1, request.Quantity);
        var price = request.Price;
        var warnings = new List<string>();
        // A price of zero or less means use the latest quote. If no quote arrives, price stays
        // non-positive and the margin step below is skipped, leaving only the warning.
        if (price <= 0)
        {
            price = await ResolveLatestPriceAsync(resolved.Security, cancellationToken).ConfigureAwait(false);
            if (price <= 0)
            {
                warnings.Add("未能获取有效最新价，保证金估算可能不可用。");
            }
        }

        GalvaRia.Model.AssetInfo? asset = null;
        // No freshness rules apply here: a failed live query falls back to cached funds. If both
        // are missing, available is 0 and the funds-shortfall check is skipped.
        var assetResult = await _tradeCallerService.GetAssestInfo(account).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (!assetResult.IsError)
        {
            asset = assetResult.Data;
        }
        asset ??= _trade.AssetDataCenter.Get(account);
        var available = asset?.Available ?? 0d;
        var estimatedMargin = 0d;
        // Margin is estimated only for opening orders with a usable price; for closes
        // estimatedMargin stays 0.
        if (offset == Offset.Open && price > 0)
        {
            estimatedMargin = await _marginService.GetMarginForSideAsync(account, code.InstrumentId, code.Exchange, price, quantity, side).ConfigureAwait(false);
            if (estimatedMargin <= 0)
            {
                warnings.Add("保证金估算返回 0，可能是交易柜台或合约资料暂不可用。");
            }
            else if (asset != null && estimatedMargin > available)
            {
                warnings.Add("可用资金不足以覆盖估算保证金。");
            }
        }

        var closableQuantity = 0;
        // Buying closes a short position and selling closes a long one. The closable amount comes
        // from cached positions only: each matching row adds position minus frozen, floored at 0.
        // Rows of 5/2 and 3/0 give 6, so a buy-close of 8 warns with 6.
        if (offset != Offset.Open)
        {
            var requiredSide = side == OrderSide.Buy ? PosSide.Short : PosSide.Long;
            closableQuantity = _trade.PositionDataCenter.Get(account)
                .Where(item => string.Equals(item.Symbol, code.InstrumentId, StringComparison.OrdinalIgnoreCase) && item.Exchange == code.Exchange && item.PosSide == requiredSide)
                .Sum(item => Math.Max(0, item.Position - item.Frozen));
            if (closableQuantity < quantity)
            {
                warnings.Add($"可平持仓不足，当前可平 {closableQuantity} 手。");
            }
        }

        // valid is true only when no warning was added on any path.
        var result = new
        {
            valid = warnings.Count == 0,
            warnings,
            accountId = account.AccountID,
            symbol = resolved.Security.Code.ToString(),
            market = resolved.Security.Market.ToString(),
            instrumentId = code.InstrumentId,
            exchange = code.Exchange.ToString(),
            side = side.GetEnumDescription(),
            offset = offset.GetEnumDescription(),
            quantity,
            price,
            estimatedMargin,
            available,
            closableQuantity,
            hedgeFlag = hedgeFlag.GetEnumDescription()
        };
        // The price is shown to four decimals; a price that could not be resolved appears as
        // 0.0000.
        return CapabilityResult.Ok($"{(warnings.Count == 0 ? "订单草稿校验通过" : "订单草稿存在风险")} | {code.InstrumentId} {side.GetEnumDescription()}{offset.GetEnumDescription()} {quantity}手 @ {FormatNumber(price, 4)}", result);
    }

    /// <summary>
    /// Requests a snapshot for this one security, built from its code and market text. It returns
    /// the first snapshot's latest price, or 0 when no snapshot comes back.
    /// </summary>
    private async Task<double> ResolveLatestPriceAsync(GalvaRia.Model.Security security, CancellationToken cancellationToken)
    {
        var quote = (await _marketRealtimeQuotePort.GetSnapshotsAsync([new MarketSecuritySnapshot(security, security.Code.ToString(), security.Market.ToString(), security.Code.ToString(), string.Empty, string.Empty, string.Empty, false, "")], cancellationToken).ConfigureAwait(false)).FirstOrDefault();
        return quote?.Latest ?? 0d;
    }

    /// <summary>
    /// An explicit id must match an account's AccountID or unique id, ignoring case. If it does
    /// not, the method fails without falling back to another account. A blank id uses the current
    /// account, otherwise the first listed one; a null account list is treated as empty.
    /// </summary>
    private bool TryGetTradeAccount(string accountId, out GalvaRia.Model.BrokerAccount? account, out string errorMessage)
    {
        account = null;
        var accounts = _trade.TradeCallerManagerService.GetAccounts() ?? [];
        if (!string.IsNullOrWhiteSpace(accountId))
        {
            account = accounts.FirstOrDefault(item => string.Equals(item?.AccountID, accountId, StringComparison.OrdinalIgnoreCase) || string.Equals(item?.GetUniqueAccountID(), accountId, StringComparison.OrdinalIgnoreCase));
            if (account == null)
            {
                errorMessage = "未找到指定交易账号";
                return false;
            }
        }
        else
        {
            account = _trade.TradeCallerManagerService.CurrentAccount ?? accounts.FirstOrDefault();
        }

        if (account == null)
        {
            errorMessage = "当前没有可用交易账号";
            return false;
        }

        errorMessage = string.Empty;
        return true;
    }

    /// <summary>
    /// A null status means all. Matching happens after trimming and lower-casing, which leaves the
    /// Chinese aliases unchanged. Any unrecognised value returns the orders unfiltered rather than
    /// failing. "filled" covers both partially and fully filled orders.
    /// </summary>
    private static IEnumerable<GalvaRia.Model.OrderInfo> FilterOrdersByStatus(IEnumerable<GalvaRia.Model.OrderInfo> orders, string? status)
    {
        var normalized = (status ?? "all").Trim().ToLowerInvariant();
        return normalized switch
        {
            "open" or "active" or "可撤" or "未完成" => orders.Where(item => item.IsOpen()),
            "已撤" or "cancelled" or "canceled" => orders.Where(item => item.Status == OrderStatus.Canceled),
            "filled" or "已成" or "成交" => orders.Where(item => item.Status == OrderStatus.PartialFilled || item.Status == OrderStatus.Filled),
            "failed" or "失败" or "拒绝" or "rejected" => orders.Where(item => item.Status == OrderStatus.Rejected),
            _ => orders
        };
    }

    /// <summary>
    /// Formats with a fixed number of decimals in invariant culture, e.g. 1234.5 with 2 gives
    /// "1234.50"; a null value gives "--".
    /// </summary>
    private static string FormatNumber(double? value, int decimals)
    {
        return value.HasValue ? value.Value.ToString($"F{decimals}", CultureInfo.InvariantCulture) : "--";
    }

    /// <summary>
    /// Always writes an explicit sign: -12.5 gives "-12.50", and zero gives "+0.00" because zero
    /// falls on the plus side.
    /// </summary>
    private static string FormatSigned(double? value, int decimals)
    {
        if (!value.HasValue)
        {
            return "--";
        }
        var formatted = Math.Abs(value.Value).ToString($"F{decimals}", CultureInfo.InvariantCulture);
        return value.Value >= 0 ? "+" + formatted : "-" + formatted;
    }

    /// <summary>
    /// Only the listed sell words give Sell; null, empty or any other text gives Buy.
    /// </summary>
    private static OrderSide ParseOrderSide(string? value)
    {
        var normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
        return normalized is "sell" or "short" or "卖" or "卖出" ? OrderSide.Sell : OrderSide.Buy;
    }

    /// <summary>
    /// Only the listed close words give a close offset; null, empty or any other text gives Open.
    /// </summary>
    private static Offset ParseOffset(string? value)
    {
        var normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
        return normalized switch
        {
            "close" or "平" or "平仓" => Offset.Close,
            "平今" or "closetoday" or "close_today" => Offset.CloseToday,
            "平昨" or "closeyesterday" or "close_yesterday" => Offset.CloseYesterday,
            _ => Offset.Open
        };
    }

    /// <summary>
    /// Only the listed words give arbitrage, hedge or market maker; null, empty or any other text
    /// gives Speculation.
    /// </summary>
    private static HedgeFlag ParseHedgeFlag(string? value)
    {
        var normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
        return normalized switch
        {
            "arbitrage" or "套利" => HedgeFlag.Arbitrage,
            "套保" or "hedge" => HedgeFlag.Hedge,
            "marketmaker" or "market_maker" or "做市商" => HedgeFlag.MarketMaker,
            _ => HedgeFlag.Speculation
        };
    }

    /// <summary>
    /// The value must equal the literal exactly apart from case; surrounding spaces do not match.
    /// </summary>
    private static bool IsLastKnownAllowed(string? freshnessMode)
    {
        return string.Equals(freshnessMode, "last_known_allowed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A NUL character separates the state kind from the account's unique id, so assets, positions
    /// and orders for one account keep separate success times.
    /// </summary>
    private static string BuildObservationKey(string stateKind, GalvaRia.Model.BrokerAccount account)
    {
        return stateKind + "\0" + account.GetUniqueAccountID();
    }

    /// <summary>
    /// OriginQueried is true on both paths because every caller queries origin before choosing the
    /// cache. On the cache path observedAtMs is already the last success time, so ObservedAt and
    /// LastSuccessfulSnapshotAt are equal.
    /// </summary>
    private static FinanceRefreshOutcome CreateRefreshOutcome(bool originSucceeded, long observedAtMs)
    {
        return new FinanceRefreshOutcome
        {
            Success = originSucceeded,
            OriginQueried = true,
            Source = originSucceeded ? "origin_query" : "local_cache",
            ObservedAt = observedAtMs,
            LastSuccessfulSnapshotAt = observedAtMs,
            Error = originSucceeded ? null : "origin_refresh_failed",
            Freshness = originSucceeded ? "fresh" : "stale"
        };
    }

    /// <summary>
    /// Used only for refusals. A missing key reads as 0 and is reported as a null last-success
    /// time; ObservedAt is null because no data is returned.
    /// </summary>
    private FinanceRefreshOutcome CreateUnavailableOutcome(string observationKey)
    {
        _lastSuccessfulObservationMs.TryGetValue(observationKey, out var lastSucceeded);
        return new FinanceRefreshOutcome
        {
            Success = false,
            OriginQueried = true,
            Source = "origin_query",
            ObservedAt = null,
            LastSuccessfulSnapshotAt = lastSucceeded > 0 ? lastSucceeded : null,
            Error = "origin_refresh_failed",
            Freshness = "stale"
        };
    }

    /// <summary>
    /// Fresh data expires liveMaxAgeMs after it was observed; cached data expires 30 minutes after
    /// its last success. Observed at 1,000,000 ms, fresh expires at 1,005,000 and cached at
    /// 2,800,000. If the last success is over 30 minutes old, ExpiresAtMs is already past.
    /// </summary>
    private static CapabilityContextMetadata CreateContextMetadata(string stateKind, GalvaRia.Model.BrokerAccount account, bool originSucceeded, long observedAtMs, string revision, long liveMaxAgeMs)
    {
        var expiresAtMs = originSucceeded
            ? observedAtMs + liveMaxAgeMs
            : observedAtMs + (long)TimeSpan.FromMinutes(30).TotalMilliseconds;
        return new CapabilityContextMetadata
        {
            StateKind = stateKind,
            ObservedAtMs = observedAtMs,
            Source = originSucceeded ? "origin_query" : "local_cache",
            Freshness = originSucceeded ? "fresh" : "stale",
            ExpiresAtMs = expiresAtMs,
            Revision = revision,
            ScopeKey = account.GetUniqueAccountID()
        };
    }

    /// <summary>
    /// Serializes the payload's runtime type to UTF-8 JSON, hashes it with SHA-256 and returns 64
    /// lower-case hex characters. The payload includes the observation time, so two fresh queries
    /// taken at different moments get different revisions even when the data is unchanged.
    /// </summary>
    private static string ComputeRevision(object payload)
    {
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(payload))).ToLowerInvariant();
    }


    /// <summary>
    /// Every member is init-only except Revision, which is set after the hash because the hash is
    /// computed while this object is part of the payload.
    /// </summary>
    private sealed class FinanceRefreshOutcome
    {
        public bool Success { get; init; }
        public bool OriginQueried { get; init; }
        public string Source { get; init; } = string.Empty;
        public string Freshness { get; init; } = string.Empty;
        public long? ObservedAt { get; init; }
        public long? LastSuccessfulSnapshotAt { get; init; }
        public string? Error { get; init; }
        public string Revision { get; set; } = string.Empty;
    }
}
