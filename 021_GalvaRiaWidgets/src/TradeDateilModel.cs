/*
 * Holds four trade value items (time, price, stock count and bid count) and raises PropertyChanged
 * when one of them is swapped for a different object, judged by reference rather than by value.
 * BeginUpdate suspends these per-property notifications and forwards BeginUpdate to each item
 * currently held. EndUpdate forwards EndUpdate to the items, lifts the suspension and raises one
 * PropertyChanged with a null name, so listeners refresh every property at once. Calls are
 * expected in Begin/End pairs.
 */
using System.ComponentModel;
using GalvaRia.Widgets.TradeHistory;

namespace GalvaRia.Widgets;


public class TradeDateilModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public TradeValueItem Time
    {
        get => _time;
        set
        {
            if (!ReferenceEquals(_time, value))
            {
                _time = value;
                OnPropertyChanged(nameof(Time));
            }
        }
    }

    public TradeValueItem Price
    {
        get => _price;
        set
        {
            if (!ReferenceEquals(_price, value))
            {
                _price = value;
                OnPropertyChanged(nameof(Price));
            }
        }
    }

    public TradeValueItem StockCount
    {
        get => _stockCount;
        set
        {
            if (!ReferenceEquals(_stockCount, value))
            {
                _stockCount = value;
                OnPropertyChanged(nameof(StockCount));
            }
        }
    }

    public TradeValueItem BidCount
    {
        get => _bidCount;
        set
        {
            if (!ReferenceEquals(_bidCount, value))
            {
                _bidCount = value;
                OnPropertyChanged(nameof(BidCount));
            }
        }
    }

    private TradeValueItem _price = new TradeValueItem();
    private TradeValueItem _stockCount = new TradeValueItem();
    private TradeValueItem _bidCount = new TradeValueItem();
    private TradeValueItem _time = new TradeValueItem();

    /// <summary>
    /// This is a plain flag rather than a counter, so with nested BeginUpdate calls the first
    /// EndUpdate resumes notifications.
    /// </summary>
    private bool _suspendNotifications;

    public void BeginUpdate()
    {
        _suspendNotifications = true;
        _time.BeginUpdate();
        _price.BeginUpdate();
        _stockCount.BeginUpdate();
        _bidCount.BeginUpdate();
    }

    public void EndUpdate()
    {
        _time.EndUpdate();
        _price.EndUpdate();
        _stockCount.EndUpdate();
        _bidCount.EndUpdate();
        _suspendNotifications = false;
        // This is raised even if no property was set during the update, and a null name stands for
        // all properties.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    protected virtual void OnPropertyChanged(string propertyName)
    {
        if (!_suspendNotifications)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
