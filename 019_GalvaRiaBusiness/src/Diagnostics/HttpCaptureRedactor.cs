/*
 * Masks secrets in captured HTTP traffic before it is logged: header values, URL user info and
 * query parameters, and request or response bodies. Key names are judged by IsSensitive, a
 * case-insensitive substring test against a fixed word list. Url, Form and Headers all pass values
 * through Text. Text masks a body that parses as a JSON object or array through the JsonNode tree
 * in MaskNode. It then runs regex passes for bearer credentials, JSON-like pairs, key=value text
 * and XML elements, and finally parses and masks once more.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GalvaRia.Util;

namespace GalvaRia.Business.Diagnostics;

/// <summary>Redacts sensitive header/URL values and JSON request/response bodies.</summary>
internal static class HttpCaptureRedactor
{
	private const string Hidden = "***";
	/// <summary>
	/// Time limit for each regex call. Going over it throws RegexMatchTimeoutException, and Text
	/// turns that into a fixed placeholder.
	/// </summary>
	private static readonly TimeSpan RegexBudget = TimeSpan.FromMilliseconds(100);
	private const string KeyPattern =
		"[\\w.-]*(?:token|password|secret|credential|authorization|cookie|apikey|api_key|pwd|pword|pin|authcode|communicatepwd|bankpassword|fundpassword|account|investorid|session|passport|signvalid|license|idcard|phone|mobile|email)[\\w.-]*";

	/// <summary>
	/// Hyphens and underscores are removed first, and the test ignores case. So "X-Auth-Token"
	/// becomes "XAuthToken" and matches on "token". Any key that merely contains a listed word
	/// counts as sensitive.
	/// </summary>
	internal static bool IsSensitive(string key) =>
		Regex.IsMatch(key.Replace("-", "").Replace("_", ""), KeyPattern,
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexBudget);

	/// <summary>
	/// Null gives an empty string. A string that is not an absolute URI only goes through Text. For
	/// an absolute URI, the user name, password and fragment are dropped, and Form masks query
	/// values before Text runs.
	/// </summary>
	internal static string Url(string? value)
	{
		if (value is null)
			return "";
		if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri))
			return Text(value);
		var builder = new UriBuilder(uri) { UserName = "", Password = "", Fragment = "", Query = Form(uri.Query.TrimStart('?')) };
		return Text(builder.Uri.AbsoluteUri);
	}

	/// <summary>
	/// Each &amp;-separated pair whose percent-decoded name is sensitive gets its value masked,
	/// keeping the raw name: "user=a&amp;token=xyz" gives "user=a&amp;token=***". A part with no
	/// '=' counts as a name, so a bare "token" becomes "token=***".
	/// </summary>
	internal static string Form(string text) =>
		string.Join("&", text.Split('&').Select(part =>
		{
			int split = part.IndexOf('=');
			string name = split < 0 ? part : part[..split];
			bool sensitive = IsSensitive(Uri.UnescapeDataString(name));
			return sensitive ? name + "=***" : part;
		}));

	internal static string Headers(HttpHeaders headers, HttpHeaders? contentHeaders = null)
	{
		var builder = new StringBuilder();
		foreach (var header in headers.Concat(contentHeaders ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>()))
		{
			// Output stops after 8192 characters with a marker line. The whole result is also cut
			// to 8192.
			if (builder.Length >= 8192)
			{
				builder.AppendLine("[请求/响应头已截断]");
				break;
			}
			// Non-sensitive values still go through Text, so a credential such as "Bearer x"
			// inside a value is masked.
			string value = IsSensitive(header.Key) ? Hidden : Text(string.Join(", ", header.Value).TruncateTo(8192));
			builder.Append(header.Key).Append(": ").AppendLine(value);
		}
		return builder.ToString().TruncateTo(8192);
	}

	/// <summary>
	/// A body that is wholly a JSON object or array is masked node by node. If nothing changed, the
	/// original text and its formatting are kept.
	/// </summary>
	internal static string Text(string? value)
	{
		try
		{
			var container = ParseContainer(value ?? "");
			bool masked = container is not null && MaskNode(container);
			if (masked)
				value = container!.ToJsonString();
			if (container is null)
			{
				// This pass runs only when the text did not parse as a container, such as
				// truncated JSON. At the first sensitive key whose value opens with { or [,
				// everything from that value onward is replaced by "***".
				foreach (Match match in Regex.Matches(value ?? "",
					"(\"(?<key>(?:\\\\.|[^\"\\\\])*)\"\\s*:\\s*)[\\{\\[]",
					RegexOptions.CultureInvariant, RegexBudget))
				{
					// Wrapping the key in a one-property object lets JsonHelper undo JSON escapes
					// before IsSensitive sees it.
					string key = JsonHelper.ParseObject("{\"" + match.Groups["key"].Value + "\":null}")?.First().Key ?? "";
					if (!IsSensitive(key))
						continue;
					value = value![..match.Index] + match.Groups[1].Value + "\"***\"";
					break;
				}
			}
			string text = Regex.Replace(value ?? "", "(?i)\\b(?:Bearer|Basic)\\s+[^\\s,\"<&]+", "Bearer ***",
				RegexOptions.CultureInvariant, RegexBudget);
			// Masks scalar values of sensitive quoted keys, including a string cut off at the end
			// of the text.
			text = Regex.Replace(
				text,
				"(\"(?<key>(?:\\\\.|[^\"\\\\])*)\"\\s*:\\s*)" +
				"(?:\"(?:\\\\.|[^\"\\\\])*(?:\\\\)?(?:\"|$)|-?\\d+(?:\\.\\d+)?|true|false|null)",
				match =>
				{
					string key = JsonHelper.ParseObject("{\"" + match.Groups["key"].Value + "\":null}")?.First().Key ?? "";
					return IsSensitive(key) ? match.Groups[1].Value + "\"***\"" : match.Value;
				}, RegexOptions.CultureInvariant, RegexBudget);
			// Catches sensitive quoted keys whose value is not valid JSON. It masks up to the next
			// comma, brace, bracket or line break.
			text = Regex.Replace(
				text,
				"(?i)(\"[\\w.-]*(?:token|password|secret|credential|authorization|cookie|apikey|api_key|pwd|pword|pin|authcode|communicatepwd|bankpassword|fundpassword|account|investorid|session|passport|signvalid|license|idcard|phone|mobile|email)[\\w.-]*\"\\s*:\\s*)" +
				"(?:\"(?:\\\\.|[^\"\\\\])*(?:\\\\)?(?:\"|$)|[^,}\\]\\r\\n]+)", "$1\"***\"",
				RegexOptions.CultureInvariant, RegexBudget);
			// Covers unquoted key=value and key: value text such as form bodies.
			text = Regex.Replace(
				text,
				"(?i)(\\b[\\w.-]*(?:token|password|secret|credential|authorization|cookie|apikey|api_key|pwd|pword|pin|authcode|communicatepwd|bankpassword|fundpassword|account|investorid|session|passport|signvalid|license|idcard|phone|mobile|email)[\\w.-]*\\b\\s*[=:]\\s*)" +
				"(?:\"[^\"]*(?:\"|$)|'[^']*(?:'|$)|[^&\\s<>]+)", "$1***",
				RegexOptions.CultureInvariant, RegexBudget);
			// Masks element content for sensitive tag names up to the matching closing tag, or to
			// the end of the text when there is none.
			text = Regex.Replace(
				text,
				"(?is)(<([\\w.-]*(?:token|password|secret|credential|authorization|cookie|apikey|api_key|pwd|pword|pin|authcode|communicatepwd|bankpassword|fundpassword|account|investorid|session|passport|signvalid|license|idcard|phone|mobile|email)[\\w.-]*)(?:\\s[^>]*)?>).*?(</\\2>|$)",
				"$1***$3", RegexOptions.CultureInvariant, RegexBudget);
			// The earlier passes can leave text that parses as a container, so the tree masking
			// runs again.
			var parsed = ParseContainer(text);
			if (parsed is not null && MaskNode(parsed))
				text = parsed.ToJsonString();
			return text;
		}
		catch (RegexMatchTimeoutException)
		{
			return "[正文脱敏失败，已隐藏]";
		}
	}

	/// <summary>
	/// Replaces every sensitive property's value, of any type, with "***" and recurses into other
	/// objects and arrays. It returns true only when something changed; a value already "***" does
	/// not count. Properties are copied first because the object is modified inside the loop.
	/// </summary>
	private static bool MaskNode(JsonNode node)
	{
		bool masked = false;
		if (node is JsonObject obj)
		{
			foreach (var property in obj.ToArray())
			{
				if (IsSensitive(property.Key))
				{
					if (property.Value?.ToString() != Hidden)
					{
						obj[property.Key] = Hidden;
						masked = true;
					}
				}
				else if (property.Value is not null)
					masked |= MaskNode(property.Value);
			}
		}
		else if (node is JsonArray array)
		{
			foreach (var item in array)
			{
				if (item is not null)
					masked |= MaskNode(item);
			}
		}
		return masked;
	}

	/// <summary>
	/// Masks first, then indents the result if it is a JSON object or array.
	/// </summary>
	internal static string Format(string text)
	{
		string masked = Text(text);
		return ParseContainer(masked)?.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) ?? masked;
	}

	/// <summary>
	/// The trimmed text must have at least two characters and start and end with matching [ ] or {
	/// } before JsonHelper is called.
	/// </summary>
	private static JsonNode? ParseContainer(string value)
	{
		var span = value.AsSpan().Trim();
		if (span.Length < 2)
			return null;
		char first = span[0], last = span[^1];
		return first == '[' && last == ']' ? JsonHelper.ParseArray(value) :
			first == '{' && last == '}' ? JsonHelper.ParseObject(value) : null;
	}

	private static string TruncateTo(this string value, int limit) =>
		value.Length <= limit ? value : value[..limit];
}
