using System.Collections.Generic;

namespace GalvaRia.Model.Indicator;

/// <summary>
/// 指标保存请求。
/// </summary>
public sealed record IndicatorEditorSaveRequest(
    string IndicatorId,
    string Name,
    string Category,
    bool IsMain,
    string SourceCode,
    string Description = "",
    string Params = "",
    string LineStyles = "",
    string ExtraYLines = "",
    int Digit = -1,
    bool IsDraft = false,
    string SourceCodeLanguage = "MYLANGUAGE",
    string Protocol = "",
    string ProtocolVersion = "",
    int Version = 0,
    bool IsCloudSynced = false,
    bool SyncCloud = false,
    bool ForceCloudUpload = false,
    int AttachedType = -1,
    IReadOnlyList<IndicatorNoticeModel>? NoticeFunctions = null,
    bool IsBacktesting = false,
    bool SaveAsDraft = false,
    bool? IsReadonly = null);

/// <summary>
/// 指标保存结果。
/// </summary>
public sealed record IndicatorEditorSaveResult(
    bool Succeeded,
    string IndicatorId,
    string Message,
    int Version = 0,
    bool IsCloudSynced = false,
    int StatusCode = 0);
