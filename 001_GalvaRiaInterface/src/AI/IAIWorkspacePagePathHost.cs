/*
 * Exposes the workspace's current page path as a snapshot property.
 */
namespace GalvaRia.Interface.AI;

public interface IAIWorkspacePagePathHost
{
    AIWorkspacePagePathSnapshot CurrentPagePath { get; }
}
