/*
 * Rewrites the domain in a URL to a mirror domain, using a mapping fetched from a remote JSON
 * configuration, and offers both string and native-pointer entry points. AcquireHostConfiguration
 * builds a query URL and fetches the response through a replaceable HTTP invoker using fixed
 * 8192-byte unmanaged buffers. It parses the JSON into an immutable DomainConfig and swaps it into
 * the shared _domainConfig under ConfigLock; every failure path resets that field to the empty
 * config. GetOverrideURL reads a snapshot of the config only while overriding is enabled, takes
 * the first regex domain match and applies the first matching exact or wildcard entry.
 * Pointer-returning calls hand out tracked ANSI buffers that the caller releases with
 * FreeReturnedData. Each stage keeps its latest outcome in a diagnostic string.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace Jalsavan.DomainResolver;

/// <summary>
/// 域名解析组件，用于实现域名解析功能，将原始域名转化为镜像域名，以便客户端更新使用
/// </summary>
public static class JalnoMex
{
	#region AcquireHostConfiguration
	/// <summary>
	/// Sent as the sdk_version query parameter of every configuration request.
	/// </summary>
	private const string SdkVersion = "1.0.0";
	private const string ConfigureApiUrl = "https://config.example/dns/v1/interface";
	/// <summary>
	/// Size both of the unmanaged response buffer and of the limit passed to the invoker; a body of
	/// exactly this many bytes fills it with no terminator, which ReadNullTerminatedUtf8String
	/// tolerates.
	/// </summary>
	private const int ResponseBufferLength = 8192;
	private static readonly object ConfigLock = new();
	/// <summary>
	/// Used as a set of pointers handed out by CreateBufferCopy; the byte value is always 0 and
	/// unused.
	/// </summary>
	private static readonly Dictionary<IntPtr, byte> ReturnedBuffers = new();
	private static readonly object ReturnedBuffersLock = new();
	#endregion

	#region HttpGetInvoker
	/// <summary>
	/// Starts as DefaultHttpGet and is swapped by RegisterOverrideHttpSenderFunction; it is read
	/// and written with Volatile so a request uses one whole delegate.
	/// </summary>
	private static HttpGetInvoker _httpGetInvoker = DefaultHttpGet;

	private static class SharedHttpClient
	{
		/// <summary>
		/// Created once and shared by every DefaultHttpGet call.
		/// </summary>
		public static readonly HttpClient Instance = CreateHttpClient();

		private static HttpClient CreateHttpClient()
		{
			// With redirects off, a 3xx response's body is returned as-is, since DefaultHttpGet
			// only records the status code and does not check it.
			var handler = new SocketsHttpHandler
			{
				AllowAutoRedirect = false,
				ConnectTimeout = TimeSpan.FromSeconds(10),
			};

			return new HttpClient(handler)
			{
				Timeout = TimeSpan.FromSeconds(30),
			};
		}
	}
	#endregion

	#region GetOverrideURL
	/// <summary>
	/// 头部域名使用正则匹配
	/// </summary>
	private static readonly Regex DomainRegex = new(@"\b((?=[a-z0-9-]{1,63}\.)(xn--)?[a-z0-9]+(-[a-z0-9]+)*\.)+[a-z]{2,63}\b", RegexOptions.Compiled | RegexOptions.CultureInvariant);
	#endregion

	#region DomainConfig
	/// <summary>
	/// Immutable and replaced whole, so a reader that takes one Volatile.Read snapshot sees a
	/// consistent status and entry list.
	/// </summary>
	private sealed class DomainConfig
	{
		/// <summary>
		/// Has no replacement entries, so GetOverrideURLCore finds no match and returns the URL
		/// unchanged.
		/// </summary>
		public static readonly DomainConfig Empty = new(0, string.Empty, string.Empty, 0, string.Empty, Array.Empty<ReplacementConfig>());
		public DomainConfig(int statusCode, string statusMsg, string traceId, int ttl, string md5, IReadOnlyList<ReplacementConfig> replacementConfigs)
		{
			StatusCode = statusCode;
			StatusMsg = statusMsg;
			TraceId = traceId;
			Ttl = ttl;
			MD5 = md5;
			ReplacementConfigs = replacementConfigs;
		}

		public int StatusCode { get; }
		public string StatusMsg { get; }
		public string TraceId { get; }
		public int Ttl { get; }
		public string MD5 { get; }
		public IReadOnlyList<ReplacementConfig> ReplacementConfigs { get; }

		/// <summary>
		/// Compares only the entry lists, element by element through record value equality.
		/// Example: a new response with the same entries but a different ttl or md5 counts as
		/// equal, so the older object stays in place.
		/// </summary>
		public bool EqualsByReplacementConfigs(DomainConfig other)
		{
			if (ReferenceEquals(this, other))
			{
				return true;
			}

			return ReplacementConfigs.SequenceEqual(other.ReplacementConfigs);
		}
	}

	/// <summary>
	/// The numeric values matter, because parsing sorts entries by them and puts Exact (0) before
	/// Wildcards (1).
	/// </summary>
	private enum MatchType
	{
		Exact = 0,
		Wildcards = 1
	}

	/// <summary>
	/// Being a record gives the value equality that SequenceEqual depends on.
	/// </summary>
	private sealed record ReplacementConfig(string Master, string Mirror, MatchType MatchType);
	private static DomainConfig _domainConfig = DomainConfig.Empty;
	#endregion

	#region Override State
	/// <summary>
	/// Kept as an int so Volatile can read and write it; overriding starts disabled.
	/// </summary>
	private static int _hostOverrideEnabledState = (int)HostOverrideEnabledState.Disabled;
	#endregion

	#region Diagnostics
	private static string _lastAcquireDiagnostic = "not-run";
	private static string _lastOverrideDiagnostic = "not-run";
	private static string _lastTransportDiagnostic = "not-run";
	#endregion

	#region Public Interface

	public static void SetHostOverrideEnabledState(HostOverrideEnabledState hostOverrideEnabledState)
	{
		Volatile.Write(ref _hostOverrideEnabledState, (int)hostOverrideEnabledState);
	}

	public static HostOverrideEnabledState GetHostOverrideEnabledState()
	{
		return (HostOverrideEnabledState)Volatile.Read(ref _hostOverrideEnabledState);
	}

	public static string GetLastAcquireDiagnostic()
	{
		return Volatile.Read(ref _lastAcquireDiagnostic) ?? string.Empty;
	}

	public static string GetLastOverrideDiagnostic()
	{
		return Volatile.Read(ref _lastOverrideDiagnostic) ?? string.Empty;
	}

	public static string GetLastTransportDiagnostic()
	{
		return Volatile.Read(ref _lastTransportDiagnostic) ?? string.Empty;
	}

	/// <summary>
	/// Null appId or appVersion returns Error here before the string overload runs, so the current
	/// config is left as it is; a zero userId becomes null and is later sent as "nouser".
	/// </summary>
	public static AcquireHostConfigurationResult AcquireHostConfiguration(IntPtr appId, IntPtr appVersion, IntPtr userId)
	{
		if (appId == IntPtr.Zero || appVersion == IntPtr.Zero)
		{
			return AcquireHostConfigurationResult.Error;
		}

		try
		{
			var appIdString = Marshal.PtrToStringAnsi(appId);
			var appVersionString = Marshal.PtrToStringAnsi(appVersion);
			var userIdString = userId == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(userId);
			return AcquireHostConfiguration(appIdString, appVersionString, userIdString);
		}
		catch
		{
			return AcquireHostConfigurationResult.Error;
		}
	}

	public static AcquireHostConfigurationResult AcquireHostConfiguration(string? appId, string? appVersion, string? userId)
	{
		if (appId == null || appVersion == null)
		{
			// 对外运行态必须始终保持安全替换集合，任何错误分支都不能把旧配置留在运行中。
			ResetConfigToSafeFallback();
			SetLastAcquireDiagnostic($"result={AcquireHostConfigurationResult.Error};reason=null-args;appIdNull={appId == null};appVersionNull={appVersion == null}");
			return AcquireHostConfigurationResult.Error;
		}

		try
		{
			// 查询用户 ID 为空时，使用指定的默认值
			var userIdString = string.IsNullOrEmpty(userId) ? "nouser" : userId;
			// 生成查询 URL
			var url = $"{ConfigureApiUrl}?appid={appId}&app_version={appVersion}&userid={userIdString}&sdk_version={SdkVersion}&traceid={RandomNumberString(32)}";
			string response;

			try
			{
				// 查询配置接口
				if (!TryGetResponse(url, out response!))
				{
					// HTTP 发送失败说明本次刷新失败，回退到安全状态，避免沿用旧替换集合。
					ResetConfigToSafeFallback();
					SetLastAcquireDiagnostic($"result={AcquireHostConfigurationResult.Error};reason=http-get-failed;requestUrl={url};transport={GetLastTransportDiagnostic()};configReset=true");
					return AcquireHostConfigurationResult.Error;
				}
			}
			catch
			{
				// 底层取数抛异常同样视为本次刷新失败，统一收束为安全状态。
				ResetConfigToSafeFallback();
				SetLastAcquireDiagnostic($"result={AcquireHostConfigurationResult.Error};reason=http-get-exception;requestUrl={url};transport={GetLastTransportDiagnostic()};configReset=true");
				return AcquireHostConfigurationResult.Error;
			}

			// 解析配置文件
			var configParsed = TryParseDomainConfigFile(response, out var domainConfig, out var parseError);
			if (!configParsed)
			{
				// 解析失败时同样清空运行替换集合，避免残留上一份可用配置继续参与替换。
				ResetConfigToSafeFallback();
				// After the reset, _domainConfig and domainConfig are the same Empty object, so
				// the comparison below succeeds by reference and a failed parse is reported as
				// NothingChanged with parsed=false and configReset=true.
				domainConfig = DomainConfig.Empty;
			}

			AcquireHostConfigurationResult result;
			// The lock makes the compare and the swap one step relative to
			// ResetConfigToSafeFallback, so two refreshes cannot both see the old list.
			lock (ConfigLock)
			{
				if (_domainConfig.EqualsByReplacementConfigs(domainConfig))
				{
					result = AcquireHostConfigurationResult.NothingChanged;
				}
				else
				{
					_domainConfig = domainConfig;
					result = AcquireHostConfigurationResult.Updated;
				}
			}

			SetLastAcquireDiagnostic($"result={result};parsed={configParsed};responseLength={response.Length};requestUrl={url};transport={GetLastTransportDiagnostic()};{BuildConfigSummary(domainConfig)};parseError={parseError};configReset={!configParsed}");
			return result;
		}
		catch
		{
			// 极端异常分支仍需兜底清空，确保启用替换时不会沿用旧运行态。
			ResetConfigToSafeFallback();
			SetLastAcquireDiagnostic($"result={AcquireHostConfigurationResult.Error};reason=unexpected-exception;configReset=true");
			return AcquireHostConfigurationResult.Error;
		}
	}

	/// <summary>
	/// Any non-zero input gets a new tracked buffer back, even when nothing was replaced; an empty
	/// result from the string overload falls back to the source text.
	/// </summary>
	public static IntPtr GetOverrideURL(IntPtr originalURL)
	{
		if (originalURL == IntPtr.Zero)
		{
			return IntPtr.Zero;
		}

		var sourceString = string.Empty;
		try
		{
			sourceString = Marshal.PtrToStringAnsi(originalURL) ?? string.Empty;
			var overrideURL = GetOverrideURL(sourceString);
			return CreateBufferCopy(string.IsNullOrEmpty(overrideURL) ? sourceString : overrideURL);
		}
		catch
		{
			// If marshaling the input threw, sourceString is still empty, so an empty string is
			// copied.
			return CreateBufferCopy(sourceString);
		}
	}

	/// <summary>
	/// Null or empty input is returned as an empty string without touching the config.
	/// </summary>
	public static string GetOverrideURL(string sourceUrl)
	{
		if (string.IsNullOrEmpty(sourceUrl))
		{
			SetLastOverrideDiagnostic("result=original;reason=empty-input");
			return sourceUrl ?? string.Empty;
		}

		try
		{
			// 核心替换路径只返回原值或替换后的值，最外层异常兜底原值也不改变这一约束。
			var overrideURL = GetOverrideURLCore(sourceUrl, out var diagnostic);
			SetLastOverrideDiagnostic(diagnostic);
			return overrideURL;
		}
		catch (Exception ex)
		{
			// 替换过程中抛异常时只能安全返回原 URL，并保留一条带异常名的诊断记录。
			SetLastOverrideDiagnostic($"result=original;reason=exception;sourceUrl={sourceUrl};exception={ex.GetType().Name}:{ex.Message}");
			return sourceUrl;
		}
	}

	private static string GetOverrideURLCore(string sourceUrl, out string diagnostic)
	{
		if (GetHostOverrideEnabledState() == HostOverrideEnabledState.Disabled)
		{
			// 默认关闭或统一 API 被禁用时，始终保持原始 URL，不读取替换集合参与改写。
			diagnostic = $"result=original;reason=disabled;sourceUrl={sourceUrl}";
			return sourceUrl;
		}

		// 使用正则匹配新的域名
		var match = DomainRegex.Match(sourceUrl);
		var sourceDomain = match.Success ? match.Value : string.Empty;
		// One snapshot is used for the whole loop, so a concurrent refresh cannot mix two configs
		// within one call.
		var domainConfig = Volatile.Read(ref _domainConfig);
		if (sourceDomain.Length == 0)
		{
			diagnostic = $"result=original;reason=no-domain;sourceUrl={sourceUrl};{BuildConfigSummary(domainConfig)}";
			return sourceUrl;
		}

		// 逐条替换
		foreach (var replacementConfig in domainConfig.ReplacementConfigs)
		{
			if (replacementConfig.MatchType == MatchType.Exact)
			{
				// 如果域名和映射表中域名的配置相同，执行替换操作
				if (string.Equals(sourceDomain, replacementConfig.Master, StringComparison.OrdinalIgnoreCase))
				{
					// The matched domain text came from the URL itself, so this ordinal search
					// finds it even though the master comparison above ignores case.
					var replacedUrl = ReplaceFirst(sourceUrl, sourceDomain, replacementConfig.Mirror);
					diagnostic = $"result=replaced;reason=exact-match;sourceDomain={sourceDomain};master={replacementConfig.Master};mirror={replacementConfig.Mirror};overrideUrl={replacedUrl};{BuildConfigSummary(domainConfig)}";
					return replacedUrl;
				}
				continue;
			}

			if (replacementConfig.MatchType == MatchType.Wildcards)
			{
				var normalizedSourceDomain = sourceDomain.ToLowerInvariant();
				var normalizedMaster = replacementConfig.Master.ToLowerInvariant();
				// 通配替换不能命中自身精确域名，只能继续尝试后续替换项或回退原值。
				if (normalizedSourceDomain != normalizedMaster && normalizedSourceDomain.EndsWith("." + normalizedMaster, StringComparison.Ordinal))
				{
					// 通配替换只执行首个匹配到的子域名替换。
					var replacedUrl = ReplaceFirst(sourceUrl, replacementConfig.Master, replacementConfig.Mirror);
					diagnostic = $"result=replaced;reason=wildcard-match;sourceDomain={sourceDomain};master={replacementConfig.Master};mirror={replacementConfig.Mirror};overrideUrl={replacedUrl};{BuildConfigSummary(domainConfig)}";
					return replacedUrl;
				}
			}
		}

		diagnostic = $"result=original;reason=no-match;sourceDomain={sourceDomain};sourceUrl={sourceUrl};{BuildConfigSummary(domainConfig)}";
		return sourceUrl;
	}
	#endregion

	#region FreeReturnedData

	/// <summary>
	/// Only pointers recorded by CreateBufferCopy are freed; unknown or already freed pointers are
	/// ignored, so a second call on the same pointer does nothing.
	/// </summary>
	public static void FreeReturnedData(IntPtr data)
	{
		if (data == IntPtr.Zero)
		{
			return;
		}

		var released = false;
		lock (ReturnedBuffersLock)
		{
			released = ReturnedBuffers.Remove(data);
		}

		if (released)
		{
			// Freed outside the lock; removing the entry first ensures only one caller reaches
			// this line for a given pointer.
			Marshal.FreeHGlobal(data);
		}
	}
	#endregion

	#region RegisterOverrideHttpSenderFunction

	/// <summary>
	/// Passing null restores DefaultHttpGet.
	/// </summary>
	public static void RegisterOverrideHttpSenderFunction(HttpGetInvoker httpGetInvoker)
	{
		// 接收 HTTPClient Get 方法
		var newInvoker = httpGetInvoker ?? DefaultHttpGet;
		Volatile.Write(ref _httpGetInvoker, newInvoker);
	}
	#endregion

	#region GetFileContent
	/// <summary>
	/// The invoker writes into a zeroed unmanaged buffer, and both buffers are freed in finally on
	/// every path. Exceptions are recorded and rethrown to AcquireHostConfiguration, which catches
	/// them.
	/// </summary>
	private static bool TryGetResponse(string url, out string response)
	{
		response = string.Empty;
		var httpGetInvoker = Volatile.Read(ref _httpGetInvoker);
		IntPtr urlBuffer = IntPtr.Zero;
		IntPtr responseBuffer = IntPtr.Zero;
		try
		{
			urlBuffer = Marshal.StringToHGlobalAnsi(url);
			// The length excludes the terminator written by StringToHGlobalAnsi.
			var urlLength = StringLengthAnsi(urlBuffer);
			responseBuffer = Marshal.AllocHGlobal(ResponseBufferLength);
			// Zeroing guarantees a terminator after any output shorter than the buffer, whichever
			// invoker is registered.
			ZeroMemory(responseBuffer, ResponseBufferLength);
			if (!httpGetInvoker(urlBuffer, urlLength, responseBuffer, ResponseBufferLength))
			{
				SetLastTransportDiagnostic($"result=error;reason=invoker-returned-false;requestUrl={url}");
				return false;
			}

			response = ReadNullTerminatedUtf8String(responseBuffer, ResponseBufferLength);
			SetLastTransportDiagnostic($"result=ok;requestUrl={url};responseLength={response.Length}");
			return true;
		}
		catch (Exception ex)
		{
			SetLastTransportDiagnostic($"result=error;reason=exception;requestUrl={url};exception={ex.GetType().Name}:{ex.Message}");
			throw;
		}
		finally
		{
			if (urlBuffer != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(urlBuffer);
			}
			if (responseBuffer != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(responseBuffer);
			}
		}
	}

	/// <summary>
	/// Blocks the calling thread on the shared HttpClient and copies the raw body bytes into the
	/// caller's buffer.
	/// </summary>
	private static bool DefaultHttpGet(IntPtr url, int urlLength, IntPtr response, int responseLength)
	{
		if (url == IntPtr.Zero || response == IntPtr.Zero || urlLength < 0 || responseLength < 0)
		{
			SetLastTransportDiagnostic("result=error;reason=invalid-http-get-args");
			return false;
		}

		var requestUrl = string.Empty;
		try
		{
			// Reads exactly urlLength bytes, so the caller's length, not a terminator, bounds the
			// URL.
			requestUrl = Marshal.PtrToStringAnsi(url, urlLength) ?? string.Empty;
			if (string.IsNullOrEmpty(requestUrl))
			{
				SetLastTransportDiagnostic("result=error;reason=empty-request-url");
				return false;
			}

			using var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
			using var httpResponse = SharedHttpClient.Instance.SendAsync(request, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false).GetAwaiter().GetResult();
			var responseBytes = httpResponse.Content.ReadAsByteArrayAsync().ConfigureAwait(false).GetAwaiter().GetResult();
			// A body longer than the buffer fails rather than being cut short; a body of equal
			// length fits but has no terminator.
			if (responseLength < responseBytes.Length)
			{
				SetLastTransportDiagnostic($"result=error;reason=response-buffer-too-small;requestUrl={requestUrl};responseLength={responseBytes.Length};bufferLength={responseLength}");
				return false;
			}

			ZeroMemory(response, responseLength);
			Marshal.Copy(responseBytes, 0, response, responseBytes.Length);
			SetLastTransportDiagnostic($"result=ok;requestUrl={requestUrl};statusCode={(int)httpResponse.StatusCode};responseLength={responseBytes.Length}");
			return true;
		}
		catch (Exception ex)
		{
			SetLastTransportDiagnostic($"result=error;requestUrl={requestUrl};exception={ex.GetType().Name}:{ex.Message}");
			return false;
		}
	}

	/// <summary>
	/// Each named property is required: a missing property, wrong type or invalid JSON throws and
	/// is caught, and the method returns false.
	/// </summary>
	private static bool TryParseDomainConfigFile(string fileContent, out DomainConfig domainConfig, out string parseError)
	{
		domainConfig = DomainConfig.Empty;
		parseError = "none";
		try
		{
			using var document = JsonDocument.Parse(fileContent);
			var root = document.RootElement;
			var statusCode = root.GetProperty("status_code").GetInt32();
			var statusMsg = root.GetProperty("status_msg").GetString() ?? string.Empty;

			var data = root.GetProperty("data");
			var traceId = data.GetProperty("traceid").GetString() ?? string.Empty;
			var ttl = data.GetProperty("ttl").GetInt32();
			var md5 = data.GetProperty("md5").GetString() ?? string.Empty;

			var domainList = data.GetProperty("domain_list");
			var replacementConfigs = new List<ReplacementConfig>();
			foreach (var item in domainList.EnumerateArray())
			{
				var master = item.GetProperty("master").GetString() ?? string.Empty;
				var mirror = item.GetProperty("mirror").GetString() ?? string.Empty;
				var typeText = item.GetProperty("type").GetString() ?? string.Empty;
				// Any type text other than "wildcard", including a misspelling, becomes an exact
				// entry.
				var matchType = typeText switch
				{
					"exact" => MatchType.Exact,
					"wildcard" => MatchType.Wildcards,
					_ => MatchType.Exact
				};

				replacementConfigs.Add(new ReplacementConfig(master, mirror, matchType));
			}

			// List.Sort is not stable, so entries of the same type may not keep their JSON order.
			replacementConfigs.Sort(static (left, right) => left.MatchType.CompareTo(right.MatchType));
			domainConfig = new DomainConfig(statusCode, statusMsg, traceId, ttl, md5, replacementConfigs.ToArray());
			return true;
		}
		catch (Exception ex)
		{
			parseError = $"{ex.GetType().Name}:{ex.Message}";
			return false;
		}
	}

	private static IntPtr CreateBufferCopy(string sourceString)
	{
		if (sourceString == null)
		{
			return IntPtr.Zero;
		}

		var buffer = Marshal.StringToHGlobalAnsi(sourceString);
		lock (ReturnedBuffersLock)
		{
			// Recorded so that FreeReturnedData will accept and free this pointer.
			ReturnedBuffers[buffer] = 0;
		}

		return buffer;
	}
	/// <summary>
	/// Ordinal and case-sensitive. Example: ("a.x.com/a.x.com", "a.x.com", "b.y") gives
	/// "b.y/a.x.com"; if oldValue is absent, the source is returned unchanged.
	/// </summary>
	private static string ReplaceFirst(string sourceString, string oldValue, string newValue)
	{
		var oldIndex = sourceString.IndexOf(oldValue, StringComparison.Ordinal);
		if (oldIndex < 0)
		{
			return sourceString;
		}

		// 只替换首个命中片段，其余字符保持原位，避免重写整段 URL。
		return string.Concat(
			sourceString.AsSpan(0, oldIndex),
			newValue.AsSpan(),
			sourceString.AsSpan(oldIndex + oldValue.Length));
	}

	private static string RandomNumberString(int stringLength)
	{
		// Up to 256 characters live on the stack; longer requests use a heap array.
		Span<char> chars = stringLength <= 256 ? stackalloc char[stringLength] : new char[stringLength];
		for (var i = 0; i < chars.Length; i++)
		{
			chars[i] = (char)('0' + Random.Shared.Next(0, 10));
		}

		return new string(chars);
	}

	/// <summary>
	/// Copies the whole buffer, then decodes up to the first zero byte, or the full length if there
	/// is none.
	/// </summary>
	private static string ReadNullTerminatedUtf8String(IntPtr buffer, int bufferLength)
	{
		var rawBuffer = new byte[bufferLength];
		Marshal.Copy(buffer, rawBuffer, 0, rawBuffer.Length);
		var nullIndex = Array.IndexOf(rawBuffer, (byte)0);
		if (nullIndex < 0)
		{
			nullIndex = rawBuffer.Length;
		}

		return Encoding.UTF8.GetString(rawBuffer, 0, nullIndex);
	}

	private static void ZeroMemory(IntPtr buffer, int length)
	{
		for (var i = 0; i < length; i++)
		{
			Marshal.WriteByte(buffer, i, 0);
		}
	}

	/// <summary>
	/// Counts bytes up to the first zero, so the buffer must be terminated.
	/// </summary>
	private static int StringLengthAnsi(IntPtr buffer)
	{
		var length = 0;
		while (Marshal.ReadByte(buffer, length) != 0)
		{
			length++;
		}

		return length;
	}
	#endregion

	#region Diagnostics

	/// <summary>
	/// The diagnostic setters are last-write-wins with no lock, so concurrent calls can overwrite
	/// each other's records.
	/// </summary>
	private static void SetLastAcquireDiagnostic(string diagnostic)
	{
		Volatile.Write(ref _lastAcquireDiagnostic, diagnostic);
	}

	private static void SetLastOverrideDiagnostic(string diagnostic)
	{
		Volatile.Write(ref _lastOverrideDiagnostic, diagnostic);
	}

	private static void SetLastTransportDiagnostic(string diagnostic)
	{
		Volatile.Write(ref _lastTransportDiagnostic, diagnostic);
	}

	#endregion

	#region ConfigStateEnforcement

	/// <summary>
	/// Taken under ConfigLock so it cannot interleave with the compare-and-swap in
	/// AcquireHostConfiguration.
	/// </summary>
	private static void ResetConfigToSafeFallback()
	{
		lock (ConfigLock)
		{
			_domainConfig = DomainConfig.Empty;
		}
	}

	/// <summary>
	/// Builds the key=value summary appended to acquire and override diagnostics, counting exact
	/// and wildcard entries separately.
	/// </summary>
	private static string BuildConfigSummary(DomainConfig domainConfig)
	{
		var exactCount = domainConfig.ReplacementConfigs.Count(static config => config.MatchType == MatchType.Exact);
		var wildcardCount = domainConfig.ReplacementConfigs.Count(static config => config.MatchType == MatchType.Wildcards);
		return $"statusCode={domainConfig.StatusCode};statusMsg={domainConfig.StatusMsg};traceId={domainConfig.TraceId};ttl={domainConfig.Ttl};md5={domainConfig.MD5};domainCount={domainConfig.ReplacementConfigs.Count};exactCount={exactCount};wildcardCount={wildcardCount}";
	}

	#endregion
}
