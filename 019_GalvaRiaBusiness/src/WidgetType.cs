/*
 * Holds fixed string keys for quotation layouts and trade widgets as static, get-only properties,
 * so every caller uses one shared spelling for each key. Each value is set once in an initializer
 * and cannot be reassigned. Callers should read the property rather than type the literal again,
 * because several values differ from their property names.
 */
namespace GalvaRia.Business
{
    public static class QuotationLayoutKeys
    {
        public static string SHSZ { get; } = "SHSZ";
        public static string INDEX { get; } = "INDEX";
        public static string Fund { get; } = "Fund";
        public static string IndexFuture { get; } = "IndexFuture";
        /// <summary>
        /// The hongkong, global, USA and UK keys have lowercase values ("hongkong", "global",
        /// "usa", "uk"), which differ in case from some property names, so text typed from the
        /// property name may not match.
        /// </summary>
        public static string hongkong { get; } = "hongkong";
        public static string global { get; } = "global";
        public static string USA { get; } = "usa";
        public static string Block { get; } = "Block";
        public static string UK { get; } = "uk";
        public static string YesterdayUpperBlock { get; } = "YesterdayUpperBlock";
        public static string Exchange { get; } = "Exchange";
        public static string GoldSpot { get; } = "GoldSpot";
        public static string Bonds { get; } = "Bonds";
        public static string NewThreeBoard { get; } = "NewThreeBoard";
        public static string NewThreeBoardT { get; } = "NewThreeBoardT";
        public static string NewThreeBoardIndex { get; } = "NewThreeBoardIndex";
        public static string NewQuotationOrMarketDefault { get; } = "NewQuotationOrMarketDefault";
        public static string OtcFund { get; } = "OtcFund";
        public static string LondonGold { get; } = "LondonGold";
    }
    /// <summary>
    /// Declared sealed rather than static, but it has only static members, so instances carry no
    /// data of their own.
    /// </summary>
    public sealed class TradeWidgetKeys
    {
        public static string ThreeKeyBoard { get; } = "ThreeKeyBoard";
        public static string TraditionalBoard { get; } = "TraditionalBoard";
        public static string QryTradeInfo { get; } = "QryTradeInfo";
        public static string QryOrderInfo { get; } = "QryOrderInfo";
        public static string QryExecOrder { get; } = "QryExecOrder";
        public static string QryPositionInfo { get; } = "QryPositionInfo";
        public static string QryStopOrder { get; } = "QryStopOrder";
        public static string QryConditionOrder { get; } = "QryConditionOrder";
        /// <summary>
        /// These two values are "Asset" and "Contract", not the property names; text built from the
        /// property name will not match the stored key.
        /// </summary>
        public static string AssetControl { get; } = "Asset";
        public static string ContractControl { get; } = "Contract";
        public static string QryTradeLog { get; } = "QryTradeLog";
        public static string TradeToolBar { get; } = "TradeToolBar";
        public static string KeyboardOrder { get; } = "KeyboardOrder";
        public static string TradeMainWidget { get; } = "TradeMainWidget";
        public static string TradeCapturePackage { get; } = "TradeCapturePackage";
        public static string GridStrategyTrade { get; } = "GridStrategyTrade";
        public static string AccountAnalyze { get; } = "AccountAnalyze";
        public static string AccountOverview { get; } = "AccountOverview";
        public static string MouseOrder { get; } = "MouseOrder";
        public static string DiyArbitrageTrade { get; } = "DiyArbitrageTrade";
        public static string StrategyManagement { get; } = "StrategyManagement";
        public static string DiyArbitrageTradeSetting { get; } = "DiyArbitrageTradeSetting";
    }
}
