/*
 * Holds the three-key order widget's nested layout panel, its layout-mode enum and the module that
 * creates the widget. The panel stacks two children: top content above the order-info panel,
 * separated by Spacing. The order-info panel always gets its full desired height, and the top
 * content absorbs any shortfall down to MinTopHeight. Measure sizes the order-info panel first
 * because the top content's height budget depends on it, and Arrange then reuses both desired
 * sizes.
 */
using System;
using Avalonia.Controls;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.Infrastructure;
using System.Text.Json;

namespace GalvaRia.Trade.Widgets.ThreeKeyOrderWidget;

/// <summary>
/// 三键精灵组件——仿文华络交三键精灵界面布局。
/// <para>
/// 包含：账户信息行、标题行（账户选择 + 行情合约 + 交易合约 + 类型切换）、
///        合约信息栏（交易合约名称、代码、最新价、最高价、最低价、涨跌、成交量、时间）、
///        行情盘口栏（买卖委托队列）、订单信息栏（方向、价格输入、数量控件）。
/// </para>
/// </summary>
public partial class ThreeKeyOrderWidget : TradeWidgetBase, IFuturesOrderPanel, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelMenuContributor
{
    private sealed partial class OrderEntryAbsorptionPanel : Panel
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            // With fewer than two children the default Panel behaviour applies; any child after
            // the second is neither measured nor arranged here.
            if (Children.Count < 2)
            {
                return base.MeasureOverride(availableSize);
            }

            var topContent = Children[0];
            var orderInfoPanel = Children[1];
            // Infinite height lets the order-info panel report its natural height whatever space
            // is left.
            orderInfoPanel.Measure(new Size(availableSize.Width, double.PositiveInfinity));
            var orderInfoHeight = orderInfoPanel.DesiredSize.Height;
            // Example: available height 400, Spacing 4 and order info 150 leave 246 for the top;
            // if that falls below MinTopHeight, the top keeps MinTopHeight and the total can
            // exceed the available height.
            var topHeight = Math.Max(MinTopHeight, availableSize.Height - Spacing - orderInfoHeight);
            topContent.Measure(new Size(availableSize.Width, topHeight));
            var topDesired = topContent.DesiredSize.Height;
            return new Size(
                Math.Max(topContent.DesiredSize.Width, orderInfoPanel.DesiredSize.Width),
                topDesired + Spacing + orderInfoHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (Children.Count < 2)
            {
                return base.ArrangeOverride(finalSize);
            }

            var topContent = Children[0];
            var orderInfoPanel = Children[1];
            var topDesired = topContent.DesiredSize.Height;
            var orderInfoDesired = orderInfoPanel.DesiredSize.Height;
            // When both fit, the top gets only its desired height and the spare space stays empty
            // below the order info; otherwise the top shrinks, but not below MinTopHeight.
            var topHeight = topDesired + Spacing + orderInfoDesired <= finalSize.Height
                ? topDesired
                : Math.Max(MinTopHeight, finalSize.Height - Spacing - orderInfoDesired);

            topContent.Arrange(new Rect(0, 0, finalSize.Width, topHeight));
            orderInfoPanel.Arrange(new Rect(0, topHeight + Spacing, finalSize.Width, orderInfoDesired));
            return finalSize;
        }
    }

    private enum OrderEntryLayoutMode
    {
        Wide,
        Normal,
        Narrow
    }
}

/// <summary>三键精灵组件模块。</summary>
public class ThreeKeyOrderWidgetModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.FuturesMainInvest;

    public override Widget CreateWidget()
    {
        var trade = ServiceLocator.GetService<ITrade>();
        return new ThreeKeyOrderWidget(trade);
    }
}
