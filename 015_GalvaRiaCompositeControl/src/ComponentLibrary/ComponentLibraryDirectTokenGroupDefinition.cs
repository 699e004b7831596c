/*
 * Describes a token group that lists its tokens explicitly. The base record gets the token count
 * once, formatted with the invariant culture, so it does not follow later changes to the list.
 */
using System.Globalization;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed record ComponentLibraryDirectTokenGroupDefinition : ComponentLibraryTokenGroupDefinition
{
    private readonly IReadOnlyList<ComponentLibraryTokenDefinition> _tokens;

    public ComponentLibraryDirectTokenGroupDefinition(
        string title,
        IReadOnlyList<ComponentLibraryTokenDefinition> tokens)
        : base(title, tokens.Count.ToString(CultureInfo.InvariantCulture))
    {
        _tokens = tokens;
    }

    public IReadOnlyList<ComponentLibraryTokenDefinition> Tokens => _tokens;
}
