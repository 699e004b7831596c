namespace GalvaRia.Interface.Trade;

/// <summary>
/// 覚書服务层错误码。复用现有 ResultInfo 的 int 字段，复用 Request 响应式层已存在码点。
/// </summary>
public static class ConditionSignErrors
{
    /// <summary>
    /// 签署失败（网络异常、取消等）。
    /// </summary>
    public const int Failed = -1;

    /// <summary>
    /// 用户在覚書弹窗中点击「取消」。
    /// </summary>
    public const int UserCanceled = -10;
}
