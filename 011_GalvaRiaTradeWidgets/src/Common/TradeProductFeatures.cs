/*
 * Holds a process-wide cache of which product classes the trade tabs may show. Futures and options
 * are fixed as visible, and arbitrage follows the trade helper's SupportArbitrage answer. Until
 * subscription succeeds, each read accessor call runs EnsureSubscribed, which hooks account-change
 * and login events once the caller manager resolves and then calls Refresh. Refresh recomputes
 * arbitrage visibility and, only when it flips, swaps in a new visible set and raises
 * VisibleProductsChanged. Per-account answers come from IsArbitrageVisibleFor, which keeps its own
 * cache apart from the global flag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.Trade.Widgets.Common;

/// <summary>
/// 交易页签可见性的统一真相源（产品可见性 + 当前账户的品种规则），按品种分类过滤。
/// <para>
/// - <see cref="VisibleProducts"/>：当前可见的品种集合，面板（账户资金概览、价格栏）依赖。
/// - <see cref="FuturesVisible"/> / <see cref="OptionsVisible"/>：是否包含对应大类；当前均恒为可见。
/// - <see cref="ArbitrageVisible"/> / <see cref="IsArbitrageVisibleFor"/>：套利是否可见，由
///   <see cref="ITradeHelper.SupportArbitrage"/> 决定。
/// </para>
/// <para>
/// 账户登录或当前账户变化时重新计算，套利可见性变化时触发
/// <see cref="VisibleProductsChanged"/>。
/// </para>
/// </summary>
public static class TradeProductFeatures
{
    #region 字段和属性

    /// <summary>
    /// Guards the subscription flag and the swap of _visibleProducts; the arbitrage int is also
    /// read with Volatile outside the lock.
    /// </summary>
    private static readonly object SyncRoot = new();
    private static bool _subscribed;

    /// <summary>套利入口可见性缓存（1 为可见）。</summary>
    private static int _arbitrageVisible;
    /// <summary>按账户记录的套利可见性缓存。</summary>
    private static readonly ConcurrentDictionary<BrokerAccount, bool> _arbitrageByAccount = new();
    /// <summary>当前可见品种集合（缓存，禁止调用方修改）。</summary>
    private static HashSet<ProductClass> _visibleProducts = new() { ProductClass.Futures, ProductClass.Option };

    /// <summary>可见品种集合变化时触发。</summary>
    public static event Action? VisibleProductsChanged;

    /// <summary>期货是否可见。</summary>
    public static bool FuturesVisible
    {
        get
        {
            return true;
        }
    }

    /// <summary>期权是否可见。</summary>
    public static bool OptionsVisible
    {
        get
        {
            return true;
        }
    }

    /// <summary>套利入口是否可见（宏观规则，账户无关；不具备任何套利能力 → false）。</summary>
    public static bool ArbitrageVisible
    {
        get
        {
            // Reading the flag first gives the subscription, and with it Refresh, a chance to run,
            // so the first read reflects current support.
            EnsureSubscribed();
            return Volatile.Read(ref _arbitrageVisible) != 0;
        }
    }

    /// <summary>当前可见的品种集合。</summary>
    public static IReadOnlyCollection<ProductClass> VisibleProducts
    {
        get
        {
            EnsureSubscribed();
            lock (SyncRoot)
            {
                // The stored set is handed out directly. Refresh replaces it with a new set
                // instead of mutating it, so a reference a caller already holds stays unchanged.
                return _visibleProducts;
            }
        }
    }

    #endregion

    #region 公共方法

    /// <summary>兼容旧调用：返回当前允许的品种类型集合副本。</summary>
    public static HashSet<ProductClass> CreateAllowedProductClassesSet()
    {
        EnsureSubscribed();
        lock (SyncRoot)
        {
            // Returns a copy, so callers may modify it without touching the shared cache.
            return new HashSet<ProductClass>(_visibleProducts);
        }
    }

    /// <summary>某品种类型当前是否可见（账户无关，仅产品开关控制）。</summary>
    public static bool IsVisible(ProductClass productClass) => productClass switch
    {
        ProductClass.Futures => FuturesVisible,
        ProductClass.Option => OptionsVisible,
        ProductClass.Arbitrage => ArbitrageVisible,
        ProductClass.All => true,
        _ => false
    };

    /// <summary>
    /// 某品种类型在指定账户上是否可见。套利按<b>账户层级</b>细分
    /// （<see cref="ITradeHelper.SupportArbitrage"/> + 账户所属柜台类型）；
    /// 其余两类与账户无关。<paramref name="account"/> 为 null 时退化为产品开关口径。
    /// </summary>
    public static bool IsVisible(ProductClass productClass, BrokerAccount account) => productClass switch
    {
        ProductClass.Futures => FuturesVisible,
        ProductClass.Option => OptionsVisible,
        ProductClass.Arbitrage => IsArbitrageVisibleFor(account),
        ProductClass.All => true,
        _ => false
    };

    /// <summary>
    /// 套利对该账户是否可见：识别账户所属柜台类型后由 <see cref="ITradeHelper.SupportArbitrage"/> 判定，
    /// 结果按账户缓存；无法识别柜台类型或出错时为 false。
    /// 账户为 null 时退化为产品开关口径。
    /// </summary>
    public static bool IsArbitrageVisibleFor(BrokerAccount account)
    {
        if (account == null)
            return ArbitrageVisible;

        // Each account's answer is computed once and then served from the cache.
        if (_arbitrageByAccount.TryGetValue(account, out var cached))
            return cached;

        try
        {
            var caller = ServiceLocator.GetService<ITradeCallerManager>();
            var counterType = caller?.GetCounterType(account);
            // An unresolved counter type gives false without caching, so a later call for the same
            // account tries again.
            if (counterType == null)
                return false;

            var tradeHelper = ServiceLocator.GetService<ITrade>()?.TradeHelperService;
            var visible = tradeHelper != null
                && tradeHelper.SupportArbitrage(new List<CounterType> { counterType.Value });
            // Only successful evaluations are cached; the exception path returns false without
            // storing it.
            _arbitrageByAccount[account] = visible;
            return visible;
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"TradeProductFeatures.IsArbitrageVisibleFor Error: account={account}, ex={ex}");
            return false;
        }
    }

    /// <summary>
    /// 按账户计算当前可见的品种集合（产品开关 ∩ 该账户可交易套利）。
    /// 供无订阅便利场景使用；订阅场景见 <see cref="VisibleProducts"/>。
    /// </summary>
    public static HashSet<ProductClass> CreateAllowedProductClassesSet(BrokerAccount account)
    {
        // Unlike VisibleProducts, this is built fresh on each call and uses the per-account
        // arbitrage rule rather than the global flag.
        var set = new HashSet<ProductClass>();
        if (FuturesVisible)
            set.Add(ProductClass.Futures);
        if (OptionsVisible)
            set.Add(ProductClass.Option);
        if (IsArbitrageVisibleFor(account))
            set.Add(ProductClass.Arbitrage);
        return set;
    }
    #endregion

    #region 私有方法

    /// <summary>按当前事实重新计算套利入口可见性 / 可见品种；变化时才触发事件。</summary>
    private static void Refresh()
    {
        var arbitrage = false;
        try
        {
            var tradeHelper = ServiceLocator.GetService<ITrade>()?.TradeHelperService;
            // Any failure leaves arbitrage false, so errors hide arbitrage instead of showing it.
            arbitrage = tradeHelper != null && tradeHelper.SupportArbitrage();
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"TradeProductFeatures.Refresh Error: {ex}");
        }

        bool changed;
        lock (SyncRoot)
        {
            // Compares the cached flag with the new result under the lock, so the flag and the set
            // change together.
            changed = (Volatile.Read(ref _arbitrageVisible) != 0) != arbitrage;
            if (changed)
            {
                Volatile.Write(ref _arbitrageVisible, arbitrage ? 1 : 0);
                _visibleProducts = BuildVisibleSet(arbitrage);
            }
        }

        if (changed)
        {
            LogHelper.Trade.LogInfo($"TradeProductFeatures: 套利入口可见性变更为 {arbitrage}。");
            // The event is raised outside the lock, so handlers that read VisibleProducts do not
            // re-enter while the lock is held.
            VisibleProductsChanged?.Invoke();
        }
    }

    /// <summary>懒加载订阅：账户变化 → 刷新可见性集合。只读访问器的兜底入口。</summary>
    private static void EnsureSubscribed()
    {
        lock (SyncRoot)
        {
            // Once subscribed, later accessor calls return here without running Refresh; from then
            // on the account events drive updates.
            if (_subscribed)
                return;
        }

        var registered = false;
        try
        {
            var caller = ServiceLocator.GetService<ITradeCallerManager>();
            if (caller != null)
            {
                caller.CurrentAccountChanged += _ => Refresh();
                caller.AccountLoginChanged += (_, _) => Refresh();
                registered = true;
            }
            else
            {
                // Without the caller manager nothing is hooked and _subscribed stays false, so the
                // next accessor call retries the subscription and runs Refresh again.
                LogHelper.Trade.LogError("TradeProductFeatures: ITradeCallerManager 尚不可解析，本次不订阅账户变化，下次访问重试。");
            }
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"TradeProductFeatures.EnsureSubscribed Error: {ex}");
        }

        if (registered)
        {
            lock (SyncRoot)
            {
                _subscribed = true;
            }
        }

        // Runs right after a subscription attempt, whether or not it succeeded, so the cache
        // reflects the current state before the accessor reads it.
        Refresh();
    }

    /// <summary>按开关组装可见集合（不含品种级套利细分）。</summary>
    private static HashSet<ProductClass> BuildVisibleSet(bool arbitrageVisible)
    {
        var set = new HashSet<ProductClass>();
        if (FuturesVisible)
            set.Add(ProductClass.Futures);
        if (OptionsVisible)
            set.Add(ProductClass.Option);
        if (arbitrageVisible)
            set.Add(ProductClass.Arbitrage);
        return set;
    }
    #endregion
}
