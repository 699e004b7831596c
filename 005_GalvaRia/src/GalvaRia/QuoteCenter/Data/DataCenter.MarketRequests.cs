/*
 * Builds quote-server requests for info trees, Level 2 data, market checks, auctions, market files
 * and sorted security lists, and wraps the replies. Most methods either join "key=value" arguments
 * through BuildV2Request or use ProtocolV2RequestBuilders, then send the request through
 * RequestDataV2Async. Some return that reply as is, and others wrap it in a reply-data object.
 * LoadInfoTreeAsync keeps its decoded tree in the static CurrentInfoTree, so every DataCenter
 * instance reads the same cached tree. RequestOptionArg sends one request per market at the same
 * time and merges the replies into one result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.QuoteAdapters;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;

namespace GalvaRia.QuoteCenter.Data
{
    public partial class DataCenter :
        GalvaRia.Interface.Quote.IQuoteDataCore,
        GalvaRia.QuoteCenter.Diagnostics.IQuoteDiagnosticsSource,
        GalvaRia.Interface.Quote.IQuoteConnectionSiteService,
        GalvaRia.Interface.Quote.IQuoteReconnectNotificationService,
        GalvaRia.Interface.Quote.IQuoteKickUserNotificationService,
        GalvaRia.Interface.Quote.IQuoteMarketInitializationNotificationService,
        GalvaRia.Interface.Quote.IQuoteMarketCacheInvalidationService
    {
        /// <summary>
        /// Returns the cached tree when one exists; otherwise it requests id 1000, decodes the
        /// reply bytes and turns each decoded item into an InfoTreeNode.
        /// </summary>
        private async System.Threading.Tasks.Task<GalvaRia.Interface.QuoteResponse.IInfoTree> LoadInfoTreeAsync()
        {
            if (DataCenter.CurrentInfoTree != null) return DataCenter.CurrentInfoTree;

            // The tree is filled locally and stored only once complete, so a call made during the
            // request starts its own request instead of reading a partly filled tree.
            var tree = new GalvaRia.Interface.QuoteResponse.InfoTree();

            string idArg = "id=1000";
            string lastModifyArg = "lastmodify=0";
            // BuildV2Request joins the two arguments into one request string, and
            // RequestDataV2Async sends it and awaits the reply.
            GalvaRia.QuoteCenter.Protocols.DataResponseV2 replay = await this.RequestDataV2Async(this.BuildV2Request(new[] { idArg, lastModifyArg }));
            // On a bad reply the empty tree is returned without being cached, so later calls
            // retry.
            if (((GalvaRia.QuoteCore.Protocols.DataResponse)replay).IsBad) return tree;

            // The reply is decoded with the V1 tree decoder even though it came through the V2
            // request path.
            var items = GalvaRia.QuoteCore.Protocols.ProtocolInfoTreeDecoder.DecodeV1(replay.AsBytes());

            foreach (GalvaRia.QuoteCore.Protocols.ProtocolInfoTreeItem item in items)
            {
                var node = new GalvaRia.Interface.QuoteResponse.InfoTreeNode();
                node.NodeID = item.NodeId;
                node.ParentNodeID = item.ParentNodeId;
                node.InfoType = item.Type;
                node.Name = item.Name;
                node.Url = item.Url;
                node.Extension = item.Extension;
                node.Appendix = item.Appendix;
                // Nodes are stored by NodeID cast to int, so two items with the same ID leave only
                // the later one. Parent links stay as plain IDs and are not resolved here.
                tree.tree_nodes[(int)node.NodeID] = node;
            }

            // Two calls running at the same time can both miss the cache and both send a request;
            // the one that finishes last replaces the cached tree.
            DataCenter.CurrentInfoTree = tree;
            return DataCenter.CurrentInfoTree;
        }

        /// <summary>
        /// Kind and security are converted to their protocol forms, the field list is the fixed
        /// single ID 10, and the caller's options string is passed through.
        /// </summary>
        public async Task<GalvaRia.Interface.QuoteResponse.IDataResponseV2> RequestLevel2Data(Level2DataKind levelKind, GalvaRia.Model.Security targetSecurity, string options)
        {
            return await this.RequestDataV2Async(
                GalvaRia.QuoteCore.Protocols.ProtocolV2RequestBuilders.
                    Level2Data(QuoteProtocolAdapter.ToProtocolLevel2Kind(levelKind), QuoteProtocolAdapter.ToProtocolSecurityRef(targetSecurity), [10u], options));
        }

        /// <summary>
        /// Same request as RequestLevel2Data, but the field IDs come from the caller's fields and
        /// the options string is empty.
        /// </summary>
        private async System.Threading.Tasks.Task<GalvaRia.Interface.QuoteResponse.IDataResponseV2> RequestLevel2FieldsAsync(Level2DataKind levelKind, GalvaRia.Model.Security targetSecurity, System.Collections.Generic.ICollection<GalvaRia.Model.QuoteField> fields)
        {
            return await this.RequestDataV2Async(
                GalvaRia.QuoteCore.Protocols.ProtocolV2RequestBuilders.
                    Level2Data(QuoteProtocolAdapter.ToProtocolLevel2Kind(levelKind), QuoteProtocolAdapter.ToProtocolSecurityRef(targetSecurity), QuoteProtocolAdapter.ToFieldIds(fields), ""));
        }

        /// <summary>
        /// Builds the security and fields through SecurityConverter, with fields sent as code
        /// strings, and wraps the reply in Level2OrderData without checking IsBad here.
        /// </summary>
        private async Task<GalvaRia.Interface.QuoteResponse.ILevel2OrderData> RequestLevel2OrderAsync(GalvaRia.Model.Security targetSecurity, System.Collections.Generic.ICollection<GalvaRia.Model.QuoteField> fields, bool reversed)
        {
            var msg = GalvaRia.QuoteCore.Protocols.ProtocolV2RequestBuilders.
                Level2Order(SecurityConverter.ToProtocolRef(targetSecurity), SecurityConverter.ToCodeStrings(fields), reversed);
            var replay = await this.RequestDataV2Async(msg);

            return new GalvaRia.QuoteCenter.ReplyData.Level2OrderData(replay);
        }

        /// <summary>
        /// Sends id 260 with the market code and time-index day inserted into the arguments exactly
        /// as given, and returns the raw reply.
        /// </summary>
        public async System.Threading.Tasks.Task<GalvaRia.Interface.QuoteResponse.IDataResponseV2> RequestMarketCheck(string marketCode, string timeIndexDay)
        {
            GalvaRia.QuoteCenter.Protocols.DataResponseV2 replay = await this.RequestDataV2Async(
                this.BuildV2Request(new[] { "id=260", $"market={marketCode}", $"timeindexday={timeIndexDay}" }));
            return replay;
        }

        private async Task<string> RequestAuctionAsync(GalvaRia.Model.Security targetSecurity, bool useCloseSuffix)
        {
            string live = useCloseSuffix ?
                $"/quote/auction/{targetSecurity.Market.ToString().Substring(0, 3)}/{targetSecurity.Market.ToString()}_CLOSE_{targetSecurity.Code}.dat"
                : $"/quote/auction/{targetSecurity.Market.ToString().Substring(0, 3)}/{targetSecurity.Market.ToString()}_{targetSecurity.Code}.dat";
            // The request carries the security and the close flag; the reply body is returned as a
            // string.
            var msg = GalvaRia.QuoteCore.Protocols.ProtocolV2RequestBuilders.
                MarketIndexAuction(QuoteProtocolAdapter.ToProtocolSecurityRef(targetSecurity), useCloseSuffix);
            var replay = await this.RequestDataV2Async(msg);
            return replay.AsString();
        }

        /// <summary>
        /// The market goes by its ToString name, and fileId defaults to 0 when omitted.
        /// </summary>
        public async Task<GalvaRia.Interface.QuoteResponse.IDataResponseV2> RequestMarketIniFileV2(GalvaRia.Model.Market targetMarket, int fileId = 0)
        {
            GalvaRia.QuoteCenter.Protocols.DataResponseV2 replay = await this.RequestDataV2Async(
                GalvaRia.QuoteCore.Protocols.ProtocolV2RequestBuilders.
                    MarketIniFile(targetMarket.ToString(), fileId));
            return replay;
        }

        /// <summary>
        /// Requests one sorted page of a market's securities. For example, begin 20, page 10,
        /// descending gives sortbegin=20, sortcount=10, sortorder=D; any order other than
        /// Descending sends A.
        /// </summary>
        public async Task<GalvaRia.Interface.QuoteResponse.ISortedCollectionData> RequestMarketSecurityListV2(GalvaRia.Model.Market targetMarket, int beginIndex, int pageSize, GalvaRia.Model.QuoteField sortField, GalvaRia.Model.SortOrder sortDirection)
        {
            string idArg = "id=6";
            string marketArg = "market=" + targetMarket.ToString();
            string beginArg = $"sortbegin={beginIndex}";
            string countArg = $"sortcount={pageSize}";
            string sortIdArg = $"sortid={sortField.FieldID}";
            string sortOrderArg = "sortorder=" + (sortDirection == GalvaRia.Model.SortOrder.Descending ? "D" : "A");
            string request;
            // A sort field found in coreFields adds a seventh FuncPeriod argument built by
            // BuildPair; any other field sends the six arguments alone.
            if (this.coreFields.IndexOf(sortField) < 0)
                request = this.BuildV2Request(new[] { idArg, marketArg, beginArg, countArg, sortIdArg, sortOrderArg });
            else
            {
                string periodArg = this.BuildPair("FuncPeriod", "28673");
                request = this.BuildV2Request(new[] { idArg, marketArg, beginArg, countArg, sortIdArg, sortOrderArg, periodArg });
            }

            GalvaRia.QuoteCenter.Protocols.DataResponseV2 replay = await this.RequestDataV2Async(request);
            return new GalvaRia.QuoteCenter.ReplyData.MarketListReplyData(replay);
        }

        /// <summary>
        /// Works like RequestMarketSecurityListV2 but covers several markets with id 7 and returns
        /// the raw reply rather than a MarketListReplyData.
        /// </summary>
        public async Task<GalvaRia.Interface.QuoteResponse.IDataResponseV2> RequestMarketsSecurityListV2Async(System.Collections.Generic.List<GalvaRia.Model.Market> markets, int beginIndex, int pageSize, GalvaRia.Model.QuoteField sortField, GalvaRia.Model.SortOrder sortDirection)
        {
            string idArg = "id=7";
            string blockArg = "blockcodelist=";
            foreach (GalvaRia.Model.Market market in markets)
            {
                // Each market name is followed by "();", so markets A and B give
                // "blockcodelist=A();B();", and an empty list leaves "blockcodelist=".
                blockArg = blockArg + market.ToString() + "();";
            }
            string beginArg = $"sortbegin={beginIndex}";
            string countArg = $"sortcount={pageSize}";
            string sortIdArg = $"sortid={sortField.FieldID}";
            string sortOrderArg = "sortorder=" + (sortDirection == GalvaRia.Model.SortOrder.Descending ? "D" : "A");
            string request;
            if (this.coreFields.IndexOf(sortField) < 0)
                request = this.BuildV2Request(new[] { idArg, blockArg, beginArg, countArg, sortIdArg, sortOrderArg });
            else
            {
                string periodArg = this.BuildPair("FuncPeriod", "28673");
                request = this.BuildV2Request(new[] { idArg, blockArg, beginArg, countArg, sortIdArg, sortOrderArg, periodArg });
            }
            return await this.RequestDataV2Async(request);
        }

        /// <summary>
        /// Groups securities by market, sends one quote request per market at the same time, and
        /// combines every reply with the original securities and fields.
        /// </summary>
        public async Task<GalvaRia.Interface.QuoteResponse.IRealTimeReplyData> RequestOptionArg(IEnumerable<GalvaRia.Model.Security> securities, IEnumerable<GalvaRia.Model.QuoteField> fields)
        {
            var byMarket = new Dictionary<GalvaRia.Model.Market, List<GalvaRia.Model.Security>>();
            foreach (GalvaRia.Model.Security security in securities)
            {
                byMarket.TryGetValue(security.Market, out var marketSecurities);
                // On a miss TryGetValue gives null, so each market's list is created once;
                // securities keep their input order within a market, and duplicates are kept.
                if (marketSecurities == null)
                {
                    marketSecurities = new List<GalvaRia.Model.Security>();
                    byMarket[security.Market] = marketSecurities;
                }
                marketSecurities.Add(security);
            }

            // The fields are copied into a new list before full_code is appended at the end when
            // absent, so the caller's collection is left unchanged. This same list goes to every
            // market request and to the reply wrapper.
            var quoteFields = fields.ToList();
            if (quoteFields.IndexOf(GalvaRia.ServiceBase.MarketData.QuoteFields.full_code) < 0)
            {
                quoteFields.Add(GalvaRia.ServiceBase.MarketData.QuoteFields.full_code);
            }

            var tasks = new List<System.Threading.Tasks.Task<IReadOnlyList<GalvaRia.QuoteCenter.Protocols.DataResponseV2>>>();
            foreach (var entry in byMarket)
            {
                tasks.Add(this.RequestMarketCodeQuotesAsync(
                    entry.Key,
                    entry.Value.Select(security => security.Code),
                    quoteFields));
            }

            // WhenAll waits for every market. If any request fails, its exception is rethrown here
            // and no merged reply is built. With no securities there are no tasks, and the reply
            // is built from an empty list.
            var results = await Task.WhenAll(tasks);
            return new GalvaRia.QuoteCenter.ReplyData.RealtimeReplyData(
                results.SelectMany(list => list).ToList(),
                securities,
                quoteFields);
        }
    }
}
