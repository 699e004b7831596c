/*
 * Keeps, for each logged-in trading account, a cached list of chart line snapshots built from its
 * active orders, open positions, triggering condition orders and stop orders, and serves them per
 * security together with an optional order-preview line. Account, order, position, preview and
 * condition/stop service events all funnel into Refresh or Clear, which rebuild or drop one
 * account's rows and raise Changed with the affected securities. A per-account version counter,
 * taken before rows are built and rechecked before they are stored, keeps a slower rebuild from
 * overwriting newer results. Disconnected accounts are suspended so no rebuild stores rows for
 * them until they reconnect or log in again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using GalvaRia.Interface.Trade;
using GalvaRia.Interface.TradeConnect;
using GalvaRia.Interface.TradeLines;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.TradeCore.TradeLines;

/// <summary>基于交易账户数据的委托/持仓线投影。</summary>
public sealed class TradeLineDataSource : ITradeLineDataSource, IDisposable
{
    private readonly IOrderDataCenter _orders;
    private readonly IPositionDataCenter _positions;
    private readonly ITradeCallerManager _callers;
    private readonly ITradeOrderPreviewState _preview;
    private readonly ICondiOrderOpService _conditions;
    private readonly IStopOrderOpService _stopOrders;
    private readonly object _gate = new();
    /// <summary>
    /// Cached rows keyed by AccountKey; each rebuild replaces an account's whole list, and it is
    /// read and written only under _gate.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<TradeLineSnapshot>> _rowsByOwner = new(StringComparer.Ordinal);
    /// <summary>
    /// Accounts whose rebuilds are ignored; filled by a disconnect or, at construction, by the
    /// reconnect service's disconnected list, and emptied by a connect or login.
    /// </summary>
    private readonly HashSet<string> _suspendedOwners = new(StringComparer.Ordinal);
    /// <summary>
    /// Latest rebuild token per account. Refresh and Clear both bump it, so any rebuild started
    /// before the bump is discarded when it tries to commit.
    /// </summary>
    private readonly Dictionary<string, long> _versions = new(StringComparer.Ordinal);
    private bool _disposed;
    /// <summary>
    /// First-seen and last-changed times for each position line, kept across rebuilds. The map is
    /// concurrent because StampPosition writes to it outside _gate.
    /// </summary>
    private readonly ConcurrentDictionary<string, TradeLineDataSource.PositionStamp> _positionStamps = new(StringComparer.Ordinal);

    public TradeLineDataSource(
        IOrderDataCenter orders,
        IPositionDataCenter positions,
        ITradeCallerManager callers,
        ITradeOrderPreviewState preview,
        ITradeReconnectNotificationService reconnect,
        ICondiOrderOpService? conditions = null,
        IStopOrderOpService? stopOrders = null)
    {
        _orders = orders;
        _positions = positions;
        _callers = callers;
        _preview = preview;
        _conditions = conditions;
        _stopOrders = stopOrders;
        if (_conditions is not null)
        {
            _conditions.OrdersChanged += OnConditionOrdersChanged;
            _conditions.SessionReady += OnConditionSessionReady;
        }
        if (_stopOrders is not null)
        {
            _stopOrders.StopOrdersChanged += OnStopOrdersChanged;
            _stopOrders.TriggerPriceChanged += OnStopTriggerPriceChanged;
            _stopOrders.SessionReady += OnStopSessionReady;
        }

        _orders.OrderDataChanged += OnOrderDataChanged;
        _positions.PositionUpdatedNotify += OnPositionUpdated;
        _positions.PositionProfitUpdated += OnPositionProfitUpdated;
        _callers.AccountLoginChanged += OnAccountLoginChanged;
        _callers.OnConnected += OnCallerConnected;
        _callers.OnDisConnected += OnCallerDisconnected;
        _preview.Changed += OnPreviewChanged;
        // The reconnect service reports bare account IDs, so the match below uses AccountID while
        // the suspended set stores the full AccountKey.
        var disconnected = reconnect.DisconnectedAccountLabels.ToHashSet(StringComparer.Ordinal);
        foreach (var caller in _callers.GetTradeCallers())
        {
            if (disconnected.Contains(caller.BrokerAccount.AccountID))
            {
                _suspendedOwners.Add(AccountKey(caller.BrokerAccount));
                continue;
            }

            // Subscriptions are made before this seeding pass, so an event arriving meanwhile only
            // triggers another rebuild, and the version check keeps the newest result.
            Refresh(caller.BrokerAccount);
            QueryConditionOrders(caller.BrokerAccount);
            QueryStopOrders(caller.BrokerAccount);
        }
    }

    public event Action<IReadOnlyCollection<string>>? Changed;

    /// <summary>
    /// Filters the cached rows under the lock, then appends the preview outside it; the returned
    /// list is a new copy, so callers never see a cached list change.
    /// </summary>
    public IReadOnlyList<TradeLineSnapshot> Get(string security)
    {
        var result = new List<TradeLineSnapshot>();
        lock (_gate)
        {
            foreach (var rows in _rowsByOwner.Values)
            {
                result.AddRange(rows.Where(row => string.Equals(row.Security, security, StringComparison.Ordinal)));
            }
        }

        var preview = _preview.Current;
        if (preview != null && string.Equals(preview.Security, security, StringComparison.Ordinal))
        {
            var now = DateTime.Now;
            // The preview line has an empty owner, zero quantity and a per-call timestamp; its
            // counter flag comes from the current account, not from the preview's owner.
            result.Add(new TradeLineSnapshot(TradeLineKind.Entry, preview.Security, preview.Price, "", 0, "", null, $"preview|{preview.OwnerId}|{preview.Security}", now, now, CurrentAccountUsesFuYa()));
        }

        return new ReadOnlyCollection<TradeLineSnapshot>(result);
    }

    public void Dispose()
    {
        // Only the flag is set under the lock, so a second Dispose returns early and handlers are
        // detached once. Cached rows are kept, but Refresh and the query helpers stop working once
        // the flag is set.
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        _orders.OrderDataChanged -= OnOrderDataChanged;
        _positions.PositionUpdatedNotify -= OnPositionUpdated;
        _positions.PositionProfitUpdated -= OnPositionProfitUpdated;
        _callers.AccountLoginChanged -= OnAccountLoginChanged;
        _callers.OnConnected -= OnCallerConnected;
        _callers.OnDisConnected -= OnCallerDisconnected;
        _preview.Changed -= OnPreviewChanged;
        if (_conditions is not null)
        {
            _conditions.OrdersChanged -= OnConditionOrdersChanged;
            _conditions.SessionReady -= OnConditionSessionReady;
        }
        if (_stopOrders is not null)
        {
            _stopOrders.StopOrdersChanged -= OnStopOrdersChanged;
            _stopOrders.TriggerPriceChanged -= OnStopTriggerPriceChanged;
            _stopOrders.SessionReady -= OnStopSessionReady;
        }
    }

    private void OnConditionSessionReady(BrokerAccount account)
    {
        QueryConditionOrders(account);
    }

    private void OnStopSessionReady(BrokerAccount account)
    {
        QueryStopOrders(account);
    }


    private void QueryConditionOrders(BrokerAccount account)
    {
        if (_conditions is null || account == null) return;
        lock (_gate) { if (_disposed) return; }
        // The task is discarded; QueryConditionOrdersAsync catches and logs every failure, so none
        // goes unobserved.
        _ = QueryConditionOrdersAsync(_conditions, account);
    }

    private void QueryStopOrders(BrokerAccount account)
    {
        if (_stopOrders is null || account == null) return;
        lock (_gate) { if (_disposed) return; }
        _ = QueryStopOrdersAsync(_stopOrders, account);
    }

    private static async Task QueryConditionOrdersAsync(ICondiOrderOpService op, BrokerAccount account)
    {
        try
        {
            await op.QueryAsync(account).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("[TradeLineDataSource] 会话就绪后查询条件单失败：" + ex);
        }
    }

    private static async Task QueryStopOrdersAsync(IStopOrderOpService op, BrokerAccount account)
    {
        try
        {
            await op.QueryAsync(account).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("[TradeLineDataSource] 会话就绪后查询损盈单失败：" + ex);
        }
    }

    /// <summary>
    /// The changed order itself is ignored; the whole account is rebuilt from the order data
    /// center.
    /// </summary>
    private void OnOrderDataChanged(BrokerAccount account, OrderInfo order) => Refresh(account);

    private void OnConditionOrdersChanged(BrokerAccount account) => Refresh(account);

    private void OnStopOrdersChanged(BrokerAccount account) => Refresh(account);

    private void OnStopTriggerPriceChanged(BrokerAccount account, string security, double price) => Refresh(account);

    private void OnPositionUpdated(BrokerAccount account, List<PositionInfo> positions) => Refresh(account);

    /// <summary>
    /// Profit updates may carry positions without an account. Each distinct account found (by
    /// BrokerAccount's own equality) is rebuilt once; only when none is found are accounts holding
    /// the symbol searched.
    /// </summary>
    private void OnPositionProfitUpdated(string symbol, List<PositionInfo> positions)
    {
        if (positions == null || positions.Count == 0)
        {
            return;
        }

        var refreshed = new HashSet<BrokerAccount>();
        foreach (var position in positions)
        {
            if (position?.BrokerAccount != null)
            {
                refreshed.Add(position.BrokerAccount);
            }
        }

        if (refreshed.Count > 0)
        {
            foreach (var account in refreshed)
            {
                Refresh(account);
            }
            return;
        }

        RefreshBySymbol(symbol);
    }

    /// <summary>
    /// Rebuilds every account whose current positions include this symbol, compared ordinally;
    /// accounts without one are left untouched.
    /// </summary>
    private void RefreshBySymbol(string symbol)
    {
        if (string.IsNullOrEmpty(symbol))
        {
            return;
        }

        foreach (var caller in _callers.GetTradeCallers())
        {
            var account = caller.BrokerAccount;
            if (account == null)
            {
                continue;
            }
            var positions = _positions.Get(account);
            if (positions != null && positions.Any(position => string.Equals(position.Symbol, symbol, StringComparison.Ordinal)))
            {
                Refresh(account);
            }
        }
    }

    /// <summary>
    /// Only the preview changed, so Changed is raised directly with the given securities and no
    /// cached rows are rebuilt.
    /// </summary>
    private void OnPreviewChanged(IReadOnlyCollection<string> securities) => Changed?.Invoke(securities);

    private void OnAccountLoginChanged(BrokerAccount account, bool login)
    {
        if (login)
        {
            lock (_gate)
            {
                // A login lifts suspension before the rebuild; otherwise Refresh would return at
                // once for an account suspended by an earlier disconnect.
                _suspendedOwners.Remove(AccountKey(account));
            }
            Refresh(account);
            return;
        }
        // Logout drops the rows but does not suspend the account, unlike a disconnect.
        Clear(account);
    }

    private void OnCallerConnected(BrokerAccount account, string accountId)
    {
        lock (_gate)
        {
            _suspendedOwners.Remove(AccountKey(account));
        }
        Refresh(account);
    }

    private void OnCallerDisconnected(BrokerAccount account, string accountId)
    {
        lock (_gate)
        {
            _suspendedOwners.Add(AccountKey(account));
        }
        Clear(account);
    }

    /// <summary>
    /// Rebuilds one account's rows in four steps: claim a version token under the lock, build rows
    /// outside it from orders, positions, condition orders and stop orders, then commit under the
    /// lock only if the account is still active and the token is unchanged. Changed is raised after
    /// the lock is released.
    /// </summary>
    private void Refresh(BrokerAccount account)
    {
        if (account == null)
        {
            return;
        }

        var owner = AccountKey(account);
        long token;
        List<TradeLineSnapshot> rows;
        bool now;
        IReadOnlyCollection<string> securities;
        lock (_gate)
        {
            if (_disposed || _suspendedOwners.Contains(owner))
            {
                return;
            }

            token = NextVersion(owner);
        }

        rows = new List<TradeLineSnapshot>();
        // Despite its name, this flag records whether the account uses the FuYa counter; it is
        // passed into every snapshot of this rebuild.
        now = UsesFuYaCounter(account);
        foreach (var order in _orders.Get(account) ?? new List<OrderInfo>())
        {
            if (!IsActive(order) || order.Price <= 0 || string.IsNullOrWhiteSpace(order.Symbol))
            {
                continue;
            }
            // Remaining quantity, clamped at zero: 10 ordered with 4 filled gives a 6-lot line.
            var quantity = Math.Max(0, order.Quantity - order.Filled);
            var open = order.Offset == Offset.Open;
            // Any non-open offset becomes a Close line; open orders split into Long or Short by
            // side. The label matches: a long-side close is labelled as closing a short.
            var kind = !open ? TradeLineKind.Close : order.OrderSide == OrderSide.Long ? TradeLineKind.Long : TradeLineKind.Short;
            var side = open ? order.OrderSide == OrderSide.Long ? "开多" : "开空" : order.OrderSide == OrderSide.Long ? "平空" : "平多";
            // Orders without a time get the rebuild time, so their timestamp moves on every
            // rebuild.
            var createdAt = order.OrderTime == default ? DateTime.Now : order.OrderTime;
            rows.Add(new TradeLineSnapshot(kind, order.Symbol, order.Price, owner, quantity, side, null, $"order|{owner}|{order.OrderID}|{order.Symbol}|{kind}", createdAt, createdAt, now));
        }

        foreach (var position in _positions.Get(account) ?? new List<PositionInfo>())
        {
            if (position.OpenAvgPrice <= 0 || string.IsNullOrWhiteSpace(position.Symbol))
            {
                continue;
            }
            var side = position.PosSide == PosSide.Long ? "多" : position.PosSide == PosSide.Short ? "空" : "净";
            // The key includes side and hedge flag, so long and short holdings of one symbol form
            // separate lines and separate stamps.
            var instanceKey = $"position|{owner}|{position.Symbol}|{position.PosSide}|{position.HedgeFlag}";
            // Signature of quantity and average price, formatted invariantly with up to eight
            // decimals: 2 lots at 100.5 give "2|100.5".
            var attribute = string.Create(CultureInfo.InvariantCulture, $"{position.Position}|{position.OpenAvgPrice:0.########}");
            var (createdAt, modifiedAt) = StampPosition(instanceKey, attribute);
            rows.Add(new TradeLineSnapshot(TradeLineKind.Position, position.Symbol, position.OpenAvgPrice, owner, position.Position, side, position.DropIncomeFloat, instanceKey, modifiedAt, createdAt, now));
        }

        AppendConditionLines(account, owner, now, rows);
        AppendStopLines(account, owner, now, rows);
        lock (_gate)
        {
            // _versions[owner] is always present here because NextVersion set it earlier; a
            // different token means a later Refresh or Clear ran, so this result is dropped.
            if (_disposed || _suspendedOwners.Contains(owner) || _versions[owner] != token) return;
            // Changed covers old and new securities: old rows on A and B with new rows on B and C
            // raise A, B and C, so charts also drop lines that vanished.
            securities = (_rowsByOwner.TryGetValue(owner, out var oldRows) ? oldRows.Select(row => row.Security) : Array.Empty<string>())
                .Concat(rows.Select(row => row.Security))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            _rowsByOwner[owner] = new ReadOnlyCollection<TradeLineSnapshot>(rows);
            // Pruning runs with the committed rows, so stamps are only removed for positions
            // missing from the stored result.
            PrunePositionStamps(owner, rows);
        }
        if (securities.Count > 0) Changed?.Invoke(securities);
    }

    private void AppendConditionLines(BrokerAccount account, string owner, bool now, List<TradeLineSnapshot> rows)
    {
        if (_conditions is null) return;
        foreach (var order in _conditions.GetOrders(account) ?? Array.Empty<CondiOrderInfo>())
        {
            // Only triggering orders with a Normal condition whose value parses as a positive
            // price are drawn; others are skipped without a row.
            if (order is null || order.Status != ConditionStatus.Triggering || string.IsNullOrWhiteSpace(order.Symbol) || !TryGetTriggerValue(order, out var triggerValue)) continue;
            var kind = GetConditionKind(order);
            var instanceKey = $"condition|{owner}|{order.OrderNo}|{order.Symbol}|{kind}";
            var (createdAt, modifiedAt) = ParseTimes(order.InsertTime, order.ModifyTime);
            // The price is the trigger value, not an order price; the condition's greater-or-equal
            // flag goes into the comparison slot.
            rows.Add(new TradeLineSnapshot(kind, order.Symbol, triggerValue, owner, order.Volume, GetConditionSide(order), null, instanceKey, modifiedAt, createdAt, now, order.Condition.IsGreaterOrEqual, order.OrderType.GetEnumDescription(), GetDirectionText(order.IsReverse, order.Offset, order.Side)));
        }
    }

    private void AppendStopLines(BrokerAccount account, string owner, bool now, List<TradeLineSnapshot> rows)
    {
        if (_stopOrders is null) return;
        // Stops with equal symbol, offset, side, kind, trigger price (to eight decimals) and order
        // type are shown as one line. The list keeps first-seen order, since dictionary
        // enumeration order is not something to rely on.
        var merged = new Dictionary<string, TradeLineDataSource.MergedStopLine>(StringComparer.Ordinal);
        var order = new List<string>();
        foreach (var stop in _stopOrders.GetStopOrders(account) ?? Array.Empty<StopOrderInfo>())
        {
            if (stop is null || stop.Status != ConditionStatus.Triggering || stop.StopType == StopType.OffsetStop || stop.TriggerPrice <= 0 || string.IsNullOrWhiteSpace(stop.Symbol)) continue;
            var kind = GetStopKind(stop);
            var mergeKey = string.Create(CultureInfo.InvariantCulture, $"{stop.Symbol}|{stop.Offset}|{stop.Side}|{kind}|{stop.TriggerPrice:0.########}|{stop.OrderType}");
            // A duplicate only adds its volume; the first stop's ID and times stay. Loss stops of
            // 5 and 3 lots at 3500 become one 8-lot line.
            if (merged.TryGetValue(mergeKey, out var existing)) { merged[mergeKey] = existing with { Volume = existing.Volume + stop.Volume }; continue; }
            var (createdAt, modifiedAt) = ParseTimes(stop.CreateTime, stop.ModifyTime);
            merged[mergeKey] = new TradeLineDataSource.MergedStopLine(stop.StopId, stop.Symbol, stop.TriggerPrice, stop.Volume, kind, createdAt, modifiedAt, stop.Side, stop.OrderType);
            order.Add(mergeKey);
        }
        foreach (var mergeKey in order)
        {
            var stop = merged[mergeKey];
            var instanceKey = $"stoporder|{owner}|{stop.StopId}|{stop.Security}|{stop.Kind}";
            // Parsed as (Side == Short) == (Kind == LossStop): true for a short-side loss stop or
            // a long-side profit stop. Its negation fills the comparison slot that condition lines
            // fill from IsGreaterOrEqual.
            var isStopSide = stop.Side == OrderSide.Short == (stop.Kind == TradeLineKind.LossStop);
            // Stops are always labelled as closing trades, whatever the stop's offset.
            rows.Add(new TradeLineSnapshot(stop.Kind, stop.Security, stop.Price, owner, stop.Volume, GetStopSide(stop.Kind), null, instanceKey, stop.ModifiedAt, stop.CreatedAt, now, !isStopSide, stop.OrderType.GetEnumDescription(), GetDirectionText(false, Offset.Close, stop.Side)));
        }
    }

    /// <summary>
    /// Reverse takes priority over offset; any non-open offset is a conditional close, and only
    /// open orders split by side.
    /// </summary>
    private static TradeLineKind GetConditionKind(CondiOrderInfo order) => order.IsReverse ? TradeLineKind.Reverse : order.Offset != Offset.Open ? TradeLineKind.ConditionClose : order.Side == OrderSide.Long ? TradeLineKind.OpenLong : TradeLineKind.OpenShort;

    private static TradeLineKind GetStopKind(StopOrderInfo stop) => stop.StopType == StopType.Profit ? TradeLineKind.ProfitStop : TradeLineKind.LossStop;

    private static string GetConditionSide(CondiOrderInfo order) => order.IsReverse ? order.Side == OrderSide.Long ? "反多" : "反空" : order.Offset == Offset.Open ? order.Side == OrderSide.Long ? "开多" : "开空" : order.Side == OrderSide.Long ? "平空" : "平多";

    private static string GetStopSide(TradeLineKind kind) => kind == TradeLineKind.ProfitStop ? "止盈" : "止损";

    private static string GetDirectionText(bool reverse, Offset offset, OrderSide side)
    {
        if (reverse) return "反手";
        var buy = side == OrderSide.Long;
        var open = offset == Offset.Open;
        return buy ? open ? "买开" : "买平" : open ? "卖开" : "卖平";
    }

    /// <summary>
    /// Non-Normal condition types yield no value, so such orders produce no line.
    /// </summary>
    private static bool TryGetTriggerValue(CondiOrderInfo order, out double value)
    {
        value = 0;
        var condition = order.Condition;
        return condition != null && condition.Type == ConditionType.Normal && TryParsePositive(condition.Value, out value);
    }

    /// <summary>
    /// Skips leading non-digit characters before parsing, so "&gt;=3500" parses as 3500. Text with
    /// no digits fails, and zero is rejected.
    /// </summary>
    private static bool TryParsePositive(string text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var index = 0;
        while (index < text.Length && !char.IsDigit(text[index])) index++;
        return index < text.Length && double.TryParse(text.AsSpan(index), NumberStyles.Any, CultureInfo.InvariantCulture, out value) && value > 0;
    }

    /// <summary>
    /// Parsing uses the current culture. An unparsable creation time becomes now; an unparsable
    /// modification time falls back to the creation time.
    /// </summary>
    private static (DateTime CreatedAt, DateTime ModifiedAt) ParseTimes(string createText, string modifyText)
    {
        var createdAt = DateTime.TryParse(createText, out var parsedCreate) ? parsedCreate : DateTime.Now;
        var modifiedAt = DateTime.TryParse(modifyText, out var parsedModify) ? parsedModify : createdAt;
        return (createdAt, modifiedAt);
    }

    /// <summary>
    /// A new key gets equal created and modified times. If the signature is unchanged, the earlier
    /// stamp is kept; if it changed, only the modified time moves to now.
    /// </summary>
    private (DateTime CreatedAt, DateTime ModifiedAt) StampPosition(string instanceKey, string attribute)
    {
        var now = DateTime.Now;
        var stamp = _positionStamps.AddOrUpdate(instanceKey,
            _ => new TradeLineDataSource.PositionStamp(now, now, attribute),
            (_, previous) => string.Equals(previous.Signature, attribute, StringComparison.Ordinal) ? previous : new TradeLineDataSource.PositionStamp(previous.CreatedAt, now, attribute));
        return (stamp.CreatedAt, stamp.ModifiedAt);
    }

    /// <summary>
    /// Receives the owner key. The trailing separator in the prefix keeps account "1" from matching
    /// keys of account "12"; stamps of other accounts are left alone.
    /// </summary>
    private void PrunePositionStamps(string brokerAccountIdPrefix, List<TradeLineSnapshot> positions)
    {
        if (_positionStamps.IsEmpty) return;
        var prefix = "position|" + brokerAccountIdPrefix + "|";
        var current = new HashSet<string>(StringComparer.Ordinal);
        foreach (var position in positions)
        {
            if (position.Kind == TradeLineKind.Position)
            {
                current.Add(position.InstanceKey);
            }
        }
        foreach (var key in _positionStamps.Keys)
        {
            if (key.StartsWith(prefix, StringComparison.Ordinal) && !current.Contains(key))
            {
                _positionStamps.TryRemove(key, out _);
            }
        }
    }

    /// <summary>
    /// The version is bumped even when no rows are cached, so a rebuild already in progress for
    /// this account cannot store rows after the clear.
    /// </summary>
    private void Clear(BrokerAccount account)
    {
        IReadOnlyCollection<string> securities = Array.Empty<string>();
        lock (_gate)
        {
            NextVersion(AccountKey(account));
            if (_rowsByOwner.Remove(AccountKey(account), out var rows))
            {
                securities = rows.Select(row => row.Security).Distinct(StringComparer.Ordinal).ToArray();
            }
        }

        if (securities.Count > 0)
        {
            Changed?.Invoke(securities);
        }
    }

    /// <summary>
    /// An order counts as active only while open and not fully filled.
    /// </summary>
    private static bool IsActive(OrderInfo order) => order.IsOpen() && order.Quantity > order.Filled;

    /// <summary>
    /// Tokens start at 1 and rise by one per call. Both callers hold _gate, which the plain
    /// dictionary requires.
    /// </summary>
    private long NextVersion(string owner)
    {
        var next = _versions.TryGetValue(owner, out var current) ? current + 1 : 1L;
        _versions[owner] = next;
        return next;
    }

    private bool CurrentAccountUsesFuYa()
    {
        var account = _callers.CurrentAccount;
        return account != null && UsesFuYaCounter(account);
    }
    private bool UsesFuYaCounter(BrokerAccount account) => _callers.GetCounterType(account) == CounterType.FuYa;
    /// <summary>
    /// Combines company, counter and account IDs, the owner key used by every cache, instance key
    /// and stamp prefix here.
    /// </summary>
    internal static string AccountKey(BrokerAccount account) => $"{account.CompanyID}|{account.CounterID}|{account.AccountID}";

    /// <summary>
    /// Signature holds the quantity|price text from Refresh; only a change in it moves ModifiedAt.
    /// </summary>
    private readonly record struct PositionStamp(DateTime CreatedAt, DateTime ModifiedAt, string Signature);

    /// <summary>
    /// Immutable so merging can use a with-expression that copies the line with a summed Volume.
    /// </summary>
    private readonly record struct MergedStopLine(string StopId, string Security, double Price, int Volume, TradeLineKind Kind, DateTime CreatedAt, DateTime ModifiedAt, OrderSide Side, OrderType OrderType);
}
