/*
 * A bindable grid row for one contract. Display strings are computed on each read from the
 * contract, the optional variety and the optional code model. Eight margin and commission strings
 * are writable and raise PropertyChanged. Every write goes through SetField, which turns null into
 * empty and notifies only on a real change. ClearRates resets all eight together. Static helpers
 * turn dates, exchanges and product classes into text, with a zero date or an unlisted enum value
 * becoming an empty string.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using GalvaRia.Model;

namespace GalvaRia.Trade.Widgets.ContractWidget;

internal sealed class ContractParameterRow : INotifyPropertyChanged
{
    /// <summary>
    /// Each of the eight values is held as formatted text, and an empty string means not set or
    /// cleared.
    /// </summary>
    private string _longMargin = string.Empty;
    private string _shortMargin = string.Empty;
    private string _openCommission = string.Empty;
    private string _closeCommission = string.Empty;
    private string _closeTodayCommission = string.Empty;
    private string _openCommissionRate = string.Empty;
    private string _closeCommissionRate = string.Empty;
    private string _closeTodayCommissionRate = string.Empty;

    public ContractParameterRow(ContractInfo contract, CodeModel? codeModel, VarietyInfo? variety)
    {
        Contract = contract;
        CodeModel = codeModel;
        Variety = variety;
    }

    public ContractInfo Contract { get; }
    public VarietyInfo? Variety { get; }
    public CodeModel? CodeModel { get; }

    public string TradingCode => Contract.Symbol ?? string.Empty;
    /// <summary>
    /// The name falls back in order: variety name, then contract name, then code model name, then
    /// empty. A null at any step moves on to the next.
    /// </summary>
    public string VarietyName => Variety?.Name ?? Contract.ContractName ?? CodeModel?.Name ?? string.Empty;
    /// <summary>
    /// When a variety is present, its market is used instead of the contract's exchange.
    /// </summary>
    public string Market => FormatExchange(Variety?.Market ?? Contract.Exchange);
    public string Category => FormatProductClass(Contract.ProductClass);
    public double Lots => Contract.Lots;
    public double PriceStep => Contract.PricStep;
    public string OpenDate => FormatDate(Contract.OpenDate);
    public string ExpireDate => FormatDate(Contract.ExpireDate);
    public string StartDelivDate => FormatDate(Contract.StartDelivDate);
    public string EndDelivDate => FormatDate(Contract.EndDelivDate);

    public string LongMargin
    {
        get => _longMargin;
        set => SetField(ref _longMargin, value);
    }

    public string ShortMargin
    {
        get => _shortMargin;
        set => SetField(ref _shortMargin, value);
    }

    public string OpenCommission
    {
        get => _openCommission;
        set => SetField(ref _openCommission, value);
    }

    public string CloseCommission
    {
        get => _closeCommission;
        set => SetField(ref _closeCommission, value);
    }

    public string CloseTodayCommission
    {
        get => _closeTodayCommission;
        set => SetField(ref _closeTodayCommission, value);
    }

    public string OpenCommissionRate
    {
        get => _openCommissionRate;
        set => SetField(ref _openCommissionRate, value);
    }

    public string CloseCommissionRate
    {
        get => _closeCommissionRate;
        set => SetField(ref _closeCommissionRate, value);
    }

    public string CloseTodayCommissionRate
    {
        get => _closeTodayCommissionRate;
        set => SetField(ref _closeTodayCommissionRate, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Each assignment goes through SetField, so only fields that were not already empty raise
    /// PropertyChanged. A row that is already cleared raises no events.
    /// </summary>
    public void ClearRates()
    {
        LongMargin = string.Empty;
        ShortMargin = string.Empty;
        OpenCommission = string.Empty;
        CloseCommission = string.Empty;
        CloseTodayCommission = string.Empty;
        OpenCommissionRate = string.Empty;
        CloseCommissionRate = string.Empty;
        CloseTodayCommissionRate = string.Empty;
    }

    private void SetField(ref string field, string value, [CallerMemberName] string? propertyName = null)
    {
        // Because null is normalized first, assigning null to an empty field counts as no change,
        // and the getters never return null.
        value ??= string.Empty;
        if (field == value)
            return;

        field = value;
        // CallerMemberName supplies the calling setter's property name, so each setter reports
        // itself without passing a string literal.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Zero means no date and becomes empty text. Any other value is printed as its plain integer,
    /// e.g. 12345 becomes "12345".
    /// </summary>
    private static string FormatDate(int value) => value == 0 ? string.Empty : value.ToString();

    /// <summary>
    /// Any exchange not listed below gives an empty label.
    /// </summary>
    private static string FormatExchange(Exchange_F exchange) => exchange switch
    {
        Exchange_F.CFFEX => "中金所",
        Exchange_F.SHFE => "上期所",
        Exchange_F.DCE => "大商所",
        Exchange_F.CZCE => "郑商所",
        Exchange_F.INE => "能源中心",
        Exchange_F.GFEX => "广期所",
        _ => string.Empty
    };

    private static string FormatProductClass(ProductClass productClass) => productClass switch
    {
        ProductClass.Futures => "期货",
        ProductClass.Option => "期权",
        ProductClass.Arbitrage => "套利",
        _ => string.Empty
    };
}
