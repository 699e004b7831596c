/*
 * Decides whether an embedded browser may navigate to a URL, and sends rejected web links to an
 * external opener. Loose policies come from the public constructor and compare targets with the
 * origin or with caller callbacks. Strict policies come from the static factories and carry an
 * isCurrent callback; once it returns false, every navigation is refused. In the strict factories
 * that enable subframe control, subframes are judged by a public-HTTPS rule instead of the
 * main-frame rule.
 */
using System;
using GalvaRia.Util.Net;

namespace GalvaRia.CompositeControl;

#nullable enable

/// <summary>
/// First-class browser navigation and external-open policy.
/// </summary>
public sealed class GalvaRiaBrowserNavigationPolicy
{
    private readonly Uri _origin;
    private readonly Action<Uri> _openExternal;
    private readonly Func<Uri, bool>? _allow;
    private readonly Func<Uri, bool, bool>? _hostNavigation;
    private readonly bool _allowInlineDocuments;
    private readonly Func<bool>? _isCurrent;

    /// <summary>
    /// Instantiates the navigation policy.
    /// </summary>
    /// <param name="origin">The original absolute HTTP(S) host.</param>
    /// <param name="openExternal">External destination consumer.</param>
    /// <param name="allow">Optional custom navigation predicate.</param>
    /// <param name="hostNavigation">Resource calls authorizing host navigations.</param>
    /// <param name="allowInlineDocuments">Whether to authorize inline documents.</param>
    public GalvaRiaBrowserNavigationPolicy(Uri origin, Action<Uri> openExternal, Func<Uri, bool>? allow = null, Func<Uri, bool, bool>? hostNavigation = null, bool allowInlineDocuments = false)
    {
        ArgumentNullException.ThrowIfNull(origin);
        _openExternal = openExternal ?? throw new ArgumentNullException(nameof(openExternal));
        // Loose origins may be http or https but must not embed credentials such as
        // user:pass@host.
        if (!origin.IsAbsoluteUri || origin.Scheme is not ("http" or "https") || origin.UserInfo.Length > 0)
        {
            throw new ArgumentException("An absolute HTTP(S) origin is required.", nameof(origin));
        }

        _origin = origin;
        _allow = allow;
        _hostNavigation = hostNavigation;
        _allowInlineDocuments = allowInlineDocuments;
    }

    /// <summary>
    /// Only the factories call this constructor, and the isCurrent callback it stores is what makes
    /// IsStrict true.
    /// </summary>
    private GalvaRiaBrowserNavigationPolicy(
        Uri origin,
        Func<bool> isCurrent,
        bool publicNetwork = false,
        Func<Uri, bool>? allowMainFrame = null,
        bool authenticatedPublicSite = false)
    {
        ArgumentNullException.ThrowIfNull(origin);
        ArgumentNullException.ThrowIfNull(isCurrent);
        // Non-public policies need an https origin with a non-empty host and no trailing dot.
        // Public policies defer to PublicWebDestination, and authenticated sites also need https
        // on the default port.
        if ((publicNetwork
                ? !(authenticatedPublicSite ? AllowsPublicHttps(origin) : PublicWebDestination.Allows(origin))
                : !origin.IsAbsoluteUri || origin.Scheme != Uri.UriSchemeHttps || origin.UserInfo.Length > 0 ||
                  origin.IdnHost.Length == 0 || origin.IdnHost.EndsWith('.')))
        {
            throw new ArgumentException("The initial URL must satisfy the isolated navigation policy.", nameof(origin));
        }

        _origin = origin;
        _isCurrent = isCurrent;
        RequiresPublicNetwork = publicNetwork;
        AllowsPreparedCookies = authenticatedPublicSite;
        ControlsSubframes = authenticatedPublicSite;
        // When allowMainFrame is set it replaces the same-origin test in IsAllowed; when it is
        // null, IsAllowed matches scheme, host and port against the origin.
        _allow = allowMainFrame;
    }

    public static GalvaRiaBrowserNavigationPolicy CreateStrict(Uri origin, Func<bool> isCurrent)
    {
        return new GalvaRiaBrowserNavigationPolicy(origin, isCurrent);
    }

    public static GalvaRiaBrowserNavigationPolicy CreatePublicNetwork(Uri origin, Func<bool> isCurrent)
    {
        return new GalvaRiaBrowserNavigationPolicy(origin, isCurrent, true, PublicWebDestination.Allows);
    }

    public static GalvaRiaBrowserNavigationPolicy CreatePublicReader(
        Uri origin,
        Func<bool> isCurrent,
        Func<Uri, bool> allow)
    {
        // Reader targets must pass both the public-HTTPS rule and the caller's predicate.
        return new GalvaRiaBrowserNavigationPolicy(
            origin,
            isCurrent,
            true,
            target => AllowsPublicHttps(target) && allow(target),
            true);
    }

    public static GalvaRiaBrowserNavigationPolicy CreatePublicOriginWithSubframes(Uri origin, Func<bool> isCurrent)
    {
        // No main-frame predicate is given, so main-frame navigation stays same-origin while
        // subframes may load any public HTTPS page.
        return new GalvaRiaBrowserNavigationPolicy(origin, isCurrent, true, authenticatedPublicSite: true);
    }

    internal bool RequiresPublicNetwork { get; }

    internal bool AllowsPreparedCookies { get; }

    internal bool ControlsSubframes { get; }

    internal bool IsStrict => _isCurrent is not null;

    /// <summary>
    /// A policy without the callback is never current, but such policies are also not strict and
    /// never read this.
    /// </summary>
    internal bool IsCurrent => _isCurrent?.Invoke() == true;

    public bool IsAllowed(Uri target)
    {
        if (target.IsAbsoluteUri && target.UserInfo.Length == 0 && target.Scheme is "http" or "https")
        {
            return _allow?.Invoke(target) ?? target.Scheme == _origin.Scheme && target.IdnHost == _origin.IdnHost && target.Port == _origin.Port;
        }

        return false;
    }

    /// <summary>
    /// Authorizes a new navigation or sends the destination to the host.
    /// </summary>
    /// <param name="rawUrl">The destination received from native code.</param>
    /// <param name="newWindow">Whether it is a new-window request.</param>
    /// <returns><see langword="true"/> if the current surface may navigate.</returns>
    public bool AllowNavigation(string rawUrl, bool newWindow = false)
    {
        if (IsStrict)
        {
            return AllowsStrictNavigation(rawUrl, newWindow);
        }

        if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out Uri? target))
        {
            return false;
        }

        if (target.UserInfo.Length > 0)
        {
            return false;
        }

        // The srcdoc check comes before IsAllowed because IsAllowed rejects every scheme except
        // http and https.
        if (_allowInlineDocuments && !newWindow && target.AbsoluteUri == "about:srcdoc")
        {
            return true;
        }

        if (_hostNavigation is not null)
        {
            // When the host callback is present, both it and IsAllowed must agree, and rejected
            // targets are not opened externally.
            return _hostNavigation(target, newWindow) && IsAllowed(target);
        }

        if (IsAllowed(target))
        {
            return true;
        }

        // Only web links leave the surface. Other schemes, such as mailto, are simply refused.
        if (target.IsAbsoluteUri && target.Scheme is "http" or "https" && target.UserInfo.Length == 0)
        {
            _openExternal?.Invoke(target);
        }

        return false;
    }

    internal bool AllowsStrictNavigation(
        string rawUrl,
        bool newWindow = false,
        bool download = false,
        bool initializing = false,
        bool subframe = false)
    {
        // New windows and downloads are refused outright, as is any navigation once the policy is
        // no longer current.
        if (newWindow || download || !IsCurrent)
        {
            return false;
        }

        if (initializing || rawUrl == "about:blank")
        {
            // about:blank passes only during initialization or as a controlled subframe. During
            // initialization every other URL is refused.
            return rawUrl == "about:blank" && (initializing || (subframe && ControlsSubframes));
        }

        if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out Uri? target))
        {
            return false;
        }

        // Main frames, and subframes of policies without subframe control, use IsAllowed.
        // Controlled subframes may load any public https URL on the default port.
        return !subframe || !ControlsSubframes ? IsAllowed(target) : AllowsPublicHttps(target);
    }

    private static bool AllowsPublicHttps(Uri target)
    {
        return PublicWebDestination.Allows(target) && target.Scheme == Uri.UriSchemeHttps && target.IsDefaultPort;
    }
}
