/*
 * Defines the per-account trade settings tree: one root with a section per settings page, each
 * created through its CreateDefault factory, so a new instance is fully populated. Values loaded
 * from file can still leave sections null, which TradeSettingsConfigNormalizer repairs by calling
 * the same factories.
 */
using GalvaRia.Model;
using GalvaRia.Model.Models;

namespace GalvaRia.Business.TradeSettings;

// 交易设置是每个账户独立的业务配置，界面只负责绑定并触发保存。
public class TradeSettingsConfig
{
    public static TradeSettingsConfig CreateDefault() => new();

    /// <summary>
    /// TradeSettingsAccessor reads EnableTradeSound, ShowTradePromptAtBottomRight and
    /// AutoCancelSameSideOrder from this section.
    /// </summary>
    public TradeGeneralSettings General { get; set; } = TradeGeneralSettings.CreateDefault();

    public TradeDefaultPriceSettings DefaultPrice { get; set; } = TradeDefaultPriceSettings.CreateDefault();

    public TradeDefaultQuantitySettings DefaultQuantity { get; set; } = TradeDefaultQuantitySettings.CreateDefault();

    /// <summary>
    /// ShouldCloseToday on this section backs TradeSettingsAccessor.ShouldCloseToday.
    /// </summary>
    public CloseTodayPrioritySettings CloseToday { get; set; } = CloseTodayPrioritySettings.CreateDefault();

    public TradeFollowPriceSettings FollowPrice { get; set; } = TradeFollowPriceSettings.CreateDefault();

    public TradeOverPriceSettings OverPrice { get; set; } = TradeOverPriceSettings.CreateDefault();

    public TradeConditionOrderSettings ConditionOrder { get; set; } = TradeConditionOrderSettings.CreateDefault();

    public TradeStopOrderSettings StopOrder { get; set; } = TradeStopOrderSettings.CreateDefault();

    public TradeGridStrategySettings GridStrategy { get; set; } = TradeGridStrategySettings.CreateDefault();
}

// 只补充交易设置界面当前已经呈现的字段；其他交易行为继续沿用原有默认值。
public class TradeGeneralSettings
{
    public bool EnableTradeSound { get; set; } = true;

    public bool ClickMaxQtyToFill { get; set; } = true;

    public bool ConfirmDoubleClickOrderActions { get; set; } = true;

    public bool EnableDoubleClickPositionQuickClose { get; set; } = true;

    public bool ShowTradePromptAtBottomRight { get; set; } = true;

    public bool ShowMarketValueEquity { get; set; } = true;

    public bool ConfirmEntrust { get; set; } = true;

    public bool ConfirmWhenClosableQtyInsufficient { get; set; } = true;

    public bool ConfirmReverseOrder { get; set; } = true;

    public bool AutoCancelSameSideOrder { get; set; } = true;

    /// <summary>
    /// Only QuickModifyConfirm and AutoOpenClose default to false; the other ten switches start
    /// true.
    /// </summary>
    public bool QuickModifyConfirm { get; set; }

    public bool AutoOpenClose { get; set; }

    public static TradeGeneralSettings CreateDefault() => new();
}
