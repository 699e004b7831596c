/*
 * Holds the editable settings of a user-defined arbitrage contract for binding in the UI:
 * strategy, order types, follow rules, and one DiyArbitrageSendOrderArgVM row per security in the
 * formula. LoadData fills the view model from a stored contract. UpdateData rebuilds the rows and
 * legs from a freshly parsed formula. GetAddArbitrageContractArg turns the current state back into
 * a request argument. These methods share LegDic, SendOrderArgList and InitiativeLeg, and each row
 * keeps a reference back to this object. Securities that SecurityHelper.IsNeedFilterSecurity flags
 * get a row but are never added as legs.
 */
using GalvaRia.Business.DiyArbitrage;
using GalvaRia.Business.Mvvm;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Util;
using System.Collections.ObjectModel;

namespace GalvaRia.Business;

public class DiyArbitrageContractVM : NotifyPropertyChanged
{
    private string _name = "";

    public string Name
    {
        get { return _name; }
        set { OnPropertyChanged(value, ref _name); }
    }

    /// <summary>
    /// Options for the strategy picker, keyed by enum value with its description as the label;
    /// SelectedStrategy decides which settings GetAddArbitrageContractArg copies into the request.
    /// </summary>
    public Dictionary<ArbitrageTradeStrategy, string> ArbitrageStrategyDic { get; set; } =  new()
    {
        [ArbitrageTradeStrategy.Concurrent] =ArbitrageTradeStrategy.Concurrent.GetEnumDescription(),
        [ArbitrageTradeStrategy.Initiative] =ArbitrageTradeStrategy.Initiative.GetEnumDescription()
    };

    private ArbitrageTradeStrategy _selectedStrategy;
    public ArbitrageTradeStrategy SelectedStrategy
    {
        get { return _selectedStrategy; }
        set { OnPropertyChanged(value, ref _selectedStrategy); }
    }

    /// <summary>
    /// Choices offered for FollowTickAmount; the FollowTickAmount setter itself does not restrict
    /// the value to these numbers.
    /// </summary>
    private List<int> _tickAmountList = [1, 2, 3, 4, 5];
    public List<int> TickAmountList
    {
        get { return _tickAmountList; }
        set { OnPropertyChanged(value, ref _tickAmountList); }
    }

    private int _followTickAmount = 1;
    public int FollowTickAmount
    {
        get { return _followTickAmount; }
        set { OnPropertyChanged(value, ref _followTickAmount); }
    }

    /// <summary>
    /// Choices 1 to 10 for FollowCount; each key and its label carry the same number.
    /// </summary>
    public Dictionary<int, string> AllFollowCountDic { get; set; } = new()
    {
        [1] = "1",
        [2] = "2",
        [3] = "3",
        [4] = "4",
        [5] = "5",
        [6] = "6",
        [7] = "7",
        [8] = "8",
        [9] = "9",
        [10] = "10",
    };

    private int _followCount = 1;
    public int FollowCount
    {
        get { return _followCount; }
        set { OnPropertyChanged(value, ref _followCount); }
    }

    private bool _isRiskAttatch;

    public bool IsRiskAttach
    {
        get { return _isRiskAttatch; }
        set { OnPropertyChanged(value, ref _isRiskAttatch); }
    }

    /// <summary>
    /// Order types offered for the whole contract; the UpDown entry uses a fixed label where the
    /// others use their enum description.
    /// </summary>
    public Dictionary<OrderType, string> AllOrderTypeDic { get; set; } = new()
    {
        [OrderType.Limit] = OrderType.Limit.GetEnumDescription(),
        [OrderType.Market] = OrderType.Market.GetEnumDescription(),
        [OrderType.Best] = OrderType.Best.GetEnumDescription(),
        [OrderType.UpDown] = "涨跌停价",
        [OrderType.LineUp] = OrderType.LineUp.GetEnumDescription(),
    };

    private OrderType _allOrderType = OrderType.Limit;

    public OrderType AllOrderType
    {
        get { return _allOrderType; }
        set { OnPropertyChanged(value, ref _allOrderType); }
    }
    /// <summary>
    /// Ordered collection of tradable legs, one per distinct unfiltered security; these are the
    /// candidates for InitiativeLeg.
    /// </summary>
    public ObservableCollection<DiyLeg> LegDic { get; set; } = [];

    /// <summary>
    /// The leg chosen as initiative under the Initiative strategy; UpdateInitiativeLeg resets it to
    /// the first leg, or to null for other strategies.
    /// </summary>
    private DiyLeg _initiativeLeg;
    public DiyLeg InitiativeLeg
    {
        get { return _initiativeLeg; }
        set { OnPropertyChanged(value, ref _initiativeLeg); }
    }

    /// <summary>
    /// Order types allowed for the initiative leg; picking Market or CounterParty also changes
    /// InitiativeFollow through the setter below.
    /// </summary>
    public Dictionary<OrderType, string> InitiativeOrderTypeDic { get; set; } = new()
    {
        [OrderType.Limit] = OrderType.Limit.GetEnumDescription(),
        [OrderType.Market] = OrderType.Market.GetEnumDescription(),
        [OrderType.CounterParty] = OrderType.CounterParty.GetEnumDescription(),
    };

    private OrderType _initiativeOrderType = OrderType.Limit;
    public OrderType InitiativeOrderType
    {
        get { return _initiativeOrderType; }
        set
        {
            OnPropertyChanged(value, ref _initiativeOrderType);
            // Market and CounterParty orders on the active leg force the follow type to
            // PartialFillNoFollow, so loading or choosing one of these overwrites any follow rule
            // set earlier.
            if (_initiativeOrderType == OrderType.Market || _initiativeOrderType == OrderType.CounterParty)
            {
                InitiativeFollow = InitiativeFollowType.PartialFillNoFollow;
            }
        }
    }

    private InitiativeFollowType _initiativeFollow;
    public InitiativeFollowType InitiativeFollow
    {
        get { return _initiativeFollow; }
        set { OnPropertyChanged(value, ref _initiativeFollow); }
    }

    public Dictionary<InitiativeFollowType, string> InitiativeFollowTypeDic { get; set; } = new()
    {
        [InitiativeFollowType.PartialFillNoFollow] = InitiativeFollowType.PartialFillNoFollow.GetEnumDescription(),
        [InitiativeFollowType.PartialFillFollow] = InitiativeFollowType.PartialFillFollow.GetEnumDescription(),
        [InitiativeFollowType.IgnoreOrder] = InitiativeFollowType.IgnoreOrder.GetEnumDescription(),
    };

    private UnInitiativeFollowType _unInitiativeFollow;
    public UnInitiativeFollowType UnInitiativeFollow
    {
        get { return _unInitiativeFollow; }
        set { OnPropertyChanged(value, ref _unInitiativeFollow); }
    }

    public Dictionary<UnInitiativeFollowType, string> UnInitiativeFollowTypeDic { get; set; } = new()
    {
        [UnInitiativeFollowType.Follow] = UnInitiativeFollowType.Follow.GetEnumDescription(),
        [UnInitiativeFollowType.FollowConditionally] = UnInitiativeFollowType.FollowConditionally.GetEnumDescription(),
        [UnInitiativeFollowType.NoFollow] = UnInitiativeFollowType.NoFollow.GetEnumDescription(),
    };

    /// <summary>
    /// One row per distinct security in the formula, filtered ones included, each carrying side,
    /// volume, offset and hedge flag.
    /// </summary>
    public ObservableCollection<DiyArbitrageSendOrderArgVM> SendOrderArgList { get; set; } = [];

    /// <summary>
    /// Fills the view model from the stored contract for pSecurity: scalar settings first, then the
    /// send-order rows, then the legs parsed from the contract's Detail, then the initiative leg.
    /// Rows and legs are appended to the current collections, since nothing is cleared here. If the
    /// stored contract has no SendOrderArgList, the method returns before legs and the initiative
    /// leg are loaded.
    /// </summary>
    public async Task LoadData(Security pSecurity)
    {
        ArbitrageContract? diyArbitrageContract = await DiyArbitrageContractManager.GetDiyArbitrageContract(pSecurity);
        Name = diyArbitrageContract.Name;
        SelectedStrategy = diyArbitrageContract.TradeStrategy;
        FollowTickAmount = diyArbitrageContract.FollowTickAmount;
        FollowCount = diyArbitrageContract.FollowCount;
        IsRiskAttach = diyArbitrageContract.IsRiskManagementOpen;
        InitiativeOrderType = diyArbitrageContract.InitiativeOrderType;
        AllOrderType = diyArbitrageContract.AllOrderType;
        // Assigned after InitiativeOrderType, so the stored follow type replaces the
        // PartialFillNoFollow that setter forces for Market or CounterParty.
        InitiativeFollow = diyArbitrageContract.InitiativeFollowType;
        UnInitiativeFollow = diyArbitrageContract.UnInitiativeFollowType;
        if (diyArbitrageContract.SendOrderArgList == null)
        {
            return;
        }

        foreach (DiyArbitrageLegArg pair in diyArbitrageContract.SendOrderArgList)
        {
            Security security = new(pair.Leg.MarketStr!, pair.Leg.CodeStr!);
            // IsInitiative is set after IsCalculate in this initializer, so a true IsInitiative
            // clears the stored IsCalculate through its setter.
            DiyArbitrageSendOrderArgVM orderArgvm = new(this)
            {
                Security = security,
                DisplayStr = security.Code.ToString(),
                HedgeFlag = pair.HedgeFlag,
                Command = pair.OrderCommand,
                ExpectedOrderSide = pair.OrderSide,
                SelectedOrderSide = pair.OrderSide,
                Volume = pair.Quantity,
                IsCalculate = pair.IsCalculate,
                IsInitiative = pair.IsInitiative
            };
            // Options show the name returned by the code database lookup instead of the raw code.
            if (security.Market.IsOption())
            {
                orderArgvm.DisplayStr = await CodeDBManager.AsyncGetOptionCodeByKey(security, true);
            }

            if (orderArgvm.IsInitiative)
            {
                orderArgvm.IsCalculate = false;
            }

            // Runs last, so a filtered security always ends up calculated, even when its row is
            // the initiative one.
            if (SecurityHelper.IsNeedFilterSecurity(orderArgvm.Security))
            {
                orderArgvm.IsCalculate = true;
            }

            SendOrderArgList.Add(orderArgvm);
        }

        // Legs come from the contract's formula text, not from the stored rows, so every
        // unfiltered distinct security in that formula gets a leg.
        DiyArbitrageParseInfo diyArbitrageParseInfo = new(diyArbitrageContract.Detail);

        foreach (Security item in diyArbitrageParseInfo.GetDistinctSecurities())
        {
            if (!SecurityHelper.IsNeedFilterSecurity(item))
            {
                LegDic.Add(await GetLegSecurity(item));
            }
        }

        if (diyArbitrageContract.InitiativeLeg != null)
        {
            // A new DiyLeg is built from the stored leg's security, so InitiativeLeg is a
            // different object from the matching entry in LegDic.
            DiyLeg leg = await GetLegSecurity(diyArbitrageContract.InitiativeLeg.GetSecurity());
            InitiativeLeg = leg;
        }
    }

    /// <summary>
    /// Rebuilds rows and legs from a newly parsed formula, discarding edits to the old rows. For
    /// each distinct security, the ratio from GetPeibiDic gives volume and side. A ratio of -2
    /// gives Volume 2 and Sell, 3 gives Volume 3 and Buy, and 0 gives Volume 0 and Sell. Command
    /// and HedgeFlag keep their defaults.
    /// </summary>
    public async Task UpdateData(DiyArbitrageParseInfo parseInfo)
    {
        LegDic.Clear();
        SendOrderArgList.Clear();
        List<Security> securities = parseInfo.GetDistinctSecurities();
        Dictionary<Security, int> peibiDic = parseInfo.GetPeibiDic();
        for (int i = 0; i < securities.Count; i++)
        {
            Security security = securities[i];
            DiyArbitrageSendOrderArgVM argVM = new(this)
            {
                Security = security,
                DisplayStr = security.Code.ToString(),
            };
            if (security.Market.IsOption())
            {
                argVM.DisplayStr = await CodeDBManager.AsyncGetOptionCodeByKey(security, true);
            }

            // Filtered securities are marked for calculation; all others start unmarked.
            argVM.IsCalculate = SecurityHelper.IsNeedFilterSecurity(security);
            // Indexing requires GetPeibiDic to hold an entry for every security from
            // GetDistinctSecurities; a missing key throws KeyNotFoundException.
            argVM.Volume = Math.Abs(peibiDic[security]);
            argVM.SelectedOrderSide = peibiDic[security] > 0 ? OrderSide.Buy : OrderSide.Sell;
            argVM.ExpectedOrderSide = peibiDic[security] > 0 ? OrderSide.Buy : OrderSide.Sell;
            SendOrderArgList.Add(argVM);
            if (!SecurityHelper.IsNeedFilterSecurity(security))
            {
                DiyLeg leg = await GetLegSecurity(security);
                LegDic.Add(leg);
                // Under the Initiative strategy the first unfiltered security becomes the
                // initiative leg, and setting IsInitiative on its row also clears IsCalculate.
                if (LegDic.Count == 1 && SelectedStrategy == ArbitrageTradeStrategy.Initiative)
                {
                    InitiativeLeg = LegDic.First();
                    argVM.IsInitiative = true;
                }
            }
        }
    }

    /// <summary>
    /// Builds the add-contract request from the current state. Under Concurrent only AllOrderType
    /// is copied besides the common fields. The initiative order type, follow rules, risk flag,
    /// tick amount, follow count and initiative leg are sent only under Initiative.
    /// </summary>
    public AddArbitrageContractArg GetAddArbitrageContractArg(DiyArbitrageParseInfo parseInfo, string contractName, uint digits)
    {
        AddArbitrageContractArg arg = new()
        {
            PrefixExpression = parseInfo.GetPrefixRequestArg(),
            Name = contractName,
            Digits = digits,
            Strategy = SelectedStrategy,
        };
        if (SelectedStrategy == ArbitrageTradeStrategy.Concurrent)
        {
            arg.AllOrderType = AllOrderType;
        }
        else
        {
            arg.AllOrderType = AllOrderType;
            arg.InitiativeOrderType = InitiativeOrderType;
            arg.InitiativeFollowType = InitiativeFollow;
            arg.UnInitiativeFollowType = UnInitiativeFollow;
            arg.IsRiskManagementOpen = IsRiskAttach;
            arg.FollowTickAmount = FollowTickAmount;
            arg.FollowCount = FollowCount;
            arg.InitiativeLeg = InitiativeLeg;
        }
        arg.SendOrderArgList = [];
        foreach (DiyArbitrageSendOrderArgVM pair in SendOrderArgList)
        {
            // IsInitiative is recomputed here by comparing the row's security with InitiativeLeg's
            // security using ==, not taken from the row's own IsInitiative flag; it is false
            // whenever the strategy is not Initiative.
            DiyArbitrageLegArg sendOrderArg = new()
            {
                Leg = new(pair.Security.Market.ToString()!, pair.Security.Code.ToString()!),
                HedgeFlag = pair.HedgeFlag,
                OrderCommand = pair.Command,
                OrderSide = pair.SelectedOrderSide,
                Quantity = pair.Volume,
                IsCalculate = pair.IsCalculate,
                IsInitiative = SelectedStrategy == ArbitrageTradeStrategy.Initiative && pair.Security == InitiativeLeg?.GetSecurity()
            };
            arg.SendOrderArgList.Add(sendOrderArg);
        }

        return arg;
    }

    /// <summary>
    /// Sets every row's offset to Open.
    /// </summary>
    public void UpdateOrderCommand()
    {
        foreach (DiyArbitrageSendOrderArgVM argVM in SendOrderArgList)
        {
            argVM.Command = Offset.Open;
        }
    }

    /// <summary>
    /// Picks the first leg as initiative under the Initiative strategy, or null when LegDic is
    /// empty, and clears it for any other strategy.
    /// </summary>
    public void UpdateInitiativeLeg()
    {
        if (SelectedStrategy == ArbitrageTradeStrategy.Initiative)
        {
            InitiativeLeg = LegDic.FirstOrDefault()!;
        }
        else
        {
            InitiativeLeg = null!;
        }
    }

    /// <summary>
    /// Converts a security into a DiyLeg holding its market and code as strings. Options take their
    /// display name from the code database lookup; other securities show the code.
    /// </summary>
    private async Task<DiyLeg> GetLegSecurity(Security security)
    {
        DiyLeg leg = new()
        {
            MarketStr = security.Market.ToString(),
            CodeStr = security.Code.ToString(),
            DisplayStr = security.Code.ToString(),
        };
        if (security.Market.IsOption())
        {
            leg.DisplayStr = await CodeDBManager.AsyncGetOptionCodeByKey(security, true);
        }

        return leg;
    }
}
