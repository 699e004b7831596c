namespace GalvaRia.Model;

/// <summary>
/// Where an order came from: this trade session or an earlier (history) one, this adapter's own
/// API or another terminal, the exchange, or the personal centre.
/// </summary>
public enum OrderSource
{
    Trade,
    History,
    API,
    Terminal,
    Exchange,
    PersonalCenter,
}
