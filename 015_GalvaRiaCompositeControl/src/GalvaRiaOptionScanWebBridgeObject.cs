/*
 * Serves the option scan page with two calls. getScanData builds an OptionAnalysisDataQuery from
 * the request and returns the snapshot from OptionAnalysisDataService. setSelection passes a
 * chosen option contract to the host as an "OptionScan.SelectionChanged" event. Page access
 * follows the "option-scan" source scope with the legacy protocol off. Parameters may be an object
 * or an array whose first item is that object. Query defaults differ from the analysis page: month
 * falls back to "main", option type to "call", and moneyness is set to "all" whenever parameters
 * are given.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using GalvaRia.Business.Options;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.CompositeControl;

/// <summary>
/// 期权扫描页的只读数据与联动参数桥。
/// 本权限仅允许扫描页读取扫描数据并联动明确传入的期权合约.
/// </summary>
internal sealed class GalvaRiaOptionScanWebBridgeObject : GalvaRiaWebBridgeObjectBase
{
    private const string BridgeName = "OptionScan";
    private const string GetScanDataMethod = BridgeName + ".getScanData";
    private const string SetSelectionMethod = BridgeName + ".setSelection";

    private static readonly IReadOnlyCollection<string> NoHardCodedHosts = Array.Empty<string>();

    private readonly OptionAnalysisDataService _dataService = new();

    public override string Name => BridgeName;

    protected override IReadOnlyCollection<string> AllowedRootHosts => NoHardCodedHosts;

    protected override bool IsLegacyProtocolEnabled => false;

    internal override bool IsAllowed(Uri uri)
    {
        // Accepts a URI only inside the scope of the current "option-scan" source snapshot.
        return GalvaRiaWebPageSourceSettings.IsUriWithinSourceScope(
            GalvaRiaWebPageSourceSettings.GetSnapshot(
                "option-scan").ResolvedSource, uri);
    }

    protected override IEnumerable<KeyValuePair<
        string,
        Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object>>>> ExtraHandlers =>
    [
        new(GetScanDataMethod, HandleGetScanDataAsync),
        new(SetSelectionMethod, HandleSetSelectionAsync)
    ];

    private async Task<object> HandleGetScanDataAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        OptionAnalysisDataQuery query = ParseQuery(request.Parameters);
        return await _dataService.GetSnapshotAsync(query);
    }

    /// <summary>
    /// Raises the host event synchronously on the calling thread, with no dispatcher hop.
    /// </summary>
    private static Task<object> HandleSetSelectionAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        JsonElement? first = ReadFirstArrayItem(request.Parameters);
        if (first is not { ValueKind: JsonValueKind.Object } element)
        {
            throw new ArgumentException("期权扫描选择参数必须包含 market 和 code。");
        }

        Security security = new(
            ReadQueryString(element, "market"),
            ReadQueryString(element, "code"));
        // The contract must pass Security.IsNullOrBad and belong to an option market. A contract
        // from any other market is rejected before any event is raised.
        if (Security.IsNullOrBad(security) || !security.Market.IsOption())
        {
            throw new ArgumentException("期权扫描只能联动有效的期权合约。");
        }

        context.Options.BridgeCallbacks?.EventHandler?.Invoke(
            new GalvaRiaBrowserBridgeEvent("OptionScan.SelectionChanged", security));
        // Success is returned whether or not a host event handler exists.
        return Task.FromResult<object>(new GalvaRiaBridgeSuccessResponse<bool>(true));
    }

    private static OptionAnalysisDataQuery ParseQuery(JsonElement? parameters)
    {
        JsonElement? first = ReadFirstArrayItem(parameters);
        if (first is not { ValueKind: JsonValueKind.Object } element)
        {
            // Non-object or absent parameters give the scan's default view: the main month and
            // call options.
            return new OptionAnalysisDataQuery { Month = "main", OptionType = "call" };
        }

        // The request's moneyness is ignored here and "all" is used.
        return new OptionAnalysisDataQuery
        {
            MarketCode = ReadQueryString(element, "marketCode"),
            FuturesCode = ReadQueryString(element, "futuresCode"),
            LinkCode = ReadQueryString(element, "linkCode"),
            DisplayName = ReadQueryString(element, "displayName"),
            Month = ReadStringOrDefault(element, "month", "main"),
            OptionType = ReadStringOrDefault(element, "optionType", "call"),
            Moneyness = "all"
        };
    }

    private static JsonElement? ReadFirstArrayItem(JsonElement? parameters)
    {
        if (parameters is not { ValueKind: JsonValueKind.Array } array)
        {
            return parameters;
        }

        JsonElement.ArrayEnumerator enumerator = array.EnumerateArray();
        // An empty array gives null, which ParseQuery treats as no parameters and setSelection
        // rejects.
        return enumerator.MoveNext() ? enumerator.Current : null;
    }

    private static string ReadStringOrDefault(
        JsonElement element,
        string propertyName,
        string fallback)
    {
        string value = ReadQueryString(element, propertyName);
        // Whitespace counts as missing, so {"optionType":" "} with fallback "call" gives "call".
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    private static string ReadQueryString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out JsonElement value))
        {
            return string.Empty;
        }

        if (value.ValueKind != JsonValueKind.String)
        {
            // Non-string values keep their JSON text, so a numeric code such as 10 becomes "10".
            return value.ToString().Trim();
        }

        return value.GetString()?.Trim() ?? string.Empty;
    }
}
