using System.Text.Json.Serialization;

namespace GalvaRia.Widgets.OptionAnalysis;

/// <summary>
/// Describes the serializable configuration needed to restore an option-analysis widget page.
/// </summary>
internal sealed class OptionAnalysisWidgetConfig
{
    /// <summary>
    /// Names which preference scope the restored page reads and writes its filters under.
    /// </summary>
    [JsonPropertyName("preferenceScopeId")]
    public string PreferenceScopeId { get; set; } = string.Empty;

    /// <summary>
    /// Left out of the JSON when null; when present it names the scope whose filters are copied in
    /// if the page's own scope has none.
    /// </summary>
    [JsonPropertyName("preferenceCopySourceScopeId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? PreferenceCopySourceScopeId { get; set; }
}
