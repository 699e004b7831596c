/*
 * Plain data holder for an error code, error message and result string.
 */
namespace GalvaRia.ServiceBase.MarketData
{
    public class FuturesResponse
    {
        public int errorcode { get; set; }
        public string errormsg { get; set; }
        public string result { get; set; }
    }
}
