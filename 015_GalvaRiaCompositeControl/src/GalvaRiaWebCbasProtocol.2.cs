/*
 * Checks a CBAS report sent by a web page and forwards it to the Cbas reporting API. The payload
 * must be an object holding a string type of action, status or actionOnce, a pageName, and a
 * pathSegments array of 1 to 8 labels; onceMark is also allowed, and then required, only for
 * actionOnce. Any other field, or any bad value, throws ArgumentException, so false is never
 * returned. Each label must be a non-blank string of at most 128 characters with no control
 * characters, and is trimmed before use.
 */
using System;
using System.Text.Json;
using GalvaRia.Business;

namespace GalvaRia.CompositeControl;

/// <summary>
/// 处理 Web 页面显式上报的业务 CBAS。
/// UI 壳在这里完成参数验证，再委托统一 Business 埋点 API。
/// </summary>
internal static class GalvaRiaWebCbasProtocol
{
    public const string ReportMethod = "GalvaRia.reportCbas";

    private const int MaxLabelLength = 128;
    private const int MaxPathSegments = 8;

    public static bool Report(JsonElement? parameters)
    {
        if (parameters is not { ValueKind: JsonValueKind.Object } payload)
        {
            throw new ArgumentException("CBAS params 必须为对象。");
        }

        var type = ReadLabel(payload, "type");
        // The type is matched case-sensitively after trimming, so " action " passes but "Action"
        // does not.
        if (type is not ("action" or "status" or "actionOnce"))
        {
            throw new ArgumentException("CBAS type 只支持 action、status、actionOnce。");
        }

        var pageName = ReadLabel(payload, "pageName");
        // A missing field, a non-array value, an empty array or one with nine items all raise the
        // same error.
        if (!payload.TryGetProperty("pathSegments", out var pathSegments) ||
            pathSegments.ValueKind != JsonValueKind.Array ||
            pathSegments.GetArrayLength() is < 1 or > MaxPathSegments)
        {
            throw new ArgumentException("CBAS pathSegments 必须包含 1 至 8 个业务标签。");
        }

        var labels = new string[pathSegments.GetArrayLength()];
        for (var index = 0; index < labels.Length; index++)
        {
            labels[index] = ValidateLabel(pathSegments[index], "pathSegments");
        }

        // Unknown fields are rejected only after every label has been validated, so a bad label is
        // reported first.
        foreach (var property in payload.EnumerateObject())
        {
            if (property.Name is not ("type" or "pageName" or "pathSegments") &&
                (type != "actionOnce" || property.Name != "onceMark"))
            {
                throw new ArgumentException("CBAS params 包含不支持的字段。");
            }
        }

        switch (type)
        {
            case "action":
                Cbas.ReportAction(pageName, labels);
                break;
            case "status":
                Cbas.ReportStatus(pageName, labels);
                break;
            case "actionOnce":
                // With pageName "Home" and onceMark "open" the mark is "web:4:Home:open"; the
                // length prefix keeps page "a:b" with mark "c" ("web:3:a:b:c") distinct from page
                // "a" with mark "b:c" ("web:1:a:b:c").
                var onceMark = "web:" + pageName.Length + ":" + pageName + ":" + ReadLabel(payload, "onceMark");
                Cbas.ReportActionOnce(onceMark, pageName, labels);
                break;
        }

        return true;
    }

    private static string ReadLabel(JsonElement parameters, string name)
    {
        if (!parameters.TryGetProperty(name, out var value))
        {
            throw new ArgumentException($"CBAS 缺少 {name}。");
        }

        return ValidateLabel(value, name);
    }

    private static string ValidateLabel(JsonElement value, string name)
    {
        if (value.ValueKind != JsonValueKind.String)
        {
            throw new ArgumentException($"CBAS {name} 必须为字符串。");
        }

        var text = value.GetString() ?? string.Empty;
        // Length is measured before trimming, so 120 letters padded with ten spaces is rejected
        // even though its trimmed form would fit.
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxLabelLength)
        {
            throw new ArgumentException($"CBAS {name} 必须为 1 至 128 字符的业务标签。");
        }

        foreach (var current in text)
        {
            if (char.IsControl(current))
            {
                throw new ArgumentException($"CBAS {name} 不允许控制字符。");
            }
        }

        return text.Trim();
    }
}
