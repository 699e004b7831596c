/*
 * Loads the native routing library from the application directory on first need, binds its
 * exported C functions to delegates, and wraps each in a Try method returning a bool, a result and
 * an integer error code. The Try methods funnel through TryLoadLibrary under one instance lock,
 * call the bound delegate, and treat a zero pointer as failure, keeping the error code the native
 * function wrote. Non-zero pointers are copied into managed strings as UTF-8, and decode calls
 * further convert that text from Base64 into bytes. Its own codes are 21 when no library file
 * loads, 22 when the required export cannot be bound, and 23 when a needed export is absent.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.ServiceBase.Kc9Routing
{
    internal sealed class Kc9RoutingInterop : IDisposable
    {
        /// <summary>
        /// Reported by Version when the library has no version export or it returns a blank string.
        /// </summary>
        internal const string FallbackVersion = "1.0.0.1";

        /// <summary>
        /// CharSet.Ansi marshals strings in the system ANSI code page on Windows and as UTF-8 on
        /// other platforms, so non-ASCII paths can reach the native side in different encodings per
        /// platform.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate int InitializeFromFileDelegate(string configPath);

        /// <summary>
        /// Returns a pointer to a null-terminated string that PtrToStringUtf8 copies; zero means no
        /// value.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nint GetAsciiDelegate();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nint AuthMaterialDelegate(int platform, int materialKind, out int errorCode);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nint MaterialDelegate(int materialKind, out int errorCode);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate nint AesProcessDelegate(int contextId, string input, out int errorCode);

        /// <summary>
        /// The byte array goes across as a pointer with its length passed alongside, since raw
        /// bytes carry no terminator the native side could stop at.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nint GarvitiaEncodeDelegate(byte[] input, int length, out int errorCode);

        /// <summary>
        /// Encoded input goes in as a string; the native result is text that TryGarvitiaDecode
        /// reads as standard Base64.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate nint GarvitiaDecodeDelegate(string input, out int errorCode);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate nint SelfStockGetQueryDelegate(string account, string pword, out int errorCode);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate nint SelfStockPutQueryDelegate(
            string account,
            string pword,
            string codeSegment,
            string marketSegment,
            out int errorCode);

        /// <summary>
        /// Guards the handle and delegate fields; Monitor locks are re-entrant, so public methods
        /// can lock and then call helpers that lock again on the same thread.
        /// </summary>
        private readonly object _syncRoot = new();
        /// <summary>
        /// Zero means not loaded; TryLoadLibrary sets it and Dispose clears it.
        /// </summary>
        private nint _libraryHandle = nint.Zero;
        /// <summary>
        /// Bound by TryBindExports; every other delegate field may stay null when the library lacks
        /// that export, but this one must bind for the load to succeed.
        /// </summary>
        private InitializeFromFileDelegate? _initializeFromFile;
        private GetAsciiDelegate? _getVersion;
        private AuthMaterialDelegate? _getAuthMaterial;
        private MaterialDelegate? _getTradeLoginMaterial;
        private MaterialDelegate? _getRouteMaterial;
        private AesProcessDelegate? _aesEncrypt;
        private AesProcessDelegate? _aesDecrypt;
        private GarvitiaEncodeDelegate? _garvitiaBase64Encode;
        private GarvitiaEncodeDelegate? _garvitiaBase64SpecialEncode;
        private GarvitiaDecodeDelegate? _garvitiaBase64Decode;
        private GarvitiaDecodeDelegate? _garvitiaBase64SpecialDecode;
        private GarvitiaEncodeDelegate? _buildSelfStockRequestBody;
        private GarvitiaDecodeDelegate? _decodeSelfStockResponse;
        private GarvitiaEncodeDelegate? _encodeFuturesSelfCodeValue;
        private GarvitiaDecodeDelegate? _decodeFuturesSelfCodeValue;
        private SelfStockGetQueryDelegate? _buildSelfStockGetQueryString;
        private SelfStockPutQueryDelegate? _buildSelfStockPutQueryString;

        public bool IsLoaded => _libraryHandle != nint.Zero;

        /// <summary>
        /// Reads the version without locking or loading the library, so it returns the fallback
        /// until another call has loaded it.
        /// </summary>
        public string Version
        {
            get
            {
                var version = _getVersion is null ? null : PtrToStringUtf8(_getVersion());
                return string.IsNullOrWhiteSpace(version) ? FallbackVersion : version;
            }
        }

        public bool TryInitialize(string configPath, out int errorCode)
        {
            lock (_syncRoot)
            {
                // Loads and binds the library on first use; later calls find the handle set and go
                // straight on.
                if (!TryLoadLibrary(out errorCode))
                {
                    return false;
                }

                if (_initializeFromFile is null)
                {
                    errorCode = 23;
                    return false;
                }

                // The native open call returns 0 on success; any other value becomes the error
                // code unchanged.
                var result = _initializeFromFile(configPath);
                if (result == 0)
                {
                    errorCode = 0;
                    return true;
                }

                errorCode = result;
                return false;
            }
        }

        public bool TryGetAuthMaterial(Kc9AuthPlatform platform, Kc9AuthMaterialKind materialKind, out string value, out int errorCode)
        {
            // The delegate field is read as an argument before the helper takes the lock, so the
            // library is loaded here first to make sure the field is bound by then; the load
            // result is discarded because the helper loads again and reports it.
            lock (_syncRoot) { TryLoadLibrary(out _); }
            return TryAuthMaterialCall(_getAuthMaterial, (int)platform, (int)materialKind, out value, out errorCode);
        }

        /// <summary>
        /// Has no pre-load, so the field it passes is whatever an earlier load bound; through
        /// Kc9Router, TryInitialize has already attempted that load.
        /// </summary>
        public bool TryGetTradeLoginMaterial(Kc9TradeLoginMaterialKind materialKind, out string value, out int errorCode)
        {
            return TryMaterialCall(_getTradeLoginMaterial, (int)materialKind, out value, out errorCode);
        }

        public bool TryGetRouteMaterial(Kc9RouteMaterialKind materialKind, out string value, out int errorCode)
        {
            lock (_syncRoot) { TryLoadLibrary(out _); }
            return TryMaterialCall(_getRouteMaterial, (int)materialKind, out value, out errorCode);
        }

        public bool TryAesEncrypt(int contextId, string plainUtf8, out string cipherBase64, out int errorCode)
        {
            lock (_syncRoot) { TryLoadLibrary(out _); }
            return TryAesProcess(_aesEncrypt, contextId, plainUtf8, out cipherBase64, out errorCode);
        }

        public bool TryAesDecrypt(int contextId, string cipherBase64, out string plainUtf8, out int errorCode)
        {
            lock (_syncRoot) { TryLoadLibrary(out _); }
            return TryAesProcess(_aesDecrypt, contextId, cipherBase64, out plainUtf8, out errorCode);
        }

        public bool TryGarvitiaBase64Encode(byte[] input, out string encodedText, out int errorCode)
        {
            lock (_syncRoot) { TryLoadLibrary(out _); }
            return TryGarvitiaEncode(_garvitiaBase64Encode, input, out encodedText, out errorCode);
        }

        public bool TryGarvitiaBase64SpecialEncode(byte[] input, out string encodedText, out int errorCode)
        {
            lock (_syncRoot) { TryLoadLibrary(out _); }
            return TryGarvitiaEncode(_garvitiaBase64SpecialEncode, input, out encodedText, out errorCode);
        }

        public bool TryGarvitiaBase64Decode(string encodedText, out byte[] decodedBytes, out int errorCode)
        {
            lock (_syncRoot) { TryLoadLibrary(out _); }
            return TryGarvitiaDecode(_garvitiaBase64Decode, encodedText, out decodedBytes, out errorCode);
        }

        public bool TryGarvitiaBase64SpecialDecode(string encodedText, out byte[] decodedBytes, out int errorCode)
        {
            lock (_syncRoot) { TryLoadLibrary(out _); }
            return TryGarvitiaDecode(_garvitiaBase64SpecialDecode, encodedText, out decodedBytes, out errorCode);
        }

        /// <summary>
        /// Reuses the encode delegate shape: bytes in, native string out, which Kc9Router turns
        /// into ASCII bytes.
        /// </summary>
        public bool TryBuildSelfStockRequestBody(byte[] gbkQueryBytes, out string requestBody, out int errorCode)
        {
            lock (_syncRoot) { TryLoadLibrary(out _); }
            return TryGarvitiaEncode(_buildSelfStockRequestBody, gbkQueryBytes, out requestBody, out errorCode);
        }

        public bool TryDecodeSelfStockResponse(string responseRaw, out byte[] decodedBytes, out int errorCode)
        {
            lock (_syncRoot) { TryLoadLibrary(out _); }
            return TryGarvitiaDecode(_decodeSelfStockResponse, responseRaw, out decodedBytes, out errorCode);
        }

        public bool TryEncodeFuturesSelfCodeValue(byte[] utf8JsonBytes, out string encodedText, out int errorCode)
        {
            lock (_syncRoot) { TryLoadLibrary(out _); }
            return TryGarvitiaEncode(_encodeFuturesSelfCodeValue, utf8JsonBytes, out encodedText, out errorCode);
        }

        public bool TryDecodeFuturesSelfCodeValue(string encodedText, out byte[] decodedBytes, out int errorCode)
        {
            lock (_syncRoot) { TryLoadLibrary(out _); }
            return TryGarvitiaDecode(_decodeFuturesSelfCodeValue, encodedText, out decodedBytes, out errorCode);
        }

        public bool TryBuildSelfStockGetQueryString(string account, string pword, out string queryString, out int errorCode)
        {
            lock (_syncRoot) { TryLoadLibrary(out _); }
            // Null arguments become empty strings before marshalling, since a null string would
            // reach the native side as a null pointer.
            return TryAsciiStringCall(_buildSelfStockGetQueryString, out queryString, out errorCode, account ?? string.Empty, pword ?? string.Empty);
        }

        public bool TryBuildSelfStockPutQueryString(string account, string pword, string codeSegment, string marketSegment, out string queryString, out int errorCode)
        {
            lock (_syncRoot)
            {
                // Does the load, bind check and call inline rather than through a helper, since no
                // shared helper takes four strings; its result handling matches the helpers below.
                queryString = string.Empty;
                if (!TryLoadLibrary(out errorCode))
                {
                    return false;
                }

                if (_buildSelfStockPutQueryString is null)
                {
                    errorCode = 23;
                    return false;
                }

                var pointer = _buildSelfStockPutQueryString(
                    account ?? string.Empty,
                    pword ?? string.Empty,
                    codeSegment ?? string.Empty,
                    marketSegment ?? string.Empty,
                    out errorCode);
                if (pointer == nint.Zero)
                {
                    return false;
                }

                queryString = PtrToStringUtf8(pointer);
                errorCode = 0;
                return true;
            }
        }

        /// <summary>
        /// Shared by encrypt and decrypt: the caller picks which bound export to pass, and this
        /// supplies locking, loading, the missing-export code 23 and the pointer check.
        /// </summary>
        private bool TryAesProcess(
            AesProcessDelegate? endpoint,
            int contextId,
            string input,
            out string output,
            out int errorCode)
        {
            lock (_syncRoot)
            {
                // Outputs are set before any early return so callers get a non-null string even on
                // failure.
                output = string.Empty;
                if (!TryLoadLibrary(out errorCode))
                {
                    return false;
                }

                if (endpoint is null)
                {
                    errorCode = 23;
                    return false;
                }

                var pointer = endpoint(contextId, input ?? string.Empty, out errorCode);
                // A zero pointer means failure, and errorCode then keeps the value the native
                // function wrote.
                if (pointer == nint.Zero)
                {
                    return false;
                }

                output = PtrToStringUtf8(pointer);
                // Overwrites the native code so success always reports 0.
                errorCode = 0;
                return true;
            }
        }

        /// <summary>
        /// Same sequence as TryAesProcess, with a platform and material-kind pair in place of
        /// context and input.
        /// </summary>
        private bool TryAuthMaterialCall(AuthMaterialDelegate? endpoint, int platform, int materialKind, out string output, out int errorCode)
        {
            lock (_syncRoot)
            {
                output = string.Empty;
                if (!TryLoadLibrary(out errorCode))
                {
                    return false;
                }

                if (endpoint is null)
                {
                    errorCode = 23;
                    return false;
                }

                var pointer = endpoint(platform, materialKind, out errorCode);
                if (pointer == nint.Zero)
                {
                    return false;
                }

                output = PtrToStringUtf8(pointer);
                errorCode = 0;
                return true;
            }
        }

        /// <summary>
        /// Serves both trade-login and route material; the enum values are cast to int and passed
        /// through unchecked.
        /// </summary>
        private bool TryMaterialCall(MaterialDelegate? endpoint, int materialKind, out string output, out int errorCode)
        {
            lock (_syncRoot)
            {
                output = string.Empty;
                if (!TryLoadLibrary(out errorCode))
                {
                    return false;
                }

                if (endpoint is null)
                {
                    errorCode = 23;
                    return false;
                }

                var pointer = endpoint(materialKind, out errorCode);
                if (pointer == nint.Zero)
                {
                    return false;
                }

                output = PtrToStringUtf8(pointer);
                errorCode = 0;
                return true;
            }
        }

        /// <summary>
        /// Shared by every bytes-in, text-out export: plain and special encode, self-stock request
        /// bodies and futures value encoding.
        /// </summary>
        private bool TryGarvitiaEncode(
            GarvitiaEncodeDelegate? endpoint,
            byte[] input,
            out string output,
            out int errorCode)
        {
            lock (_syncRoot)
            {
                output = string.Empty;
                if (!TryLoadLibrary(out errorCode))
                {
                    return false;
                }

                if (endpoint is null)
                {
                    errorCode = 23;
                    return false;
                }

                // A null array is replaced by an empty one so buffer.Length can be read and the
                // native side receives length 0.
                var buffer = input ?? Array.Empty<byte>();
                var pointer = endpoint(buffer, buffer.Length, out errorCode);
                if (pointer == nint.Zero)
                {
                    return false;
                }

                output = PtrToStringUtf8(pointer);
                errorCode = 0;
                return true;
            }
        }

        /// <summary>
        /// Shared by every text-in, bytes-out export; the native result is itself Base64 text that
        /// is decoded here into bytes.
        /// </summary>
        private bool TryGarvitiaDecode(
            GarvitiaDecodeDelegate? endpoint,
            string encodedText,
            out byte[] output,
            out int errorCode)
        {
            lock (_syncRoot)
            {
                output = Array.Empty<byte>();
                if (!TryLoadLibrary(out errorCode))
                {
                    return false;
                }

                if (endpoint is null)
                {
                    errorCode = 23;
                    return false;
                }

                var pointer = endpoint(encodedText ?? string.Empty, out errorCode);
                if (pointer == nint.Zero)
                {
                    return false;
                }

                var encodedOutput = PtrToStringUtf8(pointer);
                // Empty text maps to an empty array; text that is not valid Base64 makes
                // Convert.FromBase64String throw FormatException out of this method. For example,
                // "QUJD" decodes to the bytes 0x41 0x42 0x43.
                output = string.IsNullOrEmpty(encodedOutput) ? Array.Empty<byte>() : Convert.FromBase64String(encodedOutput);
                errorCode = 0;
                return true;
            }
        }

        /// <summary>
        /// Used only for the two-string get-query export; output and error parameters come before
        /// the inputs, unlike the other helpers, and the result is read as UTF-8.
        /// </summary>
        private bool TryAsciiStringCall(
            SelfStockGetQueryDelegate? endpoint,
            out string output,
            out int errorCode,
            string first,
            string second)
        {
            lock (_syncRoot)
            {
                output = string.Empty;
                if (!TryLoadLibrary(out errorCode))
                {
                    return false;
                }

                if (endpoint is null)
                {
                    errorCode = 23;
                    return false;
                }

                var pointer = endpoint(first, second, out errorCode);
                if (pointer == nint.Zero)
                {
                    return false;
                }

                output = PtrToStringUtf8(pointer);
                errorCode = 0;
                return true;
            }
        }

        /// <summary>
        /// Copies the native null-terminated bytes into a managed string as UTF-8; zero becomes
        /// empty rather than null.
        /// </summary>
        private static string PtrToStringUtf8(nint pointer)
        {
            if (pointer == nint.Zero)
            {
                return string.Empty;
            }

            return Marshal.PtrToStringUTF8(pointer) ?? string.Empty;
        }

        /// <summary>
        /// Every caller holds _syncRoot; the first candidate file that exists and loads wins, and
        /// its exports are bound immediately.
        /// </summary>
        private bool TryLoadLibrary(out int errorCode)
        {
            errorCode = 0;
            if (_libraryHandle != nint.Zero)
            {
                return true;
            }

            foreach (var candidate in EnumerateLibraryCandidates())
            {
                if (!File.Exists(candidate))
                {
                    continue;
                }

                // A file that exists but fails to load is passed over and the next candidate
                // tried.
                if (NativeLibrary.TryLoad(candidate, out _libraryHandle))
                {
                    // When the required open export is missing, Dispose frees the library and
                    // clears every delegate so nothing half-bound remains; the handle returns to
                    // zero and a later call searches again.
                    if (!TryBindExports())
                    {
                        Dispose();
                        errorCode = 22;
                        return false;
                    }

                    return true;
                }
            }

            // Reached when no candidate exists or loads; the handle stays zero so the next call
            // retries the search.
            errorCode = 21;
            return false;
        }

        /// <summary>
        /// Only k9_open is required: GetExport throws when it is absent, and the catch turns that
        /// into false and so code 22. Every other export is optional and left null when missing,
        /// which shows up as code 23 only when that operation is called.
        /// </summary>
        private bool TryBindExports()
        {
            try
            {
                _initializeFromFile = GetExport<InitializeFromFileDelegate>("k9_open");
                _getVersion = TryGetOptionalExport<GetAsciiDelegate>("k9_version");
                _getAuthMaterial = TryGetOptionalExport<AuthMaterialDelegate>("k9_auth_material");
                _getTradeLoginMaterial = TryGetOptionalExport<MaterialDelegate>("k9_trade_login_material");
                _getRouteMaterial = TryGetOptionalExport<MaterialDelegate>("k9_route_material");
                _aesEncrypt = TryGetOptionalExport<AesProcessDelegate>("k9_pack");
                _aesDecrypt = TryGetOptionalExport<AesProcessDelegate>("k9_unpack");
                _garvitiaBase64Encode = TryGetOptionalExport<GarvitiaEncodeDelegate>("k9_hx64_enc");
                _garvitiaBase64SpecialEncode = TryGetOptionalExport<GarvitiaEncodeDelegate>("k9_hx64_enc_s");
                _garvitiaBase64Decode = TryGetOptionalExport<GarvitiaDecodeDelegate>("k9_hx64_dec");
                _garvitiaBase64SpecialDecode = TryGetOptionalExport<GarvitiaDecodeDelegate>("k9_hx64_dec_s");
                _buildSelfStockRequestBody = TryGetOptionalExport<GarvitiaEncodeDelegate>("k9_selfstock_req");
                _decodeSelfStockResponse = TryGetOptionalExport<GarvitiaDecodeDelegate>("k9_selfstock_resp");
                _buildSelfStockGetQueryString = TryGetOptionalExport<SelfStockGetQueryDelegate>("k9_selfstock_qs_get");
                _buildSelfStockPutQueryString = TryGetOptionalExport<SelfStockPutQueryDelegate>("k9_selfstock_qs_put");
                _encodeFuturesSelfCodeValue = TryGetOptionalExport<GarvitiaEncodeDelegate>("k9_fsvalue_enc");
                _decodeFuturesSelfCodeValue = TryGetOptionalExport<GarvitiaDecodeDelegate>("k9_fsvalue_dec");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// NativeLibrary.GetExport throws when the name is not found; TryBindExports depends on
        /// that to reject the library.
        /// </summary>
        private T GetExport<T>(string exportName) where T : Delegate
        {
            var exportPtr = NativeLibrary.GetExport(_libraryHandle, exportName);
            return Marshal.GetDelegateForFunctionPointer<T>(exportPtr);
        }

        /// <summary>
        /// Returns null instead of throwing so a library missing some exports can still serve the
        /// others.
        /// </summary>
        private T? TryGetOptionalExport<T>(string exportName) where T : Delegate
        {
            if (_libraryHandle == nint.Zero || !NativeLibrary.TryGetExport(_libraryHandle, exportName, out var exportPtr))
            {
                return null;
            }

            return Marshal.GetDelegateForFunctionPointer<T>(exportPtr);
        }

        /// <summary>
        /// Yields full paths in search order: the application directory first, then a platform
        /// folder under libs; any platform other than Windows and macOS gets the Linux names.
        /// </summary>
        private static IEnumerable<string> EnumerateLibraryCandidates()
        {
            var runtimeDir = AppContext.BaseDirectory;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                yield return Path.Combine(runtimeDir, "GalvaRia.Kc9Routing.dll");
                yield return Path.Combine(runtimeDir, "libs", "win-x64", "GalvaRia.Kc9Routing.dll");
                yield break;
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                yield return Path.Combine(runtimeDir, "libGalvaRia.Kc9Routing.dylib");
                yield return Path.Combine(runtimeDir, "libs", "osx", "libGalvaRia.Kc9Routing.dylib");
                yield break;
            }

            yield return Path.Combine(runtimeDir, "libGalvaRia.Kc9Routing.so");
            yield return Path.Combine(runtimeDir, "libs", "linux-x64", "libGalvaRia.Kc9Routing.so");
        }

        /// <summary>
        /// Takes no lock itself; within this class it is called only from TryLoadLibrary, which
        /// already holds _syncRoot.
        /// </summary>
        public void Dispose()
        {
            if (_libraryHandle != nint.Zero)
            {
                NativeLibrary.Free(_libraryHandle);
                _libraryHandle = nint.Zero;
            }

            // The delegates point into the freed library, so they are cleared too; a later load
            // rebinds them all.
            _initializeFromFile = null;
            _getVersion = null;
            _getAuthMaterial = null;
            _getTradeLoginMaterial = null;
            _getRouteMaterial = null;
            _aesEncrypt = null;
            _aesDecrypt = null;
            _garvitiaBase64Encode = null;
            _garvitiaBase64SpecialEncode = null;
            _garvitiaBase64Decode = null;
            _garvitiaBase64SpecialDecode = null;
            _buildSelfStockRequestBody = null;
            _decodeSelfStockResponse = null;
            _buildSelfStockGetQueryString = null;
            _buildSelfStockPutQueryString = null;
            _encodeFuturesSelfCodeValue = null;
            _decodeFuturesSelfCodeValue = null;
        }
    }
}
