using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.Trade.Abstractions;

namespace GalvaRia.Interface.Trade
{
    /// <summary>
    /// 止盈止损单对象
    /// </summary>
    public sealed class StopOrderInfo
    {
        /// <summary>
        /// 所属账户。
        /// </summary>
        public BrokerAccount? Account { get; set; }

        /// <summary>止盈止损单编号</summary>
        public string StopId { get; set; } = string.Empty;

        /// <summary>商品代码</summary>
        public string Symbol { get; set; } = string.Empty;

        /// <summary>交易所代码</summary>
        public string ExchangeId { get; set; } = string.Empty;

        /// <summary>条件单类型（止盈 / 止损 / 追踪止损 / 多笔止损）</summary>
        public StopType StopType { get; set; }

        /// <summary>触发价格类型</summary>
        public TriggerPriceType TriggerPriceType { get; set; }

        /// <summary>触发价</summary>
        public double TriggerPrice { get; set; }

        /// <summary>追踪止损单位</summary>
        public double DynamicTrackUnit { get; set; }

        /// <summary>超价类型</summary>
        public SlidePriceType SlidePriceType { get; set; } = SlidePriceType.GALVARIA_SLIDE_NONE;

        /// <summary>超价值</summary>
        public double SlideValue { get; set; }

        /// <summary>止盈止损盈亏平衡点基准价</summary>
        public LimitStopBasePrice BasePrice { get; set; }

        /// <summary>止盈止损盈亏平衡点价差</summary>
        public double PriceDifference { get; set; }

        /// <summary>买卖方向</summary>
        public OrderSide Side { get; set; }

        /// <summary>开平标志</summary>
        public Offset Offset { get; set; }

        /// <summary>新单价格类型（限价 / 市价）</summary>
        public OrderType OrderType { get; set; }

        /// <summary>新单价格</summary>
        public double OrderPrice { get; set; }

        /// <summary>委托数量</summary>
        public int Volume { get; set; }

        /// <summary>有效期天数</summary>
        public int ValidDays { get; set; }

        /// <summary>原始条件描述字符串</summary>
        public string RawCondition { get; set; } = string.Empty;

        /// <summary>条件单等待状态</summary>
        public ConditionStatus Status { get; set; }

        /// <summary>止盈止损单所属的页签列表</summary>
        public ConditionListCategory Category { get; set; }

        /// <summary>提示信息</summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>本次订单发送失败的标识（true 表示此单已发送至柜台但委托失败）</summary>
        public bool OrderFailed { get; set; }

        /// <summary>创建时间（格式：HH:mm:ss）</summary>
        public string CreateTime { get; set; } = string.Empty;

        /// <summary>修改时间（格式：HH:mm:ss）</summary>
        public string ModifyTime { get; set; } = string.Empty;

        /// <summary>触发时间（格式：HH:mm:ss）</summary>
        public string TriggerTime { get; set; } = string.Empty;

        ///<summary>到期日</summary>
        public string ExpireDate { get; set; } = string.Empty;


        /// <summary>
        /// 创建当前止盈止损单详情的浅复制副本。
        /// 账户等引用类型字段与原对象共享同一实例。
        /// </summary>
        /// <returns>与当前对象字段值相等的详情副本。</returns>
        public StopOrderInfo Clone() => (StopOrderInfo)MemberwiseClone();
    }

    /// <summary>
    /// 设置止盈止损条件单的命令对象。
    /// </summary>
    public sealed class StopOrderCommand
    {
        /// <summary>所属账户</summary>
        public BrokerAccount? Account { get; set; }

        /// <summary>条件类型</summary>
        public StopType StopType { get; set; }

        /// <summary>触发价</summary>
        public double TriggerPrice { get; set; }

        /// <summary>追踪止损单位</summary>
        public double DynamicTrackUnit { get; set; }

        /// <summary>触发价格类型</summary>
        public TriggerPriceType TriggerPriceType { get; set; }

        /// <summary>止盈止损盈亏平衡点基准价</summary>
        public LimitStopBasePrice BasePrice { get; set; }

        /// <summary>止盈止损盈亏平衡点价差</summary>
        public double PriceDifference { get; set; }

        /// <summary>买卖方向</summary>
        public OrderSide Side { get; set; }

        /// <summary>开平标志（开 / 平 / 今平 / 昨平）</summary>
        public Offset Offset { get; set; }

        /// <summary>新单价格类型（限价 / 市价）</summary>
        public OrderType OrderType { get; set; } = OrderType.Limit;

        /// <summary>新单价格</summary>
        public double OrderPrice { get; set; }

        /// <summary>委托数量</summary>
        public int Volume { get; set; }

        /// <summary>超价类型</summary>
        public SlidePriceType SlidePriceType { get; set; } = SlidePriceType.GALVARIA_SLIDE_NONE;

        /// <summary>超价值</summary>
        public double SlideValue { get; set; }

        /// <summary>有效期天数</summary>
        public int ValidDays { get; set; }

        /// <summary>期货为 false，期权为 true</summary>
        public bool IsOption { get; set; }

        /// <summary>被设止盈止损的商品代码</summary>
        public string Symbol { get; set; } = string.Empty;

        /// <summary>被设止盈止损的商品所属交易所代码</summary>
        public string ExchangeId { get; set; } = string.Empty;
    }
}
