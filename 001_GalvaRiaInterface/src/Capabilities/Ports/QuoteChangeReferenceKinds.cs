/*
 * camelCase string codes naming the reference price a quote change is measured against.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public static class QuoteChangeReferenceKinds
{
    public const string PreviousClose = "previousClose";
    public const string PreviousSettlement = "previousSettlement";
    public const string Open = "open";
}
