/*
 * Returns an AI context snapshot. The optional pageKey defaults to null.
 */
namespace GalvaRia.Interface.AI;

public interface IAIContextProvider
{
    AIContextSnapshot GetCurrent(string? pageKey = null);
}
