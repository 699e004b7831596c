/*
 * Default column widths for the trade tables, grouped into one nested static class per table:
 * contracts, condition stop orders, orders, exec orders, positions and transactions. Each value is
 * a double const. Because consts are compiled into the code that references them, changing one
 * means rebuilding every assembly that uses it. Columns with the same name in different tables are
 * independent constants, and some of them differ, so each table has to be edited separately.
 */
namespace GalvaRia.Trade.Widgets.Common
{
    public static class TradeTableDefaultWidths
    {
        /// <summary>
        /// Contract table: the identifier columns take 74 to 82, while price step, both margins and
        /// all six commission columns share 90.
        /// </summary>
        public static class Contract
        {
            public const double TradingCode = 74d;
            public const double VarietyName = 82d;
            public const double Market = 74d;
            public const double Category = 66d;
            public const double Lots = 74d;
            public const double PriceStep = 90d;
            public const double LongMargin = 90d;
            public const double ShortMargin = 90d;
            public const double OpenCommission = 90d;
            public const double CloseCommission = 90d;
            public const double CloseTodayCommission = 90d;
            public const double OpenCommissionRate = 90d;
            public const double CloseCommissionRate = 90d;
            public const double CloseTodayCommissionRate = 90d;
        }

        /// <summary>
        /// The condition stop order table gives variety (96) and contract (112) more room than any
        /// other table here.
        /// </summary>
        public static class ConditionStopOrder
        {
            public const double Status = 72d;
            public const double Variety = 96d;
            /// <summary>
            /// Inside this class the simple name Contract resolves to this constant, not to the
            /// sibling Contract class, so code here must write TradeTableDefaultWidths.Contract to
            /// reach the nested class.
            /// </summary>
            public const double Contract = 112d;
            public const double Side = 72d;
            public const double Offset = 72d;
            public const double Volume = 72d;
        }

        /// <summary>
        /// Order list: Price, at 114, is its widest column, while the transaction table uses only
        /// 82 for price.
        /// </summary>
        public static class OrderList
        {
            public const double Time = 82d;
            public const double Variety = 82d;
            public const double Contract = 100d;
            public const double Status = 66d;
            public const double Side = 50d;
            public const double Offset = 66d;
            public const double Price = 114d;
            public const double Quantity = 90d;
            public const double Cancellable = 66d;
            public const double Filled = 66d;
            public const double Cancelled = 66d;
            public const double ConfirmId = 90d;
            public const double HedgeFlag = 58d;
        }

        /// <summary>
        /// Exec order table: its HedgeFlag of 58 matches the order and transaction tables, but its
        /// ConfirmId of 110 is wider than their 90.
        /// </summary>
        public static class ExecOrder
        {
            public const double Time = 82d;
            public const double Contract = 100d;
            public const double Status = 60d;
            public const double ActionType = 52d;
            public const double Quantity = 52d;
            public const double HedgeFlag = 58d;
            public const double Note = 120d;
            public const double ConfirmId = 110d;
        }

        public static class PositionList
        {
            public const double Variety = 82d;
            public const double Contract = 100d;
            public const double Side = 60d;
            public const double Position = 58d;
            public const double Available = 58d;
            public const double TodayPosition = 58d;
            public const double TodayAvailable = 58d;
            public const double OpenAvgPrice = 90d;
            public const double ProfitUnit = 90d;
            public const double FloatProfit = 90d;
            public const double FloatRatio = 90d;
            public const double MarketValue = 90d;
            public const double Margin = 90d;
            public const double FundRatio = 90d;
            public const double HoldAvgPrice = 90d;
            public const double MarkToMarketProfit = 74d;
            public const double ProductClass = 82d;
            /// <summary>
            /// HedgeFlag is 66 here, against 58 in the order, exec order and transaction tables.
            /// </summary>
            public const double HedgeFlag = 66d;
        }

        public static class Transaction
        {
            public const double Time = 82d;
            public const double Variety = 82d;
            public const double Contract = 100d;
            public const double Side = 50d;
            public const double Offset = 66d;
            public const double Price = 82d;
            public const double CloseProfit = 98d;
            public const double Fee = 82d;
            public const double Volume = 66d;
            public const double ConfirmId = 90d;
            public const double HedgeFlag = 58d;
        }
    }
}
