/*
 * Converts cloud-warn trigger types to and from protocol strings. TryParse accepts the three
 * canonical names, ignoring case and surrounding whitespace. TryParseWebValue also accepts the web
 * alias for Abnormal and otherwise falls back to TryParse. ToProtocolValue returns only canonical
 * names, so an alias parsed in comes back out as ABNORMAL.
 */
namespace GalvaRia.Interface.CloudWarn;

public static class CloudWarnTriggerTypeProtocol
{
    public const string Basic = "BASIC";
    public const string Formula = "FORMULA";
    public const string Abnormal = "ABNORMAL";
    public const string WebAbnormalAlias = "ANOMALY";

    public static bool TryParse(string? value, out CloudWarnTriggerType triggerType)
    {
        // Trimming and upper-casing makes " formula " parse as Formula; null is handled like any
        // unknown value and fails.
        var normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
        switch (normalized)
        {
            case Basic:
                triggerType = CloudWarnTriggerType.Basic;
                return true;
            case Formula:
                triggerType = CloudWarnTriggerType.Formula;
                return true;
            case Abnormal:
                triggerType = CloudWarnTriggerType.Abnormal;
                return true;
            default:
                // On failure the out value is still Basic, so callers must check the return value
                // rather than the output.
                triggerType = CloudWarnTriggerType.Basic;
                return false;
        }
    }

    public static bool TryParseWebValue(string? value, out CloudWarnTriggerType triggerType)
    {
        if (string.Equals(value?.Trim(), WebAbnormalAlias, StringComparison.OrdinalIgnoreCase))
        {
            triggerType = CloudWarnTriggerType.Abnormal;
            return true;
        }

        return TryParse(value, out triggerType);
    }

    /// <summary>
    /// Any enum value outside the three named members throws instead of producing a string.
    /// </summary>
    public static string ToProtocolValue(CloudWarnTriggerType triggerType) => triggerType switch
    {
        CloudWarnTriggerType.Basic => Basic,
        CloudWarnTriggerType.Formula => Formula,
        CloudWarnTriggerType.Abnormal => Abnormal,
        _ => throw new ArgumentOutOfRangeException(nameof(triggerType), triggerType, "不支持的云端预警类型。"),
    };
}
