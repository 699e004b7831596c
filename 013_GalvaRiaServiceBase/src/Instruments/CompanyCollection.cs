/*
 * Looks up company and counter configuration for broker accounts in the static Companies list,
 * which must be assigned before lookups return anything. It also classifies accounts by counter
 * type and by the simulation company IDs. Account-based lookups are cached per BrokerAccount in
 * concurrent dictionaries. The string-based counter lookup and GetBrokerAccountName search the
 * list directly each time.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

using GalvaRia.Model;

namespace GalvaRia.ServiceBase.Instruments;

/// <summary>
/// 公司表
/// </summary>
public class CompanyCollection
{
    /// <summary>
    /// 模拟大赛ID
    /// </summary>
    public const string MoNiContestId = "MoNiContest";
    
    /// <summary>
    /// 模拟ID
    /// </summary>
    public const string MoNiId = "MoNiSDK";

    /// <summary>
    /// Per-account caches keyed by BrokerAccount under that type's own equality. Null results are
    /// stored as well, and nothing in this class removes entries, so an account that has already
    /// been looked up does not cause Companies to be searched again.
    /// </summary>
    private static ConcurrentDictionary<BrokerAccount, ICompany?> _dicAccountCompany = new ConcurrentDictionary<BrokerAccount, ICompany?>();
    private static ConcurrentDictionary<BrokerAccount, Counter?> _dicAccountCounter = new ConcurrentDictionary<BrokerAccount, Counter?>();

    /// <summary>
    /// 模拟期期货公司ID
    /// </summary>
    public const string SimNowId = "SNqh";

    /// <summary>
    /// 期货公司ID
    /// </summary>
    public const string XJYId = "XJYqh";

    /// <summary>
    /// 公司列表
    /// </summary>
    public static List<ICompany>? Companies
    {
        get; set;
    }

    /// <summary>
    /// 获取公司相关信息
    /// </summary>
    /// <param name="account"></param>
    /// <returns></returns>
    public static ICompany? GetCompany(BrokerAccount account)
    {
        // No caching happens while Companies is unassigned, so a call made before loading does not
        // record a null for the account.
        if (Companies == null || account == null)
            return null;

        if (_dicAccountCompany.TryGetValue(account, out var result))
            return result;

        // The first company with a matching ID wins, and a miss is cached as null.
        var company = Companies.Find(x => x.CompanyID == account.CompanyID);
        _dicAccountCompany[account] = company;
        return company;
    }

    /// <summary>
    /// 获取单个柜台
    /// </summary>
    /// <param name="companyId">公司ID</param>
    /// <param name="counterId">柜台ID</param>
    /// <returns>满足查询条件的柜台，不存在时为null</returns>
    public static Counter? GetCounter(string companyId, int counterId)
    {
        // Searches without caching, and returns null when Companies is unassigned or the company
        // is absent.
        var result = Companies?
            .Find(x => x.CompanyID == companyId)?
            .CounterList.Find(x => x.CounterID == counterId);

        return result;
    }

    /// <summary>
    /// 获取单个柜台
    /// </summary>
    /// <param name="account">账户</param>
    /// <returns>满足查询条件的柜台，不存在时为null</returns>
    public static Counter? GetCounter(BrokerAccount account)
    {
        if (Companies == null || account == null)
            return null;

        if (_dicAccountCounter.TryGetValue(account, out var result))
            return result;

        // Counter IDs are matched only inside the account's own company, so the same counter ID
        // under another company is ignored.
        var counter = Companies.Find(x => x.CompanyID == account.CompanyID)?
                            .CounterList.Find(x => x.CounterID == account.CounterID);
        _dicAccountCounter[account] = counter;
        return counter;
    }

    public static string GetBrokerAccountName(BrokerAccount brokerAccount)
    {
        if (brokerAccount == null)
            return string.Empty;

        // The label is "CounterName-AccountID", for example "X-123" for counter "X" and account
        // "123". Without a matching counter it is just the account ID.
        Counter? counter = Companies?.Find(x => x.CompanyID == brokerAccount.CompanyID)?.
                                      CounterList?.Find(x => x.CounterID == brokerAccount.CounterID);
        if (counter != null)
        {
            return counter.CounterName + "-" + brokerAccount.AccountID;
        }
        return brokerAccount.AccountID;
    }

    /// <summary>
    /// 是否期权柜台
    /// </summary>
    /// <param name="counter"></param>
    /// <returns></returns>
    public static bool IsStockOptionCounter(Counter counter)
    {
        return counter.CounterType == CounterType.ShareOption;
    }

    /// <summary>
    /// 是否股票柜台
    /// </summary>
    /// <param name="counter"></param>
    /// <returns></returns>
    public static bool IsStockCounter(Counter counter)
    {
        return counter.CounterType == CounterType.Stock;
    }

    /// <summary>
    /// 是否期货账户
    /// </summary>
    /// <param name="account"></param>
    /// <returns></returns>
    public static bool IsFutureAccount(BrokerAccount account)
    {
        if (account == null)
            return false;

        var counter = GetCounter(account);

        if (counter == null)
            return false;

        // Futures-family counter types, including commodity and index options, spreads and
        // automation links, all count as futures accounts. An unknown counter gives false.
        return counter.CounterType == CounterType.Futures
               || counter.CounterType == CounterType.CommodityOption
               || counter.CounterType == CounterType.CommodityAndIndexOption
               || counter.CounterType == CounterType.FXFutures
               || counter.CounterType == CounterType.Spread
               || counter.CounterType == CounterType.AutomationLink;
    }

    /// <summary>
    /// 是否股票或股票期权账户
    /// </summary>
    /// <param name="account"></param>
    /// <returns></returns>
    public static bool IsStockOptionOrStockAccount(BrokerAccount account)
    {
        if (account == null)
            return false;

        var counter = GetCounter(account);

        if (counter == null)
            return false;

        return counter.CounterType == CounterType.ShareOption || counter.CounterType == CounterType.Stock;
    }

    /// <summary>
    /// 是否股票期权账户
    /// </summary>
    /// <param name="account"></param>
    /// <returns></returns>
    public static bool IsStockOptionAccount(BrokerAccount account)
    {
        if (account == null)
            return false;

        var counter = GetCounter(account);

        if (counter == null)
            return false;

        return counter.CounterType == CounterType.ShareOption;
    }

    /// <summary>
    /// 是否股票账户
    /// </summary>
    /// <param name="account"></param>
    /// <returns></returns>
    public static bool IsStockAccount(BrokerAccount account)
    {
        if (account == null)
            return false;

        var counter = GetCounter(account);

        if (counter == null)
            return false;

        return counter.CounterType == CounterType.Stock;
    }

    /// <summary>
    /// 是否模拟数据
    /// </summary>
    /// <param name="account"></param>
    /// <returns></returns>
    public static bool IsMoNi(BrokerAccount account)
    {
        if (account == null)
            return false;

        return IsMoNi(account.CompanyID);
    }
    /// <summary>
    /// Both the plain simulation ID and the contest ID count as simulated.
    /// </summary>
    public static bool IsMoNi(string companyID)
    {
        if (companyID == CompanyCollection.MoNiId || companyID == CompanyCollection.MoNiContestId)
            return true;

        return false;
    }
    public static bool IsOnlyMoni(BrokerAccount account)
    {
        if (account == null)
            return false;
        return IsOnlyMoNi(account.CompanyID);
    }

    /// <summary>
    /// Unlike IsMoNi, this excludes the contest ID.
    /// </summary>
    public static bool IsOnlyMoNi(string companyID)
    {
        return companyID == CompanyCollection.MoNiId;
    }
}
