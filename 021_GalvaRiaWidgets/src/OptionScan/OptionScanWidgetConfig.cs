/*
 * Names the preference scope one widget instance reads, plus an optional scope to copy from. The
 * copy source is left out of written JSON while it is null.
 */
using System.Text.Json.Serialization;

namespace GalvaRia.Widgets.OptionScan
{
    internal sealed class OptionScanWidgetConfig
    {
        [JsonPropertyName("preferenceScopeId")]
        public string PreferenceScopeId { get; set; } = string.Empty;

        [JsonPropertyName("preferenceCopySourceScopeId")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string? PreferenceCopySourceScopeId { get; set; }
    }
}
