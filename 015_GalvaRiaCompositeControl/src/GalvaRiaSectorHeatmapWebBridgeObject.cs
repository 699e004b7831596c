/*
 * Exposes one web bridge call, SectorHeatmap.getDisplaySettings, which answers with the current
 * heatmap display settings snapshot. Pages are admitted only when their address lies within the
 * configured sector-heatmap page source.
 */
namespace GalvaRia.CompositeControl;

internal sealed class GalvaRiaSectorHeatmapWebBridgeObject : GalvaRiaWebBridgeObjectBase
{
    private const string BridgeName = "SectorHeatmap";
    private const string GetDisplaySettingsMethod = BridgeName + ".getDisplaySettings";
    /// <summary>
    /// Empty, so no host is fixed in code.
    /// </summary>
    private static readonly IReadOnlyCollection<string> NoHardCodedHosts = [];

    public override string Name => BridgeName;

    protected override IReadOnlyCollection<string> AllowedRootHosts => NoHardCodedHosts;

    protected override bool IsLegacyProtocolEnabled => false;

    protected override bool AreLegacyHandlersEnabled => false;

    /// <summary>
    /// The source snapshot is read on every check, so a changed sector-heatmap source setting
    /// applies from the next call on.
    /// </summary>
    internal override bool IsAllowed(Uri uri)
        => GalvaRiaWebPageSourceSettings.IsUriWithinSourceScope(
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

    /// <summary>
    /// Ignores the request parameters and only captures the current snapshot, without advancing the
    /// revision.
    /// </summary>
    private static Task<object?> HandleGetDisplaySettingsAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
        => Task.FromResult<object?>(
            GalvaRiaSectorHeatmapDisplaySettingsProtocol.CaptureCurrent());
}
