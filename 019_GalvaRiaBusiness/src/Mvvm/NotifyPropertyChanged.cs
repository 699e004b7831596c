/*
 * Base class for bindable objects: setters go through OnPropertyChanged, which stores a new value
 * and raises PropertyChanged only when the value changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalvaRia.Business.Mvvm;

public class NotifyPropertyChanged : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Uses object.Equals, so an equal value raises nothing; propertyName defaults to the calling
    /// member's name.
    /// </summary>
    protected void OnPropertyChanged<T>(T value, ref T result, [CallerMemberName] string propertyName = null)
    {
        if (!Equals(result, value))
        {
            result = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName?.ToString()));
        }
    }

    public void InvokePropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName?.ToString()));
    }
}
