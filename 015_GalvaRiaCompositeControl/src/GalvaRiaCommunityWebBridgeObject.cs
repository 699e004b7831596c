/*
 * Connects the community web pages to the desktop client by mapping bridge method names to static
 * handlers that read the request's JSON parameters and return a task whose result goes back to the
 * page. Every handler name except the two stockForum ones is registered under both an "external."
 * and a "Util." prefix, so either spelling reaches the same code. Handlers open community,
 * image-preview, re-login and registration windows through the community manager or browser
 * service, run a file picker and return the chosen images as base64, and answer queries about
 * theme, version, bind status and chart periods. Window and picker work is moved onto the UI
 * thread, and popup URLs from the page are resolved and rewritten before use. The supported period
 * set is built once when the type initializes and is shared by the period check and the jump
 * handler.
 */
using System;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalvaRia.CompositeControl.Community;
using GalvaRia.Http;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl;

internal sealed class GalvaRiaCommunityWebBridgeObject : GalvaRiaWebBridgeObjectBase
{
    /// <summary>
    /// Root hosts handed to the base class through AllowedRootHosts; the comparer makes matching
    /// case-insensitive, so an upper-case host in a page URL still matches.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> AllowedHostsList = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "forum.tradehub.example",
        "tradehub.example"
    };

    /// <summary>
    /// Built once from CreateSupportedDrawLinePeriods and only read afterwards. It holds period ids
    /// as invariant-culture strings, so lookups must pass the id text, trimmed, exactly as the page
    /// sends it.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> SupportedDrawLinePeriods = CreateSupportedDrawLinePeriods();
    /// <summary>
    /// Never null: the constructor replaces a missing list with an empty array, so Patches can
    /// always be enumerated.
    /// </summary>
    private readonly System.Collections.Generic.IReadOnlyList<CalreVioWebPagePatch> _patches;

    internal GalvaRiaCommunityWebBridgeObject(
        System.Collections.Generic.IReadOnlyList<CalreVioWebPagePatch>? pagePatches = null)
    {
        _patches = pagePatches ?? System.Array.Empty<CalreVioWebPagePatch>();
    }

    public override string Name => "Community";

    protected override System.Collections.Generic.IEnumerable<CalreVioWebPagePatch> Patches => _patches;

    protected override System.Collections.Generic.IReadOnlyCollection<string> AllowedRootHosts => AllowedHostsList;

    protected override bool IsLegacyProtocolEnabled => false;

    /// <summary>
    /// Each enumeration yields fresh pairs, so the base class sees the whole table every time it
    /// reads this property. Both guest-register spellings point to HandleShowGuestRegisterAsync, so
    /// a page that uses either name gets the same dialog.
    /// </summary>
    protected override System.Collections.Generic.IEnumerable<
        System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>> ExtraHandlers
    {
        get
        {
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "external.showCommunityWindow",
                (request, context) => HandleShowCommunityWindowAsync(request, context));
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "external.closePostWindowRightNow",
                (_, _) => HandleClosePostWindowAsync());
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "external.showReLoginWindow",
                (request, context) => HandleShowReLoginAsync(request, context));
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "external.ReLoginAndShowSmsLogin",
                (request, context) => HandleSmsReLoginAsync(request, context));
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "external.showGuestRegiserDlg",
                (request, context) => HandleShowGuestRegisterAsync(request, context));
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "external.showGuestRegisterDlg",
                (request, context) => HandleShowGuestRegisterAsync(request, context));
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "external.openBindMobilePhoneNumberUrl",
                (_, _) => HandleOpenBindMobileAsync());
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "external.getBindMobile",
                (_, _) => HandleGetBindMobileAsync());
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "Util.showCommunityWindow",
                (request, context) => HandleShowCommunityWindowAsync(request, context));
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "Util.closePostWindowRightNow",
                (_, _) => HandleClosePostWindowAsync());
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "Util.showReLoginWindow",
                (request, context) => HandleShowReLoginAsync(request, context));
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "Util.ReLoginAndShowSmsLogin",
                (request, context) => HandleSmsReLoginAsync(request, context));
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "Util.showGuestRegiserDlg",
                (request, context) => HandleShowGuestRegisterAsync(request, context));
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "Util.showGuestRegisterDlg",
                (request, context) => HandleShowGuestRegisterAsync(request, context));
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "Util.openBindMobilePhoneNumberUrl",
                (_, _) => HandleOpenBindMobileAsync());
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "Util.getBindMobile",
                (_, _) => HandleGetBindMobileAsync());
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "stockForum.previewImage",
                HandleStockForumPreviewImageAsync);
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "stockForum.pickImages",
                HandleStockForumPickImagesAsync);
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "Util.getSkinName",
                (_, _) => System.Threading.Tasks.Task.FromResult<object?>(GetCommunitySkinName()));
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "external.getSkinName",
                (_, _) => System.Threading.Tasks.Task.FromResult<object?>(GetCommunitySkinName()));
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "Util.getDrawLineConfigInfo",
                HandleGetDrawLineConfigInfoAsync);
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "external.getDrawLineConfigInfo",
                HandleGetDrawLineConfigInfoAsync);
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "Util.getInnerVersion",
                HandleGetInnerVersionAsync);
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "external.getInnerVersion",
                HandleGetInnerVersionAsync);
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "Util.checkPeriodSupported",
                HandleCheckPeriodSupportedAsync);
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "external.checkPeriodSupported",
                HandleCheckPeriodSupportedAsync);
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "Util.updateShareDrawLineData",
                HandleUpdateShareDrawLineDataAsync);
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "external.updateShareDrawLineData",
                HandleUpdateShareDrawLineDataAsync);
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "Util.jumpDrawLineProgramme",
                HandleJumpDrawLineProgrammeAsync);
            yield return new System.Collections.Generic.KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object?>>>(
                "external.jumpDrawLineProgramme",
                HandleJumpDrawLineProgrammeAsync);
        }
    }

    /// <summary>
    /// Hands the base class a script built from the current theme: "white" for a light theme and
    /// "dark" otherwise. It also carries the same skin label that getSkinName returns, so the
    /// injected script and later bridge answers agree. The delays array is passed through as given.
    /// </summary>
    protected override string? BuildRuntimeAugmentationScript()
    {
        var themeName = IsCurrentLightTheme() ? "white" : "dark";
        return GalvaRiaCommunityManager.BuildThemeRuntimeRepairScript(
            themeName,
            GetCommunitySkinName(),
            includeScrollFix: true,
            exportDelaysMs: [0, 300, 1200]);
    }

    /// <summary>
    /// Returns one of two fixed labels chosen only by whether the current theme is light. Both
    /// getSkinName handlers and the augmentation script call it, so all three follow a theme switch
    /// on their next call.
    /// </summary>
    private static string GetCommunitySkinName()
    {
        return IsCurrentLightTheme() ? "白色风格" : "核新风格";
    }

    private static bool IsCurrentLightTheme()
    {
        return ThemeNameIds.IsLightTheme(ThemeManager.Current.CurrentThemeId);
    }

    /// <summary>
    /// Accepts the title, URL and window type in any shape ExtractShowArgs understands. It resolves
    /// the URL against the calling page before the manager sees it. The owner is cast with "as", so
    /// a context whose owner is not a browser view passes null instead of throwing. The page always
    /// gets true once the manager call returns.
    /// </summary>
    private static System.Threading.Tasks.Task<object?> HandleShowCommunityWindowAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        var (title, url, windowType) = ExtractShowArgs(request.Parameters);
        var normalizedUrl = NormalizeCommunityPopupUrl(url, context.CurrentUrl);
        var parsedType = GalvaRiaCommunityWindowTypeParser.Parse(windowType);
        LogHelper.Quote.LogInfo($"GalvaRiaCommunityBridge.showCommunityWindow: type={parsedType}, title={title}, url={url}, normalizedUrl={normalizedUrl}");
        GalvaRiaCommunityManager.Instance.ShowCommunity(context.Owner as GalvaRiaBrowserView, title, normalizedUrl, parsedType);
        return System.Threading.Tasks.Task.FromResult<object?>(true);
    }

    private static System.Threading.Tasks.Task<object?> HandleStockForumPreviewImageAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        // Only the first string parameter is used. The URL must be absolute with an http or https
        // scheme, so relative paths, file URLs and data URLs are refused and answered with false.
        // No window opens in that case.
        var url = ReadFirstString(request.Parameters).Trim();
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https"))
        {
            LogHelper.Quote.LogWarn("GalvaRiaCommunityBridge.stockForum.previewImage: rejected non-http image url.");
            return System.Threading.Tasks.Task.FromResult<object?>(false);
        }

        LogHelper.Quote.LogInfo($"GalvaRiaCommunityBridge.stockForum.previewImage: url={GalvaRiaWebLogSanitizer.SafeUrl(url)}");
        GalvaRiaCommunityManager.Instance.ShowCommunity(
            context.Owner as GalvaRiaBrowserView,
            null,
            url,
            GalvaRiaCommunityWindowType.ImagePreview);
        return System.Threading.Tasks.Task.FromResult<object?>(true);
    }

    /// <summary>
    /// The "multiple" flag counts only when the parameters are an object whose "multiple" is the
    /// JSON literal true. A string "true", a number or a missing field all give single selection.
    /// </summary>
    private static async System.Threading.Tasks.Task<object?> HandleStockForumPickImagesAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        var multiple = request.Parameters is { ValueKind: JsonValueKind.Object } payload
            && payload.TryGetProperty("multiple", out var multipleNode)
            && multipleNode.ValueKind == JsonValueKind.True;
        // The picker must run on the UI thread, so the whole picker task is invoked there and
        // awaited. File reading after this point does not depend on the UI thread.
        var files = await Dispatcher.UIThread.InvokeAsync(() => PickStockForumImagesAsync(context.WebView, multiple));
        // Null tells the page that nothing was picked. This covers a cancelled picker and also a
        // view with no usable storage provider, because both yield an empty list.
        if (files.Count == 0)
        {
            return null;
        }

        // The three lists are filled in the same loop, so index i in images, names and types
        // always describes the same file.
        var images = new System.Collections.Generic.List<string>(files.Count);
        var names = new System.Collections.Generic.List<string>(files.Count);
        var types = new System.Collections.Generic.List<string>(files.Count);
        long totalBytes = 0;
        foreach (var file in files)
        {
            // Each file is read whole into memory before encoding, so memory use grows with the
            // total size picked. For example, two 3 MB photos give about 8 MB of base64 text plus
            // the buffers.
            await using var stream = await file.OpenReadAsync();
            using var buffer = new System.IO.MemoryStream();
            await stream.CopyToAsync(buffer);
            totalBytes += buffer.Length;
            images.Add(System.Convert.ToBase64String(buffer.ToArray()));
            names.Add(file.Name);
            types.Add(GetImageContentType(file.Name));
        }

        LogHelper.Quote.LogInfo($"GalvaRiaCommunityBridge.stockForum.pickImages: count={files.Count}, bytes={totalBytes}");
        // The anonymous object is serialized by the bridge, so the page receives an object with
        // the properties images, names and types, each an array.
        return new
        {
            images,
            names,
            types
        };
    }

    /// <summary>
    /// The type comes only from the file extension, lower-cased first, so "photo.PNG" gives
    /// image/png. Any other extension, including ".jpg", ".jpeg" and none at all, falls to
    /// image/jpeg.
    /// </summary>
    private static string GetImageContentType(string fileName)
    {
        return System.IO.Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            ".heic" => "image/heic",
            _ => "image/jpeg"
        };
    }

    private static System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<IStorageFile>> PickStockForumImagesAsync(
        Control? webView,
        bool multiple)
    {
        // "CanOpen != true" is also true when topLevel is null, so a missing web view and a
        // platform without an open picker both return an empty list instead of throwing.
        var topLevel = webView is null ? null : TopLevel.GetTopLevel(webView);
        if (topLevel?.StorageProvider.CanOpen != true)
        {
            return System.Threading.Tasks.Task.FromResult<System.Collections.Generic.IReadOnlyList<IStorageFile>>(
                System.Array.Empty<IStorageFile>());
        }

        // Only image types are offered, through the ImageAll filter, and the multiple flag is
        // passed straight through to AllowMultiple.
        return topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "选择图片",
            AllowMultiple = multiple,
            FileTypeFilter = [FilePickerFileTypes.ImageAll]
        });
    }

    /// <summary>
    /// The request is ignored; the manager hides its post window and the page always gets true.
    /// </summary>
    private static System.Threading.Tasks.Task<object?> HandleClosePostWindowAsync()
    {
        GalvaRiaCommunityManager.Instance.HidePostWindow();
        return System.Threading.Tasks.Task.FromResult<object?>(true);
    }

    /// <summary>
    /// The first string parameter is passed to the manager unchanged as the dialog body. The owner
    /// cast gives null when the owner is not a browser view.
    /// </summary>
    private static System.Threading.Tasks.Task<object?> HandleShowReLoginAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        var body = ReadFirstString(request.Parameters);
        LogHelper.Quote.LogInfo("GalvaRiaCommunityBridge.showReLoginWindow: body=" + body);
        GalvaRiaCommunityManager.Instance.ShowReLoginDialog(context.Owner as GalvaRiaBrowserView, body);
        return System.Threading.Tasks.Task.FromResult<object?>(true);
    }

    /// <summary>
    /// Same shape as HandleShowReLoginAsync, but the manager is asked for the SMS re-login dialog.
    /// </summary>
    private static System.Threading.Tasks.Task<object?> HandleSmsReLoginAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        var body = ReadFirstString(request.Parameters);
        LogHelper.Quote.LogInfo("GalvaRiaCommunityBridge.ReLoginAndShowSmsLogin: body=" + body);
        GalvaRiaCommunityManager.Instance.ShowSmsReLoginDialog(context.Owner as GalvaRiaBrowserView, body);
        return System.Threading.Tasks.Task.FromResult<object?>(true);
    }

    private static System.Threading.Tasks.Task<object?> HandleShowGuestRegisterAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        // The whole body runs on the UI thread because it resolves the top-level window and opens
        // a browser window. The bool result becomes the page's answer.
        return RunOnUiThreadAsync(() =>
        {
            try
            {
                var registerOptions = GalvaRiaRegisterPageUrlHelper.CreateCommunityRegisterOptions("GalvaRiaCommunityBridge");
                // A blank register URL ends the call with false and opens nothing.
                if (string.IsNullOrWhiteSpace(registerOptions.Url))
                {
                    LogHelper.Quote.LogWarn("GalvaRiaCommunityBridge.showGuestRegisterDlg: empty register url.");
                    return false;
                }

                // The owner can be null when the web view has no top-level or the top-level is not
                // a Window; the log line records whether it was set.
                var owner = TopLevel.GetTopLevel(context.WebView) as Window;
                LogHelper.Quote.LogInfo(
                    $"GalvaRiaCommunityBridge.showGuestRegisterDlg: url={GalvaRiaWebLogSanitizer.SafeUrl(registerOptions.Url)}, ownerSet={owner is not null}");
                GalvaRiaBrowserService.Open(owner, registerOptions);
                return true;
            }
            catch (System.Exception ex)
            {
                LogHelper.Quote.LogError($"GalvaRiaCommunityBridge.showGuestRegisterDlg: failed, error={ex}");
                return false;
            }
        });
    }

    /// <summary>
    /// Resolves the bind endpoint and hands it to the system URL opener, not to an in-app window. A
    /// blank URL or any exception gives false, and success gives true.
    /// </summary>
    private static System.Threading.Tasks.Task<object?> HandleOpenBindMobileAsync()
    {
        try
        {
            var bindMobileUrl = HttpEndpoints.Resolve(UrlType.RegisterAndBind);
            if (string.IsNullOrWhiteSpace(bindMobileUrl))
            {
                LogHelper.Quote.LogWarn("GalvaRiaCommunityBridge.openBindMobilePhoneNumberUrl: empty url.");
                return System.Threading.Tasks.Task.FromResult<object?>(false);
            }

            LogHelper.Quote.LogInfo("GalvaRiaCommunityBridge.openBindMobilePhoneNumberUrl: url=" + bindMobileUrl);
            ExplorerHelper.OpenUrl(bindMobileUrl);
            return System.Threading.Tasks.Task.FromResult<object?>(true);
        }
        catch (System.Exception ex)
        {
            LogHelper.Quote.LogError("GalvaRiaCommunityBridge.openBindMobilePhoneNumberUrl: failed, error=" + ex.Message);
            return System.Threading.Tasks.Task.FromResult<object?>(false);
        }
    }

    private static System.Threading.Tasks.Task<object?> HandleGetBindMobileAsync()
    {
        // The page asks whether a mobile number is bound, and the answer is taken as the opposite
        // of the guest-account check: a non-guest account reports true.
        var isBindMobile = !IsGuestAccount();
        LogHelper.Quote.LogInfo($"GalvaRiaCommunityBridge.getBindMobile: isBindMobile={isBindMobile}");
        return System.Threading.Tasks.Task.FromResult<object?>(isBindMobile);
    }

    /// <summary>
    /// Returns an object whose single requestSource property is formatted from the executable
    /// version. The request parameters are ignored, and the current URL is used only in the log
    /// line.
    /// </summary>
    private static System.Threading.Tasks.Task<object?> HandleGetDrawLineConfigInfoAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        var requestSource = ClientProductIdentity.FormatVersionedSource(GetSafeExeVersion());
        LogHelper.Quote.LogInfo("GalvaRiaCommunityBridge.getDrawLineConfigInfo: requestSource=" + requestSource + ", url=" + GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl));
        return System.Threading.Tasks.Task.FromResult<object?>(new { requestSource });
    }

    /// <summary>
    /// Returns the executable version wrapped in an object with one property, version, so the page
    /// reads result.version rather than a bare string.
    /// </summary>
    private static System.Threading.Tasks.Task<object?> HandleGetInnerVersionAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        var version = GetSafeExeVersion();
        LogHelper.Quote.LogInfo("GalvaRiaCommunityBridge.getInnerVersion: version=" + version + ", url=" + GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl));
        return System.Threading.Tasks.Task.FromResult<object?>(new { version });
    }

    private static System.Threading.Tasks.Task<object?> HandleCheckPeriodSupportedAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        // The parameter is trimmed before lookup, so " 8192 " and "8192" both match the set. The
        // answer is wrapped as an object with one property, supportPeriod.
        var period = ReadString(request.Parameters, "period").Trim();
        var supportPeriod = SupportedDrawLinePeriods.Contains(period);
        LogHelper.Quote.LogInfo($"GalvaRiaCommunityBridge.checkPeriodSupported: period={period}, supportPeriod={supportPeriod}, url={GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl)}");
        return System.Threading.Tasks.Task.FromResult<object?>(new { supportPeriod });
    }

    private static System.Threading.Tasks.Task<object?> HandleUpdateShareDrawLineDataAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        var marketId = ReadString(request.Parameters, "marketId");
        var stockCode = ReadString(request.Parameters, "stockCode");
        var period = ReadString(request.Parameters, "period");
        var oldShareId = ReadString(request.Parameters, "oldShareId");
        var newShareId = ReadString(request.Parameters, "newShareId");
        LogHelper.Quote.LogWarn($"GalvaRiaCommunityBridge.updateShareDrawLineData: unsupported in Avalonia yet, market={marketId}, stockCode={stockCode}, period={period}, oldShareId={oldShareId}, newShareId={newShareId}, url={GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl)}");
        return System.Threading.Tasks.Task.FromResult<object?>(new { success = false });
    }

    /// <summary>
    /// Market and code from the parameters must form a valid security, otherwise the call throws
    /// and no dispatch is tried. Throwing rather than returning false hands the failure to the
    /// bridge base class.
    /// </summary>
    private static async System.Threading.Tasks.Task<object?> HandleJumpDrawLineProgrammeAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        var marketId = ReadString(request.Parameters, "marketId");
        var stockCode = ReadString(request.Parameters, "stockCode");
        var period = ReadString(request.Parameters, "period");

        var targetSecurity = new Security(marketId, stockCode);
        if (Security.IsNullOrBad(targetSecurity))
        {
            throw new System.InvalidOperationException("画线社区跳转目标无效。");
        }

        // Without a registered dispatcher the jump throws and no panel changes.
        var dispatcher = ServiceLocator.TryGetService<ISecuritySelectionDispatcher>()
            ?? throw new System.InvalidOperationException("当前客户端未注册合约联动分发器。");
        // The dispatch runs on the UI thread because it changes the selected security of the
        // owner's panel group. A null result from the UI call is treated as false before the cast
        // to bool.
        var dispatched = (bool)(await RunOnUiThreadAsync(
            () => dispatcher.Dispatch(
                context.Owner,
                targetSecurity,
                SecuritySelectionScopeKind.CurrentPanelGroup,
                SecuritySelectionSource.ExternalNavigation)) ?? false);

        // The period is checked against the supported set only after the dispatch, so it does not
        // change which security is shown. The value returned to the page is the dispatcher's own
        // result.
        if (!string.IsNullOrWhiteSpace(period))
        {
            var supportPeriod = SupportedDrawLinePeriods.Contains(period.Trim());
            LogHelper.Quote.LogWarn($"GalvaRiaCommunityBridge.jumpDrawLineProgramme: dispatched={dispatched}, security={targetSecurity}, period={period}, supportPeriod={supportPeriod}, managerWindowImplemented=false");
        }
        else
        {
            LogHelper.Quote.LogInfo($"GalvaRiaCommunityBridge.jumpDrawLineProgramme: dispatched={dispatched}, security={targetSecurity}");
        }

        return dispatched;
    }

    /// <summary>
    /// Accepts several parameter shapes. A bare string is the URL alone. An object is read by name,
    /// with "url" or "Url" for the URL and "windowtype", "windowType" or "type" for the type, the
    /// first non-blank one winning. An array is read by position. Null or any other kind gives
    /// three nulls.
    /// </summary>
    private static (string? Title, string? Url, string? WindowType) ExtractShowArgs(JsonElement? parameters)
    {
        if (parameters is null)
        {
            return (null, null, null);
        }

        var element = parameters.Value;
        if (element.ValueKind == JsonValueKind.String)
        {
            return (null, element.GetString(), null);
        }

        if (element.ValueKind == JsonValueKind.Object)
        {
            return (
                ReadString(element, "title"),
                FirstNonEmpty(ReadString(element, "url"), ReadString(element, "Url")),
                FirstNonEmpty(
                    ReadString(element, "windowtype"),
                    ReadString(element, "windowType"),
                    ReadString(element, "type")));
        }

        // For ["T", "/pages/x", "post"] the array gives title "T", URL "/pages/x" and type "post".
        // Elements past the third are ignored, and a non-string element at a position leaves that
        // slot null.
        if (element.ValueKind == JsonValueKind.Array)
        {
            string? title = null;
            string? url = null;
            string? windowType = null;
            var index = 0;
            foreach (var item in element.EnumerateArray())
            {
                var textValue = item.ValueKind == JsonValueKind.String ? item.GetString() : null;
                // The first object element found ends the scan, and only its named fields are
                // returned. For ["T", {"url": "u"}] the result is a null title with URL "u"; the
                // earlier positional title is dropped.
                if (item.ValueKind == JsonValueKind.Object)
                {
                    return (
                        ReadString(item, "title"),
                        FirstNonEmpty(ReadString(item, "url"), ReadString(item, "Url")),
                        FirstNonEmpty(
                            ReadString(item, "windowtype"),
                            ReadString(item, "windowType"),
                            ReadString(item, "type")));
                }

                switch (index)
                {
                    case 0:
                        title = textValue;
                        break;
                    case 1:
                        url = textValue;
                        break;
                    case 2:
                        windowType = textValue;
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
        // A path beginning with "/" can parse as an absolute file URI on some platforms, so such
        // input is treated as relative and resolved against the current page like any relative
        // URL.
        if (!Uri.TryCreate(trimmedUrl, UriKind.Absolute, out var uri)
            || (uri.IsFile && trimmedUrl.StartsWith('/')))
        {
            // When there is no usable current page URL to resolve against, the trimmed input is
            // returned as-is, with no host rewrite.
            if (!string.IsNullOrWhiteSpace(currentUrl)
                && Uri.TryCreate(currentUrl, UriKind.Absolute, out var baseUri)
                && Uri.TryCreate(baseUri, trimmedUrl, out var relativeResolved))
            {
                uri = relativeResolved;
            }
            else
            {
                return trimmedUrl;
            }
        }

        if (!string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(uri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase))
        {
            return uri.ToString();
        }

        var path = uri.AbsolutePath;
        var normalizedPath = path switch
        {
            var value when value.StartsWith("/pages/", StringComparison.OrdinalIgnoreCase) =>
                "/community/pc/" + value["/pages/".Length..],
            var value when value.StartsWith("/community/pc/", StringComparison.OrdinalIgnoreCase) => value,
            _ => path
        };

        // Port -1 makes UriBuilder drop the port, so the default https port is used. The query and
        // fragment come from the source URI, because the builder starts from it.
        var builder = new UriBuilder(uri)
        {
            Scheme = Uri.UriSchemeHttps,
            Host = "forum.tradehub.example",
            Port = -1,
            Path = normalizedPath
        };

        var normalizedUrl = builder.Uri.ToString();
        LogHelper.Quote.LogWarn($"GalvaRiaCommunityBridge.NormalizeCommunityPopupUrl: rewrite popup url from {uri} to {normalizedUrl}");
        return normalizedUrl;
    }

    /// <summary>
    /// Blank means null, empty or whitespace-only. Values are tried in order, the first non-blank
    /// one is returned untrimmed, and null comes back when all are blank.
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
    /// One literal id plus the ids of eleven periods from day to sixty minutes are collected.
    /// Duplicates would just collapse in the set.
    /// </summary>
    private static System.Collections.Generic.HashSet<string> CreateSupportedDrawLinePeriods()
    {
        return new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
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
    /// Week, month and year ids are one more than the period's real id, and every other period uses
    /// the real id as is. Formatting with the invariant culture keeps the digits in the plain form
    /// the page compares against.
    /// </summary>
    private static string GetDrawLinePeriodId(Period period)
    {
        var id = period.GetRealId();
        if (period == Periods.week || period == Periods.month || period == Periods.year)
        {
            id += 1;
        }

        return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
