/*
 * Lets the position analysis page read and store its tab preference, with no quote or order calls.
 * getPreference asks the host through the query callback and returns its answer. setSelectedTab
 * validates the tab name, then reports it through the event callback. Page access follows the
 * "position-analysis" source scope with the legacy protocol off.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalvaRia.CompositeControl;

/// <summary>
/// 持仓分析页面偏好桥。本权限只开放
/// 页签偏好读取/写入，不提供行情下单能力.
/// </summary>
internal sealed class GalvaRiaPositionAnalysisWebBridgeObject : GalvaRiaWebBridgeObjectBase
{
    /// <summary>
    /// Internal, so these method names can be referenced elsewhere in this assembly.
    /// </summary>
    internal const string GetPreferenceMethod = "PositionAnalysis.getPreference";
    internal const string SetSelectedTabMethod = "PositionAnalysis.setSelectedTab";

    private static readonly IReadOnlyCollection<string> NoHardCodedHosts = Array.Empty<string>();

    public override string Name => "PositionAnalysis";

    protected override IReadOnlyCollection<string> AllowedRootHosts => NoHardCodedHosts;

    protected override bool IsLegacyProtocolEnabled => false;

    protected override IEnumerable<KeyValuePair<
        string,
        Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object>>>> ExtraHandlers =>
    [
        new(GetPreferenceMethod, HandleGetPreferenceAsync),
        new(SetSelectedTabMethod, HandleSetSelectedTabAsync)
    ];

    internal override bool IsAllowed(Uri uri)
    {
        return GalvaRiaWebPageSourceSettings.IsUriWithinSourceScope(
            GalvaRiaWebPageSourceSettings.GetSnapshot(
                "position-analysis").ResolvedSource, uri);
    }

    private static Task<object> HandleGetPreferenceAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        object? value = context.Options.BridgeCallbacks?.QueryHandler?.Invoke(
            new GalvaRiaBrowserBridgeEvent("PositionAnalysis.PreferenceRequested", null));
        // With no callback or a null answer, the page gets an empty-string value response rather
        // than null.
        return Task.FromResult<object>(value ?? new GalvaRiaBridgeValueResponse<string>(string.Empty));
    }

    private static Task<object> HandleSetSelectedTabAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        string selectedTab = ReadSelectedTab(request.Parameters);
        context.Options.BridgeCallbacks?.EventHandler?.Invoke(
            new GalvaRiaBrowserBridgeEvent("PositionAnalysis.SelectedTabChanged", selectedTab));
        // Success here means only that an event handler was present to receive the tab.
        return Task.FromResult<object>(
            new GalvaRiaBridgeSuccessResponse<bool>(
                context.Options.BridgeCallbacks?.EventHandler is not null));
    }

    /// <summary>
    /// Accepts an object or an array whose first item is an object. selectedTab must be a string
    /// that is non-empty after trimming and at most 64 characters. For example " summary " returns
    /// "summary", while 42, "" or a 65-character string throw ArgumentException.
    /// </summary>
    internal static string ReadSelectedTab(JsonElement? parameters)
    {
        JsonElement? first = ReadFirstArrayItem(parameters);
        if (first is not { ValueKind: JsonValueKind.Object } element
            || !element.TryGetProperty("selectedTab", out JsonElement value))
        {
            throw new ArgumentException("持仓分析页签参数必须包含 selectedTab。");
        }

        string selectedTab = value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim() ?? string.Empty
            : string.Empty;
        // The length limit is applied to the trimmed value, so surrounding spaces do not count
        // toward 64.
        if (string.IsNullOrWhiteSpace(selectedTab) || selectedTab.Length > 64)
        {
            throw new ArgumentException("持仓分析 selectedTab 必须是长度不超过 64 的非空字符串。");
        }

        return selectedTab;
    }

    private static JsonElement? ReadFirstArrayItem(JsonElement? parameters)
    {
        if (parameters is not { ValueKind: JsonValueKind.Array } array)
        {
            return parameters;
        }

        JsonElement.ArrayEnumerator enumerator = array.EnumerateArray();
        return enumerator.MoveNext() ? enumerator.Current : null;
    }
}
