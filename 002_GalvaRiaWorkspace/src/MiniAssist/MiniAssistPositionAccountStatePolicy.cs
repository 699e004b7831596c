/*
 * Maps two flags to an account state: a live account always yields Connected, otherwise a saved
 * account yields Disconnected, and neither yields NoAccount.
 */
namespace GalvaRia.Workspace.MiniAssist;

internal static class MiniAssistPositionAccountStatePolicy
{
    internal static MiniAssistPositionAccountState Resolve(
        bool hasLiveAccount,
        bool hasSavedAccount)
    {
        if (hasLiveAccount)
        {
            return MiniAssistPositionAccountState.Connected;
        }

        return hasSavedAccount
            ? MiniAssistPositionAccountState.Disconnected
            : MiniAssistPositionAccountState.NoAccount;
    }
}
