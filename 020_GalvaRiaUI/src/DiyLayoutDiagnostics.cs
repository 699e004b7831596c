/*
 * Keeps one shared, process-wide set of layout diagnostics options; Apply normalizes incoming
 * options, stores them and raises Changed only when they differ by value.
 */
using System;

namespace GalvaRia.UI;

public sealed record DiyLayoutDiagnosticsOptions(
    bool EnableDiyPageComponents,
    bool EnableModalDialogs,
    bool EnableWindows,
    string? ComponentFilter,
    int MaxBoxes)
{
    public static DiyLayoutDiagnosticsOptions Default { get; } = new(
        EnableDiyPageComponents: false,
        EnableModalDialogs: false,
        EnableWindows: false,
        ComponentFilter: null,
        MaxBoxes: 5000);

    public bool IsEnabled => EnableDiyPageComponents || EnableModalDialogs || EnableWindows;
}

public static class DiyLayoutDiagnostics
{
    private static DiyLayoutDiagnosticsOptions _current = DiyLayoutDiagnosticsOptions.Default;

    public static DiyLayoutDiagnosticsOptions Current => _current;

    public static event EventHandler<DiyLayoutDiagnosticsOptions>? Changed;

    public static void Apply(DiyLayoutDiagnosticsOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Out-of-range limits are pulled in, e.g. 0 becomes 1 and 80,000 becomes 50,000, and a
        // blank or whitespace filter becomes null so it matches having no filter.
        var maxBoxes = Math.Clamp(options.MaxBoxes, 1, 50_000);
        var filter = string.IsNullOrWhiteSpace(options.ComponentFilter)
            ? null
            : options.ComponentFilter.Trim();

        var normalized = options with
        {
            ComponentFilter = filter,
            MaxBoxes = maxBoxes
        };

        // Records compare by value, so reapplying equivalent options raises no event.
        if (normalized == _current)
        {
            return;
        }

        _current = normalized;
        // Handlers get a null sender and read the new options from the argument.
        Changed?.Invoke(null, normalized);
    }
}
