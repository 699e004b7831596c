/*
 * Checks, for descriptors that demand it, that a bound request names its security explicitly. It
 * returns null when the request passes and a failure result otherwise. The Keyword, Code and
 * Market values are read by reflection, so any request type with those PascalCase string
 * properties is checked the same way.
 */
using System.Reflection;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Capabilities;

namespace GalvaRia.Business.AI.Capabilities;

/// <summary>外部 AI Tool 调用必须显式指定标的，禁止回退当前研究窗口或活跃合约。</summary>
internal static class CapabilityRequestTargetPolicy
{
    public static AICommandResult? Validate(CapabilityDescriptor descriptor, object request)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(request);
        if (!descriptor.RequiresExplicitSecurityTarget) return null;

        var keyword = ReadStringProperty(request, "Keyword");
        var code = ReadStringProperty(request, "Code");
        var market = ReadStringProperty(request, "Market");
        // Either a non-blank keyword or both code and market pass. For example, a code with a
        // whitespace-only market fails.
        if (!string.IsNullOrWhiteSpace(keyword) ||
            (!string.IsNullOrWhiteSpace(code) && !string.IsNullOrWhiteSpace(market)))
            return null;

        return AICommandResult.Fail(
            "explicit_security_target_required",
            "外部 AI 调用必须提供明确标的：keyword，或同时提供 code 和 market。不会回退到当前工作区合约。");
    }

    /// <summary>
    /// A missing property or a non-string value reads as null and counts as absent.
    /// </summary>
    private static string? ReadStringProperty(object request, string propertyName)
        => request.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public)?.GetValue(request) as string;
}
