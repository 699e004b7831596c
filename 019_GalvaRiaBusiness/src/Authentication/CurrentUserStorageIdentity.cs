/*
 * Picks the name that keys per-user storage: the trimmed Account, else the trimmed UserName, else
 * whatever UserStorageIdentity.TryResolve yields. Require turns failure into an
 * InvalidOperationException naming the caller.
 */
using System;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.Business.Authentication
{
    public static class CurrentUserStorageIdentity
    {
        public static bool TryResolve(out string accountOrUserName)
        {
            if (TryNormalize(CurrentUser.Account, out accountOrUserName))
            {
                return true;
            }

            if (TryNormalize(CurrentUser.UserName, out accountOrUserName))
            {
                return true;
            }

            return UserStorageIdentity.TryResolve(out accountOrUserName);
        }

        public static string Require(string caller)
        {
            if (TryResolve(out var identity))
            {
                return identity;
            }

            throw new InvalidOperationException(caller + ": current user storage identity is not initialized.");
        }

        private static bool TryNormalize(string value, out string normalized)
        {
            // Null and whitespace-only values become empty and count as missing: "  " fails, " abc
            // " yields "abc".
            normalized = value?.Trim() ?? string.Empty;
            return !string.IsNullOrWhiteSpace(normalized);
        }
    }
}
