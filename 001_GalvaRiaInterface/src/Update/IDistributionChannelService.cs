/*
 * Reports the current DistributionChannel and a manifest path string.
 */
namespace GalvaRia.Interface.Update;

public interface IDistributionChannelService
{
    DistributionChannel CurrentChannel { get; }

    string ManifestPath { get; }
}
