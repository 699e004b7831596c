namespace GalvaRia.TradeCenter.ConditionOrders;

/// <summary>条件单签约相关的错误码。</summary>
internal static class ConditionSignErrorCodes
{
    /// <summary>请求失败。</summary>
    public const int RequestFailed = -1;
}
