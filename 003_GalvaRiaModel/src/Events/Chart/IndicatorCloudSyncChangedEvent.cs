/*
 * Describes one indicator cloud-sync change by kind, indicator id, version and previous id. If a
 * property is not set, the ids are empty strings, the version is 0 and the kind is
 * SquareInstalled.
 */
namespace GalvaRia.Model.Events.Chart;

public sealed class IndicatorCloudSyncChangedEvent
{
    public IndicatorCloudSyncChangeKind ChangeKind { get; init; }

    public string IndicatorId { get; init; } = string.Empty;

    public int Version { get; init; }

    public string PreviousIndicatorId { get; init; } = string.Empty;
}
