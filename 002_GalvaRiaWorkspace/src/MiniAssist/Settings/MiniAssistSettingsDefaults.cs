/*
 * Normalize repairs the given instance in place and returns that same object: Enabled becomes true
 * unless a valid file records a user choice, and a missing file or undefined segment falls back to
 * FuturesWatchList.
 */
using System;

namespace GalvaRia.Workspace.MiniAssist.Settings;

public static class MiniAssistSettingsDefaults
{
    public static MiniAssistSettings Normalize(MiniAssistSettings settings, bool hasValidFile)
    {
        if (!hasValidFile || !settings.HasUserConfiguredEnabled)
        {
            settings.Enabled = true;
        }

        // Enum.IsDefined rejects numeric values that match no member, such as 99 read from JSON.
        if (!hasValidFile || !Enum.IsDefined(typeof(MiniAssistSegment), settings.ActiveSegment))
        {
            settings.ActiveSegment = MiniAssistSegment.FuturesWatchList;
        }

        return settings;
    }
}
