/*
 * Obtains a device code for a user through two HTTP exchanges and reports the outcome through
 * callbacks that the caller supplies. RequestDeviceFingerprint stores a RequestInfo under a new ID
 * and then runs PerformRequest. That first makes sure an RSA public key is cached, using an XML
 * GET. It then posts the hardware fingerprint, AES-encrypted, with the AES key wrapped by that RSA
 * key, as a form POST whose JSON reply carries the device code. The key material and the latest
 * device code live in static fields guarded by StateGate, and pending requests sit in ReqInfos
 * until they are released. Registered RSA or HTTP callbacks replace the built-in DeviceCrypto and
 * HttpClient paths.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DeviceInfo;

namespace DevicePlatform;

/// <summary>
/// All state is static, so every request in the process shares one cached key triple and one latest
/// device code.
/// </summary>
public static class DeviceFingerprintApi
{
    // 两个 HTTP 端点。
    private const string PublicKeyUrl = "https://auth.vendor.example/verify2?reqtype=get_pubkey&rsa_version=fingerprint";
    private const string DeviceCreateUrl = "https://hawkeye.vendor.example/v1/hawkeye/create";

    // 回调缓冲区容量为 2032，另加 1 字节结尾。
    private const int HttpCallbackCapacity = 2032;

    /// <summary>
    /// Guards the six state fields as a group so a reader never sees a key or device code half
    /// updated; ReqInfos does not use this lock.
    /// </summary>
    private static readonly object StateGate = new();
    // 请求 ID 会由同步调用线程和异步 Task.Run 线程共同读取，需要使用并发字典。
    private static readonly ConcurrentDictionary<int, RequestInfo> ReqInfos = new();

    // 这些静态字段保存公钥接口和设备码接口的处理结果。
    private static string _rsaVersion = string.Empty;
    private static string _modulus = string.Empty;
    private static string _publicExponent = string.Empty;
    private static string _deviceCode = string.Empty;
    private static string _passCodeEncrypted = string.Empty;
    /// <summary>
    /// Copied from the reply's expires_time, which HandleDeviceCreate accepts only when it fits in
    /// a uint and is above zero.
    /// </summary>
    private static uint _expiresTime;

    /// <summary>
    /// Incremented with Interlocked, so concurrent callers get distinct IDs, the first being 1.
    /// </summary>
    private static int _nextRequestId;

    // AES 密钥是 16 个随机字符，用于加密硬件指纹。
    private const string KeyPool = "1234567890abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";

    // 调用方可以换用业务侧 crypto 层的 RSA 加密实现，也可以换成自己的 HTTP 实现。
    private static RsaEncryptCallback? _rsaEncryptCallback;
    /// <summary>
    /// Each callback is read into a local once before use, so a registration made during a call
    /// affects only later calls.
    /// </summary>
    private static HttpRequestCallback? _httpCallback;

    // 共享 HttpClient。
    private static readonly HttpClient Http = CreateHttpClient();

    /// <summary>
    /// 注册 RSA 加密回调。已注册时优先走回调，适合接入业务侧 crypto 层。
    /// </summary>
    public static int RegisterRsaEncryptFunc(RsaEncryptCallback funcRsaEncrypt)
    {
        // Always returns 0; passing null leaves the field null, and TryRsaPkcs1Encrypt then uses
        // the built-in DeviceCrypto path.
        _rsaEncryptCallback = funcRsaEncrypt;
        return 0;
    }

    /// <summary>
    /// 注册 HTTP 回调。已注册时优先走回调，调用方通过结果缓冲区返回响应文本。
    /// </summary>
    public static int RegisterHttpRequestFunc(HttpRequestCallback funcHttpRequest)
    {
        // Always returns 0; with a null field, Post uses the shared HttpClient instead.
        _httpCallback = funcHttpRequest;
        return 0;
    }

    /// <summary>
    /// 请求硬件指纹。
    /// </summary>
    public static int RequestDeviceFingerprint(nint pszUserId, nint pszDevicePassCode,
        DeviceNotifyCallback funcDeviceNotify, DeviceNotifyFailedCallback funcDeviceNotifyFailed,
        bool bAsync)
    {
        // Native callers pass ANSI string pointers, which are converted to managed strings before
        // the shared overload runs.
        var userId = NativeText.FromPointerAnsi(pszUserId);
        var passCode = NativeText.FromPointerAnsi(pszDevicePassCode);
        return RequestDeviceFingerprint(userId, passCode, funcDeviceNotify, funcDeviceNotifyFailed, bAsync);
    }

    public static int RequestDeviceFingerprint(string? userId, string? devicePassCode,
        DeviceNotifyCallback? funcDeviceNotify, DeviceNotifyFailedCallback? funcDeviceNotifyFailed,
        bool bAsync)
    {
        var reqId = Interlocked.Increment(ref _nextRequestId);
        var reqInfo = new RequestInfo(
            reqId,
            userId ?? string.Empty,
            devicePassCode ?? string.Empty,
            funcDeviceNotify,
            funcDeviceNotifyFailed);
        // Registered before any work starts, because both steps look the request up by ID and stop
        // without a callback if it is gone.
        ReqInfos[reqId] = reqInfo;

        if (bAsync)
        {
            // 异步模式先返回请求 ID，结果通过回调通知。
            _ = Task.Run(() =>
            {
                try
                {
                    PerformRequest(reqId);
                }
                catch (Exception ex)
                {
                    DeviceFingerprintLog.LogError("request_exception", ex, $"reqId={reqId};mode=async");
                    FailRequest(reqInfo, DeviceRet.DeviceRetUnknow, new JsonPayloadBuilder().AddEntry("exception", ex.Message));
                    ReleaseRequest(reqId);
                }
            });
        }
        else
        {
            try
            {
                // In synchronous mode Notify or NotifyFailed fires before this method returns, so
                // the callback sees the request ID before the caller does.
                PerformRequest(reqId);
            }
            catch (Exception ex)
            {
                // Exceptions thrown by the caller's own Notify callback also land here, so a
                // throwing success callback is followed by a failure callback for the same ID.
                DeviceFingerprintLog.LogError("request_exception", ex, $"reqId={reqId};mode=sync");
                FailRequest(reqInfo, DeviceRet.DeviceRetUnknow, new JsonPayloadBuilder().AddEntry("exception", ex.Message));
                ReleaseRequest(reqId);
            }
        }

        // Returned in both modes; on failure paths the entry has already been removed by this
        // point.
        return reqId;
    }

    public static void ReleaseRequest(int reqId)
    {
        // Removing an unknown or already released ID does nothing; releasing a pending async
        // request makes its worker skip the final callback.
        ReqInfos.TryRemove(reqId, out _);
    }

    public static string GenerateHardwareInfo()
    {
        return HardwareFingerprintProvider.GetFingerprint();
    }

    // 单个请求完整流程：两个 HTTP 阶段成功后才触发最终 Notify。
    private static bool PerformRequest(int reqId)
    {
        // Short-circuits so the POST runs only after the key step succeeds; each step notifies and
        // releases on its own failure, and callers ignore this boolean.
        return EnsurePublicKey(reqId) && FetchDevicePassCodeAndNotify(reqId);
    }

    private static bool EnsurePublicKey(int reqId)
    {
        // The check here and the later store use separate locks, so concurrent first requests may
        // each fetch the key; each stores a complete triple and the last store wins.
        lock (StateGate)
        {
            // 公钥已缓存时直接复用，后续只需要更新设备码。
            if (!string.IsNullOrEmpty(_rsaVersion) && !string.IsNullOrEmpty(_modulus) && !string.IsNullOrEmpty(_publicExponent))
            {
                // No code in this class resets the three values, so the GET runs only until the
                // first success.
                return true;
            }
        }

        // Starts as Unknow so that a failed Post, which skips parsing, reports DeviceRetUnknow
        // with only the url entry.
        var ret = DeviceRet.DeviceRetUnknow;
        var payload = new JsonPayloadBuilder();

        if (Post(PublicKeyUrl, string.Empty, HttpRequestMethod.HttpRequestMethodGet, DeviceRequestType.DeviceRequestTypePublicKey, out var resp) == 0)
        {
            try
            {
                // Malformed XML throws and the catch maps it to Xmlerror, while well-formed XML
                // missing an element maps to Lackerror.
                var xml = XDocument.Parse(resp);
                var getPubkeyElem = xml.Element("get_pubkey");

                if (getPubkeyElem is null)
                {
                    DeviceFingerprintLog.WriteEntry("public_key_response_failed", $"reqId={reqId};reason=missing_root;responseLength={resp.Length}");
                    ret = DeviceRet.DeviceRetErrorReqPublickeyReplyXmlLackerror;
                    payload.AddEntry("element", "get_pubkey");
                }
                else
                {
                    var retElem = getPubkeyElem.Element("ret");
                    if (retElem is null)
                    {
                        DeviceFingerprintLog.WriteEntry("public_key_response_failed", $"reqId={reqId};reason=missing_ret;responseLength={resp.Length}");
                        ret = DeviceRet.DeviceRetErrorReqPublickeyReplyXmlLackerror;
                        payload.AddEntry("element", "ret");
                    }
                    else
                    {
                        // A missing or non-numeric code attribute parses to 0 and counts as
                        // success; code="7" instead takes the ret_error branch with error_code 7.
                        var retCode = ParseRetCode(retElem.Attribute("code")?.Value);
                        if (retCode == 0)
                        {
                            var itemElem = getPubkeyElem.Element("item");
                            if (itemElem is null)
                            {
                                DeviceFingerprintLog.WriteEntry("public_key_response_failed", $"reqId={reqId};reason=missing_item;retCode={retCode};msg={DeviceFingerprintLog.Truncate(retElem.Attribute("msg")?.Value, 128)}");
                                ret = DeviceRet.DeviceRetErrorReqPublickeyReplyXmlLackerror;
                                payload.AddEntry("element", "item");
                            }
                            else
                            {
                                var rsaVersion = itemElem.Attribute("rsa_version")?.Value ?? string.Empty;
                                var modulus = itemElem.Attribute("modulus")?.Value ?? string.Empty;
                                var publicExponent = itemElem.Attribute("publicExponent")?.Value ?? string.Empty;

                                // All three attributes must be non-empty; otherwise only their
                                // lengths are reported, for example modulus_length 0 when modulus
                                // is absent.
                                if (!string.IsNullOrEmpty(rsaVersion) && !string.IsNullOrEmpty(modulus) && !string.IsNullOrEmpty(publicExponent))
                                {
                                    // The three values are written together so
                                    // FetchDevicePassCodeAndNotify never copies a modulus from one
                                    // reply with an exponent from another.
                                    lock (StateGate)
                                    {
                                        _rsaVersion = rsaVersion;
                                        _modulus = modulus;
                                        _publicExponent = publicExponent;
                                    }
                                    ret = DeviceRet.DeviceRetOk;
                                }
                                else
                                {
                                    DeviceFingerprintLog.WriteEntry("public_key_response_failed", $"reqId={reqId};reason=incomplete_key;retCode={retCode};rsaVersionLength={rsaVersion.Length};modulusLen={modulus.Length};publicExponentLength={publicExponent.Length}");
                                    ret = DeviceRet.DeviceRetErrorReqPublickeyReplyDataError;
                                    payload.AddEntry("rsa_version_length", rsaVersion.Length);
                                    payload.AddEntry("modulus_length", modulus.Length);
                                    payload.AddEntry("public_exponent_length", publicExponent.Length);
                                }
                            }
                        }
                        else
                        {
                            DeviceFingerprintLog.WriteEntry("public_key_response_failed", $"reqId={reqId};reason=ret_error;retCode={retCode};msg={DeviceFingerprintLog.Truncate(retElem.Attribute("msg")?.Value, 128)}");
                            ret = DeviceRet.DeviceRetErrorReqPublickeyReplyError;
                            payload.AddEntry("errmsg", retElem.Attribute("msg")?.Value ?? string.Empty);
                            payload.AddEntry("error_code", retCode.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DeviceFingerprintLog.LogError("public_key_parse_failed", ex, $"reqId={reqId};responseLength={resp.Length}");
                ret = DeviceRet.DeviceRetErrorReqPublickeyReplyXmlerror;
            }
        }

        if (ret != DeviceRet.DeviceRetOk)
        {
            // Skips the callback if the request was released meanwhile, but still releases it,
            // which does nothing for an absent ID.
            if (ReqInfos.TryGetValue(reqId, out var reqInfo))
            {
                payload.AddEntry("url", PublicKeyUrl);
                FailRequest(reqInfo, ret, payload);
            }
            ReleaseRequest(reqId);
        }

        return ret == DeviceRet.DeviceRetOk;
    }

    private static bool FetchDevicePassCodeAndNotify(int reqId)
    {
        // Returns without any callback if the request was released between the two steps.
        if (!ReqInfos.TryGetValue(reqId, out var reqInfo))
        {
            return false;
        }

        string rsaVersion, modulus, publicExponent;
        // Local copies let the slow RSA, AES and HTTP work below run without holding the lock.
        lock (StateGate)
        {
            rsaVersion = _rsaVersion;
            modulus = _modulus;
            publicExponent = _publicExponent;
        }

        var hardware = HardwareFingerprintProvider.GetFingerprint();
        // A new random key for each request; its 16 ASCII characters become the 16-byte AES-128
        // key used below.
        var aesKey = GenerateAesKey();
        if (!TryRsaPkcs1Encrypt(aesKey, modulus, publicExponent, out var encryptedAesKeyBase64))
        {
            DeviceFingerprintLog.WriteEntry("aes_key_encrypt_failed", $"reqId={reqId};rsaVersion={rsaVersion};modulusLen={modulus.Length};publicExponentLength={publicExponent.Length}");
            FailRequest(reqInfo, DeviceRet.DeviceRetUnknow, new JsonPayloadBuilder().AddEntry("url", DeviceCreateUrl));
            ReleaseRequest(reqId);
            return false;
        }

        // The UTF-8 fingerprint is encrypted with AES-128 in ECB mode with PKCS7 padding, then
        // Base64 encoded for the form body.
        var encryptedHardware = DeviceCrypto.Base64Encode(
            DeviceCrypto.EncryptAes128EcbPkcs7(Encoding.UTF8.GetBytes(hardware), Encoding.ASCII.GetBytes(aesKey)));
        // Only the pass code is percent-encoded; the user ID and the two Base64 strings go into
        // the body as they are.
        var encodedPassCode = NativeText.PercentEncode(reqInfo.DevicePassCode);

        // collections carries the RSA-wrapped AES key and the encrypted fingerprint joined by '#';
        // protocol repeats the rsa_version received with the key.
        var postData = $"user_id={reqInfo.UserId}&source_type=pc&protocol={rsaVersion}" +
                       $"&collections={encryptedAesKeyBase64}#{encryptedHardware}&pass_code={encodedPassCode}";

        var ret = DeviceRet.DeviceRetUnknow;
        var payload = new JsonPayloadBuilder();
        var resultDeviceCode = string.Empty;
        var resultPassCode = string.Empty;
        uint resultExpiresTime = 0;

        if (Post(DeviceCreateUrl, postData, HttpRequestMethod.HttpRequestMethodPost, DeviceRequestType.DeviceRequestTypeData, out var resp) == 0)
        {
            try
            {
                // The document is disposed at the end of the try, so the values needed later are
                // copied out as strings and a uint first.
                using var doc = JsonDocument.Parse(resp);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    DeviceFingerprintLog.WriteEntry("device_response_failed", $"reqId={reqId};reason=root_not_object;responseLength={resp.Length}");
                    ret = DeviceRet.DeviceRetErrorReqDevicecodeReplyJsonnull;
                }
                else
                {
                    // GetJsonString accepts both "code":"200" and "code":200, since a number comes
                    // back as its raw text "200"; a missing code yields null and error_code -999.
                    var code = GetJsonString(root, "code");
                    var hasData = root.TryGetProperty("data", out var dataJson) && dataJson.ValueKind == JsonValueKind.Object;
                    if (code != "200")
                    {
                        DeviceFingerprintLog.WriteEntry("device_response_failed", $"reqId={reqId};reason=status_not_success;code={code ?? string.Empty};msg={DeviceFingerprintLog.Truncate(GetJsonString(root, "msg"), 128)};responseLength={resp.Length}");
                        ret = DeviceRet.DeviceRetErrorReqDevicecodeReplyError;
                        payload.AddEntry("errmsg", GetJsonString(root, "msg") ?? string.Empty);
                        payload.AddEntry("error_code", code ?? "-999");
                    }
                    else if (!hasData)
                    {
                        DeviceFingerprintLog.WriteEntry("device_response_failed", $"reqId={reqId};reason=missing_data;code={code};responseLength={resp.Length}");
                        ret = DeviceRet.DeviceRetErrorReqDevicecodeReplyJsonLackerror;
                        payload.AddEntry("element", "data");
                    }
                    else
                    {
                        // HandleDeviceCreate takes StateGate again; Monitor locks are reentrant,
                        // and holding the outer lock ensures the values read back are the ones
                        // this reply just stored, not another request's.
                        lock (StateGate)
                        {
                            HandleDeviceCreate(dataJson, rsaVersion, modulus, publicExponent, payload, out ret);
                            resultDeviceCode = _deviceCode;
                            resultPassCode = _passCodeEncrypted;
                            resultExpiresTime = _expiresTime;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DeviceFingerprintLog.LogError("device_response_parse_failed", ex, $"reqId={reqId};responseLength={resp.Length}");
                ret = DeviceRet.DeviceRetErrorReqDevicecodeReplyJsonerror;
            }
        }

        // Checked again because the caller may release the request during the POST; in that case
        // no callback fires.
        if (!ReqInfos.TryGetValue(reqId, out reqInfo))
        {
            return false;
        }

        if (ret == DeviceRet.DeviceRetOk)
        {
            NotifyDeviceCodeSucc(reqInfo, resultDeviceCode, resultPassCode, resultExpiresTime);
        }
        else
        {
            // The payload is logged before url is added, so the log line holds only reply-specific
            // details.
            DeviceFingerprintLog.WriteEntry("device_response_failed", $"reqId={reqId};ret={(int)ret};error={payload.ToJson()}");
            payload.AddEntry("url", DeviceCreateUrl);
            FailRequest(reqInfo, ret, payload);
        }

        // Released on both outcomes, so the ID cannot be found once its callback has run.
        ReleaseRequest(reqId);
        return ret == DeviceRet.DeviceRetOk;
    }

    // pass_code、device_code、expires_time 必须完整；单独判空具体字段便于定位后端响应结构问题。
    private static void HandleDeviceCreate(JsonElement data, string rsaVersion,
        string modulus, string publicExponent, JsonPayloadBuilder payload, out DeviceRet ret)
    {
        // Fields are checked in the order pass_code, device_code, expires_time, and the first
        // problem ends the checks; a field that is present but has the wrong JSON type gives
        // Typerror, while an absent one gives Lackerror.
        if (!data.TryGetProperty("pass_code", out var passCodeElem) || passCodeElem.ValueKind != JsonValueKind.String)
        {
            ret = data.TryGetProperty("pass_code", out _) ? DeviceRet.DeviceRetErrorReqDevicecodeReplyJsonTyperror : DeviceRet.DeviceRetErrorReqDevicecodeReplyJsonLackerror;
            payload.AddEntry("element", "pass_code");
            return;
        }

        if (!data.TryGetProperty("device_code", out var deviceCodeElem) || deviceCodeElem.ValueKind != JsonValueKind.String)
        {
            ret = data.TryGetProperty("device_code", out _) ? DeviceRet.DeviceRetErrorReqDevicecodeReplyJsonTyperror : DeviceRet.DeviceRetErrorReqDevicecodeReplyJsonLackerror;
            payload.AddEntry("element", "device_code");
            return;
        }

        // The value must be a JSON number that fits a uint: 1.5, -1 and 5000000000 all fail
        // TryGetUInt32 and report Typerror.
        if (!data.TryGetProperty("expires_time", out var expiresTimeElem) ||
            expiresTimeElem.ValueKind != JsonValueKind.Number ||
            !expiresTimeElem.TryGetUInt32(out var expiresTime))
        {
            ret = data.TryGetProperty("expires_time", out _) ? DeviceRet.DeviceRetErrorReqDevicecodeReplyJsonTyperror : DeviceRet.DeviceRetErrorReqDevicecodeReplyJsonLackerror;
            payload.AddEntry("element", "expires_time");
            return;
        }

        var passCodeEncryptedB64 = passCodeElem.GetString() ?? string.Empty;
        var deviceCode = deviceCodeElem.GetString() ?? string.Empty;

        // Empty strings or an expires_time of 0 pass the type checks but are rejected here with
        // DataError, which reports their lengths.
        if (!string.IsNullOrEmpty(passCodeEncryptedB64) && !string.IsNullOrEmpty(deviceCode) && expiresTime > 0)
        {
            lock (StateGate)
            {
                _passCodeEncrypted = passCodeEncryptedB64;
                _deviceCode = deviceCode;
                _expiresTime = expiresTime;
            }
            ret = DeviceRet.DeviceRetOk;
        }
        else
        {
            ret = DeviceRet.DeviceRetErrorReqDevicecodeReplyDataError;
            payload.AddEntry("pass_code_length", passCodeEncryptedB64.Length);
            payload.AddEntry("device_code_length", deviceCode.Length);
            payload.AddEntry("expires_time", expiresTime);
        }
    }

    // 业务层可注册 HTTP 回调替换内置 HttpClient，响应文本写入上面分配的缓冲区。
    private static int Post(string url, string postData, HttpRequestMethod method,
        DeviceRequestType type, out string response)
    {
        var httpCb = _httpCallback;
        if (httpCb is not null)
        {
            using var urlMarshal = NativeAnsiString.AllocateAnsi(url);
            using var postMarshal = NativeAnsiString.AllocateAnsi(postData);
            // The buffer is one byte larger than the capacity given to the callback and is zeroed
            // first, so text of up to 2032 bytes stays terminated.
            var buffer = Marshal.AllocHGlobal(HttpCallbackCapacity + 1);
            try
            {
                Span<byte> zero = stackalloc byte[2033];
                Marshal.Copy(zero.ToArray(), 0, buffer, zero.Length);
                var httpRet = httpCb(buffer, HttpCallbackCapacity, urlMarshal.Pointer, postMarshal.Pointer, method, type);
                // The callback's return code passes through unchanged; callers treat only 0 as
                // success and then parse the text.
                response = NativeText.FromPointerWithLength(buffer, HttpCallbackCapacity);
                if (httpRet != 0)
                {
                    DeviceFingerprintLog.WriteEntry("http_failed", $"requestType={type};method={method};via=callback;ret={httpRet};responseLength={response.Length}");
                }
                return httpRet;
            }
            catch (Exception ex)
            {
                DeviceFingerprintLog.LogError("http_exception", ex, $"requestType={type};method={method};via=callback");
                response = string.Empty;
                return -1;
            }
            finally
            {
                // Freed on every path, after the text has been copied into a managed string.
                Marshal.FreeHGlobal(buffer);
            }
        }

        try
        {
            // Blocking on the async calls keeps Post synchronous; in async mode this runs on the
            // Task.Run worker thread.
            response = method == HttpRequestMethod.HttpRequestMethodGet
                ? HttpGetAsync(url).GetAwaiter().GetResult()
                : HttpPostAsync(url, postData).GetAwaiter().GetResult();
            if (string.IsNullOrEmpty(response))
            {
                DeviceFingerprintLog.WriteEntry("http_failed", $"requestType={type};method={method};via=httpclient;ret=-1;responseLength=0");
            }
            // An empty body counts as failure even with a success status, giving -1.
            return string.IsNullOrEmpty(response) ? -1 : 0;
        }
        catch (Exception ex)
        {
            // 网络异常返回空字符串，由调用方统一判定失败。
            DeviceFingerprintLog.LogError("http_exception", ex, $"requestType={type};method={method};via=httpclient");
            response = string.Empty;
            return -1;
        }
    }

    private static async Task<string> HttpGetAsync(string url)
    {
        using var response = await Http.GetAsync(url).ConfigureAwait(false);
        // A non-success status throws here, and Post catches it and returns -1.
        response.EnsureSuccessStatusCode();
        var data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        return NativeText.DecodeBytes(data);
    }

    private static async Task<string> HttpPostAsync(string url, string postData)
    {
        using var content = new StringContent(postData, Encoding.UTF8, "application/x-www-form-urlencoded");
        using var response = await Http.PostAsync(url, content).ConfigureAwait(false);
        // The POST has no status check: an error status still returns its body, which
        // FetchDevicePassCodeAndNotify parses for a code field.
        var data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        return NativeText.DecodeBytes(data);
    }

    /// <summary>
    /// 使用 RSA 公钥加密 AES 密钥。已注册回调时走回调；
    /// 未注册回调时退回到使用同一公钥材料的 .NET 内置 RSA 加密。
    /// </summary>
    private static bool TryRsaPkcs1Encrypt(string aesKey, string modulus, string publicExponent, out string base64)
    {
        // A registered callback's result is final; the internal DeviceCrypto path runs only when
        // no callback is registered.
        var rsaCb = _rsaEncryptCallback;
        if (rsaCb is not null)
        {
            using var aesMarshal = NativeAnsiString.AllocateAnsi(aesKey);
            using var modMarshal = NativeAnsiString.AllocateAnsi(modulus);
            using var expMarshal = NativeAnsiString.AllocateAnsi(publicExponent);
            var buffer = Marshal.AllocHGlobal(HttpCallbackCapacity + 1);
            try
            {
                Span<byte> zero = stackalloc byte[2033];
                Marshal.Copy(zero.ToArray(), 0, buffer, zero.Length);
                var ret = rsaCb(buffer, HttpCallbackCapacity, aesMarshal.Pointer, modMarshal.Pointer, expMarshal.Pointer);
                base64 = NativeText.FromPointerAnsi(buffer);
                // Success needs both a zero return and non-empty output; failing either makes the
                // request fail with DeviceRetUnknow.
                if (ret != 0 || string.IsNullOrEmpty(base64))
                {
                    DeviceFingerprintLog.WriteEntry("rsa_encrypt_failed", $"via=callback;ret={ret};modulusLen={modulus.Length};publicExponentLength={publicExponent.Length};encryptedLength={base64.Length}");
                }
                return ret == 0 && !string.IsNullOrEmpty(base64);
            }
            catch (Exception ex)
            {
                DeviceFingerprintLog.LogError("rsa_encrypt_exception", ex, "via=callback");
                base64 = string.Empty;
                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        var encrypted = DeviceCrypto.TryRsaPkcs1EncryptToBase64(aesKey, modulus, publicExponent, out base64);
        if (!encrypted)
        {
            DeviceFingerprintLog.WriteEntry("rsa_encrypt_failed", $"via=internal;ret=-1;modulusLen={modulus.Length};publicExponentLength={publicExponent.Length}");
        }
        return encrypted;
    }

    private static void NotifyDeviceCodeSucc(RequestInfo reqInfo, string deviceCode, string passCode, uint expiresTime)
    {
        // A request registered without a success callback finishes silently.
        if (reqInfo.Notify is null)
        {
            return;
        }

        // Both strings are marshalled to ANSI, and the handles are disposed right after the
        // callback returns.
        using var deviceCodeHandle = NativeAnsiString.AllocateAnsi(deviceCode);
        using var passCodeHandle = NativeAnsiString.AllocateAnsi(passCode);
        reqInfo.Notify(reqInfo.ReqId, deviceCodeHandle.Pointer, passCodeHandle.Pointer, expiresTime);
    }

    private static void FailRequest(RequestInfo reqInfo, DeviceRet ret, JsonPayloadBuilder errorInfo)
    {
        // Without a failure callback nothing is logged or reported; the outcome is lost apart from
        // earlier log entries.
        if (reqInfo.NotifyFailed is null)
        {
            return;
        }

        // errorInfo is serialized once for the native string and again for the log line.
        using var errorHandle = NativeAnsiString.AllocateAnsi(errorInfo.ToJson());
        DeviceFingerprintLog.WriteEntry("notify_failed", $"reqId={reqInfo.ReqId};ret={(int)ret};error={errorInfo.ToJson()}");
        reqInfo.NotifyFailed(reqInfo.ReqId, (int)ret, errorHandle.Pointer);
    }

    private static string GenerateAesKey()
    {
        // 随机字符，总长度 16 = AES-128 密钥长度。
        var sb = new StringBuilder(16);
        for (var i = 0; i < 16; i++)
        {
            // RandomNumberGenerator.GetInt32 picks each of the 16 characters uniformly from the 62
            // in KeyPool.
            sb.Append(KeyPool[RandomNumberGenerator.GetInt32(KeyPool.Length)]);
        }
        return sb.ToString();
    }

    private static string? GetJsonString(JsonElement obj, string name)
    {
        // Returns null for a missing property or for objects, arrays and JSON null, so callers can
        // fall back with ??.
        if (!obj.TryGetProperty(name, out var val))
        {
            return null;
        }

        return val.ValueKind switch
        {
            JsonValueKind.String => val.GetString(),
            JsonValueKind.Number => val.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null,
        };
    }

    /// <summary>
    /// int.TryParse on null or on text such as "abc" yields 0, so a missing code reads as success.
    /// </summary>
    private static int ParseRetCode(string? code) =>
        int.TryParse(code, out var n) ? n : 0;

    /// <summary>
    /// The 3000 ms timeout covers each request on the shared client; a timeout throws, and Post
    /// catches it and returns -1.
    /// </summary>
    private static HttpClient CreateHttpClient() =>
        new()
        {
            Timeout = TimeSpan.FromMilliseconds(3000), // 3 秒超时
        };

    /// <summary>
    /// Holds what a queued request needs later: the caller's inputs and the two callbacks, either
    /// of which may be null to skip that notification.
    /// </summary>
    private sealed record RequestInfo(
        int ReqId,
        string UserId,
        string DevicePassCode,
        DeviceNotifyCallback? Notify,
        DeviceNotifyFailedCallback? NotifyFailed);
}
