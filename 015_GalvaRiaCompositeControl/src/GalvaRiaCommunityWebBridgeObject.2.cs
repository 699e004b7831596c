/*
 * Exposes community-page commands to JavaScript in an embedded web view, as a named bridge object
 * built on GalvaRiaWebBridgeObjectBase. The base class is given a host list, a table that maps
 * command names to async handlers, and a theme script to inject. Each handler reads its arguments
 * from the request's JSON parameters, acts through GalvaRiaCommunityManager, the browser service,
 * the selection dispatcher or the logger, and returns a result object to the page. Handlers that
 * touch windows or controls move onto the UI thread through RunOnUiThreadAsync; the rest complete
 * synchronously with Task.FromResult. The class keeps no instance state, and its only shared data
 * are two static read-only lookup sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using GalvaRia.CompositeControl.Community;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl;

/// <summary>
/// Sealed and stateless: every handler and helper is static, so one instance or many behave the
/// same.
/// </summary>
internal sealed class GalvaRiaCommunityWebBridgeObject : GalvaRiaWebBridgeObjectBase
{
    /// <summary>
    /// Returned to the base class as AllowedRootHosts. Lookups ignore case, so "Quotes.Example"
    /// matches the same entry. The first entry is also the host that NormalizeCommunityPopupUrl
    /// moves loopback URLs onto.
    /// </summary>
    private static readonly HashSet<string> AllowedHostsList = new(StringComparer.OrdinalIgnoreCase)
    {
        "pages.quotes.example",
        "quotes.example",
    };

    /// <summary>
    /// Built once at type initialization and read by both checkPeriodSupported and
    /// jumpDrawLineProgramme; it holds the period id strings the page may send, compared without
    /// case.
    /// </summary>
    private static readonly HashSet<string> SupportedDrawLinePeriods = CreateSupportedDrawLinePeriods();

    public override string Name => "Community";

    protected override IReadOnlyCollection<string> AllowedRootHosts => AllowedHostsList;

    protected override bool IsLegacyProtocolEnabled => false;

    /// <summary>
    /// Each command is registered twice, under an "external." and a "Util." prefix, so pages using
    /// either namespace reach the same handler; the guest-register command is also listed under
    /// both the "Regiser" and "Register" spellings. Because this is an iterator, a fresh sequence
    /// of pairs is produced each time the base class enumerates it. Handlers that ignore the
    /// request or context are adapted with discard lambdas, and those that already match the
    /// delegate signature are passed as method groups.
    /// </summary>
    protected override IEnumerable<KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>>? ExtraHandlers
    {
        get
        {
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "external.showCommunityWindow",
                (request, context) => HandleShowCommunityWindowAsync(request, context));

            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "external.closePostWindowRightNow",
                (_, _) => HandleClosePostWindowAsync());

            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "external.showReLoginWindow",
                (request, context) => HandleShowReLoginAsync(request, context));

            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "external.ReLoginAndShowSmsLogin",
                (request, context) => HandleSmsReLoginAsync(request, context));

            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "external.showGuestRegiserDlg",
                (request, context) => HandleShowGuestRegisterAsync(request, context));

            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "external.showGuestRegisterDlg",
                (request, context) => HandleShowGuestRegisterAsync(request, context));

            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "external.openBindMobilePhoneNumberUrl",
                (_, _) => HandleOpenBindMobileAsync());

            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "external.getBindMobile",
                (_, _) => HandleGetBindMobileAsync());

            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.showCommunityWindow",
                (request, context) => HandleShowCommunityWindowAsync(request, context));

            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.closePostWindowRightNow",
                (_, _) => HandleClosePostWindowAsync());

            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.showReLoginWindow",
                (request, context) => HandleShowReLoginAsync(request, context));

            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.ReLoginAndShowSmsLogin",
                (request, context) => HandleSmsReLoginAsync(request, context));

            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.showGuestRegiserDlg",
                (request, context) => HandleShowGuestRegisterAsync(request, context));

            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.showGuestRegisterDlg",
                (request, context) => HandleShowGuestRegisterAsync(request, context));

            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.openBindMobilePhoneNumberUrl",
                (_, _) => HandleOpenBindMobileAsync());

            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.getBindMobile",
                (_, _) => HandleGetBindMobileAsync());

            // The skin name is computed on every call, so a theme switch after page load shows up
            // on the next request.
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.getSkinName",
                (_, _) => Task.FromResult<object?>(GetCommunitySkinName()));

            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "external.getSkinName",
                (_, _) => Task.FromResult<object?>(GetCommunitySkinName()));

            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.getDrawLineConfigInfo",
                HandleGetDrawLineConfigInfoAsync);

            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "external.getDrawLineConfigInfo",
                HandleGetDrawLineConfigInfoAsync);

            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.getInnerVersion",
                HandleGetInnerVersionAsync);

            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "external.getInnerVersion",
                HandleGetInnerVersionAsync);

            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.checkPeriodSupported",
                HandleCheckPeriodSupportedAsync);

            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "external.checkPeriodSupported",
                HandleCheckPeriodSupportedAsync);

            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.updateShareDrawLineData",
                HandleUpdateShareDrawLineDataAsync);

            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "external.updateShareDrawLineData",
                HandleUpdateShareDrawLineDataAsync);

            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.jumpDrawLineProgramme",
                HandleJumpDrawLineProgrammeAsync);

            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "external.jumpDrawLineProgramme",
                HandleJumpDrawLineProgrammeAsync);
        }
    }

    /// <summary>
    /// Picks "white" or "dark" from the current theme and pairs it with the matching skin name. The
    /// three delays of 0, 300 and 1200 ms are passed to the manager's script builder along with
    /// applyStyle.
    /// </summary>
    protected override string? BuildRuntimeAugmentationScript()
    {
        return GalvaRiaCommunityManager.BuildThemeRuntimeRepairScript(
            IsCurrentLightTheme() ? "white" : "dark",
            GetCommunitySkinName(),
            applyStyle: true,
            delaysMs: [0, 300, 1200]);
    }

    private static string GetCommunitySkinName()
    {
        // Returns one of two fixed labels, chosen only by whether the active theme counts as
        // light. The same label feeds getSkinName and the runtime script, which keeps the two in
        // step.
        return IsCurrentLightTheme() ? "白色风格" : "核新风格";
    }

    private static bool IsCurrentLightTheme()
    {
        return ThemeNameIds.IsLightTheme(ThemeManager.Current.CurrentThemeId);
    }

    /// <summary>
    /// Parses the title, URL and window type from whatever shape the page sent. It then resolves
    /// the URL against the page's own address, rewriting it where needed, and asks the manager to
    /// show the window. The owner is passed only when it is a GalvaRiaBrowserView; otherwise null
    /// is passed. It returns true whenever no exception escapes, because nothing here checks
    /// whether the window opened.
    /// </summary>
    private static Task<object?> HandleShowCommunityWindowAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        var (title, rawUrl, rawWindowType) = ExtractShowArgs(request.Parameters);
        var normalizedUrl = NormalizeCommunityPopupUrl(rawUrl, context.CurrentUrl);
        var windowType = GalvaRiaCommunityWindowTypeParser.Parse(rawWindowType);
        // Both the raw and the normalized URL are logged, so any rewrite can be compared with what
        // the page asked for.
        LogHelper.Quote.LogInfo(
            $"GalvaRiaCommunityBridge.showCommunityWindow: type={windowType}, title={title}, url={rawUrl}, normalizedUrl={normalizedUrl}");

        GalvaRiaCommunityManager.Instance.ShowCommunity(
            context.Owner as GalvaRiaBrowserView,
            title,
            normalizedUrl,
            windowType);

        return Task.FromResult<object?>(true);
    }

    /// <summary>
    /// Takes no arguments and returns true once the manager call returns.
    /// </summary>
    private static Task<object?> HandleClosePostWindowAsync()
    {
        GalvaRiaCommunityManager.Instance.HidePostWindow();
        return Task.FromResult<object?>(true);
    }

    private static Task<object?> HandleShowReLoginAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        // Only the first string parameter is used, as the dialog body; its format is left to the
        // manager.
        var body = ReadFirstString(request.Parameters);
        LogHelper.Quote.LogInfo($"GalvaRiaCommunityBridge.showReLoginWindow: body={body}");
        GalvaRiaCommunityManager.Instance.ShowReLoginDialog(context.Owner as GalvaRiaBrowserView, body);
        return Task.FromResult<object?>(true);
    }

    private static Task<object?> HandleSmsReLoginAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        // Reads its arguments the same way as showReLoginWindow, but opens the SMS re-login
        // dialog.
        var body = ReadFirstString(request.Parameters);
        LogHelper.Quote.LogInfo($"GalvaRiaCommunityBridge.ReLoginAndShowSmsLogin: body={body}");
        GalvaRiaCommunityManager.Instance.ShowSmsReLoginDialog(context.Owner as GalvaRiaBrowserView, body);
        return Task.FromResult<object?>(true);
    }

    private static Task<object?> HandleShowGuestRegisterAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        // The whole body runs on the UI thread because it looks up the top-level window and opens
        // a browser window. Any exception inside is logged and turned into a false result rather
        // than a faulted task.
        return RunOnUiThreadAsync<object?>(() =>
        {
            try
            {
                var options = GalvaRiaRegisterPageUrlHelper.CreateCommunityRegisterOptions("GalvaRiaCommunityBridge");
                // An empty register URL yields false before any window is touched.
                if (string.IsNullOrWhiteSpace(options.Url))
                {
                    LogHelper.Quote.LogWarn("GalvaRiaCommunityBridge.showGuestRegisterDlg: empty register url.");
                    return false;
                }

                // The owner is null when the web view is not hosted in a Window. The browser still
                // opens, only without an owner, and ownerSet in the log records which case
                // happened.
                var owner = TopLevel.GetTopLevel(context.WebView) as Window;
                LogHelper.Quote.LogInfo(
                    $"GalvaRiaCommunityBridge.showGuestRegisterDlg: url={GalvaRiaWebLogSanitizer.SafeUrl(options.Url)}, ownerSet={owner != null}");
                GalvaRiaBrowserService.Open(owner, options);
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"GalvaRiaCommunityBridge.showGuestRegisterDlg: failed, error={ex}");
                return false;
            }
        });
    }

    /// <summary>
    /// Runs synchronously on the calling thread and hands the resolved endpoint to ExplorerHelper
    /// rather than to an in-app browser window. Failures return false and log only the exception
    /// message.
    /// </summary>
    private static Task<object?> HandleOpenBindMobileAsync()
    {
        try
        {
            var url = HttpEndpoints.Resolve(UrlType.URL_BIND_MOBILE);
            if (string.IsNullOrWhiteSpace(url))
            {
                LogHelper.Quote.LogWarn("GalvaRiaCommunityBridge.openBindMobilePhoneNumberUrl: empty url.");
                return Task.FromResult<object?>(false);
            }

            LogHelper.Quote.LogInfo($"GalvaRiaCommunityBridge.openBindMobilePhoneNumberUrl: url={url}");
            ExplorerHelper.OpenUrl(url);
            return Task.FromResult<object?>(true);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"GalvaRiaCommunityBridge.openBindMobilePhoneNumberUrl: failed, error={ex.Message}");
            return Task.FromResult<object?>(false);
        }
    }

    private static Task<object?> HandleGetBindMobileAsync()
    {
        // The page is told a phone is bound exactly when the account is not a guest; no phone
        // number is read.
        var isBindMobile = !IsGuestAccount();
        LogHelper.Quote.LogInfo($"GalvaRiaCommunityBridge.getBindMobile: isBindMobile={isBindMobile}");
        return Task.FromResult<object?>(isBindMobile);
    }

    private static Task<object?> HandleGetDrawLineConfigInfoAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        // The request source string comes only from the executable version; the request parameters
        // are not read.
        var requestSource = ClientProductIdentity.FormatVersionedSource(GetSafeExeVersion());
        LogHelper.Quote.LogInfo($"GalvaRiaCommunityBridge.getDrawLineConfigInfo: requestSource={requestSource}, url={GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl)}");
        return Task.FromResult<object?>(new { RequestSource = requestSource });
    }

    private static Task<object?> HandleGetInnerVersionAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        var version = GetSafeExeVersion();
        LogHelper.Quote.LogInfo($"GalvaRiaCommunityBridge.getInnerVersion: version={version}, url={GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl)}");
        return Task.FromResult<object?>(new { Version = version });
    }

    private static Task<object?> HandleCheckPeriodSupportedAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        // Whitespace around the value is trimmed before the lookup, so " 8192 " matches the "8192"
        // entry. An empty period is not in the set and yields false.
        var period = ReadString(request.Parameters, "period").Trim();
        var supported = SupportedDrawLinePeriods.Contains(period);
        LogHelper.Quote.LogInfo($"GalvaRiaCommunityBridge.checkPeriodSupported: period={period}, supportPeriod={supported}, url={GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl)}");
        return Task.FromResult<object?>(new { SupportPeriod = supported });
    }

    /// <summary>
    /// Reads the five identifiers only to log them at warning level; the reply is an object with
    /// success set to false in every case.
    /// </summary>
    private static Task<object?> HandleUpdateShareDrawLineDataAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        var marketId = ReadString(request.Parameters, "marketId");
        var stockCode = ReadString(request.Parameters, "stockCode");
        var period = ReadString(request.Parameters, "period");
        var oldShareId = ReadString(request.Parameters, "oldShareId");
        var newShareId = ReadString(request.Parameters, "newShareId");
        LogHelper.Quote.LogWarn($"GalvaRiaCommunityBridge.updateShareDrawLineData: unsupported in Avalonia yet, market={marketId}, stockCode={stockCode}, period={period}, oldShareId={oldShareId}, newShareId={newShareId}, url={GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl)}");
        return Task.FromResult<object?>(new { success = false });
    }

    /// <summary>
    /// Builds a security from marketId and stockCode and throws if that security is null or bad. It
    /// also throws if no ISecuritySelectionDispatcher is registered. The dispatch runs on the UI
    /// thread with the bridge's owner as its origin. The period parameter never affects the
    /// dispatch; it only decides whether the outcome is logged as a warning with its support status
    /// or as plain info.
    /// </summary>
    private static async Task<object?> HandleJumpDrawLineProgrammeAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        var marketId = ReadString(request.Parameters, "marketId");
        var stockCode = ReadString(request.Parameters, "stockCode");
        var period = ReadString(request.Parameters, "period");
        var targetSecurity = new Security(marketId, stockCode);
        if (Security.IsNullOrBad(targetSecurity))
        {
            throw new InvalidOperationException("画线社区跳转目标无效。");
        }

        var dispatcher = ServiceLocator.TryGetService<ISecuritySelectionDispatcher>();
        if (dispatcher == null)
        {
            throw new InvalidOperationException("当前客户端未注册合约联动分发器。");
        }

        // The dispatcher's result comes back boxed as object?. A null result becomes false through
        // the null-coalescing operator before the cast, so the cast never meets null.
        var dispatched = (bool)(await RunOnUiThreadAsync<object?>(() =>
            dispatcher.Dispatch(
                context.Owner,
                targetSecurity,
                SecuritySelectionScopeKind.QuotePageSync,
                SecuritySelectionSource.CommunityDrawLineJump)) ?? false);

        if (!string.IsNullOrWhiteSpace(period))
        {
            LogHelper.Quote.LogWarn(
                $"GalvaRiaCommunityBridge.jumpDrawLineProgramme: dispatched={dispatched}, security={targetSecurity}, period={period}, supportPeriod={SupportedDrawLinePeriods.Contains(period.Trim())}, managerWindowImplemented=false");
        }
        else
        {
            LogHelper.Quote.LogInfo(
                $"GalvaRiaCommunityBridge.jumpDrawLineProgramme: dispatched={dispatched}, security={targetSecurity}");
        }

        // The raw bool is returned, so the page learns whether the dispatcher accepted the
        // selection.
        return dispatched;
    }

    /// <summary>
    /// Accepts three shapes of parameters. A bare string is taken as the URL alone. An object is
    /// read by key, with url falling back to Url and the window type trying windowtype, then
    /// windowType, then type. An array is read by position. Missing or null parameters, or any
    /// other kind of value, give three nulls.
    /// </summary>
    private static (string? Title, string? Url, string? WindowType) ExtractShowArgs(JsonElement? parameters)
    {
        if (parameters is not { } value)
        {
            return (null, null, null);
        }

        if (value.ValueKind == JsonValueKind.String)
        {
            return (null, value.GetString(), null);
        }

        if (value.ValueKind == JsonValueKind.Object)
        {
            return (
                ReadString(value, "title"),
                FirstNonEmpty(ReadString(value, "url"), ReadString(value, "Url")),
                FirstNonEmpty(
                    ReadString(value, "windowtype"),
                    ReadString(value, "windowType"),
                    ReadString(value, "type")));
        }

        if (value.ValueKind == JsonValueKind.Array)
        {
            string? title = null;
            string? url = null;
            string? windowType = null;
            int index = 0;

            // In an array, the first object element wins outright and is read like the object
            // case, discarding any strings already collected. Otherwise, elements 0, 1 and 2
            // become title, url and windowType, and a non-string element fills its slot with null.
            // Elements past the third are skipped unless one is an object. For example, ["Post",
            // "/pages/a.html", "2"] gives title Post, url /pages/a.html and window type 2.
            foreach (var child in value.EnumerateArray())
            {
                var childText = child.ValueKind switch
                {
                    JsonValueKind.String => child.GetString(),
                    JsonValueKind.Object => null,
                    _ => null
                };

                if (child.ValueKind == JsonValueKind.Object)
                {
                    return (
                        ReadString(child, "title"),
                        FirstNonEmpty(ReadString(child, "url"), ReadString(child, "Url")),
                        FirstNonEmpty(ReadString(child, "windowtype"), ReadString(child, "windowType"), ReadString(child, "type")));
                }

                switch (index)
                {
                    case 0:
                        title = childText;
                        break;
                    case 1:
                        url = childText;
                        break;
                    case 2:
                        windowType = childText;
                        break;
                }

                index++;
            }

            return (title, url, windowType);
        }

        return (null, null, null);
    }

    private static string? NormalizeCommunityPopupUrl(string? url, string? currentUrl)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return url;
        }

        var trimmedUrl = url.Trim();
        // On Unix-like systems a path starting with "/" can parse as an absolute file URI. That
        // case is therefore treated as relative and resolved against currentUrl instead of being
        // kept as a file URI.
        if (!Uri.TryCreate(trimmedUrl, UriKind.Absolute, out var communityUri)
            || (communityUri.IsFile && trimmedUrl.StartsWith('/')))
        {
            if (!string.IsNullOrWhiteSpace(currentUrl) &&
                Uri.TryCreate(currentUrl, UriKind.Absolute, out var currentUri) &&
                Uri.TryCreate(currentUri, trimmedUrl, out var resolvedUri))
            {
                communityUri = resolvedUri;
            }
            else
            {
                return trimmedUrl;
            }
        }

        if (!string.Equals(communityUri.Host, "localhost", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(communityUri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase))
        {
            return communityUri.ToString();
        }

        // A leading /pages/ segment is replaced by /community/pc/; any other path, including one
        // already under /community/pc/, is kept.
        var rewrittenPath = communityUri.AbsolutePath switch
        {
            { } path when path.StartsWith("/pages/", StringComparison.OrdinalIgnoreCase) =>
                "/community/pc/" + path["/pages/".Length..],
            { } path when path.StartsWith("/community/pc/", StringComparison.OrdinalIgnoreCase) => path,
            { } path => path
        };

        var rewrittenUrl = new UriBuilder(communityUri)
        {
            Scheme = Uri.UriSchemeHttps,
            Host = "pages.quotes.example",
            Port = -1,
            Path = rewrittenPath
        }.Uri.ToString();

        LogHelper.Quote.LogWarn($"GalvaRiaCommunityBridge.NormalizeCommunityPopupUrl: rewrite popup url from {communityUri} to {rewrittenUrl}");
        return rewrittenUrl;
    }

    /// <summary>
    /// Returns the first value that is not null, empty or whitespace, or null if there is none; the
    /// order of the arguments sets precedence.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Holds the literal "8192" alongside the ids derived for day, week, month, season, year and
    /// the six minute periods, so the set has at most twelve entries. A duplicate id would be
    /// dropped silently, since Add on a HashSet does not throw.
    /// </summary>
    private static HashSet<string> CreateSupportedDrawLinePeriods()
    {
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "8192",
            GetDrawLinePeriodId(Periods.day),
            GetDrawLinePeriodId(Periods.week),
            GetDrawLinePeriodId(Periods.month),
            GetDrawLinePeriodId(Periods.season),
            GetDrawLinePeriodId(Periods.year),
            GetDrawLinePeriodId(Periods.one_min),
            GetDrawLinePeriodId(Periods.three_min),
            GetDrawLinePeriodId(Periods.five_min),
            GetDrawLinePeriodId(Periods.fifteen_min),
            GetDrawLinePeriodId(Periods.thirty_min),
            GetDrawLinePeriodId(Periods.sixty_min)
        };
    }

    /// <summary>
    /// Starts from the period's real id and adds one only for week, month and year. So if a
    /// period's real id were 10, its id here would be 11 for those three and 10 for any other.
    /// Formatting uses the invariant culture, so the string matches whatever the system locale.
    /// </summary>
    private static string GetDrawLinePeriodId(Period period)
    {
        var periodId = period.GetRealId();
        if (period == Periods.week || period == Periods.month || period == Periods.year)
        {
            periodId++;
        }

        return periodId.ToString(CultureInfo.InvariantCulture);
    }
}
