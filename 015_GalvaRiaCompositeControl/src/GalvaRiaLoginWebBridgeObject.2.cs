/*
 * Connects an embedded login web page to the desktop host by working on two sides. On the page
 * side, an injected script recreates the host objects the page expects (Quote, external, Util,
 * PrivotecCef, CefExternal, API.use, cefQuery and CefSharp). Each of these turns a call into a
 * JSON message with an id and posts it through the web view's native channel, and a matching reply
 * settles the promise held for that id. On the C# side, the named handlers run mostly on the UI
 * thread. They build a GalvaRiaWebLoginCallback from the request parameters and raise it as a
 * "Login.Callback" event. The _hasPendingLogin flag links a credential-bearing login call to a
 * later close of the SMS/QR dialog, and that close turns it into a second callback.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using GalvaRia.Logging;
using GalvaRiaWebBridgeHandler = System.Func<GalvaRia.CompositeControl.GalvaRiaWebBridgeRequest, GalvaRia.CompositeControl.GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object>>;

namespace GalvaRia.CompositeControl
{
    /// <summary>
    /// Supplies the login page's configuration to GalvaRiaWebBridgeObjectBase through overrides.
    /// Its only per-instance state is _hasPendingLogin; every other field is static or const.
    /// </summary>
    internal sealed class GalvaRiaLoginWebBridgeObject : GalvaRiaWebBridgeObjectBase
    {
        /// <summary>
        /// Sent as loginDiagnosticsVersion on every message the injected script posts and included
        /// in its repair snapshot. The same value is also given to both page patches, so script
        /// messages and patches carry one shared tag.
        /// </summary>
        private const string DiagnosticsVersion = "20260511-2600";
        /// <summary>
        /// Used in three places: the legacy bootstrap, the C# reply to Util.getHxProduct, and the
        /// synchronous Util.getHxProduct stub in the injected script. Because all three read this
        /// one constant, the page and the host cannot disagree on it.
        /// </summary>
        private const string LoginProductCode = "qht_pc";
        /// <summary>
        /// Returned synchronously by the injected getHxVer stub and asynchronously by
        /// HandleGetHxVerAsync, and passed to the legacy bootstrap. Changing it changes the string
        /// the page's prefix check receives.
        /// </summary>
        private const string LoginClientVersion = "E028.80.90.0000";
        /// <summary>
        /// Two root hosts exposed through AllowedRootHosts. The OrdinalIgnoreCase comparer makes
        /// lookups ignore letter case.
        /// </summary>
        private static readonly HashSet<string> AllowedHostsList = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "upass.10jqka.com.cn",
            "pass.10jqka.com.cn"
        };
        /// <summary>
        /// One static array shared by every instance of this bridge object. Patches returns it as
        /// is, so the order here is the order in which callers enumerate the patches.
        /// </summary>
        private static readonly CalreVioWebPagePatch[] LoginPatches =
            new CalreVioWebPagePatch[]
            {
                new QqWeiboThirdbackPatch(DiagnosticsVersion),
                new ScanLoginPatch(DiagnosticsVersion),
            };
        /// <summary>
        /// Set to true only when smsorqrcodeLogin or restartClient received both an account and a
        /// password. It is read and reset by the dialog-close handlers. It is written only inside
        /// RunOnUiThreadAsync lambdas, so all access happens in UI-thread calls.
        /// </summary>
        private bool _hasPendingLogin;

        /// <description>Gets Name。</description>
        public override string Name { get { return "Login"; } }
        /// <summary>
        /// Creates a new bootstrap object on every read, from the product code and client version,
        /// with the middle argument passed as null.
        /// </summary>
        protected override GalvaRiaLegacyBridgeBootstrap LegacyBootstrap { get { return new GalvaRiaLegacyBridgeBootstrap(LoginProductCode, null, LoginClientVersion); } }
        protected override IReadOnlyCollection<string> AllowedRootHosts { get { return AllowedHostsList; } }
        protected override IEnumerable<CalreVioWebPagePatch> Patches { get { return LoginPatches; } }

        /// <summary>
        /// Maps method strings to handlers, and several handlers appear under more than one name.
        /// The injected attachMethods builds the method string as prefix + '.' + name. It sends a
        /// single argument as is, several arguments as an array, and none as null. For example,
        /// Quote.smsorqrcodeLogin({account:'u1'}) posts method "Quote.smsorqrcodeLogin" with params
        /// {account:'u1'}. Any success or error function found among the arguments is then called
        /// with the result.
        /// </summary>
        protected override IEnumerable<KeyValuePair<string, GalvaRiaWebBridgeHandler>> ExtraHandlers
        {
            get
            {
                // The bare names cover API.use and cefQuery, which forward whatever method string
                // the page supplies (options.method or request.method) without adding a prefix.
                // Both the prefixed and the bare form must stay registered.
                yield return new KeyValuePair<string, GalvaRiaWebBridgeHandler>("Quote.smsorqrcodeLogin", HandleSmsOrQrCodeLoginAsync);
                yield return new KeyValuePair<string, GalvaRiaWebBridgeHandler>("smsorqrcodeLogin", HandleSmsOrQrCodeLoginAsync);
                yield return new KeyValuePair<string, GalvaRiaWebBridgeHandler>("Quote.closeSmsOrQrcodeLoginDlg", HandleCloseSmsOrQrCodeLoginDialogAsync);
                yield return new KeyValuePair<string, GalvaRiaWebBridgeHandler>("closeSmsOrQrcodeLoginDlg", HandleCloseSmsOrQrCodeLoginDialogAsync);
                yield return new KeyValuePair<string, GalvaRiaWebBridgeHandler>("Quote.closeThirdLoginDlg", HandleCloseThirdLoginDialogAsync);
                yield return new KeyValuePair<string, GalvaRiaWebBridgeHandler>("closeThirdLoginDlg", HandleCloseThirdLoginDialogAsync);
                // SetNewuserInfo (Quote) and SetUserInfo (external) are separate handlers. The
                // first yields a "free_reg_success" callback with credentials; the second yields
                // "register_account_ready" with only an account.
                yield return new KeyValuePair<string, GalvaRiaWebBridgeHandler>("Quote.SetNewuserInfo", HandleSetNewUserInfoAsync);
                yield return new KeyValuePair<string, GalvaRiaWebBridgeHandler>("SetNewuserInfo", HandleSetNewUserInfoAsync);
                yield return new KeyValuePair<string, GalvaRiaWebBridgeHandler>("external.SetUserInfo", HandleRegisterSetUserInfoAsync);
                yield return new KeyValuePair<string, GalvaRiaWebBridgeHandler>("SetUserInfo", HandleRegisterSetUserInfoAsync);
                // Reached from the page as Quote.setNewUserValidationStatus, because the name is
                // in the script's loginMethods list.
                yield return new KeyValuePair<string, GalvaRiaWebBridgeHandler>("Quote.setNewUserValidationStatus", HandleSetNewUserValidationStatusAsync);
                yield return new KeyValuePair<string, GalvaRiaWebBridgeHandler>("setNewUserValidationStatus", HandleSetNewUserValidationStatusAsync);
                // Only the "Util." form is needed. The script's synchronous getHxProduct wraps the
                // promise-based Util.getHxProduct made by attachMethods, so the native message
                // always carries "Util.getHxProduct".
                yield return new KeyValuePair<string, GalvaRiaWebBridgeHandler>("Util.getHxProduct", HandleGetHxProductAsync);
                // The synchronous getHxVer stub posts "Util.getHxVer" even when the page calls it
                // as external.getHxVer, so no "external." entry exists for it.
                yield return new KeyValuePair<string, GalvaRiaWebBridgeHandler>("Util.getHxVer", HandleGetHxVerAsync);
                yield return new KeyValuePair<string, GalvaRiaWebBridgeHandler>("getHxVer", HandleGetHxVerAsync);
                // The close handlers are reachable through every object the script builds for
                // them. CefExternal also uses the "external" prefix, so its calls land on these
                // same entries.
                yield return new KeyValuePair<string, GalvaRiaWebBridgeHandler>("external.closeSmsOrQrcodeLoginDlg", HandleCloseSmsOrQrCodeLoginDialogAsync);
                yield return new KeyValuePair<string, GalvaRiaWebBridgeHandler>("Util.closeSmsOrQrcodeLoginDlg", HandleCloseSmsOrQrCodeLoginDialogAsync);
                yield return new KeyValuePair<string, GalvaRiaWebBridgeHandler>("external.closeThirdLoginDlg", HandleCloseThirdLoginDialogAsync);
                yield return new KeyValuePair<string, GalvaRiaWebBridgeHandler>("Util.closeThirdLoginDlg", HandleCloseThirdLoginDialogAsync);
                // restartClient is the credential-bearing restart. reStartHX, registered below,
                // maps to a different handler that only acknowledges.
                yield return new KeyValuePair<string, GalvaRiaWebBridgeHandler>("Util.restartClient", HandleRestartClientAsync);
                yield return new KeyValuePair<string, GalvaRiaWebBridgeHandler>("external.restartClient", HandleRestartClientAsync);
                yield return new KeyValuePair<string, GalvaRiaWebBridgeHandler>("restartClient", HandleRestartClientAsync);
                yield return new KeyValuePair<string, GalvaRiaWebBridgeHandler>("Util.reStartHX", HandleRestartClientAckAsync);
                yield return new KeyValuePair<string, GalvaRiaWebBridgeHandler>("reStartHX", HandleRestartClientAckAsync);
            }
        }

        /// <summary>
        /// Names added for the external object. Each also appears in the script's externalMethods
        /// array, which is what actually creates the page-side functions.
        /// </summary>
        protected override IEnumerable<string> AdditionalExternalMethodNames
        {
            get
            {
                yield return "closeSmsOrQrcodeLoginDlg";
                yield return "closeThirdLoginDlg";
                yield return "SetUserInfo";
                yield return "restartClient";
            }
        }

        /// <summary>
        /// Names added for the Util object. Each also appears in the script's utilMethods array.
        /// </summary>
        protected override IEnumerable<string> AdditionalUtilMethodNames
        {
            get
            {
                yield return "closeSmsOrQrcodeLoginDlg";
                yield return "closeThirdLoginDlg";
                yield return "getHxProduct";
                yield return "restartClient";
                yield return "reStartHX";
            }
        }

        /// <summary>
        /// Injected at "document-start", before the page's own scripts run. At that point
        /// installStableObject turns Quote, external, Util, PrivotecCef and CefExternal into
        /// accessor properties on window. A later page assignment such as window.Util = {...} then
        /// only copies in keys the target lacks and re-attaches the bridge methods, so it does not
        /// replace them. If defineProperty throws, the object is assigned plainly instead.
        /// </summary>
        protected override string BuildBootstrapScript()
        {
            // The native poster is chosen lazily on first send. WebView2's
            // chrome.webview.postMessage is tried first, then the WebKit message handlers
            // galvariaBridge and postAvWebViewMessage. If none exists, nativeCall removes its
            // pending entry and rejects right away.
            return BuildLoginRuntimeRepairScript("document-start");
        }

        protected override string BuildRuntimeAugmentationScript()
        {
            // Runs the same script again after navigation, then calls the repair function again on
            // timers at 0 ms and 1000 ms. Each repair re-attaches the bridge methods and
            // re-applies the synchronous stubs, which undoes page scripts that overwrote them in
            // the meantime. The window.__galvariaLoginBridgeRepair && guard skips a timer if the
            // function is gone.
            return
                BuildLoginRuntimeRepairScript("navigation-completed") + @"
setTimeout(function () { window.__galvariaLoginBridgeRepair && window.__galvariaLoginBridgeRepair('timeout-0'); }, 0);
setTimeout(function () { window.__galvariaLoginBridgeRepair && window.__galvariaLoginBridgeRepair('timeout-1000'); }, 1000);";
        }

        /// <summary>
        /// 生成登录页 runtime 修复脚本：安装 Quote / external / Util / PrivotecCef / CefExternal 桥接对象、
        /// API.use 与 cefQuery 兼容层、getHxVer / getHxProduct 同步 stub 以及诊断探针。
        /// </summary>
        /// <param name="stage">调用阶段。</param>
        private static string BuildLoginRuntimeRepairScript(string stage)
        {
            // An interpolated verbatim string, so JavaScript braces are written doubled and ""
            // stands for one quote. The constants are spliced inside single quotes, and
            // BridgeProtocolObjectLiteral is spliced into an object literal before call:, so it
            // must read as property entries. Pending calls live on
            // window.__galvariaLoginBridgePending and survive reinjection. Ids look like
            // galvaria_login_1000_2 for the second call at millisecond 1000. Replies with unknown
            // ids pass to the previous bridge's receive. Diagnostic messages mask credential-like
            // query values, so ?code=abc&x=1 becomes ?code=***&x=1, and are cut to 200 characters.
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
  window.__galvariaBridge = {{ {GalvaRiaWebBridgeObjectBase.BridgeProtocolObjectLiteral}, call: nativeCall, receive: receive, __nativePoster: nativePoster }};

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
        /// Raises a "new_login_success" callback as soon as the page calls in, even if no
        /// credentials were found, and returns true.
        /// </summary>
        private Task<object> HandleSmsOrQrCodeLoginAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            return RunOnUiThreadAsync(() =>
            {
                var callback = BuildLoginCallback("new_login_success", request.Parameters);
                // Overwrites any earlier value. An account "u1" with a blank password gives false,
                // so a later close of the SMS/QR dialog raises no follow-up callback.
                _hasPendingLogin = !string.IsNullOrWhiteSpace(callback.Account) && !string.IsNullOrWhiteSpace(callback.Password);
                // Logs only whether the account and password are present, never their values. The
                // expiry string and password-change cue are logged as they are.
                LogHelper.Quote.LogInfo(string.Format("GalvaRiaLoginBridge.smsorqrcodeLogin: accountSet={0}, passwordSet={1}, expire={2}, modifyPasswordCue={3}, pending={4}",
                    !string.IsNullOrWhiteSpace(callback.Account),
                    !string.IsNullOrWhiteSpace(callback.Password),
                    callback.ExpireTimestamp,
                    callback.ModifyPasswordCue,
                    _hasPendingLogin));
                // Raised on the UI thread. If no event handler is configured, the callback is
                // dropped with a warning and the page still gets true.
                InvokeLoginCallback(context, callback);
                return (object)true;
            });
        }

        /// <summary>
        /// Closes the window before deciding on the follow-up callback. The flag is cleared
        /// afterwards whether or not a follow-up was raised, so a second close in a row raises
        /// nothing.
        /// </summary>
        private Task<object> HandleCloseSmsOrQrCodeLoginDialogAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            return RunOnUiThreadAsync(() =>
            {
                LogHelper.Quote.LogInfo("GalvaRiaLoginBridge.closeSmsOrQrcodeLoginDlg: pending=" + _hasPendingLogin + ", url=" + GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl));
                CloseWindow(context);
                if (_hasPendingLogin)
                {
                    // The follow-up carries empty account, password and expiry, with the
                    // password-change cue set to true.
                    InvokeLoginCallback(context, new GalvaRiaWebLoginCallback("login_uesr_reg_success_and_login", string.Empty, string.Empty, string.Empty, true));
                }
                _hasPendingLogin = false;
                return (object)true;
            });
        }

        /// <summary>
        /// Unlike the SMS/QR close, this raises "third_login_uesr_reg_success_and_login" whatever
        /// the flag holds, and then clears the flag.
        /// </summary>
        private Task<object> HandleCloseThirdLoginDialogAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            return RunOnUiThreadAsync(() =>
            {
                LogHelper.Quote.LogInfo("GalvaRiaLoginBridge.closeThirdLoginDlg: pending=" + _hasPendingLogin + ", url=" + GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl));
                CloseWindow(context);
                InvokeLoginCallback(context, new GalvaRiaWebLoginCallback("third_login_uesr_reg_success_and_login", string.Empty, string.Empty, string.Empty, true));
                _hasPendingLogin = false;
                return (object)true;
            });
        }

        /// <summary>
        /// Uses the same parsing and fallback as login but with type "free_reg_success". It leaves
        /// _hasPendingLogin unchanged.
        /// </summary>
        private Task<object> HandleSetNewUserInfoAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            return RunOnUiThreadAsync(() =>
            {
                var callback = BuildLoginCallback("free_reg_success", request.Parameters);
                LogHelper.Quote.LogInfo(string.Format("GalvaRiaLoginBridge.SetNewuserInfo: accountSet={0}, passwordSet={1}",
                    !string.IsNullOrWhiteSpace(callback.Account),
                    !string.IsNullOrWhiteSpace(callback.Password)));
                InvokeLoginCallback(context, callback);
                return (object)true;
            });
        }

        /// <summary>
        /// Registration path that carries no password. The window is closed whether or not an
        /// account was resolved, and the call returns true.
        /// </summary>
        private Task<object> HandleRegisterSetUserInfoAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            return RunOnUiThreadAsync(() =>
            {
                var account = ReadString(request.Parameters, "account");
                var mobile = ReadString(request.Parameters, "mobile");
                // "account" takes priority. For example, account "" with mobile "m1" resolves to
                // "m1", and both blank resolves to blank, in which case no callback is raised.
                var resolvedAccount = !string.IsNullOrWhiteSpace(account) ? account : mobile;
                LogHelper.Quote.LogInfo(string.Format(
                    "GalvaRiaLoginBridge.SetUserInfo: accountSet={0}, mobileSet={1}, resolvedAccountSet={2}, url={3}",
                    !string.IsNullOrWhiteSpace(account),
                    !string.IsNullOrWhiteSpace(mobile),
                    !string.IsNullOrWhiteSpace(resolvedAccount),
                    GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl)));
                if (!string.IsNullOrWhiteSpace(resolvedAccount))
                {
                    InvokeLoginCallback(context, new GalvaRiaWebLoginCallback("register_account_ready", resolvedAccount, string.Empty, string.Empty, true));
                }

                CloseWindow(context);
                LogHelper.Quote.LogInfo("GalvaRiaLoginBridge.SetUserInfo: register callback handled, closeScheduled=True, url=" + GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl));
                return (object)true;
            });
        }

        /// <summary>
        /// Acknowledges without reading the parameters and without switching to the UI thread.
        /// </summary>
        private Task<object> HandleSetNewUserValidationStatusAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            LogHelper.Quote.LogInfo("GalvaRiaLoginBridge.setNewUserValidationStatus: ack");
            return System.Threading.Tasks.Task.FromResult<object>(true);
        }

        /// <summary>
        /// A constant reply. The injected script already gives the page the same value
        /// synchronously, so this only completes the native round trip.
        /// </summary>
        private Task<object> HandleGetHxProductAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            LogHelper.Quote.LogInfo("GalvaRiaLoginBridge.getHxProduct: result=" + LoginProductCode + ", url=" + GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl));
            return System.Threading.Tasks.Task.FromResult<object>(LoginProductCode);
        }

        /// <summary>
        /// Same pattern as getHxProduct, using the client version string.
        /// </summary>
        private Task<object> HandleGetHxVerAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            LogHelper.Quote.LogInfo("GalvaRiaLoginBridge.getHxVer: result=" + LoginClientVersion + ", url=" + GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl));
            return System.Threading.Tasks.Task.FromResult<object>(LoginClientVersion);
        }

        /// <summary>
        /// Returns false and leaves the window open when either the account or the password is
        /// blank. Otherwise it raises the credential callback, closes the window and raises the
        /// third-login follow-up. The flag is set and cleared within this one UI-thread call, so
        /// after a run that throws nothing it is false on both paths.
        /// </summary>
        private Task<object> HandleRestartClientAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            return RunOnUiThreadAsync(() =>
            {
                // Parsed like SetNewuserInfo: explicit fields first, then the cefparams array
                // fallback.
                var callback = BuildLoginCallback("free_reg_success", request.Parameters);
                var hasCallback = !string.IsNullOrWhiteSpace(callback.Account) && !string.IsNullOrWhiteSpace(callback.Password);
                _hasPendingLogin = hasCallback;
                LogHelper.Quote.LogInfo(string.Format(
                    "GalvaRiaLoginBridge.restartClient: accountSet={0}, passwordSet={1}, pending={2}, url={3}",
                    !string.IsNullOrWhiteSpace(callback.Account),
                    !string.IsNullOrWhiteSpace(callback.Password),
                    _hasPendingLogin,
                    GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl)));
                if (!hasCallback)
                {
                    return (object)false;
                }

                // Order matters: the credential callback comes first, then the window closes, then
                // the follow-up with empty fields, matching what a pending login followed by a
                // dialog close would produce.
                InvokeLoginCallback(context, callback);
                CloseWindow(context);
                InvokeLoginCallback(context, new GalvaRiaWebLoginCallback("third_login_uesr_reg_success_and_login", string.Empty, string.Empty, string.Empty, true));
                _hasPendingLogin = false;
                return (object)true;
            });
        }

        /// <summary>
        /// Only logs and returns true. Unlike restartClient, it neither reads credentials nor
        /// closes the window.
        /// </summary>
        private Task<object> HandleRestartClientAckAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            LogHelper.Quote.LogInfo("GalvaRiaLoginBridge.reStartHX: ack, url=" + GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl));
            return System.Threading.Tasks.Task.FromResult<object>(true);
        }

        /// <summary>
        /// Static helper shared by every handler. It sends the callback as the payload of a
        /// "Login.Callback" browser bridge event on the caller's thread.
        /// </summary>
        private static void InvokeLoginCallback(GalvaRiaWebBridgeContext context, GalvaRiaWebLoginCallback callback)
        {
            // Both a null BridgeCallbacks and a null EventHandler lead to the warning branch. The
            // log line states only whether an account was present, never the account itself.
            var handler = context.Options.BridgeCallbacks?.EventHandler;
            if (handler == null)
            {
                LogHelper.Quote.LogWarn("GalvaRiaLoginBridge.CallbackMissing: type=" + callback.Type + ", accountSet=" + !string.IsNullOrWhiteSpace(callback.Account));
                return;
            }

            handler(new GalvaRiaBrowserBridgeEvent("Login.Callback", callback));
        }

        /// <summary>
        /// Fills blank fields from a positional array, one field at a time. For example,
        /// {account:"u1", cefparams:["x","p1"]} gives account "u1" and password "p1". The fallback
        /// array is read only when at least one of the two fields is blank.
        /// </summary>
        private static GalvaRiaWebLoginCallback BuildLoginCallback(string type, JsonElement? parameters)
        {
            var account = ReadString(parameters, "account");
            var password = ReadString(parameters, "password");
            // "expireTime" is reduced to a plain integer string, or "0" when blank or not
            // parseable.
            var expireTimestamp = NormalizeExpireTimestamp(ReadString(parameters, "expireTime"));
            // Only the exact string "0" yields false. Any other value, including whatever
            // ReadString returns when "newpwd" is missing, yields true.
            var modifyPasswordCue = ReadString(parameters, "newpwd") != "0";

            if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(password))
            {
                string fallbackAccount;
                string fallbackPassword;
                TryReadAccountPasswordFromCefParams(parameters, out fallbackAccount, out fallbackPassword);
                account = string.IsNullOrWhiteSpace(account) ? fallbackAccount : account;
                password = string.IsNullOrWhiteSpace(password) ? fallbackPassword : password;
            }

            return new GalvaRiaWebLoginCallback(type, account, password, expireTimestamp, modifyPasswordCue);
        }

        /// <summary>
        /// Accepts either a bare JSON array or an object whose "cefparams" property holds one.
        /// Element 0 is the account and element 1 the password. Both outputs start as empty
        /// strings, so a missing array, a non-array value or too few elements leave them empty.
        /// </summary>
        private static void TryReadAccountPasswordFromCefParams(JsonElement? parameters, out string account, out string password)
        {
            account = string.Empty;
            password = string.Empty;
            if (!parameters.HasValue)
            {
                return;
            }

            var element = parameters.Value;
            JsonElement cefParams;
            // An object without "cefparams" stays an object and fails the array check below. A
            // "cefparams" value that is not an array fails the same check.
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty("cefparams", out cefParams))
            {
                element = cefParams;
            }

            if (element.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            var index = 0;
            foreach (var item in element.EnumerateArray())
            {
                if (index == 0)
                {
                    // Non-string elements use their raw JSON text, so the number 123 becomes "123"
                    // and null becomes "null". A JSON string holding null falls back to the empty
                    // string.
                    account = item.ValueKind == JsonValueKind.String ? (item.GetString() ?? string.Empty) : item.ToString();
                }
                else if (index == 1)
                {
                    password = item.ValueKind == JsonValueKind.String ? (item.GetString() ?? string.Empty) : item.ToString();
                    // Stops after the second element; any further elements are ignored. With a
                    // one-element array, the password stays empty.
                    break;
                }

                index++;
            }
        }

        /// <summary>
        /// Returns a canonical decimal string. "007" becomes "7", " 12 " becomes "12" because
        /// int.TryParse accepts surrounding whitespace by default, "-5" stays "-5", and "abc"
        /// becomes "0".
        /// </summary>
        private static string NormalizeExpireTimestamp(string expireTime)
        {
            // Blank input and "0" return early without parsing, which gives the same result as
            // parsing "0".
            if (string.IsNullOrWhiteSpace(expireTime) || expireTime == "0")
            {
                return "0";
            }

            int value;
            // Parsing uses Int32. A value beyond its range, for example "9999999999", fails to
            // parse and becomes "0", the same as unreadable text.
            return int.TryParse(expireTime, out value) ? value.ToString() : "0";
        }
    }
}
