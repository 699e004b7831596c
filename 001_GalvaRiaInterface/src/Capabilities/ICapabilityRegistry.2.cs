/*
 * Lists all registered capabilities or finds one by its string id.
 */
using System.Collections.Generic;

namespace GalvaRia.Interface.Capabilities;

public interface ICapabilityRegistry
{
    IReadOnlyList<IClientCapability> GetAll();

    IClientCapability Find(string capabilityId);
}
