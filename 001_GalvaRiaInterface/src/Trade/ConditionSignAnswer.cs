namespace GalvaRia.Interface.Trade;

/// <summary>
/// 条件单签名应答参数。
/// </summary>
public readonly record struct ConditionSignAnswer(string Answer, int IntervalTime);
