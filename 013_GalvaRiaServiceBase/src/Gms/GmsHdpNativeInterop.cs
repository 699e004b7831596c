/*
 * Loads the hdp native library at run time from an ordered list of candidate paths and resolves
 * its ten exports into delegates. Each export is wrapped in a Try method that reports failure
 * through a bool and an error message instead of throwing. Every SDK call other than TryReleaseSdk
 * first goes through EnsureReady, so the library loads lazily on first use. String arguments are
 * encoded as GB2312, copied into temporary unmanaged buffers passed with an explicit byte length,
 * and freed in a finally block. ReleaseSDK is only ever called after TryInitializeSdk has
 * succeeded, because _sdkReleased becomes false only there.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using GalvaRia.Logging;

namespace GalvaRia.ServiceBase.Gms;

/// <summary>
/// 负责按 C# wrapper 的顺序动态绑定并调用 hdp Native API，避免在托管层写死 DLL 导入。
/// </summary>
internal sealed class GmsHdpNativeInterop : IDisposable
{
    private readonly IReadOnlyList<string> _libraryCandidates;
    /// <summary>
    /// Zero means no library is loaded; IsLoaded, EnsureReady and Dispose all test this value
    /// rather than the delegate fields.
    /// </summary>
    private nint _libraryHandle = nint.Zero;
    /// <summary>
    /// Starts true so ReleaseSDK is skipped until InitSDK has actually run; TryInitializeSdk sets
    /// it false and a successful release sets it back to true.
    /// </summary>
    private bool _sdkReleased = true;
    private InitSdkDelegate? _initSdk;
    private ReleaseSdkDelegate? _releaseSdk;
    private SetProxyDelegate? _setProxy;
    private RegisterLicenseDelegate? _registerLicense;
    private SetCommonCallbackDelegate? _setCommonCallback;
    private StartChannelDelegate? _startChannel;
    private CloseChannelDelegate? _closeChannel;
    private HdpCommonRequestDelegate? _commonRequest;
    private GetMetricsDelegate? _getMetrics;
    private SetDnsResolverCallbackDelegate? _setDnsResolverCallback;

    /// <summary>
    /// 初始化 native 动态绑定包装，并传入按优先级排序的候选库路径列表。
    /// </summary>
    public GmsHdpNativeInterop(IReadOnlyList<string> libraryCandidates)
    {
        _libraryCandidates = libraryCandidates;
    }

    /// <summary>
    /// 获取当前是否已经成功加载 hdp native 库。
    /// </summary>
    public bool IsLoaded => _libraryHandle != nint.Zero;

    /// <summary>
    /// 按候选库顺序尝试加载 hdp native 库，并完成导出函数绑定。
    /// </summary>
    public bool TryLoad(out string errorMessage)
    {
        errorMessage = string.Empty;
        // A second call after a successful load returns at once without rebinding exports.
        if (_libraryHandle != nint.Zero)
        {
            return true;
        }

        var attemptedCandidates = new List<string>();
        foreach (var candidate in _libraryCandidates)
        {
            // Blank candidates are skipped and not counted, so a list holding only blank entries
            // yields the "no candidates" message rather than the "not found" one.
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            attemptedCandidates.Add(candidate);
            // The out argument writes straight into _libraryHandle; a failed load leaves it zero,
            // so the loop moves on to the next candidate.
            if (!TryLoadCandidate(candidate, out _libraryHandle))
            {
                continue;
            }

            if (TryBindExports(out errorMessage))
            {
                return true;
            }

            // Once a candidate loads but lacks an export, the library is freed and the method
            // stops with the binding error; the remaining candidates are not tried.
            Dispose();
            return false;
        }

        // For example, candidates "a.dll" and "/opt/b.so" that both fail produce a message ending
        // in "candidates=a.dll | /opt/b.so".
        errorMessage = attemptedCandidates.Count == 0
            ? "未提供 hdp 原生库候选路径。"
            : $"未找到可加载的 hdp 原生库。candidates={string.Join(" | ", attemptedCandidates)}";
        return false;
    }

    /// <summary>
    /// 初始化 hdp Native SDK，并传入通道数、日志级别和日志目录。
    /// </summary>
    public bool TryInitializeSdk(int channelNumber, HdpLogLevel logLevel, HdpLogNotify logCallback, string logDirectory, out string errorMessage)
    {
        errorMessage = string.Empty;
        if (!EnsureReady(out errorMessage))
        {
            return false;
        }

        var logDirectoryPointer = nint.Zero;
        try
        {
            // GetBytes adds no terminator, so the native side receives the directory only through
            // the pointer and the byte length passed alongside it.
            var logDirectoryBytes = GmsInteropEncoding.GetGb2312Bytes(logDirectory);
            logDirectoryPointer = Marshal.AllocHGlobal(logDirectoryBytes.Length);
            Marshal.Copy(logDirectoryBytes, 0, logDirectoryPointer, logDirectoryBytes.Length);
            // The SDK gets logCallback as a function pointer, and this class keeps no reference to
            // it, so the caller must keep the delegate reachable for as long as the SDK may log.
            _initSdk!.Invoke(channelNumber, logLevel, logCallback, logDirectoryPointer, logDirectoryBytes.Length);
            // Set only after InitSDK returns without throwing, so a failed init never leads to a
            // ReleaseSDK call.
            _sdkReleased = false;
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
        finally
        {
            if (logDirectoryPointer != nint.Zero)
            {
                Marshal.FreeHGlobal(logDirectoryPointer);
            }
        }
    }

    /// <summary>
    /// 调用 RegisterLicense，把许可证按 GB2312 转为字节并在调用后释放缓冲区。
    /// </summary>
    public bool TryRegisterLicense(string license, HdpLicenseVersion version, out string errorMessage)
    {
        errorMessage = string.Empty;
        if (!EnsureReady(out errorMessage))
        {
            return false;
        }

        // InvokeByteBuffer owns the buffer and frees it as soon as the lambda returns; the lambda
        // only forwards pointer, byte length and version.
        return InvokeByteBuffer(license, (buffer, length) =>
        {
            _registerLicense!.Invoke(buffer, length, version);
        }, out errorMessage);
    }

    /// <summary>
    /// 根据可空结构配置进程级 HTTP 代理，并复用当前 native API 的指针传参方式。
    /// </summary>
    public bool TrySetProxy(HdpProxyInfo? proxyInfo, out string errorMessage)
    {
        errorMessage = string.Empty;
        if (!EnsureReady(out errorMessage))
        {
            return false;
        }

        var proxyPointer = nint.Zero;
        try
        {
            // A null proxyInfo passes a zero pointer to SetProxy, and no buffer is allocated in
            // that case.
            if (proxyInfo.HasValue)
            {
                proxyPointer = Marshal.AllocHGlobal(Marshal.SizeOf<HdpProxyInfo>());
                // fDeleteOld is false because the block is freshly allocated and holds no earlier
                // structure to clean up.
                Marshal.StructureToPtr(proxyInfo.Value, proxyPointer, false);
            }

            _setProxy!.Invoke(proxyPointer);
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
        finally
        {
            if (proxyPointer != nint.Zero)
            {
                Marshal.FreeHGlobal(proxyPointer);
            }
        }
    }

    /// <summary>
    /// 注册通道通用回调函数集合，让 SDK 可以向托管侧推送事件与响应。
    /// </summary>
    public bool TrySetCommonCallback(int channel, HdpFrontNotify frontNotify, HdpRtnCommon pushNotify, HdpRspCommon responseNotify, out string errorMessage)
    {
        errorMessage = string.Empty;
        if (!EnsureReady(out errorMessage))
        {
            return false;
        }

        try
        {
            // The context pointer is always passed as zero. The three delegates become native
            // function pointers that this class does not hold, so the caller must keep them
            // reachable while the channel can call back.
            _setCommonCallback!.Invoke(channel, nint.Zero, frontNotify, pushNotify, responseNotify);
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// 启动指定逻辑通道，并把服务地址列表编码为 SDK 所需的 GB2312 字节序列。
    /// </summary>
    public bool TryStartChannel(int channel, HdpChannelType channelType, string addressList, int connectTimeout, int reconnectMax, int reconnectInterval, out HdpStartChannelCode resultCode, out string errorMessage)
    {
        // resultCode stays HdpStartChannelCode.Channel whenever the method returns false; a true
        // return only means the native call completed, and the SDK's own outcome is in resultCode.
        resultCode = HdpStartChannelCode.Channel;
        errorMessage = string.Empty;
        if (!EnsureReady(out errorMessage))
        {
            return false;
        }

        var addressPointer = nint.Zero;
        try
        {
            var addressBytes = GmsInteropEncoding.GetGb2312Bytes(addressList);
            addressPointer = Marshal.AllocHGlobal(addressBytes.Length);
            Marshal.Copy(addressBytes, 0, addressPointer, addressBytes.Length);
            resultCode = _startChannel!.Invoke(channel, channelType, addressPointer, addressBytes.Length, connectTimeout, reconnectMax, reconnectInterval);
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
        finally
        {
            if (addressPointer != nint.Zero)
            {
                Marshal.FreeHGlobal(addressPointer);
            }
        }
    }

    /// <summary>
    /// 关闭指定逻辑通道的 native 句柄与相关资源。
    /// </summary>
    public bool TryCloseChannel(int channel, out string errorMessage)
    {
        errorMessage = string.Empty;
        if (!EnsureReady(out errorMessage))
        {
            return false;
        }

        try
        {
            _closeChannel!.Invoke(channel);
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// 发出通道级通用请求，并把 trace_id 与请求体按 SDK 约定转换成 GB2312 字节数组。
    /// </summary>
    public bool TryCommonRequest(int channel, int contextId, HdpServiceType serviceType, int timeoutMilliseconds, string traceId, string body, out HdpCommonRequestCode resultCode, out string errorMessage)
    {
        // Same contract as TryStartChannel: true means the call completed and resultCode holds the
        // SDK's answer, while HdpCommonRequestCode.Channel is left on every false return.
        resultCode = HdpCommonRequestCode.Channel;
        errorMessage = string.Empty;
        if (!EnsureReady(out errorMessage))
        {
            return false;
        }

        var traceIdPointer = nint.Zero;
        var bodyPointer = nint.Zero;
        try
        {
            var traceIdBytes = GmsInteropEncoding.GetGb2312Bytes(traceId);
            var bodyBytes = GmsInteropEncoding.GetGb2312Bytes(body);
            // Both buffers are allocated before either copy, and the finally block frees each one
            // on its own, so an exception after the first allocation still releases it.
            traceIdPointer = Marshal.AllocHGlobal(traceIdBytes.Length);
            bodyPointer = Marshal.AllocHGlobal(bodyBytes.Length);
            Marshal.Copy(traceIdBytes, 0, traceIdPointer, traceIdBytes.Length);
            Marshal.Copy(bodyBytes, 0, bodyPointer, bodyBytes.Length);
            resultCode = _commonRequest!.Invoke(channel, contextId, serviceType, timeoutMilliseconds, traceIdPointer, traceIdBytes.Length, bodyPointer, bodyBytes.Length);
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
        finally
        {
            if (traceIdPointer != nint.Zero)
            {
                Marshal.FreeHGlobal(traceIdPointer);
            }

            if (bodyPointer != nint.Zero)
            {
                Marshal.FreeHGlobal(bodyPointer);
            }
        }
    }

    /// <summary>
    /// 读取指定通道的发送与接收统计指标。
    /// </summary>
    public bool TryGetMetrics(int channel, out HdpMetrics metrics, out string errorMessage)
    {
        metrics = default;
        errorMessage = string.Empty;
        if (!EnsureReady(out errorMessage))
        {
            return false;
        }

        try
        {
            // GetMetrics returns the struct by value, so no native memory has to be freed here.
            metrics = _getMetrics!.Invoke(channel);
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// 注册进程级 DNS 解析回调。
    /// </summary>
    public bool TrySetDnsResolverCallback(HdpDnsResolver dnsResolver, out string errorMessage)
    {
        errorMessage = string.Empty;
        if (!EnsureReady(out errorMessage))
        {
            return false;
        }

        try
        {
            // The context is again passed as zero, and the resolver delegate has to stay reachable
            // on the caller's side because only the SDK holds a pointer to it.
            _setDnsResolverCallback!.Invoke(nint.Zero, dnsResolver);
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// 释放 SDK 全局资源；调用方应确保各通道已先通过 TryCloseChannel 做完清理。
    /// </summary>
    public bool TryReleaseSdk(out string errorMessage)
    {
        errorMessage = string.Empty;
        // Returns true without doing anything when no library is loaded, the exports were never
        // bound, or the SDK was never initialized or is already released, so the method can be
        // called repeatedly.
        if (_libraryHandle == nint.Zero || _releaseSdk == null || _sdkReleased)
        {
            return true;
        }

        try
        {
            _releaseSdk.Invoke();
            // If ReleaseSDK throws, the flag stays false and a later call tries the release again.
            _sdkReleased = true;
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// 校验 native 绑定是否已完成加载，必要时立即按候选路径重试。
    /// </summary>
    private bool EnsureReady(out string errorMessage)
    {
        if (_libraryHandle != nint.Zero)
        {
            errorMessage = string.Empty;
            return true;
        }

        // A failed lazy load is retried on every later call, since the handle stays zero.
        return TryLoad(out errorMessage);
    }

    /// <summary>
    /// 以临时非托管缓冲区封装字符串参数，并确保无论成功或失败都释放内存。
    /// </summary>
    private bool InvokeByteBuffer(string payload, Action<nint, int> invoke, out string errorMessage)
    {
        errorMessage = string.Empty;
        var pointer = nint.Zero;
        try
        {
            var bytes = GmsInteropEncoding.GetGb2312Bytes(payload);
            // The buffer holds only the encoded bytes with no terminator; invoke receives the
            // length separately.
            pointer = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, pointer, bytes.Length);
            invoke(pointer, bytes.Length);
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
        finally
        {
            if (pointer != nint.Zero)
            {
                Marshal.FreeHGlobal(pointer);
            }
        }
    }

    /// <summary>
    /// 绑定当前 wrapper 需要的全部 hdp 导出函数。
    /// </summary>
    private bool TryBindExports(out string errorMessage)
    {
        errorMessage = string.Empty;
        try
        {
            _initSdk = GetExport<InitSdkDelegate>("InitSDK");
            _releaseSdk = GetExport<ReleaseSdkDelegate>("ReleaseSDK");
            _setProxy = GetExport<SetProxyDelegate>("SetProxy");
            _registerLicense = GetExport<RegisterLicenseDelegate>("RegisterLicense");
            _setCommonCallback = GetExport<SetCommonCallbackDelegate>("SetCommonCallback");
            _startChannel = GetExport<StartChannelDelegate>("StartChannel");
            _closeChannel = GetExport<CloseChannelDelegate>("CloseChannel");
            _commonRequest = GetExport<HdpCommonRequestDelegate>("HdpCommonRequest");
            _getMetrics = GetExport<GetMetricsDelegate>("GetMetrics");
            _setDnsResolverCallback = GetExport<SetDnsResolverCallbackDelegate>("SetDnsResolverCallback");
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = $"绑定 hdp 导出函数失败：{ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// 获取指定导出函数指针，并把托管 delegate 类型与 native 符号名绑定起来。
    /// </summary>
    private T GetExport<T>(string exportName) where T : Delegate
    {
        // NativeLibrary.GetExport throws when the symbol is missing, and TryBindExports turns that
        // into a bind failure.
        var exportPointer = NativeLibrary.GetExport(_libraryHandle, exportName);
        return Marshal.GetDelegateForFunctionPointer<T>(exportPointer);
    }

    /// <summary>
    /// 尝试按候选路径或系统库名加载动态库，兼容绝对路径与仅文件名两种场景。
    /// </summary>
    private static bool TryLoadCandidate(string candidate, out nint handle)
    {
        handle = nint.Zero;
        // A rooted path that does not exist is rejected up front; a bare name such as "hdp.dll"
        // goes to NativeLibrary.TryLoad, which searches the default library locations.
        if (Path.IsPathRooted(candidate) && !File.Exists(candidate))
        {
            return false;
        }

        return NativeLibrary.TryLoad(candidate, out handle);
    }

    /// <summary>
    /// 释放动态库句柄和绑定委托引用，避免遗留旧的 hdp 绑定。
    /// </summary>
    public void Dispose()
    {
        if (_libraryHandle != nint.Zero)
        {
            // ReleaseSDK has to run before the library is unloaded, because its function pointer
            // points into that library; the result is ignored so that freeing still happens.
            _ = TryReleaseSdk(out _);
            NativeLibrary.Free(_libraryHandle);
            _libraryHandle = nint.Zero;
        }

        // The delegates are cleared even when nothing was loaded, and since the handle is now
        // zero, the next EnsureReady loads and binds afresh.
        _initSdk = null;
        _releaseSdk = null;
        _setProxy = null;
        _registerLicense = null;
        _setCommonCallback = null;
        _startChannel = null;
        _closeChannel = null;
        _commonRequest = null;
        _getMetrics = null;
        _setDnsResolverCallback = null;
    }

    /// <summary>
    /// 描述 InitSDK 导出函数的 native 调用签名。
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void InitSdkDelegate(int channelNumber, HdpLogLevel logLevel, HdpLogNotify logCallback, nint logPath, int length);

    /// <summary>
    /// 描述 ReleaseSDK 导出函数的 native 调用签名。
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ReleaseSdkDelegate();

    /// <summary>
    /// 描述 SetProxy 导出函数的 native 调用签名。
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SetProxyDelegate(nint proxyInfo);

    /// <summary>
    /// 描述 RegisterLicense 导出函数的 native 调用签名。
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RegisterLicenseDelegate(nint license, int length, HdpLicenseVersion version);

    /// <summary>
    /// 描述 SetCommonCallback 导出函数的 native 调用签名。
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SetCommonCallbackDelegate(int channel, nint context, HdpFrontNotify frontNotify, HdpRtnCommon pushNotify, HdpRspCommon responseNotify);

    /// <summary>
    /// 描述 StartChannel 导出函数的 native 调用签名。
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate HdpStartChannelCode StartChannelDelegate(int channel, HdpChannelType channelType, nint addressList, int addressLength, int connectTimeout, int reconnectMax, int reconnectInterval);

    /// <summary>
    /// 描述 CloseChannel 导出函数的 native 调用签名。
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void CloseChannelDelegate(int channel);

    /// <summary>
    /// 描述 HdpCommonRequest 导出函数的 native 调用签名。
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate HdpCommonRequestCode HdpCommonRequestDelegate(int channel, int contextId, HdpServiceType serviceType, int timeoutMilliseconds, nint traceId, int traceIdLength, nint requestBody, int requestBodyLength);

    /// <summary>
    /// 描述 GetMetrics 导出函数的 native 调用签名。
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate HdpMetrics GetMetricsDelegate(int channel);

    /// <summary>
    /// 描述 SetDnsResolverCallback 导出函数的 native 调用签名。
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SetDnsResolverCallbackDelegate(nint context, HdpDnsResolver dnsResolver);
}
