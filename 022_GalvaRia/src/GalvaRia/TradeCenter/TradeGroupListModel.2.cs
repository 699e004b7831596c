/*
 * Holds a settable list of TradeGroup items, starting as an empty list rather than null.
 */
using GalvaRia.Model;

namespace GalvaRia.TradeCenter
{
    /// <summary>
    /// 账户组日中间处理对象
    /// </summary>
    public class TradeGroupListModel
    {
        public List<TradeGroup> TradeGroups { get => tradeGroup; set => tradeGroup = value; }

        private List<TradeGroup> tradeGroup = new List<TradeGroup>();
    }
}
