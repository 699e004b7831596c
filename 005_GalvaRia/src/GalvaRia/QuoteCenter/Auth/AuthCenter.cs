/*
 * Logs a user in against a remote auth center in three requests: an RSA public key, then a session
 * (a two-step salted login for normal logins, a single unified_login request otherwise), then a
 * passport. It stores the three results in one AuthTokenV1, and every public getter derives its
 * value from that token. When the session carries code -10510, the passport is skipped. It is
 * filled in later by TryGetRiskVerificationUrl, TryApplyRiskVerificationResult and
 * CompleteRiskVerificationAsync, called in that order. Network exceptions become user-facing
 * messages that describe the active proxy. The device fingerprint library sends its HTTP traffic
 * back through HandleHttpCallBack, and each auth call builds a fresh AuthCoreClient from the
 * fingerprint values current at that moment.
 */
using GalvaRia.AuthCore;
using GalvaRia.AuthCore.DeviceFingerprinting;
using DevicePlatform;
using GalvaRia.Http;
using GalvaRia.Http.Proxy;
using GalvaRia.Interface.Auth;
using GalvaRia.Logging;
using GalvaRia.Model.Gms;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Kc9Routing;
using GalvaRia.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace GalvaRia.QuoteCenter.Auth;

/// <summary>
/// Holds at most one login state at a time. Each AuthAsync call that gets as far as the passport
/// step replaces CurrentToken, while the risk-verification methods change parts of the existing
/// token in place.
/// </summary>
public class AuthCenter : IAuthenticationService, IQuoteAuthRuntime
{
	private const string ConfigFolderName = "GalvaRia";

	/// <summary>
	/// When true, isInnerUser and CanAccessInnerFeatureByLoginInput return true without asking
	/// InnerUser.
	/// </summary>
	private readonly bool _localWhitelistEnabled;

	/// <summary>
	/// Set only after AuthAsync has built a token. CheckPassPort reuses it so that a re-login takes
	/// the same salted or direct path as the original login.
	/// </summary>
	private LoginType _lastLoginType;

	private const string DefaultProductName = "示例期货通PC";

	private const string MacProductName = "示例期货通MAC";

	/// <summary>
	/// Applies to every request sent through SendAuthCoreRequestAsync. HandleHttpCallBack uses its
	/// own 3000 ms timeout instead.
	/// </summary>
	private const int AuthRequestTimeoutMilliseconds = 4000;

	private string _userName;

	private bool _isTokenExpired;

	private string _password;

	private AuthTokenV1 _currentToken;

	/// <summary>
	/// Returned by AuthAsync when an exception escapes its steps, and by RegisterNewGuestUserAsync
	/// when registration throws.
	/// </summary>
	private const int RequestFailedErrorCode = -200;

	private const string GuestRegisterFailedMessage = "游客注册请求失败，请稍后重试";

	/// <summary>
	/// Read once per instance and copied into every AuthCoreOptions, so all requests from this
	/// instance carry the same value.
	/// </summary>
	private string _crnd = AuthHelpers.GetCord();

	/// <summary>
	/// Chosen per operating system through GetPlatformInfo: macOS uses its own app id, and every
	/// other OS uses the default.
	/// </summary>
	public string Appid => Kc9Router.GetAuthAppId(GetPlatformInfo().Platform);

	public string ProductName => GetPlatformInfo().ProductName;

	/// <summary>
	/// The salt request and the salted password submission go to the verify3 paths, while the
	/// public key, direct login and passport requests use verify2.
	/// </summary>
	private string SaltUrl => BuildAuthUrl("https", "/verify3/gs");

	private string SaltAuthUrl => BuildAuthUrl("https", "/verify3/pwd_login");

	public string UserId => CurrentToken?.AuthSession?.UserID ?? string.Empty;

	public string Qsid => ClientQsidConfig.Qsid;

	public string UserName
	{
		get
		{
			return _userName;
		}
		private set
		{
			_userName = value;
		}
	}

	public string Account => CurrentToken?.AuthSession?.Account;

	public bool isTokenExpired
	{
		get
		{
			return _isTokenExpired;
		}
		private set
		{
			_isTokenExpired = value;
		}
	}

	public bool isGuestUser => CurrentToken?.IsGuest ?? false;

	/// <summary>
	/// A session with this code is stored without a passport. In that state GetQuoteServerBootstrap
	/// yields empty configs and UserPermission falls back to BadValue until
	/// CompleteRiskVerificationAsync succeeds.
	/// </summary>
	public bool HasPendingRiskVerification => CurrentToken?.AuthSession?.ErrorCode == -10510;

	public string SessionID => CurrentToken?.AuthSession?.SessionID ?? string.Empty;

	/// <summary>
	/// Read from the passport under the key "signvalid". TryGetFuturesCloudAuthCredential sends it
	/// as the Expires value.
	/// </summary>
	public string Signvalid => CurrentToken?.AuthPassport?.GetValue("signvalid", "") ?? string.Empty;

	public bool isInnerUser
	{
		get
		{
			if (!_localWhitelistEnabled)
			{
				return InnerUser.IsInner(UserId, UserName, Account ?? string.Empty);
			}
			return true;
		}
	}

	public bool CanAccessInnerFeatureByLoginInput(string loginInput)
	{
		if (_localWhitelistEnabled)
		{
			return true;
		}
		return InnerUser.CanAccessInnerFeatureByLoginInput(loginInput);
	}

	/// <summary>
	/// Never null: with no token or no passport it returns AuthPassportV1.BadValue.
	/// </summary>
	public IUserPermission UserPermission => CurrentToken?.AuthPassport ?? AuthPassportV1.BadValue;

	private string AuthCenterUrl => BuildAuthUrl("https", "/verify2");

	/// <summary>
	/// Also used as the target named in network diagnostics when fetching the public key fails.
	/// </summary>
	private string AuthCenterPublicKeyUrl => AuthCenterUrl + "?reqtype=do_rsa&type=get_pubkey";

	public string Password
	{
		get
		{
			return _password;
		}
		set
		{
			_password = value;
		}
	}

	/// <summary>
	/// Replaced as a whole only by AuthAsync. The risk methods swap its AuthSession and
	/// AuthPassport directly.
	/// </summary>
	public AuthTokenV1 CurrentToken
	{
		get
		{
			return _currentToken;
		}
		private set
		{
			_currentToken = value;
		}
	}

	/// <summary>
	/// Fingerprint setup runs once per instance and only on platforms the fingerprint library
	/// supports. Later calls still read DeviceFingerprintManaged.Instance without this check.
	/// </summary>
	public AuthCenter(bool localWhitelistEnabled)
	{
		_localWhitelistEnabled = localWhitelistEnabled;
		if (DeviceFingerprintManaged.IsSupportedPlatform)
		{
			DeviceFingerprintManaged.Instance.Configure(CreateFingerprintOptions());
			DeviceFingerprintManaged.Instance.RegisterHttpDelegate(HandleHttpCallBack);
			LogFingerprint("register_http", "AuthCenter attached managed device fingerprint HTTP callback.");
		}
	}

	/// <summary>
	/// Returns an empty array instead of null when nobody is logged in.
	/// TryGetCurrentGmsAuthSnapshot decodes this pack and treats empty text as missing.
	/// </summary>
	public byte[] GetAuthTokenPack()
	{
		if (CurrentToken == null)
		{
			LogHelper.Quote.LogError("GetAuthTokenPack: 当前没有可用的认证 token。");
			return Array.Empty<byte>();
		}
		return CurrentToken.GetAuthPackBytes();
	}

	/// <summary>
	/// Uses the account returned in the session, trimmed, rather than the typed user name. It fails
	/// only when that account is blank, and the password may come back empty.
	/// </summary>
	public bool TryGetCurrentCredential(out AuthenticationCredential credential)
	{
		credential = default(AuthenticationCredential);
		string text = Account?.Trim() ?? string.Empty;
		if (string.IsNullOrWhiteSpace(text))
		{
			return false;
		}
		credential = new AuthenticationCredential(text, Password ?? string.Empty);
		return true;
	}

	/// <summary>
	/// Both configs are empty strings when there is no passport, for example while risk
	/// verification is pending.
	/// </summary>
	public QuoteServerBootstrap GetQuoteServerBootstrap()
	{
		return new QuoteServerBootstrap(CurrentToken?.AuthPassport?.QuoteServerConfigV2 ?? string.Empty, CurrentToken?.AuthPassport?.QuoteServerConfigV3 ?? string.Empty);
	}

	/// <summary>
	/// Returns (0, "") on success. Otherwise it returns -101 when the public key fails, -102 when
	/// the session fails, -103 when the passport fails, -200 when an exception escapes, or the
	/// server's code from the first bad part. The user name and password are stored before any
	/// request, so they persist even when the login fails.
	/// </summary>
	public async Task<Tuple<int, string>> AuthAsync(string userName, string password, LoginType loginType)
	{
		Password = password;
		UserName = userName;
		// Only LoginType.Normal uses the two-step salt flow. Every other login type sends a single
		// unified_login request.
		bool useSaltAuth = loginType == LoginType.Normal;
		string authPlatform = GetPlatformInfo().Name;
		// This reduce level is used only for this log line. GetAuthPassportAsync reads
		// RightDownManager.Instance.LastReduceLevel separately.
		RightDown reduceLevel = RightDownManager.Instance.GetReduceLevel(userName);
		LogHelper.Quote.LogInfo($"AuthCenter.AuthAsync: user={Summarize(userName)}, loginType={loginType}, useSaltAuth={useSaltAuth}, authPlatform={authPlatform}, hasRightDown={reduceLevel != null}, rightDownList={FormatRightDownList(reduceLevel)}");
		Tuple<int, string> result;
		try
		{
			AuthResult<AuthPublicKeyV1> publicKeyResult = await GetAuthPublicKeyAsync();
			AuthPublicKeyV1 pubKeyData = publicKeyResult.Value;
			if (!publicKeyResult.IsSuccess || pubKeyData == null || pubKeyData.IsBad)
			{
				string text = ResolveUserMessage(publicKeyResult, pubKeyData?.ErrorMessage, "认证失败,获取PublicKey错误!");
				LogHelper.Quote.LogError("Get the Public Key failed: " + ((pubKeyData == null) ? "null" : pubKeyData.ErrorMessage) + ", userMessage=" + text);
				return new Tuple<int, string>(-101, text);
			}
			// Refreshes the fingerprint before the session request. The request reads DevicePass
			// and DeviceFingerprint through CreateAuthCoreOptions, so it picks up the fresh
			// values.
			if (DeviceFingerprintManaged.IsSupportedPlatform)
			{
				LogFingerprint("auth_before_request:cachedFingerprint=" + Summarize(DeviceFingerprintManaged.Instance.DeviceFingerprint) + ";cachedPass=" + Summarize(DeviceFingerprintManaged.Instance.DevicePass));
				DeviceFingerprintManaged.Instance.TryGetDeviceFingerprint();
				LogFingerprint("auth_after_request:fingerprint=" + Summarize(DeviceFingerprintManaged.Instance.DeviceFingerprint) + ";pass=" + Summarize(DeviceFingerprintManaged.Instance.DevicePass));
			}
			AuthResult<AuthSessionV1> sessionResult = ((!useSaltAuth) ? (await GetAuthSessionAsync(userName, Password, pubKeyData)) : (await GetSaltAuthInfoAsync(userName, Password, pubKeyData)));
			AuthSessionV1 authSession = sessionResult.Value;
			if (!sessionResult.IsSuccess || authSession == null)
			{
				string text2 = ResolveUserMessage<AuthSessionV1>(sessionResult, null, "认证失败,获取Session错误!");
				LogHelper.Quote.LogError("AuthCenter.AuthAsync: " + (useSaltAuth ? "salt" : "direct") + " login return Error. userMessage=" + text2);
				return new Tuple<int, string>(-102, text2);
			}
			AuthPassportV1 authPassport = null;
			// A -10510 session skips the passport request and leaves the passport null. The token
			// is still stored so that the risk flow can read the session's Disposeid and message.
			if (authSession.ErrorCode != -10510)
			{
				AuthResult<AuthPassportV1> authPassportResult = await GetAuthPassportAsync(authSession);
				authPassport = authPassportResult.Value;
				if (!authPassportResult.IsSuccess || authPassport == null)
				{
					string text3 = ResolveUserMessage(authPassportResult, null, "认证失败,获取通行证错误!");
					LogHelper.Quote.LogError("GetAuthPassportAsync return Error. userMessage=" + text3);
					return new Tuple<int, string>(-103, text3);
				}
			}
			// The token is stored even when a part reports IsBad, so a failed login can still
			// leave a new CurrentToken behind.
			CurrentToken = new AuthTokenV1
			{
				AuthPublicKey = pubKeyData,
				AuthSession = authSession,
				AuthPassport = authPassport,
				Qsid = ClientQsidConfig.Qsid
			};
			_lastLoginType = loginType;
			AuthPassportV1 authPassport2 = CurrentToken.AuthPassport;
			// Checks the public key first, then the session, then the passport, and reports the
			// first bad one. A bad session that reached this point with a non-risk code carries a
			// BadValue passport, but the session's own code is the one reported.
			if (CurrentToken.AuthPublicKey.IsBad || CurrentToken.AuthSession.IsBad || authPassport2?.IsBad == true)
			{
				int num = -100;
				string text4 = "未知错误";
				if (CurrentToken.AuthPublicKey.IsBad)
				{
					num = CurrentToken.AuthPublicKey.ErrorCode;
					text4 = CurrentToken.AuthPublicKey.ErrorMessage;
				}
				else if (CurrentToken.AuthSession.IsBad)
				{
					num = CurrentToken.AuthSession.ErrorCode;
					text4 = CurrentToken.AuthSession.ErrorMessage;
				}
				else if (authPassport2?.IsBad == true)
				{
					num = authPassport2.ErrorCode;
					text4 = authPassport2.ErrorMessage;
				}
				// A bad part whose code is 0 is reported as -100, so a failure can never read as
				// success.
				if (num == 0)
				{
					num = -100;
				}
				return new Tuple<int, string>(num, text4);
			}
			return new Tuple<int, string>(0, string.Empty);
		}
		catch (Exception ex)
		{
			LogHelper.Quote.LogError("[AuthB2CAsync Error:]" + ex);
			if (ex.InnerException != null)
			{
				LogHelper.Quote.LogError("[AuthB2CAsync InnerException: ]" + ex.InnerException.Message);
			}
			// The stage is empty here, so the message starts directly with the failure text and
			// the target defaults to the verify2 URL.
			result = new Tuple<int, string>(RequestFailedErrorCode, DescribeNetworkFailure("", ex));
		}
		return result;
	}

	/// <summary>
	/// The message comes from the first non-blank source in this order: the result's UserMessage,
	/// then the step's own error message, then the fixed fallback.
	/// </summary>
	private static string ResolveUserMessage<T>(AuthResult<T> result, string stepMessage, string fallbackMessage) where T : class
	{
		if (!string.IsNullOrWhiteSpace(result.UserMessage))
		{
			return result.UserMessage;
		}
		if (!string.IsNullOrWhiteSpace(stepMessage))
		{
			return stepMessage;
		}
		return fallbackMessage;
	}

	private string DescribeNetworkFailure(string stage, Exception exception)
	{
		return DescribeNetworkFailure(stage, AuthCenterUrl, exception);
	}

	/// <summary>
	/// The branches are checked in order: incomplete proxy, timeout, DNS failure, HTTP status,
	/// refused proxy connection, then a generic message. For example, a TaskCanceledException
	/// raised by the 4000 ms timeout takes the timeout branch even if it also wraps a
	/// SocketException. Every path also tries to log the body of a failed response and writes a
	/// warning that includes the masked proxy settings.
	/// </summary>
	private string DescribeNetworkFailure(string stage, string target, Exception exception)
	{
		// With no current proxy configuration, a default ProxySettings is used so that the
		// descriptions below still work.
		ProxySettings proxySettings = ProxyManager.Current ?? new ProxySettings();
		string networkPrefix = DescribeProxy(proxySettings);
		SocketException socketException = FindInnerException<SocketException>(exception);
		HttpRequestException ex = FindInnerException<HttpRequestException>(exception);
		string text;
		if (IsIncompleteProxyError(exception))
		{
			text = "当前" + networkPrefix + "配置不完整，请检查代理地址和端口后重试。";
		}
		else if (IsTimeout(exception, socketException))
		{
			text = AppendNetworkAdvice(stage + "超时。", proxySettings);
		}
		else if (IsHostNotFound(exception, socketException))
		{
			text = AppendNetworkAdvice(stage + "失败，无法解析认证中心域名。", proxySettings);
		}
		else if (ex?.StatusCode is HttpStatusCode httpStatusCode)
		{
			text = AppendProxyMode(stage + "失败，认证中心返回 HTTP " + (int)httpStatusCode + "，请稍后重试。", proxySettings);
		}
		else if (IsConnectionRefused(exception, socketException) && proxySettings.RequiresEndpoint)
		{
			text = stage + "失败，当前" + networkPrefix + "不可用，请确认代理服务 " + DescribeProxyEndpoint(proxySettings) + " 已启动并允许 GalvaRia 访问。";
		}
		else
		{
			text = AppendNetworkAdvice(stage + "失败。", proxySettings);
		}
		TryLogFailedHttpResponse(stage, target, exception);
		LogHelper.Quote.LogWarn("AuthCenter.NetworkDiagnosis: stage=" + stage + ", target=" + target + ", proxy=" + proxySettings.ToMaskedLogString() + ", message=" + text + ", exceptionType=" + exception.GetType().Name);
		return text;
	}

	/// <summary>
	/// HTTP, SOCKS5 and system proxy modes get the same advice plus the proxy description. Any
	/// other mode gets shorter advice without any proxy mention.
	/// </summary>
	private static string AppendNetworkAdvice(string stage, ProxySettings proxy)
	{
		if (proxy.Type == ProxyType.Http || proxy.Type == ProxyType.Socks5)
		{
			return AppendProxyMode(stage + " 请检查网络环境和代理设置。", proxy);
		}
		if (proxy.Type == ProxyType.System)
		{
			return AppendProxyMode(stage + " 请检查网络环境和代理设置。", proxy);
		}
		return stage + " 请检查当前网络环境";
	}

	/// <summary>
	/// With no proxy, the message is returned unchanged, so "not using a proxy" is never appended.
	/// </summary>
	private static string AppendProxyMode(string message, ProxySettings proxy)
	{
		if (proxy.Type == ProxyType.None)
		{
			return message;
		}
		return message + " 当前代理模式：" + DescribeProxy(proxy) + "。";
	}

	private static string DescribeProxy(ProxySettings proxy)
	{
		return proxy.Type switch
		{
			ProxyType.Http => "HTTP 代理（" + DescribeProxyEndpoint(proxy) + "）", 
			ProxyType.Socks5 => "SOCKS5 代理（" + DescribeProxyEndpoint(proxy) + "）", 
			ProxyType.System => "系统代理", 
			_ => "不使用代理", 
		};
	}

	/// <summary>
	/// Shows host:port only when the host is not blank and the port is positive. Otherwise it shows
	/// a fixed "not configured" text.
	/// </summary>
	private static string DescribeProxyEndpoint(ProxySettings proxy)
	{
		if (!string.IsNullOrWhiteSpace(proxy.Host) && proxy.Port > 0)
		{
			return $"{proxy.Host}:{proxy.Port}";
		}
		return "未配置地址";
	}

	/// <summary>
	/// Recognised only by the message text of an InvalidOperationException, so a change to that
	/// text makes this case fall back to the later branches.
	/// </summary>
	private static bool IsIncompleteProxyError(Exception exception)
	{
		if (exception is InvalidOperationException)
		{
			return exception.Message.Contains("proxy is incomplete", StringComparison.OrdinalIgnoreCase);
		}
		return false;
	}

	/// <summary>
	/// Any cancellation counts as a timeout, since TaskCanceledException derives from
	/// OperationCanceledException. So do messages containing "timed out" or "timeout", and
	/// SocketError.TimedOut.
	/// </summary>
	private static bool IsTimeout(Exception exception, SocketException? socketException)
	{
		if (!(exception is TimeoutException) && !(exception is TaskCanceledException) && !(exception is OperationCanceledException))
		{
			if (socketException?.SocketErrorCode != SocketError.TimedOut && !exception.Message.Contains("timed out", StringComparison.OrdinalIgnoreCase))
			{
				return exception.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase);
			}
			return true;
		}
		return true;
	}

	/// <summary>
	/// Matches the DNS socket codes HostNotFound and TryAgain, as well as the resolver message
	/// texts used on Windows, glibc and BSD/macOS systems.
	/// </summary>
	private static bool IsHostNotFound(Exception exception, SocketException? socketException)
	{
		if (socketException?.SocketErrorCode != SocketError.HostNotFound && socketException?.SocketErrorCode != SocketError.TryAgain && !exception.Message.Contains("No such host is known", StringComparison.OrdinalIgnoreCase) && !exception.Message.Contains("Name or service not known", StringComparison.OrdinalIgnoreCase))
		{
			return exception.Message.Contains("nodename nor servname provided", StringComparison.OrdinalIgnoreCase);
		}
		return true;
	}

	private static bool IsConnectionRefused(Exception exception, SocketException? socketException)
	{
		if (socketException?.SocketErrorCode != SocketError.ConnectionRefused && !exception.Message.Contains("actively refused", StringComparison.OrdinalIgnoreCase))
		{
			return exception.Message.Contains("connection refused", StringComparison.OrdinalIgnoreCase);
		}
		return true;
	}

	/// <summary>
	/// Walks the InnerException chain from the outermost exception and returns the first match. It
	/// does not look into the inner list of an AggregateException.
	/// </summary>
	private static TException? FindInnerException<TException>(Exception exception) where TException : Exception
	{
		for (Exception ex = exception; ex != null; ex = ex.InnerException)
		{
			if (ex is TException result)
			{
				return result;
			}
		}
		return null;
	}

	/// <summary>
	/// Called by the fingerprint library for each request it needs, with the URL and body passed as
	/// pointers. The request runs synchronously with a 3000 ms timeout. On success the response is
	/// written into the buffer at pContext and 0 is returned. An exception or an empty response
	/// returns -1 and writes nothing.
	/// </summary>
	private int HandleHttpCallBack(nint pContext, int count, nint ptrUrl, nint ptrContent, HttpRequestMethod requestMethod, DeviceRequestType requestType)
	{
		string url = ptrUrl.IntptrToStr();
		string contentRaw = ptrContent.IntptrToStr();
		LogHelper.Quote.LogDebug($"HandleHttpCallBack:count-{count};url-{url};contentSummary={Summarize(contentRaw)};requestMethod-{requestMethod.ToString()},requestType-{requestType.ToString()}");
		LogFingerprint($"http_request:requestType={requestType};method={requestMethod};url={url};contentSummary={Summarize(contentRaw)}");
		if (!string.IsNullOrEmpty(contentRaw))
		{
			LogFingerprintRequestParts("http_request_parts", contentRaw);
		}
		string result = string.Empty;
		try
		{
			// Data requests decode the response as UTF-8 and all other request types as GBK. The
			// bytes copied back are always GBK, whichever encoding was used to read them.
			Encoding encoding = ((requestType != DeviceRequestType.DeviceRequestTypeData) ? EncodingHelper.GbkEncoding : Encoding.UTF8);
			if (requestMethod == HttpRequestMethod.HttpRequestMethodGet)
			{
				// Only GET requests whose URL contains the configured auth host get signature
				// headers from AuthCoreClient. Other GETs and all POSTs are sent unsigned.
				if (url.Contains(DeviceFingerprintManaged.Instance.AuthHost))
				{
					Dictionary<string, string> headers = CreateSignHeaders(url, System.Net.Http.HttpMethod.Get, "");
					result = HttpHelper.GetString(url, "application/x-www-form-urlencoded", 3000, encoding, null, headers);
				}
				else
				{
					result = HttpHelper.GetString(url, "application/x-www-form-urlencoded", 3000, encoding, null, null);
				}
			}
			else
			{
				byte[] bytes = Encoding.UTF8.GetBytes(contentRaw);
				result = HttpHelper.PostBytes(url, bytes, "application/x-www-form-urlencoded", 3000, encoding, null, null);
			}
		}
		catch (Exception ex)
		{
			LogHelper.Quote.LogFatal($"HandleHttpCallBack failed:{ex}");
			return -1;
		}
		if (string.IsNullOrEmpty(result))
		{
			return -1;
		}
		LogRawResponse("HandleHttpCallBack", url, result);
		LogHelper.Quote.LogDebug("HandleHttpCallBack:resultSummary=" + Summarize(result));
		LogFingerprint($"http_response:requestType={requestType};method={requestMethod};url={url};responseSummary={Summarize(result)}");
		// Copies exactly the GBK-encoded length, so the buffer at pContext must be at least that
		// large.
		byte[] bytes2 = EncodingHelper.GbkEncoding.GetBytes(result);
		Marshal.Copy(bytes2, 0, pContext, bytes2.Length);
		return 0;
	}

	/// <summary>
	/// Splits the "collections" form field at the first '#' only. For example "abc#x#y" gives "abc"
	/// as the first part and "x#y" as the second. It logs lengths and MD5 hashes of both parts, the
	/// MD5 of pass_code, a summarized user_id, and at most 256 characters of the second part.
	/// </summary>
	private static void LogFingerprintRequestParts(string stage, string contentRaw)
	{
		Dictionary<string, string> dictionary = ParseFormContent(contentRaw);
		dictionary.TryGetValue("collections", out var value);
		string aesData = string.Empty;
		string clearData = string.Empty;
		if (!string.IsNullOrEmpty(value))
		{
			string[] array = value.Split(new char[1] { '#' }, 2);
			aesData = ((array.Length != 0) ? array[0] : string.Empty);
			clearData = ((array.Length > 1) ? array[1] : string.Empty);
		}
		LogFingerprint($"{stage}:user_id={Summarize(GetPart(dictionary, "user_id"))};source_type={GetPart(dictionary, "source_type")};protocol={GetPart(dictionary, "protocol")};pass_code_md5={Md5Lower(GetPart(dictionary, "pass_code"))};collections_aes_len={aesData.Length};collections_aes_md5={Md5Lower(aesData)};collections_data_len={clearData.Length};collections_data_md5={Md5Lower(clearData)};collections_data_preview={Truncate(clearData, 256)}");
	}

	/// <summary>
	/// Values are not URL-decoded, and a repeated key keeps its last value. For example
	/// "x=1&amp;&amp;y&amp;z=" yields x="1", y="" and z="", because empty segments are dropped.
	/// </summary>
	private static Dictionary<string, string> ParseFormContent(string contentRaw)
	{
		Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.Ordinal);
		string[] array = contentRaw.Split(new char[1] { '&' }, StringSplitOptions.RemoveEmptyEntries);
		foreach (string text in array)
		{
			int num = text.IndexOf('=');
			if (num < 0)
			{
				dictionary[text] = string.Empty;
				continue;
			}
			string key = text.Substring(0, num);
			string value = ((num == text.Length - 1) ? string.Empty : text.Substring(num + 1));
			dictionary[key] = value;
		}
		return dictionary;
	}

	private static string GetPart(Dictionary<string, string> parts, string key)
	{
		if (!parts.TryGetValue(key, out var value))
		{
			return string.Empty;
		}
		return value;
	}

	/// <summary>
	/// A null input hashes the empty string, so callers always get a hash and never an exception.
	/// </summary>
	private static string Md5Lower(string value)
	{
		return Md5Helper.GetMD5String(value ?? string.Empty).ToLowerInvariant();
	}

	/// <summary>
	/// When the value is cut, "..." is appended, so the result can be up to maxLength + 3
	/// characters long.
	/// </summary>
	private static string Truncate(string value, int maxLength = 256)
	{
		if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
		{
			return value ?? string.Empty;
		}
		return value.Substring(0, maxLength) + "...";
	}

	private static void LogFingerprint(string message)
	{
		LogHelper.Quote.LogInfo("[DeviceFingerprintCompare][GalvaRiaManaged] " + message);
	}

	private static void LogFingerprint(string stage, string message)
	{
		LogHelper.Quote.LogInfo("[DeviceFingerprintCompare][GalvaRiaManaged][" + stage + "] " + message);
	}

	/// <summary>
	/// Logs only the length and MD5 unless a preview length is given. For example "abc" becomes
	/// "len=3;md5=" followed by its hash, while null or empty becomes "len=0".
	/// </summary>
	private static string Summarize(string? value, int previewLength = 0)
	{
		if (string.IsNullOrEmpty(value))
		{
			return "len=0";
		}
		string text = $"len={value.Length};md5={Md5Lower(value)}";
		if (previewLength > 0)
		{
			text = text + ";preview=" + Truncate(value, previewLength);
		}
		return text;
	}

	private static void LogRawResponse(string request, string url, string responseText)
	{
		LogHelper.Quote.LogInfo($"AuthCenter.RawResponse: request={request}, url={url}, response={Summarize(responseText)}");
	}

	/// <summary>
	/// Catches its own errors, so building a diagnosis message never fails because of this logging.
	/// </summary>
	private static void TryLogFailedHttpResponse(string stage, string url, Exception exception)
	{
		try
		{
			HttpRequestResult httpRequestResult = FindHttpRequestResult(exception);
			if (httpRequestResult == null)
			{
				return;
			}
			string text = ReadResponseText(httpRequestResult);
			if (!string.IsNullOrWhiteSpace(text))
			{
				LogRawResponse(stage + "-failure", url, text);
			}
		}
		catch (Exception ex)
		{
			LogHelper.Quote.LogWarn($"AuthCenter.TryLogFailedHttpResponse failed: {ex}");
		}
	}

	private static HttpRequestResult? FindHttpRequestResult(Exception exception)
	{
		for (Exception ex = exception; ex != null; ex = ex.InnerException)
		{
			if (ex is HttpRequestFailedException ex2)
			{
				return ex2.Result;
			}
		}
		return null;
	}

	/// <summary>
	/// Tries the result's own string decoding first, then falls back to decoding the raw bytes as
	/// UTF-8. An empty body yields an empty string.
	/// </summary>
	private static string ReadResponseText(HttpRequestResult result)
	{
		string text = result.GetString(null);
		if (!string.IsNullOrWhiteSpace(text))
		{
			return text;
		}
		byte[] data = result.Data;
		if (data.Length != 0)
		{
			return Encoding.UTF8.GetString(data);
		}
		return string.Empty;
	}

	/// <summary>
	/// Needs a user id, the decoded token text, the passport string and a signature, and reports
	/// which of the four are empty. The passport fields ver, M_qs and imei override the defaults:
	/// the exe version, "800" and empty. A blank account falls back to the user id.
	/// </summary>
	public bool TryGetCurrentGmsAuthSnapshot(out GmsAuthSnapshot snapshot, out string errorMessage)
	{
		snapshot = new GmsAuthSnapshot();
		errorMessage = string.Empty;
		string text = UserId?.Trim() ?? string.Empty;
		string text2 = Account?.Trim() ?? string.Empty;
		string text3 = CurrentToken?.AuthPassport?.PassportValueString ?? string.Empty;
		string text4 = CurrentToken?.AuthPassport?.Signature ?? string.Empty;
		string text5 = DecodeAuthTokenText(GetAuthTokenPack());
		if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(text5) || string.IsNullOrWhiteSpace(text3) || string.IsNullOrWhiteSpace(text4))
		{
			errorMessage = $"GMS 鉴权材料不完整。userIdEmpty={string.IsNullOrWhiteSpace(text)}, tokenEmpty={string.IsNullOrWhiteSpace(text5)}, passportEmpty={string.IsNullOrWhiteSpace(text3)}, signatureEmpty={string.IsNullOrWhiteSpace(text4)}";
			return false;
		}
		Dictionary<string, string> dictionary = ParsePassportFields(text3);
		string value;
		string clientVersion = (dictionary.TryGetValue("ver", out value) && !string.IsNullOrWhiteSpace(value)) ? value : ApplicationHelper.GetExeVersion();
		string value2;
		string sourceId = (dictionary.TryGetValue("M_qs", out value2) && !string.IsNullOrWhiteSpace(value2)) ? value2 : "800";
		string value3;
		string imei = (dictionary.TryGetValue("imei", out value3) ? value3 : string.Empty);
		snapshot = new GmsAuthSnapshot
		{
			UserId = text,
			Account = (string.IsNullOrWhiteSpace(text2) ? text : text2),
			SessionToken = text5,
			Passport = text3,
			Signature = text4,
			Imei = imei,
			ClientVersion = clientVersion,
			ProgramId = "7016",
			SourceId = sourceId,
			SystemName = RuntimeInformation.OSDescription,
			SystemVersion = ApplicationHelper.GetOperatingSystemVersionLabel(),
			MacAddress = HardwareHelper.GetOnlineMacAddress()
		};
		return true;
	}

	/// <summary>
	/// Checks in order: user id and session id, then Signvalid as Expires, then ThirdSign. The
	/// first gap stops the check, and only empty or not-empty flags are logged, never the values.
	/// </summary>
	public bool TryGetFuturesCloudAuthCredential(out FuturesCloudAuthCredential credential, out string errorMessage)
	{
		credential = new FuturesCloudAuthCredential(string.Empty, string.Empty, string.Empty, string.Empty);
		errorMessage = string.Empty;
		string text = UserId?.Trim() ?? string.Empty;
		string text2 = SessionID?.Trim() ?? string.Empty;
		string text3 = Signvalid?.Trim() ?? string.Empty;
		string text4 = CurrentToken?.AuthSession?.ThirdSign?.Trim() ?? string.Empty;
		if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(text2))
		{
			errorMessage = "期货通自选：缺少账号凭证";
			return false;
		}
		if (string.IsNullOrWhiteSpace(text3))
		{
			LogHelper.Quote.LogWarn("[AuthCenter] 期货云自选认证参数缺失: userId=" + (string.IsNullOrWhiteSpace(text) ? "empty" : "not_empty") + ", sessionId=" + (string.IsNullOrWhiteSpace(text2) ? "empty" : "not_empty") + ", expires=empty");
			errorMessage = "期货通自选：认证参数缺失(Expires)";
			return false;
		}
		if (string.IsNullOrWhiteSpace(text4))
		{
			LogHelper.Quote.LogWarn("[AuthCenter] 期货云自选认证材料不足: userId=" + (string.IsNullOrWhiteSpace(text) ? "empty" : "not_empty") + ", sessionId=" + (string.IsNullOrWhiteSpace(text2) ? "empty" : "not_empty") + ", expires=" + (string.IsNullOrWhiteSpace(text3) ? "empty" : "not_empty") + ", thirdSign=empty");
			errorMessage = "期货通自选：认证材料缺失(ThirdSign)";
			return false;
		}
		credential = new FuturesCloudAuthCredential(text, text2, text3, text4);
		return true;
	}

	private static string DecodeAuthTokenText(byte[] bytes)
	{
		return AuthPassportCodec.DecodeAuthTokenText(bytes);
	}

	private static Dictionary<string, string> ParsePassportFields(string passportValue)
	{
		return AuthPassportCodec.ParsePassportFields(passportValue);
	}

	/// <summary>
	/// Works only while the session has the pending-risk code. It collects every missing input
	/// before failing, so one log line names all of them. The session's error message is
	/// URL-encoded and passed as the last URL argument.
	/// </summary>
	public bool TryGetRiskVerificationUrl(out string url)
	{
		url = string.Empty;
		if (!HasPendingRiskVerification || CurrentToken?.AuthSession == null)
		{
			return false;
		}
		List<string> list = new List<string>();
		if (string.IsNullOrWhiteSpace(DeviceFingerprintManaged.Instance.DevicePass))
		{
			list.Add("dpass");
		}
		if (string.IsNullOrWhiteSpace(DeviceFingerprintManaged.Instance.DeviceFingerprint))
		{
			list.Add("did");
		}
		if (string.IsNullOrWhiteSpace(DeviceFingerprintManaged.Instance.DeviceUKey))
		{
			list.Add("ukey");
		}
		if (string.IsNullOrWhiteSpace(CurrentToken.AuthSession.Disposeid))
		{
			list.Add("disposeid");
		}
		if (string.IsNullOrWhiteSpace(HttpEndpoints.Resolve(UrlType.LoginRisk)))
		{
			list.Add("riskUrl");
		}
		if (list.Count > 0)
		{
			LogHelper.Quote.LogError("AuthCenter.TryGetRiskVerificationUrl: 风控页初始化缺少关键字段。user=" + Summarize(UserName) + ", missing=" + string.Join(",", list));
			return false;
		}
		string value = EncodingHelper.UrlEncode(CurrentToken.AuthSession.ErrorMessage ?? string.Empty);
		url = HttpEndpoints.Resolve(UrlType.LoginRisk, DeviceFingerprintManaged.Instance.DevicePass, DeviceFingerprintManaged.Instance.DeviceFingerprint, DeviceFingerprintManaged.Instance.DeviceUKey, ApplicationHelper.GetExeVersion(), CurrentToken.AuthSession.Disposeid, value);
		LogHelper.Quote.LogInfo($"AuthCenter.TryGetRiskVerificationUrl: 风控页地址已生成。user={Summarize(UserName)}, disposeid={Summarize(CurrentToken.AuthSession.Disposeid)}, hasFingerprint={!string.IsNullOrWhiteSpace(DeviceFingerprintManaged.Instance.DeviceFingerprint)}");
		return true;
	}

	/// <summary>
	/// Wraps the risk page's callback values in the same dictionary shape as a server response and
	/// parses it with LoadSmsVerificationResponse. A bad result, or one missing the user id or
	/// session id, leaves CurrentToken unchanged.
	/// </summary>
	public bool TryApplyRiskVerificationResult(int errorCode, string errorMessage, string userId, string account, string sessionId, string expires, string thirdSign)
	{
		if (CurrentToken?.AuthSession == null)
		{
			LogHelper.Quote.LogError("AuthCenter.TryApplyRiskVerificationResult: 当前没有可更新的认证会话。");
			return false;
		}
		AuthSessionV1 authSessionV = AuthSessionV1.LoadSmsVerificationResponse(new Dictionary<string, object>
		{
			["errorcode"] = errorCode.ToString(),
			["errormsg"] = (errorMessage ?? string.Empty),
			["userid"] = (userId ?? string.Empty),
			["account"] = (account ?? string.Empty),
			["sessionid"] = (sessionId ?? string.Empty),
			["expires"] = (expires ?? string.Empty),
			["third_sign"] = (thirdSign ?? string.Empty)
		});
		if (authSessionV == null || authSessionV.IsBad)
		{
			LogHelper.Quote.LogError($"AuthCenter.TryApplyRiskVerificationResult: 风控页回调失败。user={Summarize(UserName)}, errorCode={authSessionV?.ErrorCode ?? errorCode}, errorMessage={authSessionV?.ErrorMessage ?? errorMessage}");
			return false;
		}
		if (string.IsNullOrWhiteSpace(authSessionV.UserID) || string.IsNullOrWhiteSpace(authSessionV.SessionID))
		{
			LogHelper.Quote.LogError($"AuthCenter.TryApplyRiskVerificationResult: 风控页回调缺少 verify 所需字段。user={Summarize(UserName)}, userId={Summarize(authSessionV.UserID)}, sessionId={Summarize(authSessionV.SessionID)}");
			return false;
		}
		// Keeps the previous session's error message and typed password on the new session.
		// CheckPassPort reads InputPassword from the session for any later re-login.
		authSessionV.MarkRiskPending(CurrentToken.AuthSession.ErrorMessage);
		authSessionV.InputPassword = CurrentToken.AuthSession.InputPassword;
		CurrentToken.AuthSession = authSessionV;
		CurrentToken.ClearAuthBytes();
		LogHelper.Quote.LogInfo($"AuthCenter.TryApplyRiskVerificationResult: 已更新风控验证会话。user={Summarize(UserName)}, userId={Summarize(authSessionV.UserID)}, sessionId={Summarize(authSessionV.SessionID)}");
		return true;
	}

	/// <summary>
	/// Returns -104 when no risk verification is pending or the session lacks ids, and -103 when
	/// the passport request fails. A bad passport is still stored on the token, and its code is
	/// returned, with 0 mapped to -100. Only a good passport marks the session as verified.
	/// </summary>
	public async Task<Tuple<int, string>> CompleteRiskVerificationAsync()
	{
		if (!HasPendingRiskVerification || CurrentToken?.AuthSession == null)
		{
			return new Tuple<int, string>(-104, "当前没有待完成的手机认证");
		}
		if (string.IsNullOrWhiteSpace(CurrentToken.AuthSession.UserID) || string.IsNullOrWhiteSpace(CurrentToken.AuthSession.SessionID))
		{
			LogHelper.Quote.LogError($"AuthCenter.CompleteRiskVerificationAsync: 风控态缺少 verify 所需的 session 字段。user={Summarize(UserName)}, userId={Summarize(CurrentToken.AuthSession.UserID)}, sessionId={Summarize(CurrentToken.AuthSession.SessionID)}");
			return new Tuple<int, string>(-104, "手机认证状态缺少会话信息，请重新登录");
		}
		AuthResult<AuthPassportV1> passportResult = await GetAuthPassportAsync(CurrentToken.AuthSession);
		AuthPassportV1 authPassportV = passportResult.Value;
		if (!passportResult.IsSuccess || authPassportV == null)
		{
			string text = ResolveUserMessage(passportResult, null, "认证失败,获取通行证错误!");
			LogHelper.Quote.LogError("AuthCenter.CompleteRiskVerificationAsync: GetAuthPassportAsync return Error. userMessage=" + text);
			return new Tuple<int, string>(-103, text);
		}
		CurrentToken.AuthPassport = authPassportV;
		if (authPassportV.IsBad)
		{
			int num = ((authPassportV.ErrorCode == 0) ? (-100) : authPassportV.ErrorCode);
			string text2 = (string.IsNullOrWhiteSpace(authPassportV.ErrorMessage) ? "未知错误" : authPassportV.ErrorMessage);
			return new Tuple<int, string>(num, text2);
		}
		CurrentToken.AuthSession.MarkRiskVerified();
		CurrentToken.ClearAuthBytes();
		LogHelper.Quote.LogInfo("AuthCenter.CompleteRiskVerificationAsync: 手机认证完成并刷新通行证成功。user=" + Summarize(UserName) + ", userId=" + Summarize(UserId));
		return new Tuple<int, string>(0, string.Empty);
	}

	public Task RefreshPassportIfNeededAsync(bool forceUpdate = false)
	{
		return CheckPassPort(forceUpdate);
	}

	/// <summary>
	/// A forced update always re-runs AuthAsync with the session's stored password and the last
	/// login type. Otherwise a re-login happens only when a passport exists and reports IsExpired,
	/// so a null passport during pending risk verification triggers nothing.
	/// </summary>
	public async Task CheckPassPort(bool isForceUpdate = false)
	{
		if (CurrentToken?.AuthSession == null)
		{
			LogHelper.Quote.LogError("CheckPassPort: 当前没有可刷新的认证会话。");
			return;
		}
		if (isForceUpdate)
		{
			// If the re-login fails at the key, session or passport step, AuthAsync returns before
			// replacing CurrentToken, so the previous token stays in place.
			if ((await AuthAsync(UserName, CurrentToken.AuthSession.InputPassword, _lastLoginType)) != null)
			{
				CurrentToken.ClearAuthBytes();
				LogHelper.Quote.LogInfo("ForceUpdate PassPort");
			}
			return;
		}
		if (CurrentToken == null || CurrentToken.AuthPassport == null || !CurrentToken.AuthPassport.IsExpired)
		{
			return;
		}
		LogHelper.Quote.LogInfo("CheckPassPort when reconnect.");
		if ((await AuthAsync(UserName, CurrentToken.AuthSession.InputPassword, _lastLoginType)) != null)
		{
			CurrentToken.ClearAuthBytes();
			LogHelper.Quote.LogInfo("UpdatePassPort success when reconnect");
		}
	}

	/// <summary>
	/// Never throws. A null reply becomes a failure with a fixed message, and an exception becomes
	/// a failure carrying the network diagnosis for the public key URL.
	/// </summary>
	private async Task<AuthResult<AuthPublicKeyV1>> GetAuthPublicKeyAsync()
	{
		try
		{
			LogHelper.Quote.LogInfo("Get the Public Key");
			AuthPublicKeyV1 authPublicKeyV = await CreateAuthCoreClient().GetAuthPublicKeyAsync();
			if (!(authPublicKeyV == null))
			{
				return AuthResult<AuthPublicKeyV1>.Success(authPublicKeyV);
			}
			return AuthResult<AuthPublicKeyV1>.Failure("获取PubKey失败,返回数据无法识别,请稍后重试");
		}
		catch (Exception ex)
		{
			LogHelper.Quote.LogError($"GetAuthPublicKeyAsync failed: {ex}");
			return AuthResult<AuthPublicKeyV1>.Failure(DescribeNetworkFailure("获取公钥", AuthCenterPublicKeyUrl, ex));
		}
	}

	/// <summary>
	/// The single-request login used for non-Normal login types. The password and public key go to
	/// AuthCoreClient, which builds the unified_login request.
	/// </summary>
	private async Task<AuthResult<AuthSessionV1>> GetAuthSessionAsync(string userName, string inputPassword, AuthPublicKeyV1 authPublicKey)
	{
		string requestUrl = AuthCenterUrl + "?reqtype=unified_login";
		try
		{
			LogHelper.Quote.LogInfo($"AuthCenter.GetAuthSessionAsync: reqtype=unified_login, user={Summarize(userName)}, url={requestUrl}, rsaVersion={authPublicKey.RsaVersion}, appId={Appid}, hasDeviceFingerprint={!string.IsNullOrEmpty(DeviceFingerprintManaged.Instance.DeviceFingerprint)}");
			AuthSessionV1 authSessionV = await CreateAuthCoreClient().GetAuthSessionAsync(userName, inputPassword, authPublicKey);
			if (authSessionV == null)
			{
				return AuthResult<AuthSessionV1>.Failure("创建登录会话失败，返回数据无法识别，请稍后重试");
			}
			if (!string.IsNullOrEmpty(authSessionV.Account) && !string.IsNullOrEmpty(authSessionV.UserID))
			{
				LogHelper.Quote.LogInfo("LoginSuccess! Account:" + authSessionV.Account + " Userid:" + authSessionV.UserID);
			}
			return AuthResult<AuthSessionV1>.Success(authSessionV);
		}
		catch (Exception ex)
		{
			LogHelper.Quote.LogError("GetAuthInfoAsync：" + ex.ToString() + " " + ex.StackTrace);
			return AuthResult<AuthSessionV1>.Failure(DescribeNetworkFailure("", requestUrl, ex));
		}
	}

	/// <summary>
	/// Makes two round trips. The user name, encrypted with the public key, is sent to get the
	/// salt. The password is then salted with SaltPsd and submitted together with the salt result's
	/// Dsk as the dispose id. A negative salt Code stops the flow with the server's Msg, or a fixed
	/// text when Msg is blank.
	/// </summary>
	private async Task<AuthResult<AuthSessionV1>> GetSaltAuthInfoAsync(string userName, string inputPassword, AuthPublicKeyV1 authPublicKey)
	{
		try
		{
			AuthCoreClient authCoreClient = CreateAuthCoreClient();
			string rawUrlEncodedPostText = authCoreClient.BuildEncryptedUrlEncodedText(userName, authPublicKey);
			AuthResult<SaltResponse> saltResult = await GetSaltDataAsync(rawUrlEncodedPostText, authPublicKey.RsaVersion);
			SaltResponse saltResponse = saltResult.Value;
			if (!saltResult.IsSuccess || saltResponse == null)
			{
				return AuthResult<AuthSessionV1>.Failure(ResolveUserMessage(saltResult, null, "获取登录盐值失败，请稍后重试。"));
			}
			if (saltResponse.Code < 0)
			{
				return AuthResult<AuthSessionV1>.Failure(string.IsNullOrWhiteSpace(saltResponse.Msg) ? "获取登录盐值失败，请稍后重试。" : saltResponse.Msg);
			}
			string src = authCoreClient.SaltPsd(inputPassword, saltResponse, authPublicKey);
			AuthResult<AuthSessionV1> saltSessionResult = await SubmitSaltAuthAsync(rawUrlEncodedPostText, inputPassword, src, saltResponse.Result.Dsk, authPublicKey);
			AuthSessionV1 authSessionV = saltSessionResult.Value;
			if (!saltSessionResult.IsSuccess || authSessionV == null)
			{
				return AuthResult<AuthSessionV1>.Failure(ResolveUserMessage(saltSessionResult, null, "提交登录请求失败，请稍后重试。"));
			}
			// The typed password is kept on the session so that CheckPassPort can log in again
			// without asking the user.
			authSessionV.InputPassword = inputPassword;
			// Tests the UserName property that AuthAsync set, not the userName parameter.
			if (!string.IsNullOrEmpty(UserName) && !string.IsNullOrEmpty(authSessionV.UserID))
			{
				LogHelper.Quote.LogInfo("LoginSuccess! Account=" + Summarize(authSessionV.Account) + " Userid=" + Summarize(authSessionV.UserID));
			}
			return AuthResult<AuthSessionV1>.Success(authSessionV);
		}
		catch (Exception ex)
		{
			LogHelper.Quote.LogError("GetSaltAuthInfoAsync：" + ex.ToString() + " " + ex.StackTrace);
			return AuthResult<AuthSessionV1>.Failure(DescribeNetworkFailure("创建登录会话", SaltAuthUrl, ex));
		}
	}

	private async Task<AuthResult<AuthSessionV1>> SubmitSaltAuthAsync(string encryptedUserName, string inputPassword, string saltedPassword, string disposeId, AuthPublicKeyV1 authPublicKey)
	{
		try
		{
			AuthSessionV1 authSessionV = await CreateAuthCoreClient().SaltAuthAsync(encryptedUserName, inputPassword, saltedPassword, disposeId, authPublicKey);
			if (authSessionV == null)
			{
				return AuthResult<AuthSessionV1>.Failure("创建登录会话失败，返回数据无法识别，请稍后重试");
			}
			return AuthResult<AuthSessionV1>.Success(authSessionV);
		}
		catch (Exception ex)
		{
			LogHelper.Quote.LogFatal("AuthCenter.GetSaltData:" + ex.ToString());
			return AuthResult<AuthSessionV1>.Failure(DescribeNetworkFailure("提交登录请求", SaltAuthUrl, ex));
		}
	}

	private async Task<AuthResult<SaltResponse>> GetSaltDataAsync(string rawUrlEncodedPostText, string RsaVersion)
	{
		try
		{
			SaltResponse saltResponse = await CreateAuthCoreClient().GetSaltDataAsync(rawUrlEncodedPostText, RsaVersion);
			if (!(saltResponse == null))
			{
				return AuthResult<SaltResponse>.Success(saltResponse);
			}
			return AuthResult<SaltResponse>.Failure("获取登录盐失败，返回数据无法识别，请稍后重试");
		}
		catch (Exception ex)
		{
			LogHelper.Quote.LogFatal("AuthCenter.GetSaltData:" + ex.ToString());
			return AuthResult<SaltResponse>.Failure(DescribeNetworkFailure("获取登录盐值", SaltUrl, ex));
		}
	}

	/// <summary>
	/// A bad session whose code is not -10510 returns Success(BadValue) without any request.
	/// AuthAsync then reports the session's own error through its IsBad checks. The right-down list
	/// is sent only when the last reduce level's account equals UserName, ignoring case.
	/// </summary>
	private async Task<AuthResult<AuthPassportV1>> GetAuthPassportAsync(AuthSessionV1 authSession)
	{
		string requestUrl = AuthCenterUrl + "?reqtype=verify";
		try
		{
			if (authSession.IsBad && authSession.ErrorCode != -10510)
			{
				return AuthResult<AuthPassportV1>.Success(AuthPassportV1.BadValue);
			}
			RightDown rightDown = RightDownManager.Instance.LastReduceLevel;
			string value = ((rightDown != null && string.Equals(rightDown.Account, UserName, StringComparison.OrdinalIgnoreCase)) ? FormatRightDownList(rightDown) : string.Empty);
			LogHelper.Quote.LogInfo($"AuthCenter.GetAuthPassportAsync: reqtype=verify, user={Summarize(UserName)}, url={requestUrl}, sessionId={Summarize(authSession.SessionID)}, userId={Summarize(authSession.UserID)}, rightDownList={value}");
			string responseText = await CreateAuthCoreClient().GetAuthPassportResponseAsync(authSession, value);
			AuthPassportV1 authPassportV = AuthPassportV1.LoadFromAuthCenterResponse(responseText);
			if (authPassportV != null)
			{
				return AuthResult<AuthPassportV1>.Success(authPassportV);
			}
			return AuthResult<AuthPassportV1>.Failure("获取通行证失败，返回数据无法识别，请稍后重试。");
		}
		catch (Exception arg)
		{
			LogHelper.Quote.LogError($"AuthCenter.GetAuthPassportAsync: verify 请求失败。user={UserName}, exception={arg}");
			return AuthResult<AuthPassportV1>.Failure(DescribeNetworkFailure("", requestUrl, arg));
		}
	}

	/// <summary>
	/// Joins the right-down entries with commas and returns an empty string when the reduce info or
	/// its list is null or empty.
	/// </summary>
	private static string FormatRightDownList(RightDown? reduceInfo)
	{
		if (reduceInfo == null || reduceInfo.RightDownInfo == null || reduceInfo.RightDownInfo.Count == 0)
		{
			return string.Empty;
		}
		return string.Join(",", reduceInfo.RightDownInfo);
	}

	/// <summary>
	/// Never throws: an exception becomes a result with code -200 and a fixed message. A
	/// server-side failure is logged but returned unchanged.
	/// </summary>
	public async Task<GuestRegistrationResult> RegisterNewGuestUserAsync()
	{
		try
		{
			AuthGuestUser guestUser = await CreateAuthCoreClient().RegisterGuestUserAsync();
			GuestRegistrationResult guestRegistrationResult = new GuestRegistrationResult
			{
				ErrorCode = guestUser.ErrorCode,
				ErrorMessage = guestUser.ErrorMessage,
				Account = guestUser.Account,
				Password = guestUser.Password
			};
			if (!guestRegistrationResult.IsSuccess)
			{
				LogHelper.Quote.LogError($"AuthCenter.RegisterNewGuestUserAsync: 游客注册失败。code={guestRegistrationResult.ErrorCode}, message={guestRegistrationResult.ErrorMessage}");
			}
			return guestRegistrationResult;
		}
		catch (Exception ex)
		{
			LogHelper.Quote.LogError($"AuthCenter.RegisterNewGuestUserAsync: 游客注册请求失败。exception={ex}");
			return new GuestRegistrationResult
			{
				ErrorCode = RequestFailedErrorCode,
				ErrorMessage = GuestRegisterFailedMessage
			};
		}
	}

	private async Task<string> SendAuthCoreRequestAsync(AuthCoreHttpRequest request)
	{
		// Compares the request method to GET ignoring case. GET passes no response encoding, while
		// every other method posts the body with the request's own encoding. Both use the 4000 ms
		// timeout.
		string responseText = (string.Equals(request.Method, System.Net.Http.HttpMethod.Get.Method, StringComparison.OrdinalIgnoreCase) ? (await HttpHelper.GetStringAsync(request.Url, request.ContentType, AuthRequestTimeoutMilliseconds, null, null, request.Headers)) : (await HttpHelper.PostStringAsync(request.Url, request.Body, request.ContentType, AuthRequestTimeoutMilliseconds, request.RequestEncoding, null, request.Headers)));
		LogRawResponse(request.Name, request.Url, responseText);
		return responseText;
	}

	/// <summary>
	/// A new client is built for each call, so DevicePass, DeviceFingerprint and the other options
	/// are read fresh every time.
	/// </summary>
	private AuthCoreClient CreateAuthCoreClient()
	{
		return new AuthCoreClient(CreateAuthCoreOptions(), new AuthCoreHttpSender(SendAuthCoreRequestAsync));
	}

	private Dictionary<string, string> CreateSignHeaders(string url, System.Net.Http.HttpMethod method, string body)
	{
		return CreateAuthCoreClient().CreateSignHeaders(url, method, body);
	}

	/// <summary>
	/// The fingerprint library gets the auth host, the device key and a cache file path. It logs
	/// and reports exceptions through the quote logger.
	/// </summary>
	private static DeviceFingerprintOptions CreateFingerprintOptions()
	{
		return new DeviceFingerprintOptions
		{
			AuthHost = Kc9Router.GetAuthHost(),
			DeviceUKey = ResolveDeviceUKey(),
			CacheFilePath = GetFingerprintCacheFilePath(),
			GarvitiaBase64Encode = Kc9Router.GarvitiaBase64Encode,
			LogInfo = message => LogHelper.Quote.LogInfo(message),
			LogDebug = message => LogHelper.Quote.LogDebug(message),
			LogFatal = message => LogHelper.Quote.LogFatal(message),
			ReportException = (exception, message) => APMException.AddQuoteExceptionAndLocal(exception, message, "")
		};
	}

	/// <summary>
	/// Creating the directory here means the cache path is always writable-ready, even on first
	/// run.
	/// </summary>
	private static string GetFingerprintCacheFilePath()
	{
		string directory = Path.Combine(GetConfigDirectory(), "auth");
		Directory.CreateDirectory(directory);
		return Path.Combine(directory, "device-fingerprint.json");
	}

	/// <summary>
	/// On Windows the config folder sits under the app's base directory. On macOS it sits under
	/// Library/Application Support in the user profile. Elsewhere it is
	/// $XDG_CONFIG_HOME/GalvaRia/config, or ~/.config/GalvaRia/config when that variable is blank.
	/// </summary>
	private static string GetConfigDirectory()
	{
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
		{
			return Path.Combine(AppContext.BaseDirectory, "config");
		}
		if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", ConfigFolderName, "config");
		}
		string configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
		if (!string.IsNullOrWhiteSpace(configHome))
		{
			return Path.Combine(configHome, ConfigFolderName, "config");
		}
		return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", ConfigFolderName, "config");
	}

	/// <summary>
	/// Takes a snapshot of the current fingerprint values and of the fixed _crnd for one
	/// AuthCoreClient.
	/// </summary>
	private AuthCoreOptions CreateAuthCoreOptions()
	{
		return new AuthCoreOptions
		{
			AuthHost = Kc9Router.GetAuthHost(),
			AppId = Appid,
			AppSecret = GetAppSecret(),
			IsDataCenterAuthTest = ReadDataCenterAuthTestFlag(),
			ProductName = ProductName,
			AppVersion = ApplicationHelper.GetExeVersion(),
			Qsid = ClientQsidConfig.Qsid,
			Crnd = _crnd,
			Imei = AuthHelpers.GetImeiForAuth(),
			DevicePass = DeviceFingerprintManaged.Instance.DevicePass,
			DeviceFingerprint = DeviceFingerprintManaged.Instance.DeviceFingerprint,
			DeviceUKey = DeviceFingerprintManaged.Instance.DeviceUKey,
			GarvitiaBase64Encode = Kc9Router.GarvitiaBase64Encode
		};
	}

	private static string GetAppSecret()
	{
		return Kc9Router.GetAuthAppSecret(GetPlatformInfo().Platform);
	}

	private static string BuildAuthUrl(string scheme, string path)
	{
		return AuthCoreEndpoints.BuildUrl(scheme, Kc9Router.GetAuthHost(), path);
	}

	/// <summary>
	/// Only macOS gets its own platform info. Windows, Linux and any other OS all use the default
	/// app id, product name and secret.
	/// </summary>
	private static AuthPlatformInfo GetPlatformInfo()
	{
		if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
		{
			return AuthPlatformInfo.MacPlatform;
		}
		return AuthPlatformInfo.DefaultPlatform;
	}

	/// <summary>
	/// An empty device key is logged as an error but is still returned to the fingerprint options.
	/// </summary>
	private static string ResolveDeviceUKey()
	{
		string deviceUKey = Kc9Router.GetAuthDeviceUKey(GetPlatformInfo().Platform);
		if (string.IsNullOrWhiteSpace(deviceUKey))
		{
			LogHelper.Quote.LogError("AuthCenter.ResolveDeviceUKey is empty");
		}
		return deviceUKey;
	}

	/// <summary>
	/// Any exception while reading the test flag returns false, so a broken config never switches
	/// to the test environment.
	/// </summary>
	private static bool ReadDataCenterAuthTestFlag()
	{
		try
		{
			return AuthCenterEnvironmentConfig.IsTestEnvironmentEnabled();
		}
		catch (Exception ex)
		{
			LogHelper.Quote.LogError($"AuthCenter.ReadDataCenterAuthTestFlag failed: {ex}");
			return false;
		}
	}

	/// <summary>
	/// Success is defined only by Value being non-null, so Success(null) would count as a failure.
	/// UserMessage is never null.
	/// </summary>
	private sealed class AuthResult<T> where T : class
	{
		public T Value { get; }

		public string UserMessage { get; }

		public bool IsSuccess => Value != null;

		private AuthResult(T value, string userMessage)
		{
			Value = value;
			UserMessage = userMessage ?? string.Empty;
		}

		public static AuthResult<T> Success(T value)
		{
			return new AuthResult<T>(value, string.Empty);
		}

		public static AuthResult<T> Failure(string userMessage)
		{
			return new AuthResult<T>(null, userMessage);
		}
	}

	/// <summary>
	/// Pairs the platform name used in logs with the product name and the Kc9AuthPlatform that
	/// select the app id, secret and device key.
	/// </summary>
	private readonly record struct AuthPlatformInfo(string Name, string ProductName, Kc9AuthPlatform Platform)
	{
		public static readonly AuthPlatformInfo DefaultPlatform = new AuthPlatformInfo("Default", DefaultProductName, Kc9AuthPlatform.Default);

		public static readonly AuthPlatformInfo MacPlatform = new AuthPlatformInfo("macOS", MacProductName, Kc9AuthPlatform.MacOs);
	}
}
