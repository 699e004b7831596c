/*
 * Tallies a batch action. AllSucceeded checks only FailedCount, so it is true even when nothing
 * succeeded.
 */
namespace GalvaRia.Interface.Trade;

/// <summary>批量操作结果汇总：成功、失败、跳过数量与失败明细。</summary>
public sealed class BatchOperationResult
{
    public int SucceededCount { get; set; }

    public int FailedCount { get; set; }

    public int SkippedCount { get; set; }

    public bool AllSucceeded => FailedCount == 0;

    public IReadOnlyList<KeyValuePair<string, string>> Failures { get; set; } = new List<KeyValuePair<string, string>>();
}
