/*
 * Classifies each navigation target into an action and builds the themed user agent. Decide first
 * denies relative URIs and URIs carrying user info. It then treats client.html protocol links as
 * caret-separated key=value commands that can map to a trusted page or a stock code. All other
 * URIs are split by host trust into allowed, popup, external or denied. UserAgent strips any
 * earlier theme suffix before appending the current one, so switching themes repeatedly never
 * stacks suffixes.
 */
using System.Text.RegularExpressions;
namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed record CommunityNavigation(CommunityNavigationAction Action, string? Target = null);

internal static partial class HostControlExternalSitePolicy {
    internal const int MaximumPopups = 1;
    internal const string BaseUserAgent = "Mozilla/5.0 (Macintosh; Intel Mac OS X 10_15_7) " +
        "AppleWebKit/605.1.15 (KHTML, like Gecko)";
    /// <summary>
    /// This matches exactly the suffix that UserAgent appends, so a user agent ending "hxtheme/0
    /// Garvitia_Gphone/…" gets "hxtheme/1" when dark instead of a second suffix.
    /// </summary>
    [GeneratedRegex(@" hxPC/yhb hxtheme/[01] Garvitia_Gphone/[^ ]*")]
    private static partial Regex ThemeUserAgentSuffix();
    [GeneratedRegex(@"(?:^|/)client\.html\?(.*)$", RegexOptions.Singleline)]
    private static partial Regex ClientProtocol();
    [GeneratedRegex("%5e", RegexOptions.IgnoreCase)]
    private static partial Regex EscapedSeparator();
    internal static string UserAgent(string? current, bool dark) =>
        ThemeUserAgentSuffix().Replace(current ?? BaseUserAgent, "").Trim() +
        " hxPC/yhb hxtheme/" + (dark ? "1" : "0") + " Garvitia_Gphone/10.88.05G";
    [GeneratedRegex(@"^[A-Za-z0-9]{1,12}$")]
    private static partial Regex StockCode();
    internal static CommunityNavigation Decide(Uri target, bool popup, bool newWindow) {
        if (!target.IsAbsoluteUri || target.UserInfo.Length != 0)
            return new(CommunityNavigationAction.Deny);
        // For a client scheme whose host is client.html, the string is rebuilt as
        // "client.html?query" so the regex can match it. Any other URI is matched on its original
        // text.
        string normalized = target.Scheme == "client" && target.IdnHost == "client.html"
            && target.AbsolutePath == "/"
            ? "client.html?" + target.Query.TrimStart('?') : target.OriginalString;
        Match protocol = ClientProtocol().Match(normalized);
        if (protocol.Success) {
            var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Encoded "%5e" separators are turned into carets before splitting. Keys are trimmed
            // and compared case-insensitively. The first duplicate wins, and parts with no "=" or
            // an empty key are dropped.
            foreach (string part in EscapedSeparator().Replace(protocol.Groups[1].Value, "^")
                         .Split('^', StringSplitOptions.RemoveEmptyEntries)) {
                int equal = part.IndexOf('=');
                if (equal > 0) query.TryAdd(part[..equal].Trim(), part[(equal + 1)..].Trim());
            }
            if (query.GetValueOrDefault("action") != "ymtz")
                return new(CommunityNavigationAction.Unsupported);
            // A url key takes precedence. If that URL is not trusted https, the result is
            // Unsupported even when a valid stockcode is present.
            if (query.TryGetValue("url", out string? portal)) {
                return Uri.TryCreate(portal, UriKind.Absolute, out Uri? uri)
                    && uri.Scheme == "https" && HostControlExternalSite.IsTrusted(uri)
                    ? new(popup ? CommunityNavigationAction.Popup : CommunityNavigationAction.SameWindow,
                        uri.AbsoluteUri)
                    : new(CommunityNavigationAction.Unsupported);
            }
            if (query.GetValueOrDefault("webid") == "2205" && query.TryGetValue("stockcode", out string? stock)
                && StockCode().IsMatch(stock))
                return new(CommunityNavigationAction.Stock, stock);
            return new(CommunityNavigationAction.Unsupported);
        }
        // Untrusted http(s) targets are handed off as External; any other untrusted scheme is
        // denied.
        if (!HostControlExternalSite.IsTrusted(target))
            return new(target.Scheme is "http" or "https" ? CommunityNavigationAction.External
                : CommunityNavigationAction.Deny, target.AbsoluteUri);
        // Trusted targets stay in place unless a new window was requested, which opens a popup
        // only when popups are enabled and otherwise reuses the current window.
        return new(newWindow ? popup ? CommunityNavigationAction.Popup : CommunityNavigationAction.SameWindow
            : CommunityNavigationAction.Allow, target.AbsoluteUri);
    }
}
