/*
 * Serves display settings to the sector heatmap web page. The settings hold the current rise/fall
 * calculation mode, taken from RiseType.ShowRiseType and mapped to a lowercase string, and a
 * process-wide revision counter. CaptureCurrent stamps the settings with the counter as it stands.
 * Advance increments the counter atomically and stamps the settings with the new value. The bridge
 * object answers "SectorHeatmap.getDisplaySettings" with CaptureCurrent. It accepts only pages
 * inside the resolved "sector-heatmap" source scope and has the legacy protocol and handlers
 * switched off.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI.Controls;

namespace GalvaRia.CompositeControl;

public static class GalvaRiaSectorHeatmapDisplaySettingsProtocol
{
    public static GalvaRiaSectorHeatmapDisplaySettings CaptureCurrent()
    {
        // Volatile.Read lets this thread see a value written by Interlocked.Increment on another
        // thread without taking a lock, and it leaves the revision unchanged.
        return Create(Volatile.Read(ref _revision));
    }

    public static GalvaRiaSectorHeatmapDisplaySettings Advance()
    {
        return Create(Interlocked.Increment(ref _revision));
    }

    /// <summary>
    /// Enum values outside the three listed ones throw instead of falling back to a default string.
    /// </summary>
    internal static string MapMode(RiseFallModeType mode) => mode switch
    {
        RiseFallModeType.Settlement => "settlement",
        RiseFallModeType.Close => "close",
        RiseFallModeType.Open => "open",
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "未知的涨跌幅计算方式。"),
    };

    private static GalvaRiaSectorHeatmapDisplaySettings Create(long revision)
    {
        // The mode is read at creation time, so CaptureCurrent and Advance both report the mode as
        // it is now.
        return new GalvaRiaSectorHeatmapDisplaySettings(MapMode(RiseType.ShowRiseType), revision);
    }

    /// <summary>
    /// Starts at 0, so CaptureCurrent before any Advance returns revision 0 and the first Advance
    /// returns 1.
    /// </summary>
    private static long _revision;
}

internal sealed class GalvaRiaSectorHeatmapWebBridgeObject : GalvaRiaWebBridgeObjectBase
{
    private const string BridgeName = "SectorHeatmap";
    private const string GetDisplaySettingsMethod = "SectorHeatmap.getDisplaySettings";

    public override string Name => BridgeName;

    protected override IReadOnlyCollection<string> AllowedRootHosts => NoHardCodedHosts;

    protected override bool IsLegacyProtocolEnabled => false;

    protected override bool AreLegacyHandlersEnabled => false;

    /// <summary>
    /// The source snapshot is fetched on every check. A URI passes only when it lies within that
    /// snapshot's resolved source.
    /// </summary>
    internal override bool IsAllowed(Uri uri) =>
        GalvaRiaWebPageSourceSettings.IsUriWithinSourceScope(
            GalvaRiaWebPageSourceSettings.GetSnapshot("sector-heatmap").ResolvedSource,
            uri);

    protected override IEnumerable<KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>> ExtraHandlers
    {
        get
        {
            yield return new(
                GetDisplaySettingsMethod,
                HandleGetDisplaySettingsAsync);
        }
    }

    private static Task<object?> HandleGetDisplaySettingsAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        return Task.FromResult<object?>(
            GalvaRiaSectorHeatmapDisplaySettingsProtocol.CaptureCurrent());
    }

    private static readonly IReadOnlyCollection<string> NoHardCodedHosts = Array.Empty<string>();
}
