/*
 * Two runtime modes: run as a sidecar, or disabled.
 */
namespace GalvaRia.Interface.AI.CallaTro.Models;

public enum CallaTroRuntimeMode
{
    CallaTroSidecar,
    Disabled
}
