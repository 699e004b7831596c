/*
 * Picks the name that per-user storage folders are keyed on. The authentication service's Account
 * is preferred, with UserName as the fallback. Both are trimmed and must not be blank.
 */
using GalvaRia.Interface.Auth;

namespace GalvaRia.ServiceBase.Infrastructure
{
    public static class UserStorageIdentity
    {
        public static bool TryResolve(out string accountOrUserName)
        {
            // Without a configured locator or a registered service, both attempts fail and the
            // method returns false with an empty string.
            IAuthenticationService? authenticationService = ServiceLocator.TryGetService<IAuthenticationService>();
            if (TryNormalize(authenticationService?.Account, out accountOrUserName))
            {
                return true;
            }

            return TryNormalize(authenticationService?.UserName, out accountOrUserName);
        }

        private static bool TryNormalize(string? value, out string normalized)
        {
            // Trimming means "  bob " resolves to "bob". Whitespace-only values count as missing.
            normalized = value?.Trim() ?? string.Empty;
            return !string.IsNullOrWhiteSpace(normalized);
        }
    }
}
