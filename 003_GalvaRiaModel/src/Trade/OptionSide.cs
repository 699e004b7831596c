namespace GalvaRia.Model;

/// <summary>
/// Call or put side of an option. None is for a contract that is no option.
/// </summary>
public enum OptionSide
{
    None,
    Call,
    Put,
}
