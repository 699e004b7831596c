/*
 * Adapts the same APM upload interface to a Windows native DLL whose exports take separate
 * arguments instead of JSON. Most methods forward directly to a P/Invoke declaration. Arguments
 * that must reach native code in a particular byte encoding are encoded into null-terminated byte
 * arrays. Those arrays are pinned with GCHandle so the native side gets a stable pointer, and
 * freed in finally blocks once the call returns.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using GalvaRia.Util;

namespace GalvaRia.Logging;

/// <summary>
/// Windows(HxPerfMonApi.dll) adapter.
/// </summary>
[SupportedOSPlatform("windows")]
internal class ApmWindowsAdapter : IAPMUpload
{
    public const string _dllPerfMonName = "HxPerfMonApi.dll";

    [DllImport(_dllPerfMonName, EntryPoint = "StartHxPerformance", CallingConvention = CallingConvention.Cdecl)]
    public static extern int StartHxPerformance(IntPtr startInfo, out IntPtr pOutInfo, out int nOutInfoLen);

    [DllImport(_dllPerfMonName, EntryPoint = "StopHxPerformance", CallingConvention = CallingConvention.Cdecl)]
    public static extern void StopHxPerformance(string appId);

    [DllImport(_dllPerfMonName, EntryPoint = "ReleaseData", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ReleaseData(IntPtr pData);

    [DllImport(_dllPerfMonName, EntryPoint = "StartBaseMetricMonitorModule", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int StartBaseMetricMonitorModule(string baseMetricInfo);

    [DllImport(_dllPerfMonName, EntryPoint = "ApmInit", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern void ApmInit(IntPtr userInfo);

    [DllImport(_dllPerfMonName, EntryPoint = "StartLogUploadModule", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int StartLogUploadModule(string strLogUploadInfo);

    [DllImport(_dllPerfMonName, EntryPoint = "ApmPostLog", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ApmPostLog(string appID, string module, string logType, IntPtr bussiness, IntPtr subname, string errCode, IntPtr data, IntPtr extData);

    [DllImport(_dllPerfMonName, EntryPoint = "StartHungMonitorModule", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int StartHungMonitorModule(string strHungInfo);

    [DllImport(_dllPerfMonName, EntryPoint = "StartCustomMetricModule", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int StartCustomMetricModule(string strHungInfo);

    [DllImport(_dllPerfMonName, EntryPoint = "ApmPostCustomMetric", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ApmPostCustomMetric(string appID, string module, string metricName, IntPtr data);

    /// <summary>
    /// This returns the operating system thread id, unlike the macOS adapter, which reports the
    /// managed thread id.
    /// </summary>
    [DllImport("Kernel32.dll", EntryPoint = "GetCurrentThreadId")]
    public static extern int GetCurrentThreadId();

    [DllImport(_dllPerfMonName, EntryPoint = "StartEventCollector", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int StartEventCollector(string strEventInfo);

    public string AppName
    {
        get {  return "privotec-client-future"; }
    }
#pragma warning disable CS0618 // Type or member is obsolete
    public string GetPerformaceName()
    {
        return _dllPerfMonName;
    }

    public int OS_StartHxPerformance(string startInfo, out IntPtr pOutInfo, out int nOutInfoLen)
    {
        // The JSON is passed as pinned UTF-8 bytes rather than a marshalled string so the native
        // side sees UTF-8 and not the ANSI code page; a terminating zero byte is appended to the
        // array.
        var pinnedUtf8 = GCHandle.Alloc(Encoding.UTF8.GetBytes(startInfo + "\0"), GCHandleType.Pinned);
        try
        {
            return StartHxPerformance(pinnedUtf8.AddrOfPinnedObject(), out pOutInfo, out nOutInfoLen);
        }
        finally
        {
            pinnedUtf8.Free();
        }
    }
    public void OS_StopHxPerformance(string appId) => StopHxPerformance(appId);
    public void OS_ReleaseData(IntPtr pData) => ReleaseData(pData);

    public int OS_StartBaseMetricMonitorModule(string baseMetricInfo) => StartBaseMetricMonitorModule(baseMetricInfo);

    /// <summary>
    /// Uses the same pinned UTF-8 technique as OS_StartHxPerformance, so the user-info JSON reaches
    /// native code as UTF-8 regardless of the ANSI code page.
    /// </summary>
    public void OS_ApmInit(string userInfoJson)
    {
        var pinnedUtf8 = GCHandle.Alloc(Encoding.UTF8.GetBytes(userInfoJson + "\0"), GCHandleType.Pinned);
        try
        {
            ApmInit(pinnedUtf8.AddrOfPinnedObject());
        }
        finally
        {
            pinnedUtf8.Free();
        }
    }

    public int OS_StartLogUploadModule(string strLogUploadInfo) => StartLogUploadModule(strLogUploadInfo);

    /// <summary>
    /// appID, module, logType and errCode go through default string marshalling. The four free-text
    /// arguments are encoded with EncodingHelper.GbkEncoding and passed as pinned, null-terminated
    /// buffers. For example, business "abc" becomes the bytes of "abc" followed by one zero byte.
    /// </summary>
    public void OS_ApmPostLog(string appID, string module, string logType, string business, string subname, string errCode, string data, string extData)
    {
        // The handles start as default so the finally block can tell which ones were allocated; if
        // an encoding or Alloc throws partway, only the handles already pinned are freed.
        GCHandle pinnedBusiness = default;
        GCHandle pinnedSubname = default;
        GCHandle pinnedData = default;
        GCHandle pinnedExtData = default;
        try
        {
            pinnedBusiness = GCHandle.Alloc(EncodingHelper.GbkEncoding.GetBytes(business + "\0"), GCHandleType.Pinned);
            pinnedSubname = GCHandle.Alloc(EncodingHelper.GbkEncoding.GetBytes(subname + "\0"), GCHandleType.Pinned);
            pinnedData = GCHandle.Alloc(EncodingHelper.GbkEncoding.GetBytes(data + "\0"), GCHandleType.Pinned);
            pinnedExtData = GCHandle.Alloc(EncodingHelper.GbkEncoding.GetBytes(extData + "\0"), GCHandleType.Pinned);
            ApmPostLog(appID, module, logType,
                pinnedBusiness.AddrOfPinnedObject(),
                pinnedSubname.AddrOfPinnedObject(),
                errCode,
                pinnedData.AddrOfPinnedObject(),
                pinnedExtData.AddrOfPinnedObject());
        }
        finally
        {
            if (pinnedBusiness.IsAllocated) pinnedBusiness.Free();
            if (pinnedSubname.IsAllocated) pinnedSubname.Free();
            if (pinnedData.IsAllocated) pinnedData.Free();
            if (pinnedExtData.IsAllocated) pinnedExtData.Free();
        }
    }

    public int OS_StartHungMonitorModule(string strHungInfo) => StartHungMonitorModule(strHungInfo);
    public int OS_StartCustomMetricModule(string strHungInfo) { return StartCustomMetricModule(strHungInfo); }

    /// <summary>
    /// Unlike OS_ApmPostLog, the metric data is encoded as UTF-8, not GBK; the other strings use
    /// default marshalling.
    /// </summary>
    public void OS_ApmPostCustomMetric(string appID, string module, string metricName, string data)
    {
        var pinned = GCHandle.Alloc(Encoding.UTF8.GetBytes(data + "\0"), GCHandleType.Pinned);
        try
        {
            ApmPostCustomMetric(appID, module, metricName, pinned.AddrOfPinnedObject());
        }
        finally
        {
            pinned.Free();
        }
    }

    public int OS_GetCurrentThreadId()
    {
        return GetCurrentThreadId();
    }
    public int OS_StartEventCollector(string strEventInfo) => StartEventCollector(strEventInfo);
#pragma warning restore CS0618
}
