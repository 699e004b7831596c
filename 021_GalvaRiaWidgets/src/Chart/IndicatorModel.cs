/*
 * Defines the formula-indicator model and the source-language names it is checked against. The
 * model carries cloud-synced fields, a few JSON-ignored runtime flags, and derived properties that
 * decide where an indicator is mounted and whether the chart runtime can run it. The language and
 * mount-type checks depend only on the model's own fields. The source-code checks defer to
 * IndicatorSourceCodeResolver to decide whether plain or encrypted source is executable.
 * GetChartRuntimeSupportFailureReason walks the same conditions as IsChartRuntimeSupported in
 * order and names the first one that fails.
 */
using System.Collections.Immutable;
using GalvaRia.Model.Indicator;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// IsPine and IsPython trim the input and ignore case, so " pine " matches and null never does.
/// </summary>
internal static class IndicatorSourceCodeLanguages
{
    public const string MyLanguage = "MYLANGUAGE";
    public const string Python = "PYTHON";
    public const string Pine = "PINE";

    public static bool IsPine(string? sourceCodeLanguage)
    {
        return string.Equals(
            sourceCodeLanguage?.Trim(),
            Pine,
            StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsPython(string? sourceCodeLanguage)
    {
        return string.Equals(
            sourceCodeLanguage?.Trim(),
            Python,
            StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// 公式指标-模型
/// </summary>
public class IndicatorModel
{
    /// <summary>
    /// Mount-type codes used by NormalizeAttachedType; they carry the 0/1/2 meanings documented on
    /// EffectiveAttachedType.
    /// </summary>
    public const int MainOverlayAttachedType = 0;
    public const int MainAttachedAttachedType = 1;
    public const int SubIndicatorAttachedType = 2;
    ///<summary>
    ///是否主图
    ///</summary>
    public bool IsMain { get; set; }

    /// <summary>
    /// 有效挂载类型：0=主图叠加图层，1=主图附图区，2=副图公式面板。
    /// </summary>
    [global::System.Text.Json.Serialization.JsonIgnore]
    public int EffectiveAttachedType => NormalizeAttachedType(AttachedType, IsMain);

    /// <summary>
    /// IsMain decides first, so a non-main indicator is always a sub-panel formula (2). A main
    /// indicator is 1 only when stored as 1; any other value, including the default -1, maps to the
    /// overlay layer (0).
    /// </summary>
    public static int NormalizeAttachedType(int attachedType, bool isMain)
    {
        if (!isMain)
        {
            return SubIndicatorAttachedType;
        }

        return attachedType == MainAttachedAttachedType
            ? MainAttachedAttachedType
            : MainOverlayAttachedType;
    }
    /// <summary>
    /// 指标名称，如“RSI”
    /// </summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// 指标类别，如“摆动类”、“趋势类”
    /// </summary>
    public string Category { get; set; } = string.Empty;
    /// <summary>
    /// 是否已上传到广场
    /// </summary>
    public bool IsUploadedToSquare { get; set; }
    /// <summary>
    /// 挂载类型 (int8)
    /// </summary> 
    public int AttachedType { get; set; } = -1;
    /// <summary>
    /// 是否回测后上传
    /// </summary>
    public bool IsBacktesting { get; set; }
    /// <summary>
    /// 指标函数源码
    /// </summary>
    public string SourceCode { get; set; } = string.Empty;
    /// <summary>
    /// 源码编码语言
    /// </summary>
    public string? SourceCodeLang { get; set; } = string.Empty;

    /// <summary>
    /// 指标协议；为空时回退到兼容公式协议。
    /// </summary>
    public string? Protocol { get; set; } = string.Empty;

    /// <summary>
    /// 指标协议版本；为空时 Chart Runtime 默认按 2026-07-01 解析。
    /// </summary>
    public string? ProtocolVersion { get; set; } = string.Empty;

    /// <summary>
    /// Excluded from JSON, this runtime-only map starts as an empty immutable dictionary.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonIgnore]
    internal IReadOnlyDictionary<string, string> RuntimeOutputNames { get; set; } =
        ImmutableDictionary<string, string>.Empty;
    ///<summary>
    ///K线图公式指标=IndicatorModel
    ///指标参数JSON
    ///</summary>
    public string Params { get; set; } = string.Empty;
    /// <summary>
    /// 描述
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// 标签
    /// </summary>
    public string Tags { get; set; } = string.Empty;
    /// <summary>
    /// 父级ID
    /// </summary>
    public string ParentId { get; set; } = string.Empty;
    /// <summary>
    /// 图片地址 *json array text
    /// </summary>
    public string[] PicUrls { get; set; } = [];
    /// <summary>
    /// 指标通知列表
    /// </summary>
    public List<IndicatorNoticeModel> NoticeFunctions { get; set; } = [];
    /// <summary>
    /// LineStyles操作json 下载时完全替换  读取字段 IndicatorLineStyle
    /// </summary>
    public string LineStyles { get; set; } = string.Empty;
    /// <summary>
    /// 内部KEY
    /// </summary>
    public string IndicatorKey { get; set; } = string.Empty;
    /// <summary>
    /// 指标唯一UUID进行标识
    /// </summary>
    public string IndicatorId { get; set; } = string.Empty;
    /// <summary>
    /// 是否只读
    /// </summary>
    public bool IsReadonly { get; set; }
    /// <summary>
    /// 是否草稿
    /// </summary>
    public bool IsDraft { get; set; }
    /// <summary>
    /// 版本号
    /// </summary>
    public int Version { get; set; }
    /// <summary>
    /// 是否加密 1=不可查看 0=可查看
    /// </summary>
    [global::System.Text.Json.Serialization.JsonPropertyName("source_code_encrypt")]
    public bool SourceCodeEncrypt { get; set; }

    /// <summary>
    /// 当前请求/访问域已经无权查看源码；保留密文用于通知解密，但 chart_runtime 需识别为隐藏。
    /// </summary>
    [global::System.Text.Json.Serialization.JsonIgnore]
    internal bool IsSourceCodeHidden { get; set; }

    /// <summary>
    /// 本地旧指标映射生成的兼容模型，不能由输入/通知解密路径直接执行。
    /// </summary>
    [global::System.Text.Json.Serialization.JsonIgnore]
    internal bool IsLocalCompatibilityMapping { get; set; }
    /// <summary>
    /// 是否已经兼容云端同步
    /// </summary>
    public int IsCloudSync { get; set; }
    /// <summary>
    /// 昨天仓位
    /// </summary>
    public int PositionPeriod { get; set; }
    /// <summary>
    /// 是否使用公式与颜色 公式、线宽、类型、nodeDraw等参数 使用公式指标自身的 公式、线宽、类型、nodeDraw等参数  不使用其他默认参数 
    /// </summary>
    public string IndicatorType { get; set; } = "System";
    /// <summary>
    /// 指标小数点位数(基于数据小数位数digit -1不设置
    /// </summary>
    public int Digit { get; set; } = -1;

    /// <summary>
    /// 额外辅助线
    /// </summary>
    public string ExtraYLines { get; set; } = string.Empty;

    /// <summary>
    /// “是否为准备好的模型（Ready Model）”
    /// 如果不是Ready Model，只能代表是一个从Python提取出来的指标模型
    /// 没有公式，没有动态参数，需要后面再通过Python进行解析才能加到图表中进行显示
    /// </summary>
    public bool IsRuntimeReady { get; set; } = true;
    /// <summary>
    /// 业务品种(期货.Futures，股票.Stock...)
    /// </summary>
    public string BussinessType { get; set; } = "Futures";
    /// <summary>
    /// Requires a ready model, a blank or MyLanguage source language (compared case-insensitively
    /// but untrimmed), and plain source the resolver counts as executable; encryption is not
    /// considered here.
    /// </summary>
    public bool NeedsParsing => IsRuntimeReady &&
        (string.IsNullOrWhiteSpace(SourceCodeLang) ||
         string.Equals(SourceCodeLang, IndicatorSourceCodeLanguages.MyLanguage, StringComparison.OrdinalIgnoreCase)) &&
        HasFormulaSource;

    /// <summary>
    /// Uses the same readiness and language tests as NeedsParsing, so a Python model is rejected
    /// before any source check. An encrypted model qualifies when the resolver can resolve its
    /// source for execution, instead of needing plain source.
    /// </summary>
    public bool IsChartRuntimeSupported => IsRuntimeReady &&
        (string.IsNullOrWhiteSpace(SourceCodeLang) ||
         string.Equals(SourceCodeLang, IndicatorSourceCodeLanguages.MyLanguage, StringComparison.OrdinalIgnoreCase)) &&
        (SourceCodeEncrypt
            ? IndicatorSourceCodeResolver.CanResolveForExecution(this)
            : HasFormulaSource);

    /// <summary>
    /// Checks run in the same order as the conditions of IsChartRuntimeSupported and return the
    /// first one that fails, so an empty string means that property is true; keep the two in step
    /// when changing either.
    /// </summary>
    internal string GetChartRuntimeSupportFailureReason()
    {
        if (!IsRuntimeReady)
        {
            return "runtime-model-not-ready";
        }

        if (!string.IsNullOrWhiteSpace(SourceCodeLang) &&
            !string.Equals(SourceCodeLang, IndicatorSourceCodeLanguages.MyLanguage, StringComparison.OrdinalIgnoreCase))
        {
            return "source-language-unsupported";
        }

        if (SourceCodeEncrypt && !IndicatorSourceCodeResolver.CanResolveForExecution(this))
        {
            return "encrypted-source-unavailable";
        }

        // Only unencrypted models reach the plain-source check; an encrypted, resolvable model
        // falls through to the empty result.
        return !SourceCodeEncrypt && !HasFormulaSource
            ? "formula-source-missing-or-placeholder"
            : string.Empty;
    }

    /// <summary>
    /// Lets internal diagnostics read the private source check without widening its access.
    /// </summary>
    internal bool HasFormulaSourceForDiagnostics => HasFormulaSource;

    private bool HasFormulaSource => IndicatorSourceCodeResolver.HasExecutableContent(SourceCode);
    /// <summary>
    /// MemberwiseClone copies field values only, so the copy shares the PicUrls array, the
    /// NoticeFunctions list and the RuntimeOutputNames map with the original, and changes to their
    /// contents show in both.
    /// </summary>
    public IndicatorModel ShallowCopy() => (IndicatorModel)MemberwiseClone();

}
