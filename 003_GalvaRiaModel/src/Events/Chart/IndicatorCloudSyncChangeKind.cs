/*
 * Kinds of change to cloud-synced indicators. Each member has a fixed explicit number, so an unset
 * value means SquareInstalled.
 */
namespace GalvaRia.Model.Events.Chart;

public enum IndicatorCloudSyncChangeKind
{
    SquareInstalled = 0,
    SquareUpdated = 1,
    SquareUninstalled = 2,
    CustomUpdated = 3,
    CustomUninstalled = 4,
    ParametersChanged = 5,
    SystemUnavailable = 6,
    AvailableCatalogChanged = 7
}
