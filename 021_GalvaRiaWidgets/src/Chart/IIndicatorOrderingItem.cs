/*
 * An indicator ordering entry: its id, display name and related indicator ids.
 */
using System.Collections.Generic;

namespace GalvaRia.Widgets.Chart;

internal interface IIndicatorOrderingItem
{
    string IndicatorId { get; }
    string DisplayName { get; }
    IReadOnlyList<string> RelatedIndicatorIds { get; }
}
