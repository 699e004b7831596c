/*
 * Declares native interop types: enums of event, result, lifecycle and error codes; three Pack = 1
 * sequential structs laid out for marshaling; and cdecl callback delegates whose
 * pointer-and-length argument pairs carry native buffers. Field order and field types in the
 * structs define the marshaled layout, so reordering or retyping a field changes what the native
 * side reads.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.ServiceBase.Gms;

internal enum HdpChannelEventCode
{
    /// <summary>
    /// Explicit values pin each code's number, including Wait at -1.
    /// </summary>
    Wait = -1,
    Ok = 0,
    Auth = 1,
    SendAuth = 2,
    Failed = 3,
    Discon = 4,
    Recon = 5,
    Connect = 6,
    ProxyErr = 7,
    AuthOut = 8
}

internal enum HdpChannelType
{
    Gms,
    Mds
}

internal enum HdpCommonRequestCode
{
    Ok,
    Context,
    Packet,
    Session,
    Init,
    Channel
}

internal enum HdpDnsResolverCode
{
    Ok,
    Timeout,
    Null
}

/// <summary>
/// Host and IP list arrive as native pointers with separate lengths. A delegate instance handed to
/// native code must stay referenced while native code may call it, or the garbage collector can
/// reclaim it.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void HdpDnsResolver(
    int channel,
    nint context,
    nint host,
    int hostLength,
    nint ipList,
    int ipListLength);

internal enum HdpResponseCode
{
    Ok,
    Timeout
}

/// <summary>
/// Pack = 1 removes padding, so the six longs occupy 48 contiguous bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct HdpRspMetrics
{
    public long SessionBytes;
    public long SessionTime;
    public long UnpackTime;
    public long EnqueueTime;
    public long DequeueTime;
    public long SendTime;
}

/// <summary>
/// metrics is received by reference, so the callback reads the caller's struct rather than a copy.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void HdpRspCommon(
    int channel,
    nint context,
    int contextId,
    HdpResponseCode code,
    nint head,
    int headLength,
    nint body,
    int bodyLength,
    ref HdpRspMetrics metrics);

internal enum HdpLicenseVersion
{
    V3 = 3,
    V4 = 4
}

internal enum HdpLogLevel
{
    Trace,
    Debug,
    Info,
    Warn,
    Error,
    Fatal
}

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void HdpLogNotify(
    HdpLogLevel logLevel,
    nint logMsg,
    int length);

/// <summary>
/// With Pack = 1, the 4-byte int-backed Status is followed directly by eight longs, 68 bytes in
/// all.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct HdpMetrics
{
    public HdpChannelEventCode Status;
    public long ResponseCount;
    public long ResponseBytes;
    public long PushCount;
    public long PushBytes;
    public long RequestCount;
    public long RequestErrorCount;
    public long ReconnectCount;
    public long QueueCount;
}

/// <summary>
/// Host, Account and Password each marshal inline as exactly SizeConst bytes, and the separate
/// length fields say how many of them are used. With Pack = 1, the struct spans 4 + 21 + 4 + 4 + 51
/// + 4 + 51 + 4 = 143 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct HdpProxyInfo
{
    public HdpProxyType Type;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    public byte[] Host;

    public int Port;

    public int HostLength;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 51)]
    public byte[] Account;

    public int AccountLength;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 51)]
    public byte[] Password;

    public int PasswordLength;
}

internal enum HdpProxyType
{
    None,
    Http,
    Socket4,
    Socket5
}

/// <summary>
/// Passed to HdpFrontNotify alongside the event code; None is 0, and the listed errors run from 100
/// to 111.
/// </summary>
internal enum HdpChannelAuthError
{
    None = 0,
    SignatureFailed = 100,
    PassportMiss = 101,
    PassportFormat = 102,
    SignatureMiss = 103,
    PassportExpired = 104,
    OverstepLinkMax = 105,
    TokenError = 106,
    UserIdError = 107,
    NoUserId = 108,
    NoToken = 109,
    NoCharset = 110,
    NoProgramId = 111
}

/// <summary>
/// msg and ep each arrive as a native pointer plus a length.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void HdpFrontNotify(
    int channel,
    nint context,
    HdpChannelEventCode code,
    nint msg,
    int msgLength,
    nint ep,
    int epLength,
    HdpChannelAuthError authError);

internal enum HdpLifecycleStage
{
    ClientStarted,
    Received,
    Rejected,
    BusinessStarted,
    BusinessCompleted,
    BusinessDeduplicated,
    ClientReceiptSending,
    ClientReceiptAccepted,
    ClientReceiptRejected,
    ClientReceiptRetry,
    EnvironmentChanged,
    Recovered,
    BusinessPending
}

internal enum HdpLifecycleReason
{
    None,
    Malformed,
    IdentityMismatch,
    Duplicate,
    TransportFailed,
    ResultMismatch,
    Interrupted,
    HandlerFailed
}
