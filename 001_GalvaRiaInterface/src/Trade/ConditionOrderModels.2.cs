using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.Trade.Abstractions;
using static GalvaRia.Trade.Abstractions.WtApiConst.WTAPI_COND;


namespace GalvaRia.Interface.Trade
{
    /// <summary>
    /// 条件单设置结果
    /// </summary>
    public readonly record struct ConditionSignAnswer(string Answer, int IntervalTime);


    /// <summary>
    /// 当前账号下条件单编号
    /// </summary>
    public sealed class CondiParentOrder
    {
        /// <summary>
        /// 父委托编号
        /// </summary>
        public string ParentOrderId { get; set; } = string.Empty;

        /// <summary>
        /// 条件单组编号
        /// </summary>
        public string GroupId { get; set; } = string.Empty;

        /// <summary>
        /// 子条件单编号
        /// </summary>
        public Dictionary<string, string> ChildOrderNos { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// 多账户条件单下单请求。
    /// </summary>
    public sealed class MultiCondiOrderRequest
    {
        /// <summary>
        /// 当前界面设定的条件单参数模板。
        /// </summary>
        public CondiOrderCommand? Template { get; set; }

        /// <summary>
        /// 请求批量下发的账户。
        /// </summary>
        public IReadOnlyList<BrokerAccount> Accounts { get; set; } = new List<BrokerAccount>();

        /// <summary>
        /// 本次批量操作的组编号。
        /// </summary>
        public string GroupId { get; set; } = string.Empty;
    }

    /// <summary>
    /// 多账户条件单单账户结果。
    /// </summary>
    public sealed class MultiCondiAccountResult
    {
        /// <summary>
        /// 结果对应账户。
        /// </summary>
        public BrokerAccount? Account { get; set; }

        /// <summary>
        /// 是否因过滤条件而跳过。
        /// </summary>
        public bool Skipped { get; set; }

        /// <summary>
        /// 柜台或参数校验错误码。
        /// </summary>
        public int ErrorNo { get; set; }

        /// <summary>
        /// 返回或本地校验消息。
        /// </summary>
        public string ErrorMsg { get; set; } = string.Empty;

        /// <summary>
        /// 返回的条件单编号。
        /// </summary>
        public string OrderNo { get; set; } = string.Empty;

        /// <summary>
        /// 当前账户若已下单成功，则为 `true`。
        /// </summary>
        public bool Succeeded => ErrorNo == 0 && !Skipped;
    }

    /// <summary>
    /// 多账户条件单下单结果。
    /// </summary>
    public sealed class MultiCondiOrderResult
    {
        /// <summary>
        /// 成功账户数。
        /// </summary>
        public int SucceededCount { get; set; }

        /// <summary>
        /// 被过滤账户数。
        /// </summary>
        public int SkippedCount { get; set; }

        /// <summary>
        /// 组级父委托编号。
        /// </summary>
        public string ParentOrderId { get; set; } = string.Empty;

        /// <summary>
        /// 逐账户结果。
        /// </summary>
        public List<MultiCondiAccountResult> Results { get; set; } = new List<MultiCondiAccountResult>();

        /// <summary>
        /// 下单失败的账户结果。
        /// </summary>
        public List<MultiCondiAccountResult> Failures { get; set; } = new List<MultiCondiAccountResult>();

        /// <summary>
        /// 下单失败账户数。
        /// </summary>
        public int FailedCount => Failures.Count;

        /// <summary>
        /// 若全部账户均下单成功，则为 `true`。
        /// </summary>
        public bool AllSucceeded => Results.Count > 0 && Failures.Count == 0;
    }
}
