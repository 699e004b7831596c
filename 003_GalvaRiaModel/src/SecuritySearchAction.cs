namespace GalvaRia.Model;

/// <summary>
/// Represents the detail item submitted after choosing a local search suggestion.
/// </summary>
/// <param name="Id">Provider-specific entity identifier for the selected suggestion.</param>
/// <param name="Name">Localized name or truncated query text displayed in the recently searched list.</param>
public sealed record SecuritySearchAction(string Id, string Name);
