/*
 * Indicator entry for ordering, with linked ids.
 */
namespace GalvaRia.Widgets.Chart;

internal interface IIndicatorOrderingItem
{
    string IndicatorId { get; }
    string DisplayName { get; }
    IReadOnlyList<string> RelatedIndicatorIds { get; }
}
