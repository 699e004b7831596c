/*
 * Lets a component release its control tree through one parameterless call.
 */
namespace GalvaRia.Interface;

public interface IControlLifecycleBoundary
{
    void ReleaseControlTree();
}
