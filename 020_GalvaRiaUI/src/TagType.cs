namespace GalvaRia.UI;

/// <summary>
/// Tag color/status type.
/// </summary>
public enum TagType
{
    /// <summary>Default tag — uses <c>defaultTag</c> colors.</summary>
    Default,

    /// <summary>Period tag — date/time related or versioning, with background styles.</summary>
    Period,
}
