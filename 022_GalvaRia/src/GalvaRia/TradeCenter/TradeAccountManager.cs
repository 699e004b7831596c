/*
 * Keeps the trade account list in memory, loads it lazily from the trade configuration store, and
 * writes every change back to that store. Most public methods take _objLock and call EnsureLoaded,
 * which re-reads the list after the store reports a change through the subscription made on first
 * use. They then edit the list and call SaveFile, and raise events only after the lock is
 * released. Passwords are held in plain form in memory and are encrypted only in the copies
 * written to the store. Within a group, Sequence orders the accounts and 0 marks the top account,
 * which SetAccountGroup and UpTop keep renumbered.
 */
using System.Linq.Expressions;
using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.Kc9Routing;
using GalvaRia.TradeCenter.Configuration;

namespace GalvaRia.TradeCenter;

/// <summary>
/// Shape of the stored account list: the type read and written through TradeConfigAccess and the
/// type subscribed to for change notices.
/// </summary>
public class TradeAccountListModel
{
    public List<TradeAccount> TradeAccounts { get; set; }  = [];
}

/// <summary>
/// 本类用于维护交易账户配置信息
/// 1、添加、删除账号，设置指定组别
/// 2、清除组别
/// </summary>
public class TradeAccountManager : ITradeAccountService
{
    private static TradeAccountManager? _instance;
    /// <summary>
    /// Set once a stored list has been copied into Accounts, and cleared by InvalidateProjection
    /// when the store reports a change, so the next EnsureLoaded reads again.
    /// </summary>
    private bool _projectionValid;
    /// <summary>
    /// Becomes true only after a subscription succeeds; until an IConfigAccessor is registered,
    /// every EnsureLoaded tries again.
    /// </summary>
    private bool _configSubscribed;
    /// <summary>
    /// True while the last attempt to read the stored list threw. SaveFile then leaves the stored
    /// list untouched.
    /// </summary>
    private bool _loadFailed;

    /// <summary>
    /// Created on first access with double-checked locking, so concurrent first calls still produce
    /// one instance.
    /// </summary>
    public static TradeAccountManager Instance
    {
        get
        {
            if (_instance is null)
            {
                lock (_instanceLock)
                {
                    _instance ??= new TradeAccountManager();
                }
            }

            return _instance;
        }
    }

    /// <summary>
    /// Guards Accounts and the load flags, and is held across load, edit and save so that each
    /// change is read, applied and persisted as one step.
    /// </summary>
    private readonly object _objLock = new();

    // ==================== 实例状态 ====================
    // 账户列表
    private List<TradeAccount> Accounts { get; set; }  = [];

    private TradeAccountManager()
    {
    }

    // ==================== 静态状态 ====================
    // 静态实例锁对象
    private static readonly object _instanceLock = new();

    // ==================== 事件 ====================
    public event System.Action<TradeAccount, MutliTradeAccountOperate>? AccountChanged;
    public event System.Action<BrokerAccount, string, string>? AccountGroupChanged;

    // ==================== 公开方法 ====================

    /// <summary>
    /// 获取指定账户的账户名称
    /// </summary>
    /// <param name="brokerAccount">经纪账户实例</param>
    public string GetAccountName(BrokerAccount brokerAccount)
    {
        // Uses the stored UserName when present; an unknown account or a blank name falls back to
        // the broker-side name from CompanyCollection.
        lock (_objLock)
        {
            EnsureLoaded();

            var list = Accounts.Find(x => x.BrokerAccount == brokerAccount);
            if (list is null || string.IsNullOrEmpty(list.UserName))
            {
                return CompanyCollection.GetBrokerAccountName(brokerAccount);
            }

            return list.UserName;
        }
    }

    /// <summary>
    /// 获取账号用户名和账号组合名称，如“张三 12345678”,如果未设置用户名，则为“12345678”
    /// </summary>
    /// <param name="brokerAccount">经纪账户实例</param>
    public string GetFullAccountName(BrokerAccount brokerAccount)
    {
        lock (_objLock)
        {
            EnsureLoaded();

            // Starts from the broker account name and prefixes the user name and a space only when
            // one is set, e.g. user name U and account name N give "U N".
            var account = CompanyCollection.GetBrokerAccountName(brokerAccount);
            var data = Accounts.Find(x => x.BrokerAccount == brokerAccount);
            if (data is not null && !string.IsNullOrEmpty(data.UserName))
            {
                account = data.UserName + " " + account;
            }

            return account;
        }
    }

    /// <summary>
    /// 获取指定账户信息
    /// </summary>
    /// <param name="brokerAccount">经纪账户</param>
    public TradeAccount? GetAccount(BrokerAccount brokerAccount)
    {
        lock (_objLock)
        {
            EnsureLoaded();

            // Returns the stored instance, not a copy, so changes made through it alter the
            // in-memory list without being saved or announced.
            return Accounts.Find(x => x.BrokerAccount == brokerAccount);
        }
    }

    public List<TradeAccount> GetAccounts(TradeGroup? group, bool? isChecked = null, bool sortDefault = true)
    {
        // A null group yields an empty list, not all accounts as a blank groupID does in the other
        // overload.
        if (group is null)
        {
            return new List<TradeAccount>();
        }

        return GetAccounts(group.GroupID, isChecked, sortDefault);
    }

    /// <summary>
    /// 获取指定组账户组列表
    /// </summary>
    /// <param name="groupID">分组ID，如果为空则返回所有账户</param>
    /// <param name="isChecked">是否启用，如果为null则返回所有账户，否则只返回启用或未启用的账户</param>
    /// <param name="sortDefault">是否排序，true时未指定分组按添加时间升序、指定分组按顺序号升序排列，false不排序</param>
    public List<TradeAccount> GetAccounts(string groupID = "", bool? isChecked = null, bool sortDefault = true)
    {
        lock (_objLock)
        {
            EnsureLoaded();

            var accounts = new List<TradeAccount>();
            // A blank groupID selects the live list itself; otherwise the result is a filtered
            // list of the same instances.
            var list = string.IsNullOrWhiteSpace(groupID) ? Accounts : Accounts.FindAll(x => x.GroupID == groupID);
            if (list is null || list.Count == 0)
            {
                return accounts;
            }

            list = isChecked is null
                 ? list
                 : list.FindAll(x => x.IsAvailable == isChecked);
            // Callers receive deep copies, so editing the result never touches the managed list.
            list.ForEach(o => accounts.Add(o.DeepCopy()));
            if (!sortDefault)
            {
                return accounts;
            }

            // Ungrouped queries are ordered by AddTime and group queries by Sequence; e.g. a group
            // with Sequence 2, 0, 1 comes back as 0, 1, 2.
            return string.IsNullOrWhiteSpace(groupID)
                 ? [.. accounts.OrderBy(x => x.AddTime)]
                 : [.. accounts.OrderBy(x => x.Sequence)];
        }
    }

    /// <summary>
    /// 获取指定账户的登录状态
    /// </summary>
    /// <param name="brokerAccount">经纪账户实例</param>
    /// <returns>返回true则表示已登录连接，false则表示还未连接</returns>
    public bool GetLoginStatus(BrokerAccount brokerAccount)
        => TradeCallerManager.Instance.Exists(brokerAccount);

    #region 账户配置处理

    /// <summary>
    /// 添加账号
    /// </summary>
    /// <param name="account">账号信息</param>
    public ResultInfo AddAccount(TradeAccount account)
    {
        // A null account, or one without a BrokerAccount, is rejected before the lock is taken.
        if (account?.BrokerAccount is null)
        {
            return new ResultInfo(-1, "账号不存在");
        }

        lock (_objLock)
        {
            EnsureLoaded();

            // Duplicates are detected by BrokerAccount equality, so each broker account can be
            // added only once.
            var index = Accounts.FindIndex(x => x.BrokerAccount == account.BrokerAccount);
            if (index >= 0)
            {
                return new ResultInfo(-1, "此账户已存在，不可重复添加");
            }

            // Add stores the caller's own instance and sets its AddTime and possibly its Sequence,
            // so the caller sees those values afterwards.
            Add(account);
            SaveFile();
        }

        AccountChanged?.Invoke(account, MutliTradeAccountOperate.AddAccount);

        return new ResultInfo();
    }

    /// <summary>
    /// 设置账户是否启用
    /// </summary>
    /// <param name="accounts">经纪账户列表</param>
    /// <param name="isAvailable">是否启用 是(true) 否(false)</param>
    public ResultInfo SetAccountIsAvailable(List<BrokerAccount> accounts, bool isAvailable)
    {
        if (accounts is null || accounts.Count == 0)
        {
            return new ResultInfo(-1, "账号不存在");
        }

        List<TradeAccount> changedAccounts;
        lock (_objLock)
        {
            EnsureLoaded();

            var list = Accounts.FindAll(x => accounts.Contains(x.BrokerAccount));
            if (list.Count == 0)
            {
                return new ResultInfo(-1, "账号不存在");
            }

            // Snapshots, before any change, only the accounts whose flag will actually flip, so
            // the events below report real transitions. If none flip, the call succeeds without
            // saving or raising events.
            changedAccounts = list.FindAll(x => x.IsAvailable != isAvailable).Select(x => x.DeepCopy()).ToList();
            if (changedAccounts.Count == 0)
            {
                return new ResultInfo();
            }

            list.ForEach(o => o.IsAvailable = isAvailable);
            SaveFile();
        }

        foreach (var account in changedAccounts)
        {
            // Old and new group are the same here, so the event reports a change of enablement
            // rather than a move.
            AccountGroupChanged?.Invoke(account.BrokerAccount, account.GroupID, account.GroupID);
        }

        return new ResultInfo();
    }

    /// <summary>
    /// 账号默认手数
    /// </summary>
    /// <param name="account">经纪账号</param>
    /// <param name="orderShare">设置的手数</param>
    public ResultInfo SetAccountUserOrderShare(BrokerAccount account, int orderShare)
    {
        TradeAccount data;

        lock (_objLock)
        {
            EnsureLoaded();

            var info = Accounts.Find(x => x.BrokerAccount == account);
            if (info is null)
            {
                return new ResultInfo(-1, "账号不存在");
            }

            // The event receives the live stored instance, not a snapshot.
            data = info;
            info.OrderShare = orderShare;
            SaveFile();
        }

        AccountChanged?.Invoke(data, MutliTradeAccountOperate.SetAccountUserOrderShare);

        return new ResultInfo();
    }

    /// <summary>
    /// 账号下单倍数
    /// </summary>
    /// <param name="account">经纪账号</param>
    /// <param name="orderMultiple">倍数</param>
    public ResultInfo SetAccountUserOrderMultiple(BrokerAccount account, decimal orderMultiple)
    {
        lock (_objLock)
        {
            EnsureLoaded();

            var info = Accounts.Find(x => x.BrokerAccount == account);
            if (info is null)
            {
                return new ResultInfo(-1, "账号不存在");
            }

            // Unlike SetAccountUserOrderShare, this setter raises no event.
            info.OrderMultiple = orderMultiple;
            SaveFile();
        }

        return new ResultInfo();
    }

    /// <summary>
    /// 设置账户的用户名
    /// </summary>
    /// <param name="account">经纪账户</param>
    /// <param name="userName">用户名</param>
    public ResultInfo SetAccountUserName(BrokerAccount account, string userName)
    {
        TradeAccount data;
        lock (_objLock)
        {
            EnsureLoaded();

            var info = Accounts.Find(x => x.BrokerAccount == account);
            if (info is null)
            {
                return new ResultInfo(-1, "账号不存在");
            }

            data = info;

            info.UserName = userName;
            SaveFile();
        }

        AccountChanged?.Invoke(data, MutliTradeAccountOperate.ModifyAccountUserName);

        return new ResultInfo();
    }

    /// <summary>
    /// 设置账户的ApiID
    /// </summary>
    /// <param name="account">经纪账户</param>
    /// <param name="apiID">apiID</param>
    public ResultInfo SetAccountApi(BrokerAccount account, int apiID)
    {
        lock (_objLock)
        {
            EnsureLoaded();

            var info = Accounts.Find(x => x.BrokerAccount == account);
            if (info is null)
            {
                return new ResultInfo(-1, "账号不存在");
            }

            // Changes ApiID on the stored BrokerAccount and raises no event.
            info.BrokerAccount.ApiID = apiID;
            SaveFile();
        }

        return new ResultInfo();
    }

    /// <summary>
    /// 设置账户的CounterID
    /// </summary>
    /// <param name="account">经纪账户</param>
    /// <param name="counterID">counterID</param>
    /// <param name="apiID">apiID</param>
    public ResultInfo SetAccountCounter(BrokerAccount account, int counterID, int apiID)
    {
        lock (_objLock)
        {
            EnsureLoaded();

            var info = Accounts.Find(x => x.BrokerAccount == account);
            if (info is null)
            {
                return new ResultInfo(-1, "账号不存在");
            }

            info.BrokerAccount.CounterID = counterID;
            info.BrokerAccount.ApiID = apiID;
            SaveFile();
        }

        return new ResultInfo();
    }

    /// <summary>
    /// 设置账户登录新密码
    /// </summary>
    /// <param name="account">账户信息</param>
    /// <param name="password">新密码</param>
    public ResultInfo SetAccountPassword(BrokerAccount account, string password)
    {
        // Blank or whitespace passwords are refused; the value is kept plain in memory and is
        // encrypted by SaveFile.
        if (string.IsNullOrWhiteSpace(password))
        {
            return new ResultInfo(-1, "新密码为空");
        }

        lock (_objLock)
        {
            EnsureLoaded();

            var info = Accounts.Find(x => x.BrokerAccount == account);
            if (info is null)
            {
                return new ResultInfo(-1, "账号不存在");
            }

            info.BrokerAccount.Password = password;
            SaveFile();
        }

        return new ResultInfo();
    }

    /// <summary>
    /// 删除账户
    /// </summary>
    /// <param name="account">账户</param>
    public ResultInfo Remove(TradeAccount account)
    {
        if (account?.BrokerAccount is null)
        {
            return new ResultInfo(-1, "此账号已不存在");
        }

        lock (_objLock)
        {
            EnsureLoaded();

            var index = Accounts.FindIndex(x => x.BrokerAccount == account.BrokerAccount);
            if (index < 0)
            {
                return new ResultInfo(-1, "此账号已不存在");
            }

            Accounts.RemoveAt(index);
            SaveFile();
        }

        // Follow-up work runs outside the lock in this order: clear the old group's parent orders
        // in the background, announce the removal, report a move from the old group to no group,
        // then log the account out.
        RemoveAccountOrders(account.BrokerAccount, account.GroupID);
        AccountChanged?.Invoke(account, MutliTradeAccountOperate.RemoveAccount);
        AccountGroupChanged?.Invoke(account.BrokerAccount, string.Empty, account.GroupID);
        TradeCallerManager.Instance.Logout(account.BrokerAccount, false);

        return new ResultInfo();
    }

    /// <summary>
    /// 设置账号组别
    /// </summary>
    /// <param name="account">经纪账户</param>
    /// <param name="groupID">组别ID</param>
    public ResultInfo SetAccountGroup(BrokerAccount account, string groupID)
    {
        string oldGroupID;
        TradeAccount target;
        TradeAccount? promoted = null;
        lock (_objLock)
        {
            EnsureLoaded();

            var accountInfo = Accounts.Find(x => x.BrokerAccount == account);
            if (accountInfo is null)
            {
                return new ResultInfo(-1, "此账号不存在");
            }

            oldGroupID = accountInfo.GroupID;
            var list = Accounts.FindAll(x => x.GroupID == groupID);
            // Places the account after the target group's highest Sequence, or at 0 in an empty
            // group; e.g. target Sequences 0, 1, 3 give 4. An account already in that group counts
            // itself and so moves to the end.
            accountInfo.Sequence = list.Count > 0 ? list.Select(x => x.Sequence).Max() + 1 : 0;
            accountInfo.GroupID = groupID;
            // Moving into a group always re-enables the account.
            accountInfo.IsAvailable = true; 
            SaveFile();
            target = accountInfo;

            // After the move, if the old group's lowest remaining Sequence is not 0 (its top
            // account left), that account is promoted. UpTop refuses accounts with no group, so
            // nothing changes when the old group was empty.
            var oldList = Accounts.FindAll(x => x.GroupID == oldGroupID).OrderBy(x => x.Sequence).ToList();
            if (oldList.Count > 0 && oldList[0].Sequence != 0)
            {
                promoted = oldList[0];
            }
        }

        RemoveAccountOrders(account, oldGroupID);
        AccountChanged?.Invoke(target, MutliTradeAccountOperate.ChangeAccountGroup);
        if (promoted is not null)
        {
            // Called after the lock is released. UpTop takes the lock itself and raises its own
            // AccountChanged before the AccountGroupChanged below.
            UpTop(promoted.BrokerAccount);
        }
        AccountGroupChanged?.Invoke(account, groupID, oldGroupID);

        return new ResultInfo();
    }

    /// <summary>
    /// 账号组置顶
    /// </summary>
    /// <param name="account">经纪账户</param>
    /// <returns>操作结果</returns>
    public bool UpTop(BrokerAccount account)
    {
        TradeAccount target;
        lock (_objLock)
        {
            EnsureLoaded();

            var currentInfo = Accounts.Find(x => x.BrokerAccount == account);
            if (currentInfo is null || string.IsNullOrEmpty(currentInfo.GroupID))
            {
                return false;
            }

            var list = Accounts.FindAll(x => x.GroupID == currentInfo.GroupID);
            // The chosen account becomes 0 and every other member is renumbered 1, 2, … in list
            // order, not in previous Sequence order; e.g. members A, B, C with C chosen end as
            // C=0, A=1, B=2.
            currentInfo.Sequence = 0;
            var index = 1;
            foreach (var data in list)
            {
                // Every member of the group, the chosen one included, has OrderMultiple and
                // OrderShare reset to 1.
                data.OrderMultiple = 1;
                data.OrderShare = 1;
                if (data.BrokerAccount == account)
                {
                    continue;
                }

                data.Sequence = index;
                index++;
            }

            SaveFile();
            target = currentInfo;
        }

        AccountChanged?.Invoke(target, MutliTradeAccountOperate.UpAccountToTop);

        return true;
    }

    /// <summary>
    /// 移除组账户集合
    /// </summary>
    /// <param name="groupID">组ID</param>
    public void RemoveAccountsGroup(string groupID)
    {
        if (string.IsNullOrWhiteSpace(groupID))
        {
            return;
        }

        lock (_objLock)
        {
            EnsureLoaded();

            // Members become ungrouped but keep their Sequence, and no events are raised.
            Accounts.FindAll(x => x.GroupID == groupID).ForEach(x => x.GroupID = string.Empty);
            SaveFile();
        }
    }

    private static void RemoveAccountOrders(BrokerAccount account, string oldGroupID)
    {
        // An account with no group skips order cleanup, and so does a missing IOrderParentService.
        if (account is null || string.IsNullOrEmpty(oldGroupID))
        {
            return;
        }

        var service = ServiceLocator.TryGetService<IOrderParentService>();
        if (service is null)
        {
            return;
        }

        // Runs in the background without being awaited, so callers return before orders are
        // removed; failures reach only the log.
        _ = Task.Run(async () =>
        {
            try
            {
                await service.Remove(account).ConfigureAwait(false);
            }
            catch (System.Exception ex)
            {
                LogHelper.Trade.LogError(ex.ToString());
            }
        });
    }

    private void Add(TradeAccount account)
    {
        // AddTime is always overwritten here, whatever the caller set.
        account.AddTime = DateTime.Now;
        // Into an empty list the incoming Sequence is kept. A grouped account goes after its
        // group's highest Sequence, or keeps its incoming value if the group is empty. An
        // ungrouped account goes after the highest Sequence across all accounts; e.g. with group G
        // at 0, 1 and an ungrouped account at 5, a new G account gets 2 and a new ungrouped one
        // gets 6.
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

    // ==================== 独立的方法 ====================

    private void EnsureLoaded()
    {
        // Subscription is tried before the validity check, so a store that becomes available later
        // still delivers change notices.
        EnsureConfigSubscribed();
        if (_projectionValid)
        {
            return;
        }

        try
        {
            // _loadFailed is cleared as soon as a read returns, so saving resumes after a read
            // succeeds again.
            var config = TradeConfigAccess.TryGet<TradeAccountListModel>(null);
            _loadFailed = false;
            // When nothing is stored yet, the in-memory list is kept and _projectionValid stays
            // false, so every later call reads again.
            if (config?.TradeAccounts is null)
            {
                return;
            }

            // Stored entries are copied with decrypted passwords; an entry that fails to decode
            // (such as text that is not Base64 after decryption) throws into the catch below.
            Accounts = [.. config.TradeAccounts.Select(CopyWithDecryptedPassword)];
            _projectionValid = true;
        }
        catch (System.Exception ex)
        {
            // A failed read empties the list and sets _loadFailed, so SaveFile will not overwrite
            // the stored list with this empty one; _projectionValid stays false and the next call
            // retries.
            Accounts = [];
            _loadFailed = true;
            LogHelper.Trade.LogError(ex.ToString());
        }
    }

    private void EnsureConfigSubscribed()
    {
        if (_configSubscribed)
        {
            return;
        }

        var accessor = ServiceLocator.TryGetService<IConfigAccessor>();
        if (accessor is null)
        {
            return;
        }

        // The change callback only marks the projection stale; the reload happens lazily in the
        // next EnsureLoaded.
        accessor.Subscribe<TradeAccountListModel, TradeAccountListModel>(
            config => config,
            InvalidateProjection);
        _configSubscribed = true;
    }

    private void InvalidateProjection()
    {
        // Takes the same lock as the readers, so the flag cannot flip in the middle of another
        // thread's load-edit-save sequence.
        lock (_objLock)
        {
            _projectionValid = false;
        }
    }

    private void SaveFile()
    {
        // 登录配置服务启动前允许保留启动内存状态；服务就绪后作为配置提供程序持久化。
        if (!TradeConfigAccess.IsReady || _loadFailed)
        {
            return;
        }

        try
        {
            // Builds the stored form from deep copies whose BrokerAccount carries the encrypted
            // password, which leaves the in-memory accounts with plain passwords.
            var config = new TradeAccountListModel();
            foreach (var account in Accounts)
            {
                var copy = account.DeepCopy();
                copy.BrokerAccount = CopyWithEncryptedPassword(account.BrokerAccount);
                config.TradeAccounts.Add(copy);
            }

            TradeConfigAccess.Accessor.Set(config, null);
        }
        catch (System.Exception ex)
        {
            // A failed write is only logged; the in-memory change stays and is not rolled back.
            LogHelper.Trade.LogError(ex.ToString());
        }
    }

    private static TradeAccount CopyWithDecryptedPassword(TradeAccount source)
    {
        // Only CompanyID, CounterID, AccountID, ApiID and Password are carried into the new
        // BrokerAccount, so in-memory objects are separate from the stored model.
        var copy = source.DeepCopy();
        copy.BrokerAccount = new()
        {
            CompanyID = source.BrokerAccount.CompanyID,
            CounterID = source.BrokerAccount.CounterID,
            AccountID = source.BrokerAccount.AccountID,
            ApiID = source.BrokerAccount.ApiID,
            Password = Decrypt(source.BrokerAccount.Password)
        };
        return copy;
    }

    private BrokerAccount CopyWithEncryptedPassword(BrokerAccount source) => new()
    {
        CompanyID = source.CompanyID,
        CounterID = source.CounterID,
        AccountID = source.AccountID,
        ApiID = source.ApiID,
        Password = Encrypt(source.Password)
    };

    /// <summary>
    /// 加密
    /// </summary>
    /// <param name="message">字符</param>
    /// <returns>加密字符</returns>
    private static string Encrypt(string message)
    {
        // Null becomes empty, and the text goes from UTF-8 to Base64 before Kc9Router.AesEncrypt
        // with argument 1; Decrypt undoes these steps in reverse.
        var str = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(message ?? string.Empty));
        return Kc9Router.AesEncrypt(1, str);
    }

    /// <summary>
    /// 解密
    /// </summary>
    /// <param name="msgEncrypt">加密的字符</param>
    /// <returns>解密的字符</returns>
    private static string Decrypt(string msgEncrypt)
    {
        // Empty input, or an empty result from Kc9Router.AesDecrypt, yields an empty password
        // instead of an error.
        if (string.IsNullOrEmpty(msgEncrypt))
        {
            return string.Empty;
        }

        var str = Kc9Router.AesDecrypt(1, msgEncrypt);
        if (string.IsNullOrEmpty(str))
        {
            return string.Empty;
        }

        return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(str));
    }

    #endregion
}
