/*
 * Pairs a view state with a flag that says whether the selected item key resets.
 */
namespace GalvaRia.CompositeControl.KeyboardElf;

internal readonly record struct KeyboardElfSearchUpdate(
    KeyboardElfViewState ViewState,
    bool ResetSelectedItemKey);
