/*
 * Settings for the DIY arbitrage window, with their defaults. Confirmations, LinkCode and
 * AutoOpenClose are on, and both order types are Limit. Following is at most 10 times over 3
 * seconds by 1 tick. InitiativeRiskAttach is off with WaitForCancelSeconds 30, and
 * UnInitiativeRiskAttach has type None. DiyArbiWinConfigModel stores the window size and column
 * star widths.
 */
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.DiyArbitrage
{
    public class DiyArbitrageSettingConfig
    {
        //下单是否需要确认
        public bool OrderConfirm { get; set; } = true;
        //双击行情报价是否需要确认
        public bool DoubleClickConfirm { get; set; } = true;
        //窗口间关联合约
        public bool LinkCode { get; set; } = true;
        //下单是否自动关联平开仓
        public bool AutoOpenClose { get; set; } = true;
        //最佳报价下单方式
        public OrderType DefaultTriggerOrderType { get; set; } = OrderType.Limit;
        //清仓下单方式
        public OrderType CleanOrderType { get; set; } = OrderType.Limit;
        //是否独立弹出报单窗口
        public bool OrderWidgetShowIndependently { get; set; } = false;   
        //每腿跟踪的最大次数
        public int MaxFollowCount { get; set; } = 10;
        //跟随时间
        public int KeepFollowSeconds { get; set; } = 3;
        //跟随tick数
        public int FollowTickAmount { get; set; } = 1;
        //主动风险附加
        public InitiativeLegRiskAttach InitiativeRiskAttach { get; set; } = new InitiativeLegRiskAttach()
        {
            IsOpen = false,
            WaitForCancelSeconds = 30
        };
        //被动风险附加
        public UnInitiativeLegRiskAttach UnInitiativeRiskAttach { get; set; } = new UnInitiativeLegRiskAttach()
        {
            OrderNotFilledSeconds = 0,
            TickOffset = 0,
            RiskAttachType = UnInitiativeLegRiskAttachType.None
        };

        /// <summary>
        /// Empty by default.
        /// </summary>
        public List<ContractTickOffset> TickOffsetList { get; set; } = new List<ContractTickOffset>();
    }

    public class DiyArbiWinConfigModel
    {
        public double Height { get; set; }
        public double Width { get; set; }
        public List<double>? ColumnWidthStar { get; set; }
    }
}
