/*
 * Singleton that manages the persisted list of trade groups. Each change reads a fresh copy of the
 * list under _stateLock, edits it, and writes the whole list back through TradeConfigAccess. Both
 * reads and writes copy every group, so callers and the stored model never share TradeGroup
 * instances. Events fire only after the lock is released and only after a successful save, and
 * each carries a copy of the affected group. Login status comes from how many of a group's
 * accounts have a live trade caller. Order sizing is handed to TradeGroupOrderQuantityPolicy,
 * which gets accounts from the account service and balances from the asset center.
 */
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.TradeCenter.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ILogHelper = GalvaRia.Logging.LogHelper;
using ITradeAccountService = GalvaRia.Interface.Trade.ITradeAccountService;
using ITradeGroupService = GalvaRia.Interface.Trade.ITradeGroupService;

namespace GalvaRia.TradeCenter
{
    /// <summary>
    /// Trade group service over the persisted group collection.
    /// </summary>
    public class TradeGroupManager : ITradeGroupService
    {
        #region 事件
        /// <summary>
        /// Each event fires outside the state lock with a detached copy, so a handler that edits
        /// its argument cannot change stored data.
        /// </summary>
        public event Action<TradeGroup> AddTradeGroupEvent;
        public event Action<TradeGroup> RemoveTradeGroupEvent;
        public event Action<TradeGroup> UpdateGroupStrategyEvent;
        #endregion

        /// <summary>
        /// AddGroup refuses once the stored count reaches this value, so at most 10 groups can be
        /// created through it.
        /// </summary>
        private const int MaxGroupNumber = 10;

        private static TradeGroupManager _instance;
        private static readonly object _instanceLock = new object();

        public static TradeGroupManager Instance
        {
            get
            {
                // The outer check skips locking once the instance exists. The inner check stops
                // two threads that both saw null from each creating an instance.
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new TradeGroupManager();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Serializes every read-modify-write of the stored list, so two concurrent changes cannot
        /// both read the same list and overwrite each other's edits.
        /// </summary>
        private readonly object _stateLock = new object();

        private TradeGroupManager()
        {
        }

        /// <summary>
        /// The trade account service, resolved from the service locator at use time.
        /// </summary>
        private static ITradeAccountService AccountService => ServiceLocator.GetService<ITradeAccountService>();

        /// <summary>
        /// Returns copies. If the read fails, it returns an empty list instead of an error.
        /// </summary>
        public List<TradeGroup> GetGroups()
        {
            lock (_stateLock)
            {
                return ReadGroups();
            }
        }

        /// <summary>
        /// 获取登录状态
        /// true：处于登录状态
        /// false：非登录状态
        /// null：部分处于登录状态
        /// </summary>
        public bool? GetLoginStatus(string groupID)
        {
            var accounts = AccountService.GetAccounts(groupID, sortDefault: true);
            // A group with no accounts reports false ("not logged in"), never null.
            if (accounts == null || accounts.Count == 0) return false;
            // An account counts as logged in when TradeCallerManager holds a caller for its broker
            // account.
            var logined = accounts.Count(x => TradeCallerManager.Instance.Exists(x.BrokerAccount));
            return TradeGroupPolicy.ResolveLoginStatus(accounts.Count, logined);
        }

        public bool IsAllAccountsChecked(string groupID)
        {
            // The query asks for unchecked accounts. The result is true when it returns none,
            // which also covers a null result and a group with no accounts.
            var accounts = AccountService.GetAccounts(groupID, isChecked: false, sortDefault: true);
            return accounts == null || accounts.Count == 0;
        }

        public Task<ResultInfo<TradeGroup>> AddGroup(string groupName)
        {
            // A null, empty or whitespace-only name is rejected before any lock or storage access.
            if (string.IsNullOrWhiteSpace(groupName))
            {
                return Task.FromResult(new ResultInfo<TradeGroup>(-1, "交易组名称为空"));
            }

            TradeGroup added;
            lock (_stateLock)
            {
                // A failed read gives an empty list. Carrying on would save a list holding only
                // the new group over the stored ones, so the add stops here.
                if (!TryReadGroups(out var groups))
                {
                    return Task.FromResult(new ResultInfo<TradeGroup>(-1, "读取交易组失败"));
                }
                // The name check compares exact strings, so "A" and "a" count as different groups.
                if (groups.FindIndex(x => x.GroupName == groupName) >= 0)
                {
                    return Task.FromResult(new ResultInfo<TradeGroup>(-1, "该交易组已存在"));
                }
                // With 10 stored groups, 10 >= 10 rejects the add.
                if (groups.Count >= MaxGroupNumber)
                {
                    return Task.FromResult(new ResultInfo<TradeGroup>(-1, "交易组数量已达上限"));
                }
                // The add is refused when this account query returns no accounts.
                if (AccountService.GetAccounts("", null, true).Count == 0)
                {
                    return Task.FromResult(new ResultInfo<TradeGroup>(-1, "请先添加交易账户"));
                }

                // Add puts the new group into the local list in place, and the next line saves
                // that list.
                added = Add(groups, groupName);
                if (!TryWriteGroups(groups))
                {
                    return Task.FromResult(new ResultInfo<TradeGroup>(-1, "保存交易组失败"));
                }
            }

            // Listeners and the returned result each get their own copy, so neither can change the
            // other's data.
            AddTradeGroupEvent?.Invoke(Copy(added));
            return Task.FromResult(new ResultInfo<TradeGroup>(0, "OK", Copy(added)));
        }

        public Task<ResultInfo> RemoveGroup(string groupID)
        {
            TradeGroup removed;
            lock (_stateLock)
            {
                if (!TryReadGroups(out var groups))
                {
                    return Task.FromResult(new ResultInfo(-1, "读取交易组失败"));
                }
                // The group is looked up by GroupID. A missing ID returns the not-found error and
                // leaves storage unchanged.
                var idx = groups.FindIndex(x => x.GroupID == groupID);
                if (idx < 0)
                {
                    return Task.FromResult(new ResultInfo(-1, "该交易组已不存在"));
                }
                removed = groups[idx];
                groups.RemoveAt(idx);
                // If the save fails, the group's accounts stay linked and no event is raised.
                if (!TryWriteGroups(groups))
                {
                    return Task.FromResult(new ResultInfo(-1, "保存交易组失败"));
                }
                // Accounts are detached from the group only after the shortened list is saved, and
                // still inside the lock.
                AccountService.RemoveAccountsGroup(groupID);
            }

            // Order cleanup is awaited outside the lock, because a lock block cannot contain an
            // await.
            return RemoveGroupOrdersAsync(removed);
        }

        private async Task<ResultInfo> RemoveGroupOrdersAsync(TradeGroup removed)
        {
            // With no order service registered, order cleanup is skipped but the removal event
            // still fires.
            var orderParentService = ServiceLocator.TryGetService<Interface.Trade.IOrderParentService>();
            if (orderParentService != null)
            {
                try
                {
                    await orderParentService.Remove(removed.GroupID).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Errors from removing orders are logged and swallowed. The method still
                    // returns a default success result.
                    ILogHelper.Trade.LogError(ex.ToString());
                }
            }

            RemoveTradeGroupEvent?.Invoke(Copy(removed));
            return new ResultInfo();
        }

        public Task<ResultInfo> UpdateGroupStrategy(string groupID, TradeGroupStrategy tradeGroupStrategy)
        {
            TradeGroup target;
            lock (_stateLock)
            {
                if (!TryReadGroups(out var groups))
                {
                    return Task.FromResult(new ResultInfo(-1, "读取交易组失败"));
                }
                // The target is a copy made by TryReadGroups. Setting its strategy changes only
                // the list about to be saved.
                target = groups.Find(x => x.GroupID == groupID);
                if (target == null)
                {
                    return Task.FromResult(new ResultInfo(-1, "该交易组已不存在"));
                }
                target.OrderStrategy = tradeGroupStrategy;
                if (!TryWriteGroups(groups))
                {
                    return Task.FromResult(new ResultInfo(-1, "保存交易组失败"));
                }
            }

            UpdateGroupStrategyEvent?.Invoke(Copy(target));
            return Task.FromResult(new ResultInfo());
        }

        public Task<ResultInfo> UpTop(string groupID)
        {
            lock (_stateLock)
            {
                // ReadGroups turns a read failure into an empty list, so a failed read shows up
                // here as the not-found result from Resequence.
                var reordered = TradeGroupPolicy.Resequence(ReadGroups(), groupID);
                if (reordered == null)
                {
                    return Task.FromResult(new ResultInfo(-1, "该交易组已不存在"));
                }
                if (!TryWriteGroups(reordered))
                {
                    return Task.FromResult(new ResultInfo(-1, "保存交易组失败"));
                }
            }
            return Task.FromResult(new ResultInfo());
        }

        /// <summary>
        /// If the group ID or the account's details cannot be resolved, the input volume is
        /// returned unchanged.
        /// </summary>
        public int GetOrderQuantity(string? groupID, int inputVol, BrokerAccount account)
        {
            TradeGroup group;
            lock (_stateLock)
            {
                // Only the storage read holds the lock. The account service call below runs after
                // the lock is released.
                group = ReadGroups().Find(x => x.GroupID == groupID);
            }
            var accountInfo = AccountService.GetAccount(account);
            if (group == null || accountInfo == null)
            {
                return inputVol;
            }
            return GetOrderQuantity(group, inputVol, accountInfo);
        }

        /// <summary>
        /// A null group gives 0 lots. The policy itself also returns 0 when the account or main
        /// account is missing.
        /// </summary>
        public int GetOrderQuantity(TradeGroup? group, int inputVol, TradeAccount? account)
        {
            if (group == null)
            {
                return 0;
            }

            // The main account is the first account in default order. The ratio-based strategies
            // scale the other accounts against it.
            var allAccounts = AccountService.GetAccounts(group, sortDefault: true);
            var mainAccount = allAccounts?.FirstOrDefault();
            // This list becomes the checkedAccounts argument, which sets the divisor for Average,
            // AccountShare and BalancePro.
            var checkedAccounts = AccountService.GetAccounts(group, true, true);

            var quantity = TradeGroupOrderQuantityPolicy.GetOrderQuantity(group.OrderStrategy, inputVol, account, mainAccount, checkedAccounts, GetAssetInfo);
            ILogHelper.Trade.LogInfo($"TradeGroup, Strategy:{group.OrderStrategy} Account:{account?.BrokerAccount} Quantity:{quantity}");
            return quantity;
        }

        /// <summary>
        /// Returns null when no asset center is set. The policy then treats that balance as 0.
        /// </summary>
        private static AssetInfo GetAssetInfo(BrokerAccount account)
        {
            return DataCenterManger.AssestCenter?.Get(account);
        }

        private static TradeGroup Add(List<TradeGroup> groups, string groupName)
        {
            // Each group gets a new GUID string as its ID and the local time as its creation time.
            var newData = new TradeGroup
            {
                GroupID = Guid.NewGuid().ToString(),
                GroupName = groupName,
                CreateTime = DateTime.Now,
            };

            // The new sequence is one past the current maximum, for example 0, 3, 1 gives 4. With
            // an empty list, Sequence keeps its default value.
            if (groups.Count > 0)
            {
                newData.Sequence = groups.Select(x => x.Sequence).Max() + 1;
            }
            groups.Add(newData);
            return newData;
        }

        /// <summary>
        /// Builds an independent copy of a group (GroupID/GroupName/Sequence/CreateTime/OrderStrategy),
        /// published to listeners instead of the live object.
        /// </summary>
        private static TradeGroup Copy(TradeGroup source)
        {
            // A null source gives null, so Copy can be passed straight to Select.
            if (source == null) return null;
            return new TradeGroup
            {
                GroupID = source.GroupID,
                GroupName = source.GroupName,
                Sequence = source.Sequence,
                CreateTime = source.CreateTime,
                OrderStrategy = source.OrderStrategy,
            };
        }

        /// <summary>
        /// Reads the persisted group collection off the typed config accessor, returning independent
        /// copies. Never throws; any failure degrades to an empty list.
        /// </summary>
        private static List<TradeGroup> ReadGroups()
        {
            // The success flag is dropped. Callers get an empty list on failure and cannot tell it
            // apart from having no groups.
            TryReadGroups(out var groups);
            return groups;
        }

        /// <summary>
        /// Reads the persisted group collection; returns false when the read failed.
        /// </summary>
        private static bool TryReadGroups(out List<TradeGroup> groups)
        {
            try
            {
                // A missing model or a null list is read as no groups, and this still counts as a
                // successful read.
                var model = TradeConfigAccess.TryGet<TradeGroupListModel>();
                groups = model?.TradeGroups?.Select(Copy).ToList() ?? new List<TradeGroup>();
                return true;
            }
            catch (Exception ex)
            {
                ILogHelper.Trade.LogError(ex.ToString());
                groups = new List<TradeGroup>();
                return false;
            }
        }

        /// <summary>
        /// Persists a full copy of the supplied groups. Called inside the state lock.
        /// Never throws.
        /// </summary>
        private static void WriteGroups(List<TradeGroup> groups)
        {
            // The save result is dropped.
            TryWriteGroups(groups);
        }

        /// <summary>
        /// Persists a full copy of the supplied groups; returns false when nothing was stored.
        /// </summary>
        private static bool TryWriteGroups(List<TradeGroup> groups)
        {
            // While the accessor is not ready, writes are dropped and false is returned.
            if (!TradeConfigAccess.IsReady)
            {
                // Returning false makes each caller report the save error before any event is
                // raised.
                return false;
            }
            try
            {
                // Copies are stored so that later edits to the caller's list or its groups do not
                // reach the stored model.
                TradeConfigAccess.Accessor.Set(new TradeGroupListModel
                {
                    TradeGroups = groups.Select(Copy).ToList(),
                });
                return true;
            }
            catch (Exception ex)
            {
                ILogHelper.Trade.LogError(ex.ToString());
                return false;
            }
        }
    }
}
