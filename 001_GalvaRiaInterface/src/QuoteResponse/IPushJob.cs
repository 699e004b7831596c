/*
 * A push job ends through Stop, and the generic form raises Pushed with typed data.
 * IRealTimeFieldMetadata exposes two read-only sets of security and field pairs, one for explicit
 * field clears and one for context fields.
 */
namespace GalvaRia.Interface.QuoteResponse;

/// <summary>
/// 异步推送任务
/// </summary>
public interface IPushJob
{
    void Stop();
}

/// <summary>
/// 带返回类型要求的异步推送任务
/// </summary>
public interface IPushJob<TPushData> : IPushJob
{
    event PushedEventHandler<TPushData>? Pushed;
}

public interface IRealTimeFieldMetadata
{
    IReadOnlySet<(GalvaRia.Model.Security Security, GalvaRia.Model.QuoteField Field)> ExplicitFieldClears { get; }
    IReadOnlySet<(GalvaRia.Model.Security Security, GalvaRia.Model.QuoteField Field)> ContextFields { get; }
}
