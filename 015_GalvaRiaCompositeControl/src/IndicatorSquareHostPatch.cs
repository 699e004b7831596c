/*
 * Overrides helper functions on the page's window.commonUtils on indicator square pages, so they
 * return host values instead of reading the page environment. Login state, user id and client
 * version are fixed as JavaScript literals when the patch is constructed, so a change in the host
 * needs a new instance and a fresh injection. The script extends an existing commonUtils object or
 * creates one, replaces each helper, and writes the object back to window.
 */
using System;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl;

/// <summary>
/// 指标广场官方 commonUtils 的宿主化修复脚本，补齐登录状态、用户和版本。
/// <para>URL 参数改用 URLSearchParams 解析；平台、应用类型、用户、版本与登录状态替换为宿主事实；
/// 未登录时 checkLogin 调起宿主登录窗口。</para>
/// </summary>
internal sealed class IndicatorSquareHostPatch : CalreVioWebPagePatch
{
    private const string IndicatorHost = "indicator.10jqka.com.cn";
    private const string FuturesPageHost = "fupage.10jqka.com.cn";
    private const string IndicatorPagePath = "/jalsavan-indicator-square-front/";

    /// <summary>宿主登录状态的 JavaScript 字面量（true/false）。</summary>
    private readonly string _isLoggedInLiteral;

    /// <summary>宿主当前用户的 JavaScript 字面量（JSON 字符串）。</summary>
    private readonly string _userIdLiteral;

    /// <summary>宿主客户端版本的 JavaScript 字面量。</summary>
    private readonly string _clientVersionLiteral;

    /// <summary>以宿主事实注入登录状态、用户与版本。</summary>
    internal IndicatorSquareHostPatch(bool isLoggedIn, string userId, string clientVersion)
    {
        // The bool becomes the bare token true or false. Strings go through JSON serialization so
        // that quotes and backslashes stay valid inside the script, and a null serializer result
        // falls back to an empty string literal.
        _isLoggedInLiteral = isLoggedIn ? "true" : "false";
        _userIdLiteral = JsonHelper.SerializeObjectByModel(userId ?? string.Empty) ?? "\"\"";
        _clientVersionLiteral = JsonHelper.SerializeObjectByModel(clientVersion ?? string.Empty) ?? "\"\"";
    }

    public string Name => "indicator-web.common-utils";

    public bool Matches(Uri? uri)
    {
        // Both hosts share the same path prefix check; a null URI or any scheme other than https
        // returns false.
        if (uri is not null
            && uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && (uri.Host.Equals(IndicatorHost, StringComparison.OrdinalIgnoreCase)
                || uri.Host.Equals(FuturesPageHost, StringComparison.OrdinalIgnoreCase)))
        {
            return uri.AbsolutePath.StartsWith(
                IndicatorPagePath,
                StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// The same script runs at both hooks. If page code assigns its own commonUtils after document
    /// start, the navigation-completed run replaces the helpers again.
    /// </summary>
    public string BuildDocumentStartScript() => BuildRepairScript();
    /// <summary>
    /// In the injected script, checkLogin for a logged-in user runs the callback asynchronously
    /// through setTimeout 0, swallows its errors and returns true. Otherwise it opens the host
    /// login window when window.Util.showLoginWindow exists, returns false and never calls the
    /// callback. getFieldsFromUa returns the version only for 'innerversion' or names containing
    /// the fixed token, and '' for anything else.
    /// </summary>
    public string BuildNavigationCompletedScript() => BuildRepairScript();

    /// <summary>构造 commonUtils 修复脚本。</summary>
    private string BuildRepairScript()
        => $$"""
(function () {
  var page = window.location;
  if (!page || page.protocol !== 'https:'
      || !['indicator.10jqka.com.cn', 'fupage.10jqka.com.cn'].includes(page.hostname.toLowerCase())
      || !page.pathname.toLowerCase().startsWith('/jalsavan-indicator-square-front/')) { return; }
  var isLoggedIn = {{_isLoggedInLiteral}};
  var userId = {{_userIdLiteral}};
  var clientVersion = {{_clientVersionLiteral}};
  var commonUtils = window.commonUtils || {};

  commonUtils.getUrlParams = function () {
    var result = {};
    try {
      new URLSearchParams(window.location.search || '').forEach(function (value, key) {
        result[key] = value;
      });
    } catch (error) {}
    return result;
  };

  commonUtils.getPlatform = function () {
    return 'iphone';
  };

  commonUtils.getAppType = function () {
    return 'futures';
  };

  commonUtils.isPc = function () {
    return true;
  };

  commonUtils.getCookieUserid = function () {
    return userId;
  };

  commonUtils.getUaUserid = function () {
    return userId;
  };

  commonUtils.getFieldsFromUa = function (fieldName) {
    var field = String(fieldName || '').toLowerCase();
    if (field === 'innerversion' || field.indexOf('garvitia_futures') >= 0) {
      return clientVersion;
    }
    return '';
  };

  commonUtils.isLogin = function () {
    return isLoggedIn;
  };

  commonUtils.checkLogin = function (callback) {
    if (isLoggedIn) {
      if (typeof callback === 'function') {
        setTimeout(function () {
          try { callback(); } catch (error) {}
        }, 0);
      }
      return true;
    }

    try {
      if (window.Util && typeof window.Util.showLoginWindow === 'function') {
        window.Util.showLoginWindow();
      }
    } catch (error) {}
    return false;
  };

  window.commonUtils = commonUtils;
})();
""";
}
