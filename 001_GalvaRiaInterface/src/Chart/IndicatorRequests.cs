/*
 * Declares three immutable positional records: a workspace-open request whose parameters all have
 * defaults, a holder of four nullable strings for backtest data, and a backtest-open request whose
 * owner, security, id, version, type and square flag are required, with From defaulting to
 * "editor".
 */
using System;
using Avalonia.Controls;
using GalvaRia.Model;

namespace GalvaRia.Interface.Chart;

public sealed record IndicatorWorkspaceOpenRequest(
    Window? Owner = null,
    string? IndicatorId = null,
    string? Source = null,
    Security? Security = null,
    bool CreateNew = false,
    string? InitialSourceCode = null,
    string? InitialParamsJson = null,
    Action<string?>? ApplyToChartAction = null,
    bool IsAppliedToChart = false,
    string? PeriodKey = null);

public sealed record IndicatorBacktestNativeData(
    string? SourceData,
    string? ParamData,
    string? SourceId,
    string? SourceCodeLang);

public sealed record IndicatorBacktestOpenRequest(
    Window Owner,
    Security Security,
    string IndicatorId,
    int Version,
    string IndicatorType,
    bool IsSquare,
    string From = "editor");
