namespace GalvaRia.Interface.Capabilities;

public interface ICapabilityRegistry
{
    IReadOnlyList<IClientCapability> GetAll();

    /// <summary>
    /// Returns null when no capability is registered under capabilityId.
    /// </summary>
    IClientCapability? Find(string capabilityId);
}
