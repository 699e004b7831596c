/*
 * Wrapper holding the full trade group list, loaded and saved as one config record.
 */
using GalvaRia.Model;
using System.Collections.Generic;

namespace GalvaRia.TradeCenter
{
    public class TradeGroupListModel
    {
        public List<TradeGroup> TradeGroups { get; set; } = new List<TradeGroup>();
    }
}
