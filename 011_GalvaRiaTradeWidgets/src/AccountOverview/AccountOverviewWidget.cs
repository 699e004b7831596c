/*
 * Extends the asset widget: it keeps the base content as the details, then stacks a row of three
 * quick-entry buttons and a day profit-and-loss row above it in a DockPanel. Each button opens its
 * window for the account current at click time, after recording the action. With no current
 * account, a click does nothing. The module builds the widget with the ITrade service resolved
 * from the service locator.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.Trade.Widgets.Account;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.UI;

namespace GalvaRia.Trade.Widgets.AccountOverview;

/// <summary>
/// 账户总览：当前账户的当日盈亏和资金明细（资金组件的内容），其上是银期转账、账单查询及密码管理、
/// 中国期货市场监控中心三个快捷入口，各自为当前账户打开对应窗口。
/// </summary>
public class AccountOverviewWidget : AssetWidget.AssetWidget
{
    public AccountOverviewWidget(ITrade trade) : base(trade) { }

    protected override Control BuildContent()
    {
        var details = base.BuildContent();

        // 当日盈亏：资金组件计算却不列入其明细格的两项。
        var dayPnL = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(18, 8, 18, 0) };
        dayPnL.Children.Add(NewLabelTb("当日盈亏"));
        dayPnL.Children.Add(_tbDayPnL);
        dayPnL.Children.Add(_tbDayPnLPct);

        // 三个快捷入口都按非模态业务主窗打开。
        var entries = new WrapPanel { Margin = new Thickness(12, 0) };
        entries.Children.Add(CreateQuickEntry("银期转账", account => new BankTransferWindow(account)));
        entries.Children.Add(CreateQuickEntry("账单查询及密码管理", account => new AccountManagementWindow(account)));
        entries.Children.Add(CreateQuickEntry("中国期货市场监控中心", account => new CfmmcMonitorWindow(account)));

        // The order of adding matters. The two Dock.Top children stack top-down in the order they
        // are added, putting the entries above the day profit-and-loss row, and the last child,
        // the details, fills the remaining space.
        var root = new DockPanel();
        DockPanel.SetDock(entries, Dock.Top);
        DockPanel.SetDock(dayPnL, Dock.Top);
        root.Children.Add(entries);
        root.Children.Add(dayPnL);
        root.Children.Add(details);
        return root;
    }

    /// <summary>
    /// The factory runs on each click, so every click builds a new window for the account that is
    /// current at that moment.
    /// </summary>
    private FxButton CreateQuickEntry(string text, Func<BrokerAccount, GalvaRiaWindow> createWindow)
    {
        var button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.TextPrimary,
            Size = GalvaRiaControlSize.Small,
            Content = text,
            Height = 20,
            MinHeight = 0,
            Padding = new Thickness(6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        button.Click += (_, _) =>
        {
            // Without a current account the entry does nothing, as the account entries of the other
            // trade widgets.
            if (CurrentAccount == null) return;

            // The button text is also the reported action name.
            TradeCbas.ReportAction(TradeCbas.AccountOverviewPage, text);
            createWindow(CurrentAccount).ShowDetachedModeless(this);
        };
        return button;
    }
}

public class AccountOverviewModule : ViewableModule
{
    public override string WidgetKey => TradeWidgetKeys.AccountOverview;

    public override Widget CreateWidget()
    {
        return new AccountOverviewWidget(ServiceBase.Infrastructure.ServiceLocator.GetService<ITrade>());
    }
}
