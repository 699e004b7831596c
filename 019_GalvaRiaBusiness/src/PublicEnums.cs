/*
 * Declares shared enums for arbitrage strategy, key codes, command and event kinds, expression
 * items and follow-order choices, plus two interfaces: one for reporting user actions and
 * statuses, one for a watch list store that downloads and uploads snapshots under a write lock
 * key.
 */
using System.ComponentModel;

namespace GalvaRia.Business;

public enum ArbitrageTradeStrategy
{
    [Description("全部同时")]
    Concurrent,
    [Description("区分主动腿")]
    Initiative
}

/// <summary>
/// Values equal the Windows virtual-key codes, where a letter key uses its uppercase ASCII code (P
/// 80, Y 89, Z 90) and F1 to F12 run from 112 to 123.
/// </summary>
public enum CbasVirtualKey
{
    None = 0,
    Back = 8,
    Tab = 9,
    Enter = 13,
    Escape = 27,
    Space = 32,
    PageUp = 33,
    PageDown = 34,
    End = 35,
    Home = 36,
    Left = 37,
    Up = 38,
    Right = 39,
    Down = 40,
    Delete = 46,
    P = 80,
    Y = 89,
    Z = 90,
    F1 = 112,
    F2 = 113,
    F3 = 114,
    F4 = 115,
    F5 = 116,
    F6 = 117,
    F7 = 118,
    F8 = 119,
    F9 = 120,
    F10 = 121,
    F11 = 122,
    F12 = 123
}

public enum CommandMessageType
{
    ShowPriceOederBox,
    RequestPosition,
    StopPositionAndResting,
    RequestOpenOrder,
    ClosePriceOrder,
    ShowFutureOrder,
    ShowCloudWarnWindow,
    ReqForQuote,
    QryForQuote,
    RequestConditionOrder,
    ConditionLineSet,
    ShowConditionWindow,
    OperateConditionOrder,
    ConditionSetButtonStatus,
    OperateStopOrder,
    ShowStopWindow,
    RequestStopOrder,
    TradeLock,
    TrendBSMark,
    CandleBSMark
}

public enum EventTypes
{
    RecievePosition,
    RecieveOpenOrders,
    RecieveStopOrder,
    LoadConditionLine,
    ClearAllConditionLine,
    ConditionLineSet,
    ConditionEraser,
    ConditionStatusCancel
}

/// <summary>
/// Explicit values 0 to 2 keep these integers fixed even if the members are reordered.
/// </summary>
public enum ExpItemType
{
    Operator = 0,
    Security = 1,
    Coefficient = 2
}

public enum FutureCommandType
{
    RegitEvent,
    CancelEvent,
    SendMessage
}

/// <summary>
/// Each Once variant takes an extra onceMark string ahead of the page name; its other parameters
/// match its plain counterpart.
/// </summary>
public interface ICbasReporter
{
    void ReportAction(string pageName, params string[] actionNames);
    void ReportKeyAction(string pageName, GalvaRia.Interface.Cbas.CbasKeyInput keyInput, params string[] actionNames);
    void ReportMouseAction(string pageName, GalvaRia.Interface.Cbas.CbasMouseInput mouseInput, params string[] actionNames);
    void ReportActionOnce(string onceMark, string pageName, params string[] actionNames);
    void ReportKeyActionOnce(string onceMark, string pageName, GalvaRia.Interface.Cbas.CbasKeyInput keyInput, params string[] actionNames);
    void ReportMouseActionOnce(string onceMark, string pageName, GalvaRia.Interface.Cbas.CbasMouseInput mouseInput, params string[] actionNames);
    void ReportStatus(string pageName, params string[] pathSegments);
    void FlushCached();
    void FlushBufferedNow();
    void SetImmediateSending(bool enabled);
}

internal interface IWatchListStore
{
    GalvaRia.Interface.WatchList.WatchListType WatchListType { get; }
    bool CanMutate { get; }
    System.Threading.Tasks.Task<WatchListStoreSnapshot> DownloadAsync();
    /// <summary>
    /// UploadAsync takes an expected lock key next to the snapshot and securities;
    /// TryGetWriteLockKey follows the Try pattern, returning a bool and giving the key or an error
    /// message through out parameters.
    /// </summary>
    System.Threading.Tasks.Task<WatchListStoreUploadResult> UploadAsync(WatchListStoreSnapshot snapshot, System.Collections.Generic.IReadOnlyList<GalvaRia.Model.Security> securities, string expectedLockKey);
    bool TryGetWriteLockKey(out string lockKey, out string errorMessage);
}

public enum InitiativeFollowType
{
    [Description("部分成交不追单")]
    PartialFillNoFollow,
    [Description("部分成交立即追单")]
    PartialFillFollow,
    [Description("不考虑盘口")]
    IgnoreOrder
}

public enum UnInitiativeFollowType
{
    [Description("立即追单")]
    Follow,
    [Description("条件追单")]
    FollowConditionally,
    [Description("不追单")]
    NoFollow
}
