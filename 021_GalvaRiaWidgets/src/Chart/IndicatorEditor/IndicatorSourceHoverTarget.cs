namespace GalvaRia.Widgets.Chart.IndicatorEditor;

/// <summary>
/// What the pointer rests on in the formula source: a function name (IsParameter false), or the
/// argument list of a call to it (IsParameter true). SourceStart is where the function name starts,
/// so two hovers over the same occurrence are equal.
/// </summary>
internal readonly record struct IndicatorSourceHoverTarget(string FunctionName, bool IsParameter, int SourceStart);
