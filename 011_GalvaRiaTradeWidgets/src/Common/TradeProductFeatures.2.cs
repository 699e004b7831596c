/*
 * Keeps track of which product classes the trade UI offers. Futures and options are constant;
 * arbitrage visibility has a global flag, recomputed by Refresh from the trade helper's
 * capability, and a per-account answer cached per account. The first read of global state lazily
 * subscribes to account switch and login events, and each event re-evaluates the global flag.
 * VisibleProductsChanged fires only when that flag actually flips. The flag and the visible set
 * are replaced together under one lock, so readers never see one updated without the other.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Avalonia.Threading;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;

namespace GalvaRia.Trade.Widgets.Common;

/// <summary>
/// 交易端商品可见性的唯一事实源。期货/期权恒为可见；套利入口按商品支持能力动态变化。
/// </summary>
public static class TradeProductFeatures
{
    /// <summary>
    /// Guards _subscribed and the pair _arbitrageVisible and _visibleProducts, which must change
    /// together.
    /// </summary>
    private static readonly object SyncRoot = new();
    // 账户→是否支持套利的缓存。
    private static readonly ConcurrentDictionary<BrokerAccount, bool> _arbitrageByAccount = new();
    /// <summary>
    /// Set only after the event handlers were actually attached, so a failed attempt is retried on
    /// the next access.
    /// </summary>
    private static bool _subscribed;
    /// <summary>
    /// Stored as an int (1 visible, 0 hidden) so Volatile can read it without the lock.
    /// </summary>
    private static int _arbitrageVisible;
    /// <summary>
    /// Starts without arbitrage to match the initial flag of 0. Refresh swaps in a new set instead
    /// of mutating this one, so a reference already handed out keeps its contents.
    /// </summary>
    private static HashSet<ProductClass> _visibleProducts =
    [
        ProductClass.Futures,
        ProductClass.Options,
    ];

    /// <summary>套利入口可见性变化时触发，窗口据此刷新下拉与筛选列表。</summary>
    public static event Action VisibleProductsChanged;

    public static bool FuturesVisible => true;
    public static bool OptionsVisible => true;
    public static bool ArbitrageVisible
    {
        get
        {
            // Until subscription succeeds, every read also runs a full Refresh.
            EnsureSubscribed();
            return Volatile.Read(ref _arbitrageVisible) != 0;
        }
    }

    public static IReadOnlyCollection<ProductClass> VisibleProducts
    {
        get
        {
            EnsureSubscribed();
            lock (SyncRoot)
            {
                return _visibleProducts;
            }
        }
    }

    /// <summary>当前可见商品集合的新副本。调用方自行持有，不受后续可见性变化影响。</summary>
    public static HashSet<ProductClass> CreateAllowedProductClassesSet()
    {
        EnsureSubscribed();
        lock (SyncRoot)
        {
            return new HashSet<ProductClass>(_visibleProducts);
        }
    }

    /// <summary>全局可见性（用于当前账户尚未解析的场景）。</summary>
    public static bool IsVisible(ProductClass productClass)
    {
        // None means no filter and counts as visible; any other unlisted class is hidden.
        return productClass switch
        {
            ProductClass.Futures => FuturesVisible,
            ProductClass.Options => OptionsVisible,
            ProductClass.Arbitrage => ArbitrageVisible,
            ProductClass.None => true,
            _ => false,
        };
    }

    /// <summary>按账户判定可见性。</summary>
    public static bool IsVisible(ProductClass productClass, BrokerAccount account)
    {
        return productClass switch
        {
            ProductClass.Futures => FuturesVisible,
            ProductClass.Options => OptionsVisible,
            ProductClass.Arbitrage => IsArbitrageVisibleFor(account),
            ProductClass.None => true,
            _ => false,
        };
    }

    /// <summary>
    /// A null account falls back to the global flag. The cache is never cleared here, so an account
    /// keeps its first computed answer. A missing counter type or an exception returns false
    /// without caching and is retried next time, while a missing trade helper caches false.
    /// </summary>
    public static bool IsArbitrageVisibleFor(BrokerAccount account)
    {
        if (account == null)
            return ArbitrageVisible;

        if (_arbitrageByAccount.TryGetValue(account, out var cached))
            return cached;

        try
        {
            var counter = ServiceLocator.GetService<ITradeCallerManager>()?.GetCounterType(account);
            if (!counter.HasValue)
                return false;

            var helper = ServiceLocator.GetService<ITrade>()?.TradeHelperService;
            // Unlike Refresh, this asks about support for this account's single counter type.
            var visible = helper != null && helper.SupportArbitrage([counter.Value]);
            _arbitrageByAccount[account] = visible;
            return visible;
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"TradeProductFeatures.IsArbitrageVisibleFor Error: account={account}, ex={ex}");
            return false;
        }
    }

    /// <summary>指定账户的可见商品集合新副本。</summary>
    public static HashSet<ProductClass> CreateAllowedProductClassesSet(BrokerAccount account)
    {
        // Built fresh for the account on every call, so the caller owns it; only the null-account
        // path touches the global state.
        var result = new HashSet<ProductClass>();
        if (FuturesVisible)
        {
            result.Add(ProductClass.Futures);
        }

        if (OptionsVisible)
        {
            result.Add(ProductClass.Options);
        }

        if (IsArbitrageVisibleFor(account))
        {
            result.Add(ProductClass.Arbitrage);
        }

        return result;
    }

    private static void Refresh()
    {
        // A failed lookup leaves this false, which hides arbitrage and may flip the flag.
        var arbitrageVisible = false;
        try
        {
            // 交易端不以机构身份为前提：无具体账户（委托/成交等）时只看机构能力。
            var helper = ServiceLocator.GetService<ITrade>()?.TradeHelperService;
            arbitrageVisible = helper != null && helper.SupportArbitrage();
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"TradeProductFeatures.Refresh Error: {ex}");
        }

        bool changed;
        lock (SyncRoot)
        {
            // Compare and write happen under the lock, so each flip is applied once. E.g. flag 0
            // and a computed true: changed, flag becomes 1, set becomes Futures, Options and
            // Arbitrage.
            changed = (Volatile.Read(ref _arbitrageVisible) != 0) != arbitrageVisible;
            if (changed)
            {
                Volatile.Write(ref _arbitrageVisible, arbitrageVisible ? 1 : 0);
                _visibleProducts = BuildVisibleSet(arbitrageVisible);
            }
        }

        // The event is raised after the lock is released, on whichever thread ran Refresh, and
        // handlers reading VisibleProducts see the new set.
        if (changed)
        {
            LogHelper.Trade.LogInfo($"TradeProductFeatures: 套利入口可见性变更为 {arbitrageVisible}。");
            VisibleProductsChanged?.Invoke();
        }
    }

    private static void EnsureSubscribed()
    {
        lock (SyncRoot)
        {
            // Only the check is locked; the subscription below runs outside the lock.
            if (_subscribed)
                return;
        }

        // 订阅尚未成功建立时下一次访问会重试，避免瞬时原因使可见性永久退化。
        // 仅在事件真正建立后才标记完成。
        var subscribed = false;
        try
        {
            var manager = ServiceLocator.GetService<ITradeCallerManager>();
            if (manager != null)
            {
                // The handlers ignore their arguments and refresh only the global flag;
                // per-account cache entries are left untouched.
                manager.CurrentAccountChanged += _ => Refresh();
                manager.AccountLoginChanged += (_, _) => Refresh();
                subscribed = true;
            }
            else
            {
                LogHelper.Trade.LogError(
                    "TradeProductFeatures: ITradeCallerManager 尚不可解析，本次不订阅账户变化，下次访问重试。");
            }
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"TradeProductFeatures.EnsureSubscribed Error: {ex}");
        }

        if (subscribed)
        {
            lock (SyncRoot)
            {
                _subscribed = true;
            }
        }

        // Runs whether or not subscribing succeeded, so the first access always computes the
        // current flag.
        Refresh();
    }

    /// <summary>
    /// E.g. false gives Futures and Options; true adds Arbitrage.
    /// </summary>
    private static HashSet<ProductClass> BuildVisibleSet(bool arbitrageVisible)
    {
        var set = new HashSet<ProductClass>();
        if (FuturesVisible)
            set.Add(ProductClass.Futures);
        if (OptionsVisible)
            set.Add(ProductClass.Options);
        if (arbitrageVisible)
            set.Add(ProductClass.Arbitrage);
        return set;
    }
}
