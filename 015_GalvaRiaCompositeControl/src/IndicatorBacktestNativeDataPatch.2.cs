/*
 * Hands a host-supplied payload string to the backtest page as window.nativeData, but only on the
 * page whose id query parameter equals the indicator id given at construction. Both the URI match
 * and the injected script check the id, and the same script is used at document start and at
 * navigation completion.
 */
using System;
using System.Text.Json;

namespace GalvaRia.CompositeControl
{
    /// <summary>
    /// 打开 /back-calculate/ 页面时把宿主传入的 native 数据带入页面脚本环境，
    /// 仅在页面的 id 参数与 indicatorId 一致时生效。
    /// </summary>
    internal sealed class IndicatorBacktestNativeDataPatch : CalreVioWebPagePatch
    {
        private const string FuturesPageHost = "fupage.10jqka.com.cn";
        private const string BacktestPagePath = "/back-calculate/";

        private readonly string _payloadLiteral;
        private readonly string _indicatorId;

        internal IndicatorBacktestNativeDataPatch(string payload, string indicatorId)
        {
            // The payload is serialized as a JSON string literal, so the page receives it as text,
            // not as a parsed object; a payload of {"a":1} arrives as that string. Null becomes an
            // empty string.
            _payloadLiteral = JsonSerializer.Serialize(payload ?? string.Empty);
            _indicatorId = indicatorId;
        }

        public string Name
        {
            get { return "indicator-backtest.native-data"; }
        }

        public bool Matches(Uri uri)
        {
            string pageIndicatorId;
            return uri != null
                && uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && uri.Host.Equals(FuturesPageHost, StringComparison.OrdinalIgnoreCase)
                && uri.AbsolutePath.StartsWith(BacktestPagePath, StringComparison.OrdinalIgnoreCase)
                && GalvaRiaIndicatorSquareWebBridgeObject.TryReadQueryParameter(
                    uri.AbsoluteUri, "id", out pageIndicatorId)
                && string.Equals(pageIndicatorId, _indicatorId, StringComparison.Ordinal);
        }

        public string BuildDocumentStartScript()
        {
            return BuildInjectionScript();
        }

        public string BuildNavigationCompletedScript()
        {
            return BuildInjectionScript();
        }

        private string BuildInjectionScript()
        {
            // The id is embedded through JsonSerializer as a quoted, escaped literal and compared
            // with === against the URLSearchParams value, so the page check is exact and
            // case-sensitive like the ordinal comparison in Matches. The source marker records
            // that the data came from the host.
            return "(function () {\n" +
                   "  try {\n" +
                   "    var page = window.location;\n" +
                   "    if (!page || page.protocol !== 'https:' || page.hostname.toLowerCase() !== 'fupage.10jqka.com.cn'\n" +
                   "        || !page.pathname.toLowerCase().startsWith('/back-calculate/')) { return; }\n" +
                   "    var indicatorId = new URLSearchParams(page.search).get('id');\n" +
                   "    if (indicatorId !== " + JsonSerializer.Serialize(_indicatorId) + ") { return; }\n" +
                   "    window.nativeData = " + _payloadLiteral + ";\n" +
                   "    window.__galvariaBacktestNativeDataSource = 'host-transfer';\n" +
                   "  } catch (error) {}\n" +
                   "})();";
        }
    }
}
