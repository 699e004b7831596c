/*
 * Picks the agent data directory: an explicit DataDir in the settings wins, otherwise a
 * per-account folder from AppPaths.
 */
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.AI.CallaTro.Models;

namespace GalvaRia.Business.AI.CallaTro
{
    public static class CallaTroRuntimePaths
    {
        private const string DefaultAccountKey = "default";

        public static string ResolveDataDir(CallaTroRuntimeSettings settings)
        {
            if (!string.IsNullOrWhiteSpace(settings.DataDir))
                return settings.DataDir;

            return AppPaths.GetCallaTroAgentDataDir(ResolveCurrentAccountKey());
        }

        public static string ResolveCurrentAccountKey()
        {
            // The account falls back to the user name, then to "default", and is trimmed so stray
            // whitespace does not produce a different folder.
            var account = CurrentUser.Account;
            if (string.IsNullOrWhiteSpace(account))
                account = CurrentUser.UserName;
            if (!string.IsNullOrWhiteSpace(account))
                return account.Trim();

            return DefaultAccountKey;
        }
    }
}
