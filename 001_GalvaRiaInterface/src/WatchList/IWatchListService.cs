using System.ComponentModel;
using GalvaRia.Model;

namespace GalvaRia.Interface.WatchList;

/// <summary>
/// None marks no list; BothWatchList is the combined view of the futures and stock lists.
/// </summary>
public enum WatchListType
{
    None,

    /// <summary>
    /// 期货通自选
    /// </summary>
    [Description("期货通自选")]
    FuturesWatchList,

    /// <summary>
    /// 同花顺自选
    /// </summary>
    [Description("同花顺自选")]
    StockWatchList,

    /// <summary>
    /// 全部自选
    /// </summary>
    [Description("全部自选")]
    BothWatchList,

    /// <summary>
    /// 自定义套利
    /// </summary>
    [Description("自定义套利")]
    DiyArbitrageList,
}

/// <summary>
/// Stale means data came back but may be out of date, which is not the same as a transport failure.
/// </summary>
public enum WatchListQueryStatus
{
    Success,
    MissingCredential,
    TransportError,
    InvalidResponse,
    Stale,
}

/// <summary>
/// NoChange is not a failure: the list already matched the request, as when a security is added
/// twice.
/// </summary>
public enum WatchListMutationStatus
{
    Success,
    NoChange,
    InvalidRequest,
    MissingCredential,
    QueryFailed,
    UploadFailed,
    CapacityExceeded,
}

/// <summary>
/// 自选列表管理服务
/// </summary>
public interface IWatchListService
{
    /// <summary>
    /// 自选列表变化事件
    /// </summary>
    event Action<WatchListType, WatchListMutationResult>? WatchListChanged;

    /// <summary>
    /// 查询自选列表
    /// </summary>
    Task<WatchListQueryResult> QueryAsync(bool? futuresOnly = null);

    /// <summary>
    /// 查询本地自选列表
    /// </summary>
    Task<WatchListQueryResult> QueryAllAsync();

    /// <summary>
    /// 同步自选
    /// </summary>
    /// <returns></returns>
    Task SyncNowAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 自选列表种类是否允许被编辑
    /// </summary>
    /// <param name="watchListType"></param>
    /// <returns></returns>
    bool CanMutate(WatchListType watchListType);

    /// <summary>
    /// 自选列表是否包含某个品种
    /// </summary>
    Task<bool> ContainsAsync(Security security, WatchListType watchListType);

    /// <summary>
    /// 自选列表是否包含某个品种(内存缓存中）
    /// </summary>
    bool ContainsInLoadedSnapshot(Security security);

    /// <summary>
    /// 添加品种
    /// </summary>
    Task<WatchListMutationResult> AddAsync(Security security, WatchListType watchListType, bool addToBegin = true);

    /// <summary>
    /// 移除品种
    /// </summary>
    Task<WatchListMutationResult> RemoveAsync(Security security);

    /// <summary>
    /// 置顶
    /// </summary>
    Task<WatchListMutationResult> MoveToTopAsync(Security security, WatchListType watchListType);

    /// <summary>
    /// 置底
    /// </summary>
    Task<WatchListMutationResult> MoveToBottomAsync(Security security, WatchListType watchListType);

    /// <summary>
    /// 移动到指定索引
    /// </summary>
    Task<WatchListMutationResult> MoveToIndexAsync(Security security, WatchListType watchListType, int targetIndex);

    /// <summary>
    /// 替换自选品种(oldSecurity=>newSecurity)
    /// </summary>
    Task<WatchListMutationResult> ReplaceAsync(Security oldSecurity, Security newSecurity, WatchListType watchListType);
}
