/*
 * The standard arbitrage entry is always shown and the DIY one never is, so any-entry is true.
 */
namespace GalvaRia.Business.Arbitrage;

public static class ArbitrageFeatureHelper
{
    public static bool StandardArbitrageEntryVisible => true;
    public static bool DiyArbitrageEntryVisible => false;
    public static bool AnyArbitrageEntryVisible => StandardArbitrageEntryVisible || DiyArbitrageEntryVisible;
}
