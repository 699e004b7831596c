/*
 * Replaces helper functions on window.commonUtils for the indicator square front end, so its
 * checks read values supplied by the host: login state, user id and client version, all fixed at
 * construction. The repair script runs on either of two hosts under one path prefix. It reuses any
 * existing commonUtils object, overwrites the listed functions and assigns the object back to
 * window. The same script serves both injection points, so a second run reinstalls the same
 * functions.
 */
using System;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl
{
    /// <summary>
    /// 指标广场效果图预览的宿主修补。官方页使用 commonUtils 判断托管平台、
    /// 链接登录状态和源码预览 UA 字段，嵌入环境需要在同一脚本环境内补齐。
    /// </summary>
    internal sealed class IndicatorSquareHostPatch : CalreVioWebPagePatch
    {
        private const string IndicatorHost = "indicator.10jqka.com.cn";
        private const string FuturesPageHost = "fupage.10jqka.com.cn";
        private const string IndicatorPagePath = "/jalsavan-indicator-square-front/";

        private readonly string _isLoggedInLiteral;
        private readonly string _userIdLiteral;
        private readonly string _clientVersionLiteral;

        internal IndicatorSquareHostPatch(bool isLoggedIn, string userId, string clientVersion)
        {
            _isLoggedInLiteral = isLoggedIn ? "true" : "false";
            // User id and client version become JSON string literals so they can be pasted into
            // the script as values, with null becoming an empty string. isLoggedIn is written as
            // the bare JavaScript literal true or false.
            _userIdLiteral = JsonHelper.SerializeObjectByModel(userId ?? string.Empty);
            _clientVersionLiteral = JsonHelper.SerializeObjectByModel(clientVersion ?? string.Empty);
        }

        public string Name
        {
            get { return "indicator-web.common-utils"; }
        }

        /// <summary>
        /// Scheme, host and path compare case-insensitively and the query is ignored, so every
        /// https page under the prefix on either host gets the repair.
        /// </summary>
        public bool Matches(Uri uri)
        {
            return uri != null
                && uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)
                && (uri.Host.Equals(IndicatorHost, StringComparison.OrdinalIgnoreCase)
                    || uri.Host.Equals(FuturesPageHost, StringComparison.OrdinalIgnoreCase))
                && uri.AbsolutePath.StartsWith(IndicatorPagePath, StringComparison.OrdinalIgnoreCase);
        }

        public string BuildDocumentStartScript()
        {
            return BuildRepairScript();
        }

        public string BuildNavigationCompletedScript()
        {
            return BuildRepairScript();
        }

        private string BuildRepairScript()
        {
            // Platform and app type are fixed answers, and isPc always returns true.
            // getFieldsFromUa returns the client version only for the field innerversion or a name
            // containing the listed key, otherwise empty. When logged in, checkLogin returns true
            // at once and runs the callback on a later tick with its errors swallowed. When logged
            // out, it returns false and opens the login window only if window.Util offers
            // showLoginWindow. getUrlParams keeps the last value of a repeated key, so ?a=1&a=2
            // gives a: 2.
            return "(function () {\n"
                + "  var page = window.location;\n"
                + "  if (!page || page.protocol !== 'https:'\n"
                + "      || !['indicator.10jqka.com.cn', 'fupage.10jqka.com.cn'].includes(page.hostname.toLowerCase())\n"
                + "      || !page.pathname.toLowerCase().startsWith('/jalsavan-indicator-square-front/')) { return; }\n"
                + "  var isLoggedIn = " + _isLoggedInLiteral + ";\n"
                + "  var userId = " + _userIdLiteral + ";\n"
                + "  var clientVersion = " + _clientVersionLiteral + ";\n"
                + "  var commonUtils = window.commonUtils || {};\n"
                + "\n"
                + "  commonUtils.getUrlParams = function () {\n"
                + "    var result = {};\n"
                + "    try {\n"
                + "      new URLSearchParams(window.location.search || '').forEach(function (value, key) {\n"
                + "        result[key] = value;\n"
                + "      });\n"
                + "    } catch (error) {}\n"
                + "    return result;\n"
                + "  };\n"
                + "\n"
                + "  commonUtils.getPlatform = function () {\n"
                + "    return 'iphone';\n"
                + "  };\n"
                + "\n"
                + "  commonUtils.getAppType = function () {\n"
                + "    return 'futures';\n"
                + "  };\n"
                + "\n"
                + "  commonUtils.isPc = function () {\n"
                + "    return true;\n"
                + "  };\n"
                + "\n"
                + "  commonUtils.getCookieUserid = function () {\n"
                + "    return userId;\n"
                + "  };\n"
                + "\n"
                + "  commonUtils.getUaUserid = function () {\n"
                + "    return userId;\n"
                + "  };\n"
                + "\n"
                + "  commonUtils.getFieldsFromUa = function (fieldName) {\n"
                + "    var field = String(fieldName || '').toLowerCase();\n"
                + "    if (field === 'innerversion' || field.indexOf('garvitia_futures') >= 0) {\n"
                + "      return clientVersion;\n"
                + "    }\n"
                + "    return '';\n"
                + "  };\n"
                + "\n"
                + "  commonUtils.isLogin = function () {\n"
                + "    return isLoggedIn;\n"
                + "  };\n"
                + "\n"
                + "  commonUtils.checkLogin = function (callback) {\n"
                + "    if (isLoggedIn) {\n"
                + "      if (typeof callback === 'function') {\n"
                + "        setTimeout(function () {\n"
                + "          try { callback(); } catch (error) {}\n"
                + "        }, 0);\n"
                + "      }\n"
                + "      return true;\n"
                + "    }\n"
                + "\n"
                + "    try {\n"
                + "      if (window.Util && typeof window.Util.showLoginWindow === 'function') {\n"
                + "        window.Util.showLoginWindow();\n"
                + "      }\n"
                + "    } catch (error) {}\n"
                + "    return false;\n"
                + "  };\n"
                + "\n"
                + "  window.commonUtils = commonUtils;\n"
                + "})();";
        }
    }
}
