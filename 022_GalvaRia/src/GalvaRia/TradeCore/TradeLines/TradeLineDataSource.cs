/*
 * Builds and caches, per broker account, the price lines a chart draws: open orders, position
 * cost, running price-condition orders and stop orders. It serves those lines for one security,
 * with the current order preview added on demand. Every change event from the order, position,
 * condition, stop and login or connection services either rebuilds one account's whole list or
 * removes it. Changed is then raised with the distinct securities whose lines may differ. Rebuild
 * reads the services outside the lock and commits only if no newer Rebuild or Remove for that
 * account has started since, using a per-account version counter. Accounts marked disconnected are
 * skipped until a connect or login event clears them.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using GalvaRia.Interface.TradeLines;
using GalvaRia.Interface.Trade;
using GalvaRia.Interface.TradeConnect;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.TradeCore.TradeLines;

public sealed class TradeLineDataSource : ITradeLineDataSource, IDisposable {
    private readonly IOrderDataCenter _orders;
    private readonly IPositionDataCenter _positions;
    private readonly ITradeCallerManager _callers;
    private readonly ITradeOrderPreviewState _preview;
    private readonly ICondiOrderOpService? _conditions;
    private readonly IStopOrderOpService? _stopOrders;
    /// <summary>
    /// Guards _accountSnapshots, _disconnected, _accountVersions and _disposed. _positionStamps is
    /// a concurrent dictionary and is also written outside this lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by AccountKey. Each value is a read-only wrapper that is replaced whole on commit and
    /// never edited in place, so Get can copy rows under the lock.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<TradeLineSnapshot>> _accountSnapshots = new(StringComparer.Ordinal);
    /// <summary>
    /// Accounts for which Rebuild returns without work. A disconnect event or the reconnect
    /// service's list at construction adds them; a connect event or a login event with added=true
    /// removes them.
    /// </summary>
    private readonly HashSet<string> _disconnected = new(StringComparer.Ordinal);
    /// <summary>
    /// Incremented by each Rebuild start and each Remove. Entries are never deleted, so a commit
    /// check can always find the account's key.
    /// </summary>
    private readonly Dictionary<string, long> _accountVersions = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by a position line's instance key. It remembers when that line first appeared and when
    /// its quantity or average price last changed across rebuilds.
    /// </summary>
    private readonly ConcurrentDictionary<string, PositionStamp> _positionStamps = new(StringComparer.Ordinal);
    private bool _disposed;
    public TradeLineDataSource(
        IOrderDataCenter orders,
        IPositionDataCenter positions,
        ITradeCallerManager callers,
        ITradeOrderPreviewState preview,
        ITradeReconnectNotificationService reconnect,
        ICondiOrderOpService? conditions = null,
        IStopOrderOpService? stopOrders = null) {
        _orders = orders;
        _positions = positions;
        _callers = callers;
        _preview = preview;
        _conditions = conditions;
        _stopOrders = stopOrders;
        // The condition and stop services are optional; without them no condition or stop lines
        // are produced and no snapshot queries are sent.
        if (_conditions != null) {
            _conditions.OrdersChanged += OnConditionOrdersChanged;
            _conditions.SessionReady += OnConditionSessionReady;
        }
        if (_stopOrders != null) {
            _stopOrders.StopOrdersChanged += OnStopOrdersChanged;
            _stopOrders.TriggerPriceChanged += OnStopTriggerPriceChanged;
            _stopOrders.SessionReady += OnStopSessionReady;
        }

        _orders.OrderDataChanged += OnOrderChanged;
        _positions.PositionUpdatedNotify += OnPositionChanged;
        _positions.PositionProfitUpdated += OnPositionProfitChanged;
        _callers.AccountLoginChanged += OnAccountLoginChanged;
        _callers.OnConnected += OnConnected;
        _callers.OnDisConnected += OnDisconnected;
        _preview.Changed += OnPreviewChanged;

        // Disconnected labels are matched against AccountID alone, not the full AccountKey.
        // Matching accounts get no lines until a connect or login event. Every other caller is
        // rebuilt at once and gets pending condition and stop queries.
        HashSet<string> disconnectedLabels = reconnect.DisconnectedAccountLabels.ToHashSet(StringComparer.Ordinal);
        foreach (ITradeCaller caller in _callers.GetTradeCallers()) {
            if (disconnectedLabels.Contains(caller.BrokerAccount.AccountID)) {
                _disconnected.Add(AccountKey(caller.BrokerAccount));
            } else {
                Rebuild(caller.BrokerAccount);
                RequestConditionSnapshot(caller.BrokerAccount);
                RequestStopOrderSnapshot(caller.BrokerAccount);
            }
        }
    }
    /// <summary>
    /// Receives distinct security codes. It is raised outside the lock, on whatever thread raised
    /// the source event.
    /// </summary>
    public event Action<IReadOnlyCollection<string>>? Changed;

    /// <summary>
    /// Copies matching rows from every account under the lock. The preview line is appended after
    /// them, so it is always last.
    /// </summary>
    public IReadOnlyList<TradeLineSnapshot> Get(string security) {
        List<TradeLineSnapshot> lines = [];
        lock (_gate) {
            foreach (IReadOnlyList<TradeLineSnapshot> rows in _accountSnapshots.Values) {
                lines.AddRange(rows.Where(line =>
                    string.Equals(line.Security, security, StringComparison.Ordinal)));
            }
        }

        // The preview line has an empty account key, zero quantity and no profit value. Its
        // simulated flag comes from the caller manager's current account, not from any snapshot.
        TradeOrderPreview? preview = _preview.Current;
        if (preview != null && string.Equals(preview.Security, security, StringComparison.Ordinal)) {
            DateTime now = DateTime.Now;
            lines.Add(new TradeLineSnapshot(
                TradeLineKind.OrderPreview,
                preview.Security,
                preview.Price,
                "",
                0,
                "",
                null,
                InstanceKey: $"preview|{preview.OwnerId}|{preview.Security}",
                CreatedAt: now,
                ModifiedAt: now,
                IsSimulatedAccount: IsCurrentAccountSimulated()));
        }
        // Returns a new wrapper over a fresh list, so callers cannot change the cache.
        return new ReadOnlyCollection<TradeLineSnapshot>(lines);
    }

    /// <summary>
    /// Can be called more than once; only the first call unsubscribes. Once _disposed is set,
    /// Rebuild and the snapshot requests return early. Cached snapshots are left as they are.
    /// </summary>
    public void Dispose() {
        lock (_gate) {
            if (_disposed) {
                return;
            }

            _disposed = true;
        }

        _orders.OrderDataChanged -= OnOrderChanged;
        _positions.PositionUpdatedNotify -= OnPositionChanged;
        _positions.PositionProfitUpdated -= OnPositionProfitChanged;
        _callers.AccountLoginChanged -= OnAccountLoginChanged;
        _callers.OnConnected -= OnConnected;
        _callers.OnDisConnected -= OnDisconnected;
        _preview.Changed -= OnPreviewChanged;
        if (_conditions != null) {
            _conditions.OrdersChanged -= OnConditionOrdersChanged;
            _conditions.SessionReady -= OnConditionSessionReady;
        }
        if (_stopOrders != null) {
            _stopOrders.StopOrdersChanged -= OnStopOrdersChanged;
            _stopOrders.TriggerPriceChanged -= OnStopTriggerPriceChanged;
            _stopOrders.SessionReady -= OnStopSessionReady;
        }
    }

    private void OnConditionSessionReady(BrokerAccount account) => RequestConditionSnapshot(account);
    private void OnStopSessionReady(BrokerAccount account) => RequestStopOrderSnapshot(account);

    /// <summary>
    /// Checks disposal only before starting. The query runs without being awaited, and a query
    /// already running at disposal is not cancelled.
    /// </summary>
    private void RequestConditionSnapshot(BrokerAccount account) {
        if (_conditions == null || account == null) {
            return;
        }
        lock (_gate) {
            if (_disposed) {
                return;
            }
        }
        // The task is discarded; the async method catches and logs its own exceptions, so none go
        // unobserved.
        _ = RequestConditionSnapshotAsync(_conditions, account);
    }

    private void RequestStopOrderSnapshot(BrokerAccount account) {
        if (_stopOrders == null || account == null) {
            return;
        }
        lock (_gate) {
            if (_disposed) {
                return;
            }
        }
        _ = RequestStopOrderSnapshotAsync(_stopOrders, account);
    }

    /// <summary>
    /// Asks only for the Pending category. A failure is logged and not retried.
    /// </summary>
    private static async Task RequestConditionSnapshotAsync(ICondiOrderOpService conditions, BrokerAccount account) {
        try {
            await conditions.QueryAsync(account, ConditionListCategory.Pending).ConfigureAwait(false);
        } catch (Exception ex) {
            LogHelper.Trade.LogError($"[{nameof(TradeLineDataSource)}] 会话就绪后查询条件单失败：{ex}");
        }
    }

    private static async Task RequestStopOrderSnapshotAsync(IStopOrderOpService stopOrders, BrokerAccount account) {
        try {
            await stopOrders.QueryAsync(account, ConditionListCategory.Pending).ConfigureAwait(false);
        } catch (Exception ex) {
            LogHelper.Trade.LogError($"[{nameof(TradeLineDataSource)}] 会话就绪后查询损盈单失败：{ex}");
        }
    }

    /// <summary>
    /// These handlers ignore their payloads and rebuild the whole account, because a rebuild always
    /// reads fresh data from every service.
    /// </summary>
    private void OnOrderChanged(BrokerAccount account, OrderInfo _) => Rebuild(account);
    private void OnConditionOrdersChanged(BrokerAccount account) => Rebuild(account);
    private void OnStopOrdersChanged(BrokerAccount account) => Rebuild(account);
    private void OnStopTriggerPriceChanged(BrokerAccount account, string _, double __) => Rebuild(account);
    private void OnPositionChanged(BrokerAccount account, List<PositionInfo> _) => Rebuild(account);

    /// <summary>
    /// 行情推送：以持仓为准重建；若推送的持仓列表无账户归属，
    /// 则反查所有 caller 在该合约上是否持仓，命中者重建。
    /// </summary>
    private void OnPositionProfitChanged(string symbol, List<PositionInfo> positions) {
        if (positions == null || positions.Count == 0) {
            return;
        }

        // Accounts are collected in a set, so an account named by several positions is rebuilt
        // once, as far as BrokerAccount equality allows.
        HashSet<BrokerAccount> attributed = [];
        foreach (PositionInfo position in positions) {
            if (position?.BrokerAccount != null) {
                attributed.Add(position.BrokerAccount);
            }
        }

        if (attributed.Count > 0) {
            foreach (BrokerAccount account in attributed) {
                Rebuild(account);
            }

            return;
        }

        RebuildAccountsHolding(symbol);
    }

    /// <summary>推送未携带账户归属时，反查所有 caller 是否在该合约上有持仓并逐个重建。</summary>
    private void RebuildAccountsHolding(string symbol) {
        if (string.IsNullOrEmpty(symbol)) {
            return;
        }

        // Callers without an account or without a position list are skipped. Each matching account
        // is rebuilt in turn.
        foreach (ITradeCaller caller in _callers.GetTradeCallers()) {
            BrokerAccount? account = caller.BrokerAccount;
            if (account == null) {
                continue;
            }

            List<PositionInfo>? positions = _positions.Get(account);
            if (positions == null) {
                continue;
            }

            // The symbol comparison is ordinal and case-sensitive.
            bool holding = positions.Any(p =>
                string.Equals(p.Symbol, symbol, StringComparison.Ordinal));
            if (holding) {
                Rebuild(account);
            }
        }
    }

    /// <summary>
    /// Preview lines are never cached; they are built in Get, so the preview's securities are
    /// forwarded as they are.
    /// </summary>
    private void OnPreviewChanged(IReadOnlyCollection<string> securities)
        => Changed?.Invoke(securities);

    /// <summary>
    /// A logout only removes the snapshot and does not mark the account disconnected, so a later
    /// order or position event for it rebuilds it again.
    /// </summary>
    private void OnAccountLoginChanged(BrokerAccount account, bool added) {
        if (added) {
            lock (_gate) {
                _disconnected.Remove(AccountKey(account));
            }

            Rebuild(account);
            return;
        }

        Remove(account);
    }

    private void OnConnected(BrokerAccount account, string _) {
        lock (_gate) {
            _disconnected.Remove(AccountKey(account));
        }

        Rebuild(account);
    }

    /// <summary>
    /// The account is marked before Remove, so a Rebuild already gathering data fails its commit
    /// check, and later events skip it.
    /// </summary>
    private void OnDisconnected(BrokerAccount account, string _) {
        lock (_gate) {
            _disconnected.Add(AccountKey(account));
        }

        Remove(account);
    }

    /// <summary>
    /// Rebuilds the account from current service data. It then commits and notifies only if the
    /// account is still connected, the source is not disposed, and no newer Rebuild or Remove has
    /// bumped the version.
    /// </summary>
    private void Rebuild(BrokerAccount account) {
        if (account == null) {
            return;
        }

        string accountKey = AccountKey(account);
        long version;
        // The version is taken under the lock, but data is gathered without it, so two rebuilds
        // can run at once; only the one holding the latest version commits.
        lock (_gate) {
            if (_disposed || _disconnected.Contains(accountKey)) {
                return;
            }

            version = NextVersion(accountKey);
        }

        List<TradeLineSnapshot> rebuilt = [];
        bool isSimulatedAccount = IsSimulatedAccount(account);
        // Skips closed or fully filled orders, non-positive prices and blank symbols. Example:
        // Quantity 10, Filled 4 gives remaining 6; Math.Max keeps it from going negative.
        foreach (OrderInfo? order in _orders.Get(account) ?? []) {
            if (!IsOpenOrder(order) || order!.Price <= 0 || string.IsNullOrWhiteSpace(order.Symbol)) {
                continue;
            }
            int remaining = Math.Max(0, order.Quantity - order.Filled);
            // Every close order becomes ClosePending whatever its side. The text still tells the
            // sides apart: a buy that closes is closing a short.
            bool isClose = order.Offset == Offset.Close;
            TradeLineKind kind = isClose
                ? TradeLineKind.ClosePending
                : order.OrderSide == OrderSide.Buy ? TradeLineKind.BuyPending : TradeLineKind.SellPending;
            string direction = !isClose
                ? order.OrderSide == OrderSide.Buy ? "开多" : "开空"
                : order.OrderSide == OrderSide.Buy ? "平空" : "平多";
            // An unset OrderTime falls back to the current time, so that line's times move on each
            // rebuild.
            DateTime createdAt = order.OrderTime == default ? DateTime.Now : order.OrderTime;
            string instanceKey = $"order|{accountKey}|{order.OrderID}|{order.Symbol}|{kind}";
            rebuilt.Add(new TradeLineSnapshot(
                kind, order.Symbol, order.Price, accountKey, remaining, direction, null,
                instanceKey, createdAt, createdAt, isSimulatedAccount));
        }

        // Positions with non-positive average price or a blank symbol produce no line.
        foreach (PositionInfo? position in _positions.Get(account) ?? []) {
            if (position!.OpenAvgPrice <= 0 || string.IsNullOrWhiteSpace(position.Symbol)) {
                continue;
            }

            string direction = position.PosSide == PosSide.Long
                ? "多"
                : position.PosSide == PosSide.Short ? "空" : "净";
            string instanceKey =
                $"position|{accountKey}|{position.Symbol}|{position.PosSide}|{position.HedgeFlag}";
            // The signature covers only quantity and average price, in invariant format with up to
            // 8 decimals. Example: 3 lots at 4012.5 gives "3|4012.5". Profit-only updates
            // therefore leave ModifiedAt unchanged.
            string signature =
                $"{position.Position}|{position.OpenAvgPrice.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture)}";
            (DateTime createdAt, DateTime modifiedAt) = ResolvePositionStamp(instanceKey, signature);
            rebuilt.Add(new TradeLineSnapshot(
                TradeLineKind.PositionCost,
                position.Symbol,
                position.OpenAvgPrice,
                accountKey,
                position.Position,
                direction,
                position.DropIncomeFloat,
                InstanceKey: instanceKey,
                CreatedAt: createdAt,
                ModifiedAt: modifiedAt,
                IsSimulatedAccount: isSimulatedAccount));
        }

        // The final order of lines is orders, positions, condition orders, then stop orders.
        AppendConditionLines(account, accountKey, isSimulatedAccount, rebuilt);
        AppendStopOrderLines(account, accountKey, isSimulatedAccount, rebuilt);

        string[] changed;
        lock (_gate) {
            // A version mismatch means a newer Rebuild or a Remove started after this one, so this
            // result is dropped and no event is raised.
            if (_disposed || _disconnected.Contains(accountKey) || _accountVersions[accountKey] != version) {
                return;
            }

            // Both old and new securities are reported, so a security whose last line vanished is
            // notified too. Example: old {A,B} and new {B,C} gives A, B, C.
            IEnumerable<string> oldSecurities = _accountSnapshots.TryGetValue(accountKey, out IReadOnlyList<TradeLineSnapshot>? oldLines)
                ? oldLines.Select(line => line.Security)
                : [];
            changed = oldSecurities
                .Concat(rebuilt.Select(line => line.Security))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            _accountSnapshots[accountKey] = new ReadOnlyCollection<TradeLineSnapshot>(rebuilt);
            // Pruning runs only on a successful commit, so a dropped rebuild leaves stamps from
            // the last commit in place.
            PrunePositionStamps(accountKey, rebuilt);
        }
        // An account that had and still has no lines raises no event.
        if (changed.Length > 0) {
            Changed?.Invoke(changed);
        }
    }

    private void AppendConditionLines(BrokerAccount account, string accountKey, bool isSimulatedAccount, List<TradeLineSnapshot> rebuilt) {
        if (_conditions == null) {
            return;
        }

        // Keeps only running orders with a symbol whose condition is price-based and yields a
        // positive price.
        foreach (CondiOrderInfo? order in _conditions.GetOrders(account) ?? Array.Empty<CondiOrderInfo>()) {
            if (order == null || order.Status != ConditionStatus.Running
                || string.IsNullOrWhiteSpace(order.Symbol) || !TryResolveConditionPrice(order, out double price)) {
                continue;
            }

            TradeLineKind kind = ResolveConditionKind(order);
            string instanceKey = $"condition|{accountKey}|{order.OrderNo}|{order.Symbol}|{kind}";
            (DateTime createdAt, DateTime modifiedAt) = ResolveStamps(order.InsertTime, order.ModifyTime);
            rebuilt.Add(new TradeLineSnapshot(
                kind,
                order.Symbol,
                price,
                accountKey,
                order.Volume,
                ConditionDirectionText(order),
                null,
                InstanceKey: instanceKey,
                CreatedAt: createdAt,
                ModifiedAt: modifiedAt,
                IsSimulatedAccount: isSimulatedAccount,
                TriggerRising: order.Condition.IsGreaterOrEqual,
                ExecutionStyleText: order.OrderType.GetEnumDescription(),
                ActionText: HoverActionText(order.IsReverse, order.Offset, order.Side)));
        }
    }

    /// <summary>
    /// Skips OCO stops, stops that are not running, non-positive trigger prices and blank symbols.
    /// </summary>
    private void AppendStopOrderLines(BrokerAccount account, string accountKey, bool isSimulatedAccount, List<TradeLineSnapshot> rebuilt) {
        if (_stopOrders == null) {
            return;
        }

        // 多合约组止盈/止损单合一：同方向同触发价的合约组合并为一行，数量相加
        Dictionary<string, MergedStopLine> merged = new(StringComparer.Ordinal);
        List<string> orderedKeys = [];
        foreach (StopOrderInfo? stop in _stopOrders.GetStopOrders(account) ?? Array.Empty<StopOrderInfo>()) {
            if (stop == null || stop.Status != ConditionStatus.Running || stop.StopType == StopType.Oco
                || stop.TriggerPrice <= 0 || string.IsNullOrWhiteSpace(stop.Symbol)) {
                continue;
            }

            TradeLineKind kind = ResolveStopKind(stop);
            // Stops that match on symbol, offset, side, kind, formatted trigger price and order
            // type merge. Example: two running sell take-profits at 3500 with volumes 2 and 3
            // become one line of volume 5. It keeps the first stop's id and times.
            string mergeKey =
                $"{stop.Symbol}|{stop.Offset}|{stop.Side}|{kind}|{stop.TriggerPrice.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture)}|{stop.OrderType}";
            if (merged.TryGetValue(mergeKey, out MergedStopLine existing)) {
                merged[mergeKey] = existing with { Volume = existing.Volume + stop.Volume };
                continue;
            }

            (DateTime createdAt, DateTime modifiedAt) = ResolveStamps(stop.CreateTime, stop.ModifyTime);
            merged[mergeKey] = new MergedStopLine(stop.StopId, stop.Symbol, stop.TriggerPrice, stop.Volume, kind, createdAt, modifiedAt, stop.Side, stop.OrderType);
            // Keeps first-seen order, because the output is built by walking this list and not the
            // dictionary.
            orderedKeys.Add(mergeKey);
        }

        foreach (string mergeKey in orderedKeys) {
            MergedStopLine stop = merged[mergeKey];
            string instanceKey = $"stoporder|{accountKey}|{stop.StopId}|{stop.Security}|{stop.Kind}";
            // True for a sell stop-loss and a buy take-profit, false for a buy stop-loss and a
            // sell take-profit. TriggerRising is its negation, so a sell stop-loss triggers
            // falling and a sell take-profit triggers rising.
            bool useLongDir = (stop.Side == OrderSide.Sell) == (stop.Kind == TradeLineKind.StopLoss);
            rebuilt.Add(new TradeLineSnapshot(
                stop.Kind,
                stop.Security,
                stop.Price,
                accountKey,
                stop.Volume,
                StopDirectionText(stop.Kind),
                null,
                InstanceKey: instanceKey,
                CreatedAt: stop.CreatedAt,
                ModifiedAt: stop.ModifiedAt,
                IsSimulatedAccount: isSimulatedAccount,
                TriggerRising: !useLongDir,
                ExecutionStyleText: stop.OrderType.GetEnumDescription(),
                ActionText: HoverActionText(false, Offset.Close, stop.Side)));
        }
    }

    /// <summary>
    /// Reverse takes precedence. Any offset other than Open counts as a close; only opening orders
    /// are split by side.
    /// </summary>
    private static TradeLineKind ResolveConditionKind(CondiOrderInfo order) =>
        order.IsReverse ? TradeLineKind.ReverseCondition
            : order.Offset != Offset.Open ? TradeLineKind.CloseCondition
            : order.Side == OrderSide.Buy ? TradeLineKind.BuyCondition : TradeLineKind.SellCondition;

    private static TradeLineKind ResolveStopKind(StopOrderInfo stop) =>
        stop.StopType == StopType.StopProfit ? TradeLineKind.TakeProfit : TradeLineKind.StopLoss;

    /// <summary>
    /// Uses the same mapping as open orders in Rebuild: a closing buy is shown as closing a short,
    /// and a closing sell as closing a long.
    /// </summary>
    private static string ConditionDirectionText(CondiOrderInfo order) {
        if (order.IsReverse) {
            return order.Side == OrderSide.Buy ? "反多" : "反空";
        }

        return order.Offset == Offset.Open
            ? order.Side == OrderSide.Buy ? "开多" : "开空"
            : order.Side == OrderSide.Buy ? "平空" : "平多";
    }

    private static string StopDirectionText(TradeLineKind kind) =>
        kind == TradeLineKind.TakeProfit ? "止盈" : "止损";

    /// <summary>
    /// Reverse wins over offset and side. Stop lines always pass Close, so they show only the two
    /// closing actions.
    /// </summary>
    private static string HoverActionText(bool isReverse, Offset offset, OrderSide side) {
        if (isReverse) {
            return "反手";
        }

        bool buy = side == OrderSide.Buy;
        bool open = offset == Offset.Open;
        return buy ? (open ? "买开" : "买平") : open ? "卖开" : "卖平";
    }

    private static bool TryResolveConditionPrice(CondiOrderInfo order, out double price) {
        price = 0;
        ConditionDraft draft = order.Condition;
        return draft != null
            && draft.Type == ConditionType.Price
            && TryParseComparedPrice(draft.Value, out price);
    }

    /// <summary>
    /// Skips leading non-digit characters such as a comparison operator. Example: "&gt;=3500.5"
    /// starts at '3' and parses 3500.5. The rest must parse under invariant culture and be
    /// positive.
    /// </summary>
    private static bool TryParseComparedPrice(string value, out double price) {
        price = 0;
        if (string.IsNullOrWhiteSpace(value)) {
            return false;
        }

        int start = 0;
        while (start < value.Length && !char.IsDigit(value[start])) {
            start++;
        }

        return start < value.Length
            && double.TryParse(value.AsSpan(start), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out price)
            && price > 0;
    }

    /// <summary>条件/损盈单无持久身份：创建取挂单时间（缺失退当前时刻），修改取状态时间（缺失退创建时间）。</summary>
    private static (DateTime CreatedAt, DateTime ModifiedAt) ResolveStamps(string? createTime, string? modifyTime) {
        // Parses with the current culture. A null or unparsable time falls back as described
        // above, so such lines get fresh times on each rebuild.
        DateTime created = DateTime.TryParse(createTime, out DateTime c) ? c : DateTime.Now;
        DateTime modified = DateTime.TryParse(modifyTime, out DateTime m) ? m : created;
        return (created, modified);
    }

    /// <summary>成交持仓线：首次出现记录当前时刻，仓位/均价变化则修改时间前移，否则保持不动。</summary>
    private (DateTime CreatedAt, DateTime ModifiedAt) ResolvePositionStamp(string instanceKey, string signature) {
        // A new key gets now for both times. A same signature returns the stored stamp unchanged.
        // A changed signature keeps CreatedAt and sets ModifiedAt to now.
        DateTime now = DateTime.Now;
        PositionStamp stamp = _positionStamps.AddOrUpdate(
            instanceKey,
            _ => new PositionStamp(now, now, signature),
            (_, existing) => string.Equals(existing.Signature, signature, StringComparison.Ordinal)
                ? existing
                : new PositionStamp(existing.CreatedAt, now, signature));
        return (stamp.CreatedAt, stamp.ModifiedAt);
    }

    /// <summary>清理本账户已不再出现的成交持仓戳。</summary>
    private void PrunePositionStamps(string accountKey, List<TradeLineSnapshot> rebuilt) {
        if (_positionStamps.IsEmpty) {
            return;
        }

        // The trailing separator keeps one account's prefix from matching an account key that
        // merely starts with the same text.
        string keyPrefix = $"position|{accountKey}|";
        HashSet<string> current = new(StringComparer.Ordinal);
        foreach (TradeLineSnapshot line in rebuilt) {
            if (line.Kind == TradeLineKind.PositionCost) {
                current.Add(line.InstanceKey);
            }
        }

        // Removing from a ConcurrentDictionary while enumerating its keys is allowed and does not
        // throw.
        foreach (string key in _positionStamps.Keys) {
            if (key.StartsWith(keyPrefix, StringComparison.Ordinal) && !current.Contains(key)) {
                _positionStamps.TryRemove(key, out _);
            }
        }
    }

    /// <summary>
    /// Bumps the version even when no snapshot exists, so any Rebuild in progress for the account
    /// is dropped. Position stamps are not pruned here, so a later rebuild keeps their times unless
    /// the signature changed.
    /// </summary>
    private void Remove(BrokerAccount account) {
        string[] changed = [];
        lock (_gate) {
            _ = NextVersion(AccountKey(account));
            if (_accountSnapshots.Remove(AccountKey(account), out IReadOnlyList<TradeLineSnapshot>? old)) {
                changed = old.Select(line => line.Security).Distinct(StringComparer.Ordinal).ToArray();
            }
        }

        if (changed.Length > 0) {
            Changed?.Invoke(changed);
        }
    }

    /// <summary>
    /// Requires the order to report itself open and to have an unfilled quantity left.
    /// </summary>
    private static bool IsOpenOrder(OrderInfo? order)
        => order != null && order.IsOpen() && order.Quantity > order.Filled;

    /// <summary>
    /// The first version for an account is 1, and each call adds one; counters are never reset.
    /// </summary>
    private long NextVersion(string accountKey) {
        long value = _accountVersions.TryGetValue(accountKey, out long previous) ? previous + 1 : 1;
        _accountVersions[accountKey] = value;
        return value;
    }

    /// <summary>
    /// Returns false when there is no current account.
    /// </summary>
    private bool IsCurrentAccountSimulated() {
        BrokerAccount? account = _callers.CurrentAccount;
        return account != null && IsSimulatedAccount(account);
    }
    private bool IsSimulatedAccount(BrokerAccount account)
        => _callers.GetCounterType(account) == CounterType.Simulation;

    private readonly record struct PositionStamp(DateTime CreatedAt, DateTime ModifiedAt, string Signature);
    private readonly record struct MergedStopLine(string StopId, string Security, double Price, int Volume, TradeLineKind Kind, DateTime CreatedAt, DateTime ModifiedAt, OrderSide Side, OrderType OrderType);

    /// <summary>
    /// Joins company, counter and account ids with '|'. The result is the cache key, the line's
    /// account text and part of every order, position, condition and stop instance key.
    /// </summary>
    internal static string AccountKey(BrokerAccount account)
        => $"{account.CompanyID}|{account.CounterID}|{account.AccountID}";
}
