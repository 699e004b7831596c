/*
 * Exposes the current distribution channel, one of three kinds, and a manifest path.
 */
namespace GalvaRia.Interface.Update;

public enum DistributionChannel
{
    Development,
    DeveloperId,
    MacAppStore,
}

public interface IDistributionChannelService
{
    DistributionChannel CurrentChannel { get; }

    string ManifestPath { get; }
}
