/*
 * Serves the option market overview page. getSnapshot returns data from
 * OptionMarketOverviewDataService, and openQuote passes a chosen contract to the host as an event.
 * Page access is tied to the "option-market-overview" source scope, and both the legacy protocol
 * and legacy handlers are switched off. The snapshot call lets the data service ask the host,
 * through the query callback, whether the user was recently active. openQuote first asks the data
 * service whether the contract is a known navigation target, then raises the host event through
 * the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Threading;
using GalvaRia.Business.Options;
using GalvaRia.Model;

namespace GalvaRia.CompositeControl;

/// <summary>
/// 期权市场总览的只读行情数据。跳转详情通过事件委托给宿主处理.
/// </summary>
internal sealed class GalvaRiaOptionMarketOverviewWebBridgeObject : GalvaRiaWebBridgeObjectBase
{
    private const string BridgeName = "OptionMarket";
    private const string GetSnapshotMethod = BridgeName + ".getSnapshot";
    private const string OpenQuoteMethod = BridgeName + ".openQuote";

    private static readonly IReadOnlyCollection<string> NoHardCodedHosts = Array.Empty<string>();
    private readonly OptionMarketOverviewDataService _dataService = new();

    public override string Name => BridgeName;

    protected override IReadOnlyCollection<string> AllowedRootHosts => NoHardCodedHosts;

    protected override bool IsLegacyProtocolEnabled => false;

    protected override bool AreLegacyHandlersEnabled => false;

    internal override bool IsAllowed(Uri uri)
    {
        return GalvaRiaWebPageSourceSettings.IsUriWithinSourceScope(
            GalvaRiaWebPageSourceSettings.GetSnapshot(
                "option-market-overview").ResolvedSource, uri);
    }

    protected override IEnumerable<KeyValuePair<
        string,
        Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object>>>> ExtraHandlers =>
    [
        new(GetSnapshotMethod, HandleGetSnapshotAsync),
        new(OpenQuoteMethod, HandleOpenQuoteAsync)
    ];

    private Task<object> HandleGetSnapshotAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        // -1 is used unless the parameters are a plain object with an integral "revision".
        // {"revision":12} gives 12, while [{"revision":12}] or {"revision":1.5} stay -1.
        long revision = -1;
        if (request.Parameters is { ValueKind: JsonValueKind.Object } parameters
            && parameters.TryGetProperty("revision", out JsonElement revisionElement)
            && revisionElement.ValueKind == JsonValueKind.Number
            && revisionElement.TryGetInt64(out long requestedRevision))
        {
            revision = requestedRevision;
        }

        // Asks the host each time it is invoked. A missing callback, a non-bool reply or false all
        // count as not active.
        Func<bool> isUserActivityRecently = () =>
        {
            object? value = context.Options.BridgeCallbacks?.QueryHandler?.Invoke(
                new GalvaRiaBrowserBridgeEvent("OptionMarketOverview.ActivityRequested", null));
            return value is bool active && active;
        };
        return Task.FromResult<object>(
            _dataService.GetSnapshot(isUserActivityRecently, revision));
    }

    private async Task<object> HandleOpenQuoteAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        JsonElement element = ReadFirstArrayItem(request.Parameters)
            ?? throw new ArgumentException("期权总览跳转参数必须包含 market 和 code。");
        // Only objects pass. A string or number first item is rejected the same way as a missing
        // one.
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException("期权总览跳转参数必须包含 market 和 code。");
        }

        Security security = new(
            ReadString(element, "market"),
            ReadString(element, "code"));
        // ConfigureAwait(false) may resume off the UI thread, so the event below goes through
        // Dispatcher.UIThread.
        if (!await _dataService.IsKnownNavigationSecurityAsync(security).ConfigureAwait(false))
        {
            throw new ArgumentException("期权总览只能跳转当前客户端目录中的期权品种。");
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            context.Options.BridgeCallbacks?.EventHandler?.Invoke(
                new GalvaRiaBrowserBridgeEvent("OptionMarketOverview.OpenQuote", security));
        });
        // Reports success even when the host has no event handler registered.
        return new GalvaRiaBridgeSuccessResponse<bool>(true);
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
