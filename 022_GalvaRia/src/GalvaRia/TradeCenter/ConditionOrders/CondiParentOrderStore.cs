/*
 * Keeps the mapping from composite parent condition orders to the child order number placed for
 * each account, tagged with a business group id, and persists it through the trade configuration.
 * Every public method takes one lock and loads the list lazily from configuration. After a
 * configuration-change notification, the list is reloaded on the next access. Each change writes
 * the whole list back through SaveFile. Lookups return copies, so callers cannot alter the working
 * list.
 */
namespace GalvaRia.TradeCenter.ConditionOrders;

using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.TradeCenter;
using GalvaRia.TradeCenter.Configuration;

/// <summary>
/// 组合条件单父子关系：记录子条件单与父条件单的映射。
/// 通过配置持久化,确保应用重启后关系依然存在。
/// </summary>
internal sealed class CondiParentOrderStore
{
    /// <summary>
    /// Guards the working list and both flags; the configuration callback takes it too.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// The working copy, changed in place by the Add and Remove methods and handed out only through
    /// Copy.
    /// </summary>
    private List<CondiParentOrder> _parentOrders = new();
    /// <summary>
    /// False until a load succeeds, and false again after a configuration change; while it is
    /// false, every access tries to load.
    /// </summary>
    private bool _workingCopyValid;
    /// <summary>
    /// Set once the subscription is made, so the handler is registered only once.
    /// </summary>
    private bool _configSubscribed;

    /// <summary>
    /// 添加一条父子关系记录(父条件单被创建时调用)。
    /// </summary>
    public void AddParentOrder(string parentOrderId, string groupId)
    {
        if (string.IsNullOrEmpty(parentOrderId))
            return;

        lock (this._lock)
        {
            this.EnsureLoaded();
            // An existing parent id is left as it is, group included, and nothing is saved.
            if (this._parentOrders.Any(x => string.Equals(x.ParentOrderId, parentOrderId, StringComparison.Ordinal)))
                return;

            // A null group id is stored as empty, which is what FindByGroup and RemoveGroup match
            // when given a null group.
            var order = new CondiParentOrder
            {
                ParentOrderId = parentOrderId,
                GroupId = groupId ?? string.Empty,
                ChildOrderNos = new Dictionary<string, string>(StringComparer.Ordinal)
            };
            this._parentOrders.Add(order);
            this.SaveFile();
        }
    }

    /// <summary>
    /// 按账户登记父条件单下的子条件单编号；同一账户已有登记时不覆盖。
    /// </summary>
    public void AddChildOrder(string parentOrderId, BrokerAccount account, string orderNo)
    {
        if (string.IsNullOrEmpty(parentOrderId) || account == null || string.IsNullOrEmpty(orderNo))
            return;

        lock (this._lock)
        {
            this.EnsureLoaded();
            var parent = this._parentOrders.Find(x => string.Equals(x.ParentOrderId, parentOrderId, StringComparison.Ordinal));
            // Children are keyed by AccountID. The first order number registered for an account
            // stays, a later one for the same account is ignored, and an unknown parent is
            // ignored.
            if (parent == null || parent.ChildOrderNos.ContainsKey(account.AccountID))
                return;

            parent.ChildOrderNos[account.AccountID] = orderNo;
            this.SaveFile();
        }
    }

    /// <summary>
    /// 通过子条件单编号查询父条件单记录。
    /// groupId 非空时只在该业务组内匹配。
    /// </summary>
    public CondiParentOrder FindByOrderNo(string orderNo, string groupId)
    {
        if (string.IsNullOrEmpty(orderNo))
            return null;

        lock (this._lock)
        {
            this.EnsureLoaded();
            // 指定 groupId 时只在该组内查找
            var candidates = !string.IsNullOrEmpty(groupId)
                ? this._parentOrders.Where(x => string.Equals(x.GroupId, groupId, StringComparison.Ordinal))
                : this._parentOrders;
            // Looks through child order numbers across all accounts and returns the first parent
            // in list order that holds the number; the result is null when none matches, because
            // Copy passes null through.
            return Copy(candidates.FirstOrDefault(x => x.ChildOrderNos.ContainsValue(orderNo)));
        }
    }

    /// <summary>
    /// 通过父条件单编号查询父条件单记录。
    /// </summary>
    public CondiParentOrder FindById(string parentOrderId)
    {
        if (string.IsNullOrEmpty(parentOrderId))
            return null;

        lock (this._lock)
        {
            this.EnsureLoaded();
            return Copy(this._parentOrders.Find(x => string.Equals(x.ParentOrderId, parentOrderId, StringComparison.Ordinal)));
        }
    }

    /// <summary>
    /// 查询属于同一个业务组的全部父子关系,供部分成功重试时复用已登记的子条件单。
    /// </summary>
    public IReadOnlyList<CondiParentOrder> FindByGroup(string groupId)
    {
        lock (this._lock)
        {
            this.EnsureLoaded();
            // A null group id matches parents stored with an empty group.
            return this._parentOrders
                .Where(x => string.Equals(x.GroupId, groupId ?? string.Empty, StringComparison.Ordinal))
                .Select(Copy)
                .ToList();
        }
    }

    /// <summary>
    /// 移除同一业务组中某个账户的子条件单关系。保留其他账户关系，避免一个账户重试
    /// 时删除另一账户的父子映射；没有子单的父条件单一并移除。
    /// </summary>
    public void RemoveAccount(BrokerAccount account, string groupId)
    {
        if (account == null || string.IsNullOrEmpty(groupId))
            return;

        lock (this._lock)
        {
            this.EnsureLoaded();
            bool changed = false;
            // ToList takes a snapshot of the matches so that parents can be removed from the list
            // inside the loop. Example: group G has P1 {a1:o1, a2:o2} and P2 {a1:o3}; removing a1
            // leaves P1 {a2:o2} and drops P2.
            foreach (var parent in this._parentOrders.Where(x => string.Equals(x.GroupId, groupId, StringComparison.Ordinal)).ToList())
            {
                if (parent.ChildOrderNos.Remove(account.AccountID))
                    changed = true;
                // Also drops parents in the group that never had any children.
                if (parent.ChildOrderNos.Count == 0)
                {
                    this._parentOrders.Remove(parent);
                    changed = true;
                }
            }
            // Saves only when an entry or a parent was actually removed.
            if (changed)
                this.SaveFile();
        }
    }

    /// <summary>
    /// 移除整个业务组的父子关系。
    /// </summary>
    public void RemoveGroup(string groupId)
    {
        lock (this._lock)
        {
            this.EnsureLoaded();
            // RemoveAll returns the number removed, so a group with no matches causes no write.
            if (this._parentOrders.RemoveAll(x => string.Equals(x.GroupId, groupId ?? string.Empty, StringComparison.Ordinal)) > 0)
                this.SaveFile();
        }
    }

    private void EnsureLoaded()
    {
        // A subscription is attempted on every access until a configuration accessor is available.
        this.EnsureConfigSubscribed();
        if (this._workingCopyValid)
            return;

        var loaded = TradeConfigAccess.TryGet<CondiParentOrderListModel>();
        // When configuration has no list, the current working list stays in use and the flag stays
        // false, so the load is tried again on the next access.
        if (loaded?.ParentOrders == null)
            return;

        try
        {
            // Each record is copied, so the working list never shares objects with the
            // configuration model.
            this._parentOrders = loaded.ParentOrders.Select(Copy).ToList();
            this._workingCopyValid = true;
        }
        catch (Exception ex)
        {
            // If any record fails to copy, the list becomes empty and the flag stays false, so the
            // next access tries again.
            this._parentOrders = new List<CondiParentOrder>();
            LogHelper.Trade.LogError("[CondiParentOrderStore] 读取父子关系失败：" + ex);
        }
    }

    private void EnsureConfigSubscribed()
    {
        if (this._configSubscribed)
            return;

        // Returns without setting the flag when no accessor is registered yet.
        var accessor = ServiceLocator.TryGetService<IConfigAccessor>();
        if (accessor == null)
            return;

        // 配置变更时使工作副本失效，下次访问重新加载。
        accessor.Subscribe(
            (CondiParentOrderListModel config) => config,
            InvalidateWorkingCopy);
        this._configSubscribed = true;
    }

    private void InvalidateWorkingCopy()
    {
        // Takes the same lock so that the flag cannot change in the middle of a locked read or
        // write.
        lock (this._lock)
        {
            // 配置热重载会替换文件中的集合；下一次锁内访问需要从最新配置恢复工作副本。
            this._workingCopyValid = false;
        }
    }

    private void SaveFile()
    {
        // When the configuration layer is not ready, changes stay only in memory until a later
        // save succeeds.
        if (!TradeConfigAccess.IsReady)
            return;

        try
        {
            // 持久化前复制独立实例，避免输出模型内部共享同一个父条件单对象。
            TradeConfigAccess.Accessor.Set(new CondiParentOrderListModel
            {
                ParentOrders = this._parentOrders.Select(Copy).ToList()
            });
        }
        catch (Exception ex)
        {
            // Failures are logged, not thrown, so the in-memory change stays in place even when
            // the save fails.
            LogHelper.Trade.LogError("[CondiParentOrderStore] 保存父子关系失败：" + ex);
        }
    }

    private static CondiParentOrder Copy(CondiParentOrder source)
    {
        if (source is null)
            return null;
        // A null ChildOrderNos becomes an empty dictionary, and every copy uses ordinal keys.
        return new CondiParentOrder
        {
            ParentOrderId = source.ParentOrderId,
            GroupId = source.GroupId,
            ChildOrderNos = new Dictionary<string, string>(source.ChildOrderNos ?? new Dictionary<string, string>(), StringComparer.Ordinal)
        };
    }
}

/// <summary>
/// 父子关系列表配置模型。
/// </summary>
internal sealed class CondiParentOrderListModel
{
    /// <summary>
    /// The shape written to and read from configuration; it defaults to an empty list.
    /// </summary>
    public List<CondiParentOrder> ParentOrders { get; set; } = new();
}
