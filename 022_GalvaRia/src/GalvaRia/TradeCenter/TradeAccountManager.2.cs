/*
 * Keeps the process-wide list of trading accounts, which is loaded lazily from the configuration
 * store and written back after every change. Each public query or mutator takes _accountLock,
 * calls Load so the in-memory list is current, edits the matching entries and then calls Save.
 * Events, order-parent cleanup and logout run after the lock is released. Passwords are held
 * decrypted in memory, and only the copies that Save writes carry encrypted passwords. A config
 * subscription, made on the first Load that finds an IConfigAccessor, clears _isLoaded on change
 * so the next call reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using App.ConditionalOrder;
using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.Kc9Routing;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.TradeCenter
{
    /// <summary>
    /// Singleton reached through Instance; the constructor is private.
    /// </summary>
    public class TradeAccountManager : ITradeAccountService
    {
        private static TradeAccountManager _instance;
        private static readonly object _lock = new object();
        /// <summary>
        /// Guards _accounts and the load flags; every method that reads or edits the list takes it.
        /// </summary>
        private readonly object _accountLock = new object();
        /// <summary>
        /// Live entries; GetAccounts hands out deep copies, but GetAccount returns the live object
        /// itself.
        /// </summary>
        private List<TradeAccount> _accounts = new List<TradeAccount>();
        /// <summary>
        /// True only after a read that returned a non-null account list; ReloadConfig resets it.
        /// </summary>
        private bool _isLoaded;
        /// <summary>
        /// Set when the last load attempt threw; Save does nothing while it is set.
        /// </summary>
        private bool _loadFailed;
        /// <summary>
        /// Marks that the config-change subscription has been made, so it is made only once.
        /// </summary>
        private bool _isEvent;
        private TradeAccountManager() { }

        public static TradeAccountManager Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops two racing threads from each creating one.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = new TradeAccountManager();
                    }
                }
                return _instance;
            }
        }

        private List<TradeAccount> Accounts
        {
            get => _accounts;
            set => _accounts = value;
        }

        public event Action<TradeAccount, MutliTradeAccountOperate> AccountChanged;
        public event Action<BrokerAccount, string, string> AccountGroupChanged;

        /// <summary>
        /// Prefers the account's own user name; an unknown account or a blank user name falls back
        /// to the company-derived broker name.
        /// </summary>
        public string GetAccountName(BrokerAccount brokerAccount)
        {
            lock (_accountLock)
            {
                Load();
                var exist = Accounts.Find(x => x.BrokerAccount == brokerAccount);
                if (exist == null || String.IsNullOrEmpty(exist.UserName))
                    return CompanyCollection.GetBrokerAccountName(brokerAccount);
                return exist.UserName;
            }
        }

        /// <summary>
        /// Prefixes the broker name with the user name when one is set, e.g. user name "desk1" and
        /// broker name "N" give "desk1 N"; otherwise it returns the broker name alone.
        /// </summary>
        public string GetFullAccountName(BrokerAccount brokerAccount)
        {
            lock (_accountLock)
            {
                Load();
                string s = CompanyCollection.GetBrokerAccountName(brokerAccount);
                var exist = Accounts.Find(x => x.BrokerAccount == brokerAccount);
                if (exist != null && !String.IsNullOrEmpty(exist.UserName))
                    s = exist.UserName + " " + s;
                return s;
            }
        }

        /// <summary>
        /// Returns the stored entry rather than a copy, so changes made by the caller bypass Save.
        /// </summary>
        public TradeAccount GetAccount(BrokerAccount brokerAccount)
        {
            lock (_accountLock)
            {
                Load();
                return Accounts.Find(x => x.BrokerAccount == brokerAccount);
            }
        }

        /// <summary>
        /// A null group yields an empty list instead of every account.
        /// </summary>
        public List<TradeAccount> GetAccounts(TradeGroup group, bool? isChecked = null, bool sortDefault = true)
        {
            if (group == null)
                return new List<TradeAccount>();
            return GetAccounts(group.GroupID, isChecked, sortDefault);
        }

        /// <summary>
        /// A blank groupID means all accounts; isChecked, when given, keeps only entries whose
        /// IsAvailable equals it.
        /// </summary>
        public List<TradeAccount> GetAccounts(string groupID = "", bool? isChecked = null, bool sortDefault = true)
        {
            lock (_accountLock)
            {
                Load(); List<TradeAccount> accounts = new List<TradeAccount>();
                var list = String.IsNullOrWhiteSpace(groupID) ? Accounts : Accounts.FindAll(x => x.GroupID == groupID);
                // Deep copies are added to the result so callers never hold live entries.
                if (list == null || list.Count == 0) return accounts; list = !isChecked.HasValue ? list : list.FindAll(x => x.IsAvailable == isChecked);
                list.ForEach(x => accounts.Add(x.DeepCopy()));
                // Without sorting, the result keeps the stored order.
                if (!sortDefault) return accounts;
                // Across all accounts the order is by AddTime; within one group it is by Sequence.
                if (String.IsNullOrWhiteSpace(groupID))
                    return accounts.OrderBy(x => x.AddTime).ToList();
                return accounts.OrderBy(x => x.Sequence).ToList();
            }
        }

        /// <summary>
        /// Login state comes from whether TradeCallerManager holds a caller for the account, not
        /// from this list.
        /// </summary>
        public bool GetLoginStatus(BrokerAccount brokerAccount)
        {
            return TradeCallerManager.Instance.Exists(brokerAccount);
        }

        /// <summary>
        /// The passed object itself becomes the live entry; AddTradeAccount stamps its AddTime and
        /// may set its Sequence.
        /// </summary>
        public ResultInfo AddAccount(TradeAccount account)
        {
            if (account?.BrokerAccount == null)
                return new ResultInfo(-1, "账号不存在");
            lock (_accountLock)
            {
                Load();
                // Duplicates are detected by BrokerAccount equality, so the same broker account
                // cannot be added twice.
                if (Accounts.FindIndex(x => x.BrokerAccount == account.BrokerAccount) >= 0)
                    return new ResultInfo(-1, "此账户已存在，不可重复添加");
                AddTradeAccount(account);
                Save();
            }
            // Raised outside the lock so handlers can call back into this manager.
            AccountChanged?.Invoke(account, MutliTradeAccountOperate.Added);
            return new ResultInfo();
        }

        /// <summary>转发此账号的交易。</summary>
        /// <param name="accounts">交易账号</param>
        /// <param name="isAvailable">是否允许转发此账号发送的交易;true-允许；false-禁止</param>
        public ResultInfo SetAccountIsAvailable(List<BrokerAccount> accounts, bool isAvailable)
        {
            // An empty request and a request that matches no stored account both report that the
            // account does not exist.
            if (accounts == null || accounts.Count == 0)
                return new ResultInfo(-1, "账号不存在");
            List<TradeAccount> list;
            lock (_accountLock)
            {
                Load();
                var exist = Accounts.FindAll(x => accounts.Contains(x.BrokerAccount));
                if (exist.Count == 0)
                    return new ResultInfo(-1, "账号不存在");
                // Only accounts whose flag actually changes are captured, as copies taken before
                // the update; if none change, nothing is saved and no event fires.
                list = exist.FindAll(x => x.IsAvailable != isAvailable).Select(x => x.DeepCopy())
                    .ToList();
                if (list.Count == 0)
                    return new ResultInfo();
                exist.ForEach(x => x.IsAvailable = isAvailable);
                Save();
            }

            foreach (var temp in list)
                AccountGroupChanged?.Invoke(temp.BrokerAccount, temp.GroupID, temp.GroupID);
            return new ResultInfo();
        }

        /// <summary>
        /// Raises AccountChanged with the live entry after saving.
        /// </summary>
        public ResultInfo SetAccountUserOrderShare(BrokerAccount account, int orderShare)
        {
            TradeAccount exist;
            lock (_accountLock)
            {
                Load();
                exist = Accounts.Find(x => x.BrokerAccount == account);
                if (exist == null)
                    return new ResultInfo(-1, "账号不存在");
                exist.OrderShare = orderShare;
                Save();
            }

            AccountChanged?.Invoke(exist, MutliTradeAccountOperate.ChangeOrderType);
            return new ResultInfo();
        }

        /// <summary>
        /// Saves the new multiple without raising any event.
        /// </summary>
        public ResultInfo SetAccountUserOrderMultiple(BrokerAccount account, decimal orderMultiple)
        {
            lock (_accountLock)
            {
                Load();
                var exist = Accounts.Find(x => x.BrokerAccount == account);
                if (exist == null)
                    return new ResultInfo(-1, "账号不存在");
                exist.OrderMultiple = orderMultiple;
                Save();
            }

            return new ResultInfo();
        }

        public ResultInfo SetAccountUserName(BrokerAccount account, string userName)
        {
            TradeAccount exist;
            lock (_accountLock)
            {
                Load();
                exist = Accounts.Find(x => x.BrokerAccount == account);
                if (exist == null)
                    return new ResultInfo(-1, "账号不存在");
                exist.UserName = userName;
                Save();
            }

            AccountChanged?.Invoke(exist, MutliTradeAccountOperate.UpdateName);
            return new ResultInfo();
        }

        /// <summary>
        /// Edits the stored entry's BrokerAccount in place; no event is raised.
        /// </summary>
        public ResultInfo SetAccountApi(BrokerAccount account, int apiID)
        {
            lock (_accountLock)
            {
                Load();
                var exist = Accounts.Find(x => x.BrokerAccount == account);
                if (exist == null)
                    return new ResultInfo(-1, "账号不存在");
                exist.BrokerAccount.ApiID = apiID;
                Save();
            }

            return new ResultInfo();
        }

        /// <summary>
        /// Sets counter and API together in one save; no event is raised.
        /// </summary>
        public ResultInfo SetAccountCounter(BrokerAccount account, int counterID, int apiID)
        {
            lock (_accountLock)
            {
                Load();
                var exist = Accounts.Find(x => x.BrokerAccount == account);
                if (exist == null)
                    return new ResultInfo(-1, "账号不存在");
                exist.BrokerAccount.CounterID = counterID;
                exist.BrokerAccount.ApiID = apiID;
                Save();
            }

            return new ResultInfo();
        }

        public ResultInfo SetAccountPassword(BrokerAccount account, string password)
        {
            // A blank password is rejected before the list is loaded; the new one is kept in plain
            // text in memory and encrypted only by Save.
            if (String.IsNullOrWhiteSpace(password))
                return new ResultInfo(-1, "新密码为空");
            lock (_accountLock)
            {
                Load();
                var exit = Accounts.Find(x => x.BrokerAccount == account);
                if (exit == null)
                    return new ResultInfo(-1, "账号不存在");
                exit.BrokerAccount.Password = password;
                Save();
            }

            return new ResultInfo();
        }

        /// <summary>
        /// Matching is by BrokerAccount, so a copy obtained from GetAccounts can be passed in.
        /// </summary>
        public ResultInfo Remove(TradeAccount account)
        {
            if (account?.BrokerAccount == null)
                return new ResultInfo(-1, "此账号已不存在");
            lock (_accountLock)
            {
                Load();
                int index = Accounts.FindIndex(x => x.BrokerAccount == account.BrokerAccount);
                if (index < 0)
                    return new ResultInfo(-1, "此账号已不存在");
                Accounts.RemoveAt(index);
                Save();
            }

            // After removal: order-parent cleanup starts, AccountChanged fires,
            // AccountGroupChanged reports an empty new group with the old group, and the account
            // is logged out.
            RemoveOrderParent(account.BrokerAccount, account.GroupID);
            AccountChanged?.Invoke(account, MutliTradeAccountOperate.Removed);
            AccountGroupChanged?.Invoke(account.BrokerAccount, string.Empty, account.GroupID);
            TradeCallerManager.Instance.Logout(account.BrokerAccount, false);
            return new ResultInfo();
        }

        public ResultInfo SetAccountGroup(BrokerAccount account, string groupID)
        {
            string srcGroupID = null;
            TradeAccount exist;
            TradeAccount top = null;
            lock (_accountLock)
            {
                Load();
                exist = Accounts.Find(x => x.BrokerAccount == account);
                if (exist == null)
                    return new ResultInfo(-1, "此账号不存在");
                srcGroupID = exist.GroupID;
                var lst = Accounts.FindAll(x => x.GroupID == groupID);
                // The account goes after the target group's last member, e.g. existing sequences
                // 0, 1 and 4 give 5; an empty group gives 0.
                exist.Sequence = lst.Count > 0 ? lst.Select(x => x.Sequence).Max() + 1 : 0;
                exist.GroupID = groupID;
                //启用之后，需要将账号移动到最后
                exist.IsAvailable = true;
                Save();
                // Computed after the move, so the moved account is no longer in its source group;
                // if the lowest remaining Sequence is not 0, that account is moved up with UpTop
                // to renumber the group from 0.
                var resetList = Accounts.FindAll(x => x.GroupID == srcGroupID).OrderBy(x => x.Sequence).ToList();
                if (resetList.Count > 0 && resetList[0].Sequence != 0)
                {
                    top = resetList[0];
                }
            }

            // Cleanup, events and UpTop run outside the lock; UpTop takes the lock itself.
            RemoveOrderParent(account, srcGroupID);
            AccountChanged?.Invoke(exist, MutliTradeAccountOperate.ChangeGroup);

            if (top != null)
                UpTop(top.BrokerAccount);

            AccountGroupChanged?.Invoke(account, groupID, srcGroupID);
            return new ResultInfo();
        }

        /// <summary>
        /// Returns false for an unknown account or one without a group. The chosen account gets
        /// Sequence 0 and the others get 1, 2, … in stored list order, not in their previous
        /// Sequence order. For example, with stored order A, B, C and B moved up, the result is
        /// B=0, A=1, C=2.
        /// </summary>
        public bool UpTop(BrokerAccount account)
        {
            TradeAccount upAccount;
            lock (_accountLock)
            {
                Load();
                upAccount = Accounts.Find(x => x.BrokerAccount == account);
                if (upAccount == null || string.IsNullOrEmpty(upAccount.GroupID))
                    return false;
                var list = Accounts.FindAll(x => x.GroupID == upAccount.GroupID);
                upAccount.Sequence = 0;
                int num = 1;
                list.ToList().ForEach(x =>
                {
                    // Every member of the group, the chosen account included, has its
                    // OrderMultiple and OrderShare reset to 1.
                    x.OrderMultiple = 1;
                    x.OrderShare = 1;
                    if (x.BrokerAccount != account)
                    {
                        x.Sequence = num;
                        num++;
                    }
                });

                Save();
            }

            AccountChanged?.Invoke(upAccount, MutliTradeAccountOperate.UpTop);
            return true;
        }

        /// <summary>
        /// Members keep their Sequence and only lose their group ID; no events or order-parent
        /// cleanup follow.
        /// </summary>
        public void RemoveAccountsGroup(string groupID)
        {
            if (string.IsNullOrWhiteSpace(groupID))
                return;
            lock (_accountLock)
            {
                Load();
                Accounts.FindAll(x => x.GroupID == groupID).ForEach(x => x.GroupID = string.Empty);
                Save();
            }
        }

        /// <summary>
        /// Fire-and-forget: skipped when there is no group or no IOrderParentService is registered,
        /// and exceptions from the background removal are only logged. groupID serves only as a
        /// guard and is not passed on.
        /// </summary>
        private static void RemoveOrderParent(BrokerAccount account, string groupID)
        {
            if (account == null || string.IsNullOrEmpty(groupID))
                return;
            var orderParentService = ServiceLocator.TryGetService<IOrderParentService>();
            if (orderParentService == null)
                return;
            Task.Run(async () =>
            {
                try
                {
                    await orderParentService.Remove(account).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    LogHelper.Trade.LogError(e.ToString());
                }
            });
        }

        /// <summary>
        /// With an empty list the incoming Sequence is kept. A grouped account follows its group's
        /// highest Sequence, or keeps its own if the group is empty. An ungrouped account follows
        /// the highest Sequence of all accounts, e.g. 0 to 7 gives 8.
        /// </summary>
        private void AddTradeAccount(TradeAccount account)
        {
            account.AddTime = DateTime.Now;
            if (Accounts.Count > 0)
            {
                var max = Accounts.Select(x => x.Sequence).Max();
                if (!string.IsNullOrEmpty(account.GroupID))
                {
                    var list = Accounts.FindAll(x => x.GroupID == account.GroupID);
                    if (list.Count > 0)
                    {
                        max = list.Select(x => x.Sequence).Max();
                        account.Sequence = max + 1;
                    }
                }
                else
                {
                    account.Sequence = max + 1;
                }
            }

            Accounts.Add(account);
        }

        #region Private Methods

        /// <summary>
        /// Called under _accountLock by every public method. A missing config or list leaves
        /// Accounts unchanged and _isLoaded false, so the next call tries again.
        /// </summary>
        private void Load()
        {
            ListenConfigEvent();
            if (_isLoaded)
                return;
            _loadFailed = false;
            try
            {
                var info = ConfigGateway.GetConfig<TradeAccountListModel>(null);
                if (info?.TradeAccounts == null)
                    return;
                // Convert decrypts each stored password into the in-memory copy.
                Accounts = info.TradeAccounts.Select(Convert).ToList();
                _isLoaded = true;
            }
            catch (Exception e)
            {
                // After a read error the list is emptied and _loadFailed stops Save from writing
                // that empty list over the stored config until a later load succeeds.
                Accounts = new List<TradeAccount>();
                _loadFailed = true;
                LogHelper.Trade.LogError(e.ToString());
            }
        }

        /// <summary>
        /// If IConfigAccessor is not yet registered, the subscription is retried on later Loads.
        /// </summary>
        private void ListenConfigEvent()
        {
            if (_isEvent)
                return;
            var configAccessor = ServiceLocator.TryGetService<IConfigAccessor>();
            if (configAccessor == null)
                return;
            configAccessor.Subscribe<TradeAccountListModel, TradeAccountListModel>(config => config,
                ReloadConfig);
            _isEvent = true;
        }

        /// <summary>
        /// Marks the list as stale under the lock; the actual reload happens lazily on the next
        /// public call.
        /// </summary>
        private void ReloadConfig()
        {
            lock (_accountLock)
            {
                _isLoaded = false;
            }
        }

        private void Save()
        {
            // Skips writing when the gateway is not ready or the last load threw.
            if (!ConfigGateway.IsReady || _loadFailed)
                return;
            try
            {
            
                    var info = new TradeAccountListModel();
                    foreach (var account in Accounts)
                    {
                        // Writes copies whose BrokerAccount has an encrypted password, so the live
                        // entries keep plain text.
                        var temp = account.DeepCopy();
                        temp.BrokerAccount = Convert(account.BrokerAccount);
                        info.TradeAccounts.Add(temp);
                    }

                    ConfigGateway.Accessor.Set<TradeAccountListModel>(info, null);
             
            }
            catch (Exception e)
            {
                LogHelper.Trade.LogError(e.ToString());
            }
        }

        /// <summary>
        /// Stored to in-memory form: a deep copy with a new BrokerAccount holding the five listed
        /// fields and a decrypted password.
        /// </summary>
        private static TradeAccount Convert(TradeAccount src)
        {
            var target = src.DeepCopy();
            target.BrokerAccount = new BrokerAccount()
            {
                CompanyID = src.BrokerAccount.CompanyID,
                CounterID = src.BrokerAccount.CounterID,
                AccountID = src.BrokerAccount.AccountID,
                ApiID = src.BrokerAccount.ApiID,
                Password = DecryptAes(src.BrokerAccount.Password)
            };
            return target;
        }

        /// <summary>
        /// In-memory to stored form: a new BrokerAccount with the same fields and an encrypted
        /// password.
        /// </summary>
        private BrokerAccount Convert(BrokerAccount source)
        {
            return new BrokerAccount()
            {
                CompanyID = source.CompanyID,
                CounterID = source.CounterID,
                AccountID = source.AccountID,
                ApiID = source.ApiID,
                Password = EncryptAes(source.Password)
            };
        }

        private static string EncryptAes(string target)
        {
            // A null password is treated as empty; the UTF-8 bytes are Base64-encoded before being
            // passed to Kc9Router.AesEncrypt.
            string temp = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(target ?? String.Empty));
            return Kc9Router.AesEncrypt(1, temp);
        }

        private static string DecryptAes(string target)
        {
            // Empty input, or an empty result from Kc9Router.AesDecrypt, yields an empty string;
            // otherwise the decrypted Base64 text is decoded back to UTF-8.
            if (String.IsNullOrEmpty(target))
                return String.Empty;
            string temp = Kc9Router.AesDecrypt(1, target);
            if (String.IsNullOrEmpty(temp))
                return String.Empty;
            return Encoding.UTF8.GetString(System.Convert.FromBase64String(temp));
        }

        #endregion
    }
}
