/*
 * Tells whether an update check was started manually or automatically.
 */
namespace GalvaRia.Interface.Update;

public enum UpdateTriggerType
{
    Manual,
    Auto
}
