/*
 * Holds the tallies of one batch operation for the UI, with counts per outcome and failure
 * details.
 */
using GalvaRia.Model;
using GalvaRia.Model.Models;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// 提供UI层调用的批量操作结果合计。
/// </summary>
public sealed class BatchOperationResult
{
    public int SucceededCount { get; set; }

    public int FailedCount { get; set; }

    public int SkippedCount { get; set; }

    /// <summary>
    /// Skipped items are not failures, so a batch of only skips still reports success.
    /// </summary>
    public bool AllSucceeded => FailedCount == 0;

    /// <summary>
    /// 获取或设置失败明细，顺序与批量参数顺序一致。
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> Failures { get; set; } = new List<KeyValuePair<string, string>>();
}
