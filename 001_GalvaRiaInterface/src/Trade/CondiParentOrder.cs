/*
 * Data shapes for sending one condition order to several accounts. They cover a request holding
 * the template, accounts and group ID; one result per account; an aggregate result; and a parent
 * record mapping account numbers to child order numbers.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// 多账户条件单父订单登记册（生命周期由调用方管理）。
/// </summary>
public sealed class CondiParentOrder
{
    /// <summary>父订单号。</summary>
    public string ParentOrderId { get; set; } = string.Empty;

    /// <summary>账户间关系组 ID。</summary>
    public string GroupId { get; set; } = string.Empty;

    /// <summary>账户编号 -> 子条件单号。</summary>
    public Dictionary<string, string> ChildOrderNos { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>
/// 多账户条件单批量提交请求（同一笔条件单对多账户发出）。
/// </summary>
public sealed class MultiCondiOrderRequest
{
    /// <summary>条件单模板。</summary>
    public CondiOrderCommand Template { get; set; } = null!;

    /// <summary>目标账户。</summary>
    public IReadOnlyList<BrokerAccount> Accounts { get; set; } = [];

    /// <summary>账户间关系组 ID。</summary>
    public string GroupId { get; set; } = string.Empty;
}

/// <summary>
/// 单个账户批量条件单结果。
/// </summary>
public sealed class MultiCondiAccountResult
{
    public BrokerAccount Account { get; set; } = null!;
    public bool Skipped { get; set; }

    /// <summary>非 0 = 业务失败。</summary>
    public int ErrorNo { get; set; }

    public string OrderNo { get; set; } = string.Empty;

    /// <summary>失败原因文本。</summary>
    public string ErrorMsg { get; set; } = string.Empty;

    /// <summary>
    /// A skipped account is not a success, even when ErrorNo is 0.
    /// </summary>
    public bool Succeeded => ErrorNo == 0 && !Skipped;
}

/// <summary>多账户条件单批量结果聚合。</summary>
public sealed class MultiCondiOrderResult
{
    public string ParentOrderId { get; set; } = string.Empty;
    public List<MultiCondiAccountResult> Results { get; set; } = [];
    public List<MultiCondiAccountResult> Failures { get; set; } = [];
    public int SucceededCount { get; set; }
    public int SkippedCount { get; set; }
    /// <summary>
    /// FailedCount follows the Failures list, while the caller sets SucceededCount and SkippedCount
    /// separately.
    /// </summary>
    public int FailedCount => Failures.Count;
    /// <summary>
    /// An empty Results list counts as not all succeeded.
    /// </summary>
    public bool AllSucceeded => Results.Count > 0 && Failures.Count == 0;
}
