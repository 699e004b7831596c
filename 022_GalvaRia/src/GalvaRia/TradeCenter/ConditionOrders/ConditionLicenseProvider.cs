/*
 * Returns the condition-order license text, using KC9's trade login material when it is non-empty
 * and otherwise logging and returning the built-in constant.
 */
namespace GalvaRia.TradeCenter.ConditionOrders;

using GalvaRia.ServiceBase.Kc9Routing;
using GalvaRia.Logging;

/// <summary>
/// 条件单授权文本的唯一读取入口：优先使用 KC9 下发的材料，缺失时使用内置兜底值。
/// </summary>
internal static class ConditionLicenseProvider
{
    // KC9 未下发授权材料时使用的兜底值。
    private const string FallbackLicense = "<CONDITION_ORDER_LICENSE>";

    internal static string Resolve()
    {
        // KC9 是默认来源；缺失时使用内置兜底值。
        var material = Kc9Router.GetTradeLoginMaterial(
            Kc9TradeLoginMaterialKind.ConditionSdkLicense);
        // Both null and empty material fall through to the constant.
        if (!string.IsNullOrEmpty(material)) return material;
        LogHelper.Trade.LogInfo("条件单授权走内置兜底来源；KC9 下发后应移除内置常量");
        return FallbackLicense;
    }
}
