/*
 * Wraps a native DNS-over-HTTPS SDK loaded at runtime and turns its results into managed values.
 * The constructor loads the library, checks its version numbers, binds every export to a delegate
 * and opens one native handle, passing in callbacks through which the SDK sends its HTTPS requests
 * to a host-supplied transport. Public calls take a read lock and check the handle first, while
 * Dispose takes the write lock, so it waits for calls in flight and later calls throw
 * ObjectDisposedException. Native failures come back as nonzero codes with UTF-8 text in a
 * caller-owned buffer, which DohSdkException carries.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace DnsDohSdk;

/// <summary>
/// Addresses holds the text the SDK returned; Status is one of the four names ResolveCore maps, and
/// EndpointId is null when the SDK gave none.
/// </summary>
public sealed record DnsDohAnswer(string Status, IReadOnlyList<string> Addresses, uint TtlSeconds, string Source, string? EndpointId) {
    /// <summary>The IPv4 entries of Addresses, in their order.</summary>
    public string[] IPv4Addresses => OfFamily(System.Net.Sockets.AddressFamily.InterNetwork);
    /// <summary>The IPv6 entries of Addresses, in their order.</summary>
    public string[] IPv6Addresses => OfFamily(System.Net.Sockets.AddressFamily.InterNetworkV6);
    private string[] OfFamily(System.Net.Sockets.AddressFamily family) =>
        Addresses.Where(value => System.Net.IPAddress.TryParse(value, out var address) && address.AddressFamily == family).ToArray();
}

/// <summary>Thread-safe wrapper around the native DoH discovery SDK.</summary>
public sealed class DnsDohClient : IDisposable {
    /// <summary>
    /// Size in bytes of every native error buffer, including the terminating NUL.
    /// </summary>
    private const int ErrorCapacity = 1024;
    private readonly nint _library;
    /// <summary>
    /// Zero means not opened or already disposed; EnsureOpen and Dispose both test it.
    /// </summary>
    private nint _handle;
    /// <summary>
    /// Read lock for each call that uses the handle, write lock only for Dispose.
    /// </summary>
    private readonly ReaderWriterLockSlim _lifetime = new();
    private readonly LogDelegate? _logCallback;
    private readonly IDohHttpsTransport _transport;
    /// <summary>
    /// The callback delegates are held in fields so the function pointers given to native code stay
    /// valid for the client's whole life.
    /// </summary>
    private readonly PostDelegate _postCallback;
    private readonly TransportChangedDelegate _transportChangedCallback;
    public uint TransportCapabilities { get; }

    /// <summary>
    /// The client takes ownership of the transport: it is disposed on Dispose and also when
    /// construction fails.
    /// </summary>
    public DnsDohClient(string libraryPath, string publicDir, string stateDir, IDohHttpsTransport transport, Action<string>? logger = null) {
        ArgumentNullException.ThrowIfNull(transport);
        _transport = transport;
        _postCallback = OnPost;
        // Exceptions from the transport are swallowed so they do not escape into the native
        // caller.
        _transportChangedCallback = _ => { try { transport.NetworkChanged(); } catch (Exception) {} };
        // The logger gets the native message decoded as UTF-8, or an empty string for a null
        // pointer; its exceptions are swallowed as well.
        if (logger is not null) _logCallback = (m, _) => { try { logger(Marshal.PtrToStringUTF8(m) ?? string.Empty); } catch (Exception) {} };
        try {
            _library = NativeLibrary.Load(libraryPath);
            // Each version export must return the exact number checked; any other value aborts
            // construction before a handle is opened.
            if (Bind<VersionDelegate>("doh_sdk_version")() != 11) throw new InvalidOperationException("Unsupported DoH SDK ABI version");
            if (Bind<VersionDelegate>("doh_sdk_contract_version")() != 2) throw new InvalidOperationException("Unsupported DoH discovery contract version");
            TransportCapabilities = Bind<VersionDelegate>("doh_sdk_transport_capabilities")();
            // Only the capability value for host-provided HTTPS is accepted, since OnPost is the
            // only way this client lets the SDK make requests.
            if (TransportCapabilities != 2) throw new InvalidOperationException("This client requires host HTTPS callbacks");
            _refresh = Bind<RefreshDelegate>("doh_sdk_refresh"); _isManaged = Bind<IsManagedDelegate>("doh_sdk_is_managed"); _resolve = Bind<ResolveDelegate>("doh_sdk_resolve");
            _networkChanged = Bind<NetworkChangedDelegate>("doh_sdk_network_changed"); _invalidateDns = Bind<InvalidateDnsDelegate>("doh_sdk_invalidate_dns"); _setEmergencyHosts = Bind<SetEmergencyHostsDelegate>("doh_sdk_set_emergency_hosts");
            _answerFree = Bind<AnswerFreeDelegate>("doh_sdk_answer_free"); _close = Bind<CloseDelegate>("doh_sdk_close");
            nint error = Marshal.AllocHGlobal(ErrorCapacity);
            try {
                var callbacks = new NativeTransportCallbacks { Post = Marshal.GetFunctionPointerForDelegate(_postCallback), NetworkChanged = Marshal.GetFunctionPointerForDelegate(_transportChangedCallback) };
                // On success the SDK writes the new handle into _handle; a nonzero code becomes
                // DohSdkException with the text from the error buffer.
                ThrowIfFailed(Bind<OpenTransportDelegate>("doh_sdk_open_with_transport")(publicDir, stateDir, callbacks, nint.Zero, _logCallback, nint.Zero, out _handle, error, ErrorCapacity), error);
                if (_handle == nint.Zero) throw new InvalidOperationException("DoH SDK returned no handle");
            } finally { Marshal.FreeHGlobal(error); KeepCallbacksAlive(); }
        } catch {
            // _close may still be unbound if an earlier export was missing, hence the null check;
            // the handle is closed before the library is unloaded because the close code lives in
            // it.
            if (_handle != nint.Zero) _close?.Invoke(_handle);
            if (_library != nint.Zero) NativeLibrary.Free(_library);
            _transport.Dispose(); throw;
        }
    }

    /// <summary>
    /// WithError supplies a fresh error buffer for each call and turns a nonzero result into
    /// DohSdkException.
    /// </summary>
    public void Refresh() { _lifetime.EnterReadLock(); try { EnsureOpen(); WithError(error => _refresh(_handle, error, ErrorCapacity)); } finally { KeepCallbacksAlive(); _lifetime.ExitReadLock(); } }
    /// <summary>
    /// The SDK writes a byte flag; any nonzero value counts as managed.
    /// </summary>
    public bool IsManaged(string host) { _lifetime.EnterReadLock(); try { EnsureOpen(); byte managed = 0; WithError(error => _isManaged(_handle, host, out managed, error, ErrorCapacity)); return managed != 0; } finally { KeepCallbacksAlive(); _lifetime.ExitReadLock(); } }
    /// <summary>
    /// The options enum is passed to the SDK as its raw uint bit pattern.
    /// </summary>
    public DnsDohAnswer Resolve(string host, ushort qtype, DohResolveOptions options = DohResolveOptions.None) => ResolveCore(host, qtype, (uint)options);
    public DnsDohAnswer ResolveFresh(string host, ushort qtype, DohResolveOptions options = DohResolveOptions.None) => Resolve(host, qtype, options | DohResolveOptions.Fresh);
    /// <summary>
    /// SystemOnly replaces the options outright rather than being combined with others.
    /// </summary>
    public DnsDohAnswer ResolveSystem(string host, ushort qtype) => Resolve(host, qtype, DohResolveOptions.SystemOnly);
    /// <summary>
    /// The native answer is owned by the SDK and is read into managed strings before _answerFree
    /// releases it in the finally block, including when a later check throws.
    /// </summary>
    private DnsDohAnswer ResolveCore(string host, ushort qtype, uint flags) {
        _lifetime.EnterReadLock();
        try {
            EnsureOpen(); nint p = nint.Zero; WithError(error => _resolve(_handle, host, qtype, flags, out p, error, ErrorCapacity));
            if (p == nint.Zero) throw new InvalidOperationException("DoH SDK returned no answer");
            try {
                var native = Marshal.PtrToStructure<NativeDnsAnswer>(p);
                // The count is a nuint, so this guard keeps the int cast below from overflowing.
                if (native.AddressCount > int.MaxValue) throw new InvalidOperationException("DoH SDK returned too many addresses");
                var addresses = new List<string>((int)native.AddressCount);
                // Addresses points to an array of string pointers, so entry i sits at i times the
                // pointer size, e.g. entry 2 at offset 16 in a 64-bit process; a null entry
                // becomes an empty string.
                for (int i=0;i<(int)native.AddressCount;i++) { nint ap = Marshal.ReadIntPtr(native.Addresses, i * IntPtr.Size); addresses.Add(Marshal.PtrToStringUTF8(ap) ?? ""); }
                // Status codes 0 to 3 map to names; any other value throws, and the answer is
                // still freed.
                string status = native.Status switch { 0 => "ok", 1 => "nxdomain", 2 => "nodata", 3 => "not_managed", _ => throw new InvalidOperationException($"Unknown DoH answer status: {native.Status}") };
                return new DnsDohAnswer(status, addresses, native.TtlSeconds, Marshal.PtrToStringUTF8(native.Source) ?? "", Marshal.PtrToStringUTF8(native.EndpointId));
            } finally { _answerFree(p); }
        } finally { KeepCallbacksAlive(); _lifetime.ExitReadLock(); }
    }

    /// <summary>
    /// Sends a batch of host names to the SDK as an array of UTF-8 string pointers, at most 256 per
    /// call.
    /// </summary>
    public void InvalidateDns(IReadOnlyList<string> hosts) {
        ArgumentNullException.ThrowIfNull(hosts);
        if (hosts.Count > 256) throw new ArgumentException("At most 256 hosts are allowed", nameof(hosts));
        var strings = new nint[hosts.Count]; nint pointers = nint.Zero;
        _lifetime.EnterReadLock();
        try {
            EnsureOpen();
            // An empty list passes a zero pointer with a count of zero.
            if (strings.Length != 0) pointers = Marshal.AllocHGlobal(strings.Length * IntPtr.Size);
            // Hosts are checked one by one while copying, so a bad entry throws partway through;
            // entries already copied are freed in the finally block, and entries never reached are
            // still zero and skipped.
            for (int i=0;i<strings.Length;i++) { string h=hosts[i]; if (string.IsNullOrEmpty(h) || h.Contains('\0')) throw new ArgumentException("A host must be a nonempty string without NUL", nameof(hosts)); strings[i]=Marshal.StringToCoTaskMemUTF8(h); Marshal.WriteIntPtr(pointers, i*IntPtr.Size, strings[i]); }
            WithError(error => _invalidateDns(_handle, pointers, (nuint)strings.Length, error, ErrorCapacity));
        } finally { foreach (nint p in strings) if (p != nint.Zero) Marshal.FreeCoTaskMem(p); if (pointers != nint.Zero) Marshal.FreeHGlobal(pointers); KeepCallbacksAlive(); _lifetime.ExitReadLock(); }
    }

    /// <summary>
    /// Passes two parallel native arrays, host pointers and expiry times, filled in the
    /// dictionary's enumeration order and at most 32768 long.
    /// </summary>
    public void SetEmergencyHosts(IReadOnlyDictionary<string, DateTimeOffset> hosts) {
        ArgumentNullException.ThrowIfNull(hosts);
        if (hosts.Count > 32768) throw new ArgumentException("At most 32768 hosts are allowed", nameof(hosts));
        var strings = new nint[hosts.Count]; nint pointers = nint.Zero, expiries = nint.Zero;
        _lifetime.EnterReadLock();
        try {
            EnsureOpen();
            if (strings.Length != 0) { pointers = Marshal.AllocHGlobal(strings.Length * IntPtr.Size); expiries = Marshal.AllocHGlobal(strings.Length * sizeof(long)); }
            int i = 0;
            foreach (var item in hosts) {
                if (string.IsNullOrEmpty(item.Key) || item.Key.Contains('\0')) throw new ArgumentException("A host must be a nonempty string without NUL", nameof(hosts));
                // Expiry is milliseconds since the Unix epoch, e.g. 1970-01-01T00:00:01Z becomes
                // 1000; earlier times would be negative and are rejected.
                long ms = item.Value.ToUnixTimeMilliseconds(); if (ms < 0) throw new ArgumentException("Expiry must be at or after Unix epoch", nameof(hosts));
                strings[i] = Marshal.StringToCoTaskMemUTF8(item.Key); Marshal.WriteIntPtr(pointers, i*IntPtr.Size, strings[i]); Marshal.WriteInt64(expiries, i*sizeof(long), ms); i++;
            }
            // Unallocated arrays for an empty dictionary are passed as zero pointers with a count
            // of zero.
            WithError(error => _setEmergencyHosts(_handle, pointers, expiries, (nuint)strings.Length, error, ErrorCapacity));
        } finally { foreach (nint p in strings) if (p != nint.Zero) Marshal.FreeCoTaskMem(p); if (pointers != nint.Zero) Marshal.FreeHGlobal(pointers); if (expiries != nint.Zero) Marshal.FreeHGlobal(expiries); KeepCallbacksAlive(); _lifetime.ExitReadLock(); }
    }

    public void NetworkChanged() {
        _lifetime.EnterReadLock();
        try {
            EnsureOpen();
            // This export takes no error buffer, so failure is reported with the bare code as
            // InvalidOperationException, not DohSdkException.
            int c = _networkChanged(_handle);
            if (c != 0) throw new InvalidOperationException($"DoH SDK error {c}: network change failed");
        } finally { KeepCallbacksAlive(); _lifetime.ExitReadLock(); }
    }

    /// <summary>
    /// A second Dispose finds the handle zeroed and returns without doing anything.
    /// </summary>
    public void Dispose() {
        _lifetime.EnterWriteLock();
        try {
            if (_handle == nint.Zero) return;
            // The handle is closed before the library is freed because the close code lives in the
            // library; zeroing the handle makes later calls fail in EnsureOpen.
            _close(_handle); _handle = nint.Zero; NativeLibrary.Free(_library); _transport.Dispose();
        } finally { KeepCallbacksAlive(); _lifetime.ExitWriteLock(); }
    }

    /// <summary>
    /// Keeps the callback delegates reachable until this point, so native code that may still call
    /// them never meets a collected delegate.
    /// </summary>
    private void KeepCallbacksAlive() { GC.KeepAlive(_logCallback); GC.KeepAlive(_postCallback); GC.KeepAlive(_transportChangedCallback); }

    /// <summary>
    /// Native entry point for each HTTPS request: it copies the native request into managed
    /// objects, calls the transport, writes the reply into buffers the SDK provides, and returns 0
    /// on success or 1 on failure.
    /// </summary>
    private int OnPost(nint requestPointer, nint responsePointer, nint error, nuint capacity, nint context) {
        try {
            var native = Marshal.PtrToStructure<NativeHttpsRequest>(requestPointer);
            var output = Marshal.PtrToStructure<NativeHttpsResponse>(responsePointer);
            var request = new DohHttpsRequest(Marshal.PtrToStringUTF8(native.Host), Marshal.PtrToStringUTF8(native.ConnectIp), native.Port,
                Marshal.PtrToStringUTF8(native.Path), Marshal.PtrToStringUTF8(native.ContentType), CopyBytes(native.Body, native.BodyLength),
                CopyBytes(native.CaPem, native.CaPemLength), native.TimeoutMs, native.RequireHttp2 != 0, checked((int)native.MaxResponseBytes));
            var response = _transport.Post(request);
            byte[] contentType = Encoding.UTF8.GetBytes(response.ContentType);
            // The reply must fit the capacities the SDK gave; content type is measured in encoded
            // UTF-8 bytes, not characters.
            if ((nuint)contentType.Length > output.ContentTypeCapacity || (nuint)response.Body.Length > output.BodyCapacity) throw new InvalidOperationException("Host HTTPS response exceeds SDK limits");
            Marshal.Copy(contentType, 0, output.ContentType, contentType.Length); Marshal.Copy(response.Body, 0, output.Body, response.Body.Length);
            output.Status = response.Status; output.HttpMajor = response.HttpMajor; output.HttpMinor = response.HttpMinor; output.ContentTypeLength = (nuint)contentType.Length; output.BodyLength=(nuint)response.Body.Length;
            // Only the struct fields are copied back; the buffers were already filled above, and
            // false means the old struct contents are not freed first.
            Marshal.StructureToPtr(output, responsePointer, false); return 0;
        } catch (Exception ex) {
            // The message is cut to capacity minus one bytes and then NUL-terminated, e.g. a
            // 1024-byte buffer holds at most 1023 message bytes; passing flush to the encoder
            // keeps a multi-byte character from being split at the cut.
            if (error != nint.Zero && capacity > 0) { var data=new byte[checked((int)capacity-1)]; Encoding.UTF8.GetEncoder().Convert(ex.Message.AsSpan(), data, true, out _, out int written, out _); Marshal.Copy(data,0,error,written); Marshal.WriteByte(error,written,0); }
            return 1;
        }
    }
    /// <summary>
    /// A zero length returns an empty array without reading the pointer, so a null pointer is
    /// accepted for an empty body.
    /// </summary>
    private static byte[] CopyBytes(nint pointer, nuint length) { var data=new byte[checked((int)length)]; if (data.Length!=0) Marshal.Copy(pointer, data, 0, data.Length); return data; }

    private static void WithError(Func<nint, int> call) {
        // The buffer starts with a NUL so the message is empty if the SDK writes nothing, and
        // ThrowIfFailed copies it into a managed string before it is freed.
        nint e = Marshal.AllocHGlobal(ErrorCapacity); try { Marshal.WriteByte(e, 0); ThrowIfFailed(call(e), e); } finally { Marshal.FreeHGlobal(e); }
    }
    /// <summary>
    /// Zero means success; any other code throws with the buffer's text.
    /// </summary>
    private static void ThrowIfFailed(int code, nint error) { if (code == 0) return; string message = Marshal.PtrToStringUTF8(error) ?? ""; throw new DohSdkException(code, message); }
    /// <summary>
    /// GetExport throws if the library lacks the named export, which fails the constructor.
    /// </summary>
    private T Bind<T>(string name) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_library, name));
    private void EnsureOpen() { if (_handle==nint.Zero) throw new ObjectDisposedException(nameof(DnsDohClient)); }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint VersionDelegate();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int RefreshDelegate(nint sdk, nint errorMessage, nuint errorCapacity);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int IsManagedDelegate(nint sdk,[MarshalAs(UnmanagedType.LPUTF8Str)] string host,out byte managed,nint errorMessage,nuint errorCapacity);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int ResolveDelegate(nint sdk,[MarshalAs(UnmanagedType.LPUTF8Str)] string host,ushort qtype,uint flags,out nint answer,nint errorMessage,nuint errorCapacity);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NetworkChangedDelegate(nint sdk);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int InvalidateDnsDelegate(nint sdk, nint hosts, nuint hostCount, nint errorMessage, nuint errorCapacity);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int SetEmergencyHostsDelegate(nint sdk, nint hosts, nint expiresUnixMs, nuint hostCount, nint errorMessage, nuint errorCapacity);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void AnswerFreeDelegate(nint answer);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void CloseDelegate(nint sdk);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void LogDelegate(nint message,nint context);
    /// <summary>
    /// Host and directory strings are sent as NUL-terminated UTF-8; the callbacks struct is passed
    /// by reference.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int OpenTransportDelegate([MarshalAs(UnmanagedType.LPUTF8Str)] string publicDir, [MarshalAs(UnmanagedType.LPUTF8Str)] string stateDir, in NativeTransportCallbacks callbacks, nint transportContext, LogDelegate? logger, nint logContext, out nint sdk, nint error, nuint capacity);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int PostDelegate(nint request, nint response, nint error, nuint capacity, nint context);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void TransportChangedDelegate(nint context);
    /// <summary>
    /// These sequential layouts must match the native structs field for field, since they are read
    /// from and written to native memory directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct NativeTransportCallbacks { public nint Post, NetworkChanged; }
    [StructLayout(LayoutKind.Sequential)] private struct NativeHttpsRequest { public nint Host, ConnectIp; public ushort Port; public nint Path, ContentType, Body; public nuint BodyLength; public nint CaPem; public nuint CaPemLength; public ulong TimeoutMs; public byte RequireHttp2; public nuint MaxResponseBytes; }
    /// <summary>
    /// ContentType and Body point to SDK buffers of the given capacities; OnPost fills them and
    /// sets the lengths.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct NativeHttpsResponse { public ushort Status; public byte HttpMajor, HttpMinor; public nint ContentType; public nuint ContentTypeCapacity, ContentTypeLength; public nint Body; public nuint BodyCapacity, BodyLength; }
    [StructLayout(LayoutKind.Sequential)] private struct NativeDnsAnswer {
        public int Status; public nint Addresses; public nuint AddressCount; public uint TtlSeconds; public nint Source; public nint EndpointId;
    }
    private readonly RefreshDelegate _refresh;
    private readonly IsManagedDelegate _isManaged;
    private readonly ResolveDelegate _resolve;
    private readonly NetworkChangedDelegate _networkChanged;
    private readonly InvalidateDnsDelegate _invalidateDns;
    private readonly SetEmergencyHostsDelegate _setEmergencyHosts;
    private readonly AnswerFreeDelegate _answerFree;
    private readonly CloseDelegate _close;
}
/// <summary>
/// Code holds the nonzero result the SDK returned; the message is the text from its error buffer,
/// which may be empty.
/// </summary>
public sealed class DohSdkException(int code, string message) : Exception(message) { public int Code { get; } = code; }
