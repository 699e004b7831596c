/*
 * Maps tip kinds to icon keys. Four reuse FigmaIconKeys values read once at type initialisation,
 * while None and Loading carry their own strings.
 */
namespace GalvaRia.UI;

public static class TipIconKeys
{
    public static string None { get; } = "None";
    public static string About { get; } = FigmaIconKeys.CommonInfo24;
    public static string Warning { get; } = FigmaIconKeys.CommonWarning24;
    public static string Success { get; } = FigmaIconKeys.FillSuccess24;
    public static string Fail { get; } = FigmaIconKeys.FillError24;

    public static string Loading { get; } = "GeometryGroup.Loading";
}
