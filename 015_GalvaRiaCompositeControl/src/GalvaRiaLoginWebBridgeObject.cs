/*
 * Serves as the native side of the login WebView bridge. It names the object "Login", limits it to
 * a fixed set of root hosts, supplies page patches and a table of method names mapped to handlers,
 * and builds a JavaScript runtime that installs Quote, external, Util and related objects whose
 * calls post JSON messages back to those handlers. Handlers that change state turn page calls into
 * Login.Callback bridge events carrying account, password, expiry and a modify-password flag. The
 * _hasPendingLogin field links the handlers: SMS/QR login and restartClient set it from whether
 * both account and password arrived, and the SMS/QR close handler reads it to decide whether to
 * raise a follow-up callback.
 */
using System;
using System.Threading.Tasks;
using GalvaRia.Logging;
using System.Text.Json;
using Avalonia.Threading;
using System.Collections.Generic;

namespace GalvaRia.CompositeControl
{
    /// <summary>登录 WebView 的原生桥接对象。</summary>
    internal sealed class GalvaRiaLoginWebBridgeObject : GalvaRiaWebBridgeObjectBase
    {
        // 运行期诊断版本标识，用于 login-frame-entry / login-runtime-repair / login-js-error 等关键探针日志。
        private const string DiagnosticsVersion = "20260511-2600";
        /// <summary>
        /// Compared with OrdinalIgnoreCase, so a host that differs only in letter case still
        /// matches. The base class reads it through AllowedRootHosts.
        /// </summary>
        private static readonly HashSet<string> AllowedHostsList = new(StringComparer.OrdinalIgnoreCase)
        {
            "upass.login-portal.example",
            "pass.login-portal.example"
        };
        /// <summary>
        /// Used in three places that must agree: LegacyBootstrap, HandleGetHxProductAsync, and the
        /// script's loginProductCode, which the synchronous Util.getHxProduct stub returns.
        /// </summary>
        private const string LoginProductCode = "qht_pc";
        /// <summary>
        /// The same value reaches the page by two routes, which must stay in step. One is
        /// synchronously from the script's getHxVer stub, and the other is asynchronously from
        /// HandleGetHxVerAsync. It is also passed to LegacyBootstrap.
        /// </summary>
        private const string LoginClientVersion = "E028.80.90.0000";
        /// <summary>
        /// Set by HandleSmsOrQrCodeLoginAsync and HandleRestartClientAsync when both account and
        /// password are non-blank. Only the SMS/QR close handler consults it; that handler, the
        /// third-party close handler and a successful restartClient all reset it to false.
        /// </summary>
        private bool _hasPendingLogin;
        /// <summary>
        /// Fixed at construction; decides whether Patches adds the embedded SMS patch.
        /// </summary>
        private readonly bool _embedded;
        /// <summary>
        /// Null whenever the instance is not embedded. Its presence, not _embedded, decides whether
        /// ExtraHandlers registers Login.embeddedSmsAgreement.
        /// </summary>
        private readonly GalvaRiaEmbeddedSmsAgreement? _smsAgreement;
        /// <summary>
        /// Static, so every instance shares these two patch objects. Patches yields them before any
        /// embedded-only patch.
        /// </summary>
        private static readonly CalreVioWebPagePatch[] LoginPatches =
        {
            new QqWeiboThirdbackPatch(DiagnosticsVersion),
            new ScanLoginPatch(DiagnosticsVersion)
        };

        /// <summary>
        /// The "Login" prefix here matches the Login.embeddedSmsAgreement method and the
        /// Login.Callback event name raised by InvokeLoginCallback.
        /// </summary>
        public override string Name => "Login";

        /// <summary>
        /// Builds a new bootstrap on every read, from the product code, a null middle argument and
        /// the client version.
        /// </summary>
        protected override GalvaRiaLegacyBridgeBootstrap LegacyBootstrap =>
            new(LoginProductCode, null, LoginClientVersion);

        /// <summary>
        /// Returns the static case-insensitive set, so every instance allows the same two hosts.
        /// </summary>
        protected override IReadOnlyCollection<string> AllowedRootHosts => AllowedHostsList;

        /// <param name="embedded">
        /// true 表示嵌入式场景：
        /// <list type="bullet">
        /// <item><description>Patch 管线叠加 <see cref="EmbeddedSmsLoginPatch"/></description></item>
        /// <item><description>额外注册 <c>Login.embeddedSmsAgreement</c> method，
        ///   供页面 JS 读写宿主持有的协议勾选状态</description></item>
        /// </list>
        /// false 表示全量登录入口，保持原有页面。
        /// 普通回调/callback 注册逻辑两端一致，不受此开关影响。
        /// </param>
        /// <param name="smsAgreement">
        /// 嵌入式场景的协议状态宿主；embedded=false 时忽略。
        /// Handler 通过 Avalonia Dispatcher 在 UI 线程访问它。
        /// </param>
        public GalvaRiaLoginWebBridgeObject(bool embedded = false, GalvaRiaEmbeddedSmsAgreement? smsAgreement = null)
        {
            // Kept separately from the agreement, because an embedded instance can still have a
            // null agreement.
            _embedded = embedded;
            // An agreement passed with embedded=false is dropped here. This keeps ExtraHandlers
            // from exposing Login.embeddedSmsAgreement on the full login entry.
            _smsAgreement = embedded ? smsAgreement : null;
        }

        /// <summary>
        /// Lazy iterator: each enumeration walks the static patches again and creates a new
        /// EmbeddedSmsLoginPatch.
        /// </summary>
        protected override IEnumerable<CalreVioWebPagePatch> Patches
        {
            get
            {
                // The shared patches always come first, so the embedded patch is applied after
                // them in whatever order the consumer follows.
                foreach (var patch in LoginPatches)
                    yield return patch;

                // Depends on _embedded alone. An embedded instance built without an agreement
                // still gets the patch, with a null argument.
                if (_embedded)
                {
                    // agreement 可能为 null，EmbeddedSmsLoginPatch 需自行容忍。
                    yield return new EmbeddedSmsLoginPatch(_smsAgreement);
                }
            }
        }

        /// <summary>
        /// Pairs of bridge method name and handler. Most handlers appear under several names, with
        /// and without a Quote., external. or Util. prefix. attachMethods in the script sends
        /// prefix + '.' + name, while cefQuery and invokeCSharpAction forward whatever method name
        /// the page supplies.
        /// </summary>
        protected override IEnumerable<KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>> ExtraHandlers
        {
            // Evaluated lazily, so the agreement check below sees the field as it stands at
            // enumeration time.
            get
            {
                // 1) 仅嵌入式场景（协议宿主非空）暴露 Login.embeddedSmsAgreement。
                if (_smsAgreement != null)
                {
                    // Checks _smsAgreement rather than _embedded. An embedded instance without an
                    // agreement therefore has the patch but not this method.
                    yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                        "Login.embeddedSmsAgreement", HandleEmbeddedSmsAgreementAsync);
                }

                // 2) 短信登录 / 二维码登录确认。
                yield return new("Quote.smsorqrcodeLogin", HandleSmsOrQrCodeLoginAsync);
                // Unprefixed alias for pages that call through cefQuery or invokeCSharpAction with
                // a bare method name.
                yield return new("smsorqrcodeLogin", HandleSmsOrQrCodeLoginAsync);

                // 短信登录关闭。
                yield return new("Quote.closeSmsOrQrcodeLoginDlg", HandleCloseSmsOrQrCodeLoginDialogAsync);
                // Same handler as the prefixed form. Whether a follow-up login callback is raised
                // depends on _hasPendingLogin.
                yield return new("closeSmsOrQrcodeLoginDlg", HandleCloseSmsOrQrCodeLoginDialogAsync);

                // 第三方登录关闭。
                yield return new("Quote.closeThirdLoginDlg", HandleCloseThirdLoginDialogAsync);
                // Unprefixed alias. This handler always raises the third-party callback, unlike
                // the SMS/QR close handler.
                yield return new("closeThirdLoginDlg", HandleCloseThirdLoginDialogAsync);

                // 注册 / 创建账号回调。
                yield return new("Quote.SetNewuserInfo", HandleSetNewUserInfoAsync);
                // Mapped to the free-registration handler, which raises a callback but neither
                // closes the window nor touches _hasPendingLogin.
                yield return new("SetNewuserInfo", HandleSetNewUserInfoAsync);

                // external.SetUserInfo（注册完成后回填 userInfo 并关闭容器）。
                yield return new("external.SetUserInfo", HandleRegisterSetUserInfoAsync);
                // SetUserInfo goes to the register handler, not HandleSetNewUserInfoAsync. That
                // handler resolves the account from account or mobile and always closes the
                // window.
                yield return new("SetUserInfo", HandleRegisterSetUserInfoAsync);

                // Acknowledged only; the payload is never read.
                yield return new("Quote.setNewUserValidationStatus", HandleSetNewUserValidationStatusAsync);
                // Unprefixed alias of the acknowledgement above.
                yield return new("setNewUserValidationStatus", HandleSetNewUserValidationStatusAsync);

                // 登录页多入口调用。
                yield return new("Util.getHxProduct", HandleGetHxProductAsync);
                // Util.getHxProduct has no unprefixed alias here, unlike getHxVer, which also
                // answers to a bare name.
                yield return new("Util.getHxVer", HandleGetHxVerAsync);
                // Answers the fire-and-forget nativeCall made by the script's synchronous getHxVer
                // stub, whose result the stub ignores.
                yield return new("getHxVer", HandleGetHxVerAsync);
                // external.* and Util.* close aliases both reach the same handlers, because the
                // script installs these names on both objects.
                yield return new("external.closeSmsOrQrcodeLoginDlg", HandleCloseSmsOrQrCodeLoginDialogAsync);
                yield return new("Util.closeSmsOrQrcodeLoginDlg", HandleCloseSmsOrQrCodeLoginDialogAsync);
                // The CefExternal object is installed with the 'external' prefix, so its calls
                // also land on these entries.
                yield return new("external.closeThirdLoginDlg", HandleCloseThirdLoginDialogAsync);
                yield return new("Util.closeThirdLoginDlg", HandleCloseThirdLoginDialogAsync);
                // restartClient may raise login callbacks and close the window. The three
                // spellings cover the Util, external and bare-name routes.
                yield return new("Util.restartClient", HandleRestartClientAsync);
                yield return new("external.restartClient", HandleRestartClientAsync);
                yield return new("restartClient", HandleRestartClientAsync);
                // reStartHX is only acknowledged. It must stay on a different handler from
                // restartClient, which acts on the credentials it receives.
                yield return new("Util.reStartHX", HandleRestartClientAckAsync);
                yield return new("reStartHX", HandleRestartClientAckAsync);
            }
        }

        /// <summary>嵌入式协议状态读写，按 <c>action</c> 参数分发。</summary>
        private async Task<object?> HandleEmbeddedSmsAgreementAsync(
            GalvaRiaWebBridgeRequest request,
            GalvaRiaWebBridgeContext context)
        {
            // Read into a local once; the lambdas below capture this local.
            var agreement = _smsAgreement;
            // Replies false when there is no agreement host, instead of throwing.
            if (agreement == null)
                return false;

            // 仅允许 https 且为短信登录页的页面调用。
            if (!Uri.TryCreate(context.CurrentUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || !EmbeddedSmsLoginPatch.IsSmsPage(uri))
                return false;

            // Any value not matched by a case below, including whatever ReadString yields for a
            // missing key, falls to default and replies false.
            string action = ReadString(request.Parameters, "action");

            // Every case except default awaits the Avalonia UI dispatcher before replying, so the
            // reply reflects the completed UI-thread call.
            switch (action)
            {
                // Replies with the Boolean GetAccepted returns, read on the UI thread.
                case "read":
                    // 协议状态属于 UI 线程资源，须在 dispatcher 上读取。
                    return await Dispatcher.UIThread.InvokeAsync(agreement.GetAccepted);
                // Requires params to be a JSON object holding a JSON boolean "accepted". For
                // example, {"action":"set","accepted":"true"} carries a string, so nothing changes
                // and the reply is false.
                case "set":
                    {
                        // Initialised because the lambda below captures it. TryGetProperty only
                        // runs when Parameters is an object, so the compiler cannot otherwise
                        // prove assignment.
                        JsonElement accepted = default;
                        // The pattern also handles a null Parameters, which fails the match, so
                        // .Value is only read on a present object.
                        var hasAccepted = request.Parameters is { ValueKind: JsonValueKind.Object }
                            && request.Parameters.Value.TryGetProperty("accepted", out accepted);
                        // Only JSON true or false pass, so GetBoolean below cannot throw on a
                        // wrong kind.
                        if (!hasAccepted || accepted.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                            return false;

                        // Awaited so that true is returned only after the setter has run on the UI
                        // thread.
                        await Dispatcher.UIThread
                            .InvokeAsync(() => agreement.SetAccepted(accepted.GetBoolean()));
                        // True means the value was applied, not that the user accepted.
                        return true;
                    }
                // The page receives whatever ConfirmAsync yields once awaited through the
                // dispatcher.
                case "confirm":
                    // ConfirmAsync runs on the UI thread; its awaited result becomes the reply.
                    return await Dispatcher.UIThread.InvokeAsync(agreement.ConfirmAsync);
                // Opens the user agreement document held by the agreement host.
                case "openUserAgreement":
                    // Both URIs are read from the host object inside the UI-thread lambda.
                    await Dispatcher.UIThread
                        .InvokeAsync(() => agreement.OpenDocumentAsync(agreement.UserAgreementUri));
                    // Replies true once the dispatcher call has completed.
                    return true;
                // Same flow as openUserAgreement, with the privacy policy URI.
                case "openPrivacyPolicy":
                    await Dispatcher.UIThread
                        .InvokeAsync(() => agreement.OpenDocumentAsync(agreement.PrivacyPolicyUri));
                    // Replies true once the dispatcher call has completed.
                    return true;
                // Unknown actions are answered with false, not an error.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Names added to the external object on the base side. The script's own externalMethods
        /// list contains these four as well, so both layers agree.
        /// </summary>
        protected override IEnumerable<string> AdditionalExternalMethodNames =>
        [
            "closeSmsOrQrcodeLoginDlg",
            "closeThirdLoginDlg",
            "SetUserInfo",
            "restartClient"
        ];

        /// <summary>
        /// Names added to the Util object on the base side. All five also appear in the script's
        /// utilMethods list.
        /// </summary>
        protected override IEnumerable<string> AdditionalUtilMethodNames =>
        [
            "closeSmsOrQrcodeLoginDlg",
            "closeThirdLoginDlg",
            // login 启动页探针需要先取 Util.getHxProduct。
            "getHxProduct",
            "restartClient",
            "reStartHX"
        ];

        /// <summary>
        /// Stage 'document-start' appears only in the frame-entry and runtime-repair diagnostics;
        /// the installed objects are the same at every stage.
        /// </summary>
        protected override string BuildBootstrapScript()
        {
            // Quote/external/Util stub 与 bridge.receive 必须早于页面脚本执行。
            return BuildLoginRuntimeRepairScript("document-start");
        }

        /// <summary>
        /// Returns the repair script plus two timers that call the repair function again.
        /// </summary>
        protected override string BuildRuntimeAugmentationScript()
        {
            // Reruns the full script after navigation, then calls
            // window.__galvariaLoginBridgeRepair at 0 ms and at 1000 ms. This reinstalls stubs
            // that later page scripts replaced. The && guard turns a timer into a no-op if the
            // repair function is absent.
            return BuildLoginRuntimeRepairScript("navigation-completed")
                + "\nsetTimeout(function () { window.__galvariaLoginBridgeRepair && window.__galvariaLoginBridgeRepair('timeout-0'); }, 0);"
                + "\nsetTimeout(function () { window.__galvariaLoginBridgeRepair && window.__galvariaLoginBridgeRepair('timeout-1000'); }, 1000);";
        }

        /// <summary>
        /// Each call from the installed objects goes through nativeCall, which stores
        /// resolve/reject in the shared pending map under an id built from the current milliseconds
        /// and a window-wide seed, then posts JSON through chrome.webview or a WebKit message
        /// handler. receive settles and deletes the entry by id, or hands unknown replies to the
        /// previous bridge's receive. Legacy success/error callbacks are found among the arguments,
        /// as a bare function for success or as a property of an object. Diagnostics mask
        /// token-like values and cut messages to 200 characters.
        /// </summary>
        private static string BuildLoginRuntimeRepairScript(string stage)
        {
            // The page script is one verbatim interpolated string, so every literal JavaScript
            // brace is written doubled and every embedded double quote is written twice; a single
            // brace becomes an interpolation hole and breaks the build. The interpolated constants
            // and the stage land inside single-quoted JavaScript literals, so none of them may
            // contain a single quote, backslash or line break. The script runs several times per
            // page (document start, navigation completed, then the two timers). It therefore
            // reuses window.__galvariaLoginBridgePending and guards the alert wrapper and error
            // listeners with window flags so handlers do not stack; any new hook needs the same
            // kind of guard. CefExternal is installed with the 'external' prefix, so its calls
            // reach the external.* handlers registered in ExtraHandlers.
            return $@"(function () {{
  var diagnosticsVersion = '{DiagnosticsVersion}';
  var initialStage = '{stage}';
  var loginMethods = ['smsorqrcodeLogin', 'closeSmsOrQrcodeLoginDlg', 'closeThirdLoginDlg', 'SetNewuserInfo', 'setNewUserValidationStatus'];
  var externalMethods = ['closeWebDlg', 'setWindowRect', 'minimizeWindow', 'maximizeWindow', 'moveWindowByMessage', 'handlewindow', 'handleWindow', 'closeSmsOrQrcodeLoginDlg', 'closeThirdLoginDlg', 'SetUserInfo', 'restartClient'];
  var utilMethods = ['getHxVer', 'getHxProduct', 'getSkinName', 'getConnectInfo', 'isGuestAccount', 'openURL', 'openURL2', 'pictureViewer', 'OpenQuestionDlg', 'closeSmsOrQrcodeLoginDlg', 'closeThirdLoginDlg', 'restartClient', 'reStartHX'];
  var previousBridge = window.__galvariaBridge || {{}};
  var previousReceive = typeof previousBridge.receive === 'function' ? previousBridge.receive : null;
  var pending = window.__galvariaLoginBridgePending || {{}};
  window.__galvariaLoginBridgePending = pending;
  var nativePoster = window.__galvariaNativePostMessage || previousBridge.__nativePoster || null;

  function resolveNativePoster() {{
    if (window.chrome && window.chrome.webview && typeof window.chrome.webview.postMessage === 'function') {{
      return function (text) {{ window.chrome.webview.postMessage(text); }};
    }}
    if (window.webkit && window.webkit.messageHandlers) {{
      if (window.webkit.messageHandlers.galvariaBridge) {{
        return function (text) {{ window.webkit.messageHandlers.galvariaBridge.postMessage(text); }};
      }}
      if (window.webkit.messageHandlers.postAvWebViewMessage) {{
        return function (text) {{ window.webkit.messageHandlers.postAvWebViewMessage.postMessage(text); }};
      }}
    }}
    return null;
  }}

  function nextId() {{
    window.__galvariaLoginBridgeSeed = (window.__galvariaLoginBridgeSeed || 0) + 1;
    return 'galvaria_login_' + Date.now() + '_' + window.__galvariaLoginBridgeSeed;
  }}

  function postNativeMessage(payload) {{
    var text = JSON.stringify(payload);
    nativePoster = nativePoster || resolveNativePoster();
    if (nativePoster) {{
      window.__galvariaNativePostMessage = nativePoster;
      nativePoster(text);
      return true;
    }}
    return false;
  }}

  function safeCurrentUrl() {{
    try {{ return location.origin + location.pathname; }} catch (error) {{ return ''; }}
  }}

  function nativeCall(method, data) {{
    return new Promise(function (resolve, reject) {{
      var id = nextId();
      pending[id] = {{ resolve: resolve, reject: reject, method: method }};
      if (!postNativeMessage({{
        id: id,
        method: method,
        params: data === undefined ? null : data,
        origin: safeCurrentUrl(),
        loginDiagnosticsVersion: diagnosticsVersion
      }})) {{
        delete pending[id];
        reject(new Error('GalvaRia native bridge channel is unavailable: ' + method));
      }}
    }});
  }}

  function sanitizeShortText(value) {{
    var text = '';
    try {{ text = value == null ? '' : (typeof value === 'string' ? value : JSON.stringify(value)); }}
    catch (e) {{ text = String(value); }}
    text = text.replace(/([?&](?:code|state|token|access_token|refresh_token|openid|openkey|oauth_token|session|password|pwd|ticket)=)[^&\s""']+/ig, '$1***');
    text = text.replace(/((?:code|state|token|access_token|refresh_token|openid|openkey|oauth_token|session|password|pwd|ticket)\s*[:=]\s*)[^&\s,""'}}]+/ig, '$1***');
    return text.length > 200 ? text.slice(0, 200) : text;
  }}

  function querySnapshot() {{
    try {{
      var params = new URLSearchParams(location.search || '');
      return {{
        hasPlatform: params.has('platform'),
        platformEmpty: params.has('platform') && !params.get('platform'),
        platform: params.get('platform') || '',
        type: params.get('type') || ''
      }};
    }} catch (error) {{ return {{}}; }}
  }}

  // 仅保留排查线上 thirdback / bridge 异常必需的诊断入口：frame-entry / runtime-repair / alert-not-allow /
  // js-error / api-use-error / cef-query-error。成功态与页面交互探针不再落日志，避免生产环境噪声过大。
  // 任何新增的临时探针请通过 GalvaRiaWebDiagnosticsModule（待重构）注入，不要再混入运行时修复脚本。
  // 诊断开关 window.__galvariaDiagEnabled 由 base IIFE 注入（GalvaRiaWebDiagnostics.IsEnabled），关闭后整段 no-op。
  function postDiagnostic(kind, stage, payload) {{
    try {{
      if (window.__galvariaDiagEnabled === false) {{ return; }}
      var body = payload || {{}};
      body.kind = kind;
      body.stage = stage;
      body.url = safeCurrentUrl();
      if (body.message != null) {{ body.message = sanitizeShortText(body.message); }}
      postNativeMessage({{
        id: nextId(),
        method: 'GalvaRia.diagnosticLog',
        params: body,
        origin: safeCurrentUrl(),
        loginDiagnosticsVersion: diagnosticsVersion
      }});
    }} catch (e) {{}}
  }}

  // frame-entry 探针：尽可能早地把""本脚本在哪个 frame 跑过""写入日志，是 thirdback 排障的最基础证据。
  try {{
    var feHref = '';
    try {{ feHref = location.href || ''; }} catch (e0) {{}}
    var feIsTop = true;
    try {{ feIsTop = (window.top === window); }} catch (e2) {{}}
    postDiagnostic('login-frame-entry', initialStage, {{
      isTop: feIsTop,
      readyState: (document && document.readyState) || ''
    }});
  }} catch (eFE) {{}}

  function receive(response) {{
    if (response && response.id && pending[response.id]) {{
      var callbacks = pending[response.id];
      delete pending[response.id];
      if (response.ok) {{
        callbacks.resolve(response.result);
      }} else {{
        callbacks.reject(new Error(response.error || 'GalvaRia bridge call failed'));
      }}
      return;
    }}
    // C# 端对 GalvaRia.diagnosticLog 不回写 response；其他来源静默忽略，禁止再调任何 native 方法（避免诊断风暴）。
    if (previousReceive && previousReceive !== receive) {{
      try {{ previousReceive(response); }} catch (error) {{}}
    }}
  }}

  function findLegacyCallback(args, callbackName) {{
    for (var i = 0; i < args.length; i++) {{
      var item = args[i];
      if (callbackName === 'success' && typeof item === 'function') {{
        return item;
      }}
      if (item && typeof item === 'object' && typeof item[callbackName] === 'function') {{
        return item[callbackName];
      }}
    }}
    return null;
  }}

  function invokeLegacySuccess(args, result) {{
    var callback = findLegacyCallback(args, 'success');
    if (callback) {{ try {{ callback(result); }} catch (error) {{}} }}
  }}

  function invokeLegacyError(args, error) {{
    var callback = findLegacyCallback(args, 'error');
    if (callback) {{
      try {{ callback(error && error.message ? error.message : String(error)); }} catch (e) {{}}
    }}
  }}

  function attachEnvironmentProbeMethods(target) {{
    // WPF base_cef_dispatch 在所有对象上都同步暴露这些探测方法；
    // QQ/微博 thirdback 会先用它们判断是否运行在客户端，再决定是否继续调用 Util.getHxProduct。
    target.IsPrivotecCef = function () {{ return 'true'; }};
    target.IsAsyncObj = function () {{ return 'true'; }};
    target.IsQhtWin = function () {{ return 'true'; }};
    target.isAsync = true;
    return target;
  }}

  function attachMethods(target, prefix, names) {{
    names.forEach(function (name) {{
      target[name] = function () {{
        var args = Array.prototype.slice.call(arguments);
        var payload = args.length <= 1 ? args[0] : args;
        var method = prefix + '.' + name;
        return nativeCall(method, payload === undefined ? null : payload).then(function (result) {{
          invokeLegacySuccess(args, result);
          return result;
        }}).catch(function (error) {{
          invokeLegacyError(args, error);
          throw error;
        }});
      }};
    }});
    attachEnvironmentProbeMethods(target);
    return target;
  }}

  function installStableObject(name, target, methodNames, prefix) {{
    attachMethods(target, prefix, methodNames);
    try {{
      Object.defineProperty(window, name, {{
        configurable: true,
        enumerable: true,
        get: function () {{ return target; }},
        set: function (value) {{
          if (!value || typeof value !== 'object') {{ return; }}
          Object.keys(value).forEach(function (key) {{
            if (target[key] === undefined) {{ target[key] = value[key]; }}
          }});
          attachMethods(target, prefix, methodNames);
          if (name === 'Util') {{ installLoginSyncStubs(target, null); }}
        }}
      }});
    }} catch (error) {{
      window[name] = target;
    }}
    return target;
  }}

  function apiUse(options) {{
    options = options || {{}};
    var method = options.method || '';
    var payload = options.data === undefined ? null : options.data;
    return nativeCall(method, payload).then(function (result) {{
      if (typeof options.success === 'function') {{ options.success(result); }}
      return result;
    }}).catch(function (error) {{
      postDiagnostic('login-api-use', 'error', {{ method: method, message: error && error.message ? error.message : String(error) }});
      if (typeof options.error === 'function') {{
        options.error(-1, error && error.message ? error.message : String(error));
      }} else if (typeof options.notClient === 'function') {{
        options.notClient(error);
      }}
    }});
  }}

  function installAlertDiagnostics() {{
    // 仅保留 alert 拦截 + 单条 diag —— 线上若再次出现 ""not allow"" 仍能在日志里看到，是 thirdback 链路的最终兜底证据。
    if (window.__galvariaLoginAlertWrapped) {{ return; }}
    var originalAlert = typeof window.alert === 'function' ? window.alert : null;
    window.alert = function (message) {{
      try {{
        postDiagnostic('login-alert', 'window.alert', {{
          message: message == null ? '' : String(message),
          payload: JSON.stringify(querySnapshot())
        }});
      }} catch (e) {{}}
      if (originalAlert) {{ return originalAlert.apply(this, arguments); }}
    }};
    window.__galvariaLoginAlertWrapped = true;
  }}

  // window.error / unhandledrejection 只各保留一个 listener，用于排查 page 是否真的抛错。
  if (!window.__galvariaLoginErrorWrapped) {{
    window.__galvariaLoginErrorWrapped = true;
    window.addEventListener('error', function (event) {{
      try {{
        postDiagnostic('login-js-error', 'window.error', {{
          message: sanitizeShortText(event.message || event.error || ''),
          file: sanitizeShortText(event.filename || ''),
          line: event.lineno || 0,
          column: event.colno || 0
        }});
      }} catch (e) {{}}
    }}, true);
    window.addEventListener('unhandledrejection', function (event) {{
      try {{
        var reason = event && event.reason;
        postDiagnostic('login-js-error', 'unhandledrejection', {{
          message: sanitizeShortText(reason || '')
        }});
      }} catch (e) {{}}
    }}, true);
  }}

  try {{
    var api = window.API && typeof window.API === 'object' ? window.API : {{}};
    Object.defineProperty(api, 'use', {{
      configurable: true,
      enumerable: true,
      get: function () {{ return apiUse; }},
      set: function (value) {{
        if (typeof value === 'function') {{ window.__galvariaLoginOriginalApiUse = value; }}
      }}
    }});
    Object.defineProperty(window, 'API', {{
      configurable: true,
      enumerable: true,
      get: function () {{ return api; }},
      set: function (value) {{
        if (value && typeof value === 'object') {{
          Object.keys(value).forEach(function (key) {{
            if (key !== 'use') {{ api[key] = value[key]; }}
          }});
        }}
      }}
    }});
  }} catch (error) {{
    window.API = window.API || {{}};
    window.API.use = apiUse;
  }}

  window.invokeCSharpAction = function (data) {{
    try {{
      var request = typeof data === 'string' ? JSON.parse(data) : data;
      postNativeMessage(request);
    }} catch (error) {{
      postDiagnostic('login-bridge-error', 'invokeCSharpAction', {{ message: String(error) }});
    }}
  }};
  window.__galvariaBridge = {{ {BridgeProtocolObjectLiteral}, call: nativeCall, receive: receive, __nativePoster: nativePoster }};

  window.cefNewSession = window.cefNewSession || function (name) {{
    return {{ sessionId: 'galvaria_login_' + (name || 'session') + '_' + Date.now() }};
  }};
  window.cefQuery = function (options) {{
    var request = {{}};
    try {{ request = JSON.parse(options && options.request ? options.request : '{{}}'); }} catch (error) {{
      postDiagnostic('login-cef-query', 'parse-error', {{ message: error.message || String(error) }});
      if (options && typeof options.onFailure === 'function') {{ options.onFailure(-1, error.message || String(error)); }}
      return 0;
    }}
    nativeCall(request.method || '', request.params === undefined ? null : request.params).then(function (result) {{
      if (options && typeof options.onSuccess === 'function') {{
        try {{ options.onSuccess(result); }} catch (eCb) {{}}
      }}
    }}).catch(function (error) {{
      postDiagnostic('login-cef-query', 'error', {{ method: request.method || '', message: error && error.message ? error.message : String(error) }});
      if (options && typeof options.onFailure === 'function') {{
        options.onFailure(-1, error && error.message ? error.message : String(error));
      }}
    }});
    return Date.now();
  }};
  window.cefQueryCancel = window.cefQueryCancel || function () {{}};

  // QQ/微博 thirdback 页面会以同步方式读取 Util.getHxVer() 的返回值，并用 indexOf('E028') 校验前缀；
  // 这里必须暴露同步字符串返回值，单纯把它接成 nativeCall 返回 Promise 会让页面走 alert('not allow') 分支。
  var loginClientVersion = '{LoginClientVersion}';
  var loginProductCode = '{LoginProductCode}';

  function installLoginSyncStubs(util, external) {{
    var syncGetHxVer = function () {{
      var args = Array.prototype.slice.call(arguments);
      var successCb = findLegacyCallback(args, 'success');
      if (successCb) {{
        setTimeout(function () {{ try {{ successCb(loginClientVersion); }} catch (error) {{}} }}, 0);
      }}
      try {{ nativeCall('Util.getHxVer', args.length <= 1 ? args[0] : args).catch(function () {{}}); }} catch (error) {{}}
      return loginClientVersion;
    }};
    util.getHxVer = syncGetHxVer;
    if (external) {{ external.getHxVer = syncGetHxVer; }}
    var existingGetHxProduct = util.getHxProduct;
    util.getHxProduct = function () {{
      var args = Array.prototype.slice.call(arguments);
      var successCb = findLegacyCallback(args, 'success');
      if (typeof existingGetHxProduct === 'function') {{
        try {{ existingGetHxProduct.apply(util, args); }} catch (error) {{}}
      }} else if (successCb) {{
        setTimeout(function () {{ try {{ successCb(loginProductCode); }} catch (error) {{}} }}, 0);
      }}
      return loginProductCode;
    }};
  }}

  var quote = installStableObject('Quote', window.Quote && typeof window.Quote === 'object' ? window.Quote : {{}}, loginMethods, 'Quote');
  var external = installStableObject('external', window.external && typeof window.external === 'object' ? window.external : {{}}, externalMethods, 'external');
  var util = installStableObject('Util', window.Util && typeof window.Util === 'object' ? window.Util : {{}}, utilMethods, 'Util');
  var privotecCef = installStableObject('PrivotecCef', window.PrivotecCef && typeof window.PrivotecCef === 'object' ? window.PrivotecCef : {{}}, [], 'PrivotecCef');
  var cefExternal = installStableObject('CefExternal', window.CefExternal && typeof window.CefExternal === 'object' ? window.CefExternal : {{}}, externalMethods, 'external');
  external.createObject = external.createObject || function (name) {{
    if (/hevocef/i.test(name)) {{ return privotecCef; }}
    if (/cefexternal/i.test(name)) {{ return cefExternal; }}
    if (/quote/i.test(name)) {{ return quote; }}
    if (/util/i.test(name)) {{ return util; }}
    if (/external/i.test(name)) {{ return external; }}
    return window[name] || {{}};
  }};
  external.getUserPath = external.getUserPath || function () {{ return ''; }};

  window.CefSharp = window.CefSharp && typeof window.CefSharp === 'object' ? window.CefSharp : {{}};
  window.CefSharp.BindObjectAsync = function () {{
    installStableObject('Quote', quote, loginMethods, 'Quote');
    installStableObject('external', external, externalMethods, 'external');
    installStableObject('Util', util, utilMethods, 'Util');
    installStableObject('PrivotecCef', privotecCef, [], 'PrivotecCef');
    installStableObject('CefExternal', cefExternal, externalMethods, 'external');
    installLoginSyncStubs(util, external);
    return Promise.resolve(true);
  }};
  window.CefSharp.DeleteBoundObject = window.CefSharp.DeleteBoundObject || function () {{ return Promise.resolve(true); }};
  window.CefSharp.RemoveObjectFromCache = window.CefSharp.RemoveObjectFromCache || function () {{ return Promise.resolve(true); }};

  function snapshot() {{
    return JSON.stringify({{
      version: diagnosticsVersion,
      hasGalvaRiaBridge: !!window.__galvariaBridge,
      bridgeCall: typeof window.__galvariaBridge.call,
      apiUse: typeof (window.API && window.API.use),
      quoteSms: typeof (window.Quote && window.Quote.smsorqrcodeLogin),
      utilGetHxVer: typeof (window.Util && window.Util.getHxVer),
      cefQuery: typeof window.cefQuery,
      query: querySnapshot()
    }});
  }}

  window.__galvariaLoginBridgeRepair = function (repairStage) {{
    attachMethods(quote, 'Quote', loginMethods);
    attachMethods(external, 'external', externalMethods);
    attachMethods(util, 'Util', utilMethods);
    // 同步 stub 必须放在 attachMethods 之后，否则会被通用 Promise stub 覆盖；
    // 每次 repair 都重新覆盖，以应对页面自身重写 Util.getHxVer 的情况。
    installLoginSyncStubs(util, external);
    installAlertDiagnostics();
    postDiagnostic('login-runtime-repair', repairStage, {{ payload: snapshot() }});
  }};

  window.__galvariaLoginBridgeRepair(initialStage);
}})();";
        }

        /// <summary>
        /// Handles an SMS or QR-code login confirmation from the page and records whether
        /// credentials arrived, for the later close call.
        /// </summary>
        private Task<object?> HandleSmsOrQrCodeLoginAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            // The state change, log and callback all run inside RunOnUiThreadAsync, in that order.
            return RunOnUiThreadAsync(() =>
            {
                // The callback type is "new_login_success". Account and password come from named
                // fields, or else from a cefparams array.
                var callback = BuildLoginCallback("new_login_success", request.Parameters);
                // Pending only when both values are non-blank. For example, account "a" with an
                // empty password gives pending=false, yet the callback below is still raised.
                _hasPendingLogin = !string.IsNullOrWhiteSpace(callback.Account)
                    && !string.IsNullOrWhiteSpace(callback.Password);
                // Logs only whether each value is present, plus the expiry and the flag; the
                // credentials themselves are not written out.
                LogHelper.Quote.LogInfo($"GalvaRiaLoginBridge.smsorqrcodeLogin: accountSet={!string.IsNullOrWhiteSpace(callback.Account)}, passwordSet={!string.IsNullOrWhiteSpace(callback.Password)}, expire={callback.ExpireTimestamp}, modifyPasswordCue={callback.ModifyPasswordCue}, pending={_hasPendingLogin}");
                // Raised even when account or password is empty. Consumers receive whatever
                // BuildLoginCallback produced.
                InvokeLoginCallback(context, callback);
                // The cast makes the lambda return object?, matching the handler's Task<object?>.
                return (object?)true;
            });
        }

        /// <summary>
        /// Closes the SMS/QR dialog and, if a login with credentials preceded it, raises a
        /// follow-up callback.
        /// </summary>
        private Task<object?> HandleCloseSmsOrQrCodeLoginDialogAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            // All steps run inside RunOnUiThreadAsync, so they read and reset _hasPendingLogin
            // together.
            return RunOnUiThreadAsync(() =>
            {
                // The URL passes through GalvaRiaWebLogSanitizer.SafeUrl before logging.
                LogHelper.Quote.LogInfo($"GalvaRiaLoginBridge.closeSmsOrQrcodeLoginDlg: pending={_hasPendingLogin}, url={GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl)}");
                // The window close is requested before the follow-up callback is raised.
                CloseWindow(context);
                // Set only by the SMS/QR login or restartClient handlers, when both credentials
                // were non-blank.
                if (_hasPendingLogin)
                {
                    // The follow-up carries empty account, password and expiry, with
                    // modifyPasswordCue true.
                    InvokeLoginCallback(context, new GalvaRiaWebLoginCallback("login_uesr_reg_success_and_login", "", "", "", true));
                }

                // Cleared on every close, so a second close raises no callback.
                _hasPendingLogin = false;
                // Always replies true, whether or not a callback was raised.
                return (object?)true;
            });
        }

        /// <summary>
        /// Closes the third-party login dialog and always raises the third-party follow-up
        /// callback.
        /// </summary>
        private Task<object?> HandleCloseThirdLoginDialogAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            // Runs inside RunOnUiThreadAsync, like the other state-changing handlers.
            return RunOnUiThreadAsync(() =>
            {
                // The log records the pending flag, but the flag does not gate anything here.
                LogHelper.Quote.LogInfo($"GalvaRiaLoginBridge.closeThirdLoginDlg: pending={_hasPendingLogin}, url={GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl)}");
                // The window close comes first, then the callback, matching the SMS/QR close
                // order.
                CloseWindow(context);
                // Raised unconditionally with empty credential fields, unlike the SMS/QR close
                // handler.
                InvokeLoginCallback(context, new GalvaRiaWebLoginCallback("third_login_uesr_reg_success_and_login", "", "", "", true));
                // Cleared so that a later SMS/QR close does not raise its own follow-up.
                _hasPendingLogin = false;
                // Always replies true.
                return (object?)true;
            });
        }

        /// <summary>
        /// Reports a finished free registration; it neither closes the window nor changes the
        /// pending flag.
        /// </summary>
        private Task<object?> HandleSetNewUserInfoAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            // Runs inside RunOnUiThreadAsync, like the other callback-raising handlers.
            return RunOnUiThreadAsync(() =>
            {
                // Type "free_reg_success", with the same field and cefparams fallback as the login
                // handler.
                var callback = BuildLoginCallback("free_reg_success", request.Parameters);
                // Logs presence flags only.
                LogHelper.Quote.LogInfo($"GalvaRiaLoginBridge.SetNewuserInfo: accountSet={!string.IsNullOrWhiteSpace(callback.Account)}, passwordSet={!string.IsNullOrWhiteSpace(callback.Password)}");
                // Raised even when both values are empty.
                InvokeLoginCallback(context, callback);
                // Always replies true.
                return (object?)true;
            });
        }

        /// <summary>
        /// Handles SetUserInfo after registration: it reports the new account, if any, and then
        /// closes the window.
        /// </summary>
        private Task<object?> HandleRegisterSetUserInfoAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            // Runs inside RunOnUiThreadAsync, so the callback and the close happen in one
            // UI-thread step.
            return RunOnUiThreadAsync(() =>
            {
                // Read by name only; there is no cefparams fallback here, unlike
                // BuildLoginCallback.
                var account = ReadString(request.Parameters, "account");
                var mobile = ReadString(request.Parameters, "mobile");
                // account wins when non-blank, otherwise mobile. For example, account "" with
                // mobile "m" resolves to "m".
                var resolvedAccount = !string.IsNullOrWhiteSpace(account) ? account : mobile;

                // Logs presence flags and a sanitized URL, never the values.
                LogHelper.Quote.LogInfo($"GalvaRiaLoginBridge.SetUserInfo: accountSet={!string.IsNullOrWhiteSpace(account)}, mobileSet={!string.IsNullOrWhiteSpace(mobile)}, resolvedAccountSet={!string.IsNullOrWhiteSpace(resolvedAccount)}, url={GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl)}");
                // With neither account nor mobile present, no callback is raised, but the window
                // still closes below.
                if (!string.IsNullOrWhiteSpace(resolvedAccount))
                {
                    // Uses empty password and expiry, with modifyPasswordCue true.
                    InvokeLoginCallback(context, new GalvaRiaWebLoginCallback("register_account_ready", resolvedAccount, "", "", true));
                }

                // Runs on every path, after any callback.
                CloseWindow(context);
                // The second log line marks that the close was requested.
                LogHelper.Quote.LogInfo($"GalvaRiaLoginBridge.SetUserInfo: register callback handled, closeScheduled=True, url={GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl)}");
                // Always replies true, even when no account was found.
                return (object?)true;
            });
        }

        /// <summary>
        /// Acknowledges without touching the payload or any state, and does not go through the UI
        /// thread.
        /// </summary>
        private Task<object?> HandleSetNewUserValidationStatusAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            // Fixed message; nothing from the request is logged.
            LogHelper.Quote.LogInfo("GalvaRiaLoginBridge.setNewUserValidationStatus: ack");
            // Replies true at once.
            return Task.FromResult<object?>(true);
        }

        /// <summary>
        /// Answers with the fixed product code; the request parameters are ignored.
        /// </summary>
        private Task<object?> HandleGetHxProductAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            // Logs the returned constant and a sanitized URL.
            LogHelper.Quote.LogInfo($"GalvaRiaLoginBridge.getHxProduct: result={LoginProductCode}, url={GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl)}");
            // Completed task; nothing is dispatched.
            return Task.FromResult<object?>(LoginProductCode);
        }

        /// <summary>
        /// Answers with the fixed client version; the parameters are ignored.
        /// </summary>
        private Task<object?> HandleGetHxVerAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            // Logs the constant and a sanitized URL.
            LogHelper.Quote.LogInfo($"GalvaRiaLoginBridge.getHxVer: result={LoginClientVersion}, url={GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl)}");
            // Same string the synchronous script stub returns.
            return Task.FromResult<object?>(LoginClientVersion);
        }

        /// <summary>
        /// Handles restartClient: with credentials it raises a login callback, closes the window
        /// and raises the third-party follow-up; without them it does nothing further.
        /// </summary>
        private Task<object?> HandleRestartClientAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            // Runs inside RunOnUiThreadAsync, so the pending flag, callbacks and close happen in
            // one step.
            return RunOnUiThreadAsync(() =>
            {
                // Uses the "free_reg_success" type, not the login type, with the usual cefparams
                // fallback.
                var callback = BuildLoginCallback("free_reg_success", request.Parameters);
                // Both values must be non-blank. For example, cefparams ["u"] leaves the password
                // empty, so this is false.
                var hasCallbackValues = !string.IsNullOrWhiteSpace(callback.Account)
                    && !string.IsNullOrWhiteSpace(callback.Password);
                // Set before the early return, so a failed call clears any earlier pending login.
                _hasPendingLogin = hasCallbackValues;
                // Logs presence flags and a sanitized URL only.
                LogHelper.Quote.LogInfo($"GalvaRiaLoginBridge.restartClient: accountSet={!string.IsNullOrWhiteSpace(callback.Account)}, passwordSet={!string.IsNullOrWhiteSpace(callback.Password)}, pending={_hasPendingLogin}, url={GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl)}");
                // Without credentials, no callback is raised, the window stays open, and the page
                // receives false.
                if (!hasCallbackValues)
                {
                    // The only handler in this class that replies false after reaching its body.
                    return (object?)false;
                }

                // The credential callback is raised first, so consumers see the account before the
                // window closes.
                InvokeLoginCallback(context, callback);
                // The window closes between the two callbacks.
                CloseWindow(context);
                // Same follow-up type and empty fields as the third-party close handler.
                InvokeLoginCallback(context, new GalvaRiaWebLoginCallback("third_login_uesr_reg_success_and_login", "", "", "", true));
                // Cleared because the follow-up has already been raised here, so a later SMS/QR
                // close does not raise it again.
                _hasPendingLogin = false;
                // Replies true only on this full path.
                return (object?)true;
            });
        }

        /// <summary>
        /// Acknowledges reStartHX without reading parameters or raising callbacks.
        /// </summary>
        private Task<object?> HandleRestartClientAckAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            // Logs a sanitized URL only.
            LogHelper.Quote.LogInfo($"GalvaRiaLoginBridge.reStartHX: ack, url={GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl)}");
            // Replies true at once.
            return Task.FromResult<object?>(true);
        }

        /// <summary>
        /// Shared by every callback-raising handler to deliver a login event to the host.
        /// </summary>
        private static void InvokeLoginCallback(GalvaRiaWebBridgeContext context, GalvaRiaWebLoginCallback callback)
        {
            // A missing BridgeCallbacks object or a missing EventHandler both result in null.
            var raiser = context.Options.BridgeCallbacks?.EventHandler;
            // Without a handler the callback is dropped after a warning; the calling handler still
            // replies true.
            if (raiser == null)
            {
                // The warning records the callback type and whether an account was present, never
                // the account itself.
                LogHelper.Quote.LogWarn($"GalvaRiaLoginBridge.CallbackMissing: type={callback.Type}, accountSet={!string.IsNullOrWhiteSpace(callback.Account)}");
                return;
            }
            // Every login event uses the name "Login.Callback"; the callback object carries the
            // specific type string.
            raiser(new GalvaRiaBrowserBridgeEvent("Login.Callback", callback));
        }

        /// <summary>
        /// Builds a callback from named fields, falling back to a positional cefparams array for
        /// account and password.
        /// </summary>
        private static GalvaRiaWebLoginCallback BuildLoginCallback(string type, JsonElement? parameters)
        {
            // ReadString, from the base class, takes the nullable element directly, so absent
            // parameters are passed through.
            var account = ReadString(parameters, "account");
            var password = ReadString(parameters, "password");
            // Expiry is normalized to an integer string, or "0".
            var expireTimestamp = NormalizeExpireTimestamp(ReadString(parameters, "expireTime"));
            // True for every value except the exact string "0". For example, newpwd "0" gives
            // false, and "1" gives true.
            var modifyPasswordCue = ReadString(parameters, "newpwd") != "0";
            // The fallback runs when either value is blank and fills only the blank one.
            if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(password))
            {
                // Fills only blank fields. For example, named account "u" with cefparams ["x","p"]
                // yields account "u" and password "p".
                TryReadAccountPasswordFromCefParams(parameters, out var cefAccount, out var cefPassword);
                // A named value always wins over the positional one.
                account = string.IsNullOrWhiteSpace(account) ? cefAccount : account;
                password = string.IsNullOrWhiteSpace(password) ? cefPassword : password;
            }

            // The order is type, account, password, expiry, modify-password flag, the same order
            // the handlers use for their literal callbacks.
            return new GalvaRiaWebLoginCallback(type, account, password, expireTimestamp, modifyPasswordCue);
        }

        /// <summary>
        /// Reads account and password from a positional array given either directly as the
        /// parameters or under a "cefparams" property.
        /// </summary>
        private static void TryReadAccountPasswordFromCefParams(JsonElement? parameters, out string account, out string password)
        {
            // Both outputs start empty, so every early return yields empty strings.
            account = string.Empty;
            password = string.Empty;
            // Null parameters give empty outputs.
            if (!parameters.HasValue)
            {
                return;
            }

            // The top-level element itself is used unless it is an object with a "cefparams"
            // property.
            var parametersElement = parameters.Value;
            var cefParams = parametersElement;
            // A non-object, such as a top-level array, skips this check. For example, ["u","p"] is
            // read directly.
            if (parametersElement.ValueKind == JsonValueKind.Object
                && parametersElement.TryGetProperty("cefparams", out var nested))
            {
                // Whatever "cefparams" holds replaces the element; the array check below rejects
                // non-arrays.
                cefParams = nested;
            }

            // Objects, strings and other kinds give empty outputs.
            if (cefParams.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            // Position counter: index 0 is the account and index 1 is the password.
            var index = 0;
            // An empty array leaves both outputs empty; a one-item array sets only the account.
            foreach (var item in cefParams.EnumerateArray())
            {
                if (index == 0)
                {
                    // Non-string items use their raw JSON text. For example, the number 123
                    // becomes "123", and JSON null becomes "null".
                    account = item.ValueKind == JsonValueKind.String ? item.GetString() ?? string.Empty : item.ToString();
                }
                else if (index == 1)
                {
                    // Converted the same way as the account.
                    password = item.ValueKind == JsonValueKind.String ? item.GetString() ?? string.Empty : item.ToString();
                    // Stops after the second item, so any extra items are ignored.
                    break;
                }
                // Only advanced after index 0, because index 1 breaks out before reaching here.
                index++;
            }
        }

        /// <summary>
        /// Turns the expireTime text into a canonical integer string, or "0" when it is blank, zero
        /// or not a valid int.
        /// </summary>
        private static string NormalizeExpireTimestamp(string expireTime)
        {
            // Blank or exactly "0" short-circuits to "0".
            if (string.IsNullOrWhiteSpace(expireTime) || expireTime == "0")
            {
                // "0" also stands for blank input, so the two cannot be told apart afterwards.
                return "0";
            }

            // Default int parsing allows surrounding whitespace and a sign. For example, " 42 "
            // becomes "42", "12.5" becomes "0", and "99999999999" overflows int and becomes "0".
            return int.TryParse(expireTime, out var timestamp)
                ? timestamp.ToString()
                : "0";
        }
    }
}
