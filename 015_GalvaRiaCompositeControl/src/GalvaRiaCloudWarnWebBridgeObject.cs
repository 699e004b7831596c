/*
 * Exposes a set of named bridge methods that pages in the cloud-warning web view can call, each
 * mapped in ExtraHandlers to a static handler that turns the request parameters and the web view
 * context into a result object. Handlers accept loosely shaped JSON parameters (a bare string, an
 * object or an array), and the shared helpers below normalise them into strings. A Security is
 * resolved from explicit market/code values or, failing that, from the page URL query, then passed
 * to services looked up through ServiceLocator. Missing input or a missing service makes a handler
 * throw InvalidOperationException, while work that touches windows or dispatch goes through
 * RunOnUiThreadAsync. The class keeps no per-instance state; its only data are the static host set
 * and patch array.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Business;
using GalvaRia.Business.Authentication;
using GalvaRia.CompositeControl.Community;
using GalvaRia.Interface.CloudWarn;
using GalvaRia.Interface.Gms;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.Selection;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.UI;
using GalvaRia.Util;
namespace GalvaRia.CompositeControl;

/// <summary>
/// Every handler and helper is static, so one bridge instance and another behave identically and
/// share only the static host set and patch array.
/// </summary>
internal sealed class GalvaRiaCloudWarnWebBridgeObject : GalvaRiaWebBridgeObjectBase
{
    private const string BridgeName = "CloudWarn";
    /// <summary>
    /// Uses OrdinalIgnoreCase, so a host that differs from an entry only in letter case still
    /// matches.
    /// </summary>
    private static readonly HashSet<string> AllowedHostsList = new(StringComparer.OrdinalIgnoreCase)
    {
        "indicator.10jqka.com.cn",
        "futures-test.10jqka.com.cn",
        "futures.10jqka.com.cn"
    };

    /// <summary>
    /// A single patch instance held in a static array, shared by every instance of this bridge.
    /// </summary>
    private static readonly CalreVioWebPagePatch[] CloudWarnPatches =
    {
        new CloudWarnLoginProtocolPatch()
    };

    public override string Name => BridgeName;

    protected override IReadOnlyCollection<string> AllowedRootHosts => AllowedHostsList;

    protected override bool IsLegacyProtocolEnabled => false;

    protected override IEnumerable<CalreVioWebPagePatch> Patches => CloudWarnPatches;

    /// <summary>
    /// Built with yield return, so each enumeration creates fresh delegates. Method names mix three
    /// prefixes (CloudWarn., Util., Quote.), and lambdas that ignore the request or context take
    /// discards instead.
    /// </summary>
    protected override IEnumerable<KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>> ExtraHandlers
    {
        get
        {
            // Only closeWindow is wrapped in RunOnUiThreadAsync here; getTheme and
            // getRuntimeContext compute their values synchronously and return completed tasks.
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "CloudWarn.closeWindow",
                (_, context) => RunOnUiThreadAsync(() => CloseWindow(context)));
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "CloudWarn.getTheme",
                (_, _) => Task.FromResult<object?>(GetCloudWarnThemeMode()));
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "CloudWarn.getRuntimeContext",
                (_, _) => Task.FromResult<object?>(BuildRuntimeContext()));
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.showCommunityWindow",
                HandleShowCommunityWindowAsync);
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.isGuestAccount",
                (_, _) => Task.FromResult<object?>(IsGuestAccount()));
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.showGuestRegisterDlg",
                HandleShowGuestRegisterDialogAsync);
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.showReLoginWindow",
                HandleShowReLoginAsync);
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.ReLoginAndShowSmsLogin",
                HandleSmsReLoginAsync);
            // The page's arguments are dropped entirely; the handler takes no parameters.
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.closePostWindowRightNow",
                (_, _) => HandleClosePostWindow());
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.showNotification",
                HandleShowNotificationAsync);
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.deleteWarn",
                HandleDeleteWarnAsync);
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.triggerRecordRead",
                HandleTriggerRecordReadAsync);
            // Registered so the call is recognised, but its handler logs and then always throws
            // NotSupportedException.
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.showIndicatorEditor",
                HandleUnsupportedIndicatorEditorAsync);
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.warningInformation",
                HandleWarningInformationAsync);
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.getInnerVersion",
                HandleGetInnerVersionAsync);
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.sendOrder",
                HandleSendOrderAsync);
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Quote.switchPage",
                HandleSwitchPageAsync);
        }
    }

    /// <summary>
    /// Reads title, url and window type from whichever parameter shape the page sent, requires a
    /// non-blank url, and returns a completed task holding true. For example, parameters ["T", "u"]
    /// give title "T", url "u" and a null window type, which is handed to the parser as is.
    /// </summary>
    private static Task<object?> HandleShowCommunityWindowAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        var (title, url, windowTypeText) = ExtractShowCommunityArguments(request.Parameters);
        if (string.IsNullOrWhiteSpace(url))
        {
            throw new InvalidOperationException("Util.showCommunityWindow 缺少 url 参数。");
        }

        // The owner is null when it is not an GalvaRiaBrowserView, and that null is passed on.
        var ownerView = context.Owner as GalvaRiaBrowserView;
        var windowType = GalvaRiaCommunityWindowTypeParser.Parse(windowTypeText);
        GalvaRiaCommunityManager.Instance.ShowCommunity(ownerView, title, url, windowType);
        return Task.FromResult<object?>(true);
    }

    /// <summary>
    /// Unlike most handlers here, failures do not throw: an empty register URL or any exception
    /// inside the UI-thread work yields false, so the page always receives a boolean.
    /// </summary>
    private static Task<object?> HandleShowGuestRegisterDialogAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        _ = request;
        return RunOnUiThreadAsync(() =>
        {
            try
            {
                // The string argument identifies this bridge as the source of the register
                // request.
                var options = GalvaRiaRegisterPageUrlHelper.CreateCommunityRegisterOptions("GalvaRiaCloudWarnBridge");
                if (string.IsNullOrWhiteSpace(options.Url))
                {
                    LogHelper.Quote.LogWarn("GalvaRiaCloudWarnBridge.showGuestRegisterDlg: empty register url.");
                    return (object?)false;
                }

                // The owner is the web view's top-level only if that top-level is a Window;
                // otherwise null is passed to Open.
                var ownerWindow = TopLevel.GetTopLevel(context.WebView) as Window;
                GalvaRiaBrowserService.Open(ownerWindow, options);
                return (object?)true;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"GalvaRiaCloudWarnBridge.showGuestRegisterDlg: failed, error={ex}");
                return (object?)false;
            }
        });
    }

    /// <summary>
    /// Passes the first string parameter through as the dialog body; the debug log records only
    /// whether it is set and its length, never its content.
    /// </summary>
    private static Task<object?> HandleShowReLoginAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        var body = ReadFirstString(request.Parameters);
        LogHelper.Quote.LogDebug($"GalvaRiaCloudWarnBridge.showReLoginWindow: bodySet={!string.IsNullOrWhiteSpace(body)}, bodyLength={body.Length}");
        var ownerView = context.Owner as GalvaRiaBrowserView;
        GalvaRiaCommunityManager.Instance.ShowReLoginDialog(ownerView, body);
        return Task.FromResult<object?>(true);
    }

    /// <summary>
    /// Same flow as showReLoginWindow, but it opens the SMS re-login dialog instead.
    /// </summary>
    private static Task<object?> HandleSmsReLoginAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        var body = ReadFirstString(request.Parameters);
        LogHelper.Quote.LogDebug($"GalvaRiaCloudWarnBridge.ReLoginAndShowSmsLogin: bodySet={!string.IsNullOrWhiteSpace(body)}, bodyLength={body.Length}");
        var ownerView = context.Owner as GalvaRiaBrowserView;
        GalvaRiaCommunityManager.Instance.ShowSmsReLoginDialog(ownerView, body);
        return Task.FromResult<object?>(true);
    }

    /// <summary>
    /// Hides the post window and reports true without checking whether one was shown.
    /// </summary>
    private static Task<object?> HandleClosePostWindow()
    {
        GalvaRiaCommunityManager.Instance.HidePostWindow();
        return Task.FromResult<object?>(true);
    }

    /// <summary>
    /// Message and type are trimmed before use. A blank message is logged with the sanitised page
    /// URL and then rejected.
    /// </summary>
    private static Task<object?> HandleShowNotificationAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        var message = ReadString(request.Parameters, "message").Trim();
        var noticeType = ReadString(request.Parameters, "type").Trim();
        if (string.IsNullOrWhiteSpace(message))
        {
            LogHelper.Quote.LogWarn($"GalvaRiaCloudWarnBridge.showNotification: message is empty, url={GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl)}");
            throw new InvalidOperationException("Util.showNotification 缺少 message 参数。");
        }

        // Only the type "failed" (any letter case, so "FAILED" too) shows an error prompt; an
        // empty, unknown or other type falls through to a success prompt.
        if (string.Equals(noticeType, "failed", StringComparison.OrdinalIgnoreCase))
        {
            GalvaRiaGlobalPromptService.ShowError(message);
        }
        else
        {
            GalvaRiaGlobalPromptService.ShowSuccess(message);
        }

        return Task.FromResult<object?>(true);
    }

    /// <summary>
    /// Deletes drawing price warnings for the page's security and reports how many succeeded.
    /// </summary>
    private static async Task<object?> HandleDeleteWarnAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        var rawWarnId = ReadString(request.Parameters, "id").Trim();
        // The id parameter may list several ids separated by commas. For example, "a, b,,a" splits
        // to a, b, a after trimming and dropping empties, and Distinct leaves a and b, so each id
        // is deleted once.
        var warnIds = rawWarnId
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(static id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (warnIds.Length == 0)
        {
            throw new InvalidOperationException("Util.deleteWarn 缺少 id 参数。");
        }

        // Resolution falls back to the page URL when market/code are not both given; see
        // ResolveContextSecurity.
        var security = ResolveContextSecurity(request.Parameters, context);
        if (Security.IsNullOrBad(security))
        {
            throw new InvalidOperationException("Util.deleteWarn 无法从当前云端预警页面解析 market/code。");
        }

        // The service is looked up only after id and security pass validation, so bad input is
        // reported first.
        var cloudWarnService = ServiceLocator.TryGetService<ICloudWarnService>();
        if (cloudWarnService is null)
        {
            throw new InvalidOperationException("当前客户端未注册云端预警服务。");
        }

        var failedIds = new List<string>();
        // Deletes run one at a time. An IsError result records the id and the loop continues, but
        // an exception from the call propagates and skips the remaining ids.
        foreach (var warnId in warnIds)
        {
            var deleted = await cloudWarnService.DeleteDrawingPriceWarnAsync(security, warnId)
                .ConfigureAwait(false);
            if (deleted.IsError)
            {
                failedIds.Add(warnId);
            }
        }

        // With three ids where one fails, this yields success false, deleted 2 and failed holding
        // that one id.
        return new
        {
            success = failedIds.Count == 0,
            deleted = warnIds.Length - failedIds.Count,
            failed = failedIds
        };
    }

    /// <summary>
    /// Marks the security's unread trigger as read only when its trigger type matches the page's
    /// type. The reply reports success true in both cases and uses read to say whether anything was
    /// marked.
    /// </summary>
    private static Task<object?> HandleTriggerRecordReadAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        var type = ReadString(request.Parameters, "type").Trim();
        if (string.IsNullOrWhiteSpace(type))
        {
            throw new InvalidOperationException("Util.triggerRecordRead 需要 type 参数，且只支持 BASIC、FORMULA、ABNORMAL 或 Web 异动类型 ANOMALY。");
        }

        var security = ResolveContextSecurity(request.Parameters, context);
        if (Security.IsNullOrBad(security))
        {
            throw new InvalidOperationException("Util.triggerRecordRead 无法从当前云端预警页面解析 market/code。");
        }

        var cloudWarnService = ServiceLocator.TryGetService<ICloudWarnService>();
        if (cloudWarnService is null)
        {
            throw new InvalidOperationException("当前客户端未注册云端预警服务。");
        }

        // Only the single UnreadTrigger in the display state is examined; a null trigger leads
        // straight to read = false.
        var trigger = cloudWarnService.GetSecurityDisplayState(security).UnreadTrigger;
        if (trigger is not null && MatchesTriggerType(type, trigger))
        {
            cloudWarnService.MarkCloudWarnTriggerAsRead(trigger);
            return Task.FromResult<object?>(new
            {
                success = true,
                read = true
            });
        }

        return Task.FromResult<object?>(new
        {
            success = true,
            read = false
        });
    }

    /// <summary>
    /// Never returns a task: it logs the indicator id and sanitised URL, then always throws.
    /// </summary>
    private static Task<object?> HandleUnsupportedIndicatorEditorAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        var indicatorId = ReadString(request.Parameters, "id").Trim();
        LogHelper.Quote.LogWarn($"GalvaRiaCloudWarnBridge.showIndicatorEditor: unsupported, indicatorId={indicatorId}, url={GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl)}");
        throw new NotSupportedException("Util.showIndicatorEditor 当前未接入 GalvaRia 的全局指标编辑器。");
    }

    /// <summary>
    /// Forwards a typed warning list from the page to the cloud-warning service. Each stage is
    /// logged as received, rejected, failed or applied, and the list itself appears in logs only by
    /// its length.
    /// </summary>
    private static Task<object?> HandleWarningInformationAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        var type = ReadString(request.Parameters, "type").Trim();
        var list = ReadString(request.Parameters, "list").Trim();
        // The request id and type are sanitised for logging only; the reply returns the raw
        // trimmed type.
        var requestId = GalvaRiaWebBridgeTraceSanitizer.SanitizeText(request.Id);
        var safeType = GalvaRiaWebBridgeTraceSanitizer.SanitizeText(type);
        LogHelper.Quote.LogDebug(
            $"GalvaRiaCloudWarnBridge.warningInformation: stage=received, id={requestId}, " +
            $"type={safeType}, listLength={list.Length}, " +
            $"url={GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl)}");
        // Both type and list must be non-blank.
        if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(list))
        {
            LogHelper.Quote.LogWarn(
                $"GalvaRiaCloudWarnBridge.warningInformation: stage=rejected, id={requestId}, " +
                $"reason=missing-type-or-list, type={safeType}, listLength={list.Length}, " +
                $"url={GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl)}");
            throw new InvalidOperationException("Util.warningInformation 需要 type 和 list 参数。");
        }

        var cloudWarnService = ServiceLocator.TryGetService<ICloudWarnService>();
        if (cloudWarnService is null)
        {
            LogHelper.Quote.LogError(
                $"GalvaRiaCloudWarnBridge.warningInformation: stage=failed, id={requestId}, " +
                $"reason=cloud-warn-service-unavailable, type={safeType}, " +
                $"url={GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl)}");
            throw new InvalidOperationException("当前客户端未注册云端预警服务。");
        }

        try
        {
            var warningCount = cloudWarnService.ApplyWebWarningInformation(type, list);
            LogHelper.Quote.LogDebug(
                $"GalvaRiaCloudWarnBridge.warningInformation: stage=applied, id={requestId}, " +
                $"type={safeType}, warningCount={warningCount}, listLength={list.Length}, " +
                $"url={GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl)}");
            return Task.FromResult<object?>(new
            {
                success = true,
                type,
                warningCount
            });
        }
        catch (Exception exception)
        {
            // The full exception is logged, then rethrown with throw; so the original stack trace
            // is kept for the caller.
            LogHelper.Quote.LogError(
                $"GalvaRiaCloudWarnBridge.warningInformation: stage=failed, id={requestId}, " +
                $"type={safeType}, listLength={list.Length}, error={exception}");
            throw;
        }
    }

    /// <summary>
    /// Returns the same version value that getRuntimeContext reports as innerVersion.
    /// </summary>
    private static Task<object?> HandleGetInnerVersionAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        return Task.FromResult<object?>(new
        {
            innerVersion = GetSafeExeVersion()
        });
    }

    /// <summary>
    /// Market and code are read untrimmed; BuildSecurity trims them. Validation happens before any
    /// UI work, so a bad pair never reaches the order command.
    /// </summary>
    private static Task<object?> HandleSendOrderAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        var market = ReadString(request.Parameters, "market");
        var code = ReadString(request.Parameters, "code");
        var security = BuildSecurity(market, code);
        if (Security.IsNullOrBad(security))
        {
            throw new InvalidOperationException("Util.sendOrder 需要有效的 market/code 参数。");
        }

        return RunOnUiThreadAsync(() =>
        {
            // Market and code are sent as strings. The null-forgiving operator is backed by the
            // IsNullOrBad check above, and the handler reports true once the command is invoked.
            var arg = new FutureHelperCommandArg
            {
                MessageType = CommandMessageType.ShowFutureOrder,
                MessageArg = new object[] { security!.Market.ToString(), security.Code.ToString() }
            };

            ConsoleEvents.InvokeFutureHelper(arg);
            return (object?)true;
        });
    }

    /// <summary>
    /// Resolves a target security from the page's id/code/period/market and asks the selection
    /// dispatcher to switch the current panel group to it.
    /// </summary>
    private static async Task<object?> HandleSwitchPageAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        var (pageId, code, period, market) = ExtractSwitchPageArguments(request.Parameters);
        if (string.IsNullOrWhiteSpace(code))
        {
            throw new InvalidOperationException("Quote.switchPage 需要 { id, code, market, period } 中的 code 参数。");
        }

        // The first attempt uses no fuzzy candidates. With code "X1" and a blank market,
        // BuildSecurity fails and the result is null, so a fuzzy lookup for "X1" follows. With a
        // market that does not build a good security, the result is also null, but no lookup
        // happens and the request fails below.
        var targetSecurity = ResolveSwitchPageSecurity(market, code, null);
        if (targetSecurity is null && string.IsNullOrWhiteSpace(market))
        {
            var quoteDataCore = ServiceLocator.TryGetService<IQuoteDataCore>();
            if (quoteDataCore is null)
            {
                throw new InvalidOperationException("当前客户端未注册行情数据服务。");
            }

            var fuzzyReply = await quoteDataCore.RequestFuzzySecurityV2([code])
                .ConfigureAwait(false);
            targetSecurity = ResolveSwitchPageSecurity(market, code, fuzzyReply.securities);
        }

        // Catches both the null case and a Security that resolved but is bad.
        if (targetSecurity is null || Security.IsNullOrBad(targetSecurity))
        {
            throw new InvalidOperationException("合约跳转失败，请检查网络或合约是否过期。");
        }

        var dispatcher = ServiceLocator.TryGetService<ISecuritySelectionDispatcher>();
        if (dispatcher is null)
        {
            throw new InvalidOperationException("当前客户端未注册合约联动分发器。");
        }

        // Dispatch runs through RunOnUiThreadAsync and its result is boxed, so only a boxed true
        // counts as dispatched; any other value, including null, becomes false.
        var dispatched = await RunOnUiThreadAsync(() =>
        {
            return (object?)dispatcher.Dispatch(
                context.Owner,
                targetSecurity,
                SecuritySelectionScopeKind.CurrentPanelGroup,
                SecuritySelectionSource.ExternalNavigation);
        }).ConfigureAwait(false) is true;

        LogHelper.Quote.LogDebug(
            $"GalvaRiaCloudWarnBridge.switchPage: id={pageId}, code={code}, period={period}, security={targetSecurity}, dispatched={dispatched}");
        // success mirrors whether dispatch reported true, and the security is returned in its
        // ToString form.
        return new
        {
            success = dispatched,
            id = pageId,
            period,
            security = targetSecurity.ToString()
        };
    }

    /// <summary>
    /// Applies three rules in order: an explicit market/code pair that builds a good security wins;
    /// a non-blank market that does not build one returns null with no fallback; otherwise the
    /// first good fuzzy candidate is used, or null when there are none.
    /// </summary>
    internal static Security? ResolveSwitchPageSecurity(
        string? market,
        string? code,
        IEnumerable<Security>? fuzzyCandidates)
    {
        var targetSecurity = BuildSecurity(market, code);
        if (Security.IsGood(targetSecurity))
        {
            return targetSecurity;
        }

        if (!string.IsNullOrWhiteSpace(market))
        {
            return null;
        }

        return fuzzyCandidates?.FirstOrDefault(Security.IsGood);
    }

    /// <summary>
    /// Explicit parameters are used only when market and code are both non-blank, and their result
    /// is returned even if bad, with no URL fallback. Otherwise the current URL and then the
    /// initially opened URL are searched, and BadSecurity is returned when neither yields a good
    /// security.
    /// </summary>
    private static Security? ResolveContextSecurity(JsonElement? parameters, GalvaRiaWebBridgeContext context)
    {
        var market = ReadString(parameters, "market");
        var code = ReadString(parameters, "code");
        if (!string.IsNullOrWhiteSpace(market) && !string.IsNullOrWhiteSpace(code))
        {
            return BuildSecurity(market, code);
        }

        foreach (var requestUrl in new[] { context.CurrentUrl, context.Options.Url })
        {
            var queryMarket = ReadQueryParameter(requestUrl, "market");
            var queryCode = ReadQueryParameter(requestUrl, "code");
            var resolved = BuildSecurity(queryMarket, queryCode);
            if (Security.IsGood(resolved))
            {
                return resolved;
            }
        }

        return Security.BadSecurity;
    }

    /// <summary>
    /// Blank inputs return BadSecurity. The market is tried first as an old-style market id and, if
    /// that parse is not good, as a raw market string, so callers get BadSecurity instead of an
    /// invalid Security.
    /// </summary>
    private static Security? BuildSecurity(string? market, string? code)
    {
        var normalizedMarket = market?.Trim() ?? string.Empty;
        var normalizedCode = code?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedMarket) || string.IsNullOrWhiteSpace(normalizedCode))
        {
            return Security.BadSecurity;
        }

        var parsedMarket = MarketEx.ParseFromOldID(normalizedMarket);
        if (Market.IsGood(parsedMarket))
        {
            return new Security(parsedMarket, normalizedCode);
        }

        var security = new Security(normalizedMarket, normalizedCode);
        return Security.IsGood(security)
            ? security
            : Security.BadSecurity;
    }

    /// <summary>
    /// Returns the first query value whose key matches name case-insensitively, or an empty string
    /// when the url is blank, has no query or lacks the key.
    /// </summary>
    private static string ReadQueryParameter(string? url, string name)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return string.Empty;
        }

        // Absolute URLs use Uri.Query; anything else, such as a relative "page?market=ab", takes
        // the text after the first '?', which is why '?' and any fragment are stripped next.
        var query = Uri.TryCreate(url, UriKind.Absolute, out var uri)
            ? uri.Query
            : url.Contains('?')
                ? url[(url.IndexOf('?') + 1)..]
                : string.Empty;
        query = query.TrimStart('?');
        var fragmentIndex = query.IndexOf('#');
        if (fragmentIndex >= 0)
        {
            query = query[..fragmentIndex];
        }

        foreach (var part in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separatorIndex = part.IndexOf('=');
            var key = Uri.UnescapeDataString(separatorIndex >= 0 ? part[..separatorIndex] : part);
            if (!string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A key without '=' yields an empty value. '+' is replaced before unescaping so
            // encoded pluses survive: "code=c%2Bd+e" becomes "c%2Bd e" and then "c+d e".
            var rawValue = separatorIndex >= 0 ? part[(separatorIndex + 1)..] : string.Empty;
            return Uri.UnescapeDataString(rawValue.Replace('+', ' '));
        }

        return string.Empty;
    }

    /// <summary>
    /// A type string that the protocol cannot parse never matches.
    /// </summary>
    private static bool MatchesTriggerType(string type, CloudWarnTriggerNotification notification)
    {
        return CloudWarnTriggerTypeProtocol.TryParseWebValue(type, out var openedTriggerType)
            && notification.TriggerType == openedTriggerType;
    }

    /// <summary>
    /// Accepted shapes: null gives all nulls, a string is the url alone, and an object supplies
    /// title, url (from url or Url) and window type (from windowtype, windowType or type), where
    /// the first non-blank wins and is trimmed. In an array, strings fill title, url and window
    /// type by position, and a non-string element takes its slot as null. For example, ["T", 5,
    /// "u"] gives title "T", url null and window type "u".
    /// </summary>
    private static (string? Title, string? Url, string? WindowType) ExtractShowCommunityArguments(JsonElement? parameters)
    {
        if (parameters is null)
        {
            return (null, null, null);
        }

        var root = parameters.Value;
        if (root.ValueKind == JsonValueKind.String)
        {
            return (null, root.GetString(), null);
        }

        if (root.ValueKind == JsonValueKind.Object)
        {
            return (
                ReadString(root, "title"),
                FirstNonEmpty(ReadString(root, "url"), ReadString(root, "Url")),
                FirstNonEmpty(ReadString(root, "windowtype"), ReadString(root, "windowType"), ReadString(root, "type")));
        }

        if (root.ValueKind == JsonValueKind.Array)
        {
            string? title = null;
            string? url = null;
            string? windowType = null;
            var index = 0;
            foreach (var element in root.EnumerateArray())
            {
                if (element.ValueKind == JsonValueKind.Object)
                {
                    // The first object element met ends the scan, and its fields replace any
                    // positional values already read.
                    return ExtractShowCommunityArguments(element);
                }

                var text = element.ValueKind == JsonValueKind.String ? element.GetString() : null;
                switch (index++)
                {
                    case 0:
                        title = text;
                        break;
                    case 1:
                        url = text;
                        break;
                    case 2:
                        windowType = text;
                        break;
                }
            }

            return (title, url, windowType);
        }

        return (null, null, null);
    }

    /// <summary>
    /// Returns empty strings rather than nulls for absent parts of null, string and array input. A
    /// bare string is taken as the id only.
    /// </summary>
    private static (string? Id, string? Code, string? Period, string? Market) ExtractSwitchPageArguments(JsonElement? parameters)
    {
        if (parameters is null)
        {
            return (string.Empty, string.Empty, string.Empty, string.Empty);
        }

        var root = parameters.Value;
        if (root.ValueKind == JsonValueKind.String)
        {
            return (root.GetString() ?? string.Empty, string.Empty, string.Empty, string.Empty);
        }

        if (root.ValueKind == JsonValueKind.Object)
        {
            return (
                ReadString(root, "id"),
                ReadString(root, "code"),
                ReadString(root, "period"),
                ReadString(root, "market"));
        }

        if (root.ValueKind == JsonValueKind.Array)
        {
            var values = root.EnumerateArray().ToArray();
            if (values.Length == 1 && values[0].ValueKind == JsonValueKind.Object)
            {
                return ExtractSwitchPageArguments(values[0]);
            }

            // Unlike the community parser, non-string elements are dropped before positions are
            // assigned. For example, ["p", 1, "c"] gives id "p" and code "c", with period and
            // market empty.
            var stringItems = values
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString() ?? string.Empty)
                .ToArray();
            return (
                stringItems.ElementAtOrDefault(0) ?? string.Empty,
                stringItems.ElementAtOrDefault(1) ?? string.Empty,
                stringItems.ElementAtOrDefault(2) ?? string.Empty,
                stringItems.ElementAtOrDefault(3) ?? string.Empty);
        }

        return (string.Empty, string.Empty, string.Empty, string.Empty);
    }

    /// <summary>
    /// Account fields prefer user id over account, and account over user name, falling back to
    /// empty strings so the page never receives null for them.
    /// </summary>
    private static object BuildRuntimeContext()
    {
        return new
        {
            theme = GetCloudWarnThemeMode(),
            innerVersion = GetSafeExeVersion(),
            guestLogin = IsGuestAccount(),
            accountId = FirstNonEmpty(CurrentUser.UserId, CurrentUser.Account) ?? string.Empty,
            accountNumber = FirstNonEmpty(CurrentUser.Account, CurrentUser.UserName) ?? string.Empty,
            deviceId = ReadLocalDeviceId()
        };
    }

    internal static string GetCloudWarnThemeMode()
    {
        return GetCloudWarnThemeMode(ThemeManager.Current.CurrentThemeId);
    }

    /// <summary>
    /// Maps to the page's two theme names: "white" for any id IsLightTheme accepts and "dark" for
    /// everything else.
    /// </summary>
    internal static string GetCloudWarnThemeMode(string? themeId)
    {
        return ThemeNameIds.IsLightTheme(themeId)
            ? "white"
            : "dark";
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or null when every value is blank or none are
    /// given.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Failures here only produce an empty device id: a missing runtime service, a missing file or
    /// any exception (logged with its message only) all return an empty string, so building the
    /// runtime context does not fail because of the device id.
    /// </summary>
    private static string ReadLocalDeviceId()
    {
        try
        {
            var runtime = ServiceLocator.TryGetService<IGmsRuntimeEnvironment>();
            if (runtime is null)
            {
                return string.Empty;
            }

            // When the storage user cannot be resolved, an empty id is still passed on to build
            // the file path.
            var storageUserId = CurrentUserStorageIdentity.TryResolve(out var userId) ? userId : string.Empty;
            var path = runtime.GetUdidFilePath(storageUserId);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"GalvaRiaWebBridge[CloudWarn].ReadDeviceId failed: {ex.Message}");
            return string.Empty;
        }
    }
}
