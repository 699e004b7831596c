namespace GalvaRia.CompositeControl;

/// <summary>
/// 云预警网页业务登录协议补丁。
/// </summary>
internal sealed class CloudWarnLoginProtocolPatch : CalreVioWebPagePatch
{
    /// <summary>
    /// 云预警页面固定路径。
    /// </summary>
    private const string CloudWarnPagePath = "/alert-web/fu-pc-alert.html";

    /// <summary>
    /// 供文档起始和导航完成阶段共用的安装脚本。
    /// </summary>
    private const string LoginProtocolScript = """
(function () {
  try {
    if (!location
        || String(location.pathname || '').toLowerCase() !== '/alert-web/fu-pc-alert.html') {
      return;
    }
    var bridge = window.__galvariaBridge;
    if (!bridge || typeof bridge.call !== 'function') { return; }

    var util = window.Util || {};
    function toPayload(args) {
      if (!args || args.length === 0) { return null; }
      if (args.length === 1) { return args[0]; }
      return Array.prototype.slice.call(args);
    }
    function invoke(method, args) {
      return bridge.call(method, toPayload(args));
    }
    function install(methodName, method) {
      method.__galvariaCloudWarnLoginProtocol = true;
      util[methodName] = method;
    }

    install('showReLoginWindow', function () {
      return invoke('Util.showReLoginWindow', arguments);
    });
    install('ReLoginAndShowSmsLogin', function () {
      return invoke('Util.ReLoginAndShowSmsLogin', arguments);
    });

    function merge(value) {
      if (!value || typeof value !== 'object' || value === util) { return; }
      for (var key in value) {
        if (Object.prototype.hasOwnProperty.call(value, key)
            && !Object.prototype.hasOwnProperty.call(util, key)) {
          util[key] = value[key];
        }
      }
    }

    try {
      Object.defineProperty(window, 'Util', {
        configurable: true,
        enumerable: true,
        get: function () { return util; },
        set: function (value) { merge(value); }
      });
    } catch (e) {
      window.Util = util;
    }
  } catch (e) {}
})();
""";
    /// <summary>
    /// 获取补丁名称。
    /// </summary>
    public string Name => "cloud-warn.login-protocol";

    /// <summary>
    /// 判断地址是否属于业务域名下的云预警页面。
    /// </summary>
    public bool Matches( Uri? uri )
        => uri != null
            && uri.Host.EndsWith( ".vendor.example", StringComparison.OrdinalIgnoreCase )
            && uri.AbsolutePath.Equals( CloudWarnPagePath, StringComparison.OrdinalIgnoreCase );

    /// <summary>
    /// 构建文档起始脚本。
    /// </summary>
    public string BuildDocumentStartScript() => LoginProtocolScript;

    /// <summary>
    /// 构建导航完成脚本。
    /// 使用幂等安装器，确保网页晚到的全局代理仍会被覆盖。
    /// </summary>
    public string BuildNavigationCompletedScript() => LoginProtocolScript;
}
