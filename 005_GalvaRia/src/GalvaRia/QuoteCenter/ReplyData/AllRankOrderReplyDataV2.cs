/*
 * Turns a quote response into rank order rows, one per stock order entry. Time, record, total and
 * order length are cast to uint, and price, count and volumes are copied, with the old market id
 * and code set on each row. A bad response leaves the list empty, and an exception while reading
 * stops the load but keeps the rows already added.
 */
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.QuoteCenter.Protocols;
namespace GalvaRia.QuoteCenter.ReplyData
{
    public class AllRankOrderReplyDataV2 : IAllRankOrderReplyDataV2
    {
        private readonly List<RankOrder_ReplyDataV2> _list = new List<RankOrder_ReplyDataV2>();
        public List<RankOrder_ReplyDataV2> list => _list;
        private int _errorCode;
        public int ErrorCode { get => _errorCode; private set => _errorCode = value; }

        public AllRankOrderReplyDataV2()
        {

        }
        public AllRankOrderReplyDataV2(DataResponseV2 data_response_v2)
        {
            if (!data_response_v2.IsBad)
                LoadOrders(data_response_v2);
        }

        private void LoadOrders(DataResponseV2 data_response_v2)
        {
            try
            {
                foreach (var item in data_response_v2.AsStockOrders())
                {
                    var ro = new RankOrder_ReplyDataV2((uint)item.Time, item.Price, item.Count, (uint)item.Record, (uint)item.Total, (uint)item.OrderLength, item.Volumes)
                    {
                        old_market = item.OldMarketId,
                        old_code = item.Code,
                    };
                    list.Add(ro);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
