/*
 * Describes a token group whose entries are derived from one base token instead of being listed.
 * The count string handed to the base record is the length of the neutral-opacity or plain-opacity
 * definition table, chosen by the mode. The base token name, fallback value and mode are kept for
 * readers of the group.
 */
using System.Globalization;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed record ComponentLibraryDerivedTokenGroupDefinition : ComponentLibraryTokenGroupDefinition
{
    private readonly string _baseTokenName;
    private readonly string _baseFallbackValue;
    private readonly ComponentLibraryDerivedTokenMode _mode;

    public ComponentLibraryDerivedTokenGroupDefinition(
        string title,
        string baseTokenName,
        string baseFallbackValue,
        ComponentLibraryDerivedTokenMode mode)
        : base(title, CountFor(mode).ToString(CultureInfo.InvariantCulture))
    {
        _baseTokenName = baseTokenName;
        _baseFallbackValue = baseFallbackValue;
        _mode = mode;
    }

    public string BaseTokenName => _baseTokenName;

    public string BaseFallbackValue => _baseFallbackValue;

    public ComponentLibraryDerivedTokenMode Mode => _mode;

    /// <summary>
    /// Any mode other than EditableNeutralOpacity counts the OpacityDefinitions table, so a new
    /// mode gets that count unless it is handled here.
    /// </summary>
    private static int CountFor(ComponentLibraryDerivedTokenMode mode)
    {
        return mode == ComponentLibraryDerivedTokenMode.EditableNeutralOpacity
            ? ComponentLibraryColorDerivationService.NeutralOpacityDefinitions.Length
            : ComponentLibraryColorDerivationService.OpacityDefinitions.Length;
    }
}
