/*
 * Matches overview order rows to position rows and routes an edited entity to the binding that
 * fits the selected grid row. A report order matches a position when both contract index and
 * account are equal; a null on either side compares as null. UpdateColumnEditablePerRow switches
 * on the selected row type and the entity type together and calls BindOntoReportOrder or
 * BindOntoPosition.
 */
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Controls.Shapes;
using Avalonia.Threading;
using Avalonia;
using GalvaRia.Models;
using GalvaRia.Interface.MarketDataService;
using GalvaRia.Interface.SymbolStatic;
using GalvaRia.Logging;
using System.Collections.Concurrent;
using GalvaRia.Model.Security;
using GalvaRia.Model.Order;
using GalvaRia.Model;
using GalvaRia.Interface.Ordering;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.Util.Runtime;

namespace GalvaRia.Trade.Widgets.PositionWidget
{
    /// <summary>
    /// 持仓行数据模型
    /// </summary>
    public partial class PositionWidget : GalvaRia.Trade.Widgets.Common.TradeWidgetBase
    {
        // Direction 列由公共基类在共享单元格填充阶段统一写入。

        /// <summary>
        /// 总览报单行与持仓行在渲染层的身份比较。
        /// </summary>
        private bool IsReportOrderHoldRowMatch(ReportOrder reportOrder,PositionInfo positionInfo)
        {
            // 账户字符串保留为次级兼容约束，避免旧数据依赖单一返回格式
            return positionInfo?.ContractNoIndex == reportOrder?.ContractNoIndex
                   && positionInfo?.Account == reportOrder?.Account;
        }

        /// <summary>
        /// 使用强类型比较器来判断总览报单行 与 持仓行
        /// </summary>        
        protected sealed override void UpdateColumnEditablePerRow(EntityBase? returnEntity)
        {
            // UFT 类型的更新，渲染实体只能为止盈止损触发
            // 使用行的模式匹配法，会明确每个属性的实体类型
            // 确保相关实体类用于创建、渲染、过滤的唯一主键保持一致
            var row = this._grid?.SelectedItem;
            // The first matching arm wins and its result is discarded. A selection or entity that
            // fits no arm, including no selection, does nothing.
            _ = row switch
            {
                PositionGridRow position when returnEntity is PositionInfo pos
                => BindOntoReportOrder(position.ReportOrder, pos),
                PositionGridRow position when returnEntity is StopProfitLoss sp
                => BindOntoPosition(position.Data, sp),
                ReportOrderGridRow reportOrder when returnEntity is ReportOrder reportOrderBy
                => BindOntoPosition(reportOrder.Data, reportOrderBy),
                _ => false
            };
        }

    }
}
