namespace GalvaRia.Model;

/// <summary>
/// How floating profit and loss count towards the available funds.
/// </summary>
public enum ProfitAlgorithm
{
    None,
    All,
    OnlyLost,
    OnlyGain,
}
