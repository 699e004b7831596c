/*
 * Holds broker company records and answers account questions against the static Companies list,
 * which is assigned elsewhere. GetCompany and GetCounter(BrokerAccount) cache their answers per
 * account in concurrent dictionaries. GetCounter by ids and GetBrokerAccountName search the list
 * on each call. The account-type checks go through the cached counter lookup and compare its
 * CounterType, while the simulation checks compare the company id with the channel constants.
 */
using GalvaRia.Model;
using System.Collections.Concurrent;

namespace GalvaRia.ServiceBase.Instruments
{
    public class Company : ICompany
    {
        public string? Category { get; set; } = null;

        public string? CompanyID { get; set; } = null;

        public string? CompanyName { get; set; } = null;

        public List<Counter>? CounterList { get; set; } = null;

        public string? AppID { get; set; } = null;
    }

    public class CompanyCollection
    {
        /// <summary>
        /// While this is null, the company and counter lookups return null or false, and
        /// GetBrokerAccountName returns the bare account id.
        /// </summary>
        public static List<ICompany>? Companies { get; set; }

        /// <summary>
        /// Per-account cache for GetCompany. A miss is stored as null and returned on later calls
        /// without searching Companies again.
        /// </summary>
        private static ConcurrentDictionary<BrokerAccount, ICompany?> _dicAccountCompany = new ConcurrentDictionary<BrokerAccount, ICompany?>();

        /// <summary>
        /// sim+渠道
        /// </summary>
        public const string MoNiId = "MoNiSDK";
        /// <summary>
        /// Of the channel ids, only MoNiId and MoNiContestId are used by the checks below.
        /// </summary>
        public const string SimNowId = "SNqh";
        public const string XJYId = "XJYqh";
        public const string MoNiContestId = "MoNiContest";

        public static ICompany? GetCompany(BrokerAccount account)
        {
            if (Companies == null || account == null)
            {
                return null;
            }

            // The cache is read before the list, so assigning a new Companies list does not change
            // accounts already looked up.
            if (_dicAccountCompany.ContainsKey(account))
            {
                return _dicAccountCompany[account];
            }

            ICompany? tempCompany = Companies.Find(x => { return x.CompanyID == account.CompanyID; });
            _dicAccountCompany[account] = tempCompany;
            return tempCompany;
        }

        public static Counter? GetCounter(string companyId, int counterId)
        {
            // Searches on every call without caching; an unknown company id gives null.
            ICompany? company = Companies?.Find(x => { return x.CompanyID == companyId; });
            return company?.CounterList.Find(x => { return x.CounterID == counterId; });
        }

        public static Counter? GetCounter(BrokerAccount account)
        {
            if (Companies == null || account == null)
            {
                return null;
            }

            if (_dicAccountCounter.ContainsKey(account))
            {
                return _dicAccountCounter[account];
            }

            ICompany? tempCompany = Companies.Find(x => { return x.CompanyID == account.CompanyID; });
            // Both the company id and the counter id must match the account. A miss at either
            // level is cached as null.
            Counter? tempCounter = tempCompany?.CounterList.Find(x => { return x.CounterID == account.CounterID; });

            _dicAccountCounter[account] = tempCounter;

            return tempCounter;
        }

        private static ConcurrentDictionary<BrokerAccount, Counter?> _dicAccountCounter = new ConcurrentDictionary<BrokerAccount, Counter?>();

        /// <summary>
        /// name+id
        /// </summary>
        public static string GetBrokerAccountName(BrokerAccount brokerAccount)
        {
            if (brokerAccount == null)
            {
                return string.Empty;
            }

            Counter? counter = Companies?.Find(x => { return x.CompanyID == brokerAccount.CompanyID; })?.CounterList?.Find(x => { return x.CounterID == brokerAccount.CounterID; });
            if (counter != null)
            {
                // For a counter named CTP1 and account 8001 the result is CTP1-8001; without a
                // matching counter only the account id is returned.
                return counter.CounterName + "-" + brokerAccount.AccountID;
            }

            return brokerAccount.AccountID;
        }

        public static bool IsStockOptionCounter(Counter counter)
        {
            return counter.CounterType == CounterType.StockOption;
        }

        public static bool IsStockCounter(Counter counter)
        {
            return counter.CounterType == CounterType.Stock;
        }

        public static bool IsFutureAccount(BrokerAccount account)
        {
            if (account == null)
            {
                return false;
            }

            // Uses the cached counter, so an account's type is fixed after its first lookup.
            Counter? counter = GetCounter(account);

            return counter != null && (counter.CounterType == CounterType.SGIT || counter.CounterType == CounterType.CTP ||
                counter.CounterType == CounterType.CmbStirng ||
                counter.CounterType == CounterType.CFFEXSTP ||
                counter.CounterType == CounterType.SGITSimnow ||
                counter.CounterType == CounterType.SGITSimnowCTP);
        }

        public static bool IsStockOptionOrStockAccount(BrokerAccount account)
        {
            if (account == null)
            {
                return false;
            }

            Counter? counter = GetCounter(account);

            return counter != null && (counter.CounterType == CounterType.StockOption || counter.CounterType == CounterType.Stock);
        }

        public static bool IsStockOptionAccount(BrokerAccount account)
        {
            if (account == null)
            {
                return false;
            }

            Counter? counter = GetCounter(account);

            return counter != null && counter.CounterType == CounterType.StockOption;
        }

        public static bool IsStockAccount(BrokerAccount account)
        {
            if (account == null)
            {
                return false;
            }

            Counter? counter = GetCounter(account);

            return counter != null && counter.CounterType == CounterType.Stock;
        }

        /// <summary>
        /// 是否是模拟账户
        /// </summary>
        /// <param name="account"></param>
        /// <returns></returns>
        public static bool IsMoNi(BrokerAccount account)
        {
            if (account == null)
            {
                return false;
            }

            return IsMoNi(account.CompanyID);
        }

        /// <summary>
        /// 是否是模拟账户
        /// </summary>
        /// <param name="companyID"></param>
        /// <returns></returns>
        public static bool IsMoNi(string companyID)
        {
            // Contest accounts count as simulated here, but IsOnlyMoNi excludes them.
            if (companyID == CompanyCollection.MoNiId || companyID == CompanyCollection.MoNiContestId)
            {
                return true;
            }

            return false;
        }

        public static bool IsOnlyMoni(BrokerAccount account)
        {
            if (account == null)
            {
                return false;
            }

            return IsOnlyMoNi(account.CompanyID);
        }

        public static bool IsOnlyMoNi(string companyID)
        {
            // Matches the MoNiSDK channel alone.
            if (companyID == CompanyCollection.MoNiId)
            {
                return true;
            }

            return false;
        }
    }
}
