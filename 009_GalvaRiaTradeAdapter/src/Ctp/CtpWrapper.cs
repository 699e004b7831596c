/*
 * Declares the managed bindings for a native library loaded as libctpwrapper, covering a
 * market-data interface (the MdApi_ functions) and a trading interface (the TraderApi_ functions).
 * Each interface is used through an IntPtr handle that a Create function returns and that every
 * other call of that interface takes as its first argument. Requests go out as Cdecl P/Invoke
 * calls with marshaled strings, scalars or Mac structs passed by reference, usually with an int
 * requestId. Results come back through Cdecl delegates installed by the matching Set functions,
 * and every delegate takes an IntPtr userData as its first parameter. The class keeps no state
 * beyond one constant, so the caller owns each handle and every delegate instance given to native
 * code, and GetCtpApiVersionString is the only method with managed logic.
 */
using System;
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp;

/// <summary>
/// CTP C API 包装层 - P/Invoke 声明
/// </summary>
public static class CtpWrapper
{
    /// <summary>
    /// Library name shared by every DllImport in the class, so pointing the bindings at a
    /// differently named native binary means changing only this constant. When probing, the runtime
    /// adds the platform's file extension, such as .so, .dylib or .dll. Binding happens lazily, so
    /// a missing or misnamed library appears as a DllNotFoundException on the first call into it,
    /// not when the class is first touched, and a missing export appears as an
    /// EntryPointNotFoundException.
    /// </summary>
    private const string LibraryName = "libctpwrapper";

    // ==================== 包装层信息 ====================
    
    /// <summary>
    /// 获取包装层版本
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void GetWrapperVersion(out int major, out int minor, out int patch);

    /// <summary>
    /// 获取 CTP API 版本
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr GetCtpApiVersion();

    /// <summary>
    /// 获取 CTP API 版本字符串
    /// </summary>
    public static string GetCtpApiVersionString()
    {
        // The pointer comes from native code and this method only reads it and never frees it, so
        // the managed side takes no ownership of the buffer it points to.
        var ptr = GetCtpApiVersion();
        // A null pointer maps to an empty string rather than null, so callers can log or compare
        // the version without a null check of their own.
        if (ptr == IntPtr.Zero) return "";
        // PtrToStringAnsi copies bytes up to the first zero terminator into a new managed string,
        // decoding with the system ANSI code page on Windows and as UTF-8 on Unix-like systems
        // under .NET. The ?? fallback keeps the non-null return contract that the previous line
        // also upholds.
        return Marshal.PtrToStringAnsi(ptr) ?? "";
    }

    // ==================== 行情接口 (MdApi) ====================

    #region 行情接口 - 基础操作

    /// <summary>
    /// 创建行情接口实例
    /// </summary>
    /// <param name="flowPath">流文件路径</param>
    /// <param name="isUsingUdp">是否使用 UDP</param>
    /// <param name="isMulticast">是否使用组播</param>
    /// <returns>句柄，0 表示失败</returns>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr MdApi_Create(
        [MarshalAs(UnmanagedType.LPStr)] string flowPath,
        [MarshalAs(UnmanagedType.I1)] bool isUsingUdp,
        [MarshalAs(UnmanagedType.I1)] bool isMulticast);

    /// <summary>
    /// 释放行情接口实例
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void MdApi_Release(IntPtr handle);

    /// <summary>
    /// 初始化行情接口
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void MdApi_Init(IntPtr handle);

    /// <summary>
    /// 等待接口线程结束
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int MdApi_Join(IntPtr handle);

    /// <summary>
    /// 获取当前交易日
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr MdApi_GetTradingDay(IntPtr handle);

    /// <summary>
    /// 注册前置机网络地址
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void MdApi_RegisterFront(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPStr)] string frontAddress);

    /// <summary>
    /// 注册名字服务器网络地址
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void MdApi_RegisterNameServer(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPStr)] string nsAddress);

    #endregion

    #region 行情接口 - SPI 实现

    /// <summary>
    /// 注册前置机连接成功回调
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void MdApi_SetOnFrontConnected(
        IntPtr handle, OnFrontConnectedCallback callback, IntPtr userData);

    /// <summary>
    /// 注册前置机连接断开回调
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void MdApi_SetOnFrontDisconnected(
        IntPtr handle, OnFrontDisconnectedCallback callback, IntPtr userData);

    /// <summary>
    /// 注册心跳超时回调
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void MdApi_SetOnHeartBeatWarning(
        IntPtr handle, OnHeartBeatWarningCallback callback, IntPtr userData);

    /// <summary>
    /// 注册登录响应回调
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void MdApi_SetOnRspUserLogin(
        IntPtr handle, OnRspUserLoginCallback callback, IntPtr userData);

    /// <summary>
    /// 注册登出响应回调
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void MdApi_SetOnRspUserLogout(
        IntPtr handle, OnRspUserLogoutCallback callback, IntPtr userData);

    /// <summary>
    /// 注册错误应答回调
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void MdApi_SetOnRspError(
        IntPtr handle, OnRspErrorCallback callback, IntPtr userData);

    /// <summary>
    /// 注册订阅行情响应回调
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void MdApi_SetOnRspSubMarketData(
        IntPtr handle, OnRspSubMarketDataCallback callback, IntPtr userData);

    /// <summary>
    /// 注册取消订阅行情响应回调
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void MdApi_SetOnRspUnSubMarketData(
        IntPtr handle, OnRspUnSubMarketDataCallback callback, IntPtr userData);

    /// <summary>
    /// 注册深度行情通知回调
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void MdApi_SetOnRtnDepthMarketData(
        IntPtr handle, OnRtnDepthMarketDataCallback callback, IntPtr userData);

    #endregion

    #region 行情接口 - 操作请求

    /// <summary>
    /// 用户登录请求
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int MdApi_ReqUserLogin(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPStr)] string brokerId,
        [MarshalAs(UnmanagedType.LPStr)] string userId,
        [MarshalAs(UnmanagedType.LPStr)] string password,
        int requestId);

    /// <summary>
    /// 登出请求
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int MdApi_ReqUserLogout(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPStr)] string brokerId,
        [MarshalAs(UnmanagedType.LPStr)] string userId,
        int requestId);

    /// <summary>
    /// 订阅行情请求
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int MdApi_SubscribeMarketData(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] instrumentIds,
        int count);

    /// <summary>
    /// 取消订阅行情请求
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int MdApi_UnSubscribeMarketData(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] instrumentIds,
        int count);

    /// <summary>
    /// 订阅询价请求
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int MdApi_SubscribeForQuoteRsp(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] instrumentIds,
        int count);

    /// <summary>
    /// 取消订阅询价请求
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int MdApi_UnSubscribeForQuoteRsp(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] instrumentIds,
        int count);

    #endregion

    #region 行情接口 - 回调委托

    /// <summary>
    /// Shared delegate type that both MdApi_SetOnFrontConnected and TraderApi_SetOnFrontConnected
    /// accept, so changing this signature changes both interfaces at once. Any instance handed to
    /// native code must stay referenced from managed code, for example in a field, for as long as
    /// native code may call it. The garbage collector cannot see native references, and a collected
    /// delegate leaves native code holding a function pointer that no longer works.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnFrontConnectedCallback(IntPtr userData);

    /// <summary>
    /// The reason code arrives as a raw int and is not translated here, so a handler sees exactly
    /// what the native side passes. Like the connected callback, this one type is registered
    /// through both the MdApi and the TraderApi setter.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnFrontDisconnectedCallback(IntPtr userData, int reason);

    /// <summary>
    /// timeLapse is delivered as a plain int with no unit conversion in managed code. The type is
    /// accepted by both MdApi_SetOnHeartBeatWarning and TraderApi_SetOnHeartBeatWarning, so one
    /// handler method can serve both interfaces.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnHeartBeatWarningCallback(IntPtr userData, int timeLapse);

    /// <summary>
    /// With a ref parameter the native side passes a pointer, and the marshaller presents the data
    /// at that pointer to the handler as a ref argument. Mac.RspUserLoginField must match the
    /// native struct's layout field for field, or every later field is read at the wrong offset.
    /// This delegate type is shared by the MdApi and TraderApi login setters.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspUserLoginCallback(IntPtr userData, ref Mac.RspUserLoginField pRspUserLogin);

    /// <summary>
    /// Receives Mac.RspUserLogoutField by reference. The same delegate type is registered through
    /// MdApi_SetOnRspUserLogout and TraderApi_SetOnRspUserLogout, so its struct layout has to suit
    /// both interfaces.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspUserLogoutCallback(IntPtr userData, ref Mac.RspUserLogoutField pRspUserLogout);

    /// <summary>
    /// Unlike the other callbacks near it, this one receives its data as separate arguments rather
    /// than one struct. errorMsg is a raw char pointer that a handler can read as
    /// GetCtpApiVersionString does, by checking for IntPtr.Zero and then calling
    /// Marshal.PtrToStringAnsi. isLast is declared as a one-byte native bool through I1, while the
    /// default P/Invoke bool is the four-byte Win32 BOOL, so both sides must agree on that width.
    /// The type is shared by the MdApi and TraderApi error setters.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspErrorCallback(
        IntPtr userData,
        int errorCode,
        IntPtr errorMsg,
        int requestId,
        [MarshalAs(UnmanagedType.I1)] bool isLast);

    /// <summary>
    /// Takes the same Mac.RspSubMarketDataField as the unsubscribe response delegate. One handler
    /// method with this shape can therefore be bound to both delegate types, and the only way it
    /// can tell subscribe from unsubscribe is which setter it was registered through.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspSubMarketDataCallback(IntPtr userData, ref Mac.RspSubMarketDataField pSpecificInstrument);

    /// <summary>
    /// Uses the same struct type as the subscribe response even though it is registered through
    /// MdApi_SetOnRspUnSubMarketData, so any change to Mac.RspSubMarketDataField affects both
    /// callbacks.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspUnSubMarketDataCallback(IntPtr userData, ref Mac.RspSubMarketDataField pSpecificInstrument);

    /// <summary>
    /// Registered through MdApi_SetOnRtnDepthMarketData. The handler runs on whichever thread the
    /// native library calls from, so any state it shares with other managed threads needs its own
    /// synchronization. An exception that escapes a reverse P/Invoke into native frames is not
    /// supported by .NET and typically terminates the process, so handlers should catch their own
    /// exceptions.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRtnDepthMarketDataCallback(IntPtr userData, ref Mac.DepthMarketDataField pDepthMarketData);

    #endregion

    // ==================== 交易接口 (TraderApi) ====================

    #region 交易接口 - 基础操作

    /// <summary>
    /// 创建交易接口实例
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr TraderApi_Create([MarshalAs(UnmanagedType.LPStr)] string flowPath);

    /// <summary>
    /// 释放交易接口实例
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_Release(IntPtr handle);

    /// <summary>
    /// 初始化交易接口
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_Init(IntPtr handle);

    /// <summary>
    /// 等待接口线程结束
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_Join(IntPtr handle);

    /// <summary>
    /// 获取当前交易日
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr TraderApi_GetTradingDay(IntPtr handle);

    /// <summary>
    /// 注册前置机网络地址
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_RegisterFront(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPStr)] string frontAddress);

    /// <summary>
    /// 注册名字服务器网络地址
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_RegisterNameServer(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPStr)] string nsAddress);

    /// <summary>
    /// 订阅私有流
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SubscribePrivateTopic(IntPtr handle, int resumeType);

    /// <summary>
    /// 订阅公共流
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SubscribePublicTopic(IntPtr handle, int resumeType);

    #endregion

    #region 交易接口 - SPI 实现

    /// <summary>
    /// 前置机连接成功回调
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnFrontConnected(
        IntPtr handle, OnFrontConnectedCallback callback, IntPtr userData);

    /// <summary>
    /// 前置机连接断开回调
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnFrontDisconnected(
        IntPtr handle, OnFrontDisconnectedCallback callback, IntPtr userData);

    /// <summary>
    /// 心跳超时回调
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnHeartBeatWarning(
        IntPtr handle, OnHeartBeatWarningCallback callback, IntPtr userData);

    /// <summary>
    /// 客户端认证响应回调
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspAuthenticate(
        IntPtr handle, OnRspAuthenticateCallback callback, IntPtr userData);

    /// <summary>
    /// 登录响应回调
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspUserLogin(
        IntPtr handle, OnRspUserLoginCallback callback, IntPtr userData);

    /// <summary>
    /// 登出响应回调
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspUserLogout(
        IntPtr handle, OnRspUserLogoutCallback callback, IntPtr userData);

    /// <summary>
    /// 错误应答回调
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspError(
        IntPtr handle, OnRspErrorCallback callback, IntPtr userData);

    /// <summary>
    /// 客户端认证请求（终端认证）
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqAuthenticate(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPStr)] string brokerId,
        [MarshalAs(UnmanagedType.LPStr)] string userId,
        [MarshalAs(UnmanagedType.LPStr)] string userProductInfo,
        [MarshalAs(UnmanagedType.LPStr)] string authCode,
        [MarshalAs(UnmanagedType.LPStr)] string appId,
        int requestId);

    /// <summary>
    /// 登录请求
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqUserLogin(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPStr)] string brokerId,
        [MarshalAs(UnmanagedType.LPStr)] string userId,
        [MarshalAs(UnmanagedType.LPStr)] string password,
        [MarshalAs(UnmanagedType.LPStr)] string userProductInfo,
        [MarshalAs(UnmanagedType.LPStr)] string macAddress,
        [MarshalAs(UnmanagedType.LPStr)] string clientIpAddress,
        byte[]? collectInfo,
        int collectLen,
        int requestId);

    /// <summary>
    /// 登出请求
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqUserLogout(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPStr)] string brokerId,
        [MarshalAs(UnmanagedType.LPStr)] string userId,
        int requestId);

    #endregion

    #region 系统通知回调

    // 报单通知回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRtnOrder(IntPtr handle, OnRtnOrderCallback callback, IntPtr userData);

    // 成交通知回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRtnTrade(IntPtr handle, OnRtnTradeCallback callback, IntPtr userData);

    // 合约交易状态通知回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRtnInstrumentStatus(IntPtr handle, OnRtnInstrumentStatusCallback callback, IntPtr userData);

    // 交易所公告通知回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRtnBulletin(IntPtr handle, OnRtnBulletinCallback callback, IntPtr userData);

    // 交易通知回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRtnTradingNotice(IntPtr handle, OnRtnTradingNoticeCallback callback, IntPtr userData);

    // 提示条件单校验错误回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRtnErrorConditionalOrder(IntPtr handle, OnRtnErrorConditionalOrderCallback callback, IntPtr userData);

    // 执行宣告通知回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRtnExecOrder(IntPtr handle, OnRtnExecOrderCallback callback, IntPtr userData);

    // 报价通知回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRtnQuote(IntPtr handle, OnRtnQuoteCallback callback, IntPtr userData);

    // 询价通知回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRtnForQuoteRsp(IntPtr handle, OnRtnForQuoteRspCallback callback, IntPtr userData);

    // 保证金监控中心用户令牌通知回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRtnCFMMCTradingAccountToken(IntPtr handle, OnRtnCFMMCTradingAccountTokenCallback callback, IntPtr userData);

    // 期权执行预通知回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRtnOptionSelfClose(IntPtr handle, OnRtnOptionSelfCloseCallback callback, IntPtr userData);

    // 组合动作执行通知回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRtnCombAction(IntPtr handle, OnRtnCombActionCallback callback, IntPtr userData);

    #endregion

    #region 银期转账通知回调

    // 银行发起银行资金转期货通知回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRtnFromBankToFutureByBank(IntPtr handle, OnRtnFromBankToFutureByBankCallback callback, IntPtr userData);

    // 银行发起期货资金转银行通知回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRtnFromFutureToBankByBank(IntPtr handle, OnRtnFromFutureToBankByBankCallback callback, IntPtr userData);

    // 银行发起冲正银行转期货通知回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRtnRepealFromBankToFutureByBank(IntPtr handle, OnRtnRepealFromBankToFutureByBankCallback callback, IntPtr userData);

    // 银行发起冲正期货转银行通知回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRtnRepealFromFutureToBankByBank(IntPtr handle, OnRtnRepealFromFutureToBankByBankCallback callback, IntPtr userData);

    // 期货发起银行资金转期货通知回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRtnFromBankToFutureByFuture(IntPtr handle, OnRtnFromBankToFutureByFutureCallback callback, IntPtr userData);

    // 期货发起期货资金转银行通知回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRtnFromFutureToBankByFuture(IntPtr handle, OnRtnFromFutureToBankByFutureCallback callback, IntPtr userData);

    // 期货发起冲正银行转期货请求通知回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRtnRepealFromBankToFutureByFutureManual(IntPtr handle, OnRtnRepealFromBankToFutureByFutureManualCallback callback, IntPtr userData);

    // 期货发起冲正期货转银行请求通知回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRtnRepealFromFutureToBankByFutureManual(IntPtr handle, OnRtnRepealFromFutureToBankByFutureManualCallback callback, IntPtr userData);

    // 期货发起查询银行余额通知回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRtnQueryBankBalanceByFuture(IntPtr handle, OnRtnQueryBankBalanceByFutureCallback callback, IntPtr userData);

    // 冲正银行转期货通知回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRtnRepealFromBankToFutureByFuture(IntPtr handle, OnRtnRepealFromBankToFutureByFutureCallback callback, IntPtr userData);

    // 冲正期货转银行通知回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRtnRepealFromFutureToBankByFuture(IntPtr handle, OnRtnRepealFromFutureToBankByFutureCallback callback, IntPtr userData);

    // 银行开户账户通知回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRtnOpenAccountByBank(IntPtr handle, OnRtnOpenAccountByBankCallback callback, IntPtr userData);

    // 银行注销账户通知回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRtnCancelAccountByBank(IntPtr handle, OnRtnCancelAccountByBankCallback callback, IntPtr userData);

    // 银行变更账户通知回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRtnChangeAccountByBank(IntPtr handle, OnRtnChangeAccountByBankCallback callback, IntPtr userData);

    #endregion

    #region 交易接口 - 响应回调

    // 报单录入响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspOrderInsert(IntPtr handle, OnRspOrderInsertCallback callback, IntPtr userData);

    // 报单操作响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspOrderAction(IntPtr handle, OnRspOrderActionCallback callback, IntPtr userData);

    // 查询投资者持仓响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryInvestorPosition(IntPtr handle, OnRspQryInvestorPositionCallback callback, IntPtr userData);

    // 查询资金账户响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryTradingAccount(IntPtr handle, OnRspQryTradingAccountCallback callback, IntPtr userData);

    // 查询合约响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryInstrument(IntPtr handle, OnRspQryInstrumentCallback callback, IntPtr userData);

    // 查询报单响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryOrder(IntPtr handle, OnRspQryOrderCallback callback, IntPtr userData);

    // 查询成交响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryTrade(IntPtr handle, OnRspQryTradeCallback callback, IntPtr userData);

    // 结算结果确认响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspSettlementInfoConfirm(IntPtr handle, OnRspSettlementInfoConfirmCallback callback, IntPtr userData);

    // 查询客户通知响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryNotice(IntPtr handle, OnRspQryNoticeCallback callback, IntPtr userData);

    // 查询结算信息确认响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQrySettlementInfoConfirm(IntPtr handle, OnRspQrySettlementInfoConfirmCallback callback, IntPtr userData);

    // 查询投资者结算结果响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQrySettlementInfo(IntPtr handle, OnRspQrySettlementInfoCallback callback, IntPtr userData);

    // 查询经纪公司交易参数响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryBrokerTradingParams(IntPtr handle, OnRspQryBrokerTradingParamsCallback callback, IntPtr userData);

    // 查询签约银行响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryContractBank(IntPtr handle, OnRspQryContractBankCallback callback, IntPtr userData);

    // 查询投资者响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryInvestor(IntPtr handle, OnRspQryInvestorCallback callback, IntPtr userData);

    // 查询转帐流水响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryTransferSerial(IntPtr handle, OnRspQryTransferSerialCallback callback, IntPtr userData);

    // 查询银期签约关系响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryAccountregister(IntPtr handle, OnRspQryAccountregisterCallback callback, IntPtr userData);

    // 查询投资者持仓明细响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryInvestorPositionDetail(IntPtr handle, OnRspQryInvestorPositionDetailCallback callback, IntPtr userData);

    // 查询合约保证金率响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryInstrumentMarginRate(IntPtr handle, OnRspQryInstrumentMarginRateCallback callback, IntPtr userData);

    // 查询合约手续费率响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryInstrumentCommissionRate(IntPtr handle, OnRspQryInstrumentCommissionRateCallback callback, IntPtr userData);

    // 期货发起银行资金转期货响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspFromBankToFutureByFuture(IntPtr handle, OnRspFromBankToFutureByFutureCallback callback, IntPtr userData);

    // 期货发起期货资金转银行响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspFromFutureToBankByFuture(IntPtr handle, OnRspFromFutureToBankByFutureCallback callback, IntPtr userData);

    // 期货发起查询银行余额响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQueryBankBalanceByFuture(IntPtr handle, OnRspQueryBankBalanceByFutureCallback callback, IntPtr userData);

    // 用户口令更新响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspUserPasswordUpdate(IntPtr handle, OnRspUserPasswordUpdateCallback callback, IntPtr userData);

    // 资金账户口令更新响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspTradingAccountPasswordUpdate(IntPtr handle, OnRspTradingAccountPasswordUpdateCallback callback, IntPtr userData);

    // 查询期权交易成本响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryOptionInstrTradeCost(IntPtr handle, OnRspQryOptionInstrTradeCostCallback callback, IntPtr userData);

    // 查询期权合约手续费响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryOptionInstrCommRate(IntPtr handle, OnRspQryOptionInstrCommRateCallback callback, IntPtr userData);

    // 查询执行宣告响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryExecOrder(IntPtr handle, OnRspQryExecOrderCallback callback, IntPtr userData);

    // 执行宣告录入响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspExecOrderInsert(IntPtr handle, OnRspExecOrderInsertCallback callback, IntPtr userData);

    // 执行宣告操作响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspExecOrderAction(IntPtr handle, OnRspExecOrderActionCallback callback, IntPtr userData);

    // 执行宣告录入错误回报回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnErrRtnExecOrderInsert(IntPtr handle, OnErrRtnExecOrderInsertCallback callback, IntPtr userData);

    // 询价录入响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspForQuoteInsert(IntPtr handle, OnRspForQuoteInsertCallback callback, IntPtr userData);

    // 询价录入错误回报回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnErrRtnForQuoteInsert(IntPtr handle, OnErrRtnForQuoteInsertCallback callback, IntPtr userData);

    // 查询询价响应回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryForQuote(IntPtr handle, OnRspQryForQuoteCallback callback, IntPtr userData);

    // 报单录入错误回报回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnErrRtnOrderInsert(IntPtr handle, OnErrRtnOrderInsertCallback callback, IntPtr userData);

    // 报单操作错误回报回调
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnErrRtnOrderAction(IntPtr handle, OnErrRtnOrderActionCallback callback, IntPtr userData);

    #endregion

    #region 交易接口 - 操作请求

    /// <summary>
    /// 报单录入请求
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqOrderInsert(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPStr)] string brokerId,
        [MarshalAs(UnmanagedType.LPStr)] string investorId,
        [MarshalAs(UnmanagedType.LPStr)] string instrumentId,
        [MarshalAs(UnmanagedType.LPStr)] string orderRef,
        [MarshalAs(UnmanagedType.LPStr)] string userId,
        sbyte orderPriceType,
        sbyte direction,
        [MarshalAs(UnmanagedType.LPStr)] string combOffsetFlag,
        [MarshalAs(UnmanagedType.LPStr)] string combHedgeFlag,
        double limitPrice,
        int volumeTotalOriginal,
        sbyte timeCondition,
        sbyte volumeCondition,
        int minVolume,
        sbyte contingentCondition,
        double stopPrice,
        sbyte forceCloseReason,
        int isAutoSuspend,
        [MarshalAs(UnmanagedType.LPStr)] string exchangeId,
        int requestId);

    /// <summary>
    /// 报单操作请求（撤单）
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqOrderAction(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPStr)] string brokerId,
        [MarshalAs(UnmanagedType.LPStr)] string investorId,
        int orderActionRef,
        [MarshalAs(UnmanagedType.LPStr)] string orderRef,
        int frontId,
        int sessionId,
        [MarshalAs(UnmanagedType.LPStr)] string exchangeId,
        [MarshalAs(UnmanagedType.LPStr)] string orderSysId,
        sbyte actionFlag,
        [MarshalAs(UnmanagedType.LPStr)] string instrumentId,
        int requestId);

    /// <summary>
    /// 投资者结算结果确认
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqSettlementInfoConfirm(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPStr)] string brokerId,
        [MarshalAs(UnmanagedType.LPStr)] string investorId,
        int requestId);

    /// <summary>
    /// 请求查询投资者持仓
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryInvestorPosition(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPStr)] string brokerId,
        [MarshalAs(UnmanagedType.LPStr)] string investorId,
        [MarshalAs(UnmanagedType.LPStr)] string instrumentId,
        [MarshalAs(UnmanagedType.LPStr)] string exchangeId,
        int requestId);

    /// <summary>
    /// 请求查询资金账户
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryTradingAccount(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPStr)] string brokerId,
        [MarshalAs(UnmanagedType.LPStr)] string investorId,
        [MarshalAs(UnmanagedType.LPStr)] string currencyId,
        int requestId);

    /// <summary>
    /// 请求查询合约
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryInstrument(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPStr)] string instrumentId,
        [MarshalAs(UnmanagedType.LPStr)] string exchangeId,
        [MarshalAs(UnmanagedType.LPStr)] string exchangeInstId,
        [MarshalAs(UnmanagedType.LPStr)] string productId,
        int requestId);

    /// <summary>
    /// 请求查询报单
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryOrder(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPStr)] string brokerId,
        [MarshalAs(UnmanagedType.LPStr)] string investorId,
        [MarshalAs(UnmanagedType.LPStr)] string instrumentId,
        [MarshalAs(UnmanagedType.LPStr)] string exchangeId,
        [MarshalAs(UnmanagedType.LPStr)] string orderSysId,
        [MarshalAs(UnmanagedType.LPStr)] string insertTimeStart,
        [MarshalAs(UnmanagedType.LPStr)] string insertTimeEnd,
        int requestId);

    /// <summary>
    /// 请求查询成交
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryTrade(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPStr)] string brokerId,
        [MarshalAs(UnmanagedType.LPStr)] string investorId,
        [MarshalAs(UnmanagedType.LPStr)] string instrumentId,
        [MarshalAs(UnmanagedType.LPStr)] string exchangeId,
        [MarshalAs(UnmanagedType.LPStr)] string tradeId,
        [MarshalAs(UnmanagedType.LPStr)] string tradeTimeStart,
        [MarshalAs(UnmanagedType.LPStr)] string tradeTimeEnd,
        int requestId);

    /// <summary>
    /// 请求查询合约手续费率
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryInstrumentCommissionRate(
        IntPtr handle,
        ref Mac.QryInstrumentCommissionRateField queryField,
        int requestId);

    /// <summary>
    /// 请求查询合约保证金率
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryInstrumentMarginRate(
        IntPtr handle,
        ref Mac.QryInstrumentMarginRateField queryField,
        int requestId);

    /// <summary>
    /// 请求查询行情
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryDepthMarketData(
        IntPtr handle,
        ref Mac.QryDepthMarketDataField qryDepthMarketData,
        int requestId);

    /// <summary>
    /// 请求查询结算信息确认
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQrySettlementInfoConfirm(
        IntPtr handle,
        ref Mac.QrySettlementInfoConfirmField qrySettlementInfoConfirm,
        int requestId);

    /// <summary>
    /// 请求查询投资者持仓明细
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryInvestorPositionDetail(
        IntPtr handle,
        ref Mac.QryInvestorPositionDetailField queryField,
        int requestId);

    /// <summary>
    /// 请求查询客户通知（简化版）
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryNoticeSimple(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPStr)] string brokerId,
        int requestId);

    /// <summary>
    /// 请求查询结算信息确认（简化版）
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQrySettlementInfoConfirmSimple(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPStr)] string brokerId,
        [MarshalAs(UnmanagedType.LPStr)] string investorId,
        int requestId);

    /// <summary>
    /// 请求查询投资者结算结果（简化版）
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQrySettlementInfoSimple(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPStr)] string brokerId,
        [MarshalAs(UnmanagedType.LPStr)] string investorId,
        [MarshalAs(UnmanagedType.LPStr)] string tradingDay,
        int requestId);

    #endregion

    #region 银期转账接口

    /// <summary>
    /// 请求资金划拨请求（期货发起银行资金转期货）- 简化版
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqFromBankToFutureByFutureSimple(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPStr)] string brokerId,
        [MarshalAs(UnmanagedType.LPStr)] string accountId,
        [MarshalAs(UnmanagedType.LPStr)] string bankId,
        [MarshalAs(UnmanagedType.LPStr)] string bankAccount,
        [MarshalAs(UnmanagedType.LPStr)] string bankPassword,
        [MarshalAs(UnmanagedType.LPStr)] string fundPassword,
        double tradeAmount,
        int sessionId,
        int requestId);

    /// <summary>
    /// 期货发起期货资金转银行请求 - 简化版
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqFromFutureToBankByFutureSimple(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPStr)] string brokerId,
        [MarshalAs(UnmanagedType.LPStr)] string accountId,
        [MarshalAs(UnmanagedType.LPStr)] string bankId,
        [MarshalAs(UnmanagedType.LPStr)] string bankAccount,
        [MarshalAs(UnmanagedType.LPStr)] string bankPassword,
        [MarshalAs(UnmanagedType.LPStr)] string fundPassword,
        double tradeAmount,
        int sessionId,
        int requestId);

    /// <summary>
    /// 期货发起查询银行余额请求 - 简化版
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQueryBankAccountMoneyByFutureSimple(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPStr)] string brokerId,
        [MarshalAs(UnmanagedType.LPStr)] string accountId,
        [MarshalAs(UnmanagedType.LPStr)] string bankId,
        [MarshalAs(UnmanagedType.LPStr)] string bankPassword,
        [MarshalAs(UnmanagedType.LPStr)] string fundPassword,
        int sessionId,
        int requestId);

    #endregion

    #region 交易接口 - 回调委托

    /// <summary>
    /// Registered through TraderApi_SetOnRspAuthenticate. Like every ref-struct callback in this
    /// group, it receives no separate requestId or isLast argument, so a handler has only
    /// Mac.RspAuthenticateField to go on when matching it to a TraderApi_ReqAuthenticate call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspAuthenticateCallback(IntPtr userData, ref Mac.RspAuthenticateField pRspAuthenticate);

    /// <summary>
    /// Handler for TraderApi_SetOnRspOrderInsert that receives Mac.RspOrderInsertField by
    /// reference. Because only the struct arrives, any correlation with the orderRef string passed
    /// to TraderApi_ReqOrderInsert has to come from data inside that struct.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspOrderInsertCallback(IntPtr userData, ref Mac.RspOrderInsertField pInputOrder);

    /// <summary>
    /// Receives Mac.RspOrderActionField by reference through TraderApi_SetOnRspOrderAction. This is
    /// a distinct struct type from the one the error-return action delegate below gets, so the two
    /// handlers cannot share one parameter type.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspOrderActionCallback(IntPtr userData, ref Mac.RspOrderActionField pInputOrderAction);

    /// <summary>
    /// Takes Mac.ErrOrderField, a different type from the RspOrderInsertField of the response
    /// delegate. Handlers for the two insert outcomes therefore need separate signatures even when
    /// they do the same work.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnErrRtnOrderInsertCallback(IntPtr userData, ref Mac.ErrOrderField pErrOrder);

    /// <summary>
    /// Paired in naming with the order-action response but typed with Mac.ErrOrderActionField. The
    /// struct must match its native layout exactly, since marshaling a ref struct reads fields at
    /// fixed offsets.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnErrRtnOrderActionCallback(IntPtr userData, ref Mac.ErrOrderActionField pErrOrderAction);

    /// <summary>
    /// Registered through TraderApi_SetOnRspQryInvestorPosition. The signature carries no isLast
    /// flag, so if one query produces several callbacks, a handler cannot tell from the arguments
    /// alone which call is the final one.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryInvestorPositionCallback(IntPtr userData, ref Mac.InvestorPositionField pInvestorPosition);

    /// <summary>
    /// Receives Mac.TradingAccountField by reference. The separately declared
    /// OnRspQrySecAgentTradingAccountCallback gets a raw pointer instead, so one handler method
    /// cannot be bound to both.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryTradingAccountCallback(IntPtr userData, ref Mac.TradingAccountField pTradingAccount);

    /// <summary>
    /// Takes Mac.InstrumentField by reference. OnRspQryClassifiedInstrumentCallback, declared
    /// further down, gets its instrument as an untyped IntPtr, so code that handles both must read
    /// that pointer into a struct itself.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryInstrumentCallback(IntPtr userData, ref Mac.InstrumentField pInstrument);

    /// <summary>
    /// Shares Mac.OrderField with OnRtnOrderCallback, so one handler method can process both query
    /// results and pushed order updates. A layout change to that struct affects both paths.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryOrderCallback(IntPtr userData, ref Mac.OrderField pOrder);

    /// <summary>
    /// Uses the same Mac.TradeField as OnRtnTradeCallback. Query results and pushed trade
    /// notifications therefore reach handlers in an identical shape, and a single handler method
    /// can be bound to both delegate types.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryTradeCallback(IntPtr userData, ref Mac.TradeField pTrade);

    /// <summary>
    /// Registered through TraderApi_SetOnRtnOrder with the same struct as the order-query response.
    /// Nothing in the arguments marks whether a given call came from a query or a push, apart from
    /// which delegate instance native code invoked.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRtnOrderCallback(IntPtr userData, ref Mac.OrderField pOrder);

    /// <summary>
    /// Pushed trade notification typed with Mac.TradeField, the same as the trade-query delegate.
    /// It runs on a native-chosen thread, so any shared position or fill state it updates needs
    /// synchronization.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRtnTradeCallback(IntPtr userData, ref Mac.TradeField pTrade);

    /// <summary>
    /// Takes Mac.InstrumentStatusField by reference through TraderApi_SetOnRtnInstrumentStatus.
    /// Only the struct is delivered, with no request id, because this is a notification rather than
    /// a response.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRtnInstrumentStatusCallback(IntPtr userData, ref Mac.InstrumentStatusField pInstrumentStatus);

    /// <summary>
    /// Receives Mac.BulletinField by reference. If the struct holds text as fixed-size character
    /// fields, their encoding is set by how Mac.BulletinField is declared, not by anything in this
    /// delegate.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRtnBulletinCallback(IntPtr userData, ref Mac.BulletinField pBulletin);

    /// <summary>
    /// Registered through TraderApi_SetOnRtnTradingNotice, and takes Mac.TradingNoticeInfoField,
    /// which is a different type from anything passed to TraderApi_ReqQryTradingNotice.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRtnTradingNoticeCallback(IntPtr userData, ref Mac.TradingNoticeInfoField pTradingNoticeInfo);

    /// <summary>
    /// Takes Mac.ErrorConditionalOrderField by reference. Like the other Rtn delegates, it carries
    /// no request id, so a handler cannot link it to an earlier request through its arguments.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRtnErrorConditionalOrderCallback(IntPtr userData, ref Mac.ErrorConditionalOrderField pErrorConditionalOrder);

    /// <summary>
    /// Receives Mac.ExecOrderField by reference through TraderApi_SetOnRtnExecOrder. The exec-order
    /// query response further down uses a separate Mac.ExecOrderRspField type, so the two cannot
    /// share a handler signature.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRtnExecOrderCallback(IntPtr userData, ref Mac.ExecOrderField pExecOrder);

    /// <summary>
    /// Takes Mac.QuoteField by reference. OnRspQryQuoteCallback, declared later, receives quotes as
    /// a raw IntPtr, so a shared processing routine would need a managed adapter in front of one of
    /// them.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRtnQuoteCallback(IntPtr userData, ref Mac.QuoteField pQuote);

    /// <summary>
    /// Registered through TraderApi_SetOnRtnForQuoteRsp and typed with Mac.ForQuoteRspField. This
    /// is a different struct from the Mac.ForQuoteField that the for-quote query delegate receives.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRtnForQuoteRspCallback(IntPtr userData, ref Mac.ForQuoteRspField pForQuoteRsp);

    /// <summary>
    /// Receives Mac.CFMMCTradingAccountTokenField by reference. The query-response delegate
    /// OnRspQueryCFMMCTradingAccountTokenCallback instead gets a raw pointer, so one handler method
    /// cannot be bound to both.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRtnCFMMCTradingAccountTokenCallback(IntPtr userData, ref Mac.CFMMCTradingAccountTokenField pCFMMCTradingAccountToken);

    /// <summary>
    /// Takes Mac.OptionSelfCloseField by reference through TraderApi_SetOnRtnOptionSelfClose, while
    /// the insert and action responses for option self-close arrive as untyped pointers in the
    /// delegates further down.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRtnOptionSelfCloseCallback(IntPtr userData, ref Mac.OptionSelfCloseField pOptionSelfClose);

    /// <summary>
    /// Registered through TraderApi_SetOnRtnCombAction with Mac.CombActionField.
    /// OnRspQryCombActionCallback below receives comb actions as a raw IntPtr instead.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRtnCombActionCallback(IntPtr userData, ref Mac.CombActionField pCombAction);

    /// <summary>
    /// One of four delegates typed with Mac.RspTransferFieldNative. The Rsp transfer delegates use
    /// Mac.RspTransferField instead, and the two types are not interchangeable, so swapping one for
    /// the other in a delegate signature would misread the native data.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRtnFromBankToFutureByBankCallback(IntPtr userData, ref Mac.RspTransferFieldNative pRspTransfer);

    /// <summary>
    /// Shares Mac.RspTransferFieldNative with the other Rtn transfer delegates, so one handler
    /// method can be bound to all four of them and branch on which registration it came through.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRtnFromFutureToBankByBankCallback(IntPtr userData, ref Mac.RspTransferFieldNative pRspTransfer);

    /// <summary>
    /// First of six delegates typed with Mac.RspRepealField. Any of those six can be served by one
    /// handler method, since they differ only in the setter that installs them.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRtnRepealFromBankToFutureByBankCallback(IntPtr userData, ref Mac.RspRepealField pRspRepeal);

    /// <summary>
    /// Uses the same Mac.RspRepealField as the other repeal notifications. A layout change to that
    /// struct affects all six delegates at once.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRtnRepealFromFutureToBankByBankCallback(IntPtr userData, ref Mac.RspRepealField pRspRepeal);

    /// <summary>
    /// Uses Mac.RspTransferFieldNative, like the bank-initiated transfer notifications, not the
    /// Mac.RspTransferField of OnRspFromBankToFutureByFutureCallback. Check the exact type when
    /// copying a handler between them.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRtnFromBankToFutureByFutureCallback(IntPtr userData, ref Mac.RspTransferFieldNative pRspTransfer);

    /// <summary>
    /// Notification counterpart typed with Mac.RspTransferFieldNative. The response delegate with a
    /// near-identical name further down takes Mac.RspTransferField, so the two signatures differ.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRtnFromFutureToBankByFutureCallback(IntPtr userData, ref Mac.RspTransferFieldNative pRspTransfer);

    /// <summary>
    /// Receives Mac.RspRepealField by reference. It is registered through
    /// TraderApi_SetOnRtnRepealFromBankToFutureByFutureManual and is distinct from the error-return
    /// manual repeal delegate, which takes raw pointers.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRtnRepealFromBankToFutureByFutureManualCallback(IntPtr userData, ref Mac.RspRepealField pRspRepeal);

    /// <summary>
    /// Shares the repeal struct type with the other repeal notifications. The matching
    /// OnErrRtnRepealFutureToBankByFutureManualCallback below gets untyped pointers instead of this
    /// struct.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRtnRepealFromFutureToBankByFutureManualCallback(IntPtr userData, ref Mac.RspRepealField pRspRepeal);

    /// <summary>
    /// Takes Mac.NotifyQueryAccountFieldNative. The bank-balance response delegate uses
    /// Mac.NotifyQueryAccountField without the Native suffix, and the two are separate types that
    /// must not be confused.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRtnQueryBankBalanceByFutureCallback(IntPtr userData, ref Mac.NotifyQueryAccountFieldNative pNotifyQueryAccount);

    /// <summary>
    /// Registered through TraderApi_SetOnRtnRepealFromBankToFutureByFuture, with the same
    /// Mac.RspRepealField as the manual and bank-initiated repeal delegates.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRtnRepealFromBankToFutureByFutureCallback(IntPtr userData, ref Mac.RspRepealField pRspRepeal);

    /// <summary>
    /// Last of the six Mac.RspRepealField delegates, registered through
    /// TraderApi_SetOnRtnRepealFromFutureToBankByFuture.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRtnRepealFromFutureToBankByFutureCallback(IntPtr userData, ref Mac.RspRepealField pRspRepeal);

    /// <summary>
    /// Takes Mac.OpenAccountField by reference. Each of the three account notifications has its own
    /// struct type, so the handler signatures cannot be shared among them.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRtnOpenAccountByBankCallback(IntPtr userData, ref Mac.OpenAccountField pOpenAccount);

    /// <summary>
    /// Receives Mac.CancelAccountField by reference through TraderApi_SetOnRtnCancelAccountByBank.
    /// Its layout must match the native struct, because the marshaller reads fields at fixed
    /// offsets.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRtnCancelAccountByBankCallback(IntPtr userData, ref Mac.CancelAccountField pCancelAccount);

    /// <summary>
    /// Typed with Mac.ChangeAccountField and registered through
    /// TraderApi_SetOnRtnChangeAccountByBank. It is the third of the account-event delegates, each
    /// of which has its own struct type.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRtnChangeAccountByBankCallback(IntPtr userData, ref Mac.ChangeAccountField pChangeAccount);

    #endregion

    #region 交易接口 - 额外操作请求

    /// <summary>
    /// 查询投资者结算信息
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQrySettlementInfo(
        IntPtr handle,
        ref Mac.QrySettlementInfoField qrySettlementInfo,
        int requestId);

    /// <summary>
    /// 查询经纪公司交易参数
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryBrokerTradingParamsSimple(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPStr)] string brokerId,
        [MarshalAs(UnmanagedType.LPStr)] string investorId,
        int requestId);

    /// <summary>
    /// 查询保证金监控中心用户令牌
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQueryCFMMCTradingAccountToken(
        IntPtr handle,
        ref Mac.QueryCFMMCTradingAccountTokenField queryField,
        int requestId);

    /// <summary>
    /// 查询投资者
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryInvestor(
        IntPtr handle,
        ref Mac.QryInvestorField queryField,
        int requestId);

    /// <summary>
    /// 查询转帐流水
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryTransferSerial(
        IntPtr handle,
        ref Mac.QryTransferSerialField queryField,
        int requestId);

    /// <summary>
    /// 查询签约银行
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryContractBank(
        IntPtr handle,
        ref Mac.QryContractBankField queryField,
        int requestId);

    /// <summary>
    /// 查询银期签约关系
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryAccountregister(
        IntPtr handle,
        ref Mac.QryAccountregisterField queryField,
        int requestId);

    /// <summary>
    /// 查询投资者持仓明细（组合）
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryInvestorPositionCombineDetail(
        IntPtr handle,
        ref Mac.QryInvestorPositionCombineDetailField qryInvestorPositionCombineDetail,
        int requestId);

    /// <summary>
    /// 交易密码修改
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqUserPasswordUpdate(
        IntPtr handle,
        ref Mac.UserPasswordUpdateField queryField,
        int requestId);

    /// <summary>
    /// 资金账户密码修改
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqTradingAccountPasswordUpdate(
        IntPtr handle,
        ref Mac.TradingAccountPasswordUpdateField queryField,
        int requestId);

    /// <summary>
    /// 查询期权交易成本
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryOptionInstrTradeCost(
        IntPtr handle,
        ref Mac.QryOptionInstrTradeCostField queryField,
        int requestId);

    /// <summary>
    /// 查询期权合约手续费
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryOptionInstrCommRate(
        IntPtr handle,
        ref Mac.QryOptionInstrCommRateField queryField,
        int requestId);

    /// <summary>
    /// 查询执行宣告
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryExecOrder(
        IntPtr handle,
        ref Mac.QryExecOrderField queryField,
        int requestId);

    /// <summary>
    /// 执行宣告录入请求
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqExecOrderInsert(
        IntPtr handle,
        ref Mac.InputExecOrderField queryField,
        int requestId);

    /// <summary>
    /// 执行宣告操作请求
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqExecOrderAction(
        IntPtr handle,
        ref Mac.InputExecOrderActionField queryField,
        int requestId);

    /// <summary>
    /// 询价录入请求
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqForQuoteInsert(
        IntPtr handle,
        ref Mac.InputForQuoteField queryField,
        int requestId);

    /// <summary>
    /// 请求查询询价
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryForQuote(
        IntPtr handle,
        ref Mac.QryForQuoteField queryField,
        int requestId);

    #endregion

    #region 交易接口 - 额外回调

    /// <summary>
    /// Shares Mac.SettlementInfoConfirmField with OnRspQrySettlementInfoConfirmCallback, so one
    /// handler method can accept both the confirm response and the confirm-query response.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspSettlementInfoConfirmCallback(IntPtr userData, ref Mac.SettlementInfoConfirmField pSettlementInfoConfirm);

    /// <summary>
    /// Receives Mac.NoticeField by reference through TraderApi_SetOnRspQryNotice. Both
    /// TraderApi_ReqQryNoticeSimple and TraderApi_ReqQryNotice exist as requests, and this single
    /// delegate type is what the notice setter accepts.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryNoticeCallback(IntPtr userData, ref Mac.NoticeField pNotice);

    /// <summary>
    /// Same struct type as the settlement-confirm response. Its handler sees no request id, so
    /// telling apart results from several confirm queries in flight relies on the struct contents.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQrySettlementInfoConfirmCallback(IntPtr userData, ref Mac.SettlementInfoConfirmField pSettlementInfoConfirm);

    /// <summary>
    /// Takes Mac.SettlementInfoField by reference. There are two request forms,
    /// TraderApi_ReqQrySettlementInfoSimple with strings and TraderApi_ReqQrySettlementInfo with a
    /// struct, and both are named as queries for the data this delegate receives.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQrySettlementInfoCallback(IntPtr userData, ref Mac.SettlementInfoField pSettlementInfo);

    /// <summary>
    /// Typed with Mac.BrokerTradingParamsFieldMac, a name distinct from the
    /// Mac.QryBrokerTradingParamsField passed to TraderApi_ReqQryBrokerTradingParams. The request
    /// and response structs are different types.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryBrokerTradingParamsCallback(IntPtr userData, ref Mac.BrokerTradingParamsFieldMac pBrokerTradingParams);

    /// <summary>
    /// Receives Mac.ContractBankField by reference through TraderApi_SetOnRspQryContractBank. It is
    /// the response-side type, separate from the Mac.QryContractBankField request struct.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryContractBankCallback(IntPtr userData, ref Mac.ContractBankField pContractBank);

    /// <summary>
    /// Takes Mac.InvestorField by reference. The query goes out with Mac.QryInvestorField through
    /// TraderApi_ReqQryInvestor.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryInvestorCallback(IntPtr userData, ref Mac.InvestorField pInvestor);

    /// <summary>
    /// Registered through TraderApi_SetOnRspQryTransferSerial with Mac.TransferSerialField. Its
    /// request counterpart sends Mac.QryTransferSerialField.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryTransferSerialCallback(IntPtr userData, ref Mac.TransferSerialField pTransferSerial);

    /// <summary>
    /// Receives Mac.AccountregisterField, keeping the lowercase r that appears throughout this
    /// family of names. The import and setter names depend on that exact spelling to bind to the
    /// native exports.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryAccountregisterCallback(IntPtr userData, ref Mac.AccountregisterField pAccountregister);

    /// <summary>
    /// Takes Mac.InvestorPositionDetailField by reference. The position-combine-detail response,
    /// declared further down, instead arrives as a raw pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryInvestorPositionDetailCallback(IntPtr userData, ref Mac.InvestorPositionDetailField pInvestorPositionDetail);

    /// <summary>
    /// Registered through TraderApi_SetOnRspQryInstrumentMarginRate with
    /// Mac.InstrumentMarginRateField. The struct layout must match native code exactly, because
    /// ref-struct marshaling reads fields by offset.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryInstrumentMarginRateCallback(IntPtr userData, ref Mac.InstrumentMarginRateField pInstrumentMarginRate);

    /// <summary>
    /// Receives Mac.InstrumentCommissionRateField by reference. The market-maker commission-rate
    /// response further down uses a raw pointer instead of a typed struct.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryInstrumentCommissionRateCallback(IntPtr userData, ref Mac.InstrumentCommissionRateField pInstrumentCommissionRate);

    /// <summary>
    /// Typed with Mac.RspTransferField, not the Native variant used by the Rtn transfer
    /// notifications. Shares that type with OnRspFromFutureToBankByFutureCallback.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspFromBankToFutureByFutureCallback(IntPtr userData, ref Mac.RspTransferField pRspTransfer);

    /// <summary>
    /// Uses the same Mac.RspTransferField as the bank-to-future response, so one handler method can
    /// be bound to both transfer-direction responses.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspFromFutureToBankByFutureCallback(IntPtr userData, ref Mac.RspTransferField pRspTransfer);

    /// <summary>
    /// Takes Mac.NotifyQueryAccountField by reference, a separate type from the
    /// Mac.NotifyQueryAccountFieldNative that the Rtn bank-balance notification gets.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQueryBankBalanceByFutureCallback(IntPtr userData, ref Mac.NotifyQueryAccountField pNotifyQueryAccount);
    
    /// <summary>
    /// Receives only Mac.RspInfoField, with no data struct. It is one of seven delegates typed this
    /// way, so a single handler method can be bound to all of them.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspUserPasswordUpdateCallback(IntPtr userData, ref Mac.RspInfoField pRspInfo);

    /// <summary>
    /// Same Mac.RspInfoField-only signature as the user-password response. Nothing in the arguments
    /// tells the two apart, apart from which setter installed the delegate instance.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspTradingAccountPasswordUpdateCallback(IntPtr userData, ref Mac.RspInfoField pRspInfo);

    /// <summary>
    /// Registered through TraderApi_SetOnRspQryOptionInstrTradeCost with
    /// Mac.OptionInstrTradeCostField. The request side sends Mac.QryOptionInstrTradeCostField.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryOptionInstrTradeCostCallback(IntPtr userData, ref Mac.OptionInstrTradeCostField pOptionInstrTradeCost);

    /// <summary>
    /// Takes Mac.OptionInstrCommRateField by reference. The market-maker option commission response
    /// further down arrives as an untyped pointer instead.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryOptionInstrCommRateCallback(IntPtr userData, ref Mac.OptionInstrCommRateField pOptionInstrCommRate);

    /// <summary>
    /// Typed with Mac.ExecOrderRspField, which differs from the Mac.ExecOrderField pushed through
    /// OnRtnExecOrderCallback, so the query and push handlers need separate signatures.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryExecOrderCallback(IntPtr userData, ref Mac.ExecOrderRspField pExecOrder);

    /// <summary>
    /// Exec-order insert response carrying only Mac.RspInfoField. It shares its signature with the
    /// other RspInfoField-only delegates.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspExecOrderInsertCallback(IntPtr userData, ref Mac.RspInfoField pRspInfo);

    /// <summary>
    /// Receives only Mac.RspInfoField through TraderApi_SetOnRspExecOrderAction. The error-return
    /// exec-order action delegate further down uses raw pointers instead.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspExecOrderActionCallback(IntPtr userData, ref Mac.RspInfoField pRspInfo);

    /// <summary>
    /// Error-return delegate for exec-order insert that carries only Mac.RspInfoField, unlike the
    /// later OnErrRtn delegates, which receive two raw pointers.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnErrRtnExecOrderInsertCallback(IntPtr userData, ref Mac.RspInfoField pRspInfo);

    /// <summary>
    /// Takes only Mac.RspInfoField through TraderApi_SetOnRspForQuoteInsert. This is the sixth of
    /// the seven delegates with that one-struct signature.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspForQuoteInsertCallback(IntPtr userData, ref Mac.RspInfoField pRspInfo);

    /// <summary>
    /// The seventh RspInfoField-only delegate, registered through
    /// TraderApi_SetOnErrRtnForQuoteInsert.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnErrRtnForQuoteInsertCallback(IntPtr userData, ref Mac.RspInfoField pRspInfo);

    /// <summary>
    /// Receives Mac.ForQuoteField by reference, a different type from the Mac.ForQuoteRspField of
    /// the for-quote notification delegate.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryForQuoteCallback(IntPtr userData, ref Mac.ForQuoteField pForQuote);

    #endregion

    #region 交易接口 - 额外 P/Invoke

    /// <summary>
    /// 删除预埋单
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqRemoveParkedOrder(
        IntPtr handle,
        ref Mac.RemoveParkedOrderField removeParkedOrder,
        int requestId);

    /// <summary>
    /// 删除预埋撤单
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqRemoveParkedOrderAction(
        IntPtr handle,
        ref Mac.RemoveParkedOrderActionField removeParkedOrderAction,
        int requestId);

    /// <summary>
    /// 报价录入请求
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQuoteInsert(
        IntPtr handle,
        ref Mac.InputQuoteField inputQuote,
        int requestId);

    /// <summary>
    /// 报价操作请求
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQuoteAction(
        IntPtr handle,
        ref Mac.InputQuoteActionField inputQuoteAction,
        int requestId);

    /// <summary>
    /// 批量报单操作请求
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqBatchOrderAction(
        IntPtr handle,
        ref Mac.InputBatchOrderActionField inputBatchOrderAction,
        int requestId);

    /// <summary>
    /// 期权自对冲录入请求
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqOptionSelfCloseInsert(
        IntPtr handle,
        ref Mac.InputOptionSelfCloseField inputOptionSelfClose,
        int requestId);

    /// <summary>
    /// 期权自对冲操作请求
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqOptionSelfCloseAction(
        IntPtr handle,
        ref Mac.InputOptionSelfCloseActionField inputOptionSelfCloseAction,
        int requestId);

    /// <summary>
    /// 申请组合录入请求
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqCombActionInsert(
        IntPtr handle,
        ref Mac.InputCombActionField inputCombAction,
        int requestId);

    /// <summary>
    /// 请求查询经纪公司交易参数
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryBrokerTradingParams(
        IntPtr handle,
        ref Mac.QryBrokerTradingParamsField qryBrokerTradingParams,
        int requestId);

    /// <summary>
    /// 请求查询经纪公司交易算法
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryBrokerTradingAlgos(
        IntPtr handle,
        ref Mac.QryBrokerTradingAlgosField qryBrokerTradingAlgos,
        int requestId);

    /// <summary>
    /// 请求查询保证金监控中心密钥
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryCFMMCTradingAccountKey(
        IntPtr handle,
        ref Mac.QryCFMMCTradingAccountKeyField qryCFMMCTradingAccountKey,
        int requestId);

    /// <summary>
    /// 请求查询分类合约
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryClassifiedInstrument(
        IntPtr handle,
        ref Mac.QryClassifiedInstrumentField qryClassifiedInstrument,
        int requestId);

    /// <summary>
    /// 查询申请组合
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryCombAction(
        IntPtr handle,
        ref Mac.QryCombActionField qryCombAction,
        int requestId);

    /// <summary>
    /// 请求查询组合合约安全系数
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryCombInstrumentGuard(
        IntPtr handle,
        ref Mac.QryCombInstrumentGuardField qryCombInstrumentGuard,
        int requestId);

    /// <summary>
    /// 请求查询组合优惠比例
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryCombPromotionParam(
        IntPtr handle,
        ref Mac.QryCombPromotionParamField qryCombPromotionParam,
        int requestId);

    /// <summary>
    /// 请求查询仓单折抵信息
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryEWarrantOffset(
        IntPtr handle,
        ref Mac.QryEWarrantOffsetField qryEWarrantOffset,
        int requestId);

    /// <summary>
    /// 查询交易所
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryExchange(
        IntPtr handle,
        ref Mac.QryExchangeField qryExchange,
        int requestId);

    /// <summary>
    /// 请求查询交易所保证金率
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryExchangeMarginRate(
        IntPtr handle,
        ref Mac.QryExchangeMarginRateField qryExchangeMarginRate,
        int requestId);

    /// <summary>
    /// 请求查询交易所调整保证金率
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryExchangeMarginRateAdjust(
        IntPtr handle,
        ref Mac.QryExchangeMarginRateAdjustField qryExchangeMarginRateAdjust,
        int requestId);

    /// <summary>
    /// 请求查询汇率
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryExchangeRate(
        IntPtr handle,
        ref Mac.QryExchangeRateField qryExchangeRate,
        int requestId);

    /// <summary>
    /// 请求查询合约交易所报单手续费
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryInstrumentOrderCommRate(
        IntPtr handle,
        ref Mac.QryInstrumentOrderCommRateField qryInstrumentOrderCommRate,
        int requestId);

    /// <summary>
    /// 查询投资者单元
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryInvestUnit(
        IntPtr handle,
        ref Mac.QryInvestUnitField qryInvestUnit,
        int requestId);

    /// <summary>
    /// 请求查询投资者品种/跨品种保证金
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryInvestorCommodityGroupSPMMMargin(
        IntPtr handle,
        ref Mac.QryInvestorCommodityGroupSPMMMarginField qryInvestorCommodityGroupSPMMMargin,
        int requestId);

    /// <summary>
    /// 请求查询投资者品种SPMM保证金
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryInvestorCommoditySPMMMargin(
        IntPtr handle,
        ref Mac.QryInvestorCommoditySPMMMarginField qryInvestorCommoditySPMMMargin,
        int requestId);

    /// <summary>
    /// 请求查询投资者组合保证金比例
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryInvestorPortfMarginRatio(
        IntPtr handle,
        ref Mac.QryInvestorPortfMarginRatioField qryInvestorPortfMarginRatio,
        int requestId);

    /// <summary>
    /// 投资者新型组合保证金系数
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryInvestorPortfSetting(
        IntPtr handle,
        ref Mac.QryInvestorPortfSettingField qryInvestorPortfSetting,
        int requestId);

    /// <summary>
    /// 请求查询投资者产品RCAMS保证金
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryInvestorProdRCAMSMargin(
        IntPtr handle,
        ref Mac.QryInvestorProdRCAMSMarginField qryInvestorProdRCAMSMargin,
        int requestId);

    /// <summary>
    /// 请求查询投资者产品RULE保证金
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryInvestorProdRULEMargin(
        IntPtr handle,
        ref Mac.QryInvestorProdRULEMarginField qryInvestorProdRULEMargin,
        int requestId);

    /// <summary>
    /// 请求查询投资者产品SPBM明细
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryInvestorProdSPBMDetail(
        IntPtr handle,
        ref Mac.QryInvestorProdSPBMDetailField qryInvestorProdSPBMDetail,
        int requestId);

    /// <summary>
    /// 请求查询投资者持仓保证金
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryInvestorProductGroupMargin(
        IntPtr handle,
        ref Mac.QryInvestorProductGroupMarginField qryInvestorProductGroupMargin,
        int requestId);

    /// <summary>
    /// 请求查询做市商合约手续费率
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryMMInstrumentCommissionRate(
        IntPtr handle,
        ref Mac.QryMMInstrumentCommissionRateField qryMMInstrumentCommissionRate,
        int requestId);

    /// <summary>
    /// 请求查询做市商期权合约手续费
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryMMOptionInstrCommRate(
        IntPtr handle,
        ref Mac.QryMMOptionInstrCommRateField qryMMOptionInstrCommRate,
        int requestId);

    /// <summary>
    /// 查询最大报单数量
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryMaxOrderVolume(
        IntPtr handle,
        ref Mac.QryMaxOrderVolumeField qryMaxOrderVolume,
        int requestId);

    /// <summary>
    /// 查询客户通知
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryNotice(
        IntPtr handle,
        ref Mac.QryNoticeField qryNotice,
        int requestId);

    /// <summary>
    /// 查询期权自对冲
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryOptionSelfClose(
        IntPtr handle,
        ref Mac.QryOptionSelfCloseField qryOptionSelfClose,
        int requestId);

    /// <summary>
    /// 查询预埋单
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryParkedOrder(
        IntPtr handle,
        ref Mac.QryParkedOrderField qryParkedOrder,
        int requestId);

    /// <summary>
    /// 查询预埋撤单
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryParkedOrderAction(
        IntPtr handle,
        ref Mac.QryParkedOrderActionField qryParkedOrderAction,
        int requestId);

    /// <summary>
    /// 查询产品
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryProduct(
        IntPtr handle,
        ref Mac.QryProductField qryProduct,
        int requestId);

    /// <summary>
    /// 请求查询产品报价汇率
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryProductExchRate(
        IntPtr handle,
        ref Mac.QryProductExchRateField qryProductExchRate,
        int requestId);

    /// <summary>
    /// 请求查询产品组
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryProductGroup(
        IntPtr handle,
        ref Mac.QryProductGroupField qryProductGroup,
        int requestId);

    /// <summary>
    /// 查询报价
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryQuote(
        IntPtr handle,
        ref Mac.QryQuoteField qryQuote,
        int requestId);

    /// <summary>
    /// 请求查询RCAMS组合产品信息
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryRCAMSCombProductInfo(
        IntPtr handle,
        ref Mac.QryRCAMSCombProductInfoField qryRCAMSCombProductInfo,
        int requestId);

    /// <summary>
    /// 查询RCAMS合约参数
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryRCAMSInstrParameter(
        IntPtr handle,
        ref Mac.QryRCAMSInstrParameterField qryRCAMSInstrParameter,
        int requestId);

    /// <summary>
    /// 查询RCAMS组合间品种优惠参数
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryRCAMSInterParameter(
        IntPtr handle,
        ref Mac.QryRCAMSInterParameterField qryRCAMSInterParameter,
        int requestId);

    /// <summary>
    /// 查询RCAMS组合内品种优惠参数
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryRCAMSIntraParameter(
        IntPtr handle,
        ref Mac.QryRCAMSIntraParameterField qryRCAMSIntraParameter,
        int requestId);

    /// <summary>
    /// 查询RCAMS投资者组合持仓
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryRCAMSInvestorCombPosition(
        IntPtr handle,
        ref Mac.QryRCAMSInvestorCombPositionField qryRCAMSInvestorCombPosition,
        int requestId);

    /// <summary>
    /// 查询RCAMS空头期权风险调整参数
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryRCAMSShortOptAdjustParam(
        IntPtr handle,
        ref Mac.QryRCAMSShortOptAdjustParamField qryRCAMSShortOptAdjustParam,
        int requestId);

    /// <summary>
    /// 请求查询RULE合约参数
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryRULEInstrParameter(
        IntPtr handle,
        ref Mac.QryRULEInstrParameterField qryRULEInstrParameter,
        int requestId);

    /// <summary>
    /// 请求查询RULE市场间合约优惠参数
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryRULEInterParameter(
        IntPtr handle,
        ref Mac.QryRULEInterParameterField qryRULEInterParameter,
        int requestId);

    /// <summary>
    /// 请求查询RULE市场内合约优惠参数
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryRULEIntraParameter(
        IntPtr handle,
        ref Mac.QryRULEIntraParameterField qryRULEIntraParameter,
        int requestId);

    /// <summary>
    /// 查询风险结算投资者产品持仓
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryRiskSettleInvstPosition(
        IntPtr handle,
        ref Mac.QryRiskSettleInvstPositionField qryRiskSettleInvstPosition,
        int requestId);

    /// <summary>
    /// 查询风险结算产品参数
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryRiskSettleProductStatus(
        IntPtr handle,
        ref Mac.QryRiskSettleProductStatusField qryRiskSettleProductStatus,
        int requestId);

    /// <summary>
    /// 查询SPBM组合合约腿跨品种抵扣信息
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQrySPBMAddOnInterParameter(
        IntPtr handle,
        ref Mac.QrySPBMAddOnInterParameterField qrySPBMAddOnInterParameter,
        int requestId);

    /// <summary>
    /// 查询SPBM合约参数
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQrySPBMFutureParameter(
        IntPtr handle,
        ref Mac.QrySPBMFutureParameterField qrySPBMFutureParameter,
        int requestId);

    /// <summary>
    /// 查询SPBM品种间对锁仓折扣参数
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQrySPBMInterParameter(
        IntPtr handle,
        ref Mac.QrySPBMInterParameterField qrySPBMInterParameter,
        int requestId);

    /// <summary>
    /// 查询SPBM品种内对锁仓折扣参数
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQrySPBMIntraParameter(
        IntPtr handle,
        ref Mac.QrySPBMIntraParameterField qrySPBMIntraParameter,
        int requestId);

    /// <summary>
    /// 查询SPBM投资者新型组合保证金系数
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQrySPBMInvestorPortfDef(
        IntPtr handle,
        ref Mac.QrySPBMInvestorPortfDefField qrySPBMInvestorPortfDef,
        int requestId);

    /// <summary>
    /// 查询SPBM合约参数
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQrySPBMOptionParameter(
        IntPtr handle,
        ref Mac.QrySPBMOptionParameterField qrySPBMOptionParameter,
        int requestId);

    /// <summary>
    /// 查询SPBM组合合约保证金参数
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQrySPBMPortfDefinition(
        IntPtr handle,
        ref Mac.QrySPBMPortfDefinitionField qrySPBMPortfDefinition,
        int requestId);

    /// <summary>
    /// 查询SPMM合约参数
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQrySPMMInstParam(
        IntPtr handle,
        ref Mac.QrySPMMInstParamField qrySPMMInstParam,
        int requestId);

    /// <summary>
    /// 查询SPMM产品参数
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQrySPMMProductParam(
        IntPtr handle,
        ref Mac.QrySPMMProductParamField qrySPMMProductParam,
        int requestId);

    /// <summary>
    /// 查询二级代理商账户映射
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQrySecAgentACIDMap(
        IntPtr handle,
        ref Mac.QrySecAgentACIDMapField qrySecAgentACIDMap,
        int requestId);

    /// <summary>
    /// 查询二级代理商资金校验模式
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQrySecAgentCheckMode(
        IntPtr handle,
        ref Mac.QrySecAgentCheckModeField qrySecAgentCheckMode,
        int requestId);

    /// <summary>
    /// 请求查询二级代理操作员银期权限
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQrySecAgentTradeInfo(
        IntPtr handle,
        ref Mac.QrySecAgentTradeInfoField qrySecAgentTradeInfo,
        int requestId);

    /// <summary>
    /// 请求查询二级代理商资金
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQrySecAgentTradingAccount(
        IntPtr handle,
        ref Mac.QryTradingAccountField qryTradingAccount,
        int requestId);

    /// <summary>
    /// 请求查询交易员报盘机
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryTraderOffer(
        IntPtr handle,
        ref Mac.QryTraderOfferField qryTraderOffer,
        int requestId);

    /// <summary>
    /// 请求查询交易者编码
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryTradingCode(
        IntPtr handle,
        ref Mac.QryTradingCodeField qryTradingCode,
        int requestId);

    /// <summary>
    /// 请求查询客户通知
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryTradingNotice(
        IntPtr handle,
        ref Mac.QryTradingNoticeField qryTradingNotice,
        int requestId);

    /// <summary>
    /// 查询银行
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQryTransferBank(
        IntPtr handle,
        ref Mac.QryTransferBankField qryTransferBank,
        int requestId);

    /// <summary>
    /// 期货发起查询银行余额请求
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqQueryBankAccountMoneyByFuture(
        IntPtr handle,
        ref Mac.ReqQueryAccountField reqQueryAccount,
        int requestId);

    /// <summary>
    /// 请求资金划拨请求（期货发起银行资金转期货）
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqFromBankToFutureByFuture(
        IntPtr handle,
        ref Mac.ReqTransferField reqTransfer,
        int requestId);

    /// <summary>
    /// 期货发起期货资金转银行请求
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqFromFutureToBankByFuture(
        IntPtr handle,
        ref Mac.ReqTransferField reqTransfer,
        int requestId);

    #region 交易接口 - 额外生命周期

    /// <summary>
    /// A second factory that takes the same single flowPath string as TraderApi_Create and also
    /// returns an IntPtr handle. Nothing in this class relates the two, and nothing checks the
    /// result, so the caller must compare it with IntPtr.Zero before passing it to other TraderApi_
    /// calls. LPStr marshals flowPath as a null-terminated string in the platform's ANSI encoding,
    /// which is UTF-8 on Unix-like systems.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr TraderApi_CreateFtdcTraderApi([MarshalAs(UnmanagedType.LPStr)] string flowPath);

    /// <summary>
    /// Takes no handle, so it can be called before any interface instance exists. It returns a raw
    /// char pointer, and unlike GetCtpApiVersion it has no managed wrapper, so callers convert it
    /// themselves with a zero check and Marshal.PtrToStringAnsi.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr TraderApi_GetApiVersion();

    /// <summary>
    /// Returns void, so the ref Mac.FrontInfoField is the only channel through which a result can
    /// reach the caller. The caller supplies the struct, and the handle must be a live TraderApi
    /// handle.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_GetFrontInfo(IntPtr handle, ref Mac.FrontInfoField frontInfo);

    /// <summary>
    /// Passes Mac.FensUserInfoField by reference and returns void, so a rejection cannot show up as
    /// a return code here.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_RegisterFensUserInfo(IntPtr handle, ref Mac.FensUserInfoField fensUserInfo);

    /// <summary>
    /// Unlike the Set functions, which take typed delegates, this takes an untyped IntPtr, so the
    /// marshaller passes whatever pointer it is given with no conversion or lifetime management.
    /// Keeping the pointed-to object valid is left entirely to the caller.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_RegisterSpi(IntPtr handle, IntPtr spi);

    /// <summary>
    /// Returns an int, unlike the void Register functions above, so this registration can report a
    /// status. It takes the same Mac.UserSystemInfoField type as TraderApi_SubmitUserSystemInfo, so
    /// one populated struct works for either call.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_RegisterUserSystemInfo(IntPtr handle, ref Mac.UserSystemInfoField userSystemInfo);

    /// <summary>
    /// Same struct and int return as the register variant. The struct is passed by reference, so
    /// the caller's variable has to be fully populated before the call.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_SubmitUserSystemInfo(IntPtr handle, ref Mac.UserSystemInfoField userSystemInfo);

    #endregion

    #region 交易接口 - 额外操作请求

    /// <summary>
    /// Sends Mac.ReqUserAuthMethodField by reference with a requestId. OnRspUserAuthMethodCallback,
    /// installed through TraderApi_SetOnRspUserAuthMethod, receives an nRequestID argument that a
    /// caller can match against this value.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqUserAuthMethod(IntPtr handle, ref Mac.ReqUserAuthMethodField reqUserAuthMethod, int requestId);

    /// <summary>
    /// Passes Mac.ReqGenUserCaptchaField by reference. OnRspGenUserCaptchaCallback is the delegate
    /// named for the matching response, and it delivers raw pointers plus nRequestID and bIsLast.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqGenUserCaptcha(IntPtr handle, ref Mac.ReqGenUserCaptchaField reqGenUserCaptcha, int requestId);

    /// <summary>
    /// Sends Mac.ReqGenUserTextField by reference with a requestId. OnRspGenUserTextCallback,
    /// registered through TraderApi_SetOnRspGenUserText, is the delegate named for the matching
    /// response.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqGenUserText(IntPtr handle, ref Mac.ReqGenUserTextField reqGenUserText, int requestId);

    /// <summary>
    /// Alternative login entry that takes one Mac.ReqUserLoginWithCaptchaField struct instead of
    /// the separate string arguments of TraderApi_ReqUserLogin.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqUserLoginWithCaptcha(IntPtr handle, ref Mac.ReqUserLoginWithCaptchaField reqUserLoginWithCaptcha, int requestId);

    /// <summary>
    /// Struct-based login variant whose parameter type is Mac.ReqUserLoginWithTextField. The int
    /// return is the call's immediate status and is separate from any later callback.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqUserLoginWithText(IntPtr handle, ref Mac.ReqUserLoginWithTextField reqUserLoginWithText, int requestId);

    /// <summary>
    /// Struct-based login variant carrying Mac.ReqUserLoginWithOTPField. The parameter name spells
    /// OTP as Otp, but only the type and position matter to the marshaller.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqUserLoginWithOTP(IntPtr handle, ref Mac.ReqUserLoginWithOTPField reqUserLoginWithOtp, int requestId);

    /// <summary>
    /// Submits Mac.ParkedOrderField by reference. OnRspParkedOrderInsertCallback is the delegate
    /// named for the matching response, registered through TraderApi_SetOnRspParkedOrderInsert.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqParkedOrderInsert(IntPtr handle, ref Mac.ParkedOrderField parkedOrder, int requestId);

    /// <summary>
    /// Sends Mac.ParkedOrderActionField with a requestId. The parked-order action response arrives
    /// through OnRspParkedOrderActionCallback as raw pointers.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TraderApi_ReqParkedOrderAction(IntPtr handle, ref Mac.ParkedOrderActionField parkedOrderAction, int requestId);

    #endregion

    #region 交易接口 - 额外回调

    /// <summary>
    /// First of the error-return delegates that receive raw pointers. pReqTransfer and pRspInfo
    /// arrive untyped, so a handler must check each for IntPtr.Zero and read it with
    /// Marshal.PtrToStructure into a Mac type whose layout matches. The code here gives no
    /// guarantee that the memory outlives the call, so copy out what is needed before returning.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnErrRtnBankToFutureByFutureCallback(IntPtr userData, IntPtr pReqTransfer, IntPtr pRspInfo);

    /// <summary>
    /// Two untyped pointers and no request id or isLast flag, the same shape as every OnErrRtn
    /// delegate in this group. The data pointer and pRspInfo must be read separately.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnErrRtnBatchOrderActionCallback(IntPtr userData, IntPtr pBatchOrderAction, IntPtr pRspInfo);

    /// <summary>
    /// pInputCombAction is untyped, so the handler chooses the struct type to read it as. The
    /// request that sends comb actions, TraderApi_ReqCombActionInsert, takes
    /// Mac.InputCombActionField, which is the natural candidate only if the layouts are confirmed
    /// to match.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnErrRtnCombActionInsertCallback(IntPtr userData, IntPtr pInputCombAction, IntPtr pRspInfo);

    /// <summary>
    /// Error return for exec-order actions with raw pointers. It contrasts with the exec-order
    /// action response above, which receives only a Mac.RspInfoField by reference.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnErrRtnExecOrderActionCallback(IntPtr userData, IntPtr pExecOrderAction, IntPtr pRspInfo);

    /// <summary>
    /// Same three-IntPtr shape as the bank-to-future error delegate, so one handler method can be
    /// bound to both transfer directions.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnErrRtnFutureToBankByFutureCallback(IntPtr userData, IntPtr pReqTransfer, IntPtr pRspInfo);

    /// <summary>
    /// Receives pOptionSelfCloseAction and pRspInfo as raw pointers. Register it through
    /// TraderApi_SetOnErrRtnOptionSelfCloseAction, and keep the instance referenced while native
    /// code may call it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnErrRtnOptionSelfCloseActionCallback(IntPtr userData, IntPtr pOptionSelfCloseAction, IntPtr pRspInfo);

    /// <summary>
    /// Insert-side error return for option self-close. Its pointers arrive untyped, unlike the
    /// Mac.OptionSelfCloseField that the Rtn delegate receives by reference.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnErrRtnOptionSelfCloseInsertCallback(IntPtr userData, IntPtr pInputOptionSelfClose, IntPtr pRspInfo);

    /// <summary>
    /// pReqQueryAccount is a raw pointer, whereas the bank-balance Rtn and Rsp delegates above
    /// receive typed structs, so this handler has to do its own marshaling.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnErrRtnQueryBankBalanceByFutureCallback(IntPtr userData, IntPtr pReqQueryAccount, IntPtr pRspInfo);

    /// <summary>
    /// Quote-action error return with untyped pointers. It shares its shape with the other OnErrRtn
    /// delegates, so one generic handler method can be bound to several of them.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnErrRtnQuoteActionCallback(IntPtr userData, IntPtr pQuoteAction, IntPtr pRspInfo);

    /// <summary>
    /// pInputQuote arrives as a raw pointer. TraderApi_ReqQuoteInsert sends Mac.InputQuoteField,
    /// and reading this pointer as that type is only valid if the layouts match.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnErrRtnQuoteInsertCallback(IntPtr userData, IntPtr pInputQuote, IntPtr pRspInfo);

    /// <summary>
    /// Manual repeal error return with two raw pointers. It differs from the Rtn manual repeal
    /// delegate, which gets a typed Mac.RspRepealField.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnErrRtnRepealBankToFutureByFutureManualCallback(IntPtr userData, IntPtr pReqRepeal, IntPtr pRspInfo);

    /// <summary>
    /// Last of the error-return delegates with raw pointers. Like the others it has no nRequestID,
    /// so it cannot be matched to a request through its arguments alone.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnErrRtnRepealFutureToBankByFutureManualCallback(IntPtr userData, IntPtr pReqRepeal, IntPtr pRspInfo);

    /// <summary>
    /// First of the response delegates in this group that carry nRequestID and bIsLast next to two
    /// raw pointers. bIsLast uses I1 for a one-byte native bool. A handler can collect the calls
    /// that share an nRequestID until one arrives with bIsLast set to true.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspBatchOrderActionCallback(IntPtr userData, IntPtr pInputBatchOrderAction, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Same five-argument response shape as the batch-action delegate. pInputCombAction and
    /// pRspInfo are untyped and must each be checked for IntPtr.Zero before reading.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspCombActionInsertCallback(IntPtr userData, IntPtr pInputCombAction, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Response-shaped delegate for the captcha request. nRequestID can be compared with the
    /// requestId given to TraderApi_ReqGenUserCaptcha to tell concurrent requests apart.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspGenUserCaptchaCallback(IntPtr userData, IntPtr pRspGenUserCaptcha, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Delivers pRspGenUserText as an untyped pointer together with nRequestID and bIsLast. The
    /// handler chooses which Mac type to read the pointer as.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspGenUserTextCallback(IntPtr userData, IntPtr pRspGenUserText, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Option self-close action response with raw pointers, registered through
    /// TraderApi_SetOnRspOptionSelfCloseAction. A one-byte bIsLast ends each sequence of calls.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspOptionSelfCloseActionCallback(IntPtr userData, IntPtr pInputOptionSelfCloseAction, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Insert response for option self-close. Like the other delegates of this shape, it runs on a
    /// native-chosen thread, so any shared state it touches needs synchronization.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspOptionSelfCloseInsertCallback(IntPtr userData, IntPtr pInputOptionSelfClose, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Parked-order action response carrying nRequestID. That value can be matched against the
    /// requestId passed to TraderApi_ReqParkedOrderAction.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspParkedOrderActionCallback(IntPtr userData, IntPtr pParkedOrderAction, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Response shape for parked-order inserts. pParkedOrder is untyped even though the request
    /// sent a typed Mac.ParkedOrderField.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspParkedOrderInsertCallback(IntPtr userData, IntPtr pParkedOrder, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Query response with untyped data. A multi-record result can arrive as several calls with one
    /// nRequestID, with bIsLast marking the final one.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryBrokerTradingAlgosCallback(IntPtr userData, IntPtr pBrokerTradingAlgos, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// pCFMMCTradingAccountKey arrives as a raw pointer. It is registered through
    /// TraderApi_SetOnRspQryCFMMCTradingAccountKey.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryCFMMCTradingAccountKeyCallback(IntPtr userData, IntPtr pCFMMCTradingAccountKey, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// The parameter is named pInstrument, the same name used by the typed instrument-query
    /// delegate, but here it is a raw pointer, not a ref Mac.InstrumentField.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryClassifiedInstrumentCallback(IntPtr userData, IntPtr pInstrument, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Comb-action query response with untyped data. OnRtnCombActionCallback gets a typed
    /// Mac.CombActionField, so the two cannot share a handler signature.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryCombActionCallback(IntPtr userData, IntPtr pCombAction, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Delivers pCombInstrumentGuard, pRspInfo, nRequestID and bIsLast. The handler must read both
    /// pointers itself.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryCombInstrumentGuardCallback(IntPtr userData, IntPtr pCombInstrumentGuard, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Response-shaped delegate for comb promotion parameters, registered through
    /// TraderApi_SetOnRspQryCombPromotionParam.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryCombPromotionParamCallback(IntPtr userData, IntPtr pCombPromotionParam, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Receives depth market data as a raw pointer, while the MdApi depth callback receives
    /// Mac.DepthMarketDataField by reference. One handler method therefore cannot be bound to both
    /// delegate types without an adapter.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryDepthMarketDataCallback(IntPtr userData, IntPtr pDepthMarketData, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Untyped pEWarrantOffset plus pRspInfo, with a request id and last-record flag, matching the
    /// other query responses in this group.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryEWarrantOffsetCallback(IntPtr userData, IntPtr pEWarrantOffset, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Exchange query response delivered as raw pointers. Guard pExchange against IntPtr.Zero
    /// before calling Marshal.PtrToStructure.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryExchangeCallback(IntPtr userData, IntPtr pExchange, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Exchange margin-rate query response with the standard five-argument shape. bIsLast is
    /// marshaled as a single byte.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryExchangeMarginRateCallback(IntPtr userData, IntPtr pExchangeMarginRate, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Response for exchange margin-rate adjustments. It differs from the exchange margin-rate
    /// delegate only in name, so keeping the two instances and setters matched up is the caller's
    /// job.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryExchangeMarginRateAdjustCallback(IntPtr userData, IntPtr pExchangeMarginRateAdjust, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Exchange-rate query response with untyped data. The request side sends
    /// Mac.QryExchangeRateField through TraderApi_ReqQryExchangeRate.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryExchangeRateCallback(IntPtr userData, IntPtr pExchangeRate, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Delivers pInstrumentOrderCommRate as a raw pointer with nRequestID and bIsLast.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryInstrumentOrderCommRateCallback(IntPtr userData, IntPtr pInstrumentOrderCommRate, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Invest-unit query response. Its data pointer and pRspInfo are independent raw pointers, and
    /// each is read separately.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryInvestUnitCallback(IntPtr userData, IntPtr pInvestUnit, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// SPMM commodity-group margin response with untyped data. It is registered through
    /// TraderApi_SetOnRspQryInvestorCommodityGroupSPMMMargin.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryInvestorCommodityGroupSPMMMarginCallback(IntPtr userData, IntPtr pInvestorCommodityGroupSPMMMargin, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Commodity-level SPMM margin response. Its name differs from the group-level delegate by one
    /// word, so check which setter each instance goes to.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryInvestorCommoditySPMMMarginCallback(IntPtr userData, IntPtr pInvestorCommoditySPMMMargin, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Portfolio margin-ratio response with raw pointers, nRequestID and a one-byte bIsLast.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryInvestorPortfMarginRatioCallback(IntPtr userData, IntPtr pInvestorPortfMarginRatio, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Delivers pInvestorPortfSetting untyped, and the handler chooses how to interpret it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryInvestorPortfSettingCallback(IntPtr userData, IntPtr pInvestorPortfSetting, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Raw-pointer response for position combine detail, in contrast with the position-detail
    /// delegate above, which receives a typed struct by reference.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryInvestorPositionCombineDetailCallback(IntPtr userData, IntPtr pInvestorPositionCombineDetail, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// RCAMS margin response for investor products, registered through
    /// TraderApi_SetOnRspQryInvestorProdRCAMSMargin.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryInvestorProdRCAMSMarginCallback(IntPtr userData, IntPtr pInvestorProdRCAMSMargin, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// RULE margin response with untyped data and the standard request id and last flag.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryInvestorProdRULEMarginCallback(IntPtr userData, IntPtr pInvestorProdRULEMargin, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// SPBM detail response. Like the other raw-pointer delegates, it needs a zero check before
    /// each pointer is read.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryInvestorProdSPBMDetailCallback(IntPtr userData, IntPtr pInvestorProdSPBMDetail, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Product-group margin response delivered as raw pointers with nRequestID and bIsLast.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryInvestorProductGroupMarginCallback(IntPtr userData, IntPtr pInvestorProductGroupMargin, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Market-maker commission-rate response. Unlike the typed instrument commission-rate delegate,
    /// it gets an untyped pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryMMInstrumentCommissionRateCallback(IntPtr userData, IntPtr pMMInstrumentCommissionRate, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Market-maker option commission response with raw pointers, the counterpart of the typed
    /// Mac.OptionInstrCommRateField delegate above.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryMMOptionInstrCommRateCallback(IntPtr userData, IntPtr pMMOptionInstrCommRate, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// The parameter pQryMaxOrderVolume is a raw pointer, and the name carries Qry even though it
    /// is the response data.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryMaxOrderVolumeCallback(IntPtr userData, IntPtr pQryMaxOrderVolume, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Option self-close query response with untyped data, in contrast with the typed Rtn delegate
    /// for the same kind of record.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryOptionSelfCloseCallback(IntPtr userData, IntPtr pOptionSelfClose, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Parked-order query response. A query can yield several calls, which share nRequestID until
    /// bIsLast is true.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryParkedOrderCallback(IntPtr userData, IntPtr pParkedOrder, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Parked-order action query response with raw pointers, registered through
    /// TraderApi_SetOnRspQryParkedOrderAction.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryParkedOrderActionCallback(IntPtr userData, IntPtr pParkedOrderAction, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Product query response with untyped data and the standard five parameters.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryProductCallback(IntPtr userData, IntPtr pProduct, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Product exchange-rate response, delivered as pProductExchRate and pRspInfo pointers.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryProductExchRateCallback(IntPtr userData, IntPtr pProductExchRate, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Product-group query response. Handlers should catch their own exceptions, since one escaping
    /// into native frames is not supported by .NET.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryProductGroupCallback(IntPtr userData, IntPtr pProductGroup, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Quote query response with a raw pointer, whereas OnRtnQuoteCallback receives a typed
    /// Mac.QuoteField.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryQuoteCallback(IntPtr userData, IntPtr pQuote, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// RCAMS comb product info response, first of six RCAMS delegates that all share the
    /// five-argument shape.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryRCAMSCombProductInfoCallback(IntPtr userData, IntPtr pRCAMSCombProductInfo, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// RCAMS instrument-parameter response with raw pointers and the standard request id and last
    /// flag.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryRCAMSInstrParameterCallback(IntPtr userData, IntPtr pRCAMSInstrParameter, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// RCAMS inter-parameter response. Its name differs from the intra variant by one letter, so
    /// check the setter pairing.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryRCAMSInterParameterCallback(IntPtr userData, IntPtr pRCAMSInterParameter, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// RCAMS intra-parameter response, registered through TraderApi_SetOnRspQryRCAMSIntraParameter.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryRCAMSIntraParameterCallback(IntPtr userData, IntPtr pRCAMSIntraParameter, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// RCAMS investor comb-position response delivered untyped.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryRCAMSInvestorCombPositionCallback(IntPtr userData, IntPtr pRCAMSInvestorCombPosition, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// RCAMS short-option adjustment parameter response with raw pointers, the last of the six
    /// RCAMS delegates.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryRCAMSShortOptAdjustParamCallback(IntPtr userData, IntPtr pRCAMSShortOptAdjustParam, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// RULE instrument-parameter response, first of three RULE delegates with identical shape.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryRULEInstrParameterCallback(IntPtr userData, IntPtr pRULEInstrParameter, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// RULE inter-parameter response. Inter and Intra differ by a single letter in both the
    /// delegate and setter names.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryRULEInterParameterCallback(IntPtr userData, IntPtr pRULEInterParameter, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// RULE intra-parameter response with untyped data, registered through
    /// TraderApi_SetOnRspQryRULEIntraParameter.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryRULEIntraParameterCallback(IntPtr userData, IntPtr pRULEIntraParameter, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Risk-settlement investor position response. The parameter keeps the spelling Invst used in
    /// the import names.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryRiskSettleInvstPositionCallback(IntPtr userData, IntPtr pRiskSettleInvstPosition, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Risk-settlement product status response with raw pointers and the standard trailing
    /// arguments.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryRiskSettleProductStatusCallback(IntPtr userData, IntPtr pRiskSettleProductStatus, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// SPBM add-on inter-parameter response, first of seven SPBM delegates in this group.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQrySPBMAddOnInterParameterCallback(IntPtr userData, IntPtr pSPBMAddOnInterParameter, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// SPBM future-parameter response delivered as an untyped pointer pair.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQrySPBMFutureParameterCallback(IntPtr userData, IntPtr pSPBMFutureParameter, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// SPBM inter-parameter response, easy to mix up with the intra variant that follows.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQrySPBMInterParameterCallback(IntPtr userData, IntPtr pSPBMInterParameter, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// SPBM intra-parameter response, registered through TraderApi_SetOnRspQrySPBMIntraParameter.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQrySPBMIntraParameterCallback(IntPtr userData, IntPtr pSPBMIntraParameter, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// SPBM investor portfolio definition response with raw pointers, nRequestID and bIsLast.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQrySPBMInvestorPortfDefCallback(IntPtr userData, IntPtr pSPBMInvestorPortfDef, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// SPBM option-parameter response, the option counterpart of the future-parameter delegate
    /// above.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQrySPBMOptionParameterCallback(IntPtr userData, IntPtr pSPBMOptionParameter, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// SPBM portfolio definition response, the last of the seven SPBM delegates.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQrySPBMPortfDefinitionCallback(IntPtr userData, IntPtr pSPBMPortfDefinition, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// SPMM instrument-parameter response. Note the SPMM spelling, which differs from SPBM by one
    /// letter.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQrySPMMInstParamCallback(IntPtr userData, IntPtr pSPMMInstParam, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// SPMM product-parameter response with the standard five-argument shape.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQrySPMMProductParamCallback(IntPtr userData, IntPtr pSPMMProductParam, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Secondary-agent ACID map response delivered untyped, registered through
    /// TraderApi_SetOnRspQrySecAgentACIDMap.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQrySecAgentACIDMapCallback(IntPtr userData, IntPtr pSecAgentACIDMap, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Secondary-agent check-mode response with raw pointers and a one-byte bIsLast.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQrySecAgentCheckModeCallback(IntPtr userData, IntPtr pSecAgentCheckMode, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Secondary-agent trade info response. The handler reads pSecAgentTradeInfo itself.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQrySecAgentTradeInfoCallback(IntPtr userData, IntPtr pSecAgentTradeInfo, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Delivers pTradingAccount as a raw pointer. The request,
    /// TraderApi_ReqQrySecAgentTradingAccount, sends the plain Mac.QryTradingAccountField, and the
    /// typed trading-account delegate above cannot be reused here.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQrySecAgentTradingAccountCallback(IntPtr userData, IntPtr pTradingAccount, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Trader offer query response with untyped data and the standard trailing arguments.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryTraderOfferCallback(IntPtr userData, IntPtr pTraderOffer, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Trading-code query response, registered through TraderApi_SetOnRspQryTradingCode.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryTradingCodeCallback(IntPtr userData, IntPtr pTradingCode, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Raw-pointer response for trading notices, separate from the typed OnRtnTradingNoticeCallback
    /// push.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryTradingNoticeCallback(IntPtr userData, IntPtr pTradingNotice, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Transfer-bank query response with untyped data.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQryTransferBankCallback(IntPtr userData, IntPtr pTransferBank, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// pReqQueryAccount arrives untyped. This delegate is registered through
    /// TraderApi_SetOnRspQueryBankAccountMoneyByFuture, not the bank-balance setter that takes a
    /// typed struct.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQueryBankAccountMoneyByFutureCallback(IntPtr userData, IntPtr pReqQueryAccount, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// CFMMC token response delivered as raw pointers, in contrast with the Rtn token delegate,
    /// which gets Mac.CFMMCTradingAccountTokenField by reference.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQueryCFMMCTradingAccountTokenCallback(IntPtr userData, IntPtr pQueryCFMMCTradingAccountToken, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Quote-action response with the standard shape. Its error-return counterpart above carries no
    /// nRequestID.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQuoteActionCallback(IntPtr userData, IntPtr pInputQuoteAction, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Quote-insert response. nRequestID can be matched to the requestId given to
    /// TraderApi_ReqQuoteInsert.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspQuoteInsertCallback(IntPtr userData, IntPtr pInputQuote, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Remove-parked-order response with raw pointers, registered through
    /// TraderApi_SetOnRspRemoveParkedOrder.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspRemoveParkedOrderCallback(IntPtr userData, IntPtr pRemoveParkedOrder, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Remove-parked-order-action response. It shares its shape with the remove-parked-order
    /// delegate, so one handler method can be bound to both.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspRemoveParkedOrderActionCallback(IntPtr userData, IntPtr pRemoveParkedOrderAction, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    /// <summary>
    /// Auth-method response, the last delegate of this group. nRequestID ties it to the
    /// TraderApi_ReqUserAuthMethod call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRspUserAuthMethodCallback(IntPtr userData, IntPtr pRspUserAuthMethod, IntPtr pRspInfo, int nRequestID, [MarshalAs(UnmanagedType.I1)] bool bIsLast);

    #endregion

    #region 交易接口 - 额外 SetCallback

    /// <summary>
    /// Each setter in this group installs one typed delegate on a trader handle. The marshaller
    /// turns the delegate into a native function pointer that works only while the delegate
    /// instance is reachable from managed code. A null delegate is marshaled as a null function
    /// pointer.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnErrRtnBankToFutureByFuture(IntPtr handle, OnErrRtnBankToFutureByFutureCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the batch-action error handler. The userData pointer given here sits beside the
    /// callback, and each delegate in this file also takes an IntPtr userData as its first
    /// parameter.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnErrRtnBatchOrderAction(IntPtr handle, OnErrRtnBatchOrderActionCallback callback, IntPtr userData);

    /// <summary>
    /// Takes an OnErrRtnCombActionInsertCallback, and the compiler rejects a delegate of any other
    /// type even when the signatures are identical.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnErrRtnCombActionInsert(IntPtr handle, OnErrRtnCombActionInsertCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the exec-order action error handler for the given handle. The handle must come from
    /// a TraderApi factory, not MdApi_Create.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnErrRtnExecOrderAction(IntPtr handle, OnErrRtnExecOrderActionCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for the future-to-bank error return. Keep the delegate instance referenced for as
    /// long as this registration may be used.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnErrRtnFutureToBankByFuture(IntPtr handle, OnErrRtnFutureToBankByFutureCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the option self-close action error delegate. void return, so registration failures
    /// cannot be reported here.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnErrRtnOptionSelfCloseAction(IntPtr handle, OnErrRtnOptionSelfCloseActionCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for the option self-close insert error return, paired with the delegate of the same
    /// name.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnErrRtnOptionSelfCloseInsert(IntPtr handle, OnErrRtnOptionSelfCloseInsertCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the bank-balance error handler that receives raw pointers.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnErrRtnQueryBankBalanceByFuture(IntPtr handle, OnErrRtnQueryBankBalanceByFutureCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for quote-action error returns on the given trader handle.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnErrRtnQuoteAction(IntPtr handle, OnErrRtnQuoteActionCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the quote-insert error delegate. The delegate instance must outlive every native
    /// call that can reach it.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnErrRtnQuoteInsert(IntPtr handle, OnErrRtnQuoteInsertCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for manual bank-to-future repeal errors. The name omits From, which the Rtn repeal
    /// setters include.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnErrRtnRepealBankToFutureByFutureManual(IntPtr handle, OnErrRtnRepealBankToFutureByFutureManualCallback callback, IntPtr userData);

    /// <summary>
    /// Manual future-to-bank repeal error setter, also without the From found in the Rtn repeal
    /// names.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnErrRtnRepealFutureToBankByFutureManual(IntPtr handle, OnErrRtnRepealFutureToBankByFutureManualCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the batch order action response handler. It receives nRequestID and bIsLast.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspBatchOrderAction(IntPtr handle, OnRspBatchOrderActionCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for comb action insert responses on a trader handle.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspCombActionInsert(IntPtr handle, OnRspCombActionInsertCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the captcha response delegate for replies to TraderApi_ReqGenUserCaptcha.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspGenUserCaptcha(IntPtr handle, OnRspGenUserCaptchaCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for generated-text responses, used with TraderApi_ReqGenUserText.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspGenUserText(IntPtr handle, OnRspGenUserTextCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the option self-close action response delegate.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspOptionSelfCloseAction(IntPtr handle, OnRspOptionSelfCloseActionCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for option self-close insert responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspOptionSelfCloseInsert(IntPtr handle, OnRspOptionSelfCloseInsertCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the parked-order action response handler for replies to
    /// TraderApi_ReqParkedOrderAction.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspParkedOrderAction(IntPtr handle, OnRspParkedOrderActionCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for parked-order insert responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspParkedOrderInsert(IntPtr handle, OnRspParkedOrderInsertCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the broker trading algorithms query response delegate, for results of
    /// TraderApi_ReqQryBrokerTradingAlgos.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryBrokerTradingAlgos(IntPtr handle, OnRspQryBrokerTradingAlgosCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for CFMMC trading account key responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryCFMMCTradingAccountKey(IntPtr handle, OnRspQryCFMMCTradingAccountKeyCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the classified instrument query handler, which receives the instrument as an
    /// untyped pointer.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryClassifiedInstrument(IntPtr handle, OnRspQryClassifiedInstrumentCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for comb action query responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryCombAction(IntPtr handle, OnRspQryCombActionCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the comb instrument guard query response delegate.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryCombInstrumentGuard(IntPtr handle, OnRspQryCombInstrumentGuardCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for comb promotion parameter responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryCombPromotionParam(IntPtr handle, OnRspQryCombPromotionParamCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the trader-side depth market data query response. It is independent of
    /// MdApi_SetOnRtnDepthMarketData, which takes a different delegate type on a different handle.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryDepthMarketData(IntPtr handle, OnRspQryDepthMarketDataCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for e-warrant offset query responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryEWarrantOffset(IntPtr handle, OnRspQryEWarrantOffsetCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the exchange query response delegate for results of TraderApi_ReqQryExchange.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryExchange(IntPtr handle, OnRspQryExchangeCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for exchange margin-rate responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryExchangeMarginRate(IntPtr handle, OnRspQryExchangeMarginRateCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the exchange margin-rate adjustment handler, not to be confused with the plain
    /// margin-rate setter above.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryExchangeMarginRateAdjust(IntPtr handle, OnRspQryExchangeMarginRateAdjustCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for exchange-rate query responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryExchangeRate(IntPtr handle, OnRspQryExchangeRateCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the instrument order commission-rate response delegate.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryInstrumentOrderCommRate(IntPtr handle, OnRspQryInstrumentOrderCommRateCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for invest-unit query responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryInvestUnit(IntPtr handle, OnRspQryInvestUnitCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the SPMM commodity-group margin handler.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryInvestorCommodityGroupSPMMMargin(IntPtr handle, OnRspQryInvestorCommodityGroupSPMMMarginCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for commodity-level SPMM margin responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryInvestorCommoditySPMMMargin(IntPtr handle, OnRspQryInvestorCommoditySPMMMarginCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the portfolio margin-ratio response delegate.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryInvestorPortfMarginRatio(IntPtr handle, OnRspQryInvestorPortfMarginRatioCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for portfolio setting responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryInvestorPortfSetting(IntPtr handle, OnRspQryInvestorPortfSettingCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the position combine detail response handler, for replies to
    /// TraderApi_ReqQryInvestorPositionCombineDetail.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryInvestorPositionCombineDetail(IntPtr handle, OnRspQryInvestorPositionCombineDetailCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for RCAMS product margin responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryInvestorProdRCAMSMargin(IntPtr handle, OnRspQryInvestorProdRCAMSMarginCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the RULE product margin response delegate.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryInvestorProdRULEMargin(IntPtr handle, OnRspQryInvestorProdRULEMarginCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for SPBM product detail responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryInvestorProdSPBMDetail(IntPtr handle, OnRspQryInvestorProdSPBMDetailCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the product-group margin response handler.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryInvestorProductGroupMargin(IntPtr handle, OnRspQryInvestorProductGroupMarginCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for market-maker instrument commission-rate responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryMMInstrumentCommissionRate(IntPtr handle, OnRspQryMMInstrumentCommissionRateCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the market-maker option commission response delegate.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryMMOptionInstrCommRate(IntPtr handle, OnRspQryMMOptionInstrCommRateCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for maximum order volume query responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryMaxOrderVolume(IntPtr handle, OnRspQryMaxOrderVolumeCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the option self-close query handler.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryOptionSelfClose(IntPtr handle, OnRspQryOptionSelfCloseCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for parked-order query responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryParkedOrder(IntPtr handle, OnRspQryParkedOrderCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the parked-order action query response delegate.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryParkedOrderAction(IntPtr handle, OnRspQryParkedOrderActionCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for product query responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryProduct(IntPtr handle, OnRspQryProductCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the product exchange-rate response handler.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryProductExchRate(IntPtr handle, OnRspQryProductExchRateCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for product-group query responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryProductGroup(IntPtr handle, OnRspQryProductGroupCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the quote query response delegate, separate from the Rtn quote setter.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryQuote(IntPtr handle, OnRspQryQuoteCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for RCAMS comb product info responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryRCAMSCombProductInfo(IntPtr handle, OnRspQryRCAMSCombProductInfoCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the RCAMS instrument-parameter handler.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryRCAMSInstrParameter(IntPtr handle, OnRspQryRCAMSInstrParameterCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for RCAMS inter-parameter responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryRCAMSInterParameter(IntPtr handle, OnRspQryRCAMSInterParameterCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the RCAMS intra-parameter response delegate.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryRCAMSIntraParameter(IntPtr handle, OnRspQryRCAMSIntraParameterCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for RCAMS investor comb-position responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryRCAMSInvestorCombPosition(IntPtr handle, OnRspQryRCAMSInvestorCombPositionCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the RCAMS short-option adjustment handler.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryRCAMSShortOptAdjustParam(IntPtr handle, OnRspQryRCAMSShortOptAdjustParamCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for RULE instrument-parameter responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryRULEInstrParameter(IntPtr handle, OnRspQryRULEInstrParameterCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the RULE inter-parameter response delegate.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryRULEInterParameter(IntPtr handle, OnRspQryRULEInterParameterCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for RULE intra-parameter responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryRULEIntraParameter(IntPtr handle, OnRspQryRULEIntraParameterCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the risk-settlement investor position handler.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryRiskSettleInvstPosition(IntPtr handle, OnRspQryRiskSettleInvstPositionCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for risk-settlement product status responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryRiskSettleProductStatus(IntPtr handle, OnRspQryRiskSettleProductStatusCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the SPBM add-on inter-parameter response delegate.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQrySPBMAddOnInterParameter(IntPtr handle, OnRspQrySPBMAddOnInterParameterCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for SPBM future-parameter responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQrySPBMFutureParameter(IntPtr handle, OnRspQrySPBMFutureParameterCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the SPBM inter-parameter handler.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQrySPBMInterParameter(IntPtr handle, OnRspQrySPBMInterParameterCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for SPBM intra-parameter responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQrySPBMIntraParameter(IntPtr handle, OnRspQrySPBMIntraParameterCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the SPBM investor portfolio definition response delegate.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQrySPBMInvestorPortfDef(IntPtr handle, OnRspQrySPBMInvestorPortfDefCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for SPBM option-parameter responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQrySPBMOptionParameter(IntPtr handle, OnRspQrySPBMOptionParameterCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the SPBM portfolio definition handler.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQrySPBMPortfDefinition(IntPtr handle, OnRspQrySPBMPortfDefinitionCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for SPMM instrument-parameter responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQrySPMMInstParam(IntPtr handle, OnRspQrySPMMInstParamCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the SPMM product-parameter response delegate.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQrySPMMProductParam(IntPtr handle, OnRspQrySPMMProductParamCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for secondary-agent ACID map responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQrySecAgentACIDMap(IntPtr handle, OnRspQrySecAgentACIDMapCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the secondary-agent check-mode handler.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQrySecAgentCheckMode(IntPtr handle, OnRspQrySecAgentCheckModeCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for secondary-agent trade info responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQrySecAgentTradeInfo(IntPtr handle, OnRspQrySecAgentTradeInfoCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the secondary-agent trading account response delegate, which gets raw pointers
    /// rather than Mac.TradingAccountField.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQrySecAgentTradingAccount(IntPtr handle, OnRspQrySecAgentTradingAccountCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for trader offer query responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryTraderOffer(IntPtr handle, OnRspQryTraderOfferCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the trading-code query handler.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryTradingCode(IntPtr handle, OnRspQryTradingCodeCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for trading notice query responses, separate from TraderApi_SetOnRtnTradingNotice.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryTradingNotice(IntPtr handle, OnRspQryTradingNoticeCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the transfer-bank query response delegate.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQryTransferBank(IntPtr handle, OnRspQryTransferBankCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for bank account balance responses delivered as raw pointers, separate from
    /// TraderApi_SetOnRspQueryBankBalanceByFuture.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQueryBankAccountMoneyByFuture(IntPtr handle, OnRspQueryBankAccountMoneyByFutureCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the CFMMC token query response handler.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQueryCFMMCTradingAccountToken(IntPtr handle, OnRspQueryCFMMCTradingAccountTokenCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for quote-action responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQuoteAction(IntPtr handle, OnRspQuoteActionCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the quote-insert response delegate for replies to TraderApi_ReqQuoteInsert.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspQuoteInsert(IntPtr handle, OnRspQuoteInsertCallback callback, IntPtr userData);

    /// <summary>
    /// Setter for remove-parked-order responses.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspRemoveParkedOrder(IntPtr handle, OnRspRemoveParkedOrderCallback callback, IntPtr userData);

    /// <summary>
    /// Installs the remove-parked-order-action handler.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspRemoveParkedOrderAction(IntPtr handle, OnRspRemoveParkedOrderActionCallback callback, IntPtr userData);

    /// <summary>
    /// Last setter of this group, installing the auth-method response delegate. As with every
    /// setter here, the delegate must stay referenced for as long as the handle may call it.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TraderApi_SetOnRspUserAuthMethod(IntPtr handle, OnRspUserAuthMethodCallback callback, IntPtr userData);

    #endregion

    #endregion
}
