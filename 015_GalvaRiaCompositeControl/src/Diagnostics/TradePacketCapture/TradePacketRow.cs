/*
 * Wraps a captured trade record as a grid row, turning its fields into display strings. It raises
 * property-change notifications when its position changes or when Refresh is called.
 */
using GalvaRia.Interface.Diagnostics;
using System.ComponentModel;

namespace GalvaRia.CompositeControl.Diagnostics.TradePacketCapture;

public sealed class TradePacketRow : INotifyPropertyChanged
{
    /// <summary>
    /// Zero-based position; IdText shows it one-based, so index 0 displays as 1.
    /// </summary>
    private int _index;

    public required TradePacketRecord Source { get; init; }

    public int Index
    {
        get => _index;
        set
        {
            // An unchanged value returns early, so no change events fire for Index or IdText.
            if (_index == value)
            {
                return;
            }

            _index = value;
            OnPropertyChanged(nameof(Index));
            OnPropertyChanged(nameof(IdText));
        }
    }

    public long Sequence => Source.Sequence;

    public string IdText => (_index + 1).ToString();

    public string TimeText => Source.Timestamp.ToString("HH:mm:ss.fff");

    public string KindText => Source.Kind == TradePacketKind.Request ? "交易请求" : "交易推送";

    public string BusinessText => Source.BusinessName;

    /// <summary>
    /// Pushes always show a dash. Requests map Status to a label, and any status not listed gives
    /// an empty string.
    /// </summary>
    public string StatusText => Source.Kind == TradePacketKind.Push ? "—" : Source.Status switch
    {
        TradePacketStatus.Pending => "Pending",
        TradePacketStatus.Ok => "OK",
        TradePacketStatus.Bad => "Error",
        _ => string.Empty,
    };

    /// <summary>
    /// Requests also show a dash when the elapsed time is zero or negative; for example, 0 shows a
    /// dash and 35 shows 35ms.
    /// </summary>
    public string ElapsedText => Source.Kind == TradePacketKind.Push
        ? "—"
        : Source.ElapsedMs <= 0 ? "—" : $"{Source.ElapsedMs}ms";

    public string AccountIdText => Source.AccountId;

    public string BrokerNameText => Source.BrokerName;

    public string ServerAddressText => Source.ServerAddress;

    /// <summary>
    /// Only StatusText and ElapsedText are re-announced; the grid will not pick up changes to the
    /// other display texts through this method.
    /// </summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(ElapsedText));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
