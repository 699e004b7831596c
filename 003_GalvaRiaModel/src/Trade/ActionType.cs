namespace GalvaRia.Model;

/// <summary>
/// Action of an exercise order on an option position.
/// </summary>
public enum ActionType
{
    Execute,
    Abandon,
}
