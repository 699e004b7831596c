/*
 * Exposes a process-wide static facade over the native routing library. Each operation first runs
 * Initialize, which, once per process, checks for the encrypted config under the application
 * directory. If the config is present, Initialize creates the interop wrapper and hands it that
 * path. The operation then forwards its arguments to the matching Try method on the wrapper,
 * turning null inputs into empty strings or arrays. Outcomes go into the shared LastErrorCode
 * rather than exceptions: 0 on success, 20 for a missing config file, 21 when no wrapper exists,
 * otherwise the wrapper's or native side's code; failures return an empty string or empty byte
 * array.
 */
using System.IO;

namespace GalvaRia.ServiceBase.Kc9Routing
{
    public static class Kc9Router
    {
        /// <summary>
        /// Set to true on the first Initialize, before any check, so a missing config or failed
        /// native initialization is not attempted again for the life of the process.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// Created only by Initialize and only when the config file exists; while it stays null
        /// every operation returns empty and sets code 21.
        /// </summary>
        private static Kc9RoutingInterop? _nativeInterop;
        /// <summary>
        /// Written by every operation outside SyncRoot, so it holds the result of the most recent
        /// call on any thread; read it right after a call to tell an empty success from a failure.
        /// </summary>
        private static int _lastErrorCode;
        /// <summary>
        /// Serialises Initialize so concurrent first calls run the setup only once.
        /// </summary>
        private static readonly object SyncRoot = new();

        public static bool IsNativeLoaded => _nativeInterop?.IsLoaded ?? false;

        public static int LastErrorCode => _lastErrorCode;

        /// <summary>
        /// Does not run Initialize; before setup, or when the library has no version export, this
        /// returns the wrapper's fallback constant.
        /// </summary>
        public static string GetVersion()
        {
            return _nativeInterop?.Version ?? Kc9RoutingInterop.FallbackVersion;
        }

        public static void Initialize()
        {
            lock (SyncRoot)
            {
                if (_initialized)
                {
                    return;
                }

                _initialized = true;

                var encryptedConfigPath = GetEncryptedConfigPath();
                if (!File.Exists(encryptedConfigPath))
                {
                    // No wrapper is created here, so the next operation overwrites this 20 with 21
                    // when it finds the wrapper null.
                    _lastErrorCode = 20;
                    return;
                }

                _nativeInterop ??= new Kc9RoutingInterop();
                // TryInitialize loads the native library and passes it the config path; on a
                // nonzero result the wrapper is kept, so later operations still reach it and its
                // lazy loader.
                if (_nativeInterop.TryInitialize(encryptedConfigPath, out var errorCode))
                {
                    _lastErrorCode = 0;
                    return;
                }

                _lastErrorCode = errorCode;
            }
        }

        public static string GetAuthHost()
        {
            return GetAuthMaterial(Kc9AuthPlatform.Default, Kc9AuthMaterialKind.Host);
        }

        public static string GetAuthAppId(Kc9AuthPlatform platform)
        {
            return GetAuthMaterial(platform, Kc9AuthMaterialKind.AppId);
        }

        public static string GetAuthAppSecret(Kc9AuthPlatform platform)
        {
            return GetAuthMaterial(platform, Kc9AuthMaterialKind.AppSecret);
        }

        public static string GetAuthDeviceUKey(Kc9AuthPlatform platform)
        {
            return GetAuthMaterial(platform, Kc9AuthMaterialKind.DeviceUKey);
        }

        /// <summary>
        /// Same shape as every operation below: initialize, report 21 without a wrapper, otherwise
        /// forward and copy the wrapper's code into LastErrorCode; an empty result on failure can
        /// only be told apart from an empty value through that code.
        /// </summary>
        public static string GetTradeLoginMaterial(Kc9TradeLoginMaterialKind materialKind)
        {
            Initialize();
            if (_nativeInterop is null)
            {
                _lastErrorCode = 21;
                return string.Empty;
            }

            if (_nativeInterop.TryGetTradeLoginMaterial(materialKind, out var value, out var errorCode))
            {
                _lastErrorCode = 0;
                return value;
            }

            _lastErrorCode = errorCode;
            return string.Empty;
        }

        public static string GetNewsInfoToken()
        {
            return GetRouteMaterial(Kc9RouteMaterialKind.NewsInfoToken);
        }

        /// <summary>
        /// contextId is passed through untouched to the native call; null plain text is sent as an
        /// empty string.
        /// </summary>
        public static string AesEncrypt(int contextId, string plainUtf8)
        {
            Initialize();
            if (_nativeInterop is null)
            {
                _lastErrorCode = 21;
                return string.Empty;
            }

            if (_nativeInterop.TryAesEncrypt(contextId, plainUtf8 ?? string.Empty, out var cipherBase64, out var errorCode))
            {
                _lastErrorCode = 0;
                return cipherBase64;
            }

            _lastErrorCode = errorCode;
            return string.Empty;
        }

        public static string AesDecrypt(int contextId, string cipherBase64)
        {
            Initialize();
            if (_nativeInterop is null)
            {
                _lastErrorCode = 21;
                return string.Empty;
            }

            if (_nativeInterop.TryAesDecrypt(contextId, cipherBase64 ?? string.Empty, out var plainUtf8, out var errorCode))
            {
                _lastErrorCode = 0;
                return plainUtf8;
            }

            _lastErrorCode = errorCode;
            return string.Empty;
        }

        /// <summary>
        /// A null array is encoded as zero bytes rather than rejected.
        /// </summary>
        public static string GarvitiaBase64Encode(byte[] data)
        {
            Initialize();
            if (_nativeInterop is null)
            {
                _lastErrorCode = 21;
                return string.Empty;
            }

            if (_nativeInterop.TryGarvitiaBase64Encode(data ?? Array.Empty<byte>(), out var encodedText, out var errorCode))
            {
                _lastErrorCode = 0;
                return encodedText;
            }

            _lastErrorCode = errorCode;
            return string.Empty;
        }

        public static string GarvitiaBase64SpecialEncode(byte[] data)
        {
            Initialize();
            if (_nativeInterop is null)
            {
                _lastErrorCode = 21;
                return string.Empty;
            }

            if (_nativeInterop.TryGarvitiaBase64SpecialEncode(data ?? Array.Empty<byte>(), out var encodedText, out var errorCode))
            {
                _lastErrorCode = 0;
                return encodedText;
            }

            _lastErrorCode = errorCode;
            return string.Empty;
        }

        public static byte[] GarvitiaBase64Decode(string encodedText)
        {
            Initialize();
            if (_nativeInterop is null)
            {
                _lastErrorCode = 21;
                return Array.Empty<byte>();
            }

            // The wrapper reads the native text result as standard Base64, so an empty native
            // result yields an empty array with code 0.
            if (_nativeInterop.TryGarvitiaBase64Decode(encodedText ?? string.Empty, out var decodedBytes, out var errorCode))
            {
                _lastErrorCode = 0;
                return decodedBytes;
            }

            _lastErrorCode = errorCode;
            return Array.Empty<byte>();
        }

        public static byte[] GarvitiaBase64SpecialDecode(string encodedText)
        {
            Initialize();
            if (_nativeInterop is null)
            {
                _lastErrorCode = 21;
                return Array.Empty<byte>();
            }

            if (_nativeInterop.TryGarvitiaBase64SpecialDecode(encodedText ?? string.Empty, out var decodedBytes, out var errorCode))
            {
                _lastErrorCode = 0;
                return decodedBytes;
            }

            _lastErrorCode = errorCode;
            return Array.Empty<byte>();
        }

        /// <summary>
        /// Decodes through GarvitiaBase64SpecialDecode and then reads the bytes with the given
        /// encoding, UTF-8 when null; a failed decode gives empty bytes and so an empty string,
        /// with the reason left in LastErrorCode.
        /// </summary>
        public static string GarvitiaBase64SpecialDecodeString(string encodedText, System.Text.Encoding? encoding)
        {
            var actualEncoding = encoding ?? System.Text.Encoding.UTF8;
            var decodedBytes = GarvitiaBase64SpecialDecode(encodedText);
            return actualEncoding.GetString(decodedBytes);
        }

        public static byte[] BuildSelfStockRequestBody(byte[] gbkQueryBytes)
        {
            Initialize();
            if (_nativeInterop is null)
            {
                _lastErrorCode = 21;
                return Array.Empty<byte>();
            }

            if (_nativeInterop.TryBuildSelfStockRequestBody(gbkQueryBytes ?? Array.Empty<byte>(), out var requestBody, out var errorCode))
            {
                _lastErrorCode = 0;
                // The native side returns the body as a string; Encoding.ASCII turns it into bytes
                // and replaces any non-ASCII character with '?', e.g. "a=1" becomes 0x61 0x3D
                // 0x31.
                return System.Text.Encoding.ASCII.GetBytes(requestBody);
            }

            _lastErrorCode = errorCode;
            return Array.Empty<byte>();
        }

        public static byte[] DecodeSelfStockResponse(string responseRaw)
        {
            Initialize();
            if (_nativeInterop is null)
            {
                _lastErrorCode = 21;
                return Array.Empty<byte>();
            }

            if (_nativeInterop.TryDecodeSelfStockResponse(responseRaw ?? string.Empty, out var decodedBytes, out var errorCode))
            {
                _lastErrorCode = 0;
                return decodedBytes;
            }

            _lastErrorCode = errorCode;
            return Array.Empty<byte>();
        }

        public static string BuildSelfStockGetQueryString(string account, string pword)
        {
            Initialize();
            if (_nativeInterop is null)
            {
                _lastErrorCode = 21;
                return string.Empty;
            }

            // Null account or pword are sent as empty strings; the query string is whatever the
            // native call returns.
            if (_nativeInterop.TryBuildSelfStockGetQueryString(account ?? string.Empty, pword ?? string.Empty, out var queryString, out var errorCode))
            {
                _lastErrorCode = 0;
                return queryString;
            }

            _lastErrorCode = errorCode;
            return string.Empty;
        }

        public static string BuildSelfStockPutQueryString(string account, string pword, string codeSegment, string marketSegment)
        {
            Initialize();
            if (_nativeInterop is null)
            {
                _lastErrorCode = 21;
                return string.Empty;
            }

            if (_nativeInterop.TryBuildSelfStockPutQueryString(
                account ?? string.Empty,
                pword ?? string.Empty,
                codeSegment ?? string.Empty,
                marketSegment ?? string.Empty,
                out var queryString,
                out var errorCode))
            {
                _lastErrorCode = 0;
                return queryString;
            }

            _lastErrorCode = errorCode;
            return string.Empty;
        }

        public static string EncodeFuturesSelfCodeValue(byte[] utf8JsonBytes)
        {
            Initialize();
            if (_nativeInterop is null)
            {
                _lastErrorCode = 21;
                return string.Empty;
            }

            if (_nativeInterop.TryEncodeFuturesSelfCodeValue(utf8JsonBytes ?? Array.Empty<byte>(), out var encodedText, out var errorCode))
            {
                _lastErrorCode = 0;
                return encodedText;
            }

            _lastErrorCode = errorCode;
            return string.Empty;
        }

        public static byte[] DecodeFuturesSelfCodeValue(string encodedText)
        {
            Initialize();
            if (_nativeInterop is null)
            {
                _lastErrorCode = 21;
                return Array.Empty<byte>();
            }

            if (_nativeInterop.TryDecodeFuturesSelfCodeValue(encodedText ?? string.Empty, out var decodedBytes, out var errorCode))
            {
                _lastErrorCode = 0;
                return decodedBytes;
            }

            _lastErrorCode = errorCode;
            return Array.Empty<byte>();
        }

        /// <summary>
        /// Fixed relative to AppContext.BaseDirectory, so the file must sit beside the application,
        /// e.g. &lt;base&gt;/config/kc9-routing/kc9-routing.enc.json with the platform's separator.
        /// </summary>
        private static string GetEncryptedConfigPath()
        {
            return Path.Combine(AppContext.BaseDirectory, "config", "kc9-routing", "kc9-routing.enc.json");
        }

        /// <summary>
        /// Shared by the four GetAuth methods; GetAuthHost always asks for the Default platform.
        /// </summary>
        private static string GetAuthMaterial(Kc9AuthPlatform platform, Kc9AuthMaterialKind materialKind)
        {
            Initialize();
            if (_nativeInterop is null)
            {
                _lastErrorCode = 21;
                return string.Empty;
            }

            if (_nativeInterop.TryGetAuthMaterial(platform, materialKind, out var value, out var errorCode))
            {
                _lastErrorCode = 0;
                return value;
            }

            _lastErrorCode = errorCode;
            return string.Empty;
        }

        /// <summary>
        /// Used by GetNewsInfoToken, with the same initialization and error handling as
        /// GetAuthMaterial.
        /// </summary>
        private static string GetRouteMaterial(Kc9RouteMaterialKind materialKind)
        {
            Initialize();
            if (_nativeInterop is null)
            {
                _lastErrorCode = 21;
                return string.Empty;
            }

            if (_nativeInterop.TryGetRouteMaterial(materialKind, out var value, out var errorCode))
            {
                _lastErrorCode = 0;
                return value;
            }

            _lastErrorCode = errorCode;
            return string.Empty;
        }
    }

}
