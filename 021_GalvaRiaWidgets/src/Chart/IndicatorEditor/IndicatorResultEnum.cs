namespace GalvaRia.Widgets.Chart.IndicatorEditor;

/// <summary>
/// Status codes of an indicator save (the cloud's status_code, or the catalog's own codes).
/// OVER_LIMIT (-2004) is the code the catalog returns for the local fallback when the cloud
/// indicator limit is reached; UNKNOWN (-1) is the code of an unparseable cloud response.
/// The cloud's codes for NAME_EXIST and INDICATOR_NOT_MODIFIED are not known in this code base,
/// so they hold values that no save returns, and such saves show the generic failure text.
/// </summary>
internal enum IndicatorResultEnum
{
    UNKNOWN = -1,
    OVER_LIMIT = -2004,
    NAME_EXIST = int.MinValue,
    INDICATOR_NOT_MODIFIED = int.MinValue + 1,
}
