/*
 * Receives diagnostic messages posted from a WebView page, rate-limits them and logs sanitized
 * text. Create returns an instance only when the flag is "1" and the package is a test package,
 * and otherwise returns null. Script reads the page-side script from an embedded resource. Receive
 * drops messages over 16 KiB, lets at most 30 through per 10-second window, and logs the formatted
 * text with a fixed prefix unless formatting returns null. The JSON helpers throw FormatException
 * when a field set, string length, number range or array size differs from what they expect.
 */
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed partial class SuperCodeWebViewDiagnostics
{
    internal const int MaximumMessageLength = 16 * 1024;
    internal const int MaximumLogLength = 4 * 1024;
    internal const string HandlerName = "galvariaPageDiagnostics";

    /// <summary>
    /// The first branch matches a credential-like key, optional punctuation and quote, then a colon
    /// or equals, and [\s\S]* carries the match to the end of the text. So once a key such as
    /// password= appears, everything after it is replaced. The second branch replaces a Bearer or
    /// Basic scheme together with its token. Each regex times out after 50 ms, and Sanitize catches
    /// that timeout.
    /// </summary>
    static readonly Regex Credentials = new(
        @"(?i)(?:authorization|proxy-authorization|set-cookie|cookie|[\w.-]*token|" +
        @"[\w.-]*secret|password|passwd|api[_-]?key|session[_-]?id|sess[_-]?tk|" +
        @"ticket|cuc)[@#!]*[""']?\s*[:=][\s\S]*|" +
        @"\b(?:Bearer|Basic)\s+[^\s,;""']+",
        RegexOptions.CultureInvariant,
        System.TimeSpan.FromMilliseconds(50));
    /// <summary>
    /// Keeps scheme, host and path in group 1 and replaces everything from the first ? or # up to
    /// whitespace, a quote or an angle bracket.
    /// </summary>
    static readonly Regex UrlParameters = new(
        "(?i)(https?://[^\\s?#\"'<>]+)[?#][^\\s\"'<>]*",
        RegexOptions.CultureInvariant,
        System.TimeSpan.FromMilliseconds(50));
    /// <summary>
    /// Replaces the user-info part between a scheme (or //) and @, while keeping the scheme.
    /// </summary>
    static readonly Regex UrlUserInfo = new(
        @"(?i)([a-z][a-z0-9+.-]*://|//)[^\s/\?#""'<>]*@",
        RegexOptions.CultureInvariant,
        System.TimeSpan.FromMilliseconds(50));

    readonly System.Action<string> _log;
    readonly System.Threading.Lock _sync = new();
    int _count;
    /// <summary>
    /// Start of the current fixed rate-limit window, shared with _count under _sync.
    /// </summary>
    long _windowStart = System.Diagnostics.Stopwatch.GetTimestamp();

    SuperCodeWebViewDiagnostics(System.Action<string> log) => _log = log;

    internal static SuperCodeWebViewDiagnostics Create(string flag, bool isTestPackage,
        System.Action<string> log) =>
        flag == "1" && isTestPackage ? new(log) : null;

    internal string Script
    {
        get
        {
            using var stream = typeof(SuperCodeWebViewDiagnostics).Assembly.GetManifestResourceStream(
                "GalvaRia.FenvoTix.Desktop.AI.SuperCodeWebViewDiagnostics.js")
                ?? throw new System.InvalidOperationException(
                    "Missing static WebView diagnostic script.");
            using var reader = new System.IO.StreamReader(stream);
            return reader.ReadToEnd();
        }
    }

    internal void Receive(string message)
    {
        if (message.Length > MaximumMessageLength) return;
        string text;
        using (_sync.EnterScope())
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            // Fixed window: the first message arriving 10 or more seconds after the window start
            // resets the count. Messages 31 and later within a window are dropped.
            if (System.Diagnostics.Stopwatch.GetElapsedTime(_windowStart, now).TotalSeconds >= 10)
            {
                _windowStart = now;
                _count = 0;
            }
            if (++_count > 30) return;
        }
        // Formatting runs outside the lock, so only the counter update is serialized.
        text = Format(message);
        if (text != null) _log("SuperCode.WebViewDiag: " + text);
    }

    internal static string Sanitize(string text, int limit = 2048)
    {
        // Text over 8 KiB is replaced before any regex work, which keeps the regex timeouts from
        // being reached on huge input.
        if (text.Length > 8 * 1024) return "[oversized text omitted]";
        try
        {
            // Unescape runs first so escaped characters are decoded before redaction. An invalid
            // escape raises an ArgumentException, which the catch below turns into a placeholder.
            text = System.Text.RegularExpressions.Regex.Unescape(text);
            text = UrlUserInfo.Replace(text, "$1[REDACTED]@");
            text = UrlParameters.Replace(text, "$1?[REDACTED]");
            text = Credentials.Replace(text, "[credentials redacted]");
            // Control characters become spaces so each entry stays on one log line.
            text = new string(text.Select(ch => char.IsControl(ch) ? ' ' : ch).ToArray());
            // With the default limit, 3000 characters become the first 2048 followed by an
            // ellipsis.
            return text.Length <= limit ? text : text[..limit] + "…";
        }
        catch (System.Exception ex) when (
            ex is System.ArgumentException or RegexMatchTimeoutException)
        {
            return "[unsafe text omitted]";
        }
    }

    static object Target(JsonElement element)
    {
        // The element must have exactly these four properties.
        Fields(element, "tagName", "placeholder", "readOnly", "disabled");
        string tag = String(element, "tagName", 24);
        // DOM tag names are bounded ASCII names; browsers may normalize their case.
        if (tag.Any(ch => !char.IsAsciiLetterOrDigit(ch) && ch != '-'))
            throw new System.FormatException();
        return new
        {
            TagName = tag,
            Placeholder = Sanitize(String(element, "placeholder", 256), 128),
            ReadOnly = Boolean(element, "readOnly"),
            Disabled = Boolean(element, "disabled")
        };
    }

    static void Fields(JsonElement element, params string[] names)
    {
        // Requires exactly the named properties. An extra or repeated name fails Remove and
        // throws, and a missing name leaves the set non-empty.
        var expected = new System.Collections.Generic.HashSet<string>(names,
            System.StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
            if (!expected.Remove(property.Name)) throw new System.FormatException();
        if (expected.Count != 0) throw new System.FormatException();
    }

    static string String(JsonElement element, string name, int maximum)
    {
        // A JSON null gives null and is rejected here; a non-string value makes GetString throw.
        string value = element.GetProperty(name).GetString()
            ?? throw new System.FormatException();
        if (value.Length > maximum) throw new System.FormatException();
        return value;
    }

    static bool Boolean(JsonElement element, string name) =>
        element.GetProperty(name).GetBoolean();

    static int Integer(JsonElement element, string name, int maximum)
    {
        int value = element.GetProperty(name).GetInt32();
        // The accepted range is 0 to maximum, inclusive of both ends.
        if (value < 0 || value > maximum) throw new System.FormatException();
        return value;
    }

    static object[] Array(JsonElement root, string name,
        System.Func<JsonElement, object> convert)
    {
        var array = root.GetProperty(name);
        // Arrays with more than 32 elements are rejected before any element is converted; the rest
        // are converted eagerly into a new array.
        if (array.GetArrayLength() > 32) throw new System.FormatException();
        return [.. array.EnumerateArray().Select(convert)];
    }
}
