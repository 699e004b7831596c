/*
 * Immutable positional record that holds one finding's path, kind, label, count, suggestion,
 * accent key and priority score.
 */
namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed record UiDebtFinding(
    string RelativePath,
    string Kind,
    string Label,
    int Count,
    string Suggestion,
    string AccentKey,
    int PriorityScore);
