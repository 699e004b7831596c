/*
 * Picks the title-bar search source mode from an environment variable that is read again on every
 * call.
 */
using GalvaRia.Interface.Selection;

using System;

namespace GalvaRia.Product.Shell;

internal static class KeyboardElfSearchRollout
{
    private const string EnvironmentVariable = "GALVARIA_KEYBOARD_ELF_SERVER_ONLY";
    private const string TitleBarEntry = "title-bar";

    public static KeyboardElfSearchSourceMode ResolveTitleBarMode()
    {
        var value = Environment.GetEnvironmentVariable(EnvironmentVariable);
        // Only "1" (exact) or "true" / "title-bar" (any case) give ServerOnly; an unset variable
        // or any other value gives ServerFirst.
        var serverOnly = string.Equals(value, "1", StringComparison.Ordinal)
            || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, TitleBarEntry, StringComparison.OrdinalIgnoreCase);
        return serverOnly ? KeyboardElfSearchSourceMode.ServerOnly : KeyboardElfSearchSourceMode.ServerFirst;
    }
}
