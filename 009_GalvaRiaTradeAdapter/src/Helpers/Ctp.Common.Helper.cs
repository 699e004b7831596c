/*
 * Groups broker, user and password fields with a cert host, port, socket and TimeoutMs value into
 * one value-type struct.
 */
namespace GalvaRia.TradeAdapter.Helpers
{
    struct SMCertUserConfig
    {
        public string BrokerID;
        public string BrokerName;
        public string UserID; // 读取操作员ID
        public string Pin;
        public string Password;
        public string CertHost;
        public int CertPort;
        public int CertSocket;
        public int TimeoutMs;
    }
}
