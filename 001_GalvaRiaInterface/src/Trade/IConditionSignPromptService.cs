/*
 * Outcome, scene and error codes for a condition-order signing prompt; user cancel has its own
 * negative code, separate from general failure.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

public enum ConditionSignPromptResult
{
    Completed,
    Canceled,
    Failed,
}

public enum ConditionSignScene
{
    /// <summary>
    /// Explicit values 1 and 2, so the scenes don't rely on declaration order.
    /// </summary>
    StopOrder = 1,
    ConditionOrder = 2,
}

public static class ConditionSignErrors
{
    public const int Failed = -1;
    public const int UserCanceled = -10;
}
