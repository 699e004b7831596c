/*
 * Immutable record that totals a scan under one root path, with integer counts for each category,
 * sample strings and the list of findings.
 */
using System.Collections.Generic;

namespace GalvaRia.CompositeControl.ComponentLibrary;

/// <summary>
/// Record equality calls each list's own Equals, which for List and arrays compares references, not
/// contents.
/// </summary>
internal sealed record UiDebtScanResult(
    string RootPath,
    int ScannedFiles,
    int BareAvaloniaControls,
    int HardcodedColors,
    int SolidColorBrushCreations,
    int FixedFontSizes,
    int LegacyBrushKeys,
    int NativeWindows,
    int FxSemanticUsages,
    int ThemeTokenListeners,
    int DynamicThemeBindings,
    IReadOnlyList<string> Samples,
    IReadOnlyList<UiDebtFinding> Findings);
