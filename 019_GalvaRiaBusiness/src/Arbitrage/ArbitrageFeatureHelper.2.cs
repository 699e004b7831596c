namespace GalvaRia.Business.Arbitrage;

/// <summary>
/// 套利模块可见性的统一决策入口。
///
/// 产品规则固定为：
/// - 标准入口恒亮
/// - DIY 入口恒灭
/// </summary>
public static class ArbitrageFeatureHelper
{
    /// <summary>标准套利菜单项的可见性。</summary>
    public static bool StandardArbitrageEntryVisible => true;

    /// <summary>自定义套利菜单项的可见性。</summary>
    public static bool DiyArbitrageEntryVisible => false;

    /// <summary>
    /// 是否存在任一可见的套利入口。
    /// </summary>
    public static bool AnyArbitrageEntryVisible => StandardArbitrageEntryVisible || DiyArbitrageEntryVisible;
}
