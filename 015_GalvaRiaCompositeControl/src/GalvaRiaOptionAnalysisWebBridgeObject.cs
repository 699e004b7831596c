/*
 * Serves the option analysis page's one read-only call: getAnalysisData turns the request
 * parameters into an OptionAnalysisDataQuery and returns the snapshot from
 * OptionAnalysisDataService. No hosts are listed; IsAllowed checks page access against the
 * configured "option-analysis" source, and the legacy protocol is off. Parameters may be an object
 * or an array whose first item is that object. Anything else yields a default query.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using GalvaRia.Business.Options;

namespace GalvaRia.CompositeControl;

/// <summary>
/// 期权深度分析页的只读数据权限，本权限只暴露独立桥的数据方法.
/// </summary>
internal sealed class GalvaRiaOptionAnalysisWebBridgeObject : GalvaRiaWebBridgeObjectBase
{
    /// <summary>
    /// The bridge name prefixes each exposed method, so the page calls
    /// "OptionAnalysis.getAnalysisData".
    /// </summary>
    private const string BridgeName = "OptionAnalysis";
    private const string GetAnalysisDataMethod = BridgeName + ".getAnalysisData";

    /// <summary>
    /// The host list is empty, so no host is named here.
    /// </summary>
    private static readonly IReadOnlyCollection<string> NoHardCodedHosts = Array.Empty<string>();

    private readonly OptionAnalysisDataService _dataService = new();

    public override string Name => BridgeName;

    protected override IReadOnlyCollection<string> AllowedRootHosts => NoHardCodedHosts;

    protected override bool IsLegacyProtocolEnabled => false;

    /// <summary>
    /// Looks up the "option-analysis" source snapshot on each call and accepts the URI only if it
    /// falls within that source's scope.
    /// </summary>
    internal override bool IsAllowed(Uri uri)
    {
        return GalvaRiaWebPageSourceSettings.IsUriWithinSourceScope(
            GalvaRiaWebPageSourceSettings.GetSnapshot(
                "option-analysis").ResolvedSource, uri);
    }

    protected override IEnumerable<KeyValuePair<
        string,
        Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object>>>> ExtraHandlers =>
    [
        new(GetAnalysisDataMethod, HandleGetAnalysisDataAsync)
    ];

    private async System.Threading.Tasks.Task<object> HandleGetAnalysisDataAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        return await _dataService.GetSnapshotAsync(ParseQuery(request.Parameters));
    }

    /// <summary>
    /// Missing or whitespace-only month, optionType and moneyness become "all"; for example
    /// {"month":"  "} gives Month "all". The four code and name fields stay empty when absent.
    /// </summary>
    private static OptionAnalysisDataQuery ParseQuery(JsonElement? parameters)
    {
        JsonElement? first = ReadFirstArrayItem(parameters);
        if (first is not { ValueKind: JsonValueKind.Object } element)
        {
            return new OptionAnalysisDataQuery();
        }

        return new OptionAnalysisDataQuery
        {
            MarketCode = ReadQueryString(element, "marketCode"),
            FuturesCode = ReadQueryString(element, "futuresCode"),
            LinkCode = ReadQueryString(element, "linkCode"),
            DisplayName = ReadQueryString(element, "displayName"),
            Month = ReadStringOrDefault(element, "month", "all"),
            OptionType = ReadStringOrDefault(element, "optionType", "all"),
            Moneyness = ReadStringOrDefault(element, "moneyness", "all")
        };
    }

    private static JsonElement? ReadFirstArrayItem(JsonElement? parameters)
    {
        // A non-array value, including a bare object or null, passes through unchanged, so both
        // {...} and [{...}] are accepted.
        if (parameters is not { ValueKind: JsonValueKind.Array } array)
        {
            return parameters;
        }

        JsonElement.ArrayEnumerator enumerator = array.EnumerateArray();
        // An empty array yields null, which ParseQuery turns into a default query.
        return enumerator.MoveNext() ? enumerator.Current : null;
    }

    private static string ReadStringOrDefault(
        JsonElement element,
        string propertyName,
        string fallback)
    {
        string value = ReadQueryString(element, propertyName);
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    private static string ReadQueryString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out JsonElement value))
        {
            return string.Empty;
        }

        // Non-string values keep their JSON text after trimming, so a number 5 becomes "5".
        if (value.ValueKind != JsonValueKind.String)
        {
            return value.ToString().Trim();
        }

        return value.GetString()?.Trim() ?? string.Empty;
    }
}
