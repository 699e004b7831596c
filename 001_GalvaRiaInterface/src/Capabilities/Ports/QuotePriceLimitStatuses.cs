/*
 * camelCase string codes for whether a quote is at a price limit.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public static class QuotePriceLimitStatuses
{
    public const string LimitUp = "limitUp";
    public const string LimitDown = "limitDown";
    public const string NotAtLimit = "notAtLimit";
}
