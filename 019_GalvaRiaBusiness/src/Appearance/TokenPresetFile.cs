/*
 * Data shape of a theme token preset: a name, target theme id and schema version, plus keyed maps
 * of color, brush key, semantic reference and numeric metric tokens, all starting empty.
 */
namespace GalvaRia.Business.Appearance;

public sealed class TokenPresetFile
{
    public string SchemaVersion { get; set; } = "1";

    public string Name { get; set; } = string.Empty;

    public string ThemeId { get; set; } = string.Empty;

    public Dictionary<string, string> ColorTokens { get; set; } = [];

    public Dictionary<string, string> ColorBrushKeys { get; set; } = [];

    public Dictionary<string, string> SemanticRefs { get; set; } = [];

    public Dictionary<string, double> MetricTokens { get; set; } = [];
}
