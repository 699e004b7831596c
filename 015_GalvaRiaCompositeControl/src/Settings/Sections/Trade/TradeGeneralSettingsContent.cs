/*
 * Builds the general trade settings card as a list of switch rows, each one showing a
 * Draft.General flag and getting a setter wrapped in WithAutoSave. Dividers split the rows into
 * display and prompt options, then confirmation options, then the simulation entry row at the end.
 */
using Avalonia.Controls;

namespace GalvaRia.CompositeControl.Settings.Sections.Trade;

internal sealed class TradeGeneralSettingsContent : TradeSettingsContentBase
{
    internal TradeGeneralSettingsContent(TradeSettingsEditContext context) : base(context)
    {
        // Content is built during construction, so each switch starts from the Draft value held at
        // that moment.
        ReloadContent();
    }

    protected override Control BuildContentCore()
    {
        var card = CreateCardBody();
        card.Children.Add(CreateSwitchRow("交易声音提示", Draft.General.EnableTradeSound, WithAutoSave(v => Draft.General.EnableTradeSound = v)));
        card.Children.Add(CreateSwitchRow("点击最大手数填单", Draft.General.ClickMaxQtyToFill, WithAutoSave(v => Draft.General.ClickMaxQtyToFill = v)));
        card.Children.Add(CreateSwitchRow("双击持仓和挂单列表的操作确认", Draft.General.ConfirmDoubleClickOrderActions, WithAutoSave(v => Draft.General.ConfirmDoubleClickOrderActions = v)));
        card.Children.Add(CreateSwitchRow("交易弹窗提示", Draft.General.ShowTradePromptAtBottomRight, WithAutoSave(v => Draft.General.ShowTradePromptAtBottomRight = v)));
        // The optional fourth argument adds help text, which only some rows pass.
        card.Children.Add(CreateSwitchRow("资金显示市值权益", Draft.General.ShowMarketValueEquity, WithAutoSave(v => Draft.General.ShowMarketValueEquity = v), "按市值权益口径显示资金。"));
        card.Children.Add(CreateDivider());
        card.Children.Add(CreateSwitchRow("委托确认", Draft.General.ConfirmEntrust, WithAutoSave(v => Draft.General.ConfirmEntrust = v)));
        card.Children.Add(CreateSwitchRow("平仓可用手数不足时确认", Draft.General.ConfirmWhenClosableQtyInsufficient, WithAutoSave(v => Draft.General.ConfirmWhenClosableQtyInsufficient = v), "平仓可用手数不足时弹出确认。"));
        card.Children.Add(CreateSwitchRow("反手确认", Draft.General.ConfirmReverseOrder, WithAutoSave(v => Draft.General.ConfirmReverseOrder = v)));
        card.Children.Add(CreateSwitchRow("快捷改价确认", Draft.General.QuickModifyConfirm, WithAutoSave(v => Draft.General.QuickModifyConfirm = v), "快捷改价时弹出委托确认。"));
        card.Children.Add(CreateDivider());
        card.Children.Add(CreateSimulationEntryRow());
        return CreateCard(card);
    }
}
