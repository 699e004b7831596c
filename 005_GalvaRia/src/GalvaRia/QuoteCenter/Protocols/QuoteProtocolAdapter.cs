using GalvaRia.Model;
using GalvaRia.QuoteCore.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.Protocols
{
    internal static class QuoteProtocolAdapter
    {
        /// <summary>
        /// Market and code are sent as their string forms.
        /// </summary>
        internal static ProtocolSecurityRef ToProtocolSecurityRef(Security security)
            => new(security.Market.ToString(), security.Code.ToString());

        internal static IEnumerable<ProtocolSecurityRef> ToProtocolSecurityRefs(IEnumerable<Security> securities)
            => securities.Select(ToProtocolSecurityRef);

        internal static IEnumerable<uint> ToFieldIds(IEnumerable<QuoteField> fields)
            => fields.Select(field => field.FieldID);

        internal static IEnumerable<string> ToCodeStrings(IEnumerable<Code> codes)
            => codes.Select(code => code.ToString());

        /// <summary>
        /// Unmapped statuses throw rather than defaulting to an adjustment mode.
        /// </summary>
        internal static ProtocolAdjustment ToProtocolAdjustment(RightStatus status)
            => status switch
            {
                RightStatus.Before => ProtocolAdjustment.Before,
                RightStatus.After => ProtocolAdjustment.After,
                RightStatus.Real => ProtocolAdjustment.Real,
                _ => throw new ArgumentOutOfRangeException(nameof(status))
            };

        /// <summary>
        /// The third value is the market's own old id for new markets and the parent market's old
        /// id otherwise. The last argument flags which case applied.
        /// </summary>
        internal static ProtocolMarketRef ToProtocolMarketRef(Market market)
        {
            var marketInfo = MarketEx.Info(market);
            return new ProtocolMarketRef(
                market.ToString(),
                (int)marketInfo.OldID,
                (int)(MarketEx.IsNewMarket(market) ? marketInfo.OldID : MarketEx.Info(MarketEx.GetParentMarket(market)).OldID),
                MarketEx.IsNewMarket(market));
        }

        /// <summary>
        /// One-to-one mapping. A new Level2DataKind needs a case here or this throws.
        /// </summary>
        internal static ProtocolLevel2Kind ToProtocolLevel2Kind(Level2DataKind kind)
            => kind switch
            {
                Level2DataKind.Order => ProtocolLevel2Kind.Order,
                Level2DataKind.Queue => ProtocolLevel2Kind.Queue,
                Level2DataKind.Transaction => ProtocolLevel2Kind.Transaction,
                Level2DataKind.TransactionToOrder => ProtocolLevel2Kind.TransactionToOrder,
                Level2DataKind.ArbitrageNo => ProtocolLevel2Kind.ArbitrageNo,
                Level2DataKind.TransactionOneByOne => ProtocolLevel2Kind.TransactionOneByOne,
                Level2DataKind.OrderOneByOne => ProtocolLevel2Kind.OrderOneByOne,
                _ => throw new ArgumentOutOfRangeException(nameof(kind))
            };
    }
}
