using GalvaRia.Model;

namespace GalvaRia.Trade.Widgets.PositionWidget;

/// <summary>
/// What a position close request captured when it started: the close-account version, the position
/// and the account the position resolved to. <c>PositionWidget.IsCloseRequestCurrent</c> checks it
/// against the widget's current state.
/// </summary>
internal struct PositionCloseContext
{
    public int accountVersion;
    public PositionInfo position;
    public BrokerAccount account;
}
