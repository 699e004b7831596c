/*
 * Shared base for web bridge objects. It decides which URL hosts receive the bridge, builds the
 * JavaScript injected at document start and after each navigation, and supplies the native
 * handlers that answer page calls by method name. The document-start script first writes the
 * diagnostics flag, then either the legacy compatibility layer or the minimal call/receive script,
 * and finally the subclass bootstrap and patch scripts. Pages send JSON requests carrying id,
 * method and params. BuildHandlers maps those method names to async handlers, and the injected
 * script matches each reply to its waiting promise by id through __galvariaBridge.receive.
 * Subclasses customise the result through the abstract and virtual members.
 */
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using GalvaRia.Business.Authentication;
using GalvaRia.Interface.Auth;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl;

/// <summary>
/// 桥对象基类（抽象类，仅在本程序集可见）。
/// 把业务详情类桥对象共通的部分沉到这里，业务详情类只声明：
/// <list type="number">
/// <item><description>唯一标识 <see cref="Name"/>：用于日志输出等识别场景。</description></item>
/// <item><description>允许访问的主域 <see cref="AllowedRootHosts"/>：决定哪些 URL 会触发该桥对象的注入。</description></item>
/// </list>
/// 其余部分——document-start 注入脚本、URL 匹配、响应方 handler 集合、Cookie 注入——
/// 全部由本基类实现。
/// </summary>
internal abstract class GalvaRiaWebBridgeObjectBase
{
    /// <summary>
    /// This name must match window.webkit.messageHandlers.galvariaBridge in both injected scripts.
    /// It is applied to the macOS environment by TrySetScriptHandlerMessageName.
    /// </summary>
    protected const string BridgeScriptHandlerName = "galvariaBridge";

    /// <summary>
    /// 桥对象上 ProtocolVersion 属性的 key 名。
    /// </summary>
    protected const string BridgeProtocolVersionPropertyName = "protocolVersion";

    /// <summary>
    /// 当前协议版本。
    /// </summary>
    protected const string BridgeProtocolVersion = "1.0";

    /// <summary>
    /// Created on the first CreateBridgeObject call and reused afterwards, so every call returns
    /// the same instance. Lazy's default mode also lets only one thread run the factory.
    /// </summary>
    private readonly Lazy<CalreVioWebBridgeObject> _bridgeObject;

    /// <summary>
    /// 本业务的唯一标识，用于日志输出等识别场景。
    /// </summary>
    public abstract string Name { get; }

    /// <summary>
    /// 允许注入桥对象的主域。
    /// 匹配时 Host 必须等于某个主域或以 ".{主域}" 结尾。
    /// </summary>
    protected abstract IReadOnlyCollection<string> AllowedRootHosts { get; }

    /// <summary>
    /// 判定桥对象是否已按当前协议版本安装的 JS 条件表达式。
    /// </summary>
    protected static string BridgeProtocolCheckScript =>
        "window.__galvariaBridge && window.__galvariaBridge.protocolVersion === '1.0'";

    /// <summary>
    /// 写入桥对象字面量中的协议版本成员。
    /// </summary>
    protected static string BridgeProtocolObjectLiteral => "protocolVersion: '1.0'";

    /// <summary>
    /// The factory below is only stored here. It does not run until CreateBridgeObject first reads
    /// Value, so passing this does not touch the subclass before its constructor has finished.
    /// </summary>
    protected GalvaRiaWebBridgeObjectBase()
    {
        _bridgeObject = new Lazy<CalreVioWebBridgeObject>(() => new GalvaRiaLegacyWebBridgeObject(this));
    }

    /// <summary>
    /// 旧公共脚本的引导参数。
    /// 默认返回 <see cref="GalvaRiaLegacyBridgeBootstrap.Empty"/>；
    /// 需要为旧入口脚本提供产品代码等参数的业务详情类可以覆盖本属性。
    /// </summary>
    protected virtual GalvaRiaLegacyBridgeBootstrap LegacyBootstrap => GalvaRiaLegacyBridgeBootstrap.Empty;

    /// <summary>
    /// 允许额外追加到旧公共脚本 external 能力名单中的方法。
    /// </summary>
    protected virtual IEnumerable<string> AdditionalExternalMethodNames => Array.Empty<string>();

    /// <summary>
    /// Names added here join the Util name list written into the legacy script, after the common
    /// names, with blanks and case-insensitive duplicates dropped. Each resulting stub forwards to
    /// 'Util.&lt;name&gt;', so a handler with that key, for example from ExtraHandlers, is what
    /// answers it.
    /// </summary>
    protected virtual IEnumerable<string> AdditionalUtilMethodNames => Array.Empty<string>();

    /// <summary>
    /// 允许业务详情类追加自己的 handler。
    /// </summary>
    protected virtual IEnumerable<KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>> ExtraHandlers =>
        Array.Empty<KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>>();

    /// <summary>
    /// 业务子类用于注入页面专属脚本的钩子。
    /// </summary>
    protected virtual string BuildBootstrapScript() => string.Empty;

    /// <summary>
    /// 页面首次加载完成后，用于后续动态处理文档的补偿脚本。
    /// </summary>
    protected virtual string BuildRuntimeAugmentationScript() => string.Empty;

    /// <summary>
    /// Each patch adds its document-start script without any URL test. Its navigation-completed
    /// script is added only when Matches accepts the current URL.
    /// </summary>
    protected virtual IEnumerable<CalreVioWebPagePatch> Patches => Array.Empty<CalreVioWebPagePatch>();

    /// <summary>
    /// 是否注入旧公共脚本的 Util/external/API/cefAPI 兼容层。
    /// 默认开启；关闭时只注入精简版桥脚本。
    /// </summary>
    protected virtual bool IsLegacyProtocolEnabled => true;

    /// <summary>
    /// 是否注册旧公共脚本的 legacy handler。
    /// 开启后，旧页面可以直接通过 webview.postMessage 调用 Util.* 和 external.*。
    /// </summary>
    protected virtual bool AreLegacyHandlersEnabled => true;

    /// <summary>
    /// 是否注入 base IIFE 进入探针（详见 BuildBaseDocumentStartScript）。
    /// 默认开启。
    /// </summary>
    protected virtual bool IsBaseEntryDiagnosticEnabled => true;

    /// <summary>
    /// 获取桥接对象实例（由 GalvaRiaWebBridge 调用）。
    /// 返回延迟创建的 <see cref="GalvaRiaLegacyWebBridgeObject"/>。
    /// </summary>
    internal CalreVioWebBridgeObject CreateBridgeObject() => _bridgeObject.Value;

    /// <summary>
    /// 判断 URL 的 Host 是否属于允许的主域。
    /// </summary>
    internal virtual bool IsAllowed(Uri uri)
    {
        // A null URI is rejected before Host is read.
        if (uri == null) return false;

        // An empty AllowedRootHosts collection means no URL is ever allowed.
        foreach (var allowedRootHost in AllowedRootHosts)
        {
            if (uri.Host.Equals(allowedRootHost, StringComparison.OrdinalIgnoreCase))
                return true;

            // The leading dot makes this a label boundary test. With root 'example.com',
            // 'a.example.com' passes through this line and 'example.com' passes through the line
            // above, but 'badexample.com' fails both.
            if (uri.Host.EndsWith("." + allowedRootHost, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    internal virtual void ConfigureEnvironment(WebViewEnvironmentRequestedEventArgs args)
    {
        // Only the Apple WKWebView environment gets the script handler name. Other environments
        // are returned untouched.
        if (args is AppleWKWebViewEnvironmentRequestedEventArgs)
            TrySetScriptHandlerMessageName(args);
    }

    /// <summary>
    /// The order is fixed. The diagnostics flag must come first because the bridge script reads
    /// window.__galvariaDiagEnabled. The bridge comes next, then the subclass bootstrap and the
    /// patch scripts, so those run after the bridge is installed.
    /// </summary>
    internal string BuildDocumentStartScript()
    {
        var builder = new StringBuilder();
        builder.AppendLine(BuildDiagnosticsFlagScript());
        // Exactly one of the two branches installs window.__galvariaBridge. This flag picks the
        // full Util/external/API/cefQuery layer or the call/receive-only script.
        if (IsLegacyProtocolEnabled)
        {
            // Util names are built as getHxProduct (only when a product code exists), then the
            // common names, then subclass additions. External names are the common list plus
            // additions. In both lists a name that repeats ignoring case keeps its first spelling.
            builder.AppendLine(BuildBaseDocumentStartScript(
                LegacyBootstrap,
                MergeMethodNames(GalvaRiaLegacyExternalBridge.MethodNames, AdditionalExternalMethodNames),
                MergeMethodNames(BuildLegacyUtilMethodNames(), AdditionalUtilMethodNames),
                IsBaseEntryDiagnosticEnabled));
        }
        else
        {
            builder.AppendLine(BuildMinimalBridgeScript());
        }

        var bootstrapScript = BuildBootstrapScript();
        // An empty bootstrap result is skipped so no blank line is added to the script.
        if (!string.IsNullOrEmpty(bootstrapScript))
            builder.AppendLine(bootstrapScript);

        // Patches are asked for their document-start script regardless of URL. URL matching
        // happens only in BuildNavigationCompletedScriptAsync.
        foreach (var patch in Patches)
        {
            var script = patch.BuildDocumentStartScript();
            if (!string.IsNullOrEmpty(script))
                builder.AppendLine(script);
        }

        return builder.ToString();
    }

    /// <summary>
    /// 精简版 JS Bridge：不启用旧协议时注入，只提供 call/receive 通道。
    /// 每个页面加载都会注入这段脚本，必须保证幂等。
    /// </summary>
    private static string BuildMinimalBridgeScript()
    {
        // Because of the protocol check at the top, a re-injection returns at once and keeps the
        // pending map and __galvariaBridge from the first run. Call ids look like
        // 'galvaria_<milliseconds>_<counter>' and wait in pending until receive gets a response
        // with the same id; responses with missing or unknown ids are ignored. If neither
        // chrome.webview nor the WebKit galvariaBridge handler exists, the promise rejects
        // immediately and its pending entry is removed. invokeCSharpAction is defined only when
        // the page has none.
        return $$"""
(function () {
  if ({{BridgeProtocolCheckScript}}) { return; }
  var pending = {};
  var seed = 0;
  function nextId() { seed += 1; return 'galvaria_' + Date.now() + '_' + seed; }
  function nativePoster(text) {
    if (window.chrome && window.chrome.webview && typeof window.chrome.webview.postMessage === 'function') {
      window.chrome.webview.postMessage(text); return true;
    }
    if (window.webkit && window.webkit.messageHandlers && window.webkit.messageHandlers.galvariaBridge) {
      window.webkit.messageHandlers.galvariaBridge.postMessage(text); return true;
    }
    return false;
  }
  function call(method, data) {
    return new Promise(function (resolve, reject) {
      var id = nextId();
      pending[id] = { resolve: resolve, reject: reject };
      if (!nativePoster(JSON.stringify({ id: id, method: method, params: data === undefined ? null : data }))) {
        delete pending[id];
        reject(new Error('GalvaRia native bridge channel is unavailable: ' + method));
      }
    });
  }
  function receive(response) {
    if (!response || !response.id || !pending[response.id]) { return; }
    var cb = pending[response.id]; delete pending[response.id];
    if (response.ok) { cb.resolve(response.result); } else { var error = new Error(response.error || 'GalvaRia bridge call failed'); error.code = response.errorCode || 'handler_error'; cb.reject(error); }
  }
  window.__galvariaBridge = { {{BridgeProtocolObjectLiteral}}, call: call, receive: receive, __nativePoster: function (payload) { nativePoster(typeof payload === 'string' ? payload : JSON.stringify(payload)); } };
  window.invokeCSharpAction = window.invokeCSharpAction || function (data) {
    try { nativePoster(typeof data === 'string' ? data : JSON.stringify(data)); } catch (e) {}
  };
})();
""";
    }

    /// <summary>
    /// Later groups overwrite earlier keys: GalvaRia handlers, then legacy external and Util
    /// handlers, then ExtraHandlers. A subclass can therefore replace any built-in handler by
    /// reusing its name.
    /// </summary>
    internal virtual IReadOnlyDictionary<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>> BuildHandlers()
    {
        // Keys compare ignoring case, so a request for 'util.openurl' finds 'Util.openURL'.
        var handlers = new Dictionary<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(StringComparer.OrdinalIgnoreCase);

        foreach (var handler in BuildGalvaRiaHandlers())
            handlers[handler.Key] = handler.Value;

        // This switch is independent of IsLegacyProtocolEnabled. The legacy handlers can be
        // registered while only the minimal script is injected, and pages then reach them by
        // calling __galvariaBridge.call("Util.x").
        if (AreLegacyHandlersEnabled)
        {
            // When AreLegacyHandlersEnabled is false, none of the external.* or Util.* keys are
            // registered. A subclass can still add its own through ExtraHandlers.
            foreach (var handler in BuildLegacyExternalHandlers())
                handlers[handler.Key] = handler.Value;

            foreach (var handler in BuildLegacyUtilHandlers())
                handlers[handler.Key] = handler.Value;
        }

        foreach (var handler in ExtraHandlers)
            handlers[handler.Key] = handler.Value;

        return handlers;
    }

    private IEnumerable<KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>> BuildGalvaRiaHandlers()
    {
        // The theme object from GalvaRiaWebThemeProtocol is returned as is for serialization back
        // to the page.
        yield return new("GalvaRia.getTheme",
            (_, _) => Task.FromResult<object?>(GalvaRiaWebThemeProtocol.GetCurrent()));
        // The raw request parameters are passed through unchanged, and the protocol's return value
        // becomes the result.
        yield return new("GalvaRia.reportCbas",
            (request, _) => Task.FromResult<object?>(GalvaRiaWebCbasProtocol.Report(request.Parameters)));
        // Target of the base-iife-entry probe in the legacy script, as well as of other page
        // diagnostics.
        yield return new("GalvaRia.diagnosticLog",
            (request, _) => WriteDiagnosticLogAsync(request));
    }

    private IEnumerable<KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>> BuildLegacyExternalHandlers()
    {
        // Window operations go through RunOnUiThreadAsync because they change Avalonia window
        // state, which is done on the UI thread.
        yield return new("external.closeWebDlg",
            (_, context) => RunOnUiThreadAsync(() => CloseWindow(context)));
        yield return new("external.setWindowRect",
            (request, context) => RunOnUiThreadAsync(() => SetWindowRect(request, context)));
        yield return new("external.minimizeWindow",
            (_, context) => RunOnUiThreadAsync(() => MinimizeWindow(context)));
        yield return new("external.maximizeWindow",
            (_, context) => RunOnUiThreadAsync(() => MaximizeWindow(context)));
        // Acknowledged with true without moving the window.
        yield return new("external.moveWindowByMessage",
            (_, _) => Task.FromResult<object?>(true));
        // With case-insensitive keys, this entry and the next collapse into a single dictionary
        // slot. Both map to HandleWindow, so either spelling behaves the same.
        yield return new("external.handlewindow",
            (request, context) => RunOnUiThreadAsync(() => HandleWindow(request, context)));
        yield return new("external.handleWindow",
            (request, context) => RunOnUiThreadAsync(() => HandleWindow(request, context)));
    }

    private IEnumerable<KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>> BuildLegacyUtilHandlers()
    {
        // getHxProduct is registered only when a product code exists, the same condition under
        // which BuildLegacyUtilMethodNames emits its JS stub.
        if (LegacyBootstrap.HasProductCode)
        {
            // The product code is read once when the handlers are built, and the closure returns
            // that captured value.
            var productCode = LegacyBootstrap.ProductCode;
            yield return new("Util.getHxProduct",
                (_, _) => Task.FromResult<object?>(productCode));
        }

        yield return new("Util.getHxVer",
            (_, _) => Task.FromResult<object?>(GetSafeExeVersion()));
        yield return new("Util.getSkinName",
            (_, _) => Task.FromResult<object?>(GetSkinName()));
        yield return new("Util.getConnectInfo",
            (_, _) => Task.FromResult<object?>(BuildConnectInfo()));
        yield return new("Util.isGuestAccount",
            (_, _) => Task.FromResult<object?>(IsGuestAccount()));
        // openURL, openURL2 and OpenQuestionDlg all share OpenUrlAsync, which accepts only
        // http/https addresses.
        yield return new("Util.openURL",
            (request, _) => OpenUrlAsync(request));
        yield return new("Util.openURL2",
            (request, _) => OpenUrlAsync(request));
        // Accepts an http/https address or a readable local image file; see OpenPictureAsync.
        yield return new("Util.pictureViewer",
            (request, _) => OpenPictureAsync(request));
        yield return new("Util.OpenQuestionDlg",
            (request, _) => OpenUrlAsync(request));
    }

    /// <summary>
    /// 旧公共脚本 Util.getConnectInfo 的返回值：以 "|" 分隔的 key=value 列表。
    /// </summary>
    protected virtual string BuildConnectInfo()
    {
        // Each field falls back independently: service value, then CurrentUser, then an empty
        // string. Different fields can therefore come from different sources when the service
        // leaves some of them null.
        var service = ServiceLocator.TryGetService<IAuthenticationService>();
        var account = service?.Account ?? CurrentUser.Account ?? string.Empty;
        var userId = service?.UserId ?? CurrentUser.UserId ?? string.Empty;
        var userName = service?.UserName ?? CurrentUser.UserName ?? string.Empty;

        // For userId 'u1', userName 'n' and account 'a' the result is 'QSID=|Commpany= |Counter=
        // |UserId=u1|UserName=n|Account=a'. The first three fields always carry the fixed text
        // shown.
        var connectInfo = string.Join("|",
            "QSID=",
            "Commpany= ",
            "Counter= ",
            "UserId=" + userId,
            "UserName=" + userName,
            "Account=" + account);

        // Only whether each value is set is logged, not the values themselves.
        LogHelper.Quote.LogInfo(
            $"GalvaRiaWebBridge[{Name}].getConnectInfo: accountSet={!string.IsNullOrEmpty(account)}, userIdSet={!string.IsNullOrEmpty(userId)}, userNameSet={!string.IsNullOrEmpty(userName)}");
        return connectInfo;
    }

    /// <summary>
    /// The result is the cookie script, then the runtime augmentation script, then the
    /// navigation-completed script of each patch that matches the current URL, with each patch
    /// script preceded by a newline.
    /// </summary>
    internal async Task<string> BuildNavigationCompletedScriptAsync(GalvaRiaWebBridgeContext context)
    {
        var builder = new StringBuilder();
        // The cookie script ends with a newline when it is non-empty, and is empty when no cookies
        // are available.
        builder.Append(await BuildCookieInjectionScriptAsync());
        builder.Append(BuildRuntimeAugmentationScript());

        // If CurrentUrl is not an absolute URI, patch scripts are skipped but the cookie and
        // augmentation parts are still returned.
        if (Uri.TryCreate(context.CurrentUrl, UriKind.Absolute, out var uri))
        {
            foreach (var patch in Patches)
            {
                if (!patch.Matches(uri))
                    continue;

                var script = patch.BuildNavigationCompletedScript();
                if (!string.IsNullOrEmpty(script))
                {
                    builder.Append('\n');
                    builder.Append(script);
                }
            }
        }

        return builder.ToString();
    }

    private static string BuildDiagnosticsFlagScript()
    {
        // Written as a bare JS literal true or false. Both the base entry probe and later scripts
        // compare window.__galvariaDiagEnabled against false.
        var enabled = GalvaRiaWebDiagnostics.IsEnabled ? "true" : "false";
        // The try/catch keeps a failing assignment from throwing out of this statement. That
        // matters because everything after it is concatenated into the same injected
        // document-start script.
        return "(function () { try { window.__galvariaDiagEnabled = " +
               enabled +
               "; } catch (e) {} })();";
    }

    /// <summary>
    /// 旧公共脚本兼容层的主入口脚本，在 document-start 注入页面。
    /// </summary>
    protected static string BuildBaseDocumentStartScript(
        GalvaRiaLegacyBridgeBootstrap bootstrap,
        IReadOnlyCollection<string> externalMethodNames,
        IReadOnlyCollection<string> utilMethodNames,
        bool emitBaseEntryDiagnostic)
    {
        // bool 安全转成 JS true/false
       var diagFlag = emitBaseEntryDiagnostic ? "true" : "false";

        // The assignments run inside the template after window.__galvariaBridgeBootstrap is reused
        // or created, so the bootstrap object survives re-injection. An empty bootstrap yields an
        // empty string and leaves the placeholder line blank.
        var bootstrapAssignmentsScript = BuildBootstrapAssignmentScript(bootstrap);
        // The JSON arrays are valid JavaScript array literals and go straight into attachMethods.
        // For each name, attachMethods adds a stub only where the target lacks that member, so
        // functions the page already defined are kept. A stub sends a single argument as is,
        // several arguments as an array, and no argument as null, to '<prefix>.<name>'.
        var externalMethodNamesJson = JsonHelper.SerializeObjectByModel(externalMethodNames);
        // Util and external are then installed as window properties whose setter merges only
        // missing members into the existing object. A page assigning window.Util = {...} therefore
        // keeps the bridge stubs and gains its own new members. Where defineProperty throws, a
        // plain assignment is used instead.
        var utilMethodNamesJson = JsonHelper.SerializeObjectByModel(utilMethodNames);

        // This is a $$ raw string, so single braces are plain JavaScript and only {{...}} is
        // interpolated. The __GALVARIA_* placeholders are filled in afterwards by Replace. The
        // entry probe posts through chrome.webview before the protocol check, so it fires on every
        // injection, and earlyReturn tells a re-injection apart from a first install. It runs only
        // when both the C# flag and the page flag allow it.
        var template = $$"""
(function () {
  // base-iife-entry：必须放在 IIFE 第一行。这是判断 document-start 注入是否真的执行的唯一可靠信号。
  // 之前的排查发现 frame-entry / __galvariaBridge 都不出现，需要更靠前的探针来区分"脚本根本没跑" vs "跑了但中途异常"。
  // 当 GalvaRiaWebDiagnostics.IsEnabled=false 时，window.__galvariaDiagEnabled 会被前置脚本写为 false，此处直接跳过。
  try {
    if ({{diagFlag}} && window.__galvariaDiagEnabled !== false && window.chrome && window.chrome.webview && typeof window.chrome.webview.postMessage === 'function') {
      window.chrome.webview.postMessage(JSON.stringify({
        id: 'galvaria_base_entry_' + Date.now() + '_' + Math.floor(Math.random() * 10000),
        method: 'GalvaRia.diagnosticLog',
        params: {
          kind: 'base-iife-entry',
          url: (function () { try { return location.href; } catch (e) { return ''; } })(),
          earlyReturn: !!({{BridgeProtocolCheckScript}}),
          readyState: (document && document.readyState) || '',
          isTop: (function () { try { return window.top === window; } catch (e) { return false; } })()
        }
      }));
    }
  } catch (eEntry) { /* swallow */ }

  if ({{BridgeProtocolCheckScript}}) {
    return;
  }

  var pending = {};
  var seed = 0;
  var bootstrap = window.__galvariaBridgeBootstrap || {};
  window.__galvariaBridgeBootstrap = bootstrap;
  __GALVARIA_BOOTSTRAP_ASSIGNMENTS__

  function nextId() {
    seed += 1;
    return 'galvaria_' + Date.now() + '_' + seed;
  }

  function normalizeParams(params) {
    if (Array.isArray(params) && params.length === 1) {
      return params[0];
    }
    return params === undefined ? null : params;
  }

  if (typeof window.invokeCSharpAction !== 'function') {
    window.invokeCSharpAction = function (data) {
      if (window.chrome && window.chrome.webview && typeof window.chrome.webview.postMessage === 'function') {
        window.chrome.webview.postMessage(data);
        return;
      }

      if (window.webkit && window.webkit.messageHandlers) {
        if (window.webkit.messageHandlers.galvariaBridge) {
          window.webkit.messageHandlers.galvariaBridge.postMessage(data);
          return;
        }

        if (window.webkit.messageHandlers.postAvWebViewMessage) {
          window.webkit.messageHandlers.postAvWebViewMessage.postMessage(data);
          return;
        }
      }

      throw new Error('GalvaRia native bridge channel is unavailable');
    };
  }

  function mergeMissingMembers(target, source, skipKey) {
    if (!source || typeof source !== 'object') {
      return target;
    }
    Object.keys(source).forEach(function (key) {
      if (key === skipKey) {
        return;
      }
      if (target[key] === undefined) {
        target[key] = source[key];
      }
    });
    return target;
  }

  function installStableObject(name, target) {
    try {
      Object.defineProperty(window, name, {
        configurable: true,
        enumerable: true,
        get: function () { return target; },
        set: function (value) {
          mergeMissingMembers(target, value);
        }
      });
    } catch (error) {
      window[name] = target;
    }
    return target;
  }

  function installStableApi(apiUse) {
    var api = window.API && typeof window.API === 'object' ? window.API : {};
    try {
      Object.defineProperty(api, 'use', {
        configurable: true,
        enumerable: true,
        get: function () { return apiUse; },
        set: function (value) {
          if (typeof value === 'function') {
            window.__galvariaOriginalApiUse = value;
          }
        }
      });
    } catch (error) {
      api.use = apiUse;
    }

    try {
      Object.defineProperty(window, 'API', {
        configurable: true,
        enumerable: true,
        get: function () { return api; },
        set: function (value) {
          mergeMissingMembers(api, value, 'use');
          if (value && typeof value.use === 'function') {
            window.__galvariaOriginalApiUse = value.use;
          }
        }
      });
    } catch (error) {
      window.API = api;
    }
    return api;
  }

  function call(method, data) {
    if (typeof window.invokeCSharpAction !== 'function') {
      return Promise.reject(new Error('GalvaRia bridge is unavailable: ' + method));
    }
    if (window.console && console.info) {
      console.info('[GalvaRiaBridge] request', method, data);
    }
    return new Promise(function (resolve, reject) {
      var id = nextId();
      pending[id] = { resolve: resolve, reject: reject, method: method };
      window.invokeCSharpAction(JSON.stringify({
        id: id,
        method: method,
        params: data === undefined ? null : data
      }));
    });
  }

  function receive(response) {
    if (!response || !response.id || !pending[response.id]) {
      // 探针：未匹配到 pending 的 response，便于排查 receive 是否被 page 重写或 id 丢失。
      try {
        if (typeof window.__galvariaLoginProbe === 'function') {
          window.__galvariaLoginProbe('bridge-receive-orphan', response && response.id ? String(response.id) : '', response ? (response.ok ? 'ok' : 'err') : 'null', '');
        }
      } catch (eOrp) {}
      return;
    }
    var callbacks = pending[response.id];
    delete pending[response.id];
    if (window.console && console.info) {
      console.info('[GalvaRiaBridge] response', callbacks.method, response.ok ? 'success' : 'error', response.ok ? response.result : response.error);
    }
    // 探针：记录 native 端把结果回写到 JS 的事件，验证 InvokeScript 链路是否真的到 page。
    try {
      if (typeof window.__galvariaLoginProbe === 'function') {
        var __recvPreview = '';
        try { __recvPreview = response.ok ? JSON.stringify(response.result).slice(0, 160) : String(response.error || ''); } catch (ePv) { __recvPreview = '<unstringifiable>'; }
        window.__galvariaLoginProbe('bridge-receive', callbacks.method, response.ok ? 'ok' : 'err', __recvPreview);
      }
    } catch (eRcv) {}
    if (response.ok) {
      callbacks.resolve(response.result);
      return;
    }
    var bridgeError = new Error(response.error || 'GalvaRia bridge call failed');
    bridgeError.code = response.errorCode || 'handler_error';
    callbacks.reject(bridgeError);
  }

  function apiUse(options) {
    options = options || {};
    var method = options.method || '';
    return call(method, normalizeParams(options.data)).then(function (result) {
      if (typeof options.success === 'function') {
        options.success(result);
      }
      return result;
    }).catch(function (error) {
      if (typeof options.error === 'function') {
        options.error(-1, error && error.message ? error.message : String(error));
      } else if (typeof options.notClient === 'function') {
        options.notClient(error);
      } else if (window.console && console.error) {
        console.error('[GalvaRiaBridge] ' + method + ' failed', error);
      }
    });
  }

  function attachMethods(target, prefix, names) {
    names.forEach(function (name) {
      target[name] = target[name] || function () {
        var args = Array.prototype.slice.call(arguments);
        var payload = args.length <= 1 ? args[0] : args;
        return call(prefix + '.' + name, payload === undefined ? null : payload);
      };
    });
    return target;
  }

  window.__galvariaBridge = { {{BridgeProtocolObjectLiteral}}, call: call, receive: receive };

  window.cefNewSession = window.cefNewSession || function (name) {
    return { sessionId: 'galvaria_' + (name || 'session') + '_' + Date.now() };
  };

  window.cefQuery = window.cefQuery || function (options) {
    var request = {};
    try {
      request = JSON.parse(options.request || '{}');
    } catch (error) {
      if (typeof options.onFailure === 'function') {
        options.onFailure(-1, error.message || String(error));
      }
      return 0;
    }

    call(request.method || '', normalizeParams(request.params)).then(function (result) {
      if (typeof options.onSuccess === 'function') {
        try { options.onSuccess(result); } catch (eCb) {}
      }
    }).catch(function (error) {
      if (typeof options.onFailure === 'function') {
        options.onFailure(-1, error && error.message ? error.message : String(error));
      }
    });
    return Date.now();
  };

  window.cefQueryCancel = window.cefQueryCancel || function () {};

  installStableApi(apiUse);

  var externalObject = attachMethods(window.external || {}, 'external', {{externalMethodNamesJson}});
  externalObject.createObject = externalObject.createObject || function (name) {
    if (/util/i.test(name)) {
      return window.Util;
    }
    if (/external/i.test(name)) {
      return window.external;
    }
    return window[name] || {};
  };
  externalObject.getUserPath = externalObject.getUserPath || function () { return ''; };
  installStableObject('external', externalObject);

  var utilObject = attachMethods(window.Util || {}, 'Util', {{utilMethodNamesJson}});
  installStableObject('Util', utilObject);

  // QQ / 微博 thirdback 的 cefAPI.min.js 在页面 JS 启动时同步读取 Util.getHxVer() / Util.getHxProduct()，
  // 必须返回字符串本体而不是 Promise，否则会拼出 client_ver=undefined_xxx → platform=pcother → 静默放弃登录。
  // 这里在 base IIFE 内部把同步 stub 直接覆盖到 attachMethods 安装的 Promise stub 之上，
  // 不再依赖后续 login bootstrap IIFE 是否成功执行（之前观察到拼接脚本中第二个 IIFE 在 doc-start 阶段未运行）。
  var __galvariaLoginProductCode = __GALVARIA_LOGIN_PRODUCT_CODE__;
  var __galvariaLoginClientVersion = __GALVARIA_LOGIN_CLIENT_VERSION__;
  if (__galvariaLoginClientVersion) {
    var __syncGetHxVer = function () {
      var argsHv = Array.prototype.slice.call(arguments);
      var optHv = argsHv.length > 0 ? argsHv[0] : null;
      if (optHv && typeof optHv === 'object' && typeof optHv.success === 'function') {
        try { optHv.success(__galvariaLoginClientVersion); } catch (eHv) {}
      }
      return __galvariaLoginClientVersion;
    };
    utilObject.getHxVer = __syncGetHxVer;
    if (window.external) { try { window.external.getHxVer = __syncGetHxVer; } catch (eExtHv) {} }
  }
  if (__galvariaLoginProductCode) {
    var __syncGetHxProduct = function () {
      var argsHp = Array.prototype.slice.call(arguments);
      var optHp = argsHp.length > 0 ? argsHp[0] : null;
      if (optHp && typeof optHp === 'object' && typeof optHp.success === 'function') {
        try { optHp.success(__galvariaLoginProductCode); } catch (eHp) {}
      }
      return __galvariaLoginProductCode;
    };
    utilObject.getHxProduct = __syncGetHxProduct;
    if (window.external) { try { window.external.getHxProduct = __syncGetHxProduct; } catch (eExtHp) {} }
  }
})();
""";

        // The placeholders become JS literals. A set product code or client version is serialized
        // as a quoted string; otherwise '' makes the JS if-test false and leaves the Promise stubs
        // from attachMethods in place. When set, synchronous getHxVer and getHxProduct overwrite
        // those stubs on Util and external, return the string directly, and also call
        // options.success when the first argument carries one.
        var productCodeLiteral = bootstrap.HasProductCode
            ? JsonHelper.SerializeObjectByModel(bootstrap.ProductCode)
            : "''";
        // The client version and the product code are handled independently. Setting only one of
        // them overrides only the matching function.
        var clientVersionLiteral = bootstrap.HasClientVersion
            ? JsonHelper.SerializeObjectByModel(bootstrap.ClientVersion)
            : "''";

        // The first Replace below matches the placeholder only when this exact run of spaces
        // precedes it. Otherwise the second Replace substitutes the bare token, and the block
        // keeps whatever indentation stood before the token.
        var indent = "              ";
        var indentedAssignment = IndentScript(bootstrapAssignmentsScript, indent);

        // After an early return on re-injection, a first install adds several pieces. It defines
        // the call/receive channel and cefQuery, which parses options.request as JSON: on a parse
        // failure it calls onFailure(-1, message) and returns 0, otherwise it forwards and returns
        // Date.now(). It also installs window.API, whose use getter always yields apiUse, while a
        // use function the page assigns is only kept in window.__galvariaOriginalApiUse.
        // normalizeParams unwraps a one-element array, so [x] is sent as x.
        return template
            .Replace("__GALVARIA_LOGIN_PRODUCT_CODE__", productCodeLiteral)
            .Replace("__GALVARIA_LOGIN_CLIENT_VERSION__", clientVersionLiteral)
            .Replace("              __GALVARIA_BOOTSTRAP_ASSIGNMENTS__", indentedAssignment)
            .Replace("__GALVARIA_BOOTSTRAP_ASSIGNMENTS__", indentedAssignment);
    }

    /// <summary>
    /// On the UI thread the action runs inline; elsewhere it is dispatched with InvokeAsync and
    /// awaited. Either way, an exception from the action surfaces through the returned task.
    /// </summary>
    protected static async Task<object?> RunOnUiThreadAsync(Func<object?> action)
    {
        if (Dispatcher.UIThread.CheckAccess())
            return action();

        return await Dispatcher.UIThread.InvokeAsync(action);
    }

    protected static object? CloseWindow(GalvaRiaWebBridgeContext context)
    {
        var window = context.OwnerWindow;
        // A missing owner window answers false to the page instead of throwing.
        if (window == null)
        {
            LogHelper.Quote.LogWarn("GalvaRiaWebBridge.closeWebDlg: owner window not found.");
            return false;
        }

        // Close is posted at Background priority rather than called inline, so this handler
        // returns true before the window is actually closed.
        Dispatcher.UIThread.Post(window.Close, DispatcherPriority.Background);
        return true;
    }

    protected static object? MinimizeWindow(GalvaRiaWebBridgeContext context)
    {
        var window = context.OwnerWindow;
        // Without an owner window the page gets false and nothing changes.
        if (window == null)
            return false;

        window.WindowState = WindowState.Minimized;
        return true;
    }

    protected static object? MaximizeWindow(GalvaRiaWebBridgeContext context)
    {
        var window = context.OwnerWindow;
        if (window == null)
            return false;

        // This toggles: a maximized window goes to Normal, and any other state, including
        // minimized, goes to Maximized.
        window.WindowState = window.WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
        return true;
    }

    protected static object? RestoreWindow(GalvaRiaWebBridgeContext context)
    {
        var window = context.OwnerWindow;
        // Without an owner window the page gets false and nothing changes.
        if (window == null)
            return false;

        window.WindowState = WindowState.Normal;
        return true;
    }

    protected static object? SetWindowRect(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
    {
        var window = context.OwnerWindow;
        if (window == null)
            return false;

        // The first of 'width' or 'cx' that holds a number, or a string parsing as one, wins. A
        // missing or unusable value yields 0, which leaves that dimension unchanged. Only the size
        // is changed; no position is read.
        var width = ReadDouble(request.Parameters, "width", "cx");
        var height = ReadDouble(request.Parameters, "height", "cy");
        if (width > 0)
        {
            // The result is never smaller than the window's minimum. For example, width 200 with
            // MinWidth 400 sets 400.
            window.Width = Math.Max(width, window.MinWidth);
        }

        if (height > 0)
        {
            window.Height = Math.Max(height, window.MinHeight);
        }

        return true;
    }

    protected static object? HandleWindow(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
    {
        // op is lowercased, so 'Close' and 'CLOSE' both close the window. A missing or unknown op
        // reads as '' or falls to the default arm and returns true without acting.
        var op = ReadString(request.Parameters, "op").ToLowerInvariant();
        return op switch
        {
            "close" => CloseWindow(context),
            "min" or "minimize" => MinimizeWindow(context),
            "max" or "maximize" => MaximizeWindow(context),
            "restore" => RestoreWindow(context),
            "setsize" => SetWindowRect(request, context),
            _ => true
        };
    }

    protected static Task<object?> OpenUrlAsync(GalvaRiaWebBridgeRequest request)
    {
        // The 'url' property is tried first. If it is blank, the first string found by
        // ReadFirstString is used.
        var url = ReadUrlFromParameters(request.Parameters);
        // Anything that is not an absolute http or https URL throws here instead of returning
        // false.
        if (!IsHttpUrl(url))
            throw new InvalidOperationException("只允许打开 http/https 链接。");

        ExplorerHelper.OpenUrl(url);
        return Task.FromResult<object?>(true);
    }

    protected static Task<object?> OpenPictureAsync(GalvaRiaWebBridgeRequest request)
    {
        // Unlike OpenUrlAsync, this does not look for a top-level 'url' property first.
        // ReadFirstString reads it only when the parameters are a single object or an array item.
        var url = ReadFirstString(request.Parameters);
        if (string.IsNullOrWhiteSpace(url))
            throw new InvalidOperationException("图片地址为空。");

        // The address is accepted either as an http/https URL or as an existing local file that
        // Avalonia can decode as a Bitmap. Anything else throws.
        if (!IsHttpUrl(url) && !(File.Exists(url) && IsReadablePicture(url)))
            throw new InvalidOperationException("图片地址无效。");

        ExplorerHelper.OpenUrl(url);
        return Task.FromResult<object?>(true);
    }

    private static bool IsReadablePicture(string path)
    {
        try
        {
            // The whole image is decoded just to test that it is readable, then disposed at once.
            // Any decoding exception counts as not readable.
            using var bitmap = new Bitmap(path);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private Task<object?> WriteDiagnosticLogAsync(GalvaRiaWebBridgeRequest request)
    {
        // With diagnostics off the call still succeeds with true, so page probes never receive an
        // error.
        if (!GalvaRiaWebDiagnostics.ShouldEmitDiagnosticLog())
        {
            return Task.FromResult<object?>(true);
        }

        var parameters = request.Parameters;
        var kind = ReadString(parameters, "kind");
        // The URL is reduced to host plus path, so query strings and fragments never reach the
        // log.
        var url = NormalizeDiagnosticUrl(ReadString(parameters, "url"));
        var status = ReadString(parameters, "status");
        var ok = ReadString(parameters, "ok");
        var responseCode = ReadString(parameters, "responseCode");
        var method = ReadString(parameters, "method");
        var stage = ReadString(parameters, "stage");
        // Free-text fields are capped at 200 characters, and the payload at 300, to bound the size
        // of each log line.
        var message = Truncate(ReadString(parameters, "message"), 200);
        var payload = Truncate(ReadString(parameters, "payload"), 300);
        var responseMessage = Truncate(ReadString(parameters, "responseMessage"), 200);
        var error = Truncate(ReadString(parameters, "error"), 200);

        LogHelper.Quote.LogInfo(
            $"GalvaRiaWebBridge[{Name}].Diagnostic: kind={kind}, method={method}, stage={stage}, url={url}, status={status}, ok={ok}, responseCode={responseCode}, message={message}, payload={payload}, responseMessage={responseMessage}, error={error}");
        return Task.FromResult<object?>(true);
    }

    private static void TrySetScriptHandlerMessageName(WebViewEnvironmentRequestedEventArgs args)
    {
        try
        {
            // The property is looked up by name through reflection. If the args type has no
            // writable string ScriptHandlerMessageName, nothing is set and nothing is logged.
            var property = args.GetType().GetProperty("ScriptHandlerMessageName");
            if (property != null && property.CanWrite && property.PropertyType == typeof(string))
            {
                property.SetValue(args, BridgeScriptHandlerName);
                LogHelper.Quote.LogInfo("GalvaRiaWebBridge.Environment: macOS script handler name set to galvariaBridge.");
            }
        }
        catch (Exception exception)
        {
            // A failure here is logged as a warning and not rethrown, so environment setup
            // continues.
            LogHelper.Quote.LogWarn("GalvaRiaWebBridge.Environment: failed to set macOS script handler name, error=" + exception.Message);
        }
    }

    protected static string GetSafeExeVersion()
    {
        try
        {
            return ApplicationHelper.GetExeVersion();
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogWarn("GalvaRiaWebBridge.getHxVer: fallback version, error=" + exception.Message);
            return "1.0.0.0";
        }
    }

    protected static string GetSkinName()
    {
        return GalvaRiaWebThemeProtocol.GetCurrent().SkinName;
    }

    protected static bool IsGuestAccount()
    {
        var service = ServiceLocator.TryGetService<IAuthenticationService>();
        // The service's guest flag is used when a service is found. CurrentUser.isGuest applies
        // when the lookup yields null.
        return service?.isGuestUser ?? CurrentUser.isGuest;
    }

    protected static bool IsHttpUrl(string? url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
               (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    protected static string ReadUrlFromParameters(JsonElement? parameters)
    {
        var url = ReadString(parameters, "url");
        return string.IsNullOrWhiteSpace(url) ? ReadFirstString(parameters) : url;
    }

    /// <summary>
    /// Accepts 'x', ['x', ...], [{url:'x'}] or {url:'x'}. In an array the first string, or the
    /// first object with a non-blank url, wins and other items are skipped. For example, [1,
    /// {url:''}, 'a'] returns 'a'. Any other shape returns an empty string.
    /// </summary>
    protected static string ReadFirstString(JsonElement? parameters)
    {
        if (parameters == null)
            return string.Empty;

        var value = parameters.Value;
        if (value.ValueKind == JsonValueKind.String)
            return value.GetString() ?? string.Empty;

        if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                    return item.GetString() ?? string.Empty;

                if (item.ValueKind == JsonValueKind.Object)
                {
                    var itemUrl = ReadString(item, "url");
                    if (!string.IsNullOrWhiteSpace(itemUrl))
                        return itemUrl;
                }
            }
        }

        if (value.ValueKind == JsonValueKind.Object)
            return ReadString(value, "url");

        return string.Empty;
    }

    protected static string ReadString(JsonElement? parameters, string propertyName)
    {
        if (parameters == null)
            return string.Empty;

        return ReadString(parameters.Value, propertyName);
    }

    protected static string ReadString(JsonElement value, string propertyName)
    {
        // Only objects are searched. A missing property, or parameters that are an array or
        // scalar, yield an empty string.
        if (value.ValueKind == JsonValueKind.Object &&
            value.TryGetProperty(propertyName, out var property))
        {
            // Non-string values return JsonElement text: the number 5 gives '5', true gives
            // 'True', and null gives an empty string.
            return property.ValueKind == JsonValueKind.String
                ? property.GetString() ?? string.Empty
                : property.ToString();
        }

        return string.Empty;
    }

    protected static double ReadDouble(JsonElement? parameters, params string[] propertyNames)
    {
        // Null or non-object parameters give 0, which callers read as "not supplied".
        if (parameters == null || parameters.Value.ValueKind != JsonValueKind.Object)
            return 0;

        foreach (var propertyName in propertyNames)
        {
            if (!parameters.Value.TryGetProperty(propertyName, out var property))
                continue;

            if (property.ValueKind == JsonValueKind.Number && property.TryGetDouble(out var number))
                return number;

            // String values are parsed with the current culture's number format. A non-numeric
            // string moves on to the next property name.
            if (property.ValueKind == JsonValueKind.String && double.TryParse(property.GetString(), out number))
                return number;
        }

        return 0;
    }

    private static string BuildBootstrapAssignmentScript(GalvaRiaLegacyBridgeBootstrap bootstrap)
    {
        // With no bootstrap values the result is empty, and the placeholder in the template simply
        // disappears.
        if (!bootstrap.HasValue)
            return string.Empty;

        var builder = new StringBuilder();

        if (bootstrap.HasProductCode)
        {
            // The || keeps any value the page already put on window.__galvariaBridgeBootstrap, and
            // the code is serialized as a quoted literal.
            builder.Append("bootstrap.productCode = bootstrap.productCode || ");
            builder.Append(JsonHelper.SerializeObjectByModel(bootstrap.ProductCode));
            builder.AppendLine(";");
        }

        if (bootstrap.HasProductId)
        {
            // Same pattern as the product code: an existing productId on the page's bootstrap
            // object is kept.
            builder.Append("bootstrap.productId = bootstrap.productId || ");
            builder.Append(JsonHelper.SerializeObjectByModel(bootstrap.ProductId));
            builder.AppendLine(";");
        }

        // TrimEnd removes the final newline, so the indented block adds no trailing blank line.
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// CRLF is normalized first. Every line, including the first, gets the indent, and lines are
    /// rejoined with AppendLine. For example, 'a\nb' with two spaces becomes '  a', a newline, then
    /// '  b'.
    /// </summary>
    private static string IndentScript(string script, string indent)
    {
        if (string.IsNullOrEmpty(script))
            return string.Empty;

        var lines = script.Replace("\r\n", "\n").Split('\n');
        var builder = new StringBuilder();
        for (var index = 0; index < lines.Length; index++)
        {
            if (index > 0)
                builder.AppendLine();

            builder.Append(indent);
            builder.Append(lines[index]);
        }

        return builder.ToString();
    }

    private IEnumerable<string> BuildLegacyUtilMethodNames()
    {
        // getHxProduct comes first and only with a product code, mirroring the handler
        // registration in BuildLegacyUtilHandlers.
        if (LegacyBootstrap.HasProductCode)
            yield return "getHxProduct";

        foreach (var methodName in GalvaRiaLegacyUtilBridge.MethodNames)
        {
            yield return methodName;
        }
    }

    /// <summary>
    /// Order is kept, with common names before additional ones, and the first spelling of a
    /// case-insensitive duplicate survives. For example, ['openURL','getHxVer'] plus
    /// ['OPENURL','x',' '] gives ['openURL','getHxVer','x'].
    /// </summary>
    private static IReadOnlyCollection<string> MergeMethodNames(IEnumerable<string> commonMethodNames, IEnumerable<string> additionalMethodNames)
    {
        var names = new List<string>();
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var methodName in commonMethodNames)
        {
            if (string.IsNullOrWhiteSpace(methodName) || !seenNames.Add(methodName))
                continue;

            names.Add(methodName);
        }

        foreach (var methodName in additionalMethodNames)
        {
            if (string.IsNullOrWhiteSpace(methodName) || !seenNames.Add(methodName))
                continue;

            names.Add(methodName);
        }

        return names;
    }

    private static IReadOnlyList<KeyValuePair<string, string>> ParseCookiePairs(string? cookies)
    {
        var cookiePairs = new List<KeyValuePair<string, string>>();
        if (string.IsNullOrWhiteSpace(cookies))
            return cookiePairs;

        // Empty segments are dropped and each part is trimmed before the '=' is searched for.
        var parts = cookies.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var part in parts)
        {
            var delimiterIndex = part.IndexOf('=');
            // A part with no '=' (index -1) or with '=' first (index 0, empty name) is skipped.
            // For 'a=1; b=x=y; =z; c' the pairs are a→'1' and b→'x=y'.
            if (delimiterIndex <= 0)
                continue;

            var name = part[..delimiterIndex].Trim();
            // Only the first '=' splits the part, so any further '=' stays in the value, and the
            // value is not trimmed.
            var value = part[(delimiterIndex + 1)..];
            if (string.IsNullOrWhiteSpace(name) || name.Contains(';') || name.Contains('='))
                continue;

            cookiePairs.Add(new KeyValuePair<string, string>(name, value));
        }

        return cookiePairs;
    }

    protected static async Task<string> BuildCookieInjectionScriptAsync()
    {
        // The cookie string comes from CookieManager and is parsed with ParseCookiePairs.
        var cookieString = await CookieManager.ForceGetCookie();
        var cookiePairs = ParseCookiePairs(cookieString);
        // With no usable pairs the result is empty, so the navigation script consists only of the
        // augmentation and patch parts.
        if (cookiePairs.Count == 0)
        {
            LogHelper.Quote.LogWarn("GalvaRiaWebBridge.CookieSync: no cookie available.");
            return string.Empty;
        }

        var builder = new StringBuilder();
        builder.AppendLine("(function () {");
        // Every pair shares this domain, path, lifetime and SameSite=None; Secure attributes.
        // Browsers accept SameSite=None only together with Secure.
        builder.AppendLine("  var suffix = '; domain=.webportal.example; path=/; max-age=2592000; SameSite=None; Secure';");
        foreach (var cookiePair in cookiePairs)
        {
            builder.Append("  document.cookie = ");
            // Each name=value text is embedded as a serialized JSON string literal, and the suffix
            // is concatenated in JavaScript.
            builder.Append(JsonHelper.SerializeObjectByModel($"{cookiePair.Key}={cookiePair.Value}"));
            builder.AppendLine(" + suffix;");
        }

        builder.AppendLine("})();");
        // Only the count is logged, never cookie names or values.
        LogHelper.Quote.LogInfo($"GalvaRiaWebBridge.CookieSync: cookieCount={cookiePairs.Count}");
        return builder.ToString();
    }

    private static string NormalizeDiagnosticUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return string.Empty;

        // A protocol-relative '//host/p?q' is probed as https, giving 'host/p'. Text that still
        // does not parse is logged cut to 160 characters.
        var probe = url.StartsWith("//", StringComparison.Ordinal) ? "https:" + url : url;
        if (!Uri.TryCreate(probe, UriKind.Absolute, out var uri))
            return Truncate(url, 160);

        return uri.Host + uri.AbsolutePath;
    }

    protected static string Truncate(string? value, int maxLength)
    {
        // A null or empty value, or one no longer than maxLength, is returned unchanged.
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            return value!;

        // Keeps the first maxLength characters, so 'abcdef' with 4 gives 'abcd'.
        return value[..maxLength];
    }
}
