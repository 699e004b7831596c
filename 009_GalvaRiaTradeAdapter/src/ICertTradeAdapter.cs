/*
 * Declares certificate management operations a trade adapter exposes, each reporting its outcome
 * through ResultInfo.
 */
using GalvaRia.Model;

namespace GalvaRia.TradeAdapter
{
    public interface ICertTradeAdapter
    {
        ResultInfo CertEnroll();
        ResultInfo<List<SMCertInfo>> CertQuery();
        ResultInfo ResetPin(string pin);
        ResultInfo CertRevoke(string certID);
        ResultInfo CertDelay();
    }
}
