/*
 * Hands a host payload to a backtest page as window.nativeData, but only for the page whose id
 * query parameter equals the indicator id given at construction. Both Matches and the injected
 * script check this.
 */
using System;
using System.Text.Json;

namespace GalvaRia.CompositeControl;

/// <summary>在指标回测页把宿主传来的 nativeData 写入页面，仅限 id 匹配的指标。</summary>
internal sealed class IndicatorBacktestNativeDataPatch : CalreVioWebPagePatch
{
    private const string FuturesPageHost = "fupage.10jqka.com.cn";
    private const string BacktestPagePath = "/back-calculate/";
    private readonly string _payloadLiteral;
    private readonly string _indicatorId;

    internal IndicatorBacktestNativeDataPatch(string payload, string indicatorId)
    {
        // The payload is serialized as a JSON string literal, so the page receives text, not an
        // object; for example, a payload {"a":1} arrives as the string '{"a":1}'. Null becomes "".
        _payloadLiteral = JsonSerializer.Serialize(payload ?? string.Empty);
        _indicatorId = indicatorId;
    }

    public string Name => "indicator-backtest.native-data";

    /// <summary>
    /// The id comparison is ordinal and case-sensitive, while scheme, host and path prefix ignore
    /// case.
    /// </summary>
    public bool Matches(Uri? uri)
        => uri is not null
            && uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && uri.Host.Equals(FuturesPageHost, StringComparison.OrdinalIgnoreCase)
            && uri.AbsolutePath.StartsWith(BacktestPagePath, StringComparison.OrdinalIgnoreCase)
            && GalvaRiaIndicatorSquareWebBridgeObject.TryReadQueryParameter(uri.AbsoluteUri, "id", out var indicatorId)
            && string.Equals(indicatorId, _indicatorId, StringComparison.Ordinal);

    /// <summary>
    /// The same script runs at both hooks; the second run assigns the same value again.
    /// </summary>
    public string BuildDocumentStartScript() => BuildInjectionScript();
    public string BuildNavigationCompletedScript() => BuildInjectionScript();

    private string BuildInjectionScript()
        => $$"""
(function () {
  try {
    var page = window.location;
    if (!page || page.protocol !== 'https:' || page.hostname.toLowerCase() !== 'fupage.10jqka.com.cn'
        || !page.pathname.toLowerCase().startsWith('/back-calculate/')) { return; }
    var indicatorId = new URLSearchParams(page.search).get('id');
    if (indicatorId !== {{JsonSerializer.Serialize(_indicatorId)}}) { return; }
    window.nativeData = {{_payloadLiteral}};
    window.__galvariaBacktestNativeDataSource = 'host-transfer';
  } catch (error) {}
})();
""";
}
