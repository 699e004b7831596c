/*
 * Keeps credential strings per scope and user name; each call reports success as a bool.
 */
namespace GalvaRia.Interface.TradeConnect;

public interface ILoginCredentialStore
{
    bool TryGetCredential(string scope, string userName, out string credential);

    bool SaveCredential(string scope, string userName, string credential);

    bool DeleteCredential(string scope, string userName);
}
