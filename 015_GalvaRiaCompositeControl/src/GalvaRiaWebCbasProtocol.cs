/*
 * Validates a CBAS report sent by a web page and forwards it to the business CBAS reporter. Report
 * requires an object with a type of action, status or actionOnce, a pageName, and 1 to 8
 * pathSegments, each a string label. Any other property, or an onceMark outside actionOnce, is
 * rejected. Every failure throws ArgumentException, and success returns true after the matching
 * report call.
 */
namespace GalvaRia.CompositeControl
{
    /// <summary>
    /// Web CBAS 跨进程协议。页面只携带业务标签字符串和本进程生成的幂等键。
    /// </summary>
    internal static class GalvaRiaWebCbasProtocol
    {
        public const string ReportMethod = "GalvaRia.reportCbas";
        private const int MaxLabelLength = 128;
        private const int MaxPathSegments = 8;

        public static bool Report(System.Text.Json.JsonElement? parameters)
        {
            // Null and non-object values, such as arrays, fail here.
            if (parameters is not { ValueKind: System.Text.Json.JsonValueKind.Object } value)
            {
                throw new System.ArgumentException("CBAS params 必须为对象。");
            }

            var type = ReadLabel(value, "type");
            // The type is compared after trimming and case-sensitively, so " action " passes but
            // "Action" is rejected.
            if (type is not ("action" or "status" or "actionOnce"))
            {
                throw new System.ArgumentException("CBAS type 只支持 action、status、actionOnce。");
            }
            var pageName = ReadLabel(value, "pageName");
            // The count is checked before any element is read; an empty array or nine segments
            // both throw.
            if (!value.TryGetProperty("pathSegments", out var path)
                || path.ValueKind != System.Text.Json.JsonValueKind.Array
                || path.GetArrayLength() is < 1 or > MaxPathSegments)
            {
                throw new System.ArgumentException("CBAS pathSegments 必须包含 1 至 8 个业务标签。");
            }

            var segments = new string[path.GetArrayLength()];
            for (var index = 0; index < segments.Length; index++)
            {
                segments[index] = ValidateLabel(path[index], "pathSegments");
            }
            // The unknown-field check runs after the required fields are read, so a missing or
            // invalid field reports its own error first.
            foreach (var property in value.EnumerateObject())
            {
                if (property.Name is not ("type" or "pageName" or "pathSegments" or "onceMark")
                    || (property.Name == "onceMark" && type != "actionOnce"))
                {
                    throw new System.ArgumentException("CBAS params 包含不支持的字段。");
                }
            }

            switch (type)
            {
                case "action":
                    GalvaRia.Business.Cbas.ReportAction(pageName, segments);
                    break;
                case "status":
                    GalvaRia.Business.Cbas.ReportStatus(pageName, segments);
                    break;
                default:
                    // The once key length-prefixes the page name; page "p" with mark "m" gives
                    // "web:1:p:m". An actionOnce request without onceMark throws only here, after
                    // the other checks have passed.
                    GalvaRia.Business.Cbas.ReportActionOnce($"web:{pageName.Length}:{pageName}:{ReadLabel(value, "onceMark")}", pageName, segments);
                    break;
            }
            return true;
        }

        private static string ReadLabel(System.Text.Json.JsonElement parameters, string name)
        {
            if (!parameters.TryGetProperty(name, out var value))
            {
                throw new System.ArgumentException($"CBAS 缺少 {name}。");
            }
            return ValidateLabel(value, name);
        }

        private static string ValidateLabel(System.Text.Json.JsonElement value, string name)
        {
            if (value.ValueKind != System.Text.Json.JsonValueKind.String)
            {
                throw new System.ArgumentException($"CBAS {name} 必须为字符串。");
            }
            var text = value.GetString() ?? string.Empty;
            // Length is checked before trimming, so the 128 limit counts surrounding spaces, and
            // whitespace-only text is rejected.
            if (string.IsNullOrWhiteSpace(text) || text.Length > MaxLabelLength)
            {
                throw new System.ArgumentException($"CBAS {name} 必须为 1 至 128 字符的业务标签。");
            }
            foreach (var character in text)
            {
                // Tabs, newlines and other control characters are refused anywhere in the label.
                if (char.IsControl(character))
                {
                    throw new System.ArgumentException($"CBAS {name} 不允许控制字符。");
                }
            }
            // Callers receive the trimmed text, which is what gets reported.
            return text.Trim();
        }
    }
}
