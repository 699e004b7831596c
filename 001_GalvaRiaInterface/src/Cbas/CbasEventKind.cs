/*
 * Enum of four event kinds.
 */
namespace GalvaRia.Interface.Cbas;

public enum CbasEventKind
{
    Action,
    Status,
    Show,
    Display
}
