using System;

namespace GalvaRia.Product.Shell;

/// <summary>Resolves a configuration switch only from the sent title-bar text; ordinary search text is never treated
/// as a command.</summary>
internal static class LumiDebugTitleCommand
{
    private const string TrajectoryCode = "FINNEXDEBUGCODETRAJECTORY";
    private const string PluginMarketplaceCode = "FINNEXDEBUGCODEPLUGINMARKETPLACE";

    /// <returns>The replacement switch key, or null when the text is not an ASCII-case-insensitive debug command.</returns>
    internal static string? ResolveSwitchKey(string searchText, bool isInnerUser, bool isMacOS)
    {
        // Non-internal users never get a switch key, so their text always stays an ordinary
        // search.
        if (!isInnerUser)
        {
            return null;
        }
        if (string.Equals(searchText, TrajectoryCode, StringComparison.OrdinalIgnoreCase))
        {
            return LumiDebugSwitches.EnableTrajectoryKey;
        }
        // The plugin marketplace code is recognized only on macOS; elsewhere it stays ordinary
        // search text.
        return isMacOS && string.Equals(searchText, PluginMarketplaceCode, StringComparison.OrdinalIgnoreCase)
            ? LumiDebugSwitches.EnablePluginMarketplaceKey
            : null;
    }
}
