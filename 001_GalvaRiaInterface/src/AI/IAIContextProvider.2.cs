/*
 * Returns the current context snapshot. The page key is optional and defaults to null.
 */
namespace GalvaRia.Interface.AI
{
    public interface IAIContextProvider
    {
        AIContextSnapshot GetCurrent(string? pageKey = null);
    }
}
