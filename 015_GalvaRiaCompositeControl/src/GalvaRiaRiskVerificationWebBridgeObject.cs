/*
 * Gives the risk verification page a small bridge for its SMS verification flow. The page can
 * report a verification result, which goes to the registered IAuthenticationService. Once applied,
 * the result is raised to the host as "RiskVerification.Completed". The page can also ask for its
 * window to be closed. The allowed root host list holds two names, and the legacy bootstrap uses a
 * fixed product code and client version. An injected script exposes both methods on a Quote object
 * and adds fallbacks for lookups through window.external or CefSharp; both handlers pass their
 * work to RunOnUiThreadAsync.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using GalvaRia.Interface.Auth;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.CompositeControl;

/// <summary>
/// 为风险验证基础版页面提供最小桥接能力
/// </summary>
internal sealed class GalvaRiaRiskVerificationWebBridgeObject : GalvaRiaWebBridgeObjectBase
{
    private const string RiskProductCode = "qht_pc";
    private const string RiskClientVersion = "E028.80.90.0000";
    /// <summary>
    /// Compared case-insensitively, so host names match regardless of letter case.
    /// </summary>
    private static readonly IReadOnlyCollection<string> AllowedHostsList = new HashSet<string>(
        ["upass.vendor.example", "pass.vendor.example"],
        StringComparer.OrdinalIgnoreCase);

    public override string Name => "RiskVerification";

    protected override GalvaRiaLegacyBridgeBootstrap LegacyBootstrap =>
        new(RiskProductCode, null, RiskClientVersion);

    protected override IReadOnlyCollection<string> AllowedRootHosts => AllowedHostsList;

    /// <summary>
    /// Each handler is registered both with and without the "Quote." prefix, so the page can call
    /// either form.
    /// </summary>
    protected override IEnumerable<KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object>>>> ExtraHandlers =>
        new Dictionary<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object>>>
        {
            ["Quote.smsVerification"] = HandleSmsVerificationAsync,
            ["smsVerification"] = HandleSmsVerificationAsync,
            ["Quote.closeSmsVerificationWindow"] = HandleCloseSmsVerificationWindowAsync,
            ["closeSmsVerificationWindow"] = HandleCloseSmsVerificationWindowAsync
        };

    protected override IEnumerable<string> AdditionalUtilMethodNames =>
    [
        "getHxProduct"
    ];

    protected override string BuildBootstrapScript()
    {
        // The script puts both risk methods on window.Quote. window.external.createObject then
        // returns that object for any name matching "quote" case-insensitively; other names go to
        // the prior createObject, else window[name], else an empty object. CefSharp
        // BindObjectAsync, DeleteBoundObject and RemoveObjectFromCache are defined only where
        // absent, each resolving to true.
        return """
(function () {
  var riskMethods = ['smsVerification', 'closeSmsVerificationWindow'];
  var quoteObject = attachMethods(window.Quote || {}, 'Quote', riskMethods);
  installStableObject('Quote', quoteObject);
  if (window.external && typeof window.external === 'object') {
    var originalCreateObject = typeof window.external.createObject === 'function'
      ? window.external.createObject.bind(window.external)
      : null;
    window.external.createObject = function (name) {
      if (/quote/i.test(name)) { return quoteObject; }
      return originalCreateObject ? originalCreateObject(name) : (window[name] || {});
    };
  }
  window.CefSharp = window.CefSharp && typeof window.CefSharp === 'object' ? window.CefSharp : {};
  window.CefSharp.BindObjectAsync = window.CefSharp.BindObjectAsync || function () {
    installStableObject('Quote', quoteObject);
    return Promise.resolve(true);
  };
  window.CefSharp.DeleteBoundObject = window.CefSharp.DeleteBoundObject || function () { return Promise.resolve(true); };
  window.CefSharp.RemoveObjectFromCache = window.CefSharp.RemoveObjectFromCache || function () { return Promise.resolve(true); };
})();
""";
    }

    private Task<object> HandleCloseSmsVerificationWindowAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        // Runs inside RunOnUiThreadAsync. It logs the page URL through
        // GalvaRiaWebLogSanitizer.SafeUrl, then closes the window and returns true.
        return RunOnUiThreadAsync(() =>
        {
            LogHelper.Quote.LogInfo("GalvaRiaRiskBridge.closeSmsVerificationWindow: url=" + GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl));
            CloseWindow(context);
            return (object)true;
        });
    }

    private Task<object> HandleSmsVerificationAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        return RunOnUiThreadAsync(() =>
        {
            // ReadInt turns a missing or non-numeric errorcode into 0. For example "abc" gives 0
            // and "-3" gives -3.
            int errorCode = ReadInt(request.Parameters, "errorcode");
            string errorMessage = ReadString(request.Parameters, "errormsg");
            string userId = ReadString(request.Parameters, "userid");
            string account = ReadString(request.Parameters, "account");
            string sessionid = ReadString(request.Parameters, "sessionid");
            string expires = ReadString(request.Parameters, "expires");
            // The signature may arrive under any of five names; the first non-blank one in this
            // order wins.
            string thirdSign = ReadFirstNonEmptyString(request.Parameters,
                "third_sign", "thirdSign", "thirdsign", "third_sign_v2", "thirdSignV2");

            IAuthenticationService? authenticationService =
                ServiceLocator.TryGetService<IAuthenticationService>();
            if (authenticationService is null)
            {
                LogHelper.Quote.LogError("GalvaRiaRiskBridge.smsVerification: IAuthenticationService 未注册。");
                // -1 tells the page the result was not applied; without the service nothing else
                // happens.
                return (object)(-1);
            }

            bool applied = authenticationService.TryApplyRiskVerificationResult(
                errorCode,
                errorMessage,
                userId,
                account,
                sessionid,
                expires,
                thirdSign);

            // For the identity fields only their presence is logged, not their values.
            LogHelper.Quote.LogInfo(
                $"GalvaRiaRiskBridge.smsVerification: errorCode={errorCode}, " +
                $"errorMessage={errorMessage}, userIdSet={!string.IsNullOrWhiteSpace(userId)}, " +
                $"accountSet={!string.IsNullOrWhiteSpace(account)}, " +
                $"sessionIdSet={!string.IsNullOrWhiteSpace(sessionid)}, " +
                $"thirdSignSet={!string.IsNullOrWhiteSpace(thirdSign)}, " +
                $"applied={applied}, url={GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl)}");

            if (!applied)
            {
                return (object)(-1);
            }

            // The completion event is raised only after the authentication service accepted the
            // result.
            InvokeRiskVerificationCompleted(context);
            return (object)0;
        });
    }

    private static int ReadInt(JsonElement? parameters, string propertyName)
    {
        // Anything int.TryParse rejects becomes 0, including an empty string and values beyond int
        // range.
        return int.TryParse(ReadString(parameters, propertyName), out int value) ? value : 0;
    }

    private static string ReadFirstNonEmptyString(JsonElement? parameters, params string[] propertyNames)
    {
        foreach (string propertyName in propertyNames)
        {
            string value = ReadString(parameters, propertyName);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// A missing handler is only logged as a warning; the caller still returns 0 to the page.
    /// </summary>
    private static void InvokeRiskVerificationCompleted(GalvaRiaWebBridgeContext context)
    {
        Action<GalvaRiaBrowserBridgeEvent>? callbackHandler = context.Options.BridgeCallbacks?.EventHandler;
        if (callbackHandler is null)
        {
            LogHelper.Quote.LogWarn("GalvaRiaRiskBridge.CallbackMissing: event=RiskVerification.Completed");
            return;
        }

        callbackHandler(new GalvaRiaBrowserBridgeEvent("RiskVerification.Completed", null));
    }
}
