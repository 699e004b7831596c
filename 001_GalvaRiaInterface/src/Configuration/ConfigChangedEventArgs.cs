/*
 * Carries the configuration key and property path that changed; both default to empty strings.
 */
using System;

namespace GalvaRia.Interface.Configuration;

public sealed class ConfigChangedEventArgs : EventArgs
{
    public string ConfigKey { get; init; } = string.Empty;

    public string PropertyPath { get; init; } = string.Empty;
}
