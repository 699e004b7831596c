/*
 * Checks the shape of JSON control requests for external-site surfaces and returns false instead
 * of throwing on bad input. Validate handles the built-in forum site and the billing site, and
 * ValidatePlugin handles plugin-registered sites, including a reconcile request that sends the
 * whole list of plugin sites. Both accept only the "main" surface and pass
 * HostControlProtocol.Only a fixed set of property names for each action. MatchesPluginReceipt
 * then compares a handler's result with a request that has already passed ValidatePlugin. It reads
 * properties with GetProperty, which throws when a property is absent.
 */
namespace GalvaRia.Ai.Runtime;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

public sealed record HostControlExternalSiteResult(bool Ok, bool Visible);
public sealed record HostControlPluginExternalSiteReconcileResult(
    bool Ok,
    long RegistrationVersion,
    int ActiveCount);

public static class HostControlExternalSiteContract
{
    public const string Request = "external-site.request";
    public const string PluginRequest = "external-site.plugin";
    public const string Site = "community-forum";
    /// <summary>
    /// Bounds x and y may range from minus this value to plus this value, while width and height
    /// range from zero to this value.
    /// </summary>
    public const double MaxCoordinate = 100000;
    private const int MaxPluginSites = 32;
    private const int MaxUrlLength = 2048;

    public static bool Validate(JsonElement p)
    {
        if (p.ValueKind != JsonValueKind.Object || !HostControlProtocol.String(p, "surfaceId", out var view) || view != "main" || !HostControlProtocol.String(p, "site", out var site) || !HostControlProtocol.String(p, "action", out var action)) return false;
        // Billing accepts only the usage and recharge actions, with no fields beyond the three
        // base ones.
        if (site == "billing")
            return (action is "usage" or "recharge") && Fields();
        if (site != Site) return false;
        // For example, {"surfaceId":"main","site":"community-forum","action":"theme","dark":true}
        // passes, while "dark":1 fails because dark must be a JSON boolean.
        return action switch { "show" or "bounds" => Fields("bounds") && p.TryGetProperty("bounds", out var bounds) && ValidBounds(bounds), "hide" or "reload" or "user-center" => Fields(), "theme" => Fields("dark") && p.TryGetProperty("dark", out var dark) && dark.ValueKind is JsonValueKind.True or JsonValueKind.False, _ => false };
        // Builds the names list for HostControlProtocol.Only from the three base names plus any
        // action-specific extras.
        bool Fields(params string[] extra) => HostControlProtocol.Only(p, ["surfaceId", "site", "action", .. extra]);
    }

    internal static bool ValidatePlugin(JsonElement p)
    {
        if (!HostControlProtocol.String(p, "surfaceId", out var view) || view != "main" ||
            !HostControlProtocol.String(p, "action", out var action)) return false;
        // Reconcile carries no top-level site or registrationId, so it is checked before those
        // fields are required.
        if (action == "reconcile") return ValidateReconcile(p);
        if (!HostControlProtocol.String(p, "site", out var site) || !ValidPluginSite(site) ||
            !HostControlProtocol.String(p, "registrationId", out var registration) ||
            !RegistrationIdPattern.IsMatch(registration)) return false;
        return action switch
        {
            "show" or "bounds" => HostControlProtocol.Only(
                    p, ["surfaceId", "action", "site", "registrationId", "bounds"]) &&
                p.TryGetProperty("bounds", out var bounds) && ValidBounds(bounds),
            "hide" or "reload" => HostControlProtocol.Only(
                p, ["surfaceId", "action", "site", "registrationId"]),
            "theme" => HostControlProtocol.Only(
                    p, ["surfaceId", "action", "site", "registrationId", "dark"]) &&
                p.TryGetProperty("dark", out var dark) &&
                dark.ValueKind is JsonValueKind.True or JsonValueKind.False,
            _ => false
        };
    }

    private static bool ValidateReconcile(JsonElement p)
    {
        // The version must be an integer from 1 to 9007199254740991, and sites may hold at most 32
        // entries. An empty array passes, since the loop then has nothing to reject.
        if (!HostControlProtocol.Only(p, ["surfaceId", "action", "registrationVersion", "sites"]) ||
            !HostControlProtocol.Integer(p, "registrationVersion", out var version) ||
            version is < 1 or > 9007199254740991 || !p.TryGetProperty("sites", out var sites) ||
            sites.ValueKind != JsonValueKind.Array || sites.GetArrayLength() > MaxPluginSites) return false;
        // These sets make each site and each registrationId unique within one reconcile.
        // Comparison is ordinal, so registration ids "A1" and "a1" count as different.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var registrations = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in sites.EnumerateArray())
        {
            // Each entry must have exactly the four listed properties. Owner must be 1–128 chars
            // without "..", in the form name or @name/name using lowercase letters, digits, '.',
            // '_' and '-'.
            if (item.ValueKind != JsonValueKind.Object ||
                !HostControlProtocol.Only(item, ["owner", "site", "registrationId", "url"]) ||
                !HostControlProtocol.String(item, "owner", out var owner) || owner.Length is < 1 or > 128 ||
                owner.Contains("..", StringComparison.Ordinal) || !OwnerPattern.IsMatch(owner) ||
                !HostControlProtocol.String(item, "site", out var site) || !ValidPluginSite(site) ||
                !ids.Add(site) || !HostControlProtocol.String(item, "registrationId", out var registration) ||
                !RegistrationIdPattern.IsMatch(registration) || !registrations.Add(registration) ||
                !HostControlProtocol.String(item, "url", out var url) || !ValidPluginUrl(url)) return false;
        }
        return true;
    }

    /// <summary>
    /// Plugins cannot claim the billing or built-in site names.
    /// </summary>
    private static bool ValidPluginSite(string site) =>
        site is not ("billing" or Site) && SitePattern.IsMatch(site);

    private static bool ValidPluginUrl(string url)
    {
        // The URL must be 1–2048 chars and contain no backslash, BOM, control or whitespace char.
        // It must also parse as an absolute https URI with no user info.
        if (url is not { Length: > 0 and <= MaxUrlLength } || url.Any(ch => ch == '\\' || ch == '\uFEFF' ||
                char.IsControl(ch) || char.IsWhiteSpace(ch)) ||
            !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps ||
            uri.UserInfo.Length > 0) return false;
        string host;
        // IdnMapping converts a Unicode host to its ASCII form and throws ArgumentException for
        // labels it cannot encode, which gives false.
        try { host = new IdnMapping().GetAscii(uri.Host); }
        catch (ArgumentException) { return false; }
        // The ASCII host can be longer than the Unicode one, so the length is recomputed with it.
        // The host must equal a listed suffix or end in "." plus a suffix, so "a.portal.example"
        // passes and "xportal.example" fails.
        return !host.EndsWith('.') &&
            uri.AbsoluteUri.Length - uri.Host.Length + host.Length <= MaxUrlLength &&
            TrustedHostSuffixes.Any(suffix => host.Equals(suffix, StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith('.' + suffix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Example: a reconcile with registrationVersion 7 and three sites matches only a result of
    /// (true, 7, 3). Any other action accepts any HostControlExternalSiteResult with Ok true.
    /// </summary>
    internal static bool MatchesPluginReceipt(JsonElement request, object? payload)
    {
        if (request.GetProperty("action").GetString() != "reconcile")
            return payload is HostControlExternalSiteResult { Ok: true };
        return payload is HostControlPluginExternalSiteReconcileResult
        {
            Ok: true
        } result && result.RegistrationVersion ==
            request.GetProperty("registrationVersion").GetInt64() &&
            result.ActiveCount == request.GetProperty("sites").GetArrayLength();
    }

    private static bool ValidBounds(JsonElement p)
    {
        // Each value must be a finite JSON number within the inclusive range.
        bool Number(string key, double min, double max) => p.TryGetProperty(key, out var n) &&
            n.ValueKind == JsonValueKind.Number && n.TryGetDouble(out var value) &&
            double.IsFinite(value) && value >= min && value <= max;
        // Zoom is optional, but if it is present it must lie between 0.1 and 10.
        return p.ValueKind == JsonValueKind.Object &&
            HostControlProtocol.Only(p, ["x", "y", "width", "height", "zoom"]) &&
            Number("x", -MaxCoordinate, MaxCoordinate) && Number("y", -MaxCoordinate, MaxCoordinate) &&
            Number("width", 0, MaxCoordinate) && Number("height", 0, MaxCoordinate) &&
            (!p.TryGetProperty("zoom", out _) || Number("zoom", .1, 10));
    }

    private static readonly string[] TrustedHostSuffixes = ["portal.example", "static-assets.example", "partner-sites.example"];
    /// <summary>
    /// The \A and \z anchors match the whole string with no trailing newline allowed.
    /// NonBacktracking keeps matching time linear in the input length.
    /// </summary>
    private static readonly Regex OwnerPattern = new(
        @"\A(?:@[a-z0-9][a-z0-9._-]*/)?[a-z0-9][a-z0-9._-]*\z",
        RegexOptions.NonBacktracking);
    /// <summary>
    /// A site is 1–80 chars, starting with a lowercase letter, followed by lowercase letters,
    /// digits or '-'.
    /// </summary>
    private static readonly Regex SitePattern = new(
        @"\A[a-z][a-z0-9-]{0,79}\z", RegexOptions.NonBacktracking);
    /// <summary>
    /// A registration id is 1–64 chars, starting with a letter or digit.
    /// </summary>
    private static readonly Regex RegistrationIdPattern = new(
        @"\A[A-Za-z0-9][A-Za-z0-9._-]{0,63}\z", RegexOptions.NonBacktracking);
}
