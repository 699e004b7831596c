/*
 * Represents one editable order row of an arbitrage contract, bound in the UI with pick lists for
 * hedge flag, offset and side. DiyArbitrageContractVM creates each row with a reference to itself
 * and fills it from a stored contract or a parsed formula. Its GetAddArbitrageContractArg later
 * reads the row back. Changes raise property notifications, except for ExpectedOrderSide,
 * OrderPriceVisible and the pick lists.
 */
using GalvaRia.Business.Mvvm;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Business;

public class DiyArbitrageSendOrderArgVM : NotifyPropertyChanged
{
    private Security _security;

    public Security Security
    {
        get { return _security; }
        set { OnPropertyChanged(value, ref _security); }
    }

    private string _displayStr;

    public string DisplayStr
    {
        get { return _displayStr; }
        set { OnPropertyChanged(value, ref _displayStr); }
    }

    private HedgeFlag _hedgeFlag;

    public HedgeFlag HedgeFlag
    {
        get { return _hedgeFlag; }
        set { OnPropertyChanged(value, ref _hedgeFlag); }
    }

    private Offset _command;

    public Offset Command
    {
        get { return _command; }
        set { OnPropertyChanged(value, ref _command); }
    }

    /// <summary>
    /// Side implied by the sign of the formula ratio, kept beside the bound SelectedOrderSide; it
    /// is set without change notification.
    /// </summary>
    public OrderSide ExpectedOrderSide { get; set; }
    private OrderSide _selectedOrderSide;

    public OrderSide SelectedOrderSide
    {
        get { return _selectedOrderSide; }
        set { OnPropertyChanged(value, ref _selectedOrderSide); }
    }

    /// <summary>
    /// Starts at 1; the contract view model overwrites it with the ratio magnitude or the stored
    /// quantity.
    /// </summary>
    private int _volume = 1;

    public int Volume
    {
        get { return _volume; }
        set { OnPropertyChanged(value, ref _volume); }
    }

    private bool _isCalculate;

    public bool IsCalculate
    {
        get { return _isCalculate; }
        set { OnPropertyChanged(value, ref _isCalculate); }
    }

    private bool _isInitiative;

    public bool IsInitiative
    {
        get { return _isInitiative; }
        // Marking a row as initiative clears IsCalculate after notifying; clearing the flag leaves
        // IsCalculate unchanged.
        set
        {
            OnPropertyChanged(value, ref _isInitiative);
            if (IsInitiative)
            {
                IsCalculate = false;
            }
        }
    }

    public Dictionary<HedgeFlag, string> HedgeFlagDic { get; set; } = new()
    {
        [HedgeFlag.Speculation] = HedgeFlag.Speculation.GetEnumDescription(),
        [HedgeFlag.Hedge] = HedgeFlag.Hedge.GetEnumDescription(),
    };

    public Dictionary<Offset, string> OrderCommandDic { get; set; } = new()
    {
        [Offset.Open] = Offset.Open.GetEnumDescription(),
        [Offset.Close] = Offset.Close.GetEnumDescription(),
        [Offset.CloseToday] = Offset.CloseToday.GetEnumDescription(),
    };

    public Dictionary<OrderSide, string> OrderSideDic { get; set; } = new()
    {
        [OrderSide.Buy] = OrderSide.Buy.GetEnumDescription(),
        [OrderSide.Sell] = OrderSide.Sell.GetEnumDescription(),
    };

    private string _orderPrice = "支持指定价格";

    public string OrderPrice
    {
        get { return _orderPrice; }
        set { OnPropertyChanged(value, ref _orderPrice); }
    }

    /// <summary>
    /// Read once, at construction, from the current user; a later change of user is not reflected
    /// here.
    /// </summary>
    public bool OrderPriceVisible { get; set; } = Authentication.CurrentUser.IsInnerUser;

    public DiyArbitrageContractVM ContractVM { get; set; }

    public DiyArbitrageSendOrderArgVM(DiyArbitrageContractVM vm)
    {
        ContractVM = vm;
    }
}
