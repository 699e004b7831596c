namespace GalvaRia.Util.UiGovernance;

/// <summary>
/// One kind of UI debt in one file; PriorityScore is count * weight, plus 8 for Trade or Chart
/// paths.
/// </summary>
public sealed record UiDebtFinding(
    string RelativePath,
    string Kind,
    string Label,
    int Count,
    string Suggestion,
    int PriorityScore);
