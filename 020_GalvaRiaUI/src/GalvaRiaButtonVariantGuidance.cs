/*
 * Maps each button variant to a short usage guideline and tells which variants count as
 * high-priority actions. The two methods are independent lookups with no shared state. A value
 * outside the listed cases, such as an unnamed integer cast to the enum, makes GetRecommendedUse
 * throw ArgumentOutOfRangeException.
 */
namespace GalvaRia.UI;

public static class GalvaRiaButtonVariantGuidance
{
    public static string GetRecommendedUse(GalvaRiaButtonVariant variant)
    {
        return variant switch
        {
            GalvaRiaButtonVariant.Default => "默认按钮：保留 Avalonia 原生按钮的低强调视觉，适合取消、返回等普通动作。",
            GalvaRiaButtonVariant.Primary => "主操作：页面最重要的提交、确认或执行动作。",
            GalvaRiaButtonVariant.Secondary => "次操作：与主操作并列但权重较低的补充动作。",
            GalvaRiaButtonVariant.Danger => "危险操作：用于删除、清仓、强平等不可逆动作。",
            GalvaRiaButtonVariant.TextPrimary => "低强调文本：适合链接式、说明式或次级跳转动作。",
            GalvaRiaButtonVariant.TextSecondary => "辅助文本：适合工具栏、轻量筛选和辅助动作。",
            GalvaRiaButtonVariant.TextTrailingIcon => "提示性动作：适合更多、展开等尾随图标按钮。",
            GalvaRiaButtonVariant.TextLeadingIcon => "图标先行动作：适合添加、返回等前导图标按钮。",
            GalvaRiaButtonVariant.Icon => "纯图标按钮：适合关闭、设置、工具栏等仅由图标表达语义的轻量命令。",
            _ => throw new ArgumentOutOfRangeException(nameof(variant), variant, null)
        };
    }

    /// <summary>
    /// Only Primary and Danger return true; every other variant, Default included, counts as
    /// ordinary priority.
    /// </summary>
    public static bool IsHighPriorityAction(GalvaRiaButtonVariant variant)
    {
        return variant is GalvaRiaButtonVariant.Primary or GalvaRiaButtonVariant.Danger;
    }
}
