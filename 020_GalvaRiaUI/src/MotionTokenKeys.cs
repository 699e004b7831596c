using System;

namespace GalvaRia.UI;

/// <summary>
/// Motion token 路径与组件级动画参考 key 约定。
/// </summary>
public static class MotionTokenKeys
{
    /// <summary>
    /// 组件画笔过渡时长后缀。
    /// </summary>
    public const string BrushTransitionDurationSuffix = ".Motion.BrushTransitionDurationKey";

    /// <summary>
    /// 组件画笔过渡缓动后缀。
    /// </summary>
    public const string BrushTransitionEasingSuffix = ".Motion.BrushTransitionEasingKey";

    /// <summary>
    /// 组件透明度过渡时长后缀。
    /// </summary>
    public const string OpacityTransitionDurationSuffix = ".Motion.OpacityTransitionDurationKey";

    /// <summary>
    /// 组件透明度过渡缓动后缀。
    /// </summary>
    public const string OpacityTransitionEasingSuffix = ".Motion.OpacityTransitionEasingKey";

    /// <summary>
    /// 组件涟漪时长后缀。
    /// </summary>
    public const string RippleDurationSuffix = ".Motion.RippleDurationKey";

    /// <summary>
    /// 组件涟漪缓动后缀。
    /// </summary>
    public const string RippleEasingSuffix = ".Motion.RippleEasingKey";

    /// <summary>
    /// 生成组件画笔过渡时长 key。
    /// </summary>
    public static string BrushTransitionDurationKey(string componentKey)
        => $"Component.{componentKey}{BrushTransitionDurationSuffix}";

    /// <summary>
    /// 生成组件画笔过渡缓动 key。
    /// </summary>
    public static string BrushTransitionEasingKey(string componentKey)
        => $"Component.{componentKey}{BrushTransitionEasingSuffix}";

    /// <summary>
    /// 生成组件透明度过渡时长 key。
    /// </summary>
    public static string OpacityTransitionDurationKey(string componentKey)
        => $"Component.{componentKey}{OpacityTransitionDurationSuffix}";

    /// <summary>
    /// 生成组件透明度过渡缓动 key。
    /// </summary>
    public static string OpacityTransitionEasingKey(string componentKey)
        => $"Component.{componentKey}{OpacityTransitionEasingSuffix}";

    /// <summary>
    /// 生成组件涟漪时长 key。
    /// </summary>
    public static string RippleDurationKey(string componentKey)
        => $"Component.{componentKey}{RippleDurationSuffix}";

    /// <summary>
    /// 生成组件涟漪缓动 key。
    /// </summary>
    public static string RippleEasingKey(string componentKey)
        => $"Component.{componentKey}{RippleEasingSuffix}";

    /// <summary>
    /// 判断某个资源 key 是否属于组件级 motion 引用 key。
    /// </summary>
    public static bool IsMotionReferenceKey(string resourceKey)
    {
        // Builders such as RippleDurationKey("Button") give
        // "Component.Button.Motion.RippleDurationKey". A null componentKey interpolates as empty,
        // giving "Component..Motion.RippleDurationKey".
        if (string.IsNullOrWhiteSpace(resourceKey))
        {
            return false;
        }

        // Only the suffix is checked, ignoring case. The "Component." prefix is not required, and
        // any key ending in one of these suffixes matches. A new suffix constant has to be added
        // here too.
        return resourceKey.EndsWith(BrushTransitionDurationSuffix, StringComparison.OrdinalIgnoreCase)
               || resourceKey.EndsWith(BrushTransitionEasingSuffix, StringComparison.OrdinalIgnoreCase)
               || resourceKey.EndsWith(OpacityTransitionDurationSuffix, StringComparison.OrdinalIgnoreCase)
               || resourceKey.EndsWith(OpacityTransitionEasingSuffix, StringComparison.OrdinalIgnoreCase)
               || resourceKey.EndsWith(RippleDurationSuffix, StringComparison.OrdinalIgnoreCase)
               || resourceKey.EndsWith(RippleEasingSuffix, StringComparison.OrdinalIgnoreCase);
    }
}
