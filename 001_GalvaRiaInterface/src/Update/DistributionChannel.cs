/*
 * Three channels the app can ship through; IUpdatePolicy exposes one as Channel.
 */
namespace GalvaRia.Interface.Update;

public enum DistributionChannel
{
    Development,
    DeveloperId,
    MacAppStore,
}
