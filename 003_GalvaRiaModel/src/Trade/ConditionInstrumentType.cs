namespace GalvaRia.Model;

/// <summary>
/// Instrument type of a condition order on the condition-order gateway.
/// </summary>
public enum ConditionInstrumentType
{
    Future,
    Option,
    Any,
}
