/*
 * Exposes six trade capabilities as thin adapters. Each ExecuteAsync forwards its request and
 * cancellation token unchanged to a port and returns that port's CapabilityResult as-is, ignoring
 * the execution context. Five of them read through ITradeReadPort, and the simulated order goes
 * through ITradeSimulationPort, so balances, validation and order state are all produced behind
 * those ports. TradeCapabilityDescriptors holds one shared static descriptor per capability. That
 * descriptor fixes the public capability name, the common "trade" namespace, the risk level and a
 * minimal output schema.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Capabilities.Trade;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Capabilities.Trade
{
    /// <summary>
    /// 查询交易账户资金摘要。此能力<c>RequiresClientRuntime = false</c>，纯服务器安装也可调用。
    /// </summary>
    public sealed class GetAssetSummaryCapability : ClientCapabilityBase<GetAssetSummaryCapabilityRequest>
    {
        /// <summary>
        /// Only dependency; the capability keeps no state of its own.
        /// </summary>
        private readonly ITradeReadPort _tradeReadPort;

        /// <summary>
        /// Points at the shared static descriptor instead of building one, so every instance
        /// reports the same metadata object.
        /// </summary>
        public override CapabilityDescriptor Descriptor { get; } = TradeCapabilityDescriptors.GetAssetSummary;

        public GetAssetSummaryCapability(ITradeReadPort tradeReadPort)
        {
            _tradeReadPort = tradeReadPort;
        }

        public override Task<CapabilityResult> ExecuteAsync(
            GetAssetSummaryCapabilityRequest request,
            CapabilityExecutionContext context,
            CancellationToken cancellationToken = default)
        {
            // The request passes through without checks here, so account selection and any
            // validation happen in the port.
            return _tradeReadPort.GetAssetSummaryAsync(request, cancellationToken);
        }
    }

    /// <summary>查询交易账户持仓摘要。</summary>
    public sealed class GetPositionSummaryCapability : ClientCapabilityBase<GetPositionSummaryCapabilityRequest>
    {
        /// <summary>
        /// Same read port that the asset summary capability uses.
        /// </summary>
        private readonly ITradeReadPort _tradeReadPort;

        public override CapabilityDescriptor Descriptor { get; } = TradeCapabilityDescriptors.GetPositionSummary;

        public GetPositionSummaryCapability(ITradeReadPort tradeReadPort)
        {
            _tradeReadPort = tradeReadPort;
        }

        public override Task<CapabilityResult> ExecuteAsync(
            GetPositionSummaryCapabilityRequest request,
            CapabilityExecutionContext context,
            CancellationToken cancellationToken = default)
        {
            // The contract filtering promised by the descriptor is left to the port, which
            // receives the request unchanged.
            return _tradeReadPort.GetPositionSummaryAsync(request, cancellationToken);
        }
    }

    /// <summary>查询交易账户委托列表。</summary>
    public sealed class GetOrdersCapability : ClientCapabilityBase<GetOrdersCapabilityRequest>
    {
        private readonly ITradeReadPort _tradeReadPort;

        public override CapabilityDescriptor Descriptor { get; } = TradeCapabilityDescriptors.GetOrders;

        public GetOrdersCapability(ITradeReadPort tradeReadPort)
        {
            _tradeReadPort = tradeReadPort;
        }

        public override Task<CapabilityResult> ExecuteAsync(
            GetOrdersCapabilityRequest request,
            CapabilityExecutionContext context,
            CancellationToken cancellationToken = default)
        {
            // Order status and the open-count figure come straight from the port's result.
            return _tradeReadPort.GetOrdersAsync(request, cancellationToken);
        }
    }

    /// <summary>查询交易账户成交列表。</summary>
    public sealed class GetTransactionsCapability : ClientCapabilityBase<GetTransactionsCapabilityRequest>
    {
        private readonly ITradeReadPort _tradeReadPort;

        public override CapabilityDescriptor Descriptor { get; } = TradeCapabilityDescriptors.GetTransactions;

        public GetTransactionsCapability(ITradeReadPort tradeReadPort)
        {
            _tradeReadPort = tradeReadPort;
        }

        public override Task<CapabilityResult> ExecuteAsync(
            GetTransactionsCapabilityRequest request,
            CapabilityExecutionContext context,
            CancellationToken cancellationToken = default)
        {
            // ExecuteAsync is not an async method, so an exception thrown synchronously by the
            // port propagates straight out of this call instead of through the returned task.
            return _tradeReadPort.GetTransactionsAsync(request, cancellationToken);
        }
    }

    /// <summary>
    /// 校验订单草稿（合约有效、方向/数量/价格合法、资金充足、保证金覆盖）。
    /// 此能力<c>RequiresClientRuntime = false</c>，纯服务器安装也可调用。
    /// </summary>
    public sealed class ValidateOrderCapability : ClientCapabilityBase<ValidateOrderCapabilityRequest>
    {
        /// <summary>
        /// Uses the read port even though the check covers funds and margin, so validation never
        /// touches the simulation port.
        /// </summary>
        private readonly ITradeReadPort _tradeReadPort;

        public override CapabilityDescriptor Descriptor { get; } = TradeCapabilityDescriptors.ValidateOrder;

        public ValidateOrderCapability(ITradeReadPort tradeReadPort)
        {
            _tradeReadPort = tradeReadPort;
        }

        public override Task<CapabilityResult> ExecuteAsync(
            ValidateOrderCapabilityRequest request,
            CapabilityExecutionContext context,
            CancellationToken cancellationToken = default)
        {
            // Returns only the port's verdict and submits nothing.
            return _tradeReadPort.ValidateOrderAsync(request, cancellationToken);
        }
    }

    /// <summary>
    /// 在本地客户端内部提交模拟订单（非交易所委托），通过 <c>ITradeSimulationPort</c> 完成。
    /// </summary>
    public sealed class PlaceSimulatedOrderCapability : ClientCapabilityBase<PlaceSimulatedOrderCapabilityRequest>
    {
        /// <summary>
        /// The only dependency in this file that is not the read port, backing the one capability
        /// here that places an order.
        /// </summary>
        private readonly ITradeSimulationPort _tradeSimulationPort;

        public override CapabilityDescriptor Descriptor { get; } = TradeCapabilityDescriptors.PlaceSimulatedOrder;

        public PlaceSimulatedOrderCapability(ITradeSimulationPort tradeSimulationPort)
        {
            _tradeSimulationPort = tradeSimulationPort;
        }

        public override Task<CapabilityResult> ExecuteAsync(
            PlaceSimulatedOrderCapabilityRequest request,
            CapabilityExecutionContext context,
            CancellationToken cancellationToken = default)
        {
            // This method adds no check of its own before calling the port.
            return _tradeSimulationPort.PlaceSimulatedOrderAsync(request, cancellationToken);
        }
    }

    /// <summary>
    /// Trade/order-check 类能力声明汇集。除本地模拟下单外，所有能力均为 <c>RequiresClientRuntime = false</c>。
    /// </summary>
    internal static class TradeCapabilityDescriptors
    {
        /// <summary>
        /// Capability names use four different prefixes (portfolio., account., order-check.,
        /// trade.) while namespaceName is "trade" for all six entries. Grouping by namespace and
        /// grouping by name prefix therefore give different results.
        /// </summary>
        public static CapabilityDescriptor GetAssetSummary { get; } = new CapabilityDescriptor(
            capabilityName: "portfolio.get-asset-summary",
            displayName: "读取资金摘要",
            namespaceName: "trade",
            risk: CapabilityRisk.ReadOnly,
            requiresClientRuntime: false,
            description: "读取当前或指定交易账户的权益、余额、可用资金和保证金等只读摘要；"
                       + "不下单、不修改账户。",
            examples: new[]
            {
                "看一下当前账户资金",
                "还有多少可用资金"
            },
            outputSchemaJson: "{\"type\":\"object\",\"properties\":{\"currentBalance\":{\"type\":\"number\"},\"available\":{\"type\":\"number\"}}}");

        /// <summary>
        /// Each outputSchemaJson names only a couple of headline properties, here totalPosition and
        /// items, rather than the full result shape.
        /// </summary>
        public static CapabilityDescriptor GetPositionSummary { get; } = new CapabilityDescriptor(
            capabilityName: "portfolio.get-position-summary",
            displayName: "读取持仓摘要",
            namespaceName: "trade",
            risk: CapabilityRisk.ReadOnly,
            requiresClientRuntime: false,
            description: "读取当前或指定交易账户的持仓摘要，可按合约过滤；适用于持仓数量和方向查询，"
                       + "不负责实时行情、盈亏预测或平仓。",
            examples: new[]
            {
                "看一下当前持仓",
                "我现在持有哪些铁矿仓位"
            },
            outputSchemaJson: "{\"type\":\"object\",\"properties\":{\"totalPosition\":{\"type\":\"integer\"},\"items\":{\"type\":\"array\"}}}");

        public static CapabilityDescriptor GetOrders { get; } = new CapabilityDescriptor(
            capabilityName: "account.get-orders",
            displayName: "读取委托列表",
            namespaceName: "trade",
            risk: CapabilityRisk.ReadOnly,
            requiresClientRuntime: false,
            description: "读取当前或指定交易账户的委托列表和状态；适用于查询未成交、已撤或历史委托，"
                       + "不提供撤单或改单能力。",
            examples: new[]
            {
                "今天有哪些未成交委托",
                "查看 PVC 的委托状态"
            },
            outputSchemaJson: "{\"type\":\"object\",\"properties\":{\"openCount\":{\"type\":\"integer\"},\"items\":{\"type\":\"array\"}}}");

        public static CapabilityDescriptor GetTransactions { get; } = new CapabilityDescriptor(
            capabilityName: "account.get-transactions",
            displayName: "读取成交列表",
            namespaceName: "trade",
            risk: CapabilityRisk.ReadOnly,
            requiresClientRuntime: false,
            description: "读取当前或指定交易账户的成交记录和成交汇总；适用于查询已成交数量与价格，"
                       + "不负责下单、撤单或盈亏归因。",
            examples: new[]
            {
                "今天成交了哪些",
                "查看今天铁矿的成交记录"
            },
            outputSchemaJson: "{\"type\":\"object\",\"properties\":{\"totalVolume\":{\"type\":\"integer\"},\"items\":{\"type\":\"array\"}}}");

        /// <summary>
        /// Marked ReadOnly and runnable without the client runtime like the four query descriptors,
        /// since it only returns a check result.
        /// </summary>
        public static CapabilityDescriptor ValidateOrder { get; } = new CapabilityDescriptor(
            capabilityName: "order-check.validate",
            displayName: "校验订单草稿",
            namespaceName: "trade",
            risk: CapabilityRisk.ReadOnly,
            requiresClientRuntime: false,
            description: "校验订单草稿的合约、方向、数量、价格、资金和保证金条件；"
                       + "只返回校验结果，不提交真实或模拟委托。",
            examples: new[]
            {
                "买一手螺纹需要多少保证金",
                "检查这笔期货订单是否可提交"
            },
            outputSchemaJson: "{\"type\":\"object\",\"properties\":{\"valid\":{\"type\":\"boolean\"},\"estimatedMargin\":{\"type\":\"number\"}}}");

        /// <summary>
        /// The only entry with Submitting risk and requiresClientRuntime set to true. Its
        /// description tells callers to keep it off the agent-facing surface and out of real order
        /// handling.
        /// </summary>
        public static CapabilityDescriptor PlaceSimulatedOrder { get; } = new CapabilityDescriptor(
            capabilityName: "trade.place-simulated-order",
            displayName: "本地模拟下单",
            namespaceName: "trade",
            risk: CapabilityRisk.Submitting,
            requiresClientRuntime: true,
            description: "内部保留的本地模拟订单能力，不发送交易所；当前 CallaTro Agent 暴露面禁止调用，"
                       + "只能通过客户端内部受控流程使用。不要将其当作真实下单、撤单或平仓工具。",
            examples: new[]
            {
                "模拟买一手螺纹"
            },
            outputSchemaJson: "{\"type\":\"object\",\"properties\":{\"status\":{\"type\":\"string\"},\"simulatedOrderId\":{\"type\":\"string\"},\"estimatedMargin\":{\"type\":\"number\"}}}");
    }
}
