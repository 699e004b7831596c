/*
 * Holds one bindable text value with a brush key and an image key, and raises PropertyChanged so
 * views refresh. Color and ImageKey are looked up from their keys on each read. BeginUpdate and
 * EndUpdate bracket a batch: no events fire between them, and EndUpdate then raises one event with
 * a null name, meaning all properties changed.
 */
using System.ComponentModel;
using Avalonia.Media;
using GalvaRia.UI.Controls;

namespace GalvaRia.Widgets.TradeHistory;

public class TradeValueItem : INotifyPropertyChanged
{
    private string _text = string.Empty;
    private string _colorKey = "Brush.TextSecondary";
    private string _imageKey = string.Empty;

    /// <summary>
    /// A plain flag rather than a counter, so one EndUpdate ends any number of nested BeginUpdate
    /// calls.
    /// </summary>
    internal bool _suspendNotifications;

    public string Text
    {
        get => _text;
        set
        {
            if(_text != value)
            {
                _text = value;
                OnPropertyChanged(nameof(Text));
            }
        }
    }

    public string BrushKey
    {
        get => _colorKey;
        set
        {
            if(_colorKey != value)
            {
                _colorKey = value;
                OnPropertyChanged(nameof(BrushKey));
                OnPropertyChanged(nameof(Color));
            }
        }
    }

    /// <summary>
    /// Derived from the key on every read; its change event is raised with BrushKey.
    /// </summary>
    public IBrush Color => ColorKeyConverter.GetBrush(_colorKey);


    /// <summary>
    /// Has no change event of its own, so views see a new image only through the null-name events
    /// from UpdateAll or EndUpdate.
    /// </summary>
    public DrawingImage ImageKey => ImageKeyConverter.GetImageSource(_imageKey);


    public event PropertyChangedEventHandler PropertyChanged;

    public TradeValueItem(){}

    /// <summary>
    /// Sets the fields directly, so construction raises no events.
    /// </summary>
    public TradeValueItem(string text, string colorKey, string imageKey)
    {
        _text = text;
        _colorKey = colorKey;
        _imageKey = imageKey;
    }

    public void BeginUpdate()
    {
        _suspendNotifications = true;
    }

    public void EndUpdate()
    {
        _suspendNotifications = false;
        // Raised even when nothing changed during the batch.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    public void UpdateAll(string text, string colorKey, string imageKey)
    {
        bool changed = false;
        if(_text != text)
        {
            Text = text;
            changed = true;
        }
        if(_colorKey != colorKey)
        {
            BrushKey = colorKey;
            changed = true;
        }
        if(_imageKey != imageKey)
        {
            _imageKey = imageKey;
            changed = true;
        }
        // Text and BrushKey have already raised their own events, so this null-name event mainly
        // lets ImageKey refresh.
        if(changed && !_suspendNotifications)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }
    }

    protected virtual void OnPropertyChanged(string propertyName)
    {
        if(!_suspendNotifications)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
