/*
 * Maps an activation failure kind to a dialog title and to a message that embeds the indicator's
 * display name. DiagnosticMessage is carried alongside, and neither member reads it.
 */
namespace GalvaRia.Widgets.Chart;

/// <summary>
/// Describes a user-visible indicator activation/rebuild failure category.
/// </summary>
internal enum IndicatorActivationFailureKind
{
    Unavailable,
    FormulaParseFailed,
    SourceDecryptionFailed,
    EngineUnavailable,
    Other
}

/// <summary>
/// Carries user-facing failure copy for an indicator request.
/// </summary>
internal sealed record IndicatorActivationFailure(
    IndicatorActivationFailureKind Kind,
    string DiagnosticMessage)
{
    /// <summary>
    /// Unavailable and Other share the generic title through the fallback arm.
    /// </summary>
    public string Title => Kind switch
    {
        IndicatorActivationFailureKind.FormulaParseFailed => "指标公式解析失败",
        IndicatorActivationFailureKind.SourceDecryptionFailed => "指标源码解密失败",
        IndicatorActivationFailureKind.EngineUnavailable => "指标解析引擎不可用",
        _ => "指标不可用"
    };

    /// <summary>
    /// Each specific kind has its own text with displayName placed inside quotation marks;
    /// Unavailable and Other get the generic fallback.
    /// </summary>
    public string GetUserMessage(string displayName) => Kind switch
    {
        IndicatorActivationFailureKind.FormulaParseFailed =>
            $"“{displayName}”无法解析，请检查公式及参数。",
        IndicatorActivationFailureKind.SourceDecryptionFailed =>
            $"无法解密“{displayName}”的云端源码。",
        IndicatorActivationFailureKind.EngineUnavailable =>
            $"无法启动“{displayName}”，请重启客户端后重试。",
        _ =>
            $"无法应用“{displayName}”"
    };
}
