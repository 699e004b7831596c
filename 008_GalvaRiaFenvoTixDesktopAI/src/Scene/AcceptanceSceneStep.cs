/*
 * One acceptance scene step: optional display settings, a settle delay in milliseconds, and probe
 * names.
 */
namespace GalvaRia.FenvoTix.Desktop.AI.Scene;

internal sealed record AcceptanceSceneStep(
    string? Name,
    string? Theme,
    int? WindowWidth,
    int? WindowHeight,
    string? Layout,
    double? PanelWidth,
    string? Page,
    string? MarketItem,
    string? Security,
    int SettleMs,
    IReadOnlyList<string> Probes);
