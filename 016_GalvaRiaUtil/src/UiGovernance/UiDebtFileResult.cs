namespace GalvaRia.Util.UiGovernance;

/// <summary>
/// The scanner's counts for one source file, its path relative to the scanned root.
/// </summary>
public sealed record UiDebtFileResult(
    string RelativePath,
    int BareAvaloniaControls,
    int HardcodedColors,
    int SolidColorBrushCreations,
    int FixedFontSizes,
    int LegacyBrushKeys,
    int NativeWindows,
    int FxSemanticUsages,
    int ThemeTokenListeners,
    int DynamicThemeBindings)
{
    /// <summary>
    /// The six debt counters summed, as UiDebtScanner.CalculateDebtTotal does for a whole scan.
    /// </summary>
    public int DebtCount => BareAvaloniaControls + HardcodedColors + SolidColorBrushCreations +
                            FixedFontSizes + LegacyBrushKeys + NativeWindows;
}
