/*
 * Lists the descriptors of every command, or finds one by name.
 */
using System.Collections.Generic;

namespace GalvaRia.Interface.AI
{
    public interface IAICommandCatalog
    {
        IReadOnlyList<AICommandDescriptor> List();
        AICommandDescriptor Find(string name);
    }
}
