/*
 * Holds a list of ParentOrder items, initialised empty rather than null.
 */
using GalvaRia.Model;

namespace GalvaRia.TradeCenter
{
    public class ParentOrderListModel
    {
        public List<ParentOrder> ParentOrderList { get; set; } = new List<ParentOrder>();
    }
}
