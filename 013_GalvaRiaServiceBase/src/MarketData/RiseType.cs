/*
 * Holds the process-wide rise/fall mode that RiseFallReferenceResolver reads.
 */
using GalvaRia.Model.Models;

namespace GalvaRia.ServiceBase.MarketData;

public static class RiseType
{
    public static RiseFallModeType ShowRiseType { get; set; }
}
