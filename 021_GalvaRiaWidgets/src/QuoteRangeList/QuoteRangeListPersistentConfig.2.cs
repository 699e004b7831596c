/*
 * Serializable holder for the saved list of quote range snapshots.
 */
using System.Collections.Generic;

namespace GalvaRia.Widgets.QuoteRangeList
{
    public class QuoteRangeListPersistentConfig
    {
        public List<QuoteRangeSnapshot> Ranges { get; set; } = [];
    }
}
