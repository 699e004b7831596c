/*
 * Reports user behavior on trade pages as a page name followed by a path of display labels. Every
 * report is first written to TradeActionLog as a semantic event without condition. It is then
 * forwarded to Business.Cbas only if the trade service has a current account or at least one
 * non-null account. Order helpers turn enums into labels through their description text, and
 * simulated accounts get an extra trailing segment on order-button reports.
 */
using GalvaRia.Business;
using GalvaRia.Interface.Trade;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Util;

namespace GalvaRia.Trade.Widgets.Common
{
    /// <summary>
    /// 交易客户端用户行为统计工具。
    /// 页面名称、按钮名称和状态名称使用现有客户端的中文展示语义。
    /// </summary>
    public static class TradeCbas
    {
        /// <summary>
        /// Page-name constants passed as the first argument to every report; they are display
        /// strings, not keys.
        /// </summary>
        public const string OrderEntryPage = "交易下单";
        public const string OrderListPage = "委托列表";
        public const string PositionPage = "持仓列表";
        public const string TransactionPage = "成交列表";
        public const string AccountOverviewPage = "账户总览";
        public const string BankTransferPage = "银期转账";
        public const string TradeSettingsPage = "交易设置";

        /// <summary>上报带固定页面名称和这些名称的行为埋点。</summary>
        public static void ReportAction(string pageName, params string[] actionNames)
        {
            // The local log is written before the gate, so it records the action even when Cbas
            // forwarding is skipped.
            TradeActionLog.ReportSemantic(pageName, "action", actionNames);
            if (!CanReportTradeCbas()) return;

            Business.Cbas.ReportAction(pageName, actionNames);
        }

        /// <summary>上报带固定页面名称和这些名称的状态埋点。</summary>
        public static void ReportStatus(string pageName, params string[] pathSegments)
        {
            TradeActionLog.ReportSemantic(pageName, "status", pathSegments);
            if (!CanReportTradeCbas()) return;

            Business.Cbas.ReportStatus(pageName, pathSegments);
        }

        /// <summary>上报统一卡片交易按钮，模拟账户在名称中追加“模拟”。</summary>
        public static void ReportOrderButton(
            OrderSide side,
            Offset offset,
            OrderType orderType,
            BrokerAccount account)
        {
            // A buy-open on a simulated account yields the path "交易按钮", "买多", "价格类型", the
            // order-type label, then "模拟". A real account yields the same path without the last
            // segment.
            if (IsSimulatedAccount(account))
            {
                ReportAction(OrderEntryPage, "交易按钮",
                    GetOrderButtonLabel(side, offset),
                    "价格类型",
                    GetOrderTypeLabel(orderType),
                    "模拟");
                return;
            }

            ReportAction(OrderEntryPage, "交易按钮",
                GetOrderButtonLabel(side, offset),
                "价格类型",
                GetOrderTypeLabel(orderType));
        }

        /// <summary>上报委托价格类型切换。</summary>
        public static void ReportOrderPriceTypeChanged(OrderType priceType)
        {
            ReportStatus(OrderEntryPage, "委托价格类型", GetOrderTypeLabel(priceType));
        }

        /// <summary>同一字段的输入编辑只上报一次。</summary>
        public static void ReportOrderFieldEditedOnce(string fieldName)
        {
            // The local log records every call. Only the Cbas report is deduplicated, by a key
            // built from fieldName, so two fields with the same name share one once-only slot.
            TradeActionLog.ReportSemantic(OrderEntryPage,
                "input-edited-once", "输入编辑", fieldName);
            if (!CanReportTradeCbas()) return;

            Business.Cbas.ReportActionOnce(
                $"trade_order_field_edited_{fieldName}",
                OrderEntryPage,
                "输入编辑",
                fieldName);
        }

        /// <summary>上报委托指令切换。</summary>
        public static void ReportOrderCommandChanged(string commandLabel)
        {
            ReportStatus(OrderEntryPage, "委托指令", commandLabel);
        }

        /// <summary>上报筛选面板打开动作。</summary>
        public static void ReportFilterOpened(string pageName)
        {
            ReportAction(pageName, "筛选", "打开");
        }

        /// <summary>上报筛选项变更动作。</summary>
        public static void ReportFilterChanged(string pageName, string groupName, string itemName)
        {
            ReportAction(pageName, "筛选", groupName, itemName);
        }

        /// <summary>上报委托操作项点击动作。</summary>
        public static void ReportOrderListOperation(string operationName)
        {
            ReportAction(OrderListPage, "委托操作", operationName);
        }

        /// <summary>上报委托弹窗提交改单动作。</summary>
        public static void ReportOrderModifySubmitted(bool editPrice)
        {
            // true reports the price-edit label and false reports the quantity-edit label; both
            // end with "提交".
            ReportAction(OrderListPage, "改单",
                editPrice ? "修改委托价" : "修改委托量",
                "提交");
        }

        /// <summary>上报持仓操作动作，下单操作携带当前价格类型。</summary>
        public static void ReportPositionOperation(string operationName, OrderType? orderType = null)
        {
            // With an order type, the path gains "价格类型" and the type's label. Without one, only
            // the operation name follows "持仓操作".
            if (orderType.HasValue)
            {
                ReportAction(PositionPage, "持仓操作",
                    operationName,
                    "价格类型",
                    GetOrderTypeLabel(orderType.Value));
                return;
            }

            ReportAction(PositionPage, "持仓操作", operationName);
        }

        /// <summary>上报列表或交易设置面板右键菜单项点击。</summary>
        public static void ReportPanelMenu(string pageName, string menuName)
        {
            ReportAction(pageName, "面板菜单", menuName);
        }

        /// <summary>
        /// Returns false if there is no ITrade or no caller manager. It returns true if a current
        /// account exists. Otherwise it returns true only if GetAccounts returns a list containing
        /// a non-null entry; a null list gives false.
        /// </summary>
        private static bool CanReportTradeCbas()
        {
            var trade = ServiceLocator.GetService<ITrade>();
            if (trade?.TradeCallerManagerService == null) return false;
            if (trade.TradeCallerManagerService.CurrentAccount != null) return true;

            return trade.TradeCallerManagerService.GetAccounts()?
                .Exists(account => account != null) == true;
        }

        /// <summary>按期货公司集合的统一规则识别模拟账户。</summary>
        private static bool IsSimulatedAccount(BrokerAccount? account)
        {
            // A null account is never treated as simulated.
            return account != null && CompanyCollection.IsMoNi(account);
        }

        private static string GetOrderButtonLabel(OrderSide side, Offset offset)
        {
            // Any offset other than Open is labeled as closing whatever the side. With Open, Buy
            // gives "买多" and every other side gives "卖空".
            if (offset != Offset.Open) return "平仓";
            return side == OrderSide.Buy ? "买多" : "卖空";
        }

        private static string GetOrderTypeLabel(OrderType orderType)
        {
            // Falls back to the enum member name when the description is blank.
            var descriptionLabel = orderType.GetEnumDescription();
            return string.IsNullOrWhiteSpace(descriptionLabel)
                ? orderType.ToString()
                : descriptionLabel;
        }
    }
}
