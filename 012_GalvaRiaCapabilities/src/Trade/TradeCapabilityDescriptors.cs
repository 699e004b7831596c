/*
 * Declares the metadata for the read-only trade and account capabilities. Each descriptor supplies
 * a stable identifier, a display name, the "trade" category, a read-only risk level, a
 * description, example prompts, a JSON Schema string for the output and account data sensitivity.
 * The orders and transactions schemas are built by concatenation, embedding a shared paging schema
 * under their collection property. The capability classes read these static properties as their
 * Descriptor, so changing an identifier or schema here changes what callers see for that
 * capability.
 */
using GalvaRia.Interface.Capabilities;

namespace GalvaRia.Capabilities.Trade;

internal static class TradeCapabilityDescriptors
{
    /// <summary>
    /// A JSON Schema fragment for paged results. totalCount, page, pageSize and nextPage may be
    /// null, while returnedCount and truncated are always typed. It has no outer braces of its own
    /// beyond the object, so it can be placed directly after "collection": in the schemas below.
    /// </summary>
    private const string PagedCollectionSchema = "{\"type\":\"object\",\"properties\":{\"totalCount\":{\"type\":[\"integer\",\"null\"]},\"returnedCount\":{\"type\":\"integer\"},\"truncated\":{\"type\":\"boolean\"},\"continuation\":{\"type\":\"array\",\"items\":{\"type\":\"string\"}},\"page\":{\"type\":[\"integer\",\"null\"]},\"pageSize\":{\"type\":[\"integer\",\"null\"]},\"nextPage\":{\"type\":[\"integer\",\"null\"]}}}";
    public static CapabilityDescriptor GetAssetSummary { get; } = new(
        "portfolio_get_asset_summary",
        "读取资金摘要",
        "trade",
        CapabilityRisk.ReadOnly,
        false,
        "读取当前或指定交易账户的权益、余额、可用资金和保证金等只读摘要；不下单、不修改账户。",
        ["看一下当前账户资金", "还有多少可用资金"],
        "{\"type\":\"object\",\"properties\":{\"currentBalance\":{\"type\":\"number\"},\"available\":{\"type\":\"number\"}}}",
        false,
        DataSensitivity: CapabilityDataSensitivity.Account);
    public static CapabilityDescriptor GetPositionSummary { get; } = new(
        "portfolio_get_position_summary",
        "读取持仓摘要",
        "trade",
        CapabilityRisk.ReadOnly,
        false,
        "读取当前或指定交易账户的持仓摘要，可按合约过滤；适用于持仓数量和方向查询，不负责实时行情、盈亏预测或平仓。",
        ["看一下当前持仓", "我现在持有哪些铁矿仓位"],
        "{\"type\":\"object\",\"properties\":{\"totalPosition\":{\"type\":\"integer\"},\"items\":{\"type\":\"array\"}}}",
        false,
        DataSensitivity: CapabilityDataSensitivity.Account);
    /// <summary>
    /// The description tells callers to follow collection.nextPage, which is the nullable nextPage
    /// field of the shared paging schema.
    /// </summary>
    public static CapabilityDescriptor GetOrders { get; } = new(
        "account_get_orders",
        "读取委托列表",
        "trade",
        CapabilityRisk.ReadOnly,
        false,
        "分页读取当前或指定交易账户的委托列表和状态；使用 collection.nextPage 续读完整过滤结果。适用于查询未成交、已撤或历史委托，不提供撤单或改单能力。",
        ["今天有哪些未成交委托", "查看 PVC 的委托状态"],
        "{\"type\":\"object\",\"properties\":{\"totalCount\":{\"type\":\"integer\"},\"openCount\":{\"type\":\"integer\"},\"collection\":" + PagedCollectionSchema + ",\"items\":{\"type\":\"array\"}}}",
        false,
        DataSensitivity: CapabilityDataSensitivity.Account);
    public static CapabilityDescriptor GetTransactions { get; } = new(
        "account_get_transactions",
        "读取成交列表",
        "trade",
        CapabilityRisk.ReadOnly,
        false,
        "分页读取当前或指定交易账户的成交记录和完整成交汇总；使用 collection.nextPage 续读明细。适用于查询已成交数量与价格，不负责下单、撤单或盈亏归因。",
        ["今天成交了哪些", "查看今天铁矿的成交记录"],
        "{\"type\":\"object\",\"properties\":{\"totalCount\":{\"type\":\"integer\"},\"totalVolume\":{\"type\":\"integer\"},\"collection\":" + PagedCollectionSchema + ",\"items\":{\"type\":\"array\"}}}",
        false,
        DataSensitivity: CapabilityDataSensitivity.Account);
    /// <summary>
    /// The only descriptor here that passes true in the second-to-last positional argument; its
    /// output schema reports a validity flag and an estimated margin.
    /// </summary>
    public static CapabilityDescriptor ValidateOrder { get; } = new(
        "order_check_validate",
        "校验订单草稿",
        "trade",
        CapabilityRisk.ReadOnly,
        false,
        "校验订单草稿的合约、方向、数量、价格、资金和保证金条件；只返回校验结果，不提交真实或模拟委托。",
        ["买一手螺纹需要多少保证金", "检查这笔期货订单是否可提交"],
        "{\"type\":\"object\",\"properties\":{\"valid\":{\"type\":\"boolean\"},\"estimatedMargin\":{\"type\":\"number\"}}}",
        true,
        DataSensitivity: CapabilityDataSensitivity.Account);
}
