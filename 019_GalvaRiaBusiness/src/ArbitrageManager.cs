/*
 * Holds a multi-leg arbitrage contract and the order arguments for each of its legs.
 * InitSendOrderList parses Detail with DiyArbitrageParseInfo and builds one leg for each distinct
 * security, taking side and quantity from its ratio. CopyTradeArgs copies trade settings and legs
 * from another contract. GetOrderedList returns the legs that will be placed, with the initiative
 * leg first. Equality and hashing look only at Code, so two contracts with the same Code but
 * different names count as equal. ArbitrageContractComparer sorts by SortOrder descending, then by
 * CreateTime ascending.
 */
using System.Globalization;
using GalvaRia.Model;
using GalvaRia.ServiceBase.SecurityData;

namespace GalvaRia.Business
{
    /// <summary>
    /// Input form for the trade settings of a contract; its properties match the trade-setting
    /// properties of ArbitrageContract and use the same defaults.
    /// </summary>
    public class AddArbitrageContractArg
    {
        public string PrefixExpression { get; set; }
        public string Name { get; set; }
        public uint Digits { get; set; }
        public ArbitrageTradeStrategy Strategy { get; set; }
        public DiyLeg InitiativeLeg { get; set; }
        public OrderType AllOrderType { get; set; } = OrderType.Market;
        public OrderType InitiativeOrderType { get; set; } = OrderType.Market;
        public InitiativeFollowType InitiativeFollowType { get; set; }
        public UnInitiativeFollowType UnInitiativeFollowType { get; set; }
        public int FollowTickAmount { get; set; } = 1;
        public int FollowCount { get; set; } = 10;
        public bool IsRiskManagementOpen { get; set; } = false;
        public List<DiyArbitrageLegArg> SendOrderArgList { get; set; }
    }
    public class ArbitrageContract
    {

        public string Name { get; set; }
        public string Code { get; set; }//由多条腿组成 例如 AGG0.SFE$1|AUG0.SFE$-1
        /// <summary>
        /// The leg expression that InitSendOrderList parses; a null or empty Detail also makes
        /// IsBad return true.
        /// </summary>
        public string Detail { get; set; }
        public string CreateTime { get; set; }
        public int SortOrder { get; set; }
        /// <summary>
        /// 价格预估的精度，比如合约A 0.02，合约B0.05，exp为0.01，则多腿套作精度为0.001
        /// </summary>
        public uint Digits { get; set; }
        /// <summary>
        /// 策略模式
        /// </summary>
        public ArbitrageTradeStrategy TradeStrategy { get; set; }

        /// <summary>
        /// 主动腿
        /// </summary>
        public DiyLeg InitiativeLeg { get; set; }
        /// <summary>
        /// 被动腿价格类型
        /// </summary>
        public OrderType AllOrderType { get; set; } = OrderType.Market;

        /// <summary>
        /// 主动腿价格类型
        /// </summary>
        public OrderType InitiativeOrderType { get; set; } = OrderType.Market;

        public InitiativeFollowType InitiativeFollowType { get; set; }
        public UnInitiativeFollowType UnInitiativeFollowType { get; set; }
        /// <summary>
        /// 跟随跳动点位
        /// </summary>
        public int FollowTickAmount { get; set; } = 1;
        /// <summary>
        /// 跟随次数
        /// </summary>
        public int FollowCount { get; set; } = 10;
        /// <summary>
        /// 是否开启风控
        /// </summary>
        public bool IsRiskManagementOpen { get; set; } = false;

        public List<DiyArbitrageLegArg> SendOrderArgList { get; set; }
        /// <summary>
        /// Does nothing when Detail is null or empty, so any existing leg list is kept. Otherwise
        /// it forces the strategy to Concurrent and the passive order type to Market, then rebuilds
        /// SendOrderArgList from scratch, discarding earlier legs.
        /// </summary>
        public void InitSendOrderList()
        {
            if (!string.IsNullOrEmpty(this.Detail))
            {
                this.TradeStrategy = ArbitrageTradeStrategy.Concurrent;
                this.AllOrderType = OrderType.Market;
                SendOrderArgList = [];
                DiyArbitrage.DiyArbitrageParseInfo diy = new DiyArbitrage.DiyArbitrageParseInfo(this.Detail);
                List<Security> distinctSecurities = diy.GetDistinctSecurities();
                // Ratio per security; the side comes from its sign and the quantity from its
                // absolute value. A ratio of 2 gives Buy 2, -1 gives Sell 1, and 0 gives Sell 0
                // because only values above zero count as Buy.
                Dictionary<Security, int> pbDic = diy.GetPeibiDic();
                for (int i = 0; i < distinctSecurities.Count; i++)
                {
                    Security security = distinctSecurities[i];
                    DiyArbitrageLegArg arg = new DiyArbitrageLegArg
                    {
                        Leg = new DiyLeg(security.Market.ToString(), security.Code.ToString()),
                        OrderSide = pbDic[security] > 0 ? OrderSide.Buy : OrderSide.Sell,
                        Quantity = Math.Abs(pbDic[security]),
                        //目前只管了投保，还有大量订单参数透传后台，前置优先取前台传的参数，所以这里全部传投机
                        HedgeFlag = HedgeFlag.Speculation,
                        OrderCommand = OrderCommand.Open,
                        IsCalculate = SecurityHelper.IsNeedFilterSecurity(security),
                        IsInitiative = false
                    };
                    this.SendOrderArgList.Add(arg);
                }

            }
        }

        /// <summary>
        /// 复制到当前合约
        /// </summary>
        /// <param name="srcContract"></param>
        public void CopyTradeArgs(ArbitrageContract srcContract)
        {
            // A null source leaves this contract unchanged.
            if (srcContract == null)
            {
                return;
            }
            this.TradeStrategy = srcContract.TradeStrategy;
            this.AllOrderType = srcContract.AllOrderType;
            if (srcContract.InitiativeLeg != null)
            {
                // Makes a new DiyLeg so the two contracts don't share one leg object; DisplayStr
                // is not copied, and a null source leg keeps this contract's own InitiativeLeg.
                this.InitiativeLeg = new DiyLeg()
                {
                    MarketStr = srcContract.InitiativeLeg.MarketStr,
                    CodeStr = srcContract.InitiativeLeg.CodeStr
                };
            }
            this.InitiativeOrderType = srcContract.InitiativeOrderType;
            this.InitiativeFollowType = srcContract.InitiativeFollowType;
            this.UnInitiativeFollowType = srcContract.UnInitiativeFollowType;
            this.IsRiskManagementOpen = srcContract.IsRiskManagementOpen;
            this.FollowTickAmount = srcContract.FollowTickAmount;
            this.FollowCount = srcContract.FollowCount;
            // A null or empty source list returns early and keeps this contract's own
            // SendOrderArgList instead of clearing it.
            if (srcContract.SendOrderArgList == null || !srcContract.SendOrderArgList.Any())
            {
                return;
            }
            this.SendOrderArgList = [];
            //复制每一条腿的内容
            foreach (var srcLeg in srcContract.SendOrderArgList)
            {
                // Null entries and entries without a Leg are skipped, so the copy can hold fewer
                // legs than the source.
                if (srcLeg?.Leg == null)
                {
                    continue;
                }
                DiyArbitrageLegArg newLeg = new DiyArbitrageLegArg()
                {
                    Leg = new DiyLeg(srcLeg.Leg.MarketStr, srcLeg.Leg.CodeStr),
                    OrderSide = srcLeg.OrderSide,
                    Quantity = srcLeg.Quantity,
                    HedgeFlag = srcLeg.HedgeFlag,
                    OrderCommand = srcLeg.OrderCommand,
                    IsCalculate = srcLeg.IsCalculate,
                    IsInitiative = srcLeg.IsInitiative,
                };
                this.SendOrderArgList.Add(newLeg);
            }
        }

        /// <summary>
        /// Drops the legs marked IsCalculate, then sorts so the legs with IsInitiative true come
        /// first. The sort is stable, so the other legs keep their order. A null list gives a new
        /// empty list.
        /// </summary>
        public List<DiyArbitrageLegArg> GetOrderedList()
        {
            if (this.SendOrderArgList != null)
            {
                var arr = this.SendOrderArgList.FindAll(r => !r.IsCalculate);
                var arr2 = arr.OrderByDescending(r => r.IsInitiative);
                return arr2.ToList();
            }
            else
            {
                return new List<DiyArbitrageLegArg>();
            }
        }

        /// <summary>
        /// True when any of Name, Code or Detail is null or empty.
        /// </summary>
        public bool IsBad()
        {
            return string.IsNullOrEmpty(this.Name) || string.IsNullOrEmpty(this.Code) || string.IsNullOrEmpty(this.Detail);
        }


        #region 等于
        /// <summary>
        /// Only Code is compared, so two contracts whose Code is null also count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            var src = obj as ArbitrageContract;
            if (src == null)
            {
                return false;
            }
            return this.Code == src.Code;
        }
        public override int GetHashCode()
        {
            return this.Code?.GetHashCode() ?? 0;
        }
        /// <summary>
        /// Applies the same rule as Equals on Code; the reference check makes two nulls equal, and
        /// a single null is never equal.
        /// </summary>
        public static bool operator ==(ArbitrageContract lhs, ArbitrageContract rhs)
        {
            if (ReferenceEquals(lhs, rhs)) return true;
            if (lhs is null || rhs is null) return false;
            return lhs.Code == rhs.Code;
        }
        public static bool operator !=(ArbitrageContract lhs, ArbitrageContract rhs)
        {
            return !(lhs == rhs);
        }
        #endregion
    }
    public class ArbitrageContractComparer : IComparer<ArbitrageContract>
    {
        /// <summary>
        /// A null on either side counts as equal. Comparing y to x gives descending SortOrder: x=5
        /// and y=2 gives 2.CompareTo(5) = -1, so x comes first.
        /// </summary>
        public int Compare(ArbitrageContract x, ArbitrageContract y)
        {
            if (x == null || y == null)
            {
                return 0;
            }
            // 排序逻辑
            int sortOrderCompare = y.SortOrder.CompareTo(x.SortOrder);
            if (sortOrderCompare != 0)
            {
                return sortOrderCompare; //如果SortOrder大的排在list的前面
            }
            // When the SortOrder values tie and either CreateTime is missing, the two count as
            // equal.
            if (string.IsNullOrEmpty(x.CreateTime) || string.IsNullOrEmpty(y.CreateTime))
            {
                return 0;
            }

            DateTime xDateTime;
            DateTime yDateTime;
            // An x that does not parse returns -1 before y is checked; a parsed x with an unparsed
            // y returns 1. In both cases the entry with the bad time sorts first.
            if (!DateTime.TryParseExact(x.CreateTime, "yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture, DateTimeStyles.None, out xDateTime))
            {
                return -1;
            }
            if (!DateTime.TryParseExact(y.CreateTime, "yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture, DateTimeStyles.None, out yDateTime))
            {
                return 1;
            }
            // Parsed times compare ascending, so the contract created earlier comes first.
            return DateTime.Compare(xDateTime, yDateTime);
        }
    }
}
