/*
 * Records for account analysis: operation results, day-based sync results and progress, and the
 * web context strings that requests need. Being positional records, they compare by value.
 */
namespace GalvaRia.Interface.AccountAnalysis;

public sealed record AccountAnalysisOperationResult(
    bool IsSuccess,
    string Message);

/// <summary>
/// RequestedDays and ParsedDays are reported separately, so a result can show fewer days parsed
/// than were requested.
/// </summary>
public sealed record AccountAnalysisSyncResult(
    bool IsSuccess,
    string Message,
    int RequestedDays,
    int ParsedDays);

/// <summary>
/// Progress counts in days, moving from 0 toward TotalDays as CompletedDays rises.
/// </summary>
public sealed record AccountAnalysisSyncProgress(
    int CompletedDays,
    int TotalDays,
    string Message);

public sealed record AccountAnalysisWebContext(
    string EncryptedUserId,
    string EncryptedAccount,
    string Qsid,
    string Wtid,
    string Version,
    string Terminal,
    string FundKey,
    string FirstUploadDate,
    string EndDate);
