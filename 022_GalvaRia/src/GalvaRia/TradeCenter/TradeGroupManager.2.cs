/*
 * Keeps the list of trade groups in configuration storage and works out per-account order
 * quantities for a group. Every change runs under _groupStorageLock as one cycle: a fresh load of
 * copied groups, checks, an in-memory edit and a save. The events and return values built
 * afterwards, outside the lock, are fresh copies from ToPushModel. Removal also detaches the
 * group's accounts and then clears the group from the order-parent service, when one is
 * registered. Quantity calls pass the group's main account, its checked accounts and an asset
 * lookup to TradeGroupOrderQuantityPolicy.
 */
using GalvaRia.Interface.Trade;

namespace GalvaRia.TradeCenter
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using App.ConditionalOrder;
    using GalvaRia;
    using GalvaRia.Logging;
    using GalvaRia.Model;
    using GalvaRia.ServiceBase.Infrastructure;

    public class TradeGroupManager : ITradeGroupService
    {
        #region Singleton
        private static readonly object _syncRoot = new object();
        private static TradeGroupManager _instance;
        /// <summary>
        /// AddGroup compares this with the stored count before adding, so with 10 groups stored the
        /// eleventh add is rejected.
        /// </summary>
        private const int MAX_GROUP_COUNT = 10;

        public static TradeGroupManager Instance
        {
            get
            {
                // The second null check inside the lock stops two threads that both passed the
                // first check from each building an instance.
                if (_instance == null)
                {
                    lock (_syncRoot)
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
        #endregion

        /// <summary>
        /// Serialises each load-edit-save cycle, so two concurrent adds cannot read the same list
        /// and have the later save drop the other's group.
        /// </summary>
        private readonly object _groupStorageLock = new object();

        public event Action<TradeGroup> AddTradeGroupEvent;
        public event Action<TradeGroup> RemoveTradeGroupEvent;
        public event Action<TradeGroup> UpdateGroupStrategyEvent;

        private TradeGroupManager()
        { }

        private static ITradeAccountService AccountService => ServiceLocator.GetService<ITradeAccountService>();

        /// <summary>
        /// 获取当前所有交易组
        /// </summary>
        public List<TradeGroup> GetGroups()
        {
            lock (_groupStorageLock)
            {
                return LoadGroups();
            }
        }

        /// <summary>
        /// 获取交易组登录状态
        /// </summary>
        public bool? GetLoginStatus(string groupID)
        {
            var accounts = AccountService.GetAccounts(groupID, null, true);
            // A group with no accounts, or a null account list, is reported as logged out (false)
            // rather than going through ResolveLoginStatus.
            if (accounts == null || accounts.Count == 0) return false;

            // An account counts as logged in when TradeCallerManager holds a caller for its
            // BrokerAccount; the policy turns the total and logged counts into the nullable
            // status.
            var loggedCount = accounts.Count(d => TradeCallerManager.Instance.Exists(d.BrokerAccount));
            return TradeGroupPolicy.ResolveLoginStatus(accounts.Count, loggedCount);
        }

        public bool IsAllAccountsChecked(string groupID)
        {
            var accounts = AccountService.GetAccounts(groupID, false, true);
            // A null or empty result from the query with false as its second argument yields true.
            return accounts == null || accounts.Count == 0;
        }

        /// <summary>
        /// 新增交易组
        /// </summary>
        public Task<ResultInfo<TradeGroup>> AddGroup(string groupName)
        {
            // Names that are empty or whitespace are rejected before the lock is taken, and
            // nothing is stored.
            if (string.IsNullOrWhiteSpace(groupName))
            {
                return Task.FromResult(new ResultInfo<TradeGroup>(-1, "交易组名称为空", null));
            }

            TradeGroup newTradeGroup;
            lock (_groupStorageLock)
            {
                // On a read failure the method returns before SaveGroups, so the empty fallback
                // list is never written over the stored groups.
                if (!TryLoadGroups(out var tradeGroups))
                {
                    return Task.FromResult(new ResultInfo<TradeGroup>(-1, "读取交易组失败", null));
                }

                // String == is an ordinal, case-sensitive comparison, so "A" and "a" count as
                // different group names.
                if (tradeGroups.FindIndex(d => d.GroupName == groupName) >= 0)
                {
                    return Task.FromResult(new ResultInfo<TradeGroup>(-1, "该交易组已存在", null));
                }

                if (tradeGroups.Count >= MAX_GROUP_COUNT)
                {
                    return Task.FromResult(new ResultInfo<TradeGroup>(-1, "交易组数量已达上限", null));
                }

                // The add is refused while this query, with an empty group ID, returns no
                // accounts.
                if (AccountService.GetAccounts("", null, true).Count == 0)
                {
                    return Task.FromResult(new ResultInfo<TradeGroup>(-1, "请先添加交易账户", null));
                }

                // This only appends to the in-memory list; the SaveGroups call after it is what
                // persists the new group.
                newTradeGroup = AddGroupAndSave(tradeGroups, groupName);
                SaveGroups(tradeGroups);
            }

            // The event is raised after the lock is released, and the event and the result each
            // get their own copy, so a subscriber that edits its copy leaves the caller's result
            // unchanged.
            AddTradeGroupEvent?.Invoke(ToPushModel(newTradeGroup));
            return Task.FromResult(new ResultInfo<TradeGroup>(0, "OK", ToPushModel(newTradeGroup)));
        }

        /// <summary>
        /// 删除交易组
        /// </summary>
        public Task<ResultInfo> RemoveGroup(string groupID)
        {
            TradeGroup tradeGroup;
            lock (_groupStorageLock)
            {
                if (!TryLoadGroups(out var tradeGroups))
                {
                    return Task.FromResult(new ResultInfo(-1, "读取交易组失败"));
                }
                int index = tradeGroups.FindIndex(d => d.GroupID == groupID);
                if (index < 0)
                {
                    return Task.FromResult(new ResultInfo(-1, "该交易组已不存在"));
                }

                tradeGroup = tradeGroups[index];
                tradeGroups.RemoveAt(index);
                // The accounts lose their membership in the same locked step that drops the group
                // from the list.
                AccountService.RemoveAccountsGroup(groupID);
                SaveGroups(tradeGroups);
            }

            // The returned task completes only after the order-parent cleanup and the remove event
            // have run.
            return SafeRemoveTradeGroupsAsync(tradeGroup);
        }

        /// <summary>
        /// 异步同步删除交易组到委托合计
        /// </summary>
        private async Task<ResultInfo> SafeRemoveTradeGroupsAsync(TradeGroup tradeGroup)
        {
            // If no IOrderParentService is registered, the cleanup is skipped and only the event
            // is raised.
            var orderParentService = ServiceLocator.TryGetService<IOrderParentService>();
            if (orderParentService != null)
            {
                try
                {
                    // ConfigureAwait(false) means the remove event may be raised on a thread-pool
                    // thread rather than the caller's context.
                    await orderParentService.Remove(tradeGroup.GroupID).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Cleanup errors are logged and swallowed, so the caller gets a default
                    // ResultInfo whatever the cleanup outcome.
                    LogHelper.Trade.LogError($"{ex}");
                }
            }

            RemoveTradeGroupEvent?.Invoke(ToPushModel(tradeGroup));

            return new ResultInfo();
        }

        /// <summary>
        /// 更新交易组策略
        /// </summary>
        public Task<ResultInfo> UpdateGroupStrategy(string groupID, TradeGroupStrategy tradeGroupStrategy)
        {
            TradeGroup tradeGroup;
            lock (_groupStorageLock)
            {
                if (!TryLoadGroups(out var tradeGroups))
                {
                    return Task.FromResult(new ResultInfo(-1, "读取交易组失败"));
                }
                tradeGroup = tradeGroups.Find(d => d.GroupID == groupID);
                if (tradeGroup == null)
                {
                    return Task.FromResult(new ResultInfo(-1, "该交易组已不存在"));
                }

                // Find returns the element of tradeGroups itself, so setting the strategy here
                // changes the list that SaveGroups writes.
                tradeGroup.OrderStrategy = tradeGroupStrategy;
                SaveGroups(tradeGroups);
            }

            UpdateGroupStrategyEvent?.Invoke(ToPushModel(tradeGroup));

            return Task.FromResult(new ResultInfo());
        }

        /// <summary>
        /// 交易组置顶
        /// </summary>
        public Task<ResultInfo> UpTop(string groupID)
        {
            lock (_groupStorageLock)
            {
                if (!TryLoadGroups(out var loadedGroups))
                {
                    return Task.FromResult(new ResultInfo(-1, "读取交易组失败"));
                }

                // A null result from Resequence is reported as a missing group, and nothing is
                // saved in that case. Reordering raises no event.
                var tradeGroups = TradeGroupPolicy.Resequence(loadedGroups, groupID);
                if (tradeGroups == null)
                {
                    return Task.FromResult(new ResultInfo(-1, "该交易组已不存在"));
                }

                SaveGroups(tradeGroups);
            }

            return Task.FromResult(new ResultInfo());
        }

        #region 策略交易
        /// <summary>
        /// 获取交易数量
        /// </summary>
        public int GetOrderQuantity(string groupID, int inputVol, BrokerAccount account)
        {
            TradeGroup tradeGroup;
            lock (_groupStorageLock)
            {
                tradeGroup = LoadGroups().Find(d => d.GroupID == groupID);
            }

            var tradeAccount = AccountService.GetAccount(account);
            if (tradeGroup == null || tradeAccount == null)
            {
                // This overload passes inputVol through unchanged when the group or account is
                // unknown, while the overload below returns 0 for a null group. For example, an
                // unknown group with inputVol 5 yields 5.
                return inputVol;
            }

            return GetOrderQuantity(tradeGroup, inputVol, tradeAccount);
        }

        public int GetOrderQuantity(TradeGroup group, int inputVol, TradeAccount account)
        {
            if (group == null) return 0;

            // The first account of the group's (null, true) query serves as the main account,
            // which the Multiple and ratio strategies use as the reference. The checked list feeds
            // the Average and proportion strategies.
            var mainAccount = AccountService.GetAccounts(group, null, true)?.FirstOrDefault();
            var checkedAccounts = AccountService.GetAccounts(group, true, true);

            int quantity = TradeGroupOrderQuantityPolicy.GetOrderQuantity(
                group.OrderStrategy,
                inputVol,
                account,
                mainAccount,
                checkedAccounts,
                GetAssetInfo);

            LogHelper.Trade.LogInfo($"TradeGroup, Strategy:{group.OrderStrategy} Account:{account?.BrokerAccount} Quantity:{quantity}");

            return quantity;
        }

        private static AssetInfo GetAssetInfo(BrokerAccount brokerAccount)
        {
            // A null AssestCenter yields null, which the quantity policy treats as a zero balance.
            return DataCenterManger.AssestCenter?.Get(brokerAccount);
        }
        #endregion

        #region 交易组存储管理
        private static TradeGroup AddGroupAndSave(List<TradeGroup> tradeGroups, string groupName)
        {
            var group = new TradeGroup()
            {
                GroupID = Guid.NewGuid().ToString(),
                GroupName = groupName,
                CreateTime = DateTime.Now,
            };

            if (tradeGroups.Count > 0)
            {
                // The new group gets the highest existing Sequence plus one, so sequences 0, 3 and
                // 1 give 4. The first group keeps TradeGroup's default Sequence.
                group.Sequence = tradeGroups.Select(d => d.Sequence).Max() + 1;
            }

            tradeGroups.Add(group);
            return group;
        }

        private static TradeGroup ToPushModel(TradeGroup group)
        {
            if (group == null)
                return null;

            // Only these five properties are copied, so every loaded, saved, pushed or returned
            // group carries just them.
            return new TradeGroup
            {
                GroupID = group.GroupID,
                GroupName = group.GroupName,
                Sequence = group.Sequence,
                CreateTime = group.CreateTime,
                OrderStrategy = group.OrderStrategy
            };
        }

        /// <summary>
        /// Every call reads storage afresh and returns copies; a read failure yields an empty list,
        /// so callers that save afterwards use TryLoadGroups and skip the save on failure.
        /// </summary>
        private static List<TradeGroup> LoadGroups()
        {
            TryLoadGroups(out var groups);
            return groups;
        }

        private static bool TryLoadGroups(out List<TradeGroup> groups)
        {
            try
            {
                var model = ConfigGateway.GetConfig<TradeGroupListModel>(null);
                // A missing model or list still counts as a successful read and gives an empty
                // list. Only an exception makes this return false.
                groups = model?.TradeGroups?.Select(ToPushModel).ToList() ?? new List<TradeGroup>();
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"{ex}");
                groups = new List<TradeGroup>();
                return false;
            }
        }

        private static void SaveGroups(List<TradeGroup> tradeGroups)
        {
            // When the gateway is not ready the save is skipped silently, and callers still report
            // success and raise their events.
            if (!ConfigGateway.IsReady) return;

            try
            {
                var model = new TradeGroupListModel
                {
                    TradeGroups = tradeGroups.Select(ToPushModel).ToList()
                };
                ConfigGateway.Accessor.Set(model, null);
            }
            catch (Exception ex)
            {
                // Write errors are logged and not rethrown, so callers cannot tell that the save
                // failed.
                LogHelper.Trade.LogError($"{ex}");
            }
        }

        #endregion
    }
}
