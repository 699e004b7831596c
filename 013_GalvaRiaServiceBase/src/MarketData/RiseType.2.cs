/*
 * Holds the process-wide rise/fall mode that GetDisplayStrategy(Market) passes as its mode.
 */
using GalvaRia.Model.Models;

namespace GalvaRia.ServiceBase.MarketData
{
    public static class RiseType
    {
        public static RiseFallModeType ShowRiseType
        {
            get;
            set;
        }
    }
}
