/*
 * Converts the app's securities, fields, codes, adjustment rights, markets, pack ids and Level-2
 * kinds into QuoteCore protocol types. Each mapping is a pure function. Values outside the
 * supported sets throw ArgumentOutOfRangeException instead of mapping to a default.
 */
using GalvaRia.Model;
using GalvaRia.QuoteCore.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.Protocols
{
    internal static class QuoteProtocolAdapter
    {
        /// <summary>
        /// A security becomes its market and code in text form.
        /// </summary>
        internal static ProtocolSecurityRef ToProtocolSecurityRef(Security security)
            => new(security.Market.ToString(), security.Code.ToString());

        internal static IEnumerable<ProtocolSecurityRef> ToProtocolSecurityRefs(IEnumerable<Security> securities)
            => securities.Select(ToProtocolSecurityRef);

        internal static IEnumerable<uint> ToFieldIds(IEnumerable<QuoteField> fields)
            => fields.Select(field => field.FieldID);

        internal static IEnumerable<string> ToCodeStrings(IEnumerable<Code> codes)
            => codes.Select(code => code.ToString());

        internal static ProtocolAdjustment ToProtocolAdjustment(RightStatus status)
            => status switch
            {
                RightStatus.Forward => ProtocolAdjustment.Forward,
                RightStatus.Backward => ProtocolAdjustment.Backward,
                RightStatus.Exclude => ProtocolAdjustment.None,
                _ => throw new ArgumentOutOfRangeException(nameof(status))
            };

        internal static ProtocolMarketRef ToProtocolMarketRef(Market market)
        {
            var marketInfo = MarketEx.Info(market);
            // Sends the market name, its old id, an old id that comes from the market itself for a
            // new market and from its parent market otherwise, and the new-market flag.
            return new ProtocolMarketRef(
                market.ToString(),
                (int)marketInfo.OldID,
                (int)(MarketEx.IsNewMarket(market) ? marketInfo.OldID : MarketEx.Info(MarketEx.GetParentMarket(market)).OldID),
                MarketEx.IsNewMarket(market));
        }

        /// <summary>
        /// Request and push families are named by their pack ids: realtime 200-202, realtime with
        /// close 210-213 and trend 207-208 each name a field source.
        /// </summary>
        internal static ProtocolFieldSource ToProtocolFieldSource(int packId)
            => packId switch
            {
                200 or 207 or 210 => ProtocolFieldSource.Basic,
                201 or 208 or 211 => ProtocolFieldSource.Financial,
                202 or 212 => ProtocolFieldSource.Calculated,
                213 => ProtocolFieldSource.PreviousClose,
                _ => throw new ArgumentOutOfRangeException(nameof(packId))
            };

        /// <summary>
        /// Maps the kinds that QuoteCore names too. Queue, TransactionToOrder, ArbitrageNo,
        /// TransactionOneByOne and OrderOneByOne have no QuoteCore kind and throw.
        /// </summary>
        internal static ProtocolLevel2Kind ToProtocolLevel2Kind(Level2DataKind kind)
            => kind switch
            {
                Level2DataKind.Order => ProtocolLevel2Kind.Orders,
                Level2DataKind.Transaction => ProtocolLevel2Kind.Trades,
                _ => throw new ArgumentOutOfRangeException(nameof(kind))
            };
    }
}
