/*
 * Lists all AI command descriptors, or finds one by name with a nullable result.
 */
namespace GalvaRia.Interface.AI;

public interface IAICommandCatalog
{
    IReadOnlyList<AICommandDescriptor> List();

    AICommandDescriptor? Find(string name);
}
